// Stand-in for the game's RelicEffectChanceAddEffectOnSpawn: a relic effect that may fire card effects when a unit spawns; created by class name.
public class RelicEffectChanceAddEffectOnSpawn : RelicEffectBase
{
}
