// Stand-in for the game's RelicEffectModifyCardAttack: a relic effect raising card attack; created by class name.
public class RelicEffectModifyCardAttack : RelicEffectBase
{
}
