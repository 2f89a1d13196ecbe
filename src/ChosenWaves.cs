/*
 * Replaces spawn group character lists in Classic Divine runs with a budgeted plan, and fixes
 * whether the Classic finale is the custom Titan or the Divinity. ApplyClassicChosen builds one
 * plan per spawn pattern and caches it in Plans. Build walks the waves in play order and swaps
 * rerolled or upgraded units into each group's list, using ClassicWaveBudget to pick the upgrades.
 * ResetClassicChosenPlan drops the cached plan, and PreloadClassicChosen preloads the swapped-in
 * units. ClassicDivineFinale keeps its decisions as marker strings in the run's save data:
 * LockEncounter writes them once at the handoff, and ResolveTitan and SelectTitan read them.
 */
using System.Linq;
using Malee;
using System.Collections.Generic;
using HarmonyLib;

namespace DivineWar
{
    /// <summary>
    /// Central budgeting and planning for native Classic Divinity waves.
    /// </summary>
    internal static class ClassicChosenWaves
    {
        /// <summary>
        /// Relic data ID checked against the covenant states. In a boss battle it turns on the
        /// critical reroll path, and Build leaves it out of the covenants used to resolve slots a
        /// second time.
        /// </summary>
        private const string Covenant10 = "871bec39-7863-4fdd-9919-929d05c92697";
        /// <summary>
        /// Records the inputs a plan was built from, so ApplyClassicChosen can tell when a cached
        /// plan is stale. Groups stays null if Build threw, and then groups keep their native lists
        /// until one of these inputs changes.
        /// </summary>
        private sealed class Plan
        {
            internal SaveManager Save;
            internal string RunId;
            internal int Distance;
            /// <summary>
            /// Shard count the budget came from, reported by EntranceShards while the plan still
            /// matches the save, run and distance.
            /// </summary>
            internal int Shards;
            internal int Cycle;
            internal int BudgetPercent;
            internal ChosenSettings Settings;
            internal Dictionary<SpawnGroupData, List<CharacterData>> Groups;
        }
        /// <summary>
        /// Keyed weakly by pattern, so a plan lives no longer than its SpawnPatternData.
        /// ConditionalWeakTable.Add throws on an existing key, which is why the later code removes
        /// the key before adding.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SpawnPatternData, Plan>
            Plans = new System.Runtime.CompilerServices.ConditionalWeakTable<SpawnPatternData, Plan>();
        /// <summary>
        /// Dropping the plan on ResetState makes the next GetCharacters call build a new one.
        /// </summary>
        [HarmonyPatch(typeof(SpawnPatternData), nameof(SpawnPatternData.ResetState))]
        private static class ResetClassicChosenPlan
        {
            private static void Postfix(SpawnPatternData __instance) =>
                Plans.Remove(__instance);
        }
        [HarmonyPatch(typeof(SpawnPatternData), nameof(SpawnPatternData.CollectReferencedCharacters))]
        private static class PreloadClassicChosen
        {
            /// <summary>
            /// Adds the catalog counterpart of every collected unit, so units swapped in later are
            /// already loaded. The asset-key set lets each counterpart be added only once. The
            /// ordinary units added by the first loop are then in the set, so the second loop also
            /// adds their ByOrdinaryKey counterparts.
            /// </summary>
            private static void Postfix(ICollection<CharacterData> collected)
            {
                SaveManager save = AllGameManagers.Instance?.GetSaveManager();
                if (!SaveSlot.IsClassicDivine(save)) return;
                var catalog = ClassicChosenCatalog.For(save.GetAllGameData());
                var assets = new HashSet<string>(collected.Where(unit => unit != null)
                    .Select(unit => unit.GetAssetKey()));
                foreach (var pair in catalog.OrdinaryByNativeChosenKey)
                    if (pair.Value != null && assets.Contains(pair.Key)
                        && assets.Add(pair.Value.GetAssetKey()))
                        collected.Add(pair.Value);
                foreach (var pair in catalog.ByOrdinaryKey)
                    if (pair.Value != null && assets.Contains(pair.Key)
                        && assets.Add(pair.Value.GetAssetKey()))
                        collected.Add(pair.Value);
            }
        }
        [HarmonyPatch(typeof(SpawnGroupData), nameof(SpawnGroupData.GetCharacters))]
        private static class ApplyClassicChosen
        {
            /// <summary>
            /// Works out the plan for the current pattern and hands this group its planned list. It
            /// exits early outside Classic Divine, in endless runs, with no pattern, or for
            /// ClassicDivinityBattle patterns. Looping patterns are skipped unless they belong to
            /// the native finale scenario with the custom Titan active.
            /// </summary>
            private static void Postfix(SpawnGroupData __instance,
                IReadOnlyList<CovenantState> covenantStates, SaveManager saveManager,
                CharacterData bossCharacter, ref List<CharacterData> __result)
            {
                if (!SaveSlot.IsClassicDivine(saveManager) || saveManager.IsEndlessRun) return;
                ScenarioData scenario = saveManager.GetCurrentScenarioData();
                SpawnPatternData pattern = scenario?.GetSpawnPattern();
                if (pattern == null || ClassicDivinityBattle.TryGet(pattern,
                    out ClassicDivinityBattle _)) return;
                bool looping = pattern.GetIsLoopingScenario();
                if (looping && (scenario.GetID()
                    != ClassicDivineFinale.NativeScenarioId
                    || !ClassicDivineFinale.IsCustomTitan(saveManager)))
                    return;
                var cycleState = looping ? ClassicTitanCycles.Current(saveManager) : null;
                int cycle = cycleState?.Cycle ?? 0;
                // The looping Titan finale spends its full shard count; other battles scale shards
                // by the difficulty's percent.
                int budgetPercent = looping ? 100
                    : DifficultyRuntime.ChosenBudgetPercent(saveManager, true);
                int distance = saveManager.GetCurrentDistance();
                string runId = Plugin.RunId(saveManager);
                ChosenSettings settings = Plugin.Settings.Chosen;
                // A cached plan is reused only when every input matches. Settings are compared by
                // reference, so a new settings object forces a rebuild even if its values are the
                // same.
                if (!Plans.TryGetValue(pattern, out Plan plan) || plan.Save != saveManager
                    || plan.RunId != runId || plan.Distance != distance
                    || !ReferenceEquals(plan.Settings, settings) || plan.Cycle != cycle
                    || plan.BudgetPercent != budgetPercent)
                {
                    // An active Titan cycle supplies its own budget shards; without one, the run's
                    // shards are used.
                    int shards = cycleState?.BudgetShards
                        ?? DivineRunState.GetShards(saveManager);
                    // Multiplies in long so a large shard count cannot overflow, and clamps the
                    // result to int. For example, 250 shards at 80 percent gives a budget of 200.
                    int budget = (int)System.Math.Min(int.MaxValue,
                        (long)shards * budgetPercent / 100L);
                    var covenants = covenantStates
                        ?? System.Array.Empty<CovenantState>();
                    // A critical reroll needs both a boss or outer train boss battle and an active
                    // Covenant10 covenant.
                    bool criticalReroll = (scenario.GetDifficulty() == ScenarioDifficulty.Boss
                        || pattern.IsOuterTrainBoss())
                        && covenants.Any(state => state.GetRelicDataID()
                            == Covenant10);
                    // When the budget is below the minimum cost and no reroll applies, nothing is
                    // cached. The native list stands, and each later call checks again.
                    if (budget < settings.MinimumCost && !criticalReroll) return;
                    plan = new Plan
                    {
                        Save = saveManager, RunId = runId, Distance = distance,
                        Shards = shards, Cycle = cycle, Settings = settings,
                        BudgetPercent = budgetPercent
                    };
                    // The plan is stored before Build runs. If Build throws, the plan stays cached
                    // with null Groups and is not retried until an input changes.
                    Plans.Remove(pattern);
                    Plans.Add(pattern, plan);
                    try
                    {
                        plan.Groups = Build(saveManager, pattern, covenants,
                            criticalReroll, bossCharacter, shards, cycle, settings,
                            scenario.GetID(), budget);
                    }
                    catch (System.Exception exception)
                    {
                        Plugin.Error(exception);
                    }
                }
                if (plan.Groups != null && plan.Groups.TryGetValue(
                    __instance, out List<CharacterData> groupCharacters))
                {
                    // Returns a copy, so a caller that changes the list cannot alter the cached
                    // plan.
                    __result = new List<CharacterData>(groupCharacters);
                }
            }
        }
        /// <summary>
        /// Gives the shard count for the battle being entered. An active Titan cycle's shards come
        /// first. Next is the cached plan's count, if that plan matches the save, run and distance;
        /// its settings, cycle and budget are not checked. Otherwise the live run shards are used.
        /// </summary>
        internal static int EntranceShards(SaveManager save)
        {
            var cycle = ClassicTitanCycles.Current(save);
            if (cycle != null) return cycle.Shards;
            SpawnPatternData pattern = save.GetCurrentScenarioData()?.GetSpawnPattern();
            return pattern != null && Plans.TryGetValue(pattern, out Plan plan)
                && plan.Save == save && plan.Distance == save.GetCurrentDistance()
                && plan.RunId == Plugin.RunId(save)
                ? plan.Shards : DivineRunState.GetShards(save);
        }
        /// <summary>
        /// Returns a map from each spawn group to its final character list. Slots are resolved wave
        /// by wave in play order, and each upgrade candidate is recorded by slot.
        /// ClassicWaveBudget.Allocate then picks which candidates to apply within the budget.
        /// </summary>
        private static Dictionary<SpawnGroupData, List<CharacterData>> Build(
            SaveManager save, SpawnPatternData pattern,
            IReadOnlyList<CovenantState> covenants, bool replaceNative,
            CharacterData boss, int shards, int cycle, ChosenSettings settings,
            string scenarioId, int budget)
        {
            // Covenant10 is left out only on the reroll path, so a slot can be resolved again
            // without it for comparison.
            var usableCovenants = replaceNative
                ? covenants.Where(state => state.GetRelicDataID() != Covenant10).ToArray()
                : covenants;
            int count = pattern.GetNumGroups(save, true);
            var ordered = new SpawnGroupData[count];
            var independent = new List<CharacterData>[count];
            var candidates = new List<(int Slot, CharacterData Unit,
                int Score, ClassicWaveBudget.CandidateRule Rule)>[count];
            var catalog = ClassicChosenCatalog.For(save.GetAllGameData());
            var inspectedGroups = new HashSet<SpawnGroupData>();
            RelicManager relics = AllGameManagers.Instance?.GetRelicManager();
            IReadOnlyList<int> randomWaveOrder = null;
            List<SpawnGroupPoolData> looping = null;
            if (pattern.GetIsLoopingScenario())
            {
                looping = new List<SpawnGroupPoolData>();
                pattern.GetUnlockedWaves(save, looping);
            }
            else if (relics != null && relics.TryGetRandomizedWaveOrderRelic(
                out IRandomizeWaveOrderRelicEffect randomized))
            {
                randomWaveOrder = randomized.RandomWaveOrder;
            }
            long baseCost = 0;
            for (int wave = 0; wave < count; ++wave)
            {
                // With a randomized wave order relic, the play-order index maps to the native
                // wave. Waves past the end of that order keep their own index.
                int native = randomWaveOrder != null && wave < randomWaveOrder.Count
                    ? randomWaveOrder[wave] : wave;
                // In looping scenarios, a pool holding exactly one group supplies that group
                // through the field accessor. Every other case asks the pattern for the group.
                SpawnGroupData group = (looping != null && looping[native].GetNumGroups()
                    == 1) ? ((ReorderableArray<SpawnGroupData>)PactShardWavePlan.WaveFields
                        .Groups.Invoke(looping[native]))[0] : pattern.GetGroup(save, native);
                ordered[wave] = group;
                independent[wave] = new List<CharacterData>();
                candidates[wave] = new List<(int, CharacterData,
                    int, ClassicWaveBudget.CandidateRule)>();
                // A group that shows up in more than one wave is inspected only the first time.
                // The later waves get empty lists, which TryAdd below drops in favour of the first
                // wave's list.
                if (!inspectedGroups.Add(group)) continue;
                foreach (var slot in (ReorderableArray<SpawnGroupData.CharacterDataContainer>)
                    PactShardWavePlan.WaveFields.Slots.Invoke(group))
                {
                    // Boss slots take the given boss character directly and never become
                    // candidates.
                    if (slot.UseBossCharacter)
                    {
                        independent[wave].Add(boss);
                        continue;
                    }
                    CharacterData unit = PactShardWavePlan.WaveFields.ResolveSlot.Invoke(group,
                        slot, covenants, save);
                    if (unit == null) continue;
                    string key = unit.GetAssetKey();
                    bool rerolled = false;
                    // A chosen unit is rerolled when it has an ordinary counterpart and resolves
                    // differently once Covenant10 is removed. Its cost goes into baseCost before
                    // allocation, and the ordinary unit replaces it.
                    if (replaceNative && unit.IsChosenVariant()
                        && catalog.OrdinaryByNativeChosenKey.TryGetValue(
                            key, out CharacterData ordinary)
                        && ordinary != null && unit != PactShardWavePlan.WaveFields
                            .ResolveSlot.Invoke(group, slot, usableCovenants, save))
                    {
                        baseCost += ClassicWaveBudget.Cost(key, settings);
                        rerolled = true;
                        unit = ordinary;
                        key = ordinary.GetAssetKey();
                    }
                    // Any ordinary unit with a catalog counterpart becomes a candidate at its own
                    // slot index, which is the list count just before it is added below. The wave
                    // rule receives a 1-based wave number, such as native index 2 giving wave 3,
                    // and returns the score and the rule.
                    if (!unit.IsChosenVariant()
                        && catalog.ByOrdinaryKey.TryGetValue(
                            key, out CharacterData colossus)
                        && colossus != null)
                    {
                        string colossusKey = colossus.GetAssetKey();
                        var candidateRule = settings.WaveRules.ForCandidate(scenarioId,
                            native + 1, colossusKey, shards, rerolled,
                            ClassicWaveBudget.Cost(colossusKey, settings));
                        candidates[wave].Add((independent[wave].Count, colossus,
                            candidateRule.Item1, candidateRule.Item2));
                    }
                    independent[wave].Add(unit);
                }
            }
            // The seed depends only on the run seed, the distance and the cycle, so the same
            // inputs give the same allocation.
            int seed = DivineRunState.ActiveData(save).GetSeed() * 397
                ^ save.GetCurrentDistance() ^ 0x015211A6
                ^ cycle * 7919;
            // Scores and rules go in as jagged arrays of the same shape as candidates, along with
            // the budget and the baseCost already spent. The result is a list of (wave, candidate
            // index) pairs.
            var allocation = ClassicWaveBudget.Allocate(
                candidates.Select(row => row.Select(candidate => candidate.Score).ToArray()).ToArray(),
                budget, baseCost, seed, int.MaxValue,
                settings.WaveRules.PreferLaterWaves,
                candidates.Select(row => row.Select(
                    candidate => candidate.Rule).ToArray()).ToArray());
            // Each chosen pair swaps the counterpart into the slot index recorded for that
            // candidate.
            foreach (var (wave, candidateIndex) in allocation)
            {
                var candidate = candidates[wave][candidateIndex];
                independent[wave][candidate.Slot] = candidate.Unit;
            }
            var expanded = new Dictionary<SpawnGroupData, List<CharacterData>>();
            for (int wave = 0; wave < count; ++wave)
                expanded.TryAdd(ordered[wave], independent[wave]);
            return expanded;
        }
    }

    /// <summary>
    /// Decides, for Classic Divine runs, whether the run reaches the final boss and whether the
    /// finale is the custom Titan or the Divinity. Both choices are kept as markers in the run's
    /// save data.
    /// </summary>
    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.DoesMeetCriteriaForFacingTrueFinalBoss))]
    internal static class ClassicDivineFinale
    {
        /// <summary>
        /// ApplyClassicChosen builds plans for a looping pattern only in this scenario.
        /// </summary>
        internal const string NativeScenarioId = "9928d002-921d-402e-ae3c-ceea3dd606bb";
        private const string DominionId = "3efb40d1-88e8-471b-bccf-db0dea68db93";
        /// <summary>
        /// TitanMarker and DivinityMarker record the frozen choice, and ResolveTitan honours them
        /// once StartedMarker is present.
        /// </summary>
        private const string TitanMarker = "tch.divinewar.classic.finale=titan";
        private const string DivinityMarker = "tch.divinewar.classic.finale=divinity";
        private const string StartedMarker = "tch.divinewar.classic.finaleStarted.v1";
        // The Divinity song is configurable and is rolled once per run.
        private const string NativeMusicMarker = "tch.divinewar.classic.titanMusic=native";
        private const string DivinityMusicMarker = "tch.divinewar.classic.titanMusic=divinity";
        /// <summary>
        /// Selects the finale identity through native Titan state and freezes the
        /// music decision for the rest of the run.
        /// </summary>
        internal static bool SelectTitan(SaveManager save)
        {
            if (!AtClassicFinale(save)) return false;
            var data = DivineRunState.ActiveData(save);
            var markers = DivineRunState.GetMarkers(data);
            if (!ResolveTitan(save, data, markers)) return false;
            if (markers != null && data.GetGameSequence()
                != SaveData.GameSequence.ShowingStory && !markers.Contains(NativeMusicMarker)
                && !markers.Contains(DivinityMusicMarker))
            {
                int roll = new System.Random(data.GetSeed()
                    ^ 0x6294104B).Next(100);
                markers.Add(roll < Plugin.Settings.ClassicTitan
                    .DivinityMusicChancePercent ? DivinityMusicMarker
                    : NativeMusicMarker);
            }
            return true;
        }
        /// <summary>
        /// Without a marker list, the result is false.
        /// </summary>
        internal static bool UsesDivinityMusic(SaveManager save) =>
            IsCustomTitan(save) && (DivineRunState.GetMarkers(
                DivineRunState.ActiveData(save))?.Contains(DivinityMusicMarker) ?? false);
        /// <summary>
        /// Matches the Dominion unit only while the custom Titan is active for this save.
        /// </summary>
        internal static bool IsCustomDominion(SaveManager save, CharacterData unit) =>
            unit.GetID() == DominionId && IsCustomTitan(save);
        // The logbook follows the setting alone, independent of run markers.
        internal static bool IsLogbookDominion(CharacterData unit) =>
            unit.GetID() == DominionId
            && Plugin.Settings.ClassicTitan.Enabled;
        /// <summary>
        /// Checks the finale position first, then resolves the choice from the active run data's
        /// markers.
        /// </summary>
        internal static bool IsCustomTitan(SaveManager save) =>
            AtClassicFinale(save) && ResolveTitan(save,
                DivineRunState.ActiveData(save),
                DivineRunState.GetMarkers(DivineRunState.ActiveData(save)));
        /// <summary>
        /// Stored markers win only after the finale has started, during ShowingAgility, or when a
        /// battle is starting or running in undo or restart mode. In any other case, or when
        /// neither choice marker is present, the current setting decides.
        /// </summary>
        private static bool ResolveTitan(SaveManager save, SaveData data,
            List<string> markers)
        {
            if (markers != null)
            {
                bool deathMidTransaction =
                    data.GetGameSequence() == SaveData.GameSequence.ShowingAgility;
                bool retryStart = (data.GetGameSequence() == SaveData.GameSequence.BeginNewBattle
                    || data.GetGameSequence() == SaveData.GameSequence.InBattle)
                    && (save.IsInUndoMode || save.IsInRestartBattleMode);
                if ((markers.Contains(StartedMarker) || deathMidTransaction || retryStart))
                {
                    if (markers.Contains(TitanMarker)) return true;
                    if (markers.Contains(DivinityMarker)) return false;
                }
            }
            return Plugin.Settings.ClassicTitan.Enabled;
        }
        /// <summary>
        /// True only for a Classic Divine run outside endless, first-time and test play, with run
        /// state present, and with the distance exactly at the run length without the true final
        /// boss.
        /// </summary>
        internal static bool AtClassicFinale(SaveManager save) =>
            SaveSlot.IsClassicDivine(save) && !save.IsEndlessRun
            && !save.IsFtueRun && !save.InTestScenario
            && save.GetRunState() != null
            && save.GetCurrentDistance() == save.GetRunLengthWithoutTrueFinalBoss();

        /// <summary>
        /// Other modes return true so the native check runs. In Classic, the result needs the offer
        /// flag and ReachesFinale on distance, run length, shards and threshold. Returning false
        /// skips the native method.
        /// </summary>
        private static bool Prefix(SaveManager __instance,
            bool hasThisBattleTitanTrialBeenOffered, ref bool __result)
        {
            if (!SaveSlot.IsClassicDivine(__instance)) return true;
            // In Classic, accessibility is decided by Shards and one offer
            // marks the handoff.
            __result = hasThisBattleTitanTrialBeenOffered && !__instance.IsEndlessRun
                && !__instance.IsFtueRun && __instance.GetRunState() != null
                && ClassicRunRules.ReachesFinale(__instance.GetCurrentDistance(),
                    __instance.GetRunLengthWithoutTrueFinalBoss(),
                    DivineRunState.GetShards(__instance),
                    Plugin.Settings.finalBossShardThreshold);
            return false;
        }

        /// <summary>
        /// The native handoff occurs where Classic saves ShowingAgility. Capture one
        /// versioned marker that crash/resume cannot reevaluate.
        /// </summary>
        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.SetGameSequence))]
        private static class LockEncounter
        {
            /// <summary>
            /// On the first switch to ShowingAgility at the Classic finale outside preview,
            /// resolves the choice once and replaces any earlier Titan or Divinity marker. Adding
            /// StartedMarker makes later calls return early, which keeps the choice fixed across
            /// crash and resume.
            /// </summary>
            private static void Prefix(SaveManager __instance,
                SaveData.GameSequence setGameSequence)
            {
                if (setGameSequence != SaveData.GameSequence.ShowingAgility
                    || __instance.PreviewMode || !AtClassicFinale(__instance)) return;
                var data = DivineRunState.ActiveData(__instance);
                var markers = DivineRunState.GetMarkers(data);
                if (markers == null || markers.Contains(StartedMarker)) return;
                bool titan = ResolveTitan(__instance, data, markers);
                markers.RemoveAll(marker => marker == TitanMarker || marker == DivinityMarker);
                markers.Add(titan ? TitanMarker : DivinityMarker);
                markers.Add(StartedMarker);
                Plugin.Log($"Classic finale started: {(titan ? "Titan" : "Divinity")} (distance={__instance.GetCurrentDistance()}).");
            }
        }
    }

    // The native Titan story event stays hidden in Classic.
    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.QueueTrueFinalBossStoryEvent))]
    internal static class SkipClassicDivineTitanStory
    {
        /// <summary>
        /// Returning false in Classic Divine skips the native method, so no story event is queued.
        /// </summary>
        private static bool Prefix(SaveManager __instance)
            => !SaveSlot.IsClassicDivine(__instance);
    }

    // Native-only irreversible Titan activation remains outside Classic.
    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.IsTitanTrialEnabled))]
    internal static class SkipClassicDivineTitanTrial
    {
        /// <summary>
        /// In Classic, the trial is reported as disabled and the native method is skipped.
        /// </summary>
        private static bool Prefix(SaveManager __instance, ref bool __result)
        {
            if (!SaveSlot.IsClassicDivine(__instance)) return true;
            __result = false;
            return false;
        }
    }
}
