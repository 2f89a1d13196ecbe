// Stand-in for the game's IRelicEffect: only what the plugin calls, reads by name or patches.
public interface IRelicEffect { }
