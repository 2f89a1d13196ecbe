// Stand-in for the game's RelicEffectIncreasePyreAttackFlat: a relic effect raising the pyre's attack; created by class name.
public class RelicEffectIncreasePyreAttackFlat : RelicEffectBase
{
}
