// Stand-in for the game's RelicEffectBase: the base of every relic effect, created by class name.
using System.Collections;

public class RelicEffectBase
{
    protected RelicState _srcRelicState;
    protected RelicData _srcRelicData;
    protected RelicEffectData _srcRelicEffectData;

    public RelicState SourceRelicState => _srcRelicState;
    public RelicData SourceRelicData => _srcRelicData;
    public virtual bool CanApplyInPreviewMode => false;
    public virtual PropDescriptions CreateEditorInspectorDescriptions() => new PropDescriptions();

    public virtual void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        _srcRelicState = relicState;
        _srcRelicData = relicData;
        _srcRelicEffectData = relicEffectData;
    }

    public virtual IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    protected void NotifyRelicTriggered(RelicManager relicManager, CharacterState character)
    {
        relicManager?.NotifyRelicTriggered(_srcRelicState, character);
    }
}
