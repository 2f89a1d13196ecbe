// Stand-in for the game's CardEffectData: only what the plugin calls, reads by name or patches.
public class CardEffectData { }
