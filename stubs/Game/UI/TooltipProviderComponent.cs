// Stand-in for the game's TooltipProviderComponent: only what the plugin calls, reads by name or patches.
public class TooltipProviderComponent { }
