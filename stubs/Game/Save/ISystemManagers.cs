// Stand-in for the game's ISystemManagers: only what the plugin calls, reads by name or patches.
public interface ISystemManagers { }
