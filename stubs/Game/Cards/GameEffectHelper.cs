// Stand-in for the game's GameEffectHelper: runs one card effect through its effect class.
using System.Collections;

public static class GameEffectHelper
{
    public static IEnumerator ApplyEffect(CardEffectState effectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CardEffectBase effect = effectState.GetCardEffect();
        if (effect == null)
        {
            return EmptyRoutine();
        }
        return effect.ApplyEffect(effectState, cardEffectParams, coreGameManagers, sysManagers);
    }

    private static IEnumerator EmptyRoutine()
    {
        yield break;
    }
}
