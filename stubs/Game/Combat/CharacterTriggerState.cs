// Stand-in for the game's CharacterTriggerState: only what the plugin calls, reads by name or patches.
public class CharacterTriggerState { }
