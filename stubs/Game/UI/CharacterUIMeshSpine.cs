// Stand-in for the game's CharacterUIMeshSpine: only what the plugin calls, reads by name or patches.
public class CharacterUIMeshSpine { }
