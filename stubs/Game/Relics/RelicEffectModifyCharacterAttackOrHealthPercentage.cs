// Stand-in for the game's RelicEffectModifyCharacterAttackOrHealthPercentage: a relic effect scaling attack (paramBool) or max health by percentModification.
using System.Collections;
using UnityEngine;

public class RelicEffectModifyCharacterAttackOrHealthPercentage : RelicEffectBase
{
    private Team.Type sourceTeam;
    private bool modifyAttack;
    private float percentModification;

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        sourceTeam = relicEffectData.GetParamSourceTeam();
        modifyAttack = relicEffectData.GetParamBool();
        percentModification = relicEffectData.GetParamFloat();
    }

    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        if (character == null || (character.GetTeamType() & sourceTeam) == 0) yield break;
        if (modifyAttack)
        {
            int attack = character.GetUnbuffedAttackDamage();
            character.BuffDamage(Mathf.CeilToInt(attack * percentModification) - attack, _srcRelicState, false);
        }
        else
        {
            int health = character.GetMaxHP();
            yield return character.BuffMaxHP(Mathf.CeilToInt(health * percentModification) - health, false, _srcRelicState, true);
        }
    }

    public CharacterStatAdjustment GetStatAdjustment(CharacterData characterData, Team.Type team)
    {
        var adjustment = new CharacterStatAdjustment();
        if (characterData == null || (team & sourceTeam) == 0) return adjustment;
        if (modifyAttack)
        {
            int attack = characterData.GetAttackDamage();
            adjustment.attackAdjustment = Mathf.CeilToInt(attack * percentModification) - attack;
        }
        else
        {
            int health = characterData.GetHealth();
            adjustment.healthAdjustment = Mathf.CeilToInt(health * percentModification) - health;
        }
        return adjustment;
    }
}
