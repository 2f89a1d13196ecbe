// Stand-in for the game's RelicEffectData: only what the plugin calls, reads by name or patches.
public class RelicEffectData { }
