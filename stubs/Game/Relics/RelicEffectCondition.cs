// Stand-in for the game's RelicEffectCondition: a tracked-statistic test that gates a relic effect.
public class RelicEffectCondition
{
    public enum Comparator
    {
        GreaterEqual,
    }

    public int paramInt;
    public CardStatistics.TrackedValueType paramTrackedValue;
    public CardStatistics.CardTypeTarget paramCardType;
    public CardStatistics.EntryDuration paramEntryDuration;
    public bool paramTrackTriggerCount;
    public Comparator paramComparator;
    public bool allowMultipleTriggersPerDuration;
    public string paramSubtype;

    public RelicEffectCondition Copy() => (RelicEffectCondition)MemberwiseClone();
}
