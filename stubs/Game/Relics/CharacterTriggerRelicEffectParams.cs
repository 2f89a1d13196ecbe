// Stand-in for the game's CharacterTriggerRelicEffectParams: only what the plugin calls, reads by name or patches.
public class CharacterTriggerRelicEffectParams { }
