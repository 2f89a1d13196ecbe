// Stand-in for the game's RelicEffectModifyCharacterMaxHealth: a relic effect adding max health to units of its team when they are added.
using System.Collections;

public class RelicEffectModifyCharacterMaxHealth : RelicEffectBase
{
    private Team.Type sourceTeam;
    private int amount;

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        sourceTeam = relicEffectData.GetParamSourceTeam();
        amount = relicEffectData.GetParamInt();
    }

    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        if (character == null || (character.GetTeamType() & sourceTeam) == 0) yield break;
        yield return character.BuffMaxHP(amount, false, _srcRelicState, true);
    }

    public CharacterStatAdjustment GetStatAdjustment(CharacterData characterData, Team.Type team)
    {
        var adjustment = new CharacterStatAdjustment();
        if ((team & sourceTeam) != 0) adjustment.healthAdjustment = amount;
        return adjustment;
    }
}
