// Stand-in for the game's RelicEffectCurrencyForPyreDamage: a relic effect granting currency for damage to the pyre; created by class name.
public class RelicEffectCurrencyForPyreDamage : RelicEffectBase
{
}
