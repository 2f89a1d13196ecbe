// Stand-in for the game's CardEffectAddCardUpgradeToUnits: only what the plugin calls, reads by name or patches.
public class CardEffectAddCardUpgradeToUnits : CardEffectBase
{
}
