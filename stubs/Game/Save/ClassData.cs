// Stand-in for the game's ClassData: only what the plugin calls, reads by name or patches.
public class ClassData { }
