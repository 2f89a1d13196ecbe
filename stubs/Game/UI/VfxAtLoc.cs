// Stand-in for the game's VfxAtLoc: only what the plugin calls, reads by name or patches.
public class VfxAtLoc { }
