// Stand-in for the game's TooltipSide: only what the plugin calls, reads by name or patches.
public enum TooltipSide { }
