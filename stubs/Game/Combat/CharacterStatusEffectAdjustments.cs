// Stand-in for the game's CharacterStatusEffectAdjustments: only what the plugin calls, reads by name or patches.
public class CharacterStatusEffectAdjustments { }
