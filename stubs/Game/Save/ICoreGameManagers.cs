// Stand-in for the game's ICoreGameManagers: only what the plugin calls, reads by name or patches.
public interface ICoreGameManagers { }
