// Stand-in for the game's MutableRules: only what the plugin calls, reads by name or patches.
public class MutableRules { }
