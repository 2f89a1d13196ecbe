// Stand-in for the game's CardEffectTransform: only what the plugin calls, reads by name or patches.
public class CardEffectTransform { }
