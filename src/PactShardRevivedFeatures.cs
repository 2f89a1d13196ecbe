/*
 * Hooks the main menu, the Rift Station screens and enemy wave spawning. The menu patches install
 * a DivineEntry component, route input to it, add its button to the menu's navigation list, and
 * call SaveSlot.SelectNative before the standard run and soul screens open. ReturnToRiftStation
 * goes to the main menu instead whenever SaveSlot.IsRegionDivine is true. PactShardWavePlan
 * snapshots the Pact Shard count, distance and run id when a battle's spawn pattern is set. The
 * first time that battle's groups are read, it builds per-group replacement arrays and swaps the
 * chosen variants into GetCharacters results; a CollectReferencedCharacters postfix adds the
 * variant units to the collected set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DG.Tweening;
using HarmonyLib;
using ShinyShoe;
using UnityEngine;
using UnityEngine.UI;

namespace DivineWar
{
    /// <summary>
    /// Before the menu initializes, ends any ClassicDivinityTest and notifies SaveSlot; after it
    /// initializes, makes sure exactly one DivineEntry component is attached and installed.
    /// </summary>
    [HarmonyPatch(typeof(MainMenuScreen), nameof(MainMenuScreen.Initialize))]
    internal static class MainMenuInstall
    {
        private static void Prefix(MainMenuScreen __instance)
        {
            // The save manager is a private field of the screen, read by name through
            // Plugin.Field.
            SaveManager save = Plugin.Field<SaveManager>(__instance, "saveManager");
            ClassicDivinityTest.End(save);
            SaveSlot.OnMainMenuOpened(save);
        }

        private static void Postfix(MainMenuScreen __instance)
        {
            try
            {
                // Reuses an existing component, so initializing the same screen again installs the
                // entry again rather than stacking a second component.
                var entry = __instance.GetComponent<DivineEntry>();
                if (entry == null)
                    entry = __instance.gameObject.AddComponent<DivineEntry>();
                entry.Install(__instance);
            }
            catch (Exception error)
            {
                // Errors are logged and swallowed so a failed install leaves the menu itself
                // usable.
                Plugin.Error(error);
            }
        }
    }

    /// <summary>
    /// Lets DivineEntry consume menu input; returning false skips the game's handler, and __result
    /// = true reports the input as handled.
    /// </summary>
    [HarmonyPatch(
        typeof(MainMenuScreen),
        nameof(MainMenuScreen.ApplyScreenInput)
    )]
    internal static class MainMenuInput
    {
        private static bool Prefix(
            MainMenuScreen __instance,
            CoreInputControlMapping mapping,
            IGameUIComponent triggeredUI,
            InputManager.Controls triggeredMappingID,
            ref bool __result
        )
        {
            var entry = __instance.GetComponent<DivineEntry>();
            // While the start-run options dialog is open, input always goes to the game so the
            // entry cannot steal it from that dialog.
            if (Plugin.Field<GameModeOptionsDialog>(
                    __instance,
                    "startRunOptionsDialog"
                )?.IsOpen ?? false)
            {
                return true;
            }
            // A missing component or an unhandled input falls through to the original handler
            // unchanged.
            if (entry == null || !entry.Handle(
                    mapping,
                    triggeredUI,
                    triggeredMappingID
                ))
            {
                return true;
            }

            __result = true;
            return false;
        }
    }

    /// <summary>
    /// Appends the entry's button to the private menuButtons list after the game rebuilds it, so
    /// the button takes part in menu navigation.
    /// </summary>
    [HarmonyPatch(
        typeof(MainMenuScreen),
        nameof(MainMenuScreen.CollectMenuButtons)
    )]
    internal static class MainMenuNavigation
    {
        private static void Postfix(MainMenuScreen __instance)
        {
            if (__instance == null)
                return;
            try
            {
                MainMenuButton button = __instance
                    .GetComponent<DivineEntry>()?.Button;
                if (button == null)
                    return;
                List<MainMenuButton> buttons =
                    Plugin.Field<List<MainMenuButton>>(__instance, "menuButtons");
                // The Contains check keeps repeated CollectMenuButtons calls from adding the same
                // button more than once.
                if (buttons != null && !buttons.Contains(button))
                    buttons.Add(button);
            }
            catch (UnityEngine.MissingReferenceException)
            {
            }
        }
    }

    /// <summary>
    /// Opening the standard run dialog selects the native save slot with true, before the game
    /// reads any save data for that dialog.
    /// </summary>
    [HarmonyPatch(
        typeof(MainMenuScreen),
        nameof(MainMenuScreen.OpenStartRunDialog)
    )]
    internal static class ClassicMenuIsolation
    {
        private static void Prefix(MainMenuScreen __instance)
        {
            SaveSlot.SelectNative(
                Plugin.Field<SaveManager>(__instance, "saveManager"),
                true
            );
        }
    }

    /// <summary>
    /// Initializing the soul screen selects the native slot with false instead.
    /// </summary>
    [HarmonyPatch(
        typeof(SoulSaviorScreen),
        nameof(SoulSaviorScreen.Initialize)
    )]
    internal static class SoulMenuIsolation
    {
        private static void Prefix(SoulSaviorScreen __instance)
        {
            SaveSlot.SelectNative(
                Plugin.Field<SaveManager>(__instance, "saveManager"),
                false
            );
        }
    }

    /// <summary>
    /// Entering the Rift Station from the main menu uses the same true selection as the standard
    /// run dialog.
    /// </summary>
    [HarmonyPatch(
        typeof(MainMenuScreen),
        "HandleTheRiftStationSelected"
    )]
    internal static class RiftStationEntryIsolation
    {
        private static void Prefix(MainMenuScreen __instance)
        {
            SaveSlot.SelectNative(
                Plugin.Field<SaveManager>(__instance, "saveManager"),
                true
            );
        }
    }

    /// <summary>
    /// Re-selects the native slot with false each time the soul screen is activated; deactivation
    /// leaves the slot as it is.
    /// </summary>
    [HarmonyPatch(
        typeof(SoulSaviorScreen),
        nameof(SoulSaviorScreen.SetScreenActive)
    )]
    internal static class RiftStationActivationIsolation
    {
        private static void Prefix(SoulSaviorScreen __instance, bool active)
        {
            if (active)
            {
                SaveSlot.SelectNative(
                    Plugin.Field<SaveManager>(__instance, "saveManager"),
                    false
                );
            }
        }
    }

    /// <summary>
    /// In the Divine region, the return to the Rift Station is replaced by a return to the main
    /// menu, and the original method is skipped.
    /// </summary>
    [HarmonyPatch(
        typeof(ScreenManager),
        nameof(ScreenManager.ReturnToRiftStation)
    )]
    internal static class DivineReturnToMainMenu
    {
        private static bool Prefix(ScreenManager __instance)
        {
            if (!SaveSlot.IsRegionDivine())
                return true;
            __instance.ReturnToMainMenu();
            return false;
        }
    }

    /// <summary>
    /// Per-battle plan of which enemy units in a spawn pattern are swapped for Pact Shard variants,
    /// attached to the pattern object and built lazily on first use.
    /// </summary>
    internal sealed class PactShardWavePlan
    {
        /// <summary>
        /// A ConditionalWeakTable holds plans without keeping patterns alive; a plan disappears
        /// with its pattern or when ResetState removes it.
        /// </summary>
        private static readonly ConditionalWeakTable<SpawnPatternData, PactShardWavePlan>
            Plans = new ConditionalWeakTable<SpawnPatternData, PactShardWavePlan>();

        /// <summary>
        /// Private-field and private-method accessors into the game's spawn data, plus helpers that
        /// list every unit a run can spawn.
        /// </summary>
        internal static class WaveFields
        {
            internal static readonly AccessTools.FieldRef<SpawnPatternData, SpawnPatternData.SpawnGroupPoolsDataList>
                Pools = AccessTools.FieldRefAccess<SpawnPatternData, SpawnPatternData.SpawnGroupPoolsDataList>(
                    "spawnGroupWaves"
                );
            internal static readonly AccessTools.FieldRef<SpawnGroupPoolData, SpawnGroupPoolData.SpawnGroupDataList>
                Groups = AccessTools.FieldRefAccess<SpawnGroupPoolData, SpawnGroupPoolData.SpawnGroupDataList>(
                    "possibleGroups"
                );
            internal static readonly AccessTools.FieldRef<SpawnGroupData, SpawnGroupData.CharacterDataContainerList>
                Slots = AccessTools.FieldRefAccess<SpawnGroupData, SpawnGroupData.CharacterDataContainerList>(
                    "characterDataContainerList"
                );
            /// <summary>
            /// Open-instance delegate to the private replacement-aware resolver; the first argument
            /// is the SpawnGroupData the call runs on.
            /// </summary>
            internal static readonly Func<SpawnGroupData, SpawnGroupData.CharacterDataContainer, IReadOnlyList<CovenantState>, SaveManager, CharacterData>
                ResolveSlot = (Func<SpawnGroupData, SpawnGroupData.CharacterDataContainer, IReadOnlyList<CovenantState>, SaveManager, CharacterData>)
                    AccessTools.Method(
                        typeof(SpawnGroupData),
                        "GetCharacterToSpawnConsideringReplacements"
                    ).CreateDelegate(
                        typeof(Func<
                            SpawnGroupData,
                            SpawnGroupData.CharacterDataContainer,
                            IReadOnlyList<CovenantState>,
                            SaveManager,
                            CharacterData
                        >)
                    );

            /// <summary>
            /// Gathers every scenario of the run, collects the units its waves reference, and adds
            /// units that those units reference. By default only the wave pools are read;
            /// includeBosses reads the whole pattern, and includeTrialSpawns adds units spawned by
            /// monster-side trial effects.
            /// </summary>
            internal static HashSet<CharacterData> ReferencedUnits(
                RunData run,
                bool includeBosses = false,
                bool includeTrialSpawns = false
            )
            {
                var units = new HashSet<CharacterData>();
                var scenarios = new List<ScenarioData>();
                for (
                    int distance = 0;
                    distance < run.GetNumDistances();
                    distance++
                )
                {
                    run.GetDistanceData(distance)
                        .GetAllScenarioDatas(scenarios);
                }
                // Region runs can swap scenarios per difficulty tier, so the replacement scenarios
                // are collected too.
                if (run.RegionRunData.IsRegionRun)
                {
                    foreach (var tier in run.RegionRunData.DifficultyTiers)
                    {
                        foreach (var replacement in tier.ScenarioReplacements)
                        {
                            scenarios.Add(replacement.ReplacementScenario);
                        }
                    }
                }
                // Distinct avoids walking a scenario shared by several distances more than once;
                // null scenarios yield no pattern and are skipped, which also keeps the trial
                // lookup below from seeing null.
                foreach (ScenarioData scenario in scenarios.Distinct())
                {
                    SpawnPatternData pattern = scenario?.GetSpawnPattern();
                    if (pattern == null)
                        continue;
                    if (includeBosses)
                    {
                        // Goes through the patched CollectReferencedCharacters, so the
                        // PreloadVariants postfix in this class also runs on this call.
                        pattern.CollectReferencedCharacters(units);
                    }
                    else
                    {
                        foreach (SpawnGroupPoolData pool in Pools(pattern))
                        {
                            pool?.CollectReferencedCharacters(
                                units
                            );
                        }
                    }
                    if (includeTrialSpawns)
                    {
                        TrialData[] trials =
                            scenario.GetTrialDataList()?.TrialsData;
                        if (trials != null)
                        {
                            foreach (TrialData trial in trials)
                            {
                                if (trial == null)
                                    continue;
                                foreach (
                                    RelicEffectData effect in
                                    TrialSpawnEffects(trial.Sin)
                                )
                                {
                                    units.UnionWith(effect.GetParamCharacters());
                                }
                            }
                        }
                    }
                }
                // Expands the set with characters the collected characters themselves reference.
                CharacterData.AddCharactersReferencedByCharacters(units);
                return units;
            }

            /// <summary>
            /// Selects start-of-combat spawn effects whose source team includes Monsters; a null
            /// trial yields an empty sequence.
            /// </summary>
            internal static IEnumerable<RelicEffectData> TrialSpawnEffects(
                RelicData trial
            )
            {
                if (trial == null)
                    return Enumerable.Empty<RelicEffectData>();
                return trial.GetEffects().Where(effect =>
                    effect.GetEffectClassName()
                        == "RelicEffectSpawnUnitStartOfCombat"
                    && (effect.GetParamSourceTeam() & Team.Type.Monsters) != 0
                );
            }
        }

        /// <summary>
        /// Resetting a pattern drops its plan, so the next battle on it starts from a fresh
        /// snapshot.
        /// </summary>
        [HarmonyPatch(
            typeof(SpawnPatternData),
            nameof(SpawnPatternData.ResetState)
        )]
        private static class ResetPlan
        {
            private static void Postfix(SpawnPatternData __instance)
            {
                Plans.Remove(__instance);
            }
        }

        /// <summary>
        /// Snapshots the Pact Shard count when the hero manager receives the battle's spawn
        /// pattern, and starts telemetry with that count. Preview mode and inactive enemy balance
        /// are ignored.
        /// </summary>
        [HarmonyPatch(
            typeof(HeroManager),
            nameof(HeroManager.SetSpawnPattern)
        )]
        private static class SnapshotShards
        {
            private static void Postfix(
                SpawnPatternData setSpawnPattern,
                SaveManager ___saveManager
            )
            {
                if (setSpawnPattern == null
                    || !EnemyBalance.IsActive(___saveManager)
                    || ___saveManager.PreviewMode)
                    return;
                // ConditionalWeakTable.Add throws on an existing key, so any older plan for this
                // pattern is removed first.
                Plans.Remove(setSpawnPattern);
                if (Plugin.Settings.EnemyBalance.PactShards.Enabled)
                {
                    Plans.Add(
                        setSpawnPattern,
                        new PactShardWavePlan(___saveManager)
                    );
                }
                // Runs after the plan is stored, so GetBattleShards reports the snapshot just
                // taken; when Pact Shards are disabled it falls back to the live count.
                DivineBattleTelemetry.Begin(
                    ___saveManager,
                    GetBattleShards(___saveManager)
                );
            }
        }

        /// <summary>
        /// Replaces units in the list GetCharacters returns with the current plan's choices for
        /// this spawn group.
        /// </summary>
        [HarmonyPatch(
            typeof(SpawnGroupData),
            nameof(SpawnGroupData.GetCharacters)
        )]
        private static class ChooseVariants
        {
            private static void Postfix(
                SpawnGroupData __instance,
                IReadOnlyList<CovenantState> covenantStates,
                SaveManager saveManager,
                CharacterData bossCharacter,
                List<CharacterData> __result
            )
            {
                PactShardRules rules = Plugin.Settings.EnemyBalance.PactShards;
                EnemyWaveRules waves = Plugin.Settings.EnemyBalance.Waves;
                if (!rules.Enabled || !EnemyBalance.IsActive(saveManager))
                    return;
                ScenarioData scenario =
                    saveManager.GetCurrentScenarioData();
                SpawnPatternData pattern = scenario?.GetSpawnPattern();
                // The plan is found through the current scenario's pattern, not the group, and
                // Current discards it if it belongs to another distance or run.
                PactShardWavePlan plan = Current(saveManager, pattern);
                if (plan == null)
                    return;
                if (!plan.initialized)
                {
                    // Set before Build runs, so a Build that throws or returns null is not retried
                    // for this plan and the battle keeps its original units.
                    plan.initialized = true;
                    // One-based number of the battle being fought: with no battles completed,
                    // battle is 1.
                    int battle =
                        saveManager.GetRunState().GetNumBattlesCompleted()
                        + 1;
                    int budget = DifficultyRuntime
                        .At(saveManager, false).Budget(plan.shards);
                    // Skips building entirely when no wave rules are configured and no Pact Shard
                    // variant fits the budget at this battle.
                    if (waves.Configured
                        || rules.HasAffordableVariant(battle, budget))
                    {
                        try
                        {
                            plan.replacements = plan.Build(
                                pattern,
                                scenario.name,
                                rules,
                                waves,
                                battle,
                                saveManager,
                                covenantStates,
                                bossCharacter,
                                budget
                            );
                        }
                        catch (Exception error)
                        {
                            Plugin.Error(error);
                        }
                    }
                }
                // Groups absent from the plan, or whose result length differs from the planned
                // slot array, are left unchanged so slots cannot be misaligned.
                if (plan.replacements == null
                    || !plan.replacements.TryGetValue(
                        __instance,
                        out CharacterData[] replacement
                    )
                    || replacement.Length != __result.Count)
                    return;
                for (int slot = 0; slot < replacement.Length; slot++)
                {
                    // A null entry means that slot keeps the unit the game chose.
                    if (replacement[slot] != null)
                        __result[slot] = replacement[slot];
                }
            }
        }

        /// <summary>
        /// Adds the variant units that could replace collected units, so they are among the
        /// referenced characters when the pattern's units are gathered.
        /// </summary>
        [HarmonyPatch(
            typeof(SpawnPatternData),
            nameof(SpawnPatternData.CollectReferencedCharacters)
        )]
        private static class PreloadVariants
        {
            /// <summary>
            /// Works from the current scenario and battle of the active save, not from the pattern
            /// the call ran on.
            /// </summary>
            private static void Postfix(ICollection<CharacterData> collected)
            {
                PactShardRules rules = Plugin.Settings.EnemyBalance.PactShards;
                EnemyWaveRules waves = Plugin.Settings.EnemyBalance.Waves;
                if (!rules.Enabled)
                    return;
                SaveManager save = AllGameManagers.Instance?.GetSaveManager();
                if (!EnemyBalance.IsActive(save))
                    return;
                int battle = save.GetRunState().GetNumBattlesCompleted() + 1;
                string[] names = collected
                    .Where(unit => unit != null)
                    .Select(unit => unit.GetAssetKey())
                    .ToArray();
                // With configured waves, the wave rules name the units for this scenario;
                // otherwise each collected unit's Pact Shard rule for this battle supplies its
                // replacement. Distinct resolves each name once.
                foreach (
                    string variant in (waves.Configured
                        ? waves.ReferencedUnits(
                            save.GetCurrentScenarioData()?.name,
                            names
                        )
                        : names.Select(name => rules.FindVariant(battle, name))
                            .Where(rule => rule != null)
                            .Select(rule => rule.Replacement))
                        .Distinct()
                )
                {
                    CharacterData replacement = ResolveReplacement(
                        save,
                        variant
                    );
                    // Names that match no eligible character data are skipped.
                    if (replacement != null)
                        collected.Add(replacement);
                }
            }
        }

        /// <summary>
        /// Shard count for the current battle: the plan's snapshot while a valid plan exists,
        /// otherwise the live run count from DivineRunState.
        /// </summary>
        internal static int GetBattleShards(SaveManager save)
        {
            if (Plugin.Settings.EnemyBalance.PactShards.Enabled)
            {
                SpawnPatternData pattern =
                    save.GetCurrentScenarioData()?.GetSpawnPattern();
                PactShardWavePlan plan = Current(save, pattern);
                if (plan != null)
                    return plan.shards;
            }
            return DivineRunState.GetShards(save);
        }

        private static PactShardWavePlan Current(
            SaveManager save,
            SpawnPatternData pattern
        )
        {
            // A plan counts only for the distance and run id it was created under, so a pattern
            // object reused later does not carry an old snapshot forward.
            if (pattern != null
                && Plans.TryGetValue(pattern, out PactShardWavePlan plan)
                && plan.distance == save.GetCurrentDistance()
                && plan.runId == Plugin.RunId(save))
            {
                return plan;
            }
            return null;
        }

        /// <summary>
        /// Shards, distance and run id are fixed at construction; Current compares distance and
        /// runId against the live save.
        /// </summary>
        private readonly int shards;
        private readonly int distance;
        private readonly string runId;
        /// <summary>
        /// Maps each active spawn group to one entry per kept slot; stays null until Build succeeds
        /// with at least a non-null result.
        /// </summary>
        private Dictionary<SpawnGroupData, CharacterData[]> replacements;
        private bool initialized;

        private PactShardWavePlan(SaveManager save)
        {
            shards = DivineRunState.GetShards(save);
            distance = save.GetCurrentDistance();
            runId = Plugin.RunId(save);
        }

        /// <summary>
        /// Builds the replacement map for the battle. Each active group's slots get an
        /// ordinary-unit swap, a fixed variant from wave rules, or a costed Pact Shard candidate.
        /// SelectVariants then picks candidates within the budget, and only groups with a
        /// replacement are returned. Returns null when nothing in the unlocked waves could change.
        /// </summary>
        private Dictionary<SpawnGroupData, CharacterData[]> Build(
            SpawnPatternData pattern,
            string scenario,
            PactShardRules rules,
            EnemyWaveRules waves,
            int battle,
            SaveManager save,
            IReadOnlyList<CovenantState> covenants,
            CharacterData boss,
            int budget
        )
        {
            var candidates = new List<SpawnGroupPoolData>();
            pattern.GetUnlockedWaves(save, candidates);
            // Maps battles to wave rule indices: battle 1 gives 0, battles 2 and 3 give 1, battles
            // 4 and 5 give 2.
            int explicitWave = battle < 2
                ? 0
                : (battle - 2) / 2 + 1;
            // Without fixed slots for this wave, the plan is worthwhile only if some unit in the
            // unlocked pools is elite or has a variant costing no more than the budget.
            if (!waves.HasFixedSlots(scenario, explicitWave))
            {
                var referenced = new HashSet<CharacterData>();
                foreach (SpawnGroupPoolData candidate in candidates)
                    candidate.CollectReferencedCharacters(referenced);
                if (!referenced.Any(unit =>
                    unit != null
                    && (waves.IsElite(unit.GetAssetKey())
                        || FindVariant(unit.GetAssetKey())
                            is PactShardRules.Variant candidateRule
                        && candidateRule.Cost <= budget)))
                {
                    return null;
                }
            }
            SpawnPatternData.SpawnGroupPoolsDataList waveArray =
                WaveFields.Pools(pattern);
            // Plans one row per unlocked wave; pattern.GetGroup below is asked for the group of
            // the same wave index.
            int waveCount = candidates.Count;
            SpawnGroupData[] original = new SpawnGroupData[waveCount];
            var replacements = new List<CharacterData>[waveCount];
            var costs = new List<CharacterData>[waveCount];
            int[][] slotCosts = new int[waveCount][];
            // Caches name lookups for this build, including names that resolve to null, so each
            // name scans the game data once.
            var resolved = new Dictionary<string, CharacterData>(
                StringComparer.Ordinal
            );
            // A group object reached by more than one wave is planned only once; its later rows
            // stay empty, which also keeps result.Add from seeing the same key twice.
            var planned = new HashSet<SpawnGroupData>();
            // Null covenants become an empty list before being passed to the resolver.
            covenants = covenants ?? Array.Empty<CovenantState>();

            for (int planIndex = 0; planIndex < waveCount; planIndex++)
            {
                SpawnGroupData active = pattern.GetGroup(save, planIndex);
                original[planIndex] = active;
                var rowCosts = new List<int>();
                replacements[planIndex] = new List<CharacterData>();
                costs[planIndex] = new List<CharacterData>();
                if (!planned.Add(active)
                    || (!waves.Configured
                        && active.HasBossCharacter()))
                {
                    // Groups already planned, and boss groups when no waves
                    // are configured, take no variants.
                    slotCosts[planIndex] = Array.Empty<int>();
                    continue;
                }
                // One-based positions for wave-rule lookups, 0 when not found: the pool's position
                // in the pattern's full wave list and the group's position in that pool.
                int pool = ArrayIndex(waveArray, candidates[planIndex]);
                int group = ArrayIndex(
                    WaveFields.Groups(candidates[planIndex]),
                    active
                );
                SpawnGroupData.CharacterDataContainerList slots =
                    WaveFields.Slots(active);
                for (int slot = 0; slot < slots.Length; slot++)
                {
                    SpawnGroupData.CharacterDataContainer container =
                        slots[slot];
                    // Boss slots take the boss passed to GetCharacters; other slots are resolved
                    // the way the game would, with covenant replacements applied.
                    CharacterData spawned = container.UseBossCharacter
                        ? boss
                        : WaveFields.ResolveSlot(
                            active,
                            container,
                            covenants,
                            save
                        );
                    // Empty non-boss slots add no entry, which is why the arrays can be shorter
                    // than the container list.
                    if (spawned == null && !container.UseBossCharacter)
                        continue;
                    CharacterData replacement = null;
                    CharacterData cost = null;
                    int replacementCost = 0;
                    // Boss slots, minibosses and outer train bosses keep null entries and zero
                    // cost.
                    if (!container.UseBossCharacter
                        && spawned != null
                        && !spawned.IsMiniboss() && !spawned.IsOuterTrainBoss())
                    {
                        string name = spawned.GetAssetKey();
                        string originalUnit = container.Character
                            ?.GetAssetKey();
                        // Wave rules may map the spawned unit to an ordinary unit; if that equals
                        // the slot's configured character, its existing data is reused instead of
                        // a lookup.
                        string ordinary = waves.OrdinaryUnit(
                            name,
                            originalUnit
                        );
                        if (ordinary != name)
                        {
                            replacement = ordinary == originalUnit
                                ? container.Character
                                : Resolve(ordinary);
                        }
                        string fixedVariant = waves.FixedVariant(
                            scenario,
                            explicitWave,
                            pool,
                            group,
                            slot + 1,
                            ordinary
                        );
                        // A fixed variant overrides any ordinary swap unless its name fails to
                        // resolve, in which case the ordinary swap stays.
                        if (fixedVariant != null)
                        {
                            replacement = Resolve(fixedVariant)
                                ?? replacement;
                        }
                        else
                        {
                            PactShardRules.Variant rule =
                                FindVariant(ordinary);
                            if (rule != null && rule.Cost <= budget)
                            {
                                // An affordable variant becomes a candidate; the slot's cost stays
                                // 0 if its name resolves to nothing.
                                cost = Resolve(rule.Replacement);
                                if (cost != null)
                                    replacementCost = rule.Cost;
                            }
                        }
                    }
                    replacements[planIndex].Add(replacement);
                    costs[planIndex].Add(cost);
                    rowCosts.Add(replacementCost);
                }
                slotCosts[planIndex] = rowCosts.ToArray();
            }
            // Seeded from the run seed and distance, so the same battle in the same run selects
            // the same variants each time the plan is rebuilt.
            int selectionSeed = DivineRunState.ActiveData(save).GetSeed()
                * 397 ^ save.GetCurrentDistance() ^ 0x256209;
            bool[][] selected = PactShardRules.SelectVariants(
                slotCosts,
                budget,
                selectionSeed
            );
            var result = new Dictionary<SpawnGroupData, CharacterData[]>();
            for (int waveIndex = 0; waveIndex < waveCount; waveIndex++)
            {
                for (
                    int slot = 0;
                    slot < selected[waveIndex].Length;
                    slot++
                )
                {
                    // A selected candidate takes the slot, replacing any ordinary swap planned
                    // there; unselected slots keep the ordinary swap or null.
                    if (selected[waveIndex][slot])
                    {
                        replacements[waveIndex][slot] =
                            costs[waveIndex][slot];
                    }
                }
                // Rows with only nulls, including skipped duplicate and boss groups, are left out
                // of the result.
                if (replacements[waveIndex].Any(unit => unit != null))
                    result.Add(
                        original[waveIndex],
                        replacements[waveIndex].ToArray()
                    );
            }
            return result;

            // Uses the wave rules' variant table when waves are configured, otherwise the Pact
            // Shard table.
            PactShardRules.Variant FindVariant(string unitName)
            {
                return waves.Configured
                    ? waves.FindVariant(battle, unitName)
                    : rules.FindVariant(battle, unitName);
            }

            CharacterData Resolve(string unitName)
            {
                if (!resolved.TryGetValue(unitName, out CharacterData unit))
                {
                    unit = ResolveReplacement(save, unitName);
                    resolved.Add(unitName, unit);
                }
                return unit;
            }
        }

        /// <summary>
        /// One-based position of target by reference equality, or 0 when absent; for example the
        /// third item gives 3.
        /// </summary>
        private static int ArrayIndex<T>(IEnumerable<T> items, T target)
            where T : class
        {
            int index = 1;
            foreach (T item in items)
            {
                if (item == target)
                    return index;
                index++;
            }
            return 0;
        }

        /// <summary>
        /// Linear search of all character data for the first entry with that asset key that is
        /// neither a miniboss nor an outer train boss; null if none.
        /// </summary>
        private static CharacterData ResolveReplacement(
            SaveManager save,
            string variant
        )
        {
            return save.GetAllGameData()
                .GetAllCharacterData()
                .FirstOrDefault(data =>
                    data != null
                    && data.GetAssetKey() == variant
                    && !data.IsMiniboss()
                    && !data.IsOuterTrainBoss()
                );
        }
    }
}
