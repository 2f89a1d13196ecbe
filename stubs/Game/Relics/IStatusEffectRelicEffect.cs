// Stand-in for the game's IStatusEffectRelicEffect: only what the plugin calls, reads by name or patches.
public interface IStatusEffectRelicEffect { }
