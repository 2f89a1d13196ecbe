// Stand-in for the game's CardEffectLocalizationContext: only what the plugin calls, reads by name or patches.
public class CardEffectLocalizationContext { }
