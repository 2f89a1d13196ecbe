// Stand-in for the game's RelicEffectAddStatusOnUnitMovedUpDown: a relic effect reacting to units of its team changing rooms.
public class RelicEffectAddStatusOnUnitMovedUpDown : RelicEffectBase, ICharacterRoomChangeRelicEffect
{
    protected RelicEffectParams.ParameterRestrictions paramRestrictions = RelicEffectParams.ParameterRestrictions.CannotBeSpell;
    private Team.Type sourceTeam;

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        sourceTeam = relicEffectData.GetParamSourceTeam();
    }

    public virtual bool TestCharacterRoomChangeEffect(RelicEffectParams parameters, CharacterState character, CharacterTriggerData.Trigger trigger, ICoreGameManagers managers)
    {
        return character != null && (character.GetTeamType() & sourceTeam) != 0;
    }
}
