/*
 * Built once per AllGameData from the units the run's wave data references, keeping only those
 * allowed to be Chosen. Native Chosen variants go straight into All. Each non-boss ordinary unit
 * is paired with a native Chosen whose key is its own plus "_Chosen" (one rock unit uses a fixed
 * key) or, when none exists, with a new clone. ByOrdinaryKey maps ordinary key to Chosen,
 * OrdinaryByNativeChosenKey maps a native Chosen key back, Generated maps ordinary unit to clone,
 * and generatedById backs FindCharacterData. Generated ids carry IdPrefix, except the Forsaken
 * clone, whose fixed id IsGenerated also accepts.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DivineWar;

// Creates Chosen clones of non-boss units that have no native Chosen variant. They are cached per AllGameData, kept out of the bundled
// data store, and resolved through AllGameData.FindCharacterData.
sealed class ClassicChosenCatalog
{
    const string IdPrefix = "tch.divinewar.classic.chosen.";
    const string ForsakenId = "37ad1c20-5757-4295-8784-806b877ef368";
    const string ForsakenKey = "HordeT1_Forsaken";
    static readonly ConditionalWeakTable<AllGameData, ClassicChosenCatalog> Catalogs = new();

    internal readonly Dictionary<string, CharacterData> ByOrdinaryKey = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, CharacterData> OrdinaryByNativeChosenKey = new(StringComparer.Ordinal);
    internal readonly Dictionary<CharacterData, CharacterData> Generated = new();
    readonly Dictionary<string, CharacterData> generatedById = new(StringComparer.Ordinal);
    internal readonly HashSet<CharacterData> All = new();

    ClassicChosenCatalog(AllGameData all)
    {
        // Native Chosen units sharing an asset key collapse to the first one found.
        var native = all.GetAllCharacterData().Where(unit => unit != null && unit.IsChosenVariant())
            .GroupBy(unit => unit.GetAssetKey(), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        foreach (var unit in PactShardWavePlan.WaveFields.ReferencedUnits(
            all.GetBalanceData().GetRunData(false, false, false)))
        {
            if (unit == null) continue;
            string original = unit.GetAssetKey();
            if (!ClassicRunRules.CanBeChosen(original)) continue;
            if (unit.IsChosenVariant()) { All.Add(unit); continue; }
            // A repeated ordinary key is skipped, so each ordinary unit is paired once and the Add
            // calls below cannot hit a duplicate key.
            if (!IsNonBoss(unit) || ByOrdinaryKey.ContainsKey(original)) continue;
            const string BasicSpikyRock = "SpikyRockT3_BasicNonAttack";
            const string BasicSpikyRockChosen = "SpikyRockT3_Chosen_Boss_BasicNonAttack";
            string chosenKey = original == BasicSpikyRock ? BasicSpikyRockChosen : original + "_Chosen";
            if (!native.TryGetValue(chosenKey, out var companion))
            {
                companion = Create(unit, chosenKey);
                Generated.Add(unit, companion);
                generatedById.Add(companion.GetID(), companion);
            }
            else OrdinaryByNativeChosenKey.Add(chosenKey, unit);
            ByOrdinaryKey.Add(original, companion);
            All.Add(companion);
        }
    }

    internal static ClassicChosenCatalog For(AllGameData all) => Catalogs.GetValue(all, data => new ClassicChosenCatalog(data));

    /// <summary>
    /// A null id is never generated.
    /// </summary>
    internal static bool IsGenerated(string id) => id == ForsakenId || (id != null && id.StartsWith(IdPrefix, StringComparison.Ordinal));

    // Stats of a generated Chosen; Forsaken is fixed at 5/5.
    internal static (int Attack, int Health) GeneratedStats(int attack, int health, bool forsaken) =>
        forsaken ? (5, 5) : (attack > 0 ? attack + 1 : attack, health + Math.Max(2, (health + 3) / 4));

    /// <summary>
    /// Null counts as not non-boss; minibosses, outer train bosses, companion bosses and units with
    /// the boss subtype are all excluded.
    /// </summary>
    internal static bool IsNonBoss(CharacterData unit) => unit != null &&
        !unit.IsMiniboss() && !unit.IsOuterTrainBoss() && !unit.IsCompanionBoss() &&
        !unit.GetSubtypes().Any(subtype => subtype.Key == "SubtypesData_Boss");

    static CharacterData Create(CharacterData ordinary, string key)
    {
        bool forsaken = ordinary.GetAssetKey() == ForsakenKey;
        string id = forsaken ? ForsakenId : IdPrefix + ordinary.GetID();
        string nameKey = forsaken ? "tch.divinewar.classic.forsaken.name" : id + ".name";
        // Instantiate gives a separate asset; DontUnloadUnusedAsset keeps it alive through
        // unused-asset unloads, since no bundle references it.
        var unit = UnityEngine.Object.Instantiate(ordinary);
        unit.hideFlags |= UnityEngine.HideFlags.DontUnloadUnusedAsset;
        unit.name = key;
        // The id field is declared on the GameData base, so it is looked up there.
        AccessTools.Field(typeof(GameData), "id").SetValue(unit, id);
        Set(unit, "nameKey", nameKey);
        // Example: 3/10 becomes 4/13 (10 + max(2, 13/4)); 0/4 becomes 0/6, since zero attack is
        // not raised and the health bonus is at least 2.
        var (attack, health) = GeneratedStats(ordinary.GetAttackDamage(), ordinary.GetHealth(), forsaken);
        Set(unit, "health", health);
        Set(unit, "attackDamage", attack);
        Set(unit, "chosenVariant", true);
        // Show the generated unit in the logbook.
        Set(unit, "hideInLogbook", false);
        RegisterName(ordinary, nameKey);
        return unit;
    }

    // An added term would otherwise fall back to its own key. Set every
    // language now, using each ordinary unit's native name.
    static void RegisterName(CharacterData ordinary, string key)
    {
        var source = LocalizationUtil.GetMainLanguageSource();
        var nameTerm = source.GetTermData(ordinary.GetNameKey(), false);
        var chosenTerm = source.GetTermData(key) ?? source.AddTerm(key);
        // Sizes the term to the source's language count before filling each slot.
        chosenTerm.SetNumLanguages(source.mLanguages.Count);
        for (int i = 0; i < source.mLanguages.Count; i++)
        {
            var language = source.mLanguages[i].Code ?? "";
            // ElementAtOrDefault tolerates a term with fewer languages; a blank name falls back to
            // the English name.
            string ordinaryName = nameTerm?.Languages?.ElementAtOrDefault(i);
            if (string.IsNullOrWhiteSpace(ordinaryName)) ordinaryName = ordinary.Cheat_GetNameEnglish();
            // zh-TW has its own template; other Chinese codes pass a null fallback to ForLanguage,
            // and every other language uses the English template.
            string fallback = language == "zh-TW" ? "神選{0}" : language.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                ? null : "Chosen {0}";
            chosenTerm.Languages[i] = string.Format(DivineText.ForLanguage("enemy.chosenName", language, fallback), ordinaryName);
        }
    }

    static void Set(CharacterData unit, string field, object value) =>
        AccessTools.Field(typeof(CharacterData), field).SetValue(unit, value);

    // Resolves generated ids, which are not in the bundled data; other ids pass through untouched.
    [HarmonyPatch(typeof(AllGameData), nameof(AllGameData.FindCharacterData))]
    static class LoadChosenVariant
    {
        static bool Prefix(AllGameData __instance, string id, ref CharacterData __result)
        {
            // Non-generated ids run the original lookup.
            if (!IsGenerated(id)) return true;
            var catalog = For(__instance);
            catalog.generatedById.TryGetValue(id, out __result);
            if (__result == null) __result = null; // turns a destroyed Unity object into a real null
            // False skips the original even when the id is unknown, so such ids resolve to null.
            return false;
        }
    }
}
