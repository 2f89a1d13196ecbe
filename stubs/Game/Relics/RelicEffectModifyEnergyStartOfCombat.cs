// Stand-in for the game's RelicEffectModifyEnergyStartOfCombat: a relic effect changing energy at the start of combat; created by class name.
public class RelicEffectModifyEnergyStartOfCombat : RelicEffectBase
{
}
