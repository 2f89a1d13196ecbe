// Stand-in for the game's RelicEffectBase: the base of every relic effect, created by class name.
using System.Collections;

public class RelicEffectBase
{
    protected RelicState _srcRelicState;
    protected RelicData _srcRelicData;
    public virtual bool CanApplyInPreviewMode => false;
    public virtual PropDescriptions CreateEditorInspectorDescriptions() => new PropDescriptions();
    public virtual void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        _srcRelicState = relicState;
        _srcRelicData = relicData;
    }
    public virtual IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }
}
