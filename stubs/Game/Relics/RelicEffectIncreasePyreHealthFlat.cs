// Stand-in for the game's RelicEffectIncreasePyreHealthFlat: a relic effect raising the pyre's health; created by class name.
public class RelicEffectIncreasePyreHealthFlat : RelicEffectBase
{
}
