// Stand-in for the game's CardEffectRewardGold: gives (or, when negative, takes) the effect's amount of gold; a negative amount with ParamBool set is a cost, whose test fails when the save holds less gold.
using System.Collections;

public class CardEffectRewardGold : CardEffectBase
{
    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers) =>
        !cardEffectState.GetParamBool() || cardEffectState.GetParamInt() >= 0 || coreGameManagers.GetSaveManager().GetGold() >= -cardEffectState.GetParamInt();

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
