// Stand-in for the game's AllGameManagers: only what the plugin calls, reads by name or patches.
public class AllGameManagers { }
