/*
 * Runs a throwaway rehearsal of the finale from the reward screen of a classic run. Start copies
 * the live run and metagame data through a JSON round trip and swaps the copies into the
 * SaveManager. It then raises shards to the final-boss threshold and loads a test scenario built
 * by ClassicDivinityBattle. A weak table links each SaveManager to its Session. While a session
 * exists, the Harmony prefixes serve the copied run data, keep saves in memory, and skip
 * persistence, restart and undo. End swaps the originals back, restores the random stream and
 * removes the session.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DivineWar
{
    internal static class ClassicDivinityTest
    {
        /// <summary>
        /// Weak keys let a discarded SaveManager take its session with it; having an entry here is
        /// what IsActive means.
        /// </summary>
        private static readonly ConditionalWeakTable<SaveManager, Session> Sessions = new();
        /// <summary>
        /// Returns a reference to the private field, so the code can both read it to stash the
        /// rules and assign through it to swap them.
        /// </summary>
        private static readonly AccessTools.FieldRef<SaveManager, MutableRules> Rules =
            AccessTools.FieldRefAccess<SaveManager, MutableRules>("mutableRules");

        private static bool IsActive(SaveManager save) =>
            save != null && Sessions.TryGetValue(save, out _);

        /// <summary>
        /// Allowed only at the reward step of a normal classic run on the gameplay screen, with no
        /// loading screen showing, before the run reaches the final-boss distance. Endless,
        /// tutorial, preview and nested test runs are excluded.
        /// </summary>
        internal static bool CanStart(SaveManager save, ScreenManager screens) =>
            Plugin.Settings.enableServiceTesting && SaveSlot.IsClassicDivine(save) && save != null &&
            !save.IsEndlessRun && !save.IsFtueRun && !save.InTestScenario && !save.PreviewMode &&
            !IsActive(save) && save.GetGameSequence() == SaveData.GameSequence.REWARD &&
            screens != null && screens.IsGameplayScreenActive() &&
            !ShinyShoe.Loading.LoadingScreen.IsDisplaying() &&
            save.GetCurrentDistance() < save.GetRunLengthWithoutTrueFinalBoss();

        internal static bool CanClearEnemies(SaveManager save, CombatManager combat) =>
            Plugin.Settings.enableServiceTesting && IsActive(save) && !save.PreviewMode &&
            save.IsInBattle() && combat != null && combat.ShouldShowEndTurnButton();

        /// <summary>
        /// Clearable units are live, non-boss units on the Heroes team. Units belonging to the
        /// finale battle itself or tracked as returning bosses for this session are never
        /// clearable.
        /// </summary>
        internal static bool IsClearableEnemy(SaveManager save, CharacterState unit)
        {
            if (save == null || !Sessions.TryGetValue(save, out Session session) ||
                session.Battle == null || unit == null || unit.IsDestroyed || !unit.IsAlive ||
                unit.GetTeamType() != Team.Type.Heroes || unit.IsAnyBoss() ||
                unit.IsCompanionBoss())
            {
                return false;
            }
            CharacterData source = unit.GetSourceCharacterData();
            return source != null && !ClassicDivinityBattle.IsPart(source) &&
                !session.Battle.Returning.ContainsKey(source);
        }

        /// <summary>
        /// Queues one effect per clearable unit, aimed straight at that unit;
        /// ClassicDivinityClearEnemyEffect defines what the effect does.
        /// </summary>
        internal static void ClearEnemies(AllGameManagers managers)
        {
            SaveManager save = managers?.GetSaveManager();
            CombatManager combat = managers?.GetCombatManager();
            if (!CanClearEnemies(save, combat))
                return;
            HeroManager heroes = managers.GetHeroManager();
            if (heroes == null)
                return;
            foreach (CharacterState unit in heroes.GetCharactersReadOnly())
            {
                if (!IsClearableEnemy(save, unit))
                    continue;
                CardEffectData effect = new CardEffectData(
                    typeof(ClassicDivinityClearEnemyEffect).AssemblyQualifiedName,
                    unit.GetSourceCharacterData(), Team.Type.Heroes, null);
                effect.Cheat_SetTargetMode(TargetMode.DropTargetCharacter);
                CardEffectState state = new CardEffectState();
                state.Setup(effect, Team.Type.Heroes, save);
                combat.Cheat_QueueEffectOnCharacter(state, unit, null);
            }
        }

        /// <summary>
        /// Any failure after the session is registered is rolled back through End in the catch
        /// block.
        /// </summary>
        internal static void Start(SaveManager save, ScreenManager screens)
        {
            if (!CanStart(save, screens))
                return;
            try
            {
                SaveData source = DivineRunState.ActiveData(save);
                if (source == null || !source.IsSetUp())
                    return;
                // The JSON round trip gives an independent copy that the test can change without
                // touching the real run.
                SaveData disposable =
                    JsonUtility.FromJson<SaveData>(JsonUtility.ToJson(source));
                Traverse.Create(disposable).Field("id").SetValue(Guid.NewGuid().ToString());
                // Placing the copy at the run length without the true final boss puts it at the
                // finale.
                disposable.GetRunState().SetDistance(save.GetRunLengthWithoutTrueFinalBoss());

                MetagameSaveData original = save.GetMetagameSave();
                MetagameSaveData disposableMetagame = JsonUtility.FromJson<MetagameSaveData>(
                    JsonUtility.ToJson(original));
                RunType runType = save.GetRunType();
                string shareCode = save.GetShareCode();
                Session session = new()
                {
                    Original = source,
                    Copy = disposable,
                    Metagame = original,
                    Rules = Rules.Invoke(save)
                };
                // The session is registered before any swap, so End can find and undo every swap
                // made after this point.
                Sessions.Add(save, session);
                Traverse.Create(save).Field("metagameSaveData").SetValue(disposableMetagame);
                // The test gets fresh rules; the originals sit in the session until End.
                Rules.Invoke(save) = new MutableRules();
                disposableMetagame.Init(save);
                // Adds only the shortfall. Example: a threshold of 10 with 3 shards adds 7, and
                // with 12 shards it adds 0.
                DivineRunState.AddShards(save, Math.Max(0,
                    Plugin.Settings.finalBossShardThreshold - DivineRunState.GetShards(save)));
                // Seeding from the copy keeps the test's random draws away from the original's
                // stream.
                RandomManager.Init(disposable.GetRandomState(), save);
                HydrateBattleState(save, disposable);

                session.Battle = ClassicDivinityBattle.CreateTest(save);
                save.EnableEditorSaveGameLaunchTestScenario(
                    runType, shareCode, session.Battle.Scenario, false);
                save.SetGameSequence(SaveData.GameSequence.BeginNewBattle, false);
                save.LoadScenario();
            }
            catch (Exception error)
            {
                // If the failure came before the session was registered, End returns at once,
                // since nothing was swapped.
                End(save);
                Plugin.Error(error);
                screens.ShowNotificationDialog(DivineText.Get("testing.divinityFailed"), null,
                    Dialog.Anchor.CURRENT);
            }
        }

        /// <summary>
        /// Calls the SaveManager's private loaders so its cached Pyre, relics, covenants, souls and
        /// deck match the copy. It then checks the result and throws, which sends Start into its
        /// rollback.
        /// </summary>
        private static void HydrateBattleState(SaveManager save, SaveData copy)
        {
            Traverse manager = Traverse.Create(save);
            manager.Method("LoadMutatorsFromFile", Array.Empty<object>()).GetValue();
            manager.Method("LoadPyreFromFile", Array.Empty<object>()).GetValue();
            manager.Method("LoadRelicStatesFromFile", Array.Empty<object>()).GetValue();
            manager.Method("LoadCovenantsFromFile", Array.Empty<object>()).GetValue();
            manager.Method("LoadSoulsFromFile", Array.Empty<object>()).GetValue();
            List<CardState> deck = copy.GetDeckState();
            // The count is taken before loading, so a deck that changes size while loading counts
            // as a failed restore.
            int authoredDeckCount = deck.Count;
            manager.Method("LoadDeckFromFile", deck).GetValue();
            List<CardState> cached = copy.GetCachedDeckState();
            // The cached deck is loaded only when it has entries.
            if (cached?.Count > 0)
                manager.Method("LoadDeckFromFile", cached).GetValue();
            if (save.GetActiveSavePyreCharacterData() == null || deck.Count != authoredDeckCount ||
                deck.Any(card => card.GetCardType() == CardType.Invalid))
            {
                throw new InvalidDataException(
                    "The Divinity test could not restore its Pyre Heart or deck.");
            }
        }

        internal static void End(SaveManager save)
        {
            // Calling End with no session does nothing, so calling it more than once is harmless.
            if (save == null || !Sessions.TryGetValue(save, out Session session))
                return;
            Traverse manager = Traverse.Create(save);
            manager.Property("InTestScenario").SetValue(false);
            manager.Property("IsInfiniteScenario").SetValue(false);
            manager.Field("testScenario").SetValue(null);
            manager.Field("metagameSaveData").SetValue(session.Metagame);
            Rules.Invoke(save) = session.Rules;
            Sessions.Remove(save);
            // Restore the exact authoritative random stream, not the mutable clone.
            RandomManager.Init(session.Original.GetRandomState(), save);
            // Battle is null if Start failed before the test battle was created.
            session.Battle?.Release();
        }

        [HarmonyPatch(typeof(SaveManager), "GetActiveSaveDataImpl")]
        private static class RouteTestData
        {
            /// <summary>
            /// While a session exists, any classic run type asked for outside preview gets the
            /// copy, so game code reads and changes the copy instead of the real run.
            /// </summary>
            private static bool Prefix(SaveManager __instance, RunType runType,
                ref SaveData __result)
            {
                if (!SaveSlot.IsClassicType(runType) || __instance.PreviewMode ||
                    !Sessions.TryGetValue(__instance, out Session session))
                {
                    return true;
                }
                __result = session.Copy;
                return false;
            }
        }

        [HarmonyPatch(typeof(SaveManager), "Save")]
        private static class KeepTestSaveInMemory
        {
            private static void Prefix(SaveManager __instance, ref bool writeToFile)
            {
                // Save still runs, but never writes to file during a session.
                if (IsActive(__instance))
                    writeToFile = false;
            }
        }

        [HarmonyPatch]
        private static class BlockTestPersistence
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(SaveManager), "StartSaveRunTimeOnly");
                yield return AccessTools.Method(typeof(SaveManager), "StartSavingMetagame");
            }

            /// <summary>
            /// Both starters are skipped entirely during a session.
            /// </summary>
            private static bool Prefix(SaveManager __instance) => !IsActive(__instance);
        }

        [HarmonyPatch]
        private static class BlockTestReplayFromDisk
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(SaveManager), "RestartBattle");
                yield return AccessTools.Method(typeof(SaveManager), "UndoTurn");
            }

            /// <summary>
            /// Restart and undo are skipped entirely during a session.
            /// </summary>
            private static bool Prefix(SaveManager __instance) => !IsActive(__instance);
        }

        // A test party loss closes the battle entirely.
        [HarmonyPatch(typeof(GameStateManager), "EndGame")]
        private static class TestDefeat
        {
            /// <summary>
            /// Outside a session, the original EndGame runs unchanged. Inside one, the game is left
            /// and a dialog is shown whose callback opens the main menu.
            /// </summary>
            private static bool Prefix(GameStateManager __instance,
                SaveManager ___saveManager, ScreenManager ___screenManager)
            {
                if (!IsActive(___saveManager))
                {
                    return true;
                }
                __instance.LeaveGame();
                ___screenManager.ShowNotificationDialog(
                    DivineText.Get("testing.divinityFinished"),
                    () => ___screenManager.ShowScreen(ScreenName.MainMenu, null),
                    Dialog.Anchor.CURRENT);
                return false;
            }
        }

        /// <summary>
        /// Original, Metagame and Rules are what End puts back; Copy is what RouteTestData serves.
        /// </summary>
        private sealed class Session
        {
            internal SaveData Original, Copy;
            internal MetagameSaveData Metagame;
            internal MutableRules Rules;
            internal ClassicDivinityBattle Battle;
        }

    }
}
