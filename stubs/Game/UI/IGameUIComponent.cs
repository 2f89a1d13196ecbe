// Stand-in for the game's IGameUIComponent: only what the plugin calls, reads by name or patches.
public interface IGameUIComponent { }
