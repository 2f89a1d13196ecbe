// Stand-in for the game's RelicEffectScaleStatusApplicationsOnSpawn: a relic effect adding paramInt percent more of a unit's starting statuses when it spawns.
using System.Collections;

public class RelicEffectScaleStatusApplicationsOnSpawn : RelicEffectBase
{
    private Team.Type sourceTeam;
    private int percentIncrease;
    private StatusEffectStackData[] statusFilter;

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        sourceTeam = relicEffectData.GetParamSourceTeam();
        percentIncrease = relicEffectData.GetParamInt();
        statusFilter = relicEffectData.GetParamStatusEffects();
    }

    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        if (character == null || (character.GetTeamType() & sourceTeam) == 0) yield break;
        ScaleStartingStatusEffects(character, coreGameManagers);
    }

    public void ScaleStartingStatusEffects(CharacterState character, ICoreGameManagers coreGameManagers)
    {
        CharacterData characterData = character.GetSourceCharacterData();
        if (characterData == null) return;
        foreach (StatusEffectStackData stack in characterData.GetStartingStatusEffects())
        {
            int extra = ExtraStacks(stack);
            if (extra > 0) character.AddStatusEffect(stack.statusId, extra, null);
        }
    }

    public void GetStatusEffectAdjustments(CharacterData characterData, Team.Type team, CharacterStatusEffectAdjustments statusEffectAdjustments)
    {
        if (characterData == null || (team & sourceTeam) == 0) return;
        ScaleStartingStatusEffectsForPreview(characterData, statusEffectAdjustments);
    }

    public void ScaleStartingStatusEffectsForPreview(CharacterData characterData, CharacterStatusEffectAdjustments statusEffectAdjustments)
    {
        foreach (StatusEffectStackData stack in characterData.GetStartingStatusEffects())
        {
            int extra = ExtraStacks(stack);
            if (extra > 0) statusEffectAdjustments.Add(stack.statusId, _srcRelicState, -1, -1, extra);
        }
    }

    private int ExtraStacks(StatusEffectStackData stack)
    {
        if (stack == null) return 0;
        if (statusFilter != null && statusFilter.Length > 0 && System.Array.FindIndex(statusFilter, s => s?.statusId == stack.statusId) < 0) return 0;
        return stack.count * percentIncrease / 100;
    }
}
