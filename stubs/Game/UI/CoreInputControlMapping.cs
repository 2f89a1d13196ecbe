// Stand-in for the game's CoreInputControlMapping: only what the plugin calls, reads by name or patches.
public class CoreInputControlMapping { }
