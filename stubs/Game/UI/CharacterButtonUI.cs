// Stand-in for the game's CharacterButtonUI: only what the plugin calls, reads by name or patches.
public class CharacterButtonUI { }
