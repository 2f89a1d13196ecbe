// Stand-in for the game's ICardModifierRelicEffect: only what the plugin calls, reads by name or patches.
public interface ICardModifierRelicEffect { }
