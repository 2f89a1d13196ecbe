// Stand-in for the game's CardEffectEnchant: only what the plugin calls, reads by name or patches.
public class CardEffectEnchant { }
