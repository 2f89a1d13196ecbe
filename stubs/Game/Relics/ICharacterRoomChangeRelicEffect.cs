// Stand-in for the game's ICharacterRoomChangeRelicEffect: a relic effect that reacts to a unit changing rooms.
public interface ICharacterRoomChangeRelicEffect
{
    bool TestCharacterRoomChangeEffect(RelicEffectParams parameters, CharacterState character, CharacterTriggerData.Trigger trigger, ICoreGameManagers managers);
}
