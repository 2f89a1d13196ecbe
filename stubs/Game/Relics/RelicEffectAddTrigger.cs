// Stand-in for the game's RelicEffectAddTrigger: a relic effect adding its triggers to units of its team when they are added.
using System.Collections;
using System.Collections.Generic;

public class RelicEffectAddTrigger : RelicEffectBase
{
    private Team.Type sourceTeam;
    private List<CharacterTriggerData> triggers;

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        sourceTeam = relicEffectData.GetParamSourceTeam();
        triggers = relicEffectData.GetTriggers();
    }

    public List<CharacterTriggerData> GetTriggerData() => triggers;

    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        if (character == null || (character.GetTeamType() & sourceTeam) == 0) yield break;
        foreach (CharacterTriggerData trigger in GetTriggerData())
            character.AddTrigger(trigger);
    }
}
