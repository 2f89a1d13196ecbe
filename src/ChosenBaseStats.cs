/*
 * Resolves the attack and health that Chosen, boss and Titan enemies should have, and adds rows
 * for those units to the stat editor document. Find picks the profile. A shard preview attached to
 * the unit wins. Otherwise the save's run mode gives either no profile, the classic Titan dominion
 * profile, or a settings lookup by asset key. Apply evaluates that profile at a shard count taken
 * from Shards, and the logbook patch uses Find to rebase displayed stats. During
 * CompendiumEnemyDetailsUI.Set the patch puts the shown unit in a thread-static field and swaps
 * the current preview, then restores both in its finalizer.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using I2.Loc.SimpleJSON;
using ShinyShoe;
using UnityEngine;

namespace DivineWar;

/// <summary>
/// Chosen, boss and Titan stat profiles come from the settings. The native
/// unit's attack and health only fill rows that the editor document lacks.
/// </summary>
internal static class ChosenBaseStats
{
    /// <summary>
    /// Each thread has its own copy. It is set by the logbook Prefix and put back by the Finalizer,
    /// so it holds a unit only while a Set call is running on this thread.
    /// </summary>
    [System.ThreadStatic] private static CharacterData logbookUnit;

    internal static bool IsLogbookUnit(CharacterData unit)
    {
        // Compares by reference, so only the exact instance being shown matches. A null unit also
        // matches while no logbook call is active.
        return ReferenceEquals(logbookUnit, unit);
    }

    /// <summary>
    /// Returns null when no profile applies. Only the logbook path passes showGenerated as true. A
    /// unit with a shard preview gets the preview's profile before the run mode is checked.
    /// </summary>
    internal static EnemyUnitProfile Find(CharacterData unit, SaveManager save, bool showGenerated = false)
    {
        EnemyShardPreview preview = EnemyShardPreview.ForUnit(unit);
        if (preview != null)
        {
            return preview.Profile;
        }

        DivineRunMode mode = SaveSlot.ModeFor(save);
        // In Native mode, a profile is returned only when showGenerated is set and the unit is
        // generated.
        if (mode == DivineRunMode.Native &&
            (!showGenerated || !ClassicChosenCatalog.IsGenerated(unit.GetID())))
        {
            return null;
        }

        // The second argument to Chosen.Find is true in every mode except DivineRegion.
        return ClassicDivineFinale.IsCustomDominion(save, unit)
            ? Plugin.Settings.ClassicTitan.Dominion
            : Plugin.Settings.Chosen.Find(
                unit.GetAssetKey(),
                mode != DivineRunMode.DivineRegion);
    }

    internal static int Shards(SaveManager save)
    {
        // With no save or no run state there are no shards, so profiles are evaluated at 0.
        if (save == null || save.GetRunState() == null)
        {
            return 0;
        }

        return SaveSlot.IsClassicDivine(save)
            ? ClassicChosenWaves.EntranceShards(save)
            : PactShardWavePlan.GetBattleShards(save);
    }

    internal static int ShardsForUnit(CharacterData unit, SaveManager save)
    {
        // A preview's own shard count takes precedence over the one derived from the save.
        return EnemyShardPreview.ForUnit(unit)?.Shards ?? Shards(save);
    }

    internal static (int Attack, int Health) Apply(
        CharacterData unit,
        SaveManager save,
        int attack,
        int health,
        int? atShards = null)
    {
        // Without a profile the native stats pass through unchanged. A profile that lacks one stat
        // keeps the native value for that stat only.
        EnemyUnitProfile profile = Find(unit, save);
        if (profile == null)
        {
            return (attack, health);
        }

        // Profiles with boss stats are always evaluated at 0 shards. Otherwise an explicit
        // atShards is used, and failing that the save's count. For example, with atShards null and
        // 3 shards in the save, Attack.At(3) is used, and the cast to int drops any fraction.
        int shards = profile.BossStats != null ? 0 : atShards ?? Shards(save);
        return ((int)(profile.Attack?.At(shards) ?? attack), (int)(profile.Health?.At(shards) ?? health));
    }

    /// <summary>
    /// Builds rows for the classic or the region sections. Attack and health values already in the
    /// document are kept, and only missing ones are filled from the native unit before
    /// EnemyUnitProfileEditor.Fill runs on the row.
    /// </summary>
    internal static void AddMissingEditorRows(JSONClass document, AllGameData data, bool classic)
    {
        if (data == null)
        {
            return;
        }

        JSONClass chosen = (JSONClass)document[classic ? "classicChosenStats" : "regionChosenStats"];
        JSONClass boss = classic ? (JSONClass)document["classicBossStats"] : null;
        // Starts from the units referenced by the run's waves, bosses excluded. Mode-specific
        // units are then added, and the HashSet drops duplicates.
        HashSet<CharacterData> visible =
            PactShardWavePlan.WaveFields.ReferencedUnits(
                data.GetBalanceData().GetRunData(includeDevOnly: false, isQuickRestart: false, !classic),
                includeBosses: false);
        visible.UnionWith(classic ? ClassicChosenCatalog.For(data).All : RegionUnits(data, document));

        // Ordinal ordering by asset key fixes the order in which rows are written.
        foreach (CharacterData unit in visible.OrderBy(unit => unit.GetAssetKey(), System.StringComparer.Ordinal))
        {
            string assetKey = unit.GetAssetKey();
            // A classic boss goes to the boss section unless it already has a Chosen row and no
            // boss row. A boss with neither row therefore lands in the boss section, while one
            // that has only a Chosen row stays there.
            JSONClass target = classic && ClassicBossStats.IsBoss(unit) &&
                               (boss[assetKey] != null || chosen[assetKey] == null)
                ? boss
                : chosen;
            // Reusing the existing row keeps hand-edited fields. A value that is not a JSON object
            // is replaced by an empty object.
            JSONClass row = target[assetKey] as JSONClass ?? new JSONClass();
            if (row["attack"] == null)
            {
                row["attack"] = new JSONData(unit.GetAttackDamage());
            }

            if (row["health"] == null)
            {
                row["health"] = new JSONData(unit.GetHealth());
            }

            EnemyUnitProfileEditor.Fill(row, unit);
            target[assetKey] = row;
        }
    }

    private static IEnumerable<CharacterData> RegionUnits(AllGameData data, JSONClass document)
    {
        // Region units are the Chosen or Lifemother variants that appear in native waves, plus any
        // unit the enemy balance settings flag as elite or as a pact-shard variant, even if no
        // wave references it.
        EnemyBalanceSettings enemy = EnemyBalanceSettings.Load(document["enemyBalance"]);
        RunData run = data.GetBalanceData().GetRunData(includeDevOnly: false, isQuickRestart: false, true);
        HashSet<CharacterData> native = PactShardWavePlan.WaveFields.ReferencedUnits(
            run,
            includeBosses: false);
        return data.GetAllCharacterData().Where(unit =>
            unit != null && ((native.Contains(unit) &&
                              (unit.IsChosenVariant() || unit.IsLifemotherVariant())) ||
                             enemy.Waves.IsElite(unit.GetAssetKey()) ||
                             enemy.PactShards.IsVariant(unit.GetAssetKey())));
    }

    /// <summary>
    /// Adjusts logbook stats with the unit's shard preview, or otherwise with
    /// its configured profile. The previous logbook unit and preview are
    /// restored afterwards.
    /// </summary>
    [HarmonyPatch(typeof(CompendiumEnemyDetailsUI), nameof(CompendiumEnemyDetailsUI.Set))]
    private static class ChosenLogbookStats
    {
        private static void Prefix(
            EnemyLogbookSortData.LogbookEnemyEntry entry,
            CharacterData data,
            CompendiumEnemyDetailsUI __instance,
            bool isDiscovered,
            AllGameManagers allGameManagers,
            ref CovenantData covenantData,
            ref int modifyAttack,
            ref int modifyHealth,
            out (CharacterData Unit, EnemyShardPreview Preview) __state)
        {
            // The explicit data argument wins over the entry's unit.
            CharacterData unit = data != null ? data : entry?.CharacterData;
            // The previous unit and preview are saved before they are overwritten, so the
            // Finalizer can restore them even when calls nest.
            __state = (logbookUnit, EnemyShardPreview.Current);
            logbookUnit = unit;
            // Clearing the preview keeps a preview from an earlier screen from affecting this
            // unit's profile lookup.
            EnemyShardPreview.Current = null;
            if (unit == null)
            {
                return;
            }

            // A successful read can still yield a null preview. In that case the stats are left
            // alone and no profile is applied either.
            if (EnemyShardPreviewUI.TryRead(__instance, unit, isDiscovered, out EnemyShardPreview preview))
            {
                EnemyShardPreview.Current = preview;
                if (preview == null)
                {
                    return;
                }

                (modifyAttack, modifyHealth) = preview.StatAdjustments(modifyAttack, modifyHealth);
                if (preview.Mode == DivineRunMode.DivineClassic)
                {
                    // Classic previews tune the covenant shown with the stats, and region previews
                    // show none.
                    covenantData = ClassicBossRelics.TuneLogbookCovenant(covenantData, preview);
                }
                else if (preview.Mode == DivineRunMode.DivineRegion)
                {
                    covenantData = null;
                }
                return;
            }

            // Without a preview the profile's base value replaces the native stat by adjusting the
            // modifier. For example, native attack 10, profile base 14 and modifyAttack 2 give
            // modifyAttack 6, so the display shows 10 + 6 = 16.
            EnemyUnitProfile profile = Find(unit, allGameManagers?.GetSaveManager(), true);
            if (profile?.Attack != null)
            {
                modifyAttack += (int)profile.Attack.Value.Base - unit.GetAttackDamage();
            }

            if (profile?.Health != null)
            {
                modifyHealth += (int)profile.Health.Value.Base - unit.GetHealth();
            }
        }

        /// <summary>
        /// Runs even when Set throws, so the thread-static unit and the preview are always
        /// restored.
        /// </summary>
        private static void Finalizer((CharacterData Unit, EnemyShardPreview Preview) __state)
        {
            // The covenant copy is read before Current is restored, because afterwards Current
            // refers to the previous preview.
            CovenantData covenantCopy = EnemyShardPreview.Current?.CovenantCopy;
            logbookUnit = __state.Unit;
            EnemyShardPreview.Current = __state.Preview;
            if (covenantCopy != null)
            {
                Object.Destroy(covenantCopy);
            }
        }
    }
}
