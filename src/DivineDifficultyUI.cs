/*
 * Builds a modal overlay for browsing and choosing difficulty rule sets, for either the region
 * mode or the classic mode. Open creates the whole panel under this component's transform and
 * loads entries from the shared difficulty library. The arrow buttons move through the entries,
 * Import adds one from the clipboard, and Select stores the shown entry as the library selection
 * and applies it. Render refreshes labels and buttons from the current index. UpdateActive
 * compares the live rules with the library selection and also runs when mode settings change.
 * Close, which also runs on disable, unsubscribes and destroys the overlay.
 */
using System;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DivineWar
{
    internal sealed class DivineDifficultyUI : MonoBehaviour
    {
        /// <summary>
        /// The overlay is null whenever nothing is shown; Open, BringToFront and Close all check
        /// for that.
        /// </summary>
        private RectTransform overlay; private TextMeshProUGUI active; private TextMeshProUGUI caption;
        private TextMeshProUGUI preview; private TextMeshProUGUI status; private Button previous, next, select;
        private ScrollRect scroll; private DifficultyLibrary library; private DifficultyLibrary.Entry[] entries;
        /// <summary>
        /// classic chooses which rule set every library call uses; index points into entries.
        /// </summary>
        private bool classic; private int index;

        internal void Open(DivineServiceTestPanel ui, DivineRunMode mode)
        {
            // Opens at most one overlay at a time. DivineRunMode.Native opens nothing.
            if (mode == DivineRunMode.Native || overlay != null) return;
            classic = mode == DivineRunMode.DivineClassic;
            overlay = Rect("Difficulty code overlay", transform, 0, 0);
            overlay.anchorMin = Vector2.zero; overlay.anchorMax = Vector2.one;
            overlay.offsetMin = overlay.offsetMax = Vector2.zero;
            // ignoreLayout keeps any layout group on the parent from placing the overlay, which
            // stays stretched over the whole parent.
            overlay.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            Background(overlay, new Color(0, 0, 0, .65f));
            var panel = Rect("Difficulty codes", overlay, 820, 604);
            Background(panel, new Color(.075f, .06f, .115f, .99f));
            ui.AddText(panel, DivineText.Get(classic ? "difficulty.classic" : "difficulty.region"), new Vector2(0, 269), new Vector2(730, 42), 27);
            // Rich text is turned off on labels that show rule names, previews and errors, so any
            // tags in that text appear literally.
            active = ui.AddText(panel, "", new Vector2(0, 222), new Vector2(744, 42), 20); active.richText = false;
            previous = ui.AddButton(panel, "‹", new Vector2(-352, 164), new Vector2(46, 42), () => Browse(-1));
            next = ui.AddButton(panel, "›", new Vector2(352, 164), new Vector2(46, 42), () => Browse(1));
            caption = ui.AddText(panel, "", new Vector2(0, 164), new Vector2(632, 48), 20); caption.richText = false;
            var previewBox = Rect("Rule preview", panel, 752, 275, -4);
            Background(previewBox, new Color(.13f, .1f, .18f));
            // RectMask2D clips the preview text to the box while it scrolls.
            previewBox.gameObject.AddComponent<RectMask2D>();
            scroll = previewBox.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 42; scroll.viewport = previewBox;
            preview = ui.AddText(previewBox, "", Vector2.zero, new Vector2(718, 250), 19);
            preview.alignment = TextAlignmentOptions.TopLeft; preview.richText = false;
            // The top-center pivot and anchors let the text grow downward from the top of the box,
            // starting 12 units below its edge.
            preview.rectTransform.pivot = preview.rectTransform.anchorMin = preview.rectTransform.anchorMax =
                new Vector2(.5f, 1); preview.rectTransform.anchoredPosition = new Vector2(0, -12);
            scroll.content = preview.rectTransform;
            status = ui.AddText(panel, DivineText.Get("difficulty.help"), new Vector2(0, -177), new Vector2(746, 60), 17);
            status.richText = false;
            var import = ui.AddButton(panel, DivineText.Get("difficulty.import"), new Vector2(-237, -243), new Vector2(222, 42), Import);
            select = ui.AddButton(panel, DivineText.Get("difficulty.select"), new Vector2(15, -243), new Vector2(168, 42), Select);
            ui.AddButton(panel, DivineText.Get("settings.close"), new Vector2(267, -243), new Vector2(142, 42), Close);
            // If the library cannot be loaded, every button except Close is disabled, the error
            // replaces the help text, and the settings event is not subscribed.
            try
            {
                library = DifficultyRuntime.Library; LoadEntries(library.Selected(classic));
                ModeSettingsRuntime.Changed += UpdateActive;
            }
            catch (Exception exception) { previous.interactable = next.interactable = select.interactable = import.interactable = false; ShowError(exception); }
        }
        private void Import()
        {
            try
            {
                // After the list is rebuilt, the imported entry becomes the one shown.
                var entry = library.Import(GUIUtility.systemCopyBuffer, classic); LoadEntries(entry);
                status.text = DivineText.Get("difficulty.imported");
            }
            catch (Exception exception) { ShowError(exception); }
        }
        private void Select()
        {
            try
            {
                // The library's selection, not only the shown entry, is what gets applied to the
                // running settings.
                library.Select(classic, entries[index]); ModeSettingsRuntime.ApplyDifficulty(library.Selection);
                Render(); status.text = DivineText.Get("difficulty.saved");
            }
            catch (Exception exception) { ShowError(exception); }
        }
        private void ShowError(Exception error) { status.text = DivineText.Format("settings.rejected", error.Message); }
        private void LoadEntries(DifficultyLibrary.Entry focus)
        {
            // Slot 0 is always null and stands for having no selected entry; Render shows it with
            // the local name and the inherit text.
            entries = new[] { (DifficultyLibrary.Entry)null }.Concat(library.Entries(classic)).ToArray();
            // A focus entry not in the list makes IndexOf return -1, which falls back to slot 0.
            index = Math.Max(0, Array.IndexOf(entries, focus)); Render();
        }
        /// <summary>
        /// Clamping stops at the ends; with 4 entries, Browse(1) at index 3 stays at 3.
        /// </summary>
        private void Browse(int offset) { index = Mathf.Clamp(index + offset, 0, entries.Length - 1); status.text = DivineText.Get("difficulty.help"); Render(); }
        private void Render()
        {
            var entry = entries[index];
            // The position is shown one-based, so index 0 of 4 entries is passed as 1 and 4.
            caption.text = DivineText.Format("difficulty.browse", index + 1, entries.Length, Name(entry?.Rules));
            var rules = entry?.Rules;
            preview.text = rules == null || rules.IsNeutral ? DivineText.Get("difficulty.inherit")
                : DivineText.Get("difficulty.previewHelp") + "\n\n" + string.Join("\n\n", rules.Preview());
            // The height is at least 250, or the text's preferred height at width 718 plus 25 if
            // that is larger, so long previews become scrollable.
            preview.rectTransform.sizeDelta = new Vector2(718, Mathf.Max(250, preview.GetPreferredValues(preview.text, 718, 0).y + 25));
            // Forcing a canvas update applies the new size before the scroll is reset to the top.
            Canvas.ForceUpdateCanvases(); scroll.verticalNormalizedPosition = 1;
            previous.interactable = index > 0; next.interactable = index + 1 < entries.Length;
            // Select is disabled when the shown entry is already the library selection, which
            // includes slot 0 when nothing is selected.
            select.interactable = library.Selected(classic) != entry; UpdateActive();
        }
        private void UpdateActive()
        {
            var live = Plugin.Settings.Difficulty.For(classic); var pending = library.Selected(classic)?.Rules;
            // Rules are compared with ==; when the live rules differ from the selected ones, both
            // names are shown as pending.
            active.text = live == pending ? DivineText.Format("difficulty.active", Name(live)) : DivineText.Format("difficulty.pending", Name(live), Name(pending));
        }
        /// <summary>
        /// Null rules or a null name show the local label.
        /// </summary>
        private static string Name(DifficultyRules rules) { return rules?.Name ?? DivineText.Get("difficulty.local"); }
        internal void BringToFront() { if (overlay != null) overlay.SetAsLastSibling(); }
        internal void Close()
        {
            // The handler is removed even when no overlay is open.
            ModeSettingsRuntime.Changed -= UpdateActive;
            if (overlay == null) return;
            // The overlay is deactivated first so it disappears immediately, because Unity's
            // Destroy takes effect only after the current frame's update.
            overlay.gameObject.SetActive(false); Destroy(overlay.gameObject); overlay = null;
        }
        private void OnDisable() { Close(); }
        private static RectTransform Rect(string name, Transform parent, float width, float height, float y = 0)
        { return DivineServiceTestPanel.NewRect(name, parent, new Vector2(width, height), new Vector2(.5f, .5f), new Vector2(0, y)); }
        private static void Background(RectTransform rect, Color color) { rect.gameObject.AddComponent<Image>().color = color; }
    }
}
