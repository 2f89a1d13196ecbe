// Stand-in for the game's RelicEffectModifyCharacterAttackOrHealthPercentage: only what the plugin calls, reads by name or patches.
public class RelicEffectModifyCharacterAttackOrHealthPercentage { }
