// Stand-in for the game's CardEffectBump: moves its targets up or down a floor.
using System.Collections;

public class CardEffectBump : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        foreach (CharacterState target in cardEffectParams.targets)
        {
            if (target == null)
            {
                continue;
            }
        }
        yield break;
    }
}
