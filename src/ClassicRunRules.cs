/*
 * Pure rules for Classic runs: which boss assets may be picked, when the finale is reached, the
 * result title, and the seeded temple plan. For a given seed and count, Create returns the same
 * plan every time.
 */
using System;

namespace DivineWar;

internal static class ClassicRunRules
{
    /// <summary>Excludes the level 3 mini Fleshweaver boss.</summary>
    internal static bool CanBeChosen(string assetKey)
        => !assetKey.StartsWith("Boss_Level3_MiniFleshweaver", StringComparison.Ordinal);

    /// <summary>
    /// A zero final distance never reaches the finale; at distance 7 with a final distance of 7, 3
    /// shards meet a threshold of 3, but 2 shards do not.
    /// </summary>
    internal static bool ReachesFinale(int distance, int finalDistance, int shards, int threshold)
        => finalDistance > 0 && distance >= finalDistance && shards >= threshold;

    /// <summary>
    /// A win with more battles than the regular count is a finale victory; 9 of 8 gives the finale
    /// title, while 8 of 8 gives the plain victory title.
    /// </summary>
    internal static string ResultTitle(bool won, int battlesWon, int regularBattles)
        => !won ? DivineText.Get("result.classicDefeat") :
            battlesWon <= regularBattles ? DivineText.Get("result.classicVictory") :
            DivineText.Get("result.classicFinaleVictory");

    /// <summary>
    /// The count must be at least 4, or the fixed writes to indices 0 to 3 throw.
    /// </summary>
    internal static TempleKind[] Create(int seed, int count)
    {
        var plan = new TempleKind[count];
        var random = new Random(seed * 397 ^ 88856434);
        plan[0] = RandomUtility(random);
        plan[1] = TempleKind.Unit;
        plan[2] = TempleKind.Unit;
        plan[3] = TempleKind.Spell;
        // Random.Next(4) yields 0 to 3, the kinds that NodeAt accepts.
        for (int i = 4; i < count; i++) plan[i] = (TempleKind)random.Next(4);
        // This shuffle covers indices 1 and up, with j drawn from 1 to i, so index 0 keeps its
        // utility pick while the fixed Unit, Unit and Spell entries move among the rest.
        for (int i = count - 1; i > 1; i--)
        {
            int j = random.Next(1, i + 1);
            (plan[i], plan[j]) = (plan[j], plan[i]);
        }
        return plan;
    }

    /// <summary>
    /// Next(2) returns 0 or 1, giving Boon or Hoard.
    /// </summary>
    private static TempleKind RandomUtility(Random random) => random.Next(2) != 0 ? TempleKind.Hoard : TempleKind.Boon;
}
