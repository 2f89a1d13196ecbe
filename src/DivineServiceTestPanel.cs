/*
 * Adds a draggable helper panel to the gameplay HUD and to the run setup screens, and appends a
 * shard reward line to history labels and the game-over screen. Harmony postfixes attach at most
 * one DivineServiceTestPanel to each host and call Initialize, which builds every child object and
 * leaves the root hidden. Update then decides each frame whether the panel shows and which testing
 * buttons are live, and it reruns the layout in ApplyExpanded only when that set changes.
 * DivineTestPanelDrag on the header turns pointer drags into MoveTo calls and saves the final
 * position. All panels share the same PlayerPrefs keys for position and the expanded state.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace DivineWar {
internal static class DivineRewardScoreText {
  /// <summary>
  /// Builds the formatted final shard count, a PactShards sprite tag, and then the localized suffix
  /// that carries the shard score.
  /// </summary>
  internal static string Line(DivineHistoryReport report) {
    return LocalizationUtil.FormatNumber(report.finalShards) + "<sprite name=\"PactShards\">" +
           DivineText.Format("result.shardScoreSuffix", LocalizationUtil.FormatNumber(report.shardScore));
  }
  internal static void History(TMP_Text label, DivineHistoryReport report) {
    if (label == null) return;
    // The factory runs only the first time a label is seen, so the snapshot holds the label's own
    // settings before this method changes them. The weak table keeps no destroyed label alive.
    var layout = Layouts.GetValue(label, text => new NativeLayout {
      Font = text.fontSize, Min = text.fontSizeMin, Max = text.fontSizeMax,
      Auto = text.enableAutoSizing, Wrap = text.enableWordWrapping, Spacing = text.lineSpacing
    });
    // The snapshot is restored on every call, so a label is not shrunk further each time History
    // runs on it.
    label.fontSize = layout.Font;
    label.fontSizeMin = layout.Min;
    label.fontSizeMax = layout.Max;
    label.enableAutoSizing = layout.Auto;
    label.enableWordWrapping = layout.Wrap;
    label.lineSpacing = layout.Spacing;
    label.text = DivineTextIcons.Prepare(label, label.text);
    // If the shard count is unknown, the label keeps its restored native layout and gets no reward
    // line.
    if (report == null || !report.finalShardsKnown) return;
    label.enableAutoSizing = true;
    label.enableWordWrapping = false;
    label.fontSizeMax = layout.Font;
    // Auto-sizing replaces wrapping, so the two lines shrink to fit instead of breaking. For
    // example, a native size of 30 allows sizes from 16.5 up to 30.
    label.fontSizeMin = layout.Font * 0.55f;
    label.lineSpacing = 0;
    label.text = DivineTextIcons.Prepare(label, label.text + "\n" + Line(report));
  }
  internal static void Results(GameOverScreen screen, DivineHistoryReport report) {
    // The row is a child of the game-over gold animation, found again later by its object name, so
    // it is created at most once per host.
    var host = Plugin.Field<GameOverAnimatedUI>(screen, "goldAnimatedUI");
    if (host == null) return;
    var row = host.transform.Find("DivineShardRewardRow") as RectTransform;
    // An unknown count hides a row left from an earlier call instead of destroying it.
    if (report == null || !report.finalShardsKnown) {
      if (row != null) row.gameObject.SetActive(false);
      return;
    }
    if (row == null) {
      var instance = new GameObject("DivineShardRewardRow", typeof(RectTransform), typeof(TextMeshProUGUI));
      row = instance.transform as RectTransform;
      row.SetParent(host.transform, false);
      row.anchorMin = Vector2.zero;
      // These anchors stretch the row along the parent's bottom edge: it is 16 units narrower than
      // the parent, 26 high, and sits 4 units above the bottom.
      row.anchorMax = new Vector2(1, 0);
      row.pivot = new Vector2(.5f, 0);
      row.anchoredPosition = new Vector2(0, 4);
      row.sizeDelta = new Vector2(-16, 26);
      var text = instance.GetComponent<TMP_Text>();
      var gold = Plugin.Field<GoldScoreModifierDisplay>(screen, "goldUI");
      var goldLabel = gold == null ? null : Plugin.Field<TextMeshProUGUI>(gold, "goldLabel");
      // The font comes from the gold label. It stays null if the gold UI or its label cannot be
      // found.
      text.font = goldLabel?.font;
      // The text starts at size 22 and auto-sizes down to 15 to fit on one line.
      text.fontSize = text.fontSizeMax = 22;
      text.fontSizeMin = 15;
      text.enableAutoSizing = true;
      text.enableWordWrapping = false;
      text.alignment = TextAlignmentOptions.Center;
      text.color = Color.white;
      text.raycastTarget = false;
    }
    row.gameObject.SetActive(true);
    var rewardText = row.GetComponent<TMP_Text>();
    rewardText.text = DivineTextIcons.Prepare(rewardText, Line(report));
  }
  /// <summary>
  /// Holds a label's font, auto-size, wrapping and spacing settings as they were when first seen.
  /// </summary>
  private sealed class NativeLayout {
    internal float Font, Min, Max, Spacing;
    internal bool Auto, Wrap;
  }
  private static readonly ConditionalWeakTable<TMP_Text, NativeLayout> Layouts = new ConditionalWeakTable<TMP_Text, NativeLayout>();
}
internal sealed class DivineServiceTestPanel : MonoBehaviour {
  private RectTransform root, testing;
  private GameObject body;
  /// <summary>
  /// Native marks the HUD panel. Any other mode marks a setup-screen assistant for that run mode.
  /// </summary>
  private DivineRunMode setupMode = DivineRunMode.Native;
  /// <summary>
  /// The testing flag last applied by ApplyExpanded. Update compares against it to detect changes.
  /// </summary>
  private bool showTesting;
  private Button finaleTest, clearEnemies;
  private TextMeshProUGUI toggleLabel;
  private TMP_FontAsset font;
  /// <summary>
  /// These keys are constants, so the HUD panel and both setup assistants share one saved position
  /// and one expanded flag.
  /// </summary>
  private const string PositionXKey = "DivineWar.TestPanel.X";
  private const string PositionYKey = "DivineWar.TestPanel.Y";
  private const string ExpandedKey = "DivineWar.TestPanel.Expanded";
  private bool expanded;
  internal void Initialize(DivineRunMode mode = DivineRunMode.Native) {
    // Makes Initialize one-time. A second call keeps the existing tree and mode.
    if (root != null) return;
    setupMode = mode;
    // Takes the first non-null font on any child text, inactive ones included, as the base handed
    // to DivineFont.Get.
    foreach (var text in GetComponentsInChildren<TMP_Text>(true)) if (text.font != null) { font = text.font; break; }
    font = DivineFont.Get(font);
    // The default position is 520, 255 from the parent's center, used until a drag has saved one.
    root = NewRect("Divine service test panel", transform, new Vector2(332, 222), new Vector2(.5f, .5f),
      new Vector2(PlayerPrefs.GetFloat(PositionXKey, 520), PlayerPrefs.GetFloat(PositionYKey, 255)));
    // Stops any layout group on the host from moving or resizing the panel.
    root.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
    var image = root.gameObject.AddComponent<Image>(); image.color = new Color(.10f, .08f, .16f, .94f); image.raycastTarget = true;
    var header = NewRect("Drag header", root, new Vector2(332, 40), new Vector2(.5f, 1), new Vector2(0, -20));
    header.gameObject.AddComponent<Image>().color = new Color(.30f, .19f, .39f, 1);
    header.gameObject.AddComponent<DivineTestPanelDrag>().Panel = this;
    AddText(header, DivineText.Get("assistant.title"), new Vector2(0, 0), new Vector2(235, 36), 22);
    toggleLabel = AddButton(header, DivineText.Get("assistant.collapse"), new Vector2(135, 0), new Vector2(58, 32), Toggle).GetComponentInChildren<TextMeshProUGUI>();
    var actions = NewRect("Assistant actions", root, new Vector2(312, 98), new Vector2(.5f, 1), new Vector2(0, -91));
    body = actions.gameObject;
    // Setup assistants get a seed-entry button. The HUD panel gets a settings button in the same
    // slot.
    if (setupMode != DivineRunMode.Native) AddButton(actions, DivineText.Get("assistant.seed"), new Vector2(0, 24), new Vector2(304, 43), () =>
      { var manager = AllGameManagers.Instance; DivineSeedInput.Show(manager?.GetSaveManager(), manager?.GetScreenManager(), manager?.GetGameStateManager()); });
    else AddButton(actions, DivineText.Get("assistant.settings"), new Vector2(0, 24), new Vector2(304, 43), () =>
      (GetComponent<DivineModeConfigUI>() ?? gameObject.AddComponent<DivineModeConfigUI>()).Open());
    AddButton(actions, DivineText.Get("difficulty.title"), new Vector2(0, -24), new Vector2(304, 43), () => {
      // Closes the settings dialog first so only one of the two dialogs is open. On the HUD the
      // difficulty dialog receives the current save's mode.
      GetComponent<DivineModeConfigUI>()?.Close();
      (GetComponent<DivineDifficultyUI>() ?? gameObject.AddComponent<DivineDifficultyUI>())
        .Open(this, setupMode == DivineRunMode.Native ? SaveSlot.CurrentMode : setupMode);
    });
    // Size and position are zero here because ApplyExpanded sets them from the current testing
    // state.
    testing = NewRect("Testing", root, new Vector2(312, 167), new Vector2(.5f, 1), Vector2.zero);
    // PlaceFromTop offsets stack the testing rows: the label at 14, then temple and sanctuary side
    // by side at 55 (centers ±79 with width 146 leave a 12-unit gap), refresh at 105, and then the
    // finale and clear buttons sharing the slot at 155.
    PlaceFromTop(AddText(testing, DivineText.Get("assistant.testing"), Vector2.zero, new Vector2(304, 26), 18).rectTransform, 0, 14);
    PlaceFromTop((RectTransform)AddButton(testing, DivineText.Get("node.temple"), Vector2.zero, new Vector2(146, 43), () => Open(TempleKind.Unit)).transform, -79, 55);
    PlaceFromTop((RectTransform)AddButton(testing, DivineText.Get("node.sanctuary"), Vector2.zero, new Vector2(146, 43), () => Open(TempleKind.Spell)).transform, 79, 55);
    PlaceFromTop((RectTransform)AddButton(testing, DivineText.Get("assistant.refresh"), Vector2.zero, new Vector2(304, 43), Refresh).transform, 0, 105);
    finaleTest = AddButton(testing, DivineText.Get("assistant.testDivinity"), Vector2.zero, new Vector2(304, 43), () =>
      { var manager = AllGameManagers.Instance; ClassicDivinityTest.Start(manager?.GetSaveManager(), manager?.GetScreenManager()); });
    PlaceFromTop((RectTransform)finaleTest.transform, 0, 155);
    // Both extra buttons start hidden. Update shows each one only while its check passes.
    finaleTest.gameObject.SetActive(false);
    clearEnemies = AddButton(testing, DivineText.Get("assistant.clearEnemies"), Vector2.zero, new Vector2(304, 43), () =>
      ClassicDivinityTest.ClearEnemies(AllGameManagers.Instance));
    PlaceFromTop((RectTransform)clearEnemies.transform, 0, 155);
    clearEnemies.gameObject.SetActive(false);
    expanded = PlayerPrefs.GetInt(ExpandedKey, 1) != 0;
    ApplyExpanded();
    // The root stays hidden until the first Update works out whether it belongs on screen.
    root.gameObject.SetActive(false);
  }
  internal void BringToFront() {
    // Moving the root to the last sibling draws it above the host's other children. The dialogs
    // are raised afterwards so they stay above the panel.
    if (root != null && root.parent != null) root.SetAsLastSibling();
    GetComponent<DivineModeConfigUI>()?.BringToFront();
    GetComponent<DivineDifficultyUI>()?.BringToFront();
  }
  private void Update() {
    if (root == null) return;
    var manager = AllGameManagers.Instance;
    var save = manager?.GetSaveManager();
    var screens = manager?.GetScreenManager();
    var setupActive = DivineSeedLaunch.TryGetSetup(save, screens, out _);
    // A setup assistant shows only while a seed setup is active and its mode matches the save's
    // mode. The HUD panel shows only when no setup is active and the gameplay screen is.
    var visible = Plugin.IsDivine && (setupMode != DivineRunMode.Native
        ? setupActive && setupMode == SaveSlot.ModeFor(save)
        : !setupActive && (screens?.IsGameplayScreenActive() ?? false));
    if (root.gameObject.activeSelf != visible) root.gameObject.SetActive(visible);
    // Hiding also closes the difficulty dialog, so it does not stay open without its panel.
    if (!visible) { GetComponent<DivineDifficultyUI>()?.Close(); return; }
    // Testing controls exist only on the HUD panel, and only while the service-testing setting is
    // on.
    var testingEnabled = setupMode == DivineRunMode.Native && Plugin.Settings.enableServiceTesting;
    var finaleReady = testingEnabled && ClassicDivinityTest.CanStart(save, screens);
    // `manager` is non-null here, because testingEnabled needs Native mode and a visible Native
    // panel needs a screen manager.
    var clearReady = testingEnabled && ClassicDivinityTest.CanClearEnemies(save, manager.GetCombatManager());
    // The layout reruns only when the testing flag or either extra button's state changes, not
    // every frame.
    if (showTesting != testingEnabled || finaleTest.gameObject.activeSelf != finaleReady ||
        clearEnemies.gameObject.activeSelf != clearReady) {
      showTesting = testingEnabled;
      finaleTest.gameObject.SetActive(finaleReady);
      clearEnemies.gameObject.SetActive(clearReady);
      ApplyExpanded();
    }
    // Clamping every frame keeps the panel inside its parent when the parent's size changes.
    ClampPosition();
    BringToFront();
  }
  /// <summary>
  /// The new state is written to PlayerPrefs at once, so it carries over to the next panel created.
  /// </summary>
  private void Toggle() { expanded = !expanded; ApplyExpanded(); PlayerPrefs.SetInt(ExpandedKey, expanded ? 1 : 0); PlayerPrefs.Save(); }
  private void ApplyExpanded() {
    if (root == null) return;
    // This relies on the buttons that Initialize built. One visible extra button adds a 50-unit
    // row.
    var extraRow = finaleTest.gameObject.activeSelf || clearEnemies.gameObject.activeSelf;
    var testingHeight = showTesting ? (extraRow ? 185f : 135f) : 0f;
    // For example, expanded with testing and an extra row gives a testing height of 185, so the
    // root is 332 by 331. Collapsed, the root is a 180 by 40 header alone.
    root.sizeDelta = expanded ? new Vector2(332, 146 + testingHeight) : new Vector2(180, 40);
    var header = root.Find("Drag header") as RectTransform;
    if (header != null) {
      header.sizeDelta = new Vector2(root.sizeDelta.x, 40);
      // The title is the header's first text, because it was added before the toggle button.
      var label = header.GetComponentInChildren<TextMeshProUGUI>();
      if (label != null) {
        label.rectTransform.sizeDelta = new Vector2(expanded ? 235 : 116, 36);
        label.rectTransform.anchoredPosition = new Vector2(expanded ? -20 : -24, 0);
      }
      var button = header.GetComponentInChildren<Button>();
      // This keeps the toggle 31 units in from the right edge: x is 135 at width 332, matching
      // Initialize, and 59 at width 180.
      if (button != null) button.GetComponent<RectTransform>().anchoredPosition =
        new Vector2(root.sizeDelta.x * .5f - 31, 0);
    }
    body.SetActive(expanded);
    testing.sizeDelta = new Vector2(312, testingHeight);
    // The testing block's center is placed 142 plus half its height below the root's center. With
    // a height of 185 that is 234.5.
    testing.anchoredPosition = new Vector2(0, -142 - testingHeight / 2);
    testing.gameObject.SetActive(expanded && showTesting);
    if (toggleLabel != null) toggleLabel.text = expanded ? DivineText.Get("assistant.collapse") : DivineText.Get("assistant.expand");
    ClampPosition();
  }
  private static void PlaceFromTop(RectTransform rect, float x, float y) {
    // Anchors to the parent's top center. Given NewRect's centered pivot, y is the distance from
    // the parent's top down to the child's center.
    rect.anchorMin = rect.anchorMax = new Vector2(.5f, 1);
    rect.anchoredPosition = new Vector2(x, -y);
  }
  private void Open(TempleKind kind) {
    // The setting is checked again on click, not only when the buttons are shown.
    if (!Plugin.IsDivine || !Plugin.Settings.enableServiceTesting) return;
    try {
      var save = AllGameManagers.Instance?.GetSaveManager();
      var screens = AllGameManagers.Instance?.GetScreenManager();
      // Opening needs a save, a screen manager and a run id. Otherwise the click does nothing.
      if (save == null || screens == null || Plugin.RunId(save) == null) return;
      var location = new RewardState.Location(save.GetCurrentDistance(), -99, -99);
      // A false result is logged. Exceptions are reported through Plugin.Error instead of escaping
      // the click handler.
      if (!DivineTempleServiceUI.Open(kind, location, save, screens, null, true)) Plugin.Log("Test service panel could not open " + kind);
    } catch (Exception e) { Plugin.Error(e); }
  }
  /// <summary>
  /// Prefers a service UI on this object, then one on the object that MapFor returns. If neither
  /// exists, nothing is refreshed.
  /// </summary>
  private void Refresh() { try { (GetComponent<DivineTempleServiceUI>() ?? DivineTempleServiceUI.MapFor(
    AllGameManagers.Instance?.GetSaveManager(), AllGameManagers.Instance?.GetScreenManager())?.GetComponent<DivineTempleServiceUI>())?.RefreshForTesting(); } catch (Exception e) { Plugin.Error(e); } }
  /// <summary>
  /// Used on every drag step. The position is saved only when the drag ends.
  /// </summary>
  internal void MoveTo(Vector2 position) { if (root == null) return; root.anchoredPosition = position; ClampPosition(); }
  internal void SavePosition() {
    if (root == null) return;
    PlayerPrefs.SetFloat(PositionXKey, root.anchoredPosition.x);
    PlayerPrefs.SetFloat(PositionYKey, root.anchoredPosition.y);
    PlayerPrefs.Save();
  }
  // Keep the panel inside its parent so a saved position cannot leave the
  // controls unreachable.
  private void ClampPosition() {
    // Skips clamping when the parent is not a RectTransform or is not larger than the panel on
    // both axes.
    if (root == null || root.parent is not RectTransform parent ||
        parent.rect.width <= root.rect.width || parent.rect.height <= root.rect.height) return;
    var position = root.anchoredPosition;
    // The math assumes a centered anchor and pivot, as NewRect sets. For example, a 1920-wide
    // parent and a 332-wide panel allow x from -794 to 794.
    position.x = Mathf.Clamp(position.x, -parent.rect.width * .5f + root.rect.width * .5f, parent.rect.width * .5f - root.rect.width * .5f);
    position.y = Mathf.Clamp(position.y, -parent.rect.height * .5f + root.rect.height * .5f, parent.rect.height * .5f - root.rect.height * .5f);
    root.anchoredPosition = position;
  }
  internal static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 anchor, Vector2 offset) {
    var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
    // Collapsing the anchors to one point makes sizeDelta the absolute size and anchoredPosition
    // an offset from that point.
    rect.SetParent(parent, false); rect.anchorMin = rect.anchorMax = anchor; rect.pivot = new Vector2(.5f, .5f); rect.sizeDelta = size; rect.anchoredPosition = offset;
    return rect;
  }
  internal TextMeshProUGUI AddText(Transform parent, string content, Vector2 offset, Vector2 size, float fontSize) {
    var text = NewRect("Label", parent, size, new Vector2(.5f, .5f), offset).gameObject.AddComponent<TextMeshProUGUI>();
    text.font = font; text.fontSize = fontSize; text.alignment = TextAlignmentOptions.Center; text.color = Color.white; text.raycastTarget = false;
    text.text = content; return text;
  }
  internal Button AddButton(Transform parent, string content, Vector2 offset, Vector2 size, Action action) {
    var rect = NewRect(content + " button", parent, size, new Vector2(.5f, .5f), offset);
    var image = rect.gameObject.AddComponent<Image>(); image.color = new Color(.30f, .22f, .38f, 1);
    // The action is wrapped in a lambda so any Action can be added as a click listener.
    var button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = image; button.onClick.AddListener(() => action());
    // The label fills the whole button at font size 20.
    AddText(rect, content, Vector2.zero, size, 20); return button;
  }
}
internal sealed class DivineTestPanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler {
  internal DivineServiceTestPanel Panel;
  private RectTransform parent; private Vector2 pointerStart, panelStart;
  public void OnBeginDrag(PointerEventData eventData) {
    // Finds the panel root by the name Initialize gives it.
    var panel = Panel?.transform.Find("Divine service test panel") as RectTransform;
    if (panel == null || panel.parent is not RectTransform owner) return;
    parent = owner; panelStart = panel.anchoredPosition;
    // The pointer is converted into the parent's local space, so drag offsets use the same units
    // as anchoredPosition.
    RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, eventData.position, eventData.pressEventCamera, out pointerStart);
  }
  public void OnDrag(PointerEventData eventData) {
    if (parent == null) return;
    RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, eventData.position, eventData.pressEventCamera, out var pointer);
    // The new position is the start position plus the pointer's movement since the drag began,
    // clamped by MoveTo.
    Panel?.MoveTo(panelStart + pointer - pointerStart);
  }
  /// <summary>
  /// Clearing the parent makes any later OnDrag without a new begin do nothing.
  /// </summary>
  public void OnEndDrag(PointerEventData eventData) { Panel?.SavePosition(); parent = null; }
}
/// <summary>
/// Each host gets one panel: the HUD a Native one, and each setup screen an assistant for its own
/// run mode.
/// </summary>
[HarmonyPatch(typeof(Hud), nameof(Hud.Initialize))]
internal static class InstallDivineServiceTestPanel {
  private static void Postfix(Hud __instance) {
    // Prevents a second panel when Initialize runs again on the same HUD.
    if (__instance.GetComponent<DivineServiceTestPanel>() != null) return;
    __instance.gameObject.AddComponent<DivineServiceTestPanel>().Initialize();
  }
}
[HarmonyPatch(typeof(RunSetupScreen), nameof(RunSetupScreen.Initialize))]
internal static class InstallClassicDivineAssistant {
  private static void Postfix(RunSetupScreen __instance) {
    if (__instance.GetComponent<DivineServiceTestPanel>() != null) return;
    __instance.gameObject.AddComponent<DivineServiceTestPanel>().Initialize(DivineRunMode.DivineClassic);
  }
}
[HarmonyPatch(typeof(SoulSaviorRunSetupScreen), nameof(SoulSaviorRunSetupScreen.Initialize))]
internal static class InstallRegionDivineAssistant {
  private static void Postfix(SoulSaviorRunSetupScreen __instance) {
    if (__instance.GetComponent<DivineServiceTestPanel>() != null) return;
    __instance.gameObject.AddComponent<DivineServiceTestPanel>().Initialize(DivineRunMode.DivineRegion);
  }
}
}
