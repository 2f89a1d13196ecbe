// Stand-in for the game's RelicEffectDamageEnemyOnDescend: only what the plugin calls, reads by name or patches.
public class RelicEffectDamageEnemyOnDescend { }
