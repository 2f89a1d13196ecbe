// Stand-in for the game's NodeState: only what the plugin calls, reads by name or patches.
public class NodeState { }
