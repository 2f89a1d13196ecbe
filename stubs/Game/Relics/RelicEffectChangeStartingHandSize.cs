// Stand-in for the game's RelicEffectChangeStartingHandSize: only what the plugin calls, reads by name or patches.
public class RelicEffectChangeStartingHandSize { }
