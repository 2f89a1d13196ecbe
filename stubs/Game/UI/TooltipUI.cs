// Stand-in for the game's TooltipUI: only what the plugin calls, reads by name or patches.
public class TooltipUI { }
