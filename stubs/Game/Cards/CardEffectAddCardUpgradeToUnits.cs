// Stand-in for the game's CardEffectAddCardUpgradeToUnits: applies the effect's upgrade to each target unit.
using System.Collections;
using System.Collections.Generic;

public class CardEffectAddCardUpgradeToUnits : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CardUpgradeData upgradeData = cardEffectState.GetParamCardUpgradeData();
        if (upgradeData == null)
        {
            yield break;
        }
        foreach (CharacterState target in new List<CharacterState>(cardEffectParams.targets))
        {
            if (target == null)
            {
                continue;
            }
            var upgrade = new CardUpgradeState();
            upgrade.Setup(upgradeData, false, false);
            yield return target.ApplyCardUpgrade(upgrade, false, upgrade.GetCardUpgradeDataId(), true, false);
        }
    }
}
