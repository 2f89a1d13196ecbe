/*
 * Wraps the save manager's continue-run and restart-battle coroutines in Guard whenever SaveSlot
 * protects the replay, and Guard steps the original enumerator itself until the abort check
 * reports true. While each step runs, the abort check sits in a thread-static field, so
 * loading-screen wait tasks added during that step also end on abort. A failed save load for the
 * matching mode is marked on SaveSlot, and a step that throws is marked the same way. After an
 * abort before completion, Guard either clears restart-battle mode or restores input, sound, frame
 * pacing, physics, camera and undo state.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using ShinyShoe.Loading;
using UnityEngine;

namespace DivineWar;

internal static class DivineReplayRecovery
{
    /// <summary>
    /// Set only while Guard's MoveNext call runs, and read by the AddTask prefix.
    /// </summary>
    [ThreadStatic]
    private static Func<bool> replayAborted;

    [HarmonyPatch(typeof(SaveManager), "ContinueRunCoroutine")]
    private static class GuardContinue
    {
        private static void Postfix(SaveManager __instance, ref IEnumerator __result)
        {
            if (SaveSlot.ProtectingReplay(__instance))
            {
                __result = Guard(__instance, __result, false, SaveSlot.ReplayLoadAborted(__instance));
            }
        }
    }

    [HarmonyPatch(typeof(SaveManager), "RestartBattleCoroutine")]
    private static class GuardRestart
    {
        private static void Postfix(SaveManager __instance, ref IEnumerator __result)
        {
            if (SaveSlot.ProtectingReplay(__instance))
            {
                __result = Guard(__instance, __result, true, SaveSlot.ReplayLoadAborted(__instance));
            }
        }
    }

    [HarmonyPatch(typeof(GameStateManager), "OnFailedToLoadSaveGame")]
    private static class SignalAbortedLoad
    {
        private static void Prefix(SaveManager ___saveManager, RunType runType)
        {
            if (SaveSlot.Matches(SaveSlot.ModeFor(___saveManager), runType))
            {
                SaveSlot.MarkReplayFailed(___saveManager, true);
            }
        }
    }

    [HarmonyPatch(typeof(LoadingScreen), "AddTask")]
    private static class ReleaseReplayLoadingScreen
    {
        private static void Prefix(LoadingTask task)
        {
            Func<bool> aborted = replayAborted;
            if (aborted == null || !(task is LoadWaitPredicateTask predicate))
            {
                return;
            }
            // The private predicate is replaced by one that the abort check also satisfies, so the
            // loading screen stops waiting once the replay is aborted. aborted was copied to a
            // local so the lambda keeps it after the field is reset.
            FieldInfo predicateField = AccessTools.Field(typeof(LoadWaitPredicateTask), "_predicateFn");
            Func<bool> original = (Func<bool>)predicateField.GetValue(predicate);
            predicateField.SetValue(predicate, new Func<bool>(() => aborted() || original()));
        }
    }

    internal static IEnumerator Guard(SaveManager save, IEnumerator replay, bool restart, Func<bool> aborted)
    {
        AllGameManagers managers = AllGameManagers.Instance;
        InputManager input = managers.GetInputManager();
        SoundManager sound = managers.GetSoundManager();
        TimeScaleManager time = managers.GetTimeScaleManager();
        // Captured before the first step so the continue path can restore them after an abort.
        var mode = input.currentInputDeviceMode;
        var locked = input.IsInputDeviceModeLocked;
        bool sfxPaused = sound.IsSfxPaused();
        int vsync = QualitySettings.vSyncCount;
        int frameRate = Application.targetFrameRate;
        var physics = Physics.simulationMode;
        bool finished = false;
        try
        {
            while (!aborted())
            {
                CustomYieldInstruction wait;
                // The previous value is restored in finally, so neither a nested Guard nor an
                // exception leaves another replay's check in place.
                Func<bool> oldReplayAbort = replayAborted;
                replayAborted = aborted;
                bool advanced;
                try
                {
                    advanced = replay.MoveNext();
                }
                catch (Exception error)
                {
                    // A throwing step is logged and marked failed, which ends the loop with
                    // finished still false.
                    Plugin.Error(error);
                    SaveSlot.MarkReplayFailed(save, true);
                    break;
                }
                finally
                {
                    replayAborted = oldReplayAbort;
                }
                if (!advanced)
                {
                    finished = true;
                    break;
                }
                // wait is declared inside the loop, so each lambda captures its own instruction.
                // Custom yields become a WaitUntil that also ends on abort, while every other
                // yield passes through and is waited on in full.
                if ((wait = replay.Current as CustomYieldInstruction) != null)
                {
                    yield return new WaitUntil(() => aborted() || !wait.keepWaiting);
                }
                else
                {
                    yield return replay.Current;
                }
            }
        }
        finally
        {
            (replay as IDisposable)?.Dispose();
            // The inner enumerator has already been disposed, running its own finally blocks.
            // Restoring happens only if the replay did not finish and the check is true now, so a
            // normal finish changes nothing.
            if (!finished && aborted())
            {
                if (restart)
                {
                    // The restart path only clears this property, through reflection because it is
                    // not set directly here.
                    AccessTools.Property(typeof(SaveManager), "IsInRestartBattleMode").SetValue(save, false);
                }
                else
                {
                    // Clears the save manager's time scale, puts back every captured value,
                    // unpauses the game camera when one exists, and resets undo mode to
                    // UNDO_EFFECTS on both the save manager and the log.
                    time.ClearTimeScale(TimeScaleType.SAVE_MANAGER);
                    input.ForceInputDeviceMode(mode);
                    input.IsInputDeviceModeLocked = locked;
                    sound.SetSfxPaused(sfxPaused);
                    QualitySettings.vSyncCount = vsync;
                    Application.targetFrameRate = frameRate;
                    Physics.simulationMode = physics;
                    GameObjectUtil.OrNull<ShinyShoe.CameraControls>(managers.GetGameCamera())?.PauseGameCamera(false);
                    AccessTools.Property(typeof(SaveManager), "UndoMode").SetValue(save, UndoMode.UNDO_EFFECTS);
                    ShinyShoe.Logging.Log.SetGameUndoMode(UndoMode.UNDO_EFFECTS);
                }
            }
        }
    }
}
