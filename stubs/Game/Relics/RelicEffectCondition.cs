// Stand-in for the game's RelicEffectCondition: only what the plugin calls, reads by name or patches.
public class RelicEffectCondition { }
