/*
 * Adds a Divine War entry to the main menu and the dialog it opens. DivineEntry clones the
 * start-run button, hides all of the clone except its button and label sign, and moves it over
 * station artwork layered onto the menu background, with a highlight layer that follows the
 * button's state. Handle opens DivineModePicker, which hides the dialog's native content and lists
 * a banner per mode with Continue for a started run, New Run, and Back. A chosen row hands its
 * mode to SaveSlot.OpenMenu, whose result starts a new game, shows an error or continues the saved
 * run.
 */
namespace DivineWar;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ShinyShoe;
using UnityEngine;
using UnityEngine.UI;

public sealed class DivineEntry : MonoBehaviour
{
  private const string BackgroundArtName = "BG_CovenantOutpost2";
  private const string GroundFile = "MainMenuGroundPatch.png";
  private const string HighlightFile = "MainMenuStationHighlight.png";
  private const string StationFile = "MainMenuStation.png";
  /// <summary>
  /// Height of the source artwork in pixels; station bounds are measured from its top, and
  /// subtracting from this turns them into the bottom-up coordinates of sprite rects.
  /// </summary>
  private const float ArtHeight = 1200f;
  // Station pixel bounds in the source artwork.
  private const float StationLeft = 1000f;
  private const float StationTop = 810f;
  private const float StationWidth = 740f;
  private const float StationHeight = 555f;
  /// <summary>
  /// Shared by every entry and loaded once; a load that fails leaves the field null, so the next
  /// Install tries again.
  /// </summary>
  private static Sprite? groundSprite, highlightSprite, stationSprite;
  private Image? stationHighlight;
  private MainMenuButton? button;
  private MainMenuScreen? screen;
  internal MainMenuButton? Button => button;

  /// <summary>
  /// Can run again for the same screen: artwork layers are found by name and reused, and an
  /// existing button is only reactivated and its highlight resynced.
  /// </summary>
  internal void Install(MainMenuScreen owner)
  {
    screen = owner;
    var artwork = InstallArtwork(owner);
    if (button != null)
    {
      button.gameObject.SetActive(true);
      UpdateStationHighlight();
      return;
    }

    var source = Plugin.Field<MainMenuButton>(owner, "startRunButton");
    if (source == null)
      return;
    var item = UnityEngine.Object.Instantiate<GameObject>(source.gameObject, source.transform.parent);
    item.name = "DivineWarMenuButton";
    button = item.GetComponent<MainMenuButton>();
    var label = Plugin.Field<TMPro.TextMeshProUGUI>(button, "label") ?? item.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
    if (label != null)
    {
      label.font = DivineFont.Get(label.font);
      label.text = DivineText.Get("mode.title");
    }
    KeepButtonOnly(item.transform, button.Button.transform, label == null ? null : label.transform.parent);
    var root = item.GetComponent<RectTransform>();
    if (root != null && label != null && artwork != null)
    {
      Canvas.ForceUpdateCanvases();
      var corners = new Vector3[4];
      artwork.rectTransform.GetWorldCorners(corners);
      // Layout is forced first so these corners and the label position are current.
      // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so this point lies
      // 75% along the background's bottom edge and 16% up; for a background spanning 0 to 1920 by
      // 0 to 1080 it is (1440, 172.8). The whole clone moves by the offset that puts its label
      // there.
      var anchor = corners[0] + (corners[3] - corners[0]) * 0.75f + (corners[1] - corners[0]) * 0.16f;
      root.position += anchor - label.transform.position;
    }
    else if (root != null && label != null)
    {
      // Without the artwork, the clone shifts right by 2.8 widths of its button in world units
      // and, when the soul savior label exists, levels its label with that one.
      var buttonRect = button.Button.GetComponent<RectTransform>();
      var soul = Plugin.Field<MainMenuButton>(owner, "soulSaviorButton");
      var target = soul == null ? null : Plugin.Field<TMPro.TextMeshProUGUI>(soul, "label");
      if (buttonRect != null)
      {
        Canvas.ForceUpdateCanvases();
        var width = buttonRect.rect.width * Mathf.Abs(buttonRect.lossyScale.x);
        var position = root.position + root.right * (width * 2.8f);
        if (target != null)
          position.y += target.transform.position.y - label.transform.position.y;
        root.position = position;
      }
    }
    button.ResetButton();
    // Keeps the station highlight in step with every state change; the listener is removed in
    // OnDestroy.
    button.Button.StateChangedSignal.AddListener(UpdateStationHighlight);
    UpdateStationHighlight();
    var buttons = Plugin.Field<List<MainMenuButton>>(owner, "menuButtons");
    if (buttons != null && !buttons.Contains(button))
      buttons.Add(button);
    Plugin.Log("Divine War menu entry installed");
  }

  /// <summary>
  /// Returns null, leaving the caller to place the button without art, when no image uses the named
  /// background or any of the three files fails to load. Each layer is moved to the end of the
  /// background's children as it is made, so the station draws over the highlight and both over the
  /// ground patch.
  /// </summary>
  private Image? InstallArtwork(MainMenuScreen owner)
  {
    Image? native = null;
    foreach (var image in owner.GetComponentsInChildren<Image>(true))
      if (image.sprite != null && image.sprite.name == BackgroundArtName)
      {
        native = image;
        break;
      }
    if (native == null)
      return null;
    groundSprite ??= LoadArtwork(GroundFile, native.sprite, true);
    highlightSprite ??= LoadArtwork(HighlightFile, native.sprite, false);
    stationSprite ??= LoadArtwork(StationFile, native.sprite, false);
    if (groundSprite == null || highlightSprite == null || stationSprite == null)
      return null;
    CreateLayer(native, "DivineWarGroundPatch", groundSprite, false);
    stationHighlight = CreateLayer(native, "DivineWarStationHighlight", highlightSprite, true);
    CreateLayer(native, "DivineWarStation", stationSprite, true);
    stationHighlight.gameObject.SetActive(false);
    return native;
  }

  /// <summary>
  /// Reads an image from the assets folder beside the plugin assembly. The ground patch takes the
  /// background sprite's own rect, pivot and scale so it overlays it pixel for pixel, and is
  /// refused when the file is smaller than that rect; the other files use the whole texture with a
  /// centred pivot.
  /// </summary>
  private static Sprite? LoadArtwork(string filename, Sprite native, bool matchNativeRect)
  {
    var path = Path.Combine(
      Path.GetDirectoryName(typeof(DivineEntry).Assembly.Location)!,
      "assets",
      filename);
    if (!File.Exists(path))
    {
      Plugin.Log($"Divine War main-menu art missing: {path}");
      return null;
    }
    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
    if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
    {
      UnityEngine.Object.Destroy(texture);
      return null;
    }
    texture.name = filename;
    var rect = matchNativeRect ? native.rect
      : new Rect(0f, 0f, texture.width, texture.height);
    if (matchNativeRect && (rect.xMax > texture.width || rect.yMax > texture.height))
    {
      Plugin.Log($"Divine War main-menu art size mismatch: {filename}");
      UnityEngine.Object.Destroy(texture);
      return null;
    }
    var pivot = matchNativeRect
      ? new Vector2(native.pivot.x / rect.width, native.pivot.y / rect.height)
      : new Vector2(0.5f, 0.5f);
    var item = Sprite.Create(texture, rect, pivot, native.pixelsPerUnit);
    item.name = filename;
    return item;
  }

  private static Image CreateLayer(
    Image background,
    string name,
    Sprite sprite,
    bool stationPlacement)
  {
    // An existing child with this name is reused, so repeated installs update layers instead of
    // stacking new ones.
    var existing = background.transform.Find(name);
    var item = existing == null ? new GameObject(name, typeof(RectTransform), typeof(Image)) : existing.gameObject;
    item.layer = background.gameObject.layer;
    if (existing == null)
      item.transform.SetParent(background.transform, false);
    var rect = item.GetComponent<RectTransform>();
    if (stationPlacement)
    {
      var source = background.sprite.rect;
      const float top = StationTop + StationHeight;
      // Station bounds become fractions of the background sprite's rect, with y flipped through
      // ArtHeight; for a rect at x 0 that is 2000 wide, left is 1000/2000 = 0.5 and right
      // 1740/2000 = 0.87, and with y 0 and height 1200 the upper edge is (1200 - 810)/1200 =
      // 0.325.
      var left = (StationLeft - source.x) / source.width;
      var right = (StationLeft + StationWidth - source.x) / source.width;
      var bottom = (ArtHeight - top - source.y) / source.height;
      var upper = (ArtHeight - StationTop - source.y) / source.height;
      rect.anchorMin = new(left, bottom);
      rect.anchorMax = new(right, upper);
    }
    else
    {
      rect.anchorMin = Vector2.zero;
      rect.anchorMax = Vector2.one;
    }
    rect.offsetMin = Vector2.zero;
    rect.offsetMax = Vector2.zero;
    rect.localScale = Vector3.one;
    var image = item.GetComponent<Image>();
    image.sprite = sprite;
    image.raycastTarget = false;
    item.transform.SetAsLastSibling();
    return image;
  }

  private void UpdateStationHighlight()
  {
    if (stationHighlight == null || button == null)
      return;
    var source = button.Button;
    stationHighlight.gameObject.SetActive(
      source.IsCurrentlyHighlighted()
      || source.IsCurrentlySelected()
      || source.IsSelectionStatePressed());
  }

  private void OnDestroy()
  {
    if (button != null)
      button.Button.StateChangedSignal.RemoveListener(UpdateStationHighlight);
  }

  private static void KeepButtonOnly(
    Transform root,
    Transform buttonRoot,
    Transform? signRoot)
  {
    foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
      renderer.enabled = false;
    foreach (var label in root.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true))
      if (signRoot == null || !label.transform.IsChildOf(signRoot))
        label.gameObject.SetActive(false);
    for (var i = 0; i < root.childCount; i++)
      KeepButtonBranch(root.GetChild(i), buttonRoot, signRoot);
  }

  /// <summary>
  /// A node stays active only if it is the button or sign or one of their ancestors; recursion
  /// stops at the button and sign, so everything beneath them is left as cloned.
  /// </summary>
  private static void KeepButtonBranch(Transform node, Transform buttonRoot, Transform? signRoot)
  {
    var retained = node == buttonRoot || buttonRoot.IsChildOf(node)
      || (signRoot != null && (node == signRoot || signRoot.IsChildOf(node)));
    if (!retained)
    {
      node.gameObject.SetActive(false);
      return;
    }
    if (node == buttonRoot || node == signRoot)
      return;
    for (var i = 0; i < node.childCount; i++)
      KeepButtonBranch(node.GetChild(i), buttonRoot, signRoot);
  }

  internal bool Handle(
    CoreInputControlMapping mapping,
    IGameUIComponent? triggeredUI,
    InputManager.Controls control)
  {
    if (button == null || !button.Button.TryTrigger(mapping, triggeredUI, control))
      return false;
    DivineModePicker.Open(screen!);
    return true;
  }
}

[HarmonyPatch(typeof(Dialog), nameof(Dialog.GetDefaultGameUISelectable))]
internal sealed class DivineModePicker
{
  /// <summary>
  /// Maps each open dialog to its picker without keeping the dialog alive; the postfix below uses
  /// it to make the first row the dialog's default selection, and Clear removes the entry.
  /// </summary>
  private static readonly ConditionalWeakTable<Dialog, DivineModePicker> OpenPickers = new();
  private readonly SaveManager save;
  private readonly GameStateManager game;
  private readonly ScreenManager screens;
  /// <summary>
  /// Row order is selection order: row 0 is the default, and navigation wraps between the last and
  /// first rows.
  /// </summary>
  private readonly List<(GameUISelectableButton Row, Action? Enter)> rows = new();
  private Dialog? dialog;
  private DivineModePickerLayout? layout;
  private RectTransform? nativeContent;
  private bool choosing;

  private static void Postfix(Dialog __instance, ref IGameUIComponent? __result)
  {
    if (OpenPickers.TryGetValue(__instance, out var picker) && picker.rows.Count > 0)
      __result = picker.rows[0].Row;
  }

  private DivineModePicker(MainMenuScreen menu)
  {
    save = Plugin.Field<SaveManager>(menu, "saveManager");
    game = Plugin.Field<GameStateManager>(menu, "gameStateManager");
    screens = Plugin.Field<ScreenManager>(menu, "screenManager");
  }

  internal static void Open(MainMenuScreen menu) => new DivineModePicker(menu).Show();

  private void Show()
  {
    var region = ReadSnapshot("save-divineWar", RunType.RunRegion);
    var classic = ReadSnapshot("save-divineWarClassic", RunType.Normal);
    screens.ShowDialog(new()
    {
      content = DivineText.Get("menu.chooseMode"),
      button1Text = DivineText.Get("common.back"),
      hideButtonHints = true,
      dialogInstantiated = instance => Populate(instance, region, classic),
      callbackClose = _ => Clear(),
      callbackBaseScreenChanged = Clear,
      applyScreenInput = HandleInput
    });
  }

  /// <summary>
  /// Returns null when the save file is missing, the run has not started, its run type differs, or
  /// reading throws; a Normal request also accepts a Tutorial run.
  /// </summary>
  private SaveData? ReadSnapshot(string file, RunType type)
  {
    if (!File.Exists(SaveManager.GetGameSavePath(file)))
      return null;
    try
    {
      var value = DivineSaveDependencies.Read(file);
      if (!DivineSaveDependencies.Started(value))
        return null;
      var actual = value!.GetRunTypeEnum();
      return actual == type || (type == RunType.Normal && actual == RunType.Tutorial)
        ? value : null;
    }
    catch (Exception e)
    {
      Plugin.Log($"Could not read Divine run summary: {e.Message}");
      return null;
    }
  }

  private void Populate(Dialog instance, SaveData? region, SaveData? classic)
  {
    Clear();
    dialog = instance;
    nativeContent = Plugin.Field<RectTransform>(instance, "contentRoot");
    var source = Plugin.Field<TMPro.TextMeshProUGUI>(instance, "contentLabel");
    layout = new(nativeContent, DivineFont.Get(source.font));
    AddMode(DivineRunMode.DivineRegion, RunType.RunRegion, region);
    AddMode(DivineRunMode.DivineClassic, RunType.Normal, classic);
    rows.Add((layout.AddBack(), null));
    // Up and down wrap around: with three rows, up from row 0 goes to (0 + 3 - 1) % 3 = 2 and down
    // from row 2 goes to (2 + 1) % 3 = 0.
    for (var i = 0; i < rows.Count; i++)
      rows[i].Row.SetNavigation(new()
      {
        mode = Navigation.Mode.Explicit,
        selectOnUp = rows[(i + rows.Count - 1) % rows.Count].Row,
        selectOnDown = rows[(i + 1) % rows.Count].Row
      });
    OpenPickers.Add(dialog, this);
    nativeContent.gameObject.SetActive(false);
  }

  private void AddMode(DivineRunMode mode, RunType type, SaveData? snapshot)
  {
    var region = type == RunType.RunRegion;
    var banner = layout!.AddBanner(region, snapshot != null);
    if (snapshot != null)
    {
      var data = save.GetAllGameData();
      var main = data.FindClassData(snapshot.GetMainClassID());
      var sub = data.FindClassData(snapshot.GetSubClassID());
      var mastery = region
        ? DivineText.Format("menu.difficulty", snapshot.RegionRunDifficultyTier)
        : DivineText.Format("menu.covenant", snapshot.GetAscensionLevel());
      var distance = snapshot.GetRunState()?.GetCurrentDistance() ?? 0;
      layout.AddRunSummary(banner, main, sub, DivineText.Format("menu.progress", mastery, distance + 1));
      // Continue reuses the snapshot's own run type, which for classic may be Tutorial; when both
      // actions exist they take offsets 24 and -24, and New Run keeps 0 only as the banner's sole
      // action.
      rows.Add((layout.AddModeAction(banner, DivineText.Get("menu.continue"), 24f, true),
        () => Enter(mode, snapshot.GetRunTypeEnum(), true)));
    }
    rows.Add((layout.AddModeAction(banner, DivineText.Get("menu.newRun"), snapshot == null ? 0f : -24f),
      () => Enter(mode, type, false)));
  }

  private bool HandleInput(
    CoreInputControlMapping mapping,
    IGameUIComponent? triggeredUI,
    InputManager.Controls control)
  {
    if (choosing || layout == null)
      return false;
    // choosing is set before anything else, so later input is ignored once a row fires; the Back
    // row has no action and only closes the dialog.
    foreach (var (row, enter) in rows)
      if (row.TryTrigger(mapping, triggeredUI, control))
      {
        choosing = true;
        dialog!.Close();
        enter?.Invoke();
        return true;
      }
    // With navigation input and nothing focused, any input other than close puts focus on the
    // first row instead of being lost.
    if (triggeredUI == null && rows.Count > 0
      && InputManager.Inst.currentInputModeUsesNavigation
      && !InputHelper.IsCloseInput(control))
    {
      InputManager.Inst.SelectGameUIComponent(rows[0].Row);
      return true;
    }
    return false;
  }

  private void Enter(DivineRunMode mode, RunType type, bool resume)
  {
    // A new run goes to DivineSeedLaunch.OpenNewGame unless loading failed. Otherwise the request
    // must be consumed first; load failures and missing dependencies show a message that returns
    // to the native slot on close, a resumed run continues only on CanContinue, and any other
    // result does nothing.
    SaveSlot.OpenMenu(save, mode, type, (request, result) =>
    {
      if (!resume && result != SaveSlot.RegionMenuResult.LoadFailed)
      {
        DivineSeedLaunch.OpenNewGame(save, screens, game, type, request);
        return;
      }
      if (!request.TryConsume())
        return;
      if (result is SaveSlot.RegionMenuResult.LoadFailed
        or SaveSlot.RegionMenuResult.DependenciesMissing)
      {
        screens.ShowDialog(new()
        {
          content = result == SaveSlot.RegionMenuResult.DependenciesMissing
            ? DivineText.Format("menu.blockedRun", SaveSlot.BlockedReason(save))
            : DivineText.Get("menu.unreadableRun"),
          button1Text = DivineText.Get("common.confirm"),
          callbackClose = _ => SaveSlot.SelectNative(save, true)
        });
        return;
      }
      if (resume && result == SaveSlot.RegionMenuResult.CanContinue)
        save.ContinueRunWithReplay(type, "", null, false);
    });
  }

  private void Clear()
  {
    // Clear runs from close, screen change and Populate, so each part is released once and nulled.
    // The layout is deactivated before Destroy because Unity destroys objects only at the end of
    // the frame.
    if (layout != null)
    {
      layout.Root.gameObject.SetActive(false);
      UnityEngine.Object.Destroy(layout.Root.gameObject);
      layout = null;
    }
    if (nativeContent != null)
    {
      nativeContent.gameObject.SetActive(true);
      nativeContent = null;
    }
    if (dialog != null)
      OpenPickers.Remove(dialog);
    rows.Clear();
  }
}
