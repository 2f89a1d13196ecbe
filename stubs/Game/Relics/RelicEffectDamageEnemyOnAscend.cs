// Stand-in for the game's RelicEffectDamageEnemyOnAscend: only what the plugin calls, reads by name or patches.
public class RelicEffectDamageEnemyOnAscend { }
