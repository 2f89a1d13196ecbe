/*
 * Keeps a separate save slot for each Divine run mode alongside the game's native saves, and
 * steers SaveManager through it with Harmony patches. Each SaveManager gets a Selection in a weak
 * table that records the active mode, the dedicated slot objects, blocked-save snapshots for each
 * mode and any replay transition in progress. Opening a Divine menu binds the dedicated slot,
 * checks the save's dependencies and loads it asynchronously. The main menu rebinds to native
 * unless a replay is in progress. Restart, undo and battle resume start a replay transition that
 * keeps the slot bound and suppresses file writes until RefreshReplayTransition sees the run back
 * in battle, or sends the player to the menu if it fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using HarmonyLib;

namespace DivineWar;

[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.RestartBattle))]
static class PreserveDivineBattleRestart {
    /// <summary>
    /// Outside battle the restart runs normally. In battle, missing dependencies cancel it, because
    /// returning false skips the original. Otherwise a write-protecting transition starts before
    /// the game replays.
    /// </summary>
    static bool Prefix(SaveManager __instance) {
        if (!__instance.IsInBattle()) return true;
        if (!CheckDivineReplayDependency.Allow(
            __instance, __instance.GetRunType())) return false;
        SaveSlot.BeginReplayTransition(
            __instance, "battle restart", protectWrites: true);
        return true;
    }
}
[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.UndoTurn))]
static class PreserveDivineBattleUndo {
    /// <summary>
    /// Mirrors the restart patch. The operation label only changes the log text and whether the
    /// replay is saved on success; only "battle resume" skips that save.
    /// </summary>
    static bool Prefix(SaveManager __instance) {
        if (!__instance.IsInBattle()) return true;
        if (!CheckDivineReplayDependency.Allow(
            __instance, __instance.GetRunType())) return false;
        SaveSlot.BeginReplayTransition(
            __instance, "turn undo", protectWrites: true);
        return true;
    }
}
[HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.ContinueRun))]
static class RestoreDivineSlotBeforeContinue {
    /// <summary>
    /// Rebinds a pending transition's slot when its mode matches, so ContinueRun reads the Divine
    /// slot even if a menu switched to native in between.
    /// </summary>
    static void Prefix(GameStateManager __instance, RunType runType) {
        var save = Plugin.Field<SaveManager>(
            __instance, "saveManager");
        SaveSlot.EnsureReplayTransition(save, runType);
    }
}
[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.StartLoad))]
static class RestoreDivineSlotBeforeAsyncLoad {
    static bool Prefix(SaveManager __instance, RunType runType,
        Action<bool> doneCallback) {
        // The transition is rebound before the dependency check, so the check and the later load
        // see the same slot.
        SaveSlot.EnsureReplayTransition(__instance, runType);
        if (SaveSlot.CheckSavedDependencies(__instance, runType))
            return true;
        doneCallback?.Invoke(false);
        // The original is skipped, so the callback is invoked with false here to keep the caller's
        // completion path running.
        return false;
    }
}
[HarmonyPatch(typeof(SaveManager), "LoadSaveFileAsync")]
static class CheckParsedDivineSaveBeforeHydration {
    static void Postfix(SaveManager __instance, string saveFilePath,
        ref Task<SaveData> __result) {
        // Wraps the parse task instead of awaiting it here. The wrapped task may yield null when
        // the save's dependencies fail.
        __result = SaveSlot.ValidateParsedSave(
            __result, __instance, saveFilePath);
    }
}
[HarmonyPatch(typeof(ReplayManager), nameof(ReplayManager.StartPlayback))]
static class ProtectFailedDivineReplay {
    static void Prefix(ref ReplayManager.ReplayStartParams startParams) {
        // Only verifying playbacks are wrapped. The original callback still runs after a failure
        // is recorded, with the same arguments.
        if (startParams.verificationMode != ReplayManager.VerificationMode.Verify
            && startParams.verificationMode
                != ReplayManager.VerificationMode.VerifyComplete) return;
        var save = AllGameManagers.Instance.OrNull()?.GetSaveManager();
        if (!SaveSlot.ProtectingReplay(save)) return;
        var original = startParams.verificationCallback;
        startParams.verificationCallback = (bool success, string reason) => {
            if (!success) SaveSlot.MarkReplayFailed(save);
            original?.Invoke(success, reason);
        };
    }
}
[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.ContinueRunWithReplay))]
static class CheckDivineReplayDependency {
    /// <summary>
    /// Shared with the restart and undo patches. On failure it shows the recorded blocked reason in
    /// a dialog, and the caller cancels the native method.
    /// </summary>
    internal static bool Allow(SaveManager save, RunType type) {
        if (SaveSlot.CheckSavedDependencies(save, type)) return true;
        AllGameManagers.Instance.OrNull()?.GetScreenManager()
            ?.ShowNotificationDialog(
                DivineText.Format("menu.blockedRun",
                    SaveSlot.BlockedReason(save)), null);
        return false;
    }

    static bool Prefix(SaveManager __instance, RunType runType) {
        if (!Allow(__instance, runType)) return false;
        // Resume starts a protected transition only in battle, and its SaveReplayOnSuccess is
        // false, unlike restart and undo.
        if (DivineRunState.ActiveData(__instance)?
                .GetGameSequence() == SaveData.GameSequence.InBattle)
            SaveSlot.BeginReplayTransition(
                __instance, "battle resume", protectWrites: true);
        return true;
    }
}
[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.Save))]
static class ProtectDivineWrite {
    static void Prefix(SaveManager __instance, ref bool writeToFile) {
        // The Save call still runs, but with its file write turned off.
        if (SaveSlot.SuppressWrites(__instance)) writeToFile = false;
    }
}
[HarmonyPatch(typeof(SaveManager),
    nameof(SaveManager.StartSaveRunTimeOnly))]
static class ProtectDivineTimeWrite {
    static bool Prefix(SaveManager __instance) {
        // Skipping the original blocks the time-only save under the same condition.
        return !SaveSlot.SuppressWrites(__instance);
    }
}
// Select exactly one native mode while its menu is open; writes follow that
// active mode, and suppression is centralized in the wrappers above.
static class SaveSlot {
    /// <summary>
    /// Weak keys let a Selection disappear with its SaveManager. A manager with no entry reads as
    /// Native through ModeFor.
    /// </summary>
    static readonly ConditionalWeakTable<SaveManager, Selection> Selections = new();
    /// <summary>
    /// Private SaveManager field holding the region slot. Bind swaps its value between the native
    /// slot and the Divine Region slot.
    /// </summary>
    static readonly FieldInfo RegionSlotField = AccessTools.Field(
        typeof(SaveManager), "regionRunSave");

    sealed class Selection {
        /// <summary>
        /// Captured once, when the Selection is first created for a manager. Bind restores it for
        /// Native and Classic modes.
        /// </summary>
        internal readonly object NativeRegionSlot;
        internal object DivineRegionSlot, DivineClassicSlot;
        internal DivineRunMode Mode;
        internal ReplayTransition Replay;
        internal RegionMenuRequest MenuRequest;
        internal bool ReplacingBlockedRun;
        /// <summary>
        /// Keyed by mode so a block in one Divine mode does not affect the other. Blocked and
        /// BlockedReason read only the current Mode's entry.
        /// </summary>
        readonly Dictionary<DivineRunMode, (SaveData Data, string Reason)>
            blocks = new();

        internal SaveData Blocked => blocks.TryGetValue(Mode, out var block)
            ? block.Data : null;
        internal string BlockedReason => blocks.TryGetValue(
            Mode, out var block) ? block.Reason : null;
        /// <summary>
        /// A null reason clears the current mode's block. The snapshot may be null when no parsed
        /// data exists.
        /// </summary>
        internal void SetBlocked(SaveData snapshot, string reason) {
            if (reason == null) blocks.Remove(Mode);
            else blocks[Mode] = (snapshot, reason);
        }
        internal Selection(SaveManager save) {
            NativeRegionSlot = RegionSlotField.GetValue(save);
        }
    }

    internal sealed class RegionMenuRequest {
        readonly SaveManager save;
        readonly DivineRunMode mode;
        internal RegionMenuRequest(SaveManager save, DivineRunMode mode) {
            this.save = save;
            this.mode = mode;
        }

        /// <summary>
        /// True only while the selection still holds this exact request in the same mode. Reopening
        /// a menu, selecting native or returning to a prepared mode replaces or clears MenuRequest,
        /// so older load callbacks become stale.
        /// </summary>
        internal bool IsCurrent => save != null
            && Selections.TryGetValue(save, out var selection)
            && selection.Mode == mode
            && ReferenceEquals(selection.MenuRequest, this);
        internal bool TryConsume() {
            if (!IsCurrent) return false;
            // GetValue cannot create a new Selection here, because IsCurrent has just found one.
            Selections.GetValue(save, CreateSelection).MenuRequest = null;
            return true;
        }
    }

    static Selection CreateSelection(SaveManager save) => new(save);
    internal static DivineRunMode ModeFor(SaveManager save) =>
        save != null && Selections.TryGetValue(save, out var selection)
        ? selection.Mode : DivineRunMode.Native;
    internal static DivineRunMode CurrentMode =>
        ModeFor(AllGameManagers.Instance.OrNull()?.GetSaveManager());
    internal static bool IsClassicDivine(SaveManager save) =>
        ModeFor(save) == DivineRunMode.DivineClassic;
    // Divine Region occupies a distinct run type; Classic Divine deliberately
    // shares native Normal/Ascension types and therefore needs explicit markers.
    internal static bool IsClassicType(RunType type) =>
        type is RunType.Normal or RunType.Ascension;

    /// <summary>
    /// Native matches no run type, so every guard built on Matches fails in Native mode.
    /// </summary>
    internal static bool Matches(DivineRunMode mode, RunType type) =>
        mode == DivineRunMode.DivineRegion ? type == RunType.RunRegion
        : mode == DivineRunMode.DivineClassic && IsClassicType(type);

    /// <summary>
    /// Only Normal/Ascension in Classic mode are redirected. Every other slot passes through unchanged.
    /// </summary>
    internal static object RouteClassicSlot(SaveManager save,
        object nativeSlot, RunType type) => IsClassicType(type)
        && save != null && Selections.TryGetValue(save, out var selection)
        && selection.Mode == DivineRunMode.DivineClassic
        ? selection.DivineClassicSlot : nativeSlot;

    internal static bool IsRegionDivine(SaveManager save) =>
        ModeFor(save) == DivineRunMode.DivineRegion;
    internal static bool IsRegionDivine() =>
        IsRegionDivine(AllGameManagers.Instance.OrNull()?.GetSaveManager());

    /// <summary>
    /// Native also maps to the Classic name, but every caller reaches this only with a Divine mode.
    /// </summary>
    static string FileName(DivineRunMode mode) =>
        mode == DivineRunMode.DivineRegion
        ? RegionSaveName : ClassicSaveName;

    /// <summary>
    /// Returns the snapshot only when the run type belongs to the active mode, so native runs never
    /// see a Divine block.
    /// </summary>
    internal static SaveData BlockedRun(SaveManager save, RunType type) =>
        save != null && Selections.TryGetValue(save, out var selection)
        && Matches(selection.Mode, type)
        ? selection.Blocked : null;
    internal static string BlockedReason(SaveManager save) =>
        Selections.TryGetValue(save, out var selection)
        ? selection.BlockedReason : null;
    /// <summary>
    /// Passes when there is no selection, when the type does not match or in a test scenario.
    /// Otherwise it rereads the mode's file on every call and records or clears the block.
    /// </summary>
    internal static bool CheckSavedDependencies(SaveManager save, RunType type) {
        if (!Selections.TryGetValue(save, out var selection)
            || !Matches(selection.Mode, type) || save.InTestScenario)
            return true;
        try {
            var snapshot = DivineSaveDependencies.Read(FileName(selection.Mode));
            var issue = DivineSaveDependencies.Check(snapshot, save);
            // records the mode-specific dependency error when a save is blocked.
            selection.SetBlocked(snapshot, issue);
            return issue == null;
        } catch (Exception e) {
            Plugin.Error(e);
            // Keeps any earlier snapshot but sets a reason, so an unreadable file still counts as
            // blocked and suppresses writes.
            selection.SetBlocked(selection.Blocked,
                DivineText.Get("menu.unreadableRun"));
            return false;
        }
    }
    /// <summary>
    /// Writes are suppressed only for run types of the active Divine mode, and only while a block
    /// is recorded or a write-protecting replay is active.
    /// </summary>
    internal static bool SuppressWrites(SaveManager save) =>
        save != null && Selections.TryGetValue(save, out var selection)
        && Matches(selection.Mode, save.GetRunType())
        && (selection.BlockedReason != null
            || (selection.Replay?.ProtectWrites ?? false));

    internal static void BeginBlockedReplacement(SaveManager save) =>
        Selections.GetValue(save, CreateSelection).ReplacingBlockedRun =
            true;
    /// <summary>
    /// Resets the flag on every finish. The block is cleared and the run saved only if the
    /// replacement succeeded and the new run data is set up.
    /// </summary>
    internal static void FinishBlockedReplacement(
        SaveManager save, bool success) {
        if (!Selections.TryGetValue(save, out var selection)
            || !selection.ReplacingBlockedRun) return;
        selection.ReplacingBlockedRun = false;
        if (!success
            || DivineRunState.ActiveData(save)?.IsSetUp() != true) return;
        // Cleared before saving, because SuppressWrites would otherwise turn the file write off.
        selection.SetBlocked(null, null);
        save.Save(true, false);
    }

    /// <summary>
    /// A RunRegion save counts as Divine when DivineRunState marks it, or when it is the active
    /// data while Region mode is selected, which covers active data without the mark.
    /// </summary>
    internal static bool IsDivineRegionData(SaveData data) {
        if (data?.GetRunTypeEnum() != RunType.RunRegion) return false;
        if (DivineRunState.IsDivineData(data)) return true;
        var save = AllGameManagers.Instance.OrNull()?.GetSaveManager();
        return IsRegionDivine(save)
            && ReferenceEquals(DivineRunState.ActiveData(save), data);
    }

    internal static void OnMainMenuOpened(SaveManager save) {
        if (save != null && Selections.TryGetValue(save, out var selection)
            && selection.Replay != null)
            selection.Replay.SawMenu = true;
        SelectNative(save);
    }
    /// <summary>
    /// An explicit selection cancels any replay first. Otherwise, during a replay, the replay's
    /// mode is rebound instead of native, and only the first ignored switch is logged.
    /// </summary>
    internal static void SelectNative(SaveManager save,
        bool explicitSelection = false) {
        if (save == null || !Selections.TryGetValue(save, out var selection)) return;
        selection.MenuRequest = null;
        if (explicitSelection) CancelReplayTransition(selection);
        if (selection.Replay != null) {
            if (!selection.Replay.SuppressedNativeSwitch) {
                Plugin.Log(
                    "Ignored native save-slot selection during Divine replay");
                selection.Replay.SuppressedNativeSwitch = true;
            }
            Bind(save, selection, selection.Replay.Mode);
            return;
        }
        Bind(save, selection, DivineRunMode.Native);
    }
    internal static void PrepareClassicSetup(
        SaveManager save, RunType runType) {
        // Only applies in Classic mode for Normal or Ascension. If no active run data exists, the
        // classic slot is seeded with empty data of the requested run type through the slot type's
        // SetSaveData.
        if (!IsClassicDivine(save) || !IsClassicType(runType)) return;
        save.SetActiveRunType(runType);
        save.SetActiveSharecode("");
        if (DivineRunState.ActiveData(save) != null) return;
        var slot = Selections.GetValue(save, CreateSelection)
            .DivineClassicSlot;
        var divineData = new SaveData();
        divineData.SetRunType(runType);
        AccessTools.Method(RegionSlotField.FieldType, "SetSaveData",
            new[] { typeof(SaveData) }).Invoke(slot, new[] { divineData });
    }

    internal static void OpenRegionMenu(
        SaveManager save,
        Action<RegionMenuRequest, RegionMenuResult> opened) {
        OpenMenu(save, DivineRunMode.DivineRegion, RunType.RunRegion,
            opened);
    }

    /// <summary>
    /// Order: create the slot on first use, bind, cancel any replay, issue a new request and clear
    /// this mode's block. Then it reports NoRun for a missing file, a blocked or failed result for
    /// a failed check, or loads asynchronously.
    /// </summary>
    internal static void OpenMenu(
        SaveManager save, DivineRunMode mode, RunType runType,
        Action<RegionMenuRequest, RegionMenuResult> opened) {
        if (save == null || RegionSlotField == null
            || !Matches(mode, runType)) {
            return;
        }
        var file = FileName(mode);
        Selection selection;
        try {
            selection = Selections.GetValue(save, CreateSelection);
            var ctor = AccessTools.Constructor(RegionSlotField.FieldType,
                new[] { typeof(string) });
            if (mode == DivineRunMode.DivineRegion)
                selection.DivineRegionSlot ??= ctor.Invoke(new object[] { file });
            else selection.DivineClassicSlot ??= ctor.Invoke(new object[] { file });
        } catch (Exception e) {
            Plugin.Error(e);
            return;
        }
        // A failed bind aborts without calling opened.
        if (!Bind(save, selection, mode)) return;
        CancelReplayTransition(selection);
        var request = new RegionMenuRequest(save, mode);
        selection.MenuRequest = request;
        selection.SetBlocked(null, null);
        selection.ReplacingBlockedRun = false;
        if (!File.Exists(SaveManager.GetGameSavePath(file))) {
            opened(request, RegionMenuResult.NoRun);
            return;
        }
        void OpenPlaceholder() {
            // Open a detached placeholder so opening its Start screen
            // cannot erase the unreadable snapshot; setup then writes defaults.
            object target = mode == DivineRunMode.DivineRegion
                ? selection.DivineRegionSlot : selection.DivineClassicSlot;
            var fresh = new SaveData();
            fresh.SetRunType(runType);
            AccessTools.Method(RegionSlotField.FieldType,
                "SetSaveData", new[] { typeof(SaveData) })
                .Invoke(target, new object[] { fresh });
        }
        // A failed check without a snapshot (an unreadable file with no earlier snapshot) reports
        // LoadFailed. With a snapshot, the placeholder is installed and DependenciesMissing is
        // reported.
        if (!CheckSavedDependencies(save, runType)) {
            if (selection.Blocked != null) OpenPlaceholder();
            opened(request, selection.Blocked == null
                ? RegionMenuResult.LoadFailed
                : RegionMenuResult.DependenciesMissing);
            return;
        }
        save.StartLoad(runType, "", success => {
            // Ignored if another menu opening or mode change replaced this request while loading.
            if (!request.IsCurrent) return;
            if (!success) {
                // A failed load may come from ValidateParsedSave blocking the parsed save, so
                // Blocked is checked again to tell missing dependencies from a plain failure.
                if (selection.Blocked != null) OpenPlaceholder();
                opened(request, selection.Blocked != null
                    ? RegionMenuResult.DependenciesMissing
                    : RegionMenuResult.LoadFailed);
                return;
            }
            // A file that loads but holds no started run is treated like having no run.
            if (save.HasRun(runType, "", false))
                opened(request, RegionMenuResult.CanContinue);
            else {
                Plugin.Log("Divine save contains no started run; opening setup.");
                opened(request, RegionMenuResult.NoRun);
            }
        });
    }

    // Atomically points native UI and the setup mode at one dedicated slot.
    static bool Bind(SaveManager save, Selection selection, DivineRunMode mode) {
        try {
            // Only Region binds a dedicated slot. Classic keeps the native slot bound and is
            // redirected through RouteClassicSlot instead. Mode changes only if the field write
            // succeeds.
            var slot = mode == DivineRunMode.DivineRegion
                ? selection.DivineRegionSlot : selection.NativeRegionSlot;
            if (RegionSlotField.GetValue(save) != slot)
                RegionSlotField.SetValue(save, slot);
            selection.Mode = mode;
            return true;
        } catch (Exception e) {
            Plugin.Error(e);
            return false;
        }
    }

    internal static void ReturnToPreparedMode(
        SaveManager save, DivineRunMode mode, RunType type) {
        // Dropping MenuRequest makes any pending load callback from the earlier menu stale.
        if (!Matches(mode, type) || !Selections.TryGetValue(save, out var selection)
            || !Bind(save, selection, mode)) return;
        selection.MenuRequest = null;
        save.SetActiveRunType(type);
        save.SetActiveSharecode("");
    }

    internal static void BeginReplayTransition(
        SaveManager save, string operation, bool protectWrites = false) {
        // Skipped in Native mode or when the current run type does not belong to the mode. An
        // existing transition is kept as is, including its write protection.
        if (save == null || save.InTestScenario) return;
        var mode = ModeFor(save);
        if (mode == DivineRunMode.Native
            || !Matches(mode, save.GetRunType())) return;
        var selection = Selections.GetValue(save, CreateSelection);
        if (selection.Replay != null) return;
        selection.Replay = new ReplayTransition {
            RunId = Plugin.RunId(save), Mode = mode,
            ProtectWrites = protectWrites,
            SaveReplayOnSuccess = operation != "battle resume"
        };
        Plugin.Log($"Divine {operation} started; retaining dedicated save slot");
    }
    internal static bool ProtectingReplay(SaveManager save) =>
        save != null && Selections.TryGetValue(save, out var selection)
        && (selection.Replay?.ProtectWrites ?? false);
    /// <summary>
    /// Captures the current transition, so the returned check reports that transition's LoadAborted
    /// even after Replay is replaced or cleared.
    /// </summary>
    internal static Func<bool> ReplayLoadAborted(SaveManager save) {
        var transition = Selections
            .GetValue(save, CreateSelection).Replay;
        return () => transition?.LoadAborted ?? false;
    }
    /// <summary>
    /// Only write-protecting transitions record failure. LoadAborted is OR-ed, so once set it stays
    /// set.
    /// </summary>
    internal static void MarkReplayFailed(
        SaveManager save, bool loadAborted = false) {
        if (save != null && Selections.TryGetValue(
            save, out var selection)
            && (selection.Replay?.ProtectWrites ?? false)) {
            selection.Replay.Failed = true;
            selection.Replay.LoadAborted |= loadAborted;
        }
    }

    internal static async Task<SaveData> ValidateParsedSave(
        Task<SaveData> load, SaveManager save, string path) {
        // Only the active Divine mode's own file is checked, with a case-insensitive path
        // comparison. Other loads pass through untouched.
        var expectedMode = ModeFor(save);
        if (expectedMode == DivineRunMode.Native || save.InTestScenario
            || !string.Equals(path, SaveManager.GetGameSavePath(
                FileName(expectedMode)), StringComparison.OrdinalIgnoreCase))
            return await load;
        var data = await load;
        // A mode change while the file was parsing discards the result.
        if (ModeFor(save) != expectedMode) return null;
        var issue = DivineSaveDependencies.Check(data, save);
        if (issue == null) return data;
        // Blocking the parsed data also fails any protected replay, and the null result stops
        // hydration.
        Selections.GetValue(save, CreateSelection)
            .SetBlocked(data, issue);
        MarkReplayFailed(save);
        return null;
    }
    internal static void EnsureReplayTransition(
        SaveManager save, RunType runType) {
        if (save == null || !Selections.TryGetValue(save, out var selection)
            || selection.Replay == null
            || !Matches(selection.Replay.Mode, runType)) return;
        Bind(save, selection, selection.Replay.Mode);
    }
    /// <summary>
    /// Called on explicit native selection and whenever a Divine menu opens.
    /// </summary>
    static void CancelReplayTransition(Selection selection) {
        if (selection.Replay == null) return;
        selection.Replay = null;
        Plugin.Log("Divine replay transition cancelled by mode selection");
    }
    /// <summary>
    /// Polled step that acts only on transitions that saw the menu or protect writes.
    /// </summary>
    internal static void RefreshReplayTransition() {
        var all = AllGameManagers.Instance.OrNull();
        var save = all?.GetSaveManager();
        if (save == null || !Selections.TryGetValue(save,
            out var selection)) return;
        var transition = selection.Replay;
        if (transition == null
            || (!transition.SawMenu && !transition.ProtectWrites)) return;
        var screen = all.GetScreenManager();
        if (screen == null) return;
        // Failure is handled only once the game is out of undo or restart mode. Selecting native
        // explicitly cancels the transition before the notice is shown.
        if (transition.Failed && !save.IsInUndoMode
            && !save.IsInRestartBattleMode) {
            screen.ReturnToMainMenu();
            SelectNative(save, true);
            screen.ShowNotificationDialog(
                DivineText.Get("menu.replayBlocked"), null);
            return;
        }
        // Completion waits until the battle screen is active without Defeat, the manager is in
        // battle and no restart or undo is still running.
        if (screen.GetScreenActive(ScreenName.Defeat)
            || !screen.GetScreenActive(ScreenName.Battle)
            || !save.IsInBattle() || save.IsInRestartBattleMode
            || save.IsInUndoMode) return;
        // A different run id leaves the transition and the slot binding in place.
        if (Plugin.RunId(save) != transition.RunId) {
            Plugin.Log("Divine replay returned with a different run ID; "
                + "retaining save slot");
            return;
        }
        // Cleared before saving so SuppressWrites no longer blocks the write unless a dependency
        // block remains. Battle resume skips this save.
        selection.Replay = null;
        Plugin.Log("Divine replay transition completed");
        if (transition.ProtectWrites
            && transition.SaveReplayOnSuccess) save.Save(true, true);
    }
    /// <summary>
    /// Per-transition state: the run id it began with, the mode to rebind, and flags for menu
    /// sighting, the one-time log, write protection, failure, aborted load and saving on success.
    /// </summary>
    sealed class ReplayTransition {
        internal string RunId;
        internal DivineRunMode Mode;
        internal bool SawMenu, SuppressedNativeSwitch,
            ProtectWrites, Failed, LoadAborted,
            SaveReplayOnSuccess;
    }
    /// <summary>
    /// Outcome reported to the menu-open callback together with its request.
    /// </summary>
    internal enum RegionMenuResult {
        NoRun,
        CanContinue,
        DependenciesMissing,
        LoadFailed
    }
    /// <summary>
    /// These file names are passed both to the slot constructor and to GetGameSavePath for
    /// existence and path checks.
    /// </summary>
    internal const string RegionSaveName = "save-divineWar";
    internal const string ClassicSaveName = "save-divineWarClassic";
}

/// <summary>
/// Native means the native region slot is bound and no Divine routing or write suppression applies.
/// </summary>
internal enum DivineRunMode { Native, DivineRegion, DivineClassic }
