// Stand-in for the game's RelicEffectModifyCharacterMaxHealth: only what the plugin calls, reads by name or patches.
public class RelicEffectModifyCharacterMaxHealth { }
