// Stand-in for the game's RelicEffectModifyCharacterAttackDamage: only what the plugin calls, reads by name or patches.
public class RelicEffectModifyCharacterAttackDamage { }
