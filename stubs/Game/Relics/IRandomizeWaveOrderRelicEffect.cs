// Stand-in for the game's IRandomizeWaveOrderRelicEffect: only what the plugin calls, reads by name or patches.
public interface IRandomizeWaveOrderRelicEffect { }
