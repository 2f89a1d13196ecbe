// Stand-in for the game's EnhancerData: only what the plugin calls, reads by name or patches.
public class EnhancerData { }
