/*
 * Builds a fingerprint of the rules a divine-seed run was played under, lets the player copy a
 * seed from the summary screen of a run that DivineSeedHistory.CanExport accepts, and shows a
 * dialog for pasting a seed to start a run. DivineSeedRules hashes the filtered effective mode
 * settings together with rule files from the plugin's config folder or embedded resources, and
 * caches the per-mode part until mode settings change. The Harmony patches bind a summary screen
 * to its run, turn the challenge button into a copy action, and restore the button when the screen
 * closes or shows another run. DivineSeedInput adds an input field to a game dialog and passes its
 * text to DivineSeedLaunch.Import.
 */
using BepInEx.Configuration;
using DG.Tweening;
using HarmonyLib;
using I2.Loc;
using I2.Loc.SimpleJSON;
using Newtonsoft.Json;
using ShinyShoe;
using ShinyShoe.Loading;
using ShinyShoe.Networking;
using ShinyShoe.SyncData;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static DivineWar.DivineEffectiveConfig;
using static DivineWar.ModeConfigDocument;
using Object = UnityEngine.Object;

namespace DivineWar {
    internal static class DivineSeedRules {
        /// <summary>
        /// Prefix that marks the current fingerprint format. A non-empty recorded fingerprint
        /// without it is treated as legacy and hashed the older way.
        /// </summary>
        private const string Schema = "rules2:";
        private static readonly string[] SharedFiles = {"divine-nodes.jsonc","divine-artifacts.json","upgrade-stones.json","essences.generated.jsonc","essences.reviewed.jsonc","essences.overrides.json"};
        private static readonly string[] ClassicFiles = {"classic-node-layout.jsonc","classic-divinity.json"};
        /// <summary>
        /// Cache of file stamps keyed by file name, reused while the file's size and last-write
        /// time stay the same.
        /// </summary>
        private static readonly Dictionary<string, FileStamp> Files = new Dictionary<string, FileStamp>();
        /// <summary>
        /// Stamps frozen by FreezeFile. Fingerprint prefers these, so a frozen file's hash no
        /// longer follows edits made after it was captured.
        /// </summary>
        private static readonly Dictionary<string, FileStamp> LoadedFiles = new Dictionary<string, FileStamp>();
        /// <summary>
        /// Per-mode settings hashes indexed by classic (+1) and legacy (+2), giving four slots.
        /// Null means the slot must be recomputed.
        /// </summary>
        private static readonly string[] ModeHashes = new string[4];
        /// <summary>
        /// Config folder beside the plugin assembly. Files missing from it fall back to embedded
        /// resources.
        /// </summary>
        private static readonly string DirectoryPath = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "config");
        /// <summary>
        /// Whenever mode settings change, all cached mode hashes are dropped and the save's run
        /// history is observed again, since fingerprints may now differ.
        /// </summary>
        static DivineSeedRules() => ModeSettingsRuntime.Changed += () => {
            Array.Clear(ModeHashes, 0, ModeHashes.Length);
            DivineHistoryStorage.Safely(() => DivineSeedHistory.Observe(AllGameManagers.Instance?.GetSaveManager()));
        };
        /// <summary>
        /// Freezes the hashes of five rule files at startup. Other rule files are hashed live
        /// unless FreezeFile is called for them.
        /// </summary>
        internal static void CaptureStartupFiles() {
            foreach (string name in new[] {"divine-nodes.jsonc","classic-node-layout.jsonc","essences.generated.jsonc","essences.reviewed.jsonc","essences.overrides.json"})
                FreezeFile(name);
        }

        /// <summary>
        /// Only the first capture of a name counts. If hashing throws, the error is logged, nothing
        /// is stored, and later fingerprints hash the file live.
        /// </summary>
        internal static void FreezeFile(string name) {
            if (LoadedFiles.ContainsKey(name)) return;
            try { LoadedFiles.Add(name, FileHash(name)); } catch (Exception ex) { Plugin.Error(ex); }
        }
        /// <summary>
        /// Combines a cached mode-settings hash with per-file hashes and hashes the joined string.
        /// The file list is the shared files, plus the classic files when classic is set. Passing a
        /// recorded fingerprint selects the scheme that fingerprint was made with.
        /// </summary>
        internal static string Fingerprint(bool classic, string recorded = null) {
            bool legacy = !string.IsNullOrEmpty(recorded) && !recorded.StartsWith(Schema, StringComparison.Ordinal);
            // Example: classic with a legacy recorded value gives 1 + 2 = 3; non-classic current
            // gives 0.
            int key = (classic ? 1 : 0) + (legacy ? 2 : 0);
            if (ModeHashes[key] == null) {
                JSONClass effective = ModeConfigDocument.Read(DivineEffectiveConfig.Capture(Plugin.Settings).effectiveModeJson);
                // Drops every key the mode doesn't show, except the mode's difficulty key and, for
                // classic, classicChosenAddedTriggers. enableServiceTesting is always dropped.
                // Keys are copied with ToArray first because the loop removes from the document it
                // enumerates.
                foreach (string name in effective.Cast<KeyValuePair<string, JSONNode>>().Select(row => row.Key).ToArray())
                    if (name == "enableServiceTesting" || !ModeConfigDocument.Shows(name, classic) && name != DifficultyRules.DocumentKey(classic) && !(classic && name == "classicChosenAddedTriggers")) effective.Remove(name);
                // Only the current scheme strips text fields, so legacy fingerprints keep hashing
                // them as before.
                if (!legacy) DivineSeedTextFields.RemoveModeText(effective);
                ModeHashes[key] = Hash(DivineEffectiveConfig.Canonical(effective));
            }
            // Each entry reads as "name=hash", using the frozen stamp if there is one and the live
            // stamp otherwise.
            var files = SharedFiles.Concat(classic ? ClassicFiles : Array.Empty<string>()).Select(name => { FileStamp stamp = LoadedFiles.TryGetValue(name, out FileStamp loaded) ? loaded : FileHash(name); return name + "=" + (legacy ? stamp.LegacyHash : stamp.RulesHash); });
            // Legacy results carry no prefix, so feeding one back in as recorded again selects the
            // legacy scheme.
            return (legacy ? "" : Schema) + Hash(ModeHashes[key] + "|" + string.Join("|", files.ToArray()));
        }
        /// <summary>
        /// Hashes a rule file and returns the cached stamp when size and modification time match. A
        /// missing file gets size -1 so that a later file creation is detected.
        /// </summary>
        private static FileStamp FileHash(string name) {
            FileInfo info = new FileInfo(Path.Combine(DirectoryPath, name));
            bool exists = info.Exists;
            long size = exists ? info.Length : -1L;
            DateTime changed = info.LastWriteTimeUtc;
            if (Files.TryGetValue(name, out FileStamp cached) && cached.Size == size && cached.Modified == changed) return cached;
            string text;
            // Without a config file, the embedded resource "DivineWar." + name is read. If that is
            // also absent the text stays null.
            if (exists) text = File.ReadAllText(info.FullName);
            else using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("DivineWar." + name)) using (StreamReader reader = stream == null ? null : new StreamReader(stream)) text = reader?.ReadToEnd();
            var stamp = new FileStamp { Size = size, Modified = changed };
            // Both hashes start as the raw-text hash, or "missing". They keep that value if the
            // text doesn't parse as a JSON object.
            stamp.LegacyHash = stamp.RulesHash = text == null ? "missing" : Hash(text);
            // The legacy hash covers the canonical document. The rules hash covers it after
            // catalog text is removed, so text-only edits leave the rules hash unchanged.
            if (text != null) try { JSONClass document = ModeConfigDocument.Read(text); stamp.LegacyHash = Hash(Canonical(document)); DivineSeedTextFields.RemoveCatalogText(name, document); stamp.RulesHash = Hash(Canonical(document)); } catch (InvalidDataException) {}
            Files[name] = stamp;
            return stamp;
        }
        /// <summary>
        /// SHA-256 of the UTF-8 bytes, written as 64 uppercase hex characters with the dashes
        /// removed.
        /// </summary>
        private static string Hash(string value) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", ""); }
        private sealed class FileStamp { internal long Size; internal DateTime Modified; internal string LegacyHash; internal string RulesHash; }
    }

    internal static class DivineSeedHistoryUI {
        /// <summary>
        /// Per-screen state: the bound run, plus the original active, interactable and label values
        /// that Clear puts back.
        /// </summary>
        private sealed class Binding { internal RunAggregateData Run; internal ScreenManager Screens; internal GameObject Group; internal bool GroupActive; internal GameUISelectableButton Button; internal bool ButtonActive, ButtonInteractable; internal TMP_Text Label; internal string Original; }
        /// <summary>
        /// Weakly keyed, so a binding lives no longer than its summary screen.
        /// </summary>
        private static readonly ConditionalWeakTable<RunSummaryScreen, Binding> LocalDetails = new ConditionalWeakTable<RunSummaryScreen, Binding>();
        /// <summary>
        /// Runs whose game-over summary is about to open, mapped to the screen manager to use.
        /// Setup takes the entry out.
        /// </summary>
        private static readonly ConditionalWeakTable<RunAggregateData, ScreenManager> PendingResults = new ConditionalWeakTable<RunAggregateData, ScreenManager>();

        [HarmonyPatch(typeof(RunHistoryUI), "ShowRunSummary")]
        private static class OpenDivineSummary {
            /// <summary>
            /// For exportable runs, skips the game's handler and loads the full local run from
            /// history instead. If data or managers are missing, the original method runs.
            /// </summary>
            private static bool Prefix(RunAggregateData runData, ScreenManager ___screenManager, SaveManager ___saveManager) {
                if (!DivineSeedHistory.CanExport(runData) || ___screenManager == null || ___saveManager?.RunHistoryManager == null) return true;
                // Both callbacks first check that the library summary screen is still active, so a
                // late reply after the player leaves is ignored. Bind must run before Setup so
                // that the UpdateSummaryDetailsUI postfix finds the binding.
                ___saveManager.RunHistoryManager.GetGameRun(runData.GetPlatformUserId(), runData.GetID(), (Action<RunAggregateData>)(local => { if (!___screenManager.GetScreenActive(ScreenName.LibraryRunSummaryScreen)) return; ___screenManager.ShowScreen(ScreenName.RunSummaryScreen, screen => { if (!(screen is RunSummaryScreen summary)) return; DivineSeedHistoryUI.Bind(summary, local, ___screenManager); summary.Setup(local, null); }); }), (Action<NetworkErrorInformation>)(_ => { if (___screenManager.GetScreenActive(ScreenName.LibraryRunSummaryScreen)) ___screenManager.ShowNotificationDialog(DivineText.Get("seed.readHistoryFailed")); }));
                return false;
            }
        }
        [HarmonyPatch(typeof(GameOverScreen), "ShowRunSummary")]
        private static class OpenDivineResultDetails {
            /// <summary>
            /// Only records the pending entry. Binding happens later in the Setup prefix, once the
            /// summary screen instance is known.
            /// </summary>
            private static void Prefix(RunAggregateData ___currentRunData) { if (!DivineSeedHistory.CanExport(___currentRunData)) return; ScreenManager screens = AllGameManagers.Instance?.GetScreenManager(); if (screens != null) PendingResults.GetValue(___currentRunData, _ => screens); }
        }
        [HarmonyPatch(typeof(RunSummaryScreen), "Setup")]
        private static class BindDivineResultDetails {
            private static void Prefix(RunSummaryScreen __instance, RunAggregateData runData, RunSummaryScreen.RunSummaryLeaderboardData runSummaryLeaderboardData) {
                // The entry is removed even when leaderboard data is present, but only summaries
                // without leaderboard data are bound.
                if (runData != null && PendingResults.TryGetValue(runData, out ScreenManager screens)) { PendingResults.Remove(runData); if (runSummaryLeaderboardData == null) Bind(__instance, runData, screens); }
            }
        }
        /// <summary>
        /// Clear comes first because ConditionalWeakTable.Add throws when the screen already has a
        /// binding.
        /// </summary>
        private static void Bind(RunSummaryScreen screen, RunAggregateData run, ScreenManager screens) { Clear(screen); if (DivineSeedHistory.CanExport(run)) LocalDetails.Add(screen, new Binding { Run = run, Screens = screens }); }
        [HarmonyPatch(typeof(RunSummaryScreen), "UpdateSummaryDetailsUI")]
        private static class ReplaceChallengeLabel {
            private static void Postfix(RunSummaryScreen __instance, RunAggregateData ___runData, RunSummaryDetailsUI ___summaryDetailsUI, GameUISelectableButton ___createChallengeButton) {
                if (!LocalDetails.TryGetValue(__instance, out Binding state)) return;
                // The screen now shows a different run, so the old binding is restored and
                // dropped.
                if (state.Run != ___runData) { Clear(__instance); return; }
                // The group's active state is read again on each call before it is forced on.
                state.Group = Plugin.Field<GameObject>(___summaryDetailsUI, "generateChallengeButton"); state.GroupActive = state.Group != null && state.Group.activeSelf; state.Group?.SetActive(true);
                // The button's original state is saved only the first time, before this code
                // changes it.
                if (state.Button == null) { state.Button = ___createChallengeButton; state.ButtonActive = state.Button.gameObject.activeSelf; state.ButtonInteractable = state.Button.interactable; }
                ___createChallengeButton.gameObject.SetActive(true); ___createChallengeButton.interactable = true;
                TMP_Text text = ___createChallengeButton.GetComponentInChildren<TMP_Text>(true);
                // The original label is saved again if the game has since rewritten the text, so
                // Clear restores the newest game text and not the copy label.
                if (text != null) { if (state.Label == null || text.text != DivineText.Get("seed.copy")) state.Original = text.text; state.Label = text; text.text = DivineText.Get("seed.copy"); }
            }
        }
        [HarmonyPatch(typeof(RunSummaryScreen), "HandleCreateChallengeButton")]
        private static class CopyLocalSeed {
            private static bool Prefix(RunSummaryScreen __instance, RunAggregateData ___runData) {
                // Unbound screens, or screens bound to another run, keep the game's challenge
                // behaviour.
                if (!LocalDetails.TryGetValue(__instance, out Binding state) || state.Run != ___runData) return true;
                try { var code = DivineSeedHistory.FromHistory(___runData); string full = code.Encode();
                    // When a short code can be made, it is copied first and a dialog offers to
                    // copy the full code. Otherwise the full code is copied directly. The notice
                    // tells the player whether the code carries rules.
                    if (DivineShortSeedCode.TryEncode(code, out string compact)) { GUIUtility.systemCopyBuffer = compact; state.Screens.ShowDialog(new Dialog.Data { content = DivineText.Get("seed.shortCopied"), button1Text = DivineText.Get("seed.copyFull"), button2Text = DivineText.Get("common.confirm"), defaultIsButton1 = false, callback1 = () => { GUIUtility.systemCopyBuffer = full; state.Screens.ShowNotificationDialog(string.IsNullOrEmpty(code.Rules) ? DivineText.Get("seed.copiedWithoutRules") : DivineText.Get("seed.copied")); } }); } else { GUIUtility.systemCopyBuffer = full; state.Screens.ShowNotificationDialog(string.IsNullOrEmpty(code.Rules) ? DivineText.Get("seed.copiedWithoutRules") : DivineText.Get("seed.copied")); }
                } catch (InvalidDataException ex) { state.Screens.ShowNotificationDialog(ex.Message); } catch (Exception ex) { Plugin.Error(ex); state.Screens.ShowNotificationDialog(DivineText.Get("seed.exportFailed")); }
                return false;
            }
        }
        [HarmonyPatch(typeof(RunSummaryScreen), "SetScreenActive")]
        private static class ClearHistoryAction { private static void Prefix(RunSummaryScreen __instance, bool active) { if (!active) Clear(__instance); } }
        /// <summary>
        /// Restores label text, button state and group visibility from the saved values, then
        /// removes the binding. Does nothing for unbound screens.
        /// </summary>
        private static void Clear(RunSummaryScreen screen) {
            if (!LocalDetails.TryGetValue(screen, out Binding state)) return;
            if (state.Label != null) state.Label.text = state.Original;
            if (state.Button != null) { state.Button.interactable = state.ButtonInteractable; state.Button.gameObject.SetActive(state.ButtonActive); }
            state.Group?.SetActive(state.GroupActive);
            LocalDetails.Remove(screen);
        }
    }

    internal static class DivineSeedInput {
        /// <summary>
        /// Opens nothing unless DivineSeedLaunch can provide a run setup. Closing the dialog or a
        /// base-screen change destroys the injected field.
        /// </summary>
        internal static void Show(SaveManager save, ScreenManager screens, GameStateManager game) {
            if (!DivineSeedLaunch.TryGetSetup(save, screens, out _)) return;
            TMP_InputField input = null;
            // Input is nulled before destruction, so repeated calls from several dialog callbacks
            // destroy the field only once.
            void Dismiss() { if (input == null) return; GameObject target = input.gameObject; input = null; target.SetActive(false); Object.Destroy(target); }
            // The text is read before Dismiss destroys the field, then passed to Import.
            screens.ShowDialog(new Dialog.Data { content = DivineText.Get("seed.paste"), button1Text = DivineText.Get("common.start"), button2Text = DivineText.Get("common.cancel"), defaultIsButton1 = false,
                dialogInstantiated = dialog => input = AddInput(dialog), callbackClose = _ => Dismiss(),
                callbackBaseScreenChanged = Dismiss, callback1 = () => { string code = input?.text; Dismiss(); DivineSeedLaunch.Import(code, save, screens, game); } });
        }
        /// <summary>
        /// Builds a masked, single-line input field under the dialog's content label, using that
        /// label's font, and focuses it.
        /// </summary>
        private static TMP_InputField AddInput(Dialog dialog) {
            var label = Plugin.Field<TextMeshProUGUI>(dialog, "contentLabel"); var parent = label.rectTransform;
            // Stretches across the label's width along its bottom edge, 36 units tall and raised
            // 20.
            RectTransform root = Element(parent, "Divine seed input"); root.anchorMax = new Vector2(1f, 0f); root.sizeDelta = new Vector2(0f, 36f); root.anchoredPosition = new Vector2(0f, 20f);
            Image background = root.gameObject.AddComponent<Image>(); background.color = new Color(.13f, .11f, .17f, 1f);
            // Insets the text 8 units on each side and 2 vertically. RectMask2D clips text that
            // scrolls past the viewport.
            RectTransform viewport = Element(root, "Viewport"); viewport.anchorMax = Vector2.one; viewport.offsetMin = new Vector2(8f, 2f); viewport.offsetMax = new Vector2(-8f, -2f); viewport.gameObject.AddComponent<RectMask2D>();
            RectTransform textRoot = Element(viewport, "Code"); textRoot.anchorMax = Vector2.one; textRoot.offsetMin = textRoot.offsetMax = Vector2.zero;
            var text = textRoot.gameObject.AddComponent<TextMeshProUGUI>(); text.font = DivineFont.Get(label.font); text.fontSize = 19f; text.alignment = TextAlignmentOptions.MidlineLeft; text.richText = false; text.raycastTarget = false;
            var field = root.gameObject.AddComponent<TMP_InputField>(); field.targetGraphic = background; field.textViewport = viewport; field.textComponent = text;
            // Input length is capped at DivineSeedCode.MaxLength, which bounds what Import
            // receives.
            field.characterLimit = DivineSeedCode.MaxLength; field.lineType = TMP_InputField.LineType.SingleLine; field.ActivateInputField(); return field;
        }
        /// <summary>
        /// Creates a child UI object on the parent's layer. SetParent with false keeps local
        /// values, and all anchors start at the bottom-left corner.
        /// </summary>
        private static RectTransform Element(Transform parent, string name) {
            var rect = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.transform as RectTransform;
            rect.SetParent(parent, false); rect.anchorMin = rect.anchorMax = Vector2.zero; return rect;
        }
    }
}
