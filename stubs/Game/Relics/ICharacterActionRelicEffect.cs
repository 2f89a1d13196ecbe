// Stand-in for the game's ICharacterActionRelicEffect: only what the plugin calls, reads by name or patches.
public interface ICharacterActionRelicEffect { }
