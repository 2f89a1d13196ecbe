/*
 * Computes boss attack and health in classic divine runs: custom dominion units keep their native
 * stats, clamped; a configured boss profile wins next; otherwise a shard formula applies, with
 * results clamped to int range and health at least 1.
 */
using HarmonyLib;
using System;
using System.Linq;

namespace DivineWar;

static class ClassicBossStats
{
    internal static bool IsActive(SaveManager save) => SaveSlot.IsClassicDivine(save) && save?.GetRunState() != null && !save.IsEndlessRun;
    internal static bool IsBoss(CharacterData unit) => !ClassicChosenCatalog.IsNonBoss(unit);

    internal static (int Attack, int Health) Calculate(SaveManager save, CharacterData unit, long nativeAttack, long nativeHealth, int shards)
    {
        if (ClassicDivineFinale.IsCustomDominion(save, unit))
            return ((int)Math.Max(0, Math.Min(int.MaxValue, nativeAttack)), (int)Math.Max(1, Math.Min(int.MaxValue, nativeHealth)));
        int ascension = save.GetAscensionLevel();
        var profile = ChosenBaseStats.Find(unit, save, false)?.BossStats;
        if (profile != null)
            return profile.At(nativeAttack, nativeHealth, shards, ascension);

        int power = Math.Max(0, shards);
        int shardAttack = power / 25;
        // Example: 50 shards, base health 40, native 10/60, third battle, ascension 8: attack 12,
        // shardHealth 80, health (60+4)*90/100 + 160/100 = 57 + 1 = 58.
        int multiplier = save.GetRunState().GetNumBattlesCompleted() + 1 <= 6 ? 90 : 100;
        long shardHealth = (long)unit.GetHealth() * power / 25;
        int ownHealthTiers = (ascension >= 4 ? 1 : 0) + (ascension >= 8 ? 1 : 0);
        return ((int)Math.Max(0, Math.Min(int.MaxValue, nativeAttack + shardAttack)),
            (int)Math.Max(1, Math.Min(int.MaxValue, (nativeHealth + shardHealth * 5 / 100) * multiplier / 100 +
                                                 shardHealth * ownHealthTiers / 100)));
    }
}
