// Stand-in for the game's RelicEffectAddTempUpgrade: only what the plugin calls, reads by name or patches.
public class RelicEffectAddTempUpgrade { }
