// Stand-in for the game's TooltipDesigner: only what the plugin calls, reads by name or patches.
public class TooltipDesigner { }
