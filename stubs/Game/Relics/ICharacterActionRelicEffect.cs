// Stand-in for the game's ICharacterActionRelicEffect: a relic effect that reacts to a character trigger.
using System.Collections;

public interface ICharacterActionRelicEffect
{
    bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
    IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
