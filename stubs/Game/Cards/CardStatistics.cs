// Stand-in for the game's CardStatistics: tracked values of a run; only its enums are used.
public class CardStatistics
{
    public enum TrackedValueType
    {
        UnitsKilledByPyre,
    }

    public enum CardTypeTarget
    {
        Unit,
    }

    public enum EntryDuration
    {
        Battle,
        Campaign,
    }
}
