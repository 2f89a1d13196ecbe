/*
 * Moves a player from a Divine setup screen into a run, either a fresh run or one rebuilt from an
 * imported seed code, and guards the Divine save slots while doing so. Import decodes a short or
 * full code, checks it against installed data, asks about any mismatches, and may switch slot mode
 * before ConfirmSeedDeparture asks to abandon an occupied slot. Departures holds a Launch only
 * while Depart's StartRun call runs, which lets the Harmony patches apply the imported seed and
 * clans exactly once. ApprovedReplacements records which existing run the player agreed to
 * replace, keyed by SaveManager and compared by reference.
 */
using HarmonyLib;
namespace DivineWar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ShinyShoe;
using UnityEngine;

/// <summary>Owns the setup-to-run boundary for imported seeds and their separate Divine saves.</summary>
static class DivineSeedLaunch {
    /// <summary>
    /// An entry exists only while Depart is inside its StartRun call; the patches below read it to
    /// know an imported launch is under way. Weak keys let an entry go when its SaveManager is
    /// collected.
    /// </summary>
    static readonly ConditionalWeakTable<SaveManager, Launch> Departures = new();
    /// <summary>
    /// Holds the exact SaveData the player agreed to abandon; approval counts only if the slot
    /// still holds that same object, by reference.
    /// </summary>
    static readonly ConditionalWeakTable<SaveManager, SaveData> ApprovedReplacements = new();

    /// <summary>
    /// Per-launch state; SeedApplied flips once ResetRandomState has written the code's seed, and
    /// it gates the clan override patch.
    /// </summary>
    sealed class Launch {
        internal DivineSeedCode Code;
        internal RunType Type;
        internal SaveData Previous;
        internal bool SeedApplied;
    }

    internal static void OpenNewGame(SaveManager save, ScreenManager screens, GameStateManager game,
        RunType type, SaveSlot.RegionMenuRequest request) {
        // A request that is no longer current does nothing.
        if (!request.IsCurrent) return;
        // Clears any approval left from an earlier flow so it cannot authorize this start.
        ApprovedReplacements.Remove(save);
        save.SetActiveRunType(type);
        save.SetActiveSharecode("");
        if (!Occupied(save, type)) {
            if (request.TryConsume()) game.StartNewRun(type);
            return;
        }

        // Captured before the dialog so the confirm callback can tell whether the slot changed
        // while the dialog was open.
        var previous = SlotOccupant(save, type);
        screens.ShowConfirmationDialog(AbandonPrompt(game), () => {
            // If the request was already consumed or the slot now holds a different run, the
            // confirmation is ignored.
            if (!request.TryConsume() || !ReferenceEquals(SlotOccupant(save, type), previous)) return;
            // Recorded so the StartRun prefix treats this replacement as approved.
            ApprovedReplacements.Add(save, previous);
            game.StartNewRun(type);
        }, () => request.TryConsume());
    }

    internal static bool TryGetSetup(SaveManager save, ScreenManager screens, out ScreenName screen) {
        var mode = SaveSlot.ModeFor(save);
        screen = mode == DivineRunMode.DivineRegion ? ScreenName.ChapterSetup : ScreenName.SetupAdventure;
        // Native mode never counts as a setup, and a null ScreenManager yields false.
        return mode != DivineRunMode.Native && (screens?.GetScreenActive(screen) ?? false);
    }

    internal static void Import(string text, SaveManager save, ScreenManager screens, GameStateManager game) {
        // Import works only from an active Divine setup screen; that screen is kept so later
        // callbacks can check the player is still on it.
        if (game == null || !TryGetSetup(save, screens, out var setup)) return;
        var origin = SaveSlot.ModeFor(save);
        DivineSeedCode code; StartingConditions conditions; string[] differences;
        // Short codes carry only seed, clans, champions and pyre plus a fingerprint, so the rest
        // of the setup is read from the screen; full codes carry everything.
        bool isShort = DivineShortSeedCode.IsCode(text);
        try {
            if (isShort) {
                var selection = DivineShortSeedCode.Decode(text);
                conditions = ReadCurrentSetup(screens, setup);
                // The screen's current setup is turned into a full code so its environment
                // fingerprint can be compared with the short code's.
                code = FromConditions(conditions, origin == DivineRunMode.DivineClassic, DivineSeedHistory.GameVersion);
                code.ModVersion = DivineSeedHistory.ModVersion;
                code.Rules = DivineSeedRules.Fingerprint(code.Classic);
                // Any fingerprint difference yields one generic mismatch message, not a per-field
                // list.
                differences = selection.Fingerprint == DivineShortSeedCode.EnvironmentFingerprint(code)
                    ? Array.Empty<string>()
                    : new[] { DivineText.Get("seed.shortMismatch") };
                ApplyShortSelection(selection, save, code, ref conditions);
            } else {
                code = DivineSeedCode.Decode(text);
                conditions = Prepare(code, save);
                // Lists each way the code's game version, mod version or rules fingerprint differs
                // from the current ones; an empty list skips the warning dialog.
                differences = code.Differences(DivineSeedHistory.GameVersion, DivineSeedHistory.ModVersion,
                    DivineSeedRules.Fingerprint(code.Classic, code.Rules)).ToArray();
            }
        } catch (System.IO.InvalidDataException exception) {
            screens.ShowNotificationDialog(exception.Message);
            return;
        } catch (Exception exception) when (exception is not FormatException and not System.IO.EndOfStreamException) {
            Plugin.Error(exception);
            screens.ShowNotificationDialog(DivineText.Get("seed.unreadable"));
            return;
        } catch (FormatException) {
            screens.ShowNotificationDialog(DivineText.Get("seed.unreadable"));
            return;
        } catch (System.IO.EndOfStreamException) {
            screens.ShowNotificationDialog(DivineText.Get("seed.unreadable"));
            return;
        }

        // Slot type used when returning to the mode the import started from.
        var originType = origin == DivineRunMode.DivineRegion ? RunType.RunRegion : RunType.Normal;
        var mode = code.Classic ? DivineRunMode.DivineClassic : DivineRunMode.DivineRegion;
        // Non-classic maps to RunRegion. Classic maps to Normal with no mutators and
        // Ascension with any.
        var type = !code.Classic ? RunType.RunRegion :
            code.Mutators.Length == 0 ? RunType.Normal : RunType.Ascension;
        // Every deferred callback rechecks this so nothing starts after the player leaves the
        // setup screen.
        bool Available() => screens.GetScreenActive(setup);
        void ReturnOrigin() {
            // Switches back only when the import had moved to the other mode.
            if (Available() && origin != mode) SaveSlot.ReturnToPreparedMode(save, origin, originType);
        }
        void ConfirmImport() {
            // Also aborts if the slot mode changed since the code was read.
            if (!Available() || SaveSlot.ModeFor(save) != origin) return;
            // Same mode goes straight to departure; otherwise the other mode's slot must be opened
            // first.
            if (mode == origin) {
                ConfirmSeedDeparture(save, screens, game, type, conditions, code,
                    Available);
                return;
            }

            SaveSlot.OpenMenu(save, mode, type, (request, result) => {
                if (!request.TryConsume() || !Available()) return;
                // If the target slot cannot load, fall back to the origin mode and report it.
                if (result == SaveSlot.RegionMenuResult.LoadFailed) {
                    ReturnOrigin();
                    screens.ShowNotificationDialog(DivineText.Get("seed.unreadableSlot"));
                    return;
                }
                // Cancelling the abandon prompt here also returns to the origin mode.
                ConfirmSeedDeparture(save, screens, game, type, conditions, code,
                    Available, ReturnOrigin);
            });
        }

        if (differences.Length == 0) {
            ConfirmImport();
            return;
        }
        // Mismatches need explicit acceptance: Cancel is the default and does nothing, and only
        // button 1 continues the import.
        screens.ShowDialog(new Dialog.Data {
            content = isShort ? differences[0] :
                DivineText.Format("seed.mismatchPrompt", string.Join("\n", differences)),
            button1Text = DivineText.Get("seed.acceptMismatch"),
            button2Text = DivineText.Get("common.cancel"), defaultIsButton1 = false,
            callback1 = ConfirmImport
        });
    }

    /// <summary>Converts a resolved full-save setup into an incompatibility-checking seed.</summary>
    internal static DivineSeedCode FromConditions(StartingConditions source, bool classic, string game) {
        var unlocks = source.GetUnlockInfoCopy();
        // Classic codes store the ascension level and region codes the difficulty tier; a null
        // classLevels list becomes an empty array.
        return new DivineSeedCode {
            Classic = classic, GameVersion = game, Seed = source.Seed,
            Level = classic ? source.AscensionLevel : source.GetRegionRunDifficultyTier(),
            Main = source.ClassId, Ally = source.SubclassId,
            MainChampion = source.MainChampionIndex, AllyChampion = source.SubChampionIndex,
            MainRandom = source.RandomMainId, AllyRandom = source.RandomSubId,
            Pyre = source.PyreOriginalCharacterId, RandomPyre = source.IsRandomPyreHeart,
            TrueFinalBossUnlocked = unlocks.tfb,
            Mutators = source.Mutators.ToArray(),
            Dlcs = source.EnabledDlcs.Select(value => (int)value).ToArray(),
            ClassLevels = unlocks.classLevels?.Select(row => (row.classId, row.level)).ToArray()
                ?? Array.Empty<(string, int)>()
        };
    }

    static StartingConditions ReadCurrentSetup(ScreenManager screens, ScreenName name) {
        var screen = screens.GetScreen(name);
        // CreateStartingConditions is called by reflection on whatever screen is registered under
        // that name; a missing screen or method, or a result of another type, becomes a validation
        // error.
        var method = screen == null ? null : AccessTools.Method(screen.GetType(), "CreateStartingConditions");
        return method?.Invoke(screen, null) is StartingConditions value ? value :
            throw new System.IO.InvalidDataException(DivineText.Get("seed.missingConditions"));
    }

    static void ApplyShortSelection(DivineShortSeedCode selection, SaveManager save,
        DivineSeedCode code, ref StartingConditions conditions) {
        var all = save.GetAllGameData();
        // Returns the position of the card whose ID matches within the clan's champion list, so a
        // match at position 1 yields index 1; a missing clan, an uninstalled DLC or no matching
        // card rejects the code.
        int ResolveChampion(DivineSeedCatalog.Variant variant) {
            var data = all.FindClassData(variant.Clan);
            if (data != null && save.IsDlcInstalled(data.GetRequiredDlc())) {
                var cards = data.GetAllChampionCards();
                for (int index = 0; index < cards.Count; index++)
                    if (cards[index] != null && cards[index].GetID() == variant.Champion) return index;
            }
            throw new System.IO.InvalidDataException(DivineText.Get("seed.shortMissingClanOrChampion"));
        }

        int main = ResolveChampion(selection.Main), ally = ResolveChampion(selection.Ally);
        bool PyreAvailable(CharacterData pyre) =>
            pyre != null && pyre.GetID() == selection.Pyre;
        // The pyre must exist both in game data and among the balance data's pyre hearts.
        bool hasPyreData = save.GetBalanceData().GetPyreHeartCharacterDatas().Any(PyreAvailable);
        if (all.FindCharacterData(selection.Pyre) == null || !hasPyreData)
            throw new System.IO.InvalidDataException(DivineText.Get("seed.shortMissingPyre"));
        code.Seed = selection.Seed;
        code.Main = selection.Main.Clan; code.Ally = selection.Ally.Clan;
        code.Pyre = selection.Pyre;
        code.MainChampion = main; code.AllyChampion = ally;
        // Short codes never carry random choices, so random IDs are cleared and the pyre is fixed.
        code.MainRandom = code.AllyRandom = ""; code.RandomPyre = false;
        // Only clans, champions and pyre are overwritten; level, mutators, DLCs and unlocks keep
        // the screen's values.
        conditions.SetMainClass(code.Main, main, "");
        conditions.SetSubClass(code.Ally, ally, "");
        conditions.SetPyreCharacterId(code.Pyre, "");
    }

    static StartingConditions Prepare(DivineSeedCode code, SaveManager save) {
        var all = save.GetAllGameData();
        // Both clans must exist, have the named champion, and have their DLC installed.
        foreach (var (clan, champion) in new[] { (code.Main, code.MainChampion), (code.Ally, code.AllyChampion) }) {
            var data = all.FindClassData(clan);
            if (data == null || data.GetChampionCard(champion) == null || !save.IsDlcInstalled(data.GetRequiredDlc()))
                throw new System.IO.InvalidDataException(DivineText.Get("seed.missingClan"));
        }

        var dlcs = code.Dlcs.Select(value => (DLC)value).ToArray();
        // Rejects any DLC number that is not a defined DLC value or is not installed.
        if (dlcs.Any(dlc => !Enum.IsDefined(typeof(DLC), dlc) || !save.IsDlcInstalled(dlc)))
            throw new System.IO.InvalidDataException(DivineText.Get("seed.missingDlc"));
        if (save.GetBalanceData().GetPyreHeartCharacterDatas().All(pyre => pyre.GetID() != code.Pyre) ||
            code.Mutators.Any(id => all.FindMutatorData(id) == null))
            throw new System.IO.InvalidDataException(DivineText.Get("seed.missingPyreOrMutator"));
        // Classic levels above 10 are rejected; region tiers must run from 1 to the number of tier
        // names, so with 5 names both 0 and 6 fail.
        bool invalidLevel = code.Classic ? code.Level > 10
            : code.Level < 1 || code.Level > all.GetDifficultyTierDisplayData().GetDifficultyTierNameList().Count;
        if (invalidLevel) throw new System.IO.InvalidDataException(DivineText.Get("seed.unsupportedDifficulty"));
        var conditions = new StartingConditions();
        conditions.SetMainClass(code.Main, code.MainChampion, code.MainRandom);
        conditions.SetSubClass(code.Ally, code.AllyChampion, code.AllyRandom);
        // A random pyre is stored as the "random" marker.
        conditions.SetPyreCharacterId(code.Pyre, code.RandomPyre ? "random" : "");
        // Only one of ascension level and region tier is set; the other is zero.
        conditions.SetAscensionLevel(code.Classic ? code.Level : 0);
        conditions.SetRegionRunDifficultyTier(code.Classic ? 0 : code.Level);
        conditions.SetMutatorIds(code.Mutators);
        conditions.SetEnabledDlcs(dlcs);
        // A code without class levels uses the player's own save levels and unlocks instead.
        conditions.SetClassLevelsAndUnlocks(code.ClassLevels.Length == 0 ? save.CreateStartingConditionClassLevelsAndUnlocks()
            : new(code.ClassLevels.Select(row => new StartingConditions.ClassLevelInfo(row.id, row.level)).ToArray(),
                code.TrueFinalBossUnlocked));
        return conditions;
    }
    /// <summary>
    /// A slot counts as occupied if SaveSlot reports a blocked run or the run type has a live run.
    /// </summary>
    static bool Occupied(SaveManager save, RunType type) => SaveSlot.BlockedRun(save, type) != null ||
        (save.HasRun(type) && save.IsAlive());

    /// <summary>
    /// A blocked run takes precedence over the active data.
    /// </summary>
    static SaveData SlotOccupant(SaveManager save, RunType type) =>
        SaveSlot.BlockedRun(save, type) ?? DivineRunState.ActiveData(save);

    static bool ReplacementApproved(SaveManager save, SaveData previous) =>
        ApprovedReplacements.TryGetValue(save, out var value) && ReferenceEquals(value, previous);

    static string AbandonPrompt(GameStateManager game) => game.LocalizeConfirmationMessageWithWinstreak(
        Plugin.Field<string>(game, "confirmAbandonRunKey"),
        Plugin.Field<string>(game, "confirmAbandonRunWinStreakKey"));

    static void ArchiveAbandonedRun(SaveManager save) {
        DivineSeedHistory.Observe(save);
        var aggregate = save.CreateRunAggregateData();
        if (aggregate != null) save.RunHistoryManager?.AddRun(aggregate);
        var replay = save.GetReplayData();
        // Records a loss; the second flag holds only at ascension 10 with all-random choices, the
        // third only when no undos or restarts were used.
        save.TrackClassDefeat(false, save.GetAscensionLevel() == 10 &&
            save.GetStartingConditions().IsRandomRandomRandom,
            replay.GetNumUndosUsedThisRun() == 0 && replay.GetNumRestartsUsedThisRun() == 0);
    }

    static void ConfirmSeedDeparture(SaveManager save, ScreenManager screens, GameStateManager game,
        RunType type, StartingConditions conditions, DivineSeedCode code, Func<bool> stillOnSetup,
        Action cancel = null) {
        // Mode, occupancy and occupant are captured now so Depart can detect any change while the
        // dialog was open.
        var mode = SaveSlot.ModeFor(save);
        save.SetActiveRunType(type); save.SetActiveSharecode("");
        bool occupied = Occupied(save, type);
        var previous = SlotOccupant(save, type);
        void Depart() {
            // Also refuses reentry while another departure for this save is in progress.
            if (!stillOnSetup() || SaveSlot.ModeFor(save) != mode ||
                !ReferenceEquals(SlotOccupant(save, type), previous) ||
                Departures.TryGetValue(save, out _)) return;
            // Published before StartRun so the patches can see the launch, and removed in finally
            // even if StartRun throws.
            Departures.Add(save, new Launch { Code = code, Type = type, Previous = previous });
            try {
                ApprovedReplacements.Remove(save);
                // A blocked occupant is not archived here; its approval is left for the StartRun
                // prefix, which begins a blocked replacement. A live ordinary run is archived
                // first instead, and the prefix then leaves it alone because a departure is
                // recorded.
                if (SaveSlot.BlockedRun(save, type) != null) ApprovedReplacements.Add(save, previous);
                else if (occupied) ArchiveAbandonedRun(save);
                game.StartRun(type, null, conditions, false);
            } finally { Departures.Remove(save); }
        }
        // Empty slots, and slots whose occupant was already approved, start without asking.
        if (!occupied || ReplacementApproved(save, previous)) Depart();
        else screens.ShowConfirmationDialog(AbandonPrompt(game), Depart, cancel);
    }

    [HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.StartRun))]
    static class ArchiveManualDeparture {
        /// <summary>
        /// Returning false skips StartRun; __state tells the finalizer whether a blocked
        /// replacement was begun.
        /// </summary>
        static bool Prefix(RunType runType, string sharecode, bool isFtue,
            StartingConditions startingConditions, SaveManager ___saveManager, ScreenManager ___screenManager,
            out bool __state) {
            // A rejected start returns to the main menu and shows the reason.
            bool Reject(string message) {
                ___screenManager.ReturnToMainMenu();
                ___screenManager.ShowNotificationDialog(message);
                return false;
            }

            __state = false;
            var save = ___saveManager;
            var blocked = SaveSlot.BlockedRun(save, runType);
            if (blocked != null) {
                if (!ReplacementApproved(save, blocked))
                    return Reject(DivineText.Get("menu.replacementNeedsApproval"));
                var all = save.GetAllGameData();
                // Empty, random-marked or known clan IDs pass; any other ID rejects replacing a
                // blocked run.
                bool ResolvedClan(string id) => string.IsNullOrWhiteSpace(id) || id.StartsWith("random", StringComparison.Ordinal) ||
                    all.FindClassData(id) != null;
                if (new[] { startingConditions.ClassId, startingConditions.SubclassId }.Any(id => !ResolvedClan(id)))
                    return Reject(DivineText.Get("menu.replacementMissingClan"));
                // Approval is consumed so it authorizes only this start.
                ApprovedReplacements.Remove(save);
                SaveSlot.BeginBlockedReplacement(save);
                __state = true;
                return true;
            }

            // Sharecode starts, imports already handled by Depart, runs of another mode, and empty
            // slots pass through unchanged.
            if (!string.IsNullOrEmpty(sharecode) || Departures.TryGetValue(save, out _) ||
                !SaveSlot.Matches(SaveSlot.ModeFor(save), runType) || !Occupied(save, runType)) return true;
            bool approved = ReplacementApproved(save, DivineRunState.ActiveData(save));
            // Outside the setup screen, only an approved first-time start is intercepted.
            if (!TryGetSetup(save, ___screenManager, out _) && !(isFtue && approved)) return true;
            // An unapproved start over a live run is cancelled by returning to the main menu.
            if (!approved) {
                ___screenManager.ReturnToMainMenu();
                return false;
            }
            ArchiveAbandonedRun(save);
            ApprovedReplacements.Remove(save);
            return true;
        }

        /// <summary>
        /// Harmony runs this even when StartRun throws; the blocked replacement finishes as
        /// successful only when there is no exception.
        /// </summary>
        static void Finalizer(Exception __exception, SaveManager ___saveManager, bool __state) {
            if (__state) SaveSlot.FinishBlockedReplacement(___saveManager, __exception == null);
        }
    }

    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.SetAscensionLevel))]
    static class KeepExistingCovenantDuringSetup {
        /// <summary>
        /// Skips SetAscensionLevel while a classic Divine player on the setup screen has a live
        /// Normal run and no launch is under way, leaving the existing run's level untouched.
        /// </summary>
        static bool Prefix(SaveManager __instance) {
            if (!Departures.TryGetValue(__instance, out _) && SaveSlot.IsClassicDivine(__instance) &&
                Occupied(__instance, RunType.Normal))
                return !TryGetSetup(__instance, AllGameManagers.Instance?.GetScreenManager(), out _);
            return true;
        }
    }

    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.ResetRandomState))]
    static class SeedNewSave {
        static void Prefix(SaveManager __instance) {
            // Acts at most once per launch, and only during Depart's StartRun.
            if (!Departures.TryGetValue(__instance, out var launch) || launch.Code == null ||
                launch.SeedApplied) return;
            var data = DivineRunState.ActiveData(__instance);
            // Only new run data of the launched type gets the seed, never the previous occupant.
            if (data == null || ReferenceEquals(data, launch.Previous) ||
                data.GetRunTypeEnum() != launch.Type) return;
            data.SetSeed(launch.Code.Seed);
            launch.SeedApplied = true;
        }
    }

    /// <summary>Imported random clans use the authored choices instead of rolling.</summary>
    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.LoadClassesFromStartingConditions))]
    static class UseResolvedRandomSelections {
        static void Prefix(SaveManager __instance, ref bool supressRollingRandomClan) {
            // Once the seed is applied, random clans are not rolled.
            if (Departures.TryGetValue(__instance, out var launch) && launch.SeedApplied)
                supressRollingRandomClan = true;
        }

        static void Postfix(SaveManager __instance) {
            if (!Departures.TryGetValue(__instance, out var launch) || !launch.SeedApplied) return;
            var data = (BaseSaveData)DivineRunState.ActiveData(__instance);
            var code = launch.Code;
            // The decoded clans, champions and random IDs are written back onto the new run's
            // data.
            data.SetMainClass(code.Main, code.MainChampion, code.MainRandom);
            data.SetSubClass(code.Ally, code.AllyChampion, code.AllyRandom);
        }
    }
}
