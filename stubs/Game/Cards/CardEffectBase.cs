// Stand-in for the game's CardEffectBase: the base of every card effect, created by class name.
using System.Collections;

public class CardEffectBase
{
    public virtual PropDescriptions CreateEditorInspectorDescriptions() => new PropDescriptions();
    public virtual bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers) => true;
    public virtual IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        yield break;
    }
}
