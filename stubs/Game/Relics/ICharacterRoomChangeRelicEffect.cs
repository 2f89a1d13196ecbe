// Stand-in for the game's ICharacterRoomChangeRelicEffect: only what the plugin calls, reads by name or patches.
public interface ICharacterRoomChangeRelicEffect { }
