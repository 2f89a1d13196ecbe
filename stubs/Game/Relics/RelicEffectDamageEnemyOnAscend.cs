// Stand-in for the game's RelicEffectDamageEnemyOnAscend: a relic effect reacting when a unit ascends (the trigger in paramTrigger).
using System.Collections;

public class RelicEffectDamageEnemyOnAscend : RelicEffectBase, ICharacterActionRelicEffect
{
    private CharacterTriggerData.Trigger trigger;

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        trigger = relicEffectData.GetParamTrigger();
    }

    public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return relicEffectParams?.characterState != null && relicEffectParams.trigger == trigger;
    }

    public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        NotifyRelicTriggered(coreGameManagers?.GetRelicManager(), relicEffectParams.characterState);
        yield break;
    }
}
