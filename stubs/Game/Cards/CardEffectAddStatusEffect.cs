// Stand-in for the game's CardEffectAddStatusEffect: adds the effect's status stacks to its targets, created by class name.
using System.Collections;
using System.Collections.Generic;

public class CardEffectAddStatusEffect : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        StatusEffectStackData[] statuses = cardEffectState.GetParamStatusEffects();
        if (statuses == null)
        {
            yield break;
        }
        foreach (CharacterState target in new List<CharacterState>(cardEffectParams.targets))
        {
            if (target == null)
            {
                continue;
            }
            foreach (StatusEffectStackData status in statuses)
            {
                var addStatusEffectParams = new CharacterState.AddStatusEffectParams();
                addStatusEffectParams.ApplyEffectParams(cardEffectState, cardEffectState.GetParentCardState());
                target.AddStatusEffect(status.statusId, status.count, addStatusEffectParams, cardEffectParams.selfTarget, cardEffectParams.fromTrigger);
            }
        }
    }
}
