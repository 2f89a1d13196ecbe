// Stand-in for the game's EnhancerPool: only what the plugin calls, reads by name or patches.
public class EnhancerPool { }
