// Stand-in for the game's CharacterUIMeshBase: only what the plugin calls, reads by name or patches.
public class CharacterUIMeshBase { }
