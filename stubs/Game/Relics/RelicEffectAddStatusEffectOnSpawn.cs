// Stand-in for the game's RelicEffectAddStatusEffectOnSpawn: a relic effect adding statuses to units of its team and subtype when they spawn.
using System.Collections;
using System.Linq;

public class RelicEffectAddStatusEffectOnSpawn : RelicEffectBase
{
    private Team.Type sourceTeam;
    private string characterSubtype;
    private StatusEffectStackData[] statusEffects;

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        sourceTeam = relicEffectData.GetParamSourceTeam();
        characterSubtype = relicEffectData.GetParamCharacterSubtype();
        statusEffects = relicEffectData.GetParamStatusEffects();
    }

    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        if (character == null || (character.GetTeamType() & sourceTeam) == 0) yield break;
        if (!string.IsNullOrEmpty(characterSubtype) && characterSubtype != "SubtypesData_None"
            && !character.GetSubtypes().Any(subtype => subtype.Key == characterSubtype)) yield break;
        foreach (StatusEffectStackData statusEffect in statusEffects)
        {
            int stacks = GetStacksToApply(character, statusEffect, coreGameManagers);
            if (stacks > 0)
                character.AddStatusEffect(statusEffect.statusId, stacks, new CharacterState.AddStatusEffectParams { sourceRelicState = _srcRelicState });
        }
    }

    public int GetStacksToApply(CharacterState character, StatusEffectStackData statusEffect, ICoreGameManagers coreGameManagers)
    {
        return statusEffect.count;
    }
}
