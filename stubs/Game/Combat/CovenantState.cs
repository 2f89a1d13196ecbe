// Stand-in for the game's CovenantState: a covenant held in the run is a relic state.
public class CovenantState : RelicState
{
    public CharacterStatAdjustment GetCharacterStatAdjustmentsForPreview(CharacterData characterData,
        CardStatistics cardStatistics, Team.Type team, RelicManager relicManager)
    {
        return new CharacterStatAdjustment();
    }
}
