// Stand-in for the game's RelicEffectModifyCardHealth: a relic effect raising card health; created by class name.
public class RelicEffectModifyCardHealth : RelicEffectBase
{
}
