// Stand-in for the game's CardEffectRewardGold: gives (or, when negative, takes) the effect's amount of gold.
using System.Collections;

public class CardEffectRewardGold : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        int amount = cardEffectState.GetParamInt();
        if (amount == 0)
        {
            yield break;
        }
        coreGameManagers.GetSaveManager().AdjustGold(amount, amount > 0, false);
    }
}
