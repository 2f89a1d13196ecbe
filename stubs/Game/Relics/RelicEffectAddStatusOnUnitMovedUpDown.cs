// Stand-in for the game's RelicEffectAddStatusOnUnitMovedUpDown: only what the plugin calls, reads by name or patches.
public class RelicEffectAddStatusOnUnitMovedUpDown : RelicEffectBase, ICharacterRoomChangeRelicEffect
{
    protected RelicEffectParams.ParameterRestrictions paramRestrictions;
    public virtual bool TestCharacterRoomChangeEffect(RelicEffectParams parameters, CharacterState character, CharacterTriggerData.Trigger trigger, ICoreGameManagers managers) => true;
}
