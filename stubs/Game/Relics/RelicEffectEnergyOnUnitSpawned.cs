// Stand-in for the game's RelicEffectEnergyOnUnitSpawned: a relic effect granting energy when a unit spawns; created by class name.
public class RelicEffectEnergyOnUnitSpawned : RelicEffectBase
{
}
