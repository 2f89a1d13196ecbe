/*
 * Holds the pact-shard balance rules and the mod's BepInEx entry point. PactShardRules.Load builds
 * one rule set from a JSON node, rejecting malformed rows. Its queries then answer three things by
 * battle number and shard count: which unit a variant replaces, what stat and status bonuses a
 * boss gets, and how a shard budget is spread over wave slots. Plugin installs the Harmony
 * patches, loads each settings file in its own try block, and re-checks runtime state every frame.
 */
using System;
using BepInEx;
using HarmonyLib;

namespace DivineWar
{
    internal sealed class PactShardRules
    {
        internal sealed class Variant
        {
            /// <summary>
            /// Name of the unit that is put in place of the dictionary key's unit.
            /// </summary>
            internal string Replacement;
            internal int Cost;
            /// <summary>
            /// First battle (inclusive) where the rule applies; Load defaults it to 1 when the
            /// value is absent.
            /// </summary>
            internal int FromBattle;
        }

        private sealed class BossUpgrade
        {
            /// <summary>
            /// Null or empty matches every unit name passed to Count.
            /// </summary>
            internal string Unit;
            internal int FromBattle;
            internal int Shards;
            /// <summary>
            /// When set, the bonus is applied once per full multiple of Shards instead of once.
            /// </summary>
            internal bool Repeat;
            internal int Attack;
            internal int Health;
            internal string Status;
            internal int Stacks;

            /// <summary>
            /// Returns how many times this upgrade applies. It returns 0 when the battle is too
            /// early, shards are below the threshold, or a named Unit differs. For example, with
            /// Shards 3 and 7 shards held, Repeat gives 7/3 = 2, without Repeat it gives 1, and 2
            /// shards gives 0.
            /// </summary>
            internal int Count(int battle, int shards, string unit)
            {
                if (battle < FromBattle || shards < Shards ||
                    (!string.IsNullOrEmpty(Unit) && Unit != unit))
                    return 0;
                return Repeat ? shards / Shards : 1;
            }
        }

        /// <summary>
        /// Keyed by source unit name with ordinal comparison; Load rejects duplicate keys and units
        /// mapped to themselves.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Variant> variants =
            new System.Collections.Generic.Dictionary<string, Variant>(StringComparer.Ordinal);
        private readonly System.Collections.Generic.List<BossUpgrade> bossUpgrades =
            new System.Collections.Generic.List<BossUpgrade>();
        internal bool Enabled { get; private set; }

        /// <summary>
        /// Scans replacement names, not keys, so it recognises a unit that has already been
        /// substituted.
        /// </summary>
        internal bool IsVariant(string unit) =>
            System.Linq.Enumerable.Any(variants.Values, rule => rule.Replacement == unit);

        /// <summary>
        /// Checks only the battle threshold, not the cost or Enabled.
        /// </summary>
        internal Variant FindVariant(int battle, string unit)
        {
            return variants.TryGetValue(unit, out var rule) && battle >= rule.FromBattle
                ? rule
                : null;
        }

        /// <summary>
        /// True if any rule is unlocked and within budget, whatever units are actually present.
        /// </summary>
        internal bool HasAffordableVariant(int battle, int shards) =>
            System.Linq.Enumerable.Any(variants.Values,
                rule => battle >= rule.FromBattle && shards >= rule.Cost);

        /// <summary>
        /// Sums attack and health over every matching upgrade, each scaled by its Count. Unlike
        /// GetBossStatuses, it does not consult Enabled.
        /// </summary>
        internal EnemyStatBonus GetBossBonus(int battle, int shards, string unit)
        {
            var attack = 0;
            var health = 0;
            foreach (var rule in bossUpgrades)
            {
                var count = rule.Count(battle, shards, unit);
                attack += count * rule.Attack;
                health += count * rule.Health;
            }
            return new EnemyStatBonus(attack, health);
        }

        /// <summary>
        /// Lazily yields one entry per matching rule that carries a status, without merging repeats
        /// of the same status. For example, Stacks 2 with Count 3 yields 6 stacks.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<(string status, int stacks)> GetBossStatuses(
            int battle, int shards, string unit)
        {
            if (!Enabled)
                yield break;
            foreach (var rule in bossUpgrades)
            {
                var count = rule.Count(battle, shards, unit);
                if (count != 0 && rule.Stacks != 0)
                    yield return (rule.Status, count * rule.Stacks);
            }
        }

        /// <summary>
        /// Spends the shard budget greedily, round-robin across waves visited in a shuffled order,
        /// so the same seed always gives the same selection. Only slots with positive cost are
        /// eligible. Example: costs [[2,0],[3]] with 4 shards and order [1,0]: wave 1 takes cost 3,
        /// leaving 1, then wave 0's cost 2 is skipped, giving [[false,false],[true]].
        /// </summary>
        internal static bool[][] SelectVariants(int[][] waveCosts, int shards, int seed)
        {
            var random = new Random(seed);
            var selected = new bool[waveCosts.Length][];
            var eligible = new int[waveCosts.Length][];
            var cursor = new int[waveCosts.Length];
            for (var wave = 0; wave < waveCosts.Length; wave++)
            {
                selected[wave] = new bool[waveCosts[wave].Length];
                eligible[wave] = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0,
                            waveCosts[wave].Length),
                        slot => waveCosts[wave][slot] > 0));
                Shuffle(eligible[wave], random);
            }
            var order = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Range(0, waveCosts.Length));
            Shuffle(order, random);
            // Guards the empty case because Max throws on an empty sequence; the pass count equals
            // the largest number of eligible slots in any wave.
            var longest = eligible.Length == 0
                ? 0
                : System.Linq.Enumerable.Max(eligible, wave => wave.Length);
            // Each pass offers every wave its next shuffled eligible slot; stops as soon as shards
            // reach 0.
            for (var pass = 0; pass < longest && shards > 0; pass++)
                foreach (var wave in order)
                {
                    // This wave has no eligible slots left to offer.
                    if (cursor[wave] == eligible[wave].Length)
                        continue;
                    var slot = eligible[wave][cursor[wave]++];
                    var cost = waveCosts[wave][slot];
                    // The unaffordable slot is still consumed by the cursor, but a cheaper slot
                    // later can still be taken.
                    if (cost > shards)
                        continue;
                    selected[wave][slot] = true;
                    shards -= cost;
                }
            return selected;
        }

        /// <summary>
        /// In-place Fisher–Yates shuffle; Next(i + 1) picks an index from 0 to i.
        /// </summary>
        private static void Shuffle(int[] values, Random random)
        {
            for (var i = values.Length - 1; i > 0; i--)
            {
                var other = random.Next(i + 1);
                (values[i], values[other]) = (values[other], values[i]);
            }
        }

        /// <summary>
        /// A null node yields an empty rule set with Enabled false. Rows are validated while being
        /// read, and the first invalid row throws.
        /// </summary>
        internal static PactShardRules Load(I2.Loc.SimpleJSON.JSONNode node)
        {
            var rules = new PactShardRules();
            if (node == null)
                return rules;
            EnemyBalanceSettings.RequireObject(node, "pactShards");
            rules.Enabled = EnemyBalanceSettings.ReadBool(node, "enabled", false);
            foreach (var row in Rows(node, "variants"))
            {
                var unit = RequireText(row, "unit");
                var variant = RequireText(row, "variant");
                if (unit == variant || rules.variants.ContainsKey(unit))
                    throw EnemyBalanceSettings.Invalid("pactShards.variants",
                        "invalid or duplicate source " + unit);
                rules.variants.Add(unit, new Variant
                {
                    Replacement = variant,
                    Cost = EnemyBalanceSettings.RequiredInt(row, "cost", 1),
                    FromBattle = EnemyBalanceSettings.ReadInt(row, "fromBattle", 1) ?? 1,
                });
            }
            foreach (var row in Rows(node, "bossUpgrades"))
            {
                // A null from ReadInt means no stacks, so a row without stacks and status is a
                // plain stat upgrade.
                var stacks = EnemyBalanceSettings.ReadInt(row, "stacks", 1) ?? 0;
                var status = row["status"].Value;
                // Status and stacks must both be given or both be omitted; for example, a status
                // with 0 stacks throws.
                if ((stacks != 0) != !string.IsNullOrWhiteSpace(status))
                    throw EnemyBalanceSettings.Invalid("pactShards.bossUpgrades",
                        "status and stacks must be specified together");
                rules.bossUpgrades.Add(new BossUpgrade
                {
                    Unit = row["unit"].Value,
                    FromBattle = EnemyBalanceSettings.ReadInt(row, "fromBattle", 1) ?? 1,
                    Shards = EnemyBalanceSettings.RequiredInt(row, "shards", 1),
                    Repeat = EnemyBalanceSettings.ReadBool(row, "repeat", false),
                    Attack = EnemyBalanceSettings.ReadInt(row, "attack", 0) ?? 0,
                    Health = EnemyBalanceSettings.ReadInt(row, "health", 0) ?? 0,
                    Status = status,
                    Stacks = stacks,
                });
            }
            return rules;
        }

        /// <summary>
        /// Whitespace-only text counts as missing; the field name becomes the error context.
        /// </summary>
        internal static string RequireText(I2.Loc.SimpleJSON.JSONNode row, string field)
        {
            var value = row[field].Value;
            if (string.IsNullOrWhiteSpace(value))
                throw EnemyBalanceSettings.Invalid(field, "text is required");
            return value;
        }

        /// <summary>
        /// Yields nothing when the field is absent and throws if it is not an array. Because it is
        /// an iterator, these checks, and the per-element object check, run only as Load enumerates
        /// it.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<I2.Loc.SimpleJSON.JSONNode> Rows(
            I2.Loc.SimpleJSON.JSONNode node, string field)
        {
            var rows = node[field];
            if (rows == null)
                yield break;
            if (!(rows is I2.Loc.SimpleJSON.JSONArray array))
                throw EnemyBalanceSettings.Invalid(field, "expected an array");
            for (var i = 0; i < array.Count; i++)
            {
                EnemyBalanceSettings.RequireObject(array[i], field);
                yield return array[i];
            }
        }
    }

    [BepInPlugin("tch.mt2.divinewar", "Divine War", "0.2.31")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake; Log and Error dereference it, so they need Awake to have run.
        /// </summary>
        internal static Plugin Instance;
        private Harmony harmony;
        internal static readonly EssenceCatalog Essences = new EssenceCatalog();
        /// <summary>
        /// Keeps these defaults whenever its Load in Awake throws; the same holds for the other
        /// settings fields.
        /// </summary>
        internal static ModeSettings Settings = new ModeSettings();
        internal static DivineNodeSettings NodeSettings =
            new DivineNodeSettings();
        internal static ClassicNodeLayoutSettings ClassicNodeLayout =
            ClassicNodeLayoutSettings.Default;
        internal static DivineUiLayoutSettings UiLayout =
            DivineUiLayoutSettings.Default;
        /// <summary>
        /// Both Divine modes count as divine; a native run does not.
        /// </summary>
        internal static bool IsDivine =>
            SaveSlot.CurrentMode != DivineRunMode.Native;

        /// <summary>
        /// Patches are installed first; if that fails, everything is undone and the component is
        /// disabled, so Update stops running and no configuration is loaded. Each later step is
        /// isolated so a failure only logs and leaves the previous value in place.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            // Stored as a delegate so the language is read at each use rather than fixed at
            // startup.
            DivineText.GameLanguage = () => LocalizationUtil.CurrentLanguageCode;
            harmony = new Harmony("tch.mt2.divinewar");
            try { harmony.PatchAll(); }
            catch (Exception exception)
            {
                harmony.UnpatchSelf();
                Logger.LogError("Divine War patches could not be installed; mode entry disabled.");
                Logger.LogError(exception);
                enabled = false;
                return;
            }
            try { EssenceSubtypeFilters.Install(harmony); }
            catch (Exception exception)
            { Logger.LogError("Fusion subtype upgrade filter hook unavailable."); Logger.LogError(exception); }
            try { Essences.LoadAdjacentConfig(); }
            catch (Exception exception) { Logger.LogError(exception); }
            try { Settings = ModeSettings.Load(); }
            catch (Exception exception) { Logger.LogError(exception); }
            // Must follow the Settings load, because Load replaces the object this writes into.
            try { Settings.Difficulty = DifficultyRuntime.Library.Selection; }
            catch (Exception exception)
            { Logger.LogError(exception); }
            try { NodeSettings = DivineNodeSettings.Load(); }
            catch (Exception exception) { Logger.LogError(exception); }
            try { ClassicNodeLayout = ClassicNodeLayoutSettings.Load(); }
            catch (Exception exception) { Logger.LogError(exception); }
            try { UiLayout = DivineUiLayoutSettings.Load(); }
            catch (Exception exception)
            { Logger.LogError("Invalid ui-layout.jsonc: " + exception); }
            // Runs after every settings load above.
            DivineSeedRules.CaptureStartupFiles();
            Logger.LogInfo("Divine War " +
                GetType().Assembly.GetName().Version.ToString(3) + " Punished prototype loaded");
        }

        /// <summary>
        /// Per-frame polling of runtime mode state, followed by the stale temple check.
        /// </summary>
        private void Update()
        {
            ModeSettingsRuntime.Refresh();
            SpellStitch.RefreshActive();
            SaveSlot.RefreshReplayTransition();
            // A stale temple choice is cleared when the active save is native or belongs to a
            // different run.
            if (TempleSelection.ActiveSave != null &&
                (SaveSlot.ModeFor(TempleSelection.ActiveSave) == DivineRunMode.Native ||
                 RunId(TempleSelection.ActiveSave) != TempleSelection.ActiveRunId))
                TempleSelection.ResetActive();
        }

        private void OnDestroy()
        {
            // Null-conditional in case harmony was never assigned.
            harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Reads a field of the value's runtime type by reflection, including non-public fields. A
        /// null value, a missing field, or a wrong T throws.
        /// </summary>
        internal static T Field<T>(object value, string name)
        {
            return (T)AccessTools.Field(value.GetType(), name).GetValue(value);
        }

        internal static void Log(string message) { Instance.Logger.LogInfo(message); }

        internal static void Error(Exception exception)
        {
            Instance.Logger.LogError(exception);
        }

        /// <summary>
        /// Gives null both for a null save and when GetRunId throws NullReferenceException; Update
        /// compares the result with TempleSelection.ActiveRunId.
        /// </summary>
        internal static string RunId(SaveManager save)
        {
            try { return save?.GetRunId(); }
            catch (NullReferenceException) { return null; }
        }
    }
}
