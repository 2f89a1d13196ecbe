// Stand-in for the game's AnimateCardEffects: only what the plugin calls, reads by name or patches.
public class AnimateCardEffects { }
