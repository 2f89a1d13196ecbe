// Stand-in for the game's RelicPoolHelper: picks the relics of a pool that suit a run's classes.
using System.Collections.Generic;

public static class RelicPoolHelper
{
    public static List<CollectableRelicData> GetNonClassRelics(RelicPool relicPool, SaveManager saveManager, List<string> bannedRelicIds)
    {
        return Collect(relicPool, bannedRelicIds, relic => relic.GetLinkedClass() == null);
    }

    public static List<CollectableRelicData> GetNonStartingRelicsForClass(RelicPool relicPool, SaveManager saveManager, ClassData classData, List<string> bannedRelicIds)
    {
        if (classData == null) return new List<CollectableRelicData>();
        return Collect(relicPool, bannedRelicIds, relic => relic.GetLinkedClass() == classData);
    }

    private static List<CollectableRelicData> Collect(RelicPool relicPool, List<string> bannedRelicIds, System.Predicate<CollectableRelicData> match)
    {
        var choices = new List<CollectableRelicData>();
        relicPool?.GetAllChoices(choices);
        return choices.FindAll(relic => relic != null && match(relic) && bannedRelicIds?.Contains(relic.GetID()) != true);
    }
}
