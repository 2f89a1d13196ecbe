// Stand-in for the game's CardEffectMergeEquipment: lets the player choose equipment cards to merge, through an equipment-merge reward.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CardEffectMergeEquipment : CardEffectBase, ICardEffectUiDialog
{
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var reward = ScriptableObject.CreateInstance<EquipmentMergeRewardData>();
        reward.GrantTemporaryReward(coreGameManagers.GetSaveManager(), chosen => cardEffectParams.targetCards.AddRange(chosen));
        yield break;
    }
}
