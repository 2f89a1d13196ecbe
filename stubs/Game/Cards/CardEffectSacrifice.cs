// Stand-in for the game's CardEffectSacrifice: sacrifices its targets.
using System.Collections;
using System.Collections.Generic;

public class CardEffectSacrifice : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        return SacrificeTargets(cardEffectState, cardEffectParams, false, coreGameManagers);
    }

    public static IEnumerator SacrificeTargets(CardEffectState cardEffectState, CardEffectParams cardEffectParams, bool skipTriggers, ICoreGameManagers coreGameManagers)
    {
        foreach (CharacterState target in new List<CharacterState>(cardEffectParams.targets))
        {
            if (target == null)
            {
                continue;
            }
            yield return target.Sacrifice(cardEffectParams.selfTarget, true, !skipTriggers, cardEffectState?.GetParentCardState());
        }
    }
}
