/*
 * Shows a full-screen temple service room over the map screen during a divine run, or over the
 * item camp screen in test mode. Open picks a host screen, closes any earlier room on either host
 * unless that room is mid-service in the same run, attaches a new component and queues Initialize
 * as a loading-screen task. Initialize builds a backdrop, two upgrade-stone plaques, a central
 * service plaque, a shard counter and an exit button, then RefreshState repaints them from the
 * saved claim state. RefreshState runs again on settings changes and after each service returns.
 * Starting a service sets serviceInProgress, which disables every button and blocks Close until
 * the service's callback clears it. Update closes the room at once if divine mode ends or the run
 * id differs from the one captured at open, and the completion callback fires only while that same
 * run is still active.
 */
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using ShinyShoe;
using ShinyShoe.Loading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DivineWar;

/// <summary>
/// Added as a component to the host screen's GameObject by Open, one instance per host. It destroys
/// itself in CloseImmediate.
/// </summary>
internal sealed class DivineTempleServiceUI : MonoBehaviour
{
  /// <summary>
  /// Static cache shared by every instance, keyed by file name. A failed load is not stored, so a
  /// missing or undecodable file is checked again on each request.
  /// </summary>
  private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
  /// <summary>
  /// Built lazily on first use and then reused for the rest of the process.
  /// </summary>
  private static Sprite fallbackButtonFrame;
  private SaveManager save;
  private ScreenManager screens;
  private RewardState.Location location;
  private TempleKind kind;
  private Action completed;
  private GameObject panel;
  /// <summary>
  /// Slot-indexed arrays: index 0 is the left (small or tier-one) stone and index 1 is the right
  /// one. UpgradeStoneService receives the slot as index + 1. A null entry means that slot has no
  /// offer.
  /// </summary>
  private readonly UpgradeStoneSpec[] stones = new UpgradeStoneSpec[2];
  private readonly GameUISelectableButton[] stoneButtons = new GameUISelectableButton[2];
  private readonly TextMeshProUGUI[] stoneTitles = new TextMeshProUGUI[2];
  private readonly TextMeshProUGUI[] stoneBodies = new TextMeshProUGUI[2];
  private readonly Image[] stoneIcons = new Image[2];
  private readonly GameObject[] stoneShardButtons = new GameObject[2];
  private GameUISelectableButton mainButton;
  private TextMeshProUGUI mainTitle;
  private TextMeshProUGUI mainBody;
  private GameObject mainShardButton;
  private TextMeshProUGUI shardLabel;
  private TMP_FontAsset font;
  /// <summary>
  /// Set once by CloseImmediate and never cleared. Every entry point checks it, so a closing or
  /// destroyed room ignores late callbacks.
  /// </summary>
  private bool closed;
  /// <summary>
  /// Keeps repeated Close requests from queuing more than one CloseImmediate task.
  /// </summary>
  private bool closing;
  /// <summary>
  /// Stays false until Initialize has finished, so Update and SettingsChanged do nothing while the
  /// build is still queued.
  /// </summary>
  private bool initialized;
  private bool serviceInProgress;
  private bool forTesting;
  /// <summary>
  /// Run id captured in Initialize. Update and CloseImmediate compare the live run id with it to
  /// detect that the run ended or changed.
  /// </summary>
  private string openedRunId;

  private void OnEnable()
  {
    // Subscribed only while enabled and removed in OnDisable, so a disabled or destroyed view
    // never receives settings events.
    ModeSettingsRuntime.Changed += SettingsChanged;
  }

  private void OnDisable()
  {
    ModeSettingsRuntime.Changed -= SettingsChanged;
  }

  private void SettingsChanged()
  {
    if (initialized && !closed) RefreshState();
  }

  private void Update()
  {
    // Any of these conditions closes the room without the loading-screen delay that Close uses.
    if (initialized && !closed && (!Plugin.IsDivine || save == null || Plugin.RunId(save) != openedRunId)) CloseImmediate();
  }

  /// <summary>
  /// Reads a PNG or other image file from an "assets" folder beside the plugin assembly. Returns
  /// null if the file is absent or LoadImage fails. The 2x2 texture is only a placeholder, because
  /// LoadImage resizes it to the image's real size. The sprite uses a centre pivot at 100 pixels
  /// per unit.
  /// </summary>
  internal static Sprite LoadSprite(string name)
  {
    if (Sprites.TryGetValue(name, out Sprite cached)) return cached;
    string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    string path = Path.Combine(directory, "assets", name);
    if (!File.Exists(path)) return null;
    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
    if (!texture.LoadImage(File.ReadAllBytes(path))) return null;
    texture.name = name;
    Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
    Sprites[name] = sprite;
    return sprite;
  }

  /// <summary>
  /// Draws a 256x64 slanted button frame in code. Used when the merchant screen's back-button
  /// sprite cannot be borrowed.
  /// </summary>
  private static Sprite FallbackButtonFrame()
  {
    if (fallbackButtonFrame != null) return fallbackButtonFrame;
    Texture2D texture = new Texture2D(256, 64, TextureFormat.RGBA32, false);
    Color32[] pixels = new Color32[256 * 64];
    for (int y = 0; y < 64; y++)
      for (int x = 0; x < 256; x++)
      {
        // Skew grows with distance from the vertical centre (31.5), so the side edges slant
        // inward. On row 0 the skew is 31.5 * 1.4 = 44.1, so only x from about 45 to 210 is
        // opaque. On rows 31 and 32 the skew is 0.7, so nearly the full width is opaque.
        float skew = Mathf.Abs(y - 31.5f) * 1.4f;
        float distance = Mathf.Min(x - skew, 255 - skew - x);
        // Outside the slanted edges the pixel is transparent. Otherwise it gets a light 4-pixel
        // outer rim, then a 3-pixel dark band, then the dark fill; the top and bottom rows follow
        // the same bands.
        pixels[y * 256 + x] = distance < 0f ? new Color32(0, 0, 0, 0) : distance < 4f || y < 4 || y >= 60 ? new Color32(176, 188, 193, 255) : distance < 7f || y < 7 || y >= 57 ? new Color32(51, 58, 60, 255) : new Color32(37, 34, 34, 255);
      }
    texture.SetPixels32(pixels);
    // No mipmaps are generated, and the CPU-side pixel copy is released after upload.
    texture.Apply(false, true);
    fallbackButtonFrame = Sprite.Create(texture, new Rect(0f, 0f, 256f, 64f), new Vector2(0.5f, 0.5f), 100f);
    return fallbackButtonFrame;
  }

  /// <summary>
  /// Region runs use the DivineMap screen and other runs use Map. Returns null when either argument
  /// is null or the screen is not a MapScreen.
  /// </summary>
  internal static MapScreen MapFor(SaveManager save, ScreenManager screens)
  {
    return save == null || screens == null ? null : screens.GetScreen(save.IsRegionRun ? ScreenName.DivineMap : ScreenName.Map) as MapScreen;
  }

  /// <summary>
  /// Returns true only when a new view was attached and its Initialize was queued. A refusal or any
  /// exception, which is logged, returns false.
  /// </summary>
  internal static bool Open(TempleKind kind, RewardState.Location location, SaveManager save, ScreenManager screens, Action callback, bool forTesting = false)
  {
    try
    {
      MapScreen map = MapFor(save, screens);
      Component fallback = screens.GetScreen(ScreenName.ItemCamp) as Component;
      // In test mode the item camp screen hosts the room whenever the map is missing or inactive.
      // Otherwise the map is the host, and a null map ends the call with false.
      Component host = forTesting && (map == null || !map.gameObject.activeInHierarchy) ? fallback : map;
      if (host == null) return false;
      // A room on the other host is refused or replaced in the same way as one on this host.
      // Replacing it runs CloseImmediate, which can fire that room's completion callback.
      Component other = host == map ? fallback : map;
      DivineTempleServiceUI existing = other?.GetComponent<DivineTempleServiceUI>();
      if (existing != null && existing.serviceInProgress && existing.openedRunId == Plugin.RunId(save)) return false;
      existing?.CloseImmediate();
      DivineTempleServiceUI current = host.GetComponent<DivineTempleServiceUI>();
      if (current != null && current.serviceInProgress && current.openedRunId == Plugin.RunId(save)) return false;
      current?.CloseImmediate();
      // Initialize is deferred to a loading-screen task. If it throws, the half-built view closes
      // itself instead of staying attached.
      DivineTempleServiceUI view = host.gameObject.AddComponent<DivineTempleServiceUI>();
      LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.SpinnerOnly, () =>
      {
        try
        {
          view.Initialize(kind, location, save, screens, callback, forTesting);
        }
        catch (Exception exception)
        {
          Plugin.Error(exception);
          view.CloseImmediate();
        }
      }));
      return true;
    }
    catch (Exception exception)
    {
      Plugin.Error(exception);
      return false;
    }
  }

  /// <summary>
  /// Sets both anchors to the same point, so sizeDelta is the fixed size and offset is measured
  /// from that anchor, with a centred pivot.
  /// </summary>
  private static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 anchor, Vector2 offset)
  {
    GameObject gameObject = new GameObject(name, typeof(RectTransform));
    RectTransform rect = gameObject.GetComponent<RectTransform>();
    rect.SetParent(parent, false);
    rect.anchorMin = rect.anchorMax = anchor;
    rect.pivot = new Vector2(0.5f, 0.5f);
    rect.sizeDelta = size;
    rect.anchoredPosition = offset;
    return rect;
  }

  /// <summary>
  /// Raycasting is off by default, so decorative images do not catch clicks meant for the buttons
  /// beneath them.
  /// </summary>
  private static Image Fill(RectTransform rect, Color color, bool raycast = false)
  {
    Image image = rect.gameObject.AddComponent<Image>();
    image.color = color;
    image.raycastTarget = raycast;
    return image;
  }

  private TextMeshProUGUI Text(string name, Transform parent, string content, Vector2 size, Vector2 anchor, Vector2 offset, float sizePt, Color color)
  {
    TextMeshProUGUI label = Rect(name, parent, size, anchor, offset).gameObject.AddComponent<TextMeshProUGUI>();
    // Before Initialize captures a font, DivineFont.Get(null) supplies one.
    label.font = font ?? DivineFont.Get(null);
    label.spriteAsset = DivineTextIcons.For(TMP_Settings.defaultSpriteAsset);
    label.richText = true;
    label.fontSize = sizePt;
    label.color = color;
    label.alignment = TextAlignmentOptions.Center;
    label.enableWordWrapping = true;
    label.raycastTarget = false;
    label.text = content;
    return label;
  }

  private GameUISelectableButton NativeMerchantBackButton()
  {
    MerchantScreen merchant = screens?.GetScreen(ScreenName.Merchant) as MerchantScreen;
    // Reads the merchant screen's private "content" field through Plugin.Field. Every step can
    // yield null, and then callers fall back to generated art.
    MerchantScreenContent content = merchant == null ? null : Plugin.Field<MerchantScreenContent>(merchant, "content");
    return content?.BackButton;
  }

  /// <summary>
  /// Builds one clickable plaque: a tinted frame, an inner face, a nameplate sprite, a title, a
  /// body and a shard badge at the bottom. It hands back the title, the body and the badge root so
  /// RefreshState can rewrite them later. An unavailable plaque gets dimmer colours and starts
  /// non-interactable.
  /// </summary>
  private GameUISelectableButton CreatePlaque(Transform parent, string name, Vector2 anchor, Vector2 size, bool available, string heading, string description, string shardText, Action action, out TextMeshProUGUI title, out TextMeshProUGUI body, out GameObject shardRoot)
  {
    RectTransform doorway = Rect(name, parent, size, anchor, Vector2.zero);
    Image plaque = Fill(doorway, available ? new Color(0.64f, 0.32f, 0.76f, 0.96f) : new Color(0.40f, 0.31f, 0.44f, 0.91f), true);
    GameUISelectableButton button = doorway.gameObject.AddComponent<GameUISelectableButton>();
    button.targetGraphic = plaque;
    button.transition = Selectable.Transition.ColorTint;
    // Navigation mode None stops keyboard and controller navigation from moving focus between
    // plaques.
    button.navigation = new Navigation { mode = Navigation.Mode.None };
    // A null action leaves the button without a listener.
    if (action != null) button.onClick.AddListener(() => action());
    button.interactable = available;
    Image face = Fill(Rect("Stone face", doorway, size - new Vector2(18, 16), new Vector2(.5f, .5f), Vector2.zero), available ? new Color(0.28f, 0.13f, 0.40f, 0.96f) : new Color(0.22f, 0.17f, 0.29f, 0.96f));
    Image nameplate = Fill(Rect("MT1 crystal nameplate", doorway, new Vector2(size.x * 0.91f, 55), new Vector2(.5f, 1), new Vector2(0, 1)), Color.white);
    nameplate.sprite = LoadSprite("nameplate_synthesis.png");
    nameplate.preserveAspect = true;
    title = Text("Service name", doorway, heading, new Vector2(size.x - 25, 43), new Vector2(.5f, 1), new Vector2(0, 0), 29, Color.white);
    body = Text("Service description", doorway, description, new Vector2(size.x - 38, size.y - 108), new Vector2(.5f, .53f), Vector2.zero, 22, new Color(.98f, .94f, 1));
    RectTransform shard = Rect("Shard gain", doorway, new Vector2(125, 44), new Vector2(.5f, 0), new Vector2(0, -4));
    shardRoot = shard.gameObject;
    Image shardFrame = Fill(shard, available ? new Color(.67f, .45f, .16f, 1f) : new Color(.39f, .32f, .28f, 1f));
    // Borrows the merchant back button's sprite and image type, such as sliced, so the badge
    // matches the game's own buttons. Otherwise it uses the generated frame. Either way an
    // unavailable plaque tints the badge grey.
    Image buttonFrame = NativeMerchantBackButton()?.targetGraphic as Image;
    if (buttonFrame?.sprite != null)
    {
      shardFrame.sprite = buttonFrame.sprite;
      shardFrame.type = buttonFrame.type;
      shardFrame.color = available ? Color.white : new Color(0.62f, 0.62f, 0.62f);
    }
    else
    {
      shardFrame.sprite = FallbackButtonFrame();
      shardFrame.color = available ? Color.white : new Color(0.62f, 0.62f, 0.62f);
    }
    Text("Shard amount", shard, shardText, new Vector2(94, 42), new Vector2(.5f, .5f), new Vector2(-8, 0), 25, Color.white);
    // The shard icon is added only to available plaques.
    if (available)
    {
      Image shardIcon = Fill(Rect("Pact shard icon", shard, new Vector2(25, 25), new Vector2(1f, .5f), new Vector2(-17, 0)), Color.white);
      shardIcon.sprite = LoadSprite("PactShards.png");
      shardIcon.preserveAspect = true;
    }
    return button;
  }

  /// <summary>
  /// Returns at once if the view was closed while this task waited in the loading queue. The font
  /// comes from the first child text on the host that has a font set, passed through
  /// DivineFont.Get.
  /// </summary>
  private void Initialize(TempleKind nodeKind, RewardState.Location nodeLocation, SaveManager manager, ScreenManager screenManager, Action callback, bool testView)
  {
    if (closed) return;
    kind = nodeKind;
    forTesting = testView;
    location = nodeLocation;
    save = manager;
    screens = screenManager;
    completed = callback;
    openedRunId = Plugin.RunId(save);
    foreach (TextMeshProUGUI text in GetComponentsInChildren<TextMeshProUGUI>(true))
      if (text.font != null)
      {
        font = text.font;
        break;
      }
    font = DivineFont.Get(font);
    // The backdrop stretches over the whole host, is opaque black and is a raycast target, so it
    // blocks clicks on the host screen. SetAsLastSibling draws it above the host's other children.
    GameObject backdrop = new GameObject("Divine service room", typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
    panel = backdrop;
    RectTransform panelRect = backdrop.GetComponent<RectTransform>();
    panelRect.SetParent(transform, false);
    panelRect.anchorMin = Vector2.zero;
    panelRect.anchorMax = Vector2.one;
    panelRect.offsetMin = Vector2.zero;
    panelRect.offsetMax = Vector2.zero;
    backdrop.GetComponent<Image>().color = Color.black;
    backdrop.GetComponent<Image>().raycastTarget = true;
    panelRect.SetAsLastSibling();
    bool spellRoom = kind == TempleKind.Spell;
    // A 1920x1080 room scaled to fit inside the panel at 16:9. Positions given as anchors inside
    // it keep their layout on any screen shape.
    RectTransform room = Rect("Three altar room", panelRect, new Vector2(1920, 1080), new Vector2(.5f, .5f), Vector2.zero);
    AspectRatioFitter roomFit = room.gameObject.AddComponent<AspectRatioFitter>();
    roomFit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
    roomFit.aspectRatio = 1920f / 1080f;
    Fill(room, Color.white).sprite = LoadSprite(spellRoom ? "SanctuaryRoom.png" : "TempleRoom.png");
    Color roomText = spellRoom ? new Color(0.73f, 0.94f, 0.96f) : new Color(0.94f, 0.78f, 1f);
    // A failed offer lookup is logged and leaves that slot null, so the slot becomes an
    // unavailable plaque instead of stopping the build.
    for (int slot = 0; slot < 2; slot++)
      try
      {
        stones[slot] = UpgradeStoneService.GetOffer(save, location, kind, slot + 1);
      }
      catch (Exception exception)
      {
        Plugin.Error(exception);
      }

    for (int side = 0; side < 2; side++)
    {
      float x = side == 0 ? .235f : .765f;
      RectTransform fan = Rect("MT1 upgrade stone crystal fan", room, new Vector2(242, 188), new Vector2(x, .51f), Vector2.zero);
      Image badge = Fill(fan, Color.white);
      badge.sprite = LoadSprite("TempleCrystalFan.png");
      badge.preserveAspect = true;
      badge.raycastTarget = false;
      RectTransform iconRect = Rect("Offered upgrade stone icon", fan, new Vector2(118, 118), new Vector2(.5f, .5f), Vector2.zero);
      stoneIcons[side] = Fill(iconRect, Color.white);
      stoneIcons[side].preserveAspect = true;
      stoneIcons[side].raycastTarget = false;
    }
    // The titles and empty bodies here are placeholders, because RefreshState overwrites them
    // straight after the build.
    stoneButtons[0] = CreatePlaque(room, "Left stone service", new Vector2(.235f, .25f), new Vector2(268, 234), stones[0] != null, DivineText.Get("service.smallStone"), "", "+" + (stones[0]?.shards ?? 0), () => StartStoneService(0), out stoneTitles[0], out stoneBodies[0], out stoneShardButtons[0]);
    stoneButtons[1] = CreatePlaque(room, "Right stone service", new Vector2(.765f, .25f), new Vector2(268, 234), stones[1] != null, DivineText.Get("service.largeStone"), "", "+" + (stones[1]?.shards ?? 0), () => StartStoneService(1), out stoneTitles[1], out stoneBodies[1], out stoneShardButtons[1]);
    // Auto-sizing shrinks long stone titles down to 18pt and long descriptions down to 16pt so
    // they fit inside the plaque.
    for (int slot = 0; slot < 2; slot++)
    {
      stoneTitles[slot].enableAutoSizing = true;
      stoneTitles[slot].fontSizeMin = 18f;
      stoneTitles[slot].fontSizeMax = 29f;
      stoneBodies[slot].enableAutoSizing = true;
      stoneBodies[slot].fontSizeMin = 16f;
      stoneBodies[slot].fontSizeMax = 22f;
    }
    // The central plaque is always built as available. RefreshState then decides whether it can be
    // clicked from the claim state.
    mainButton = CreatePlaque(room, "Central synthesis service", new Vector2(.5f, .17f), new Vector2(356, 258), true, string.Empty, string.Empty, kind == TempleKind.Spell ? "+" + Plugin.Settings.shardsPerSpellStitch : "+" + Plugin.Settings.shardsPerFusion, StartMainService, out mainTitle, out mainBody, out mainShardButton);
    if (spellRoom)
    {
      stoneTitles[0].color = roomText;
      stoneTitles[1].color = roomText;
      mainTitle.color = roomText;
    }
    RectTransform counter = Rect("Shard counter backing", room, new Vector2(280, 55), new Vector2(.16f, .92f), Vector2.zero);
    Fill(counter, new Color(.09f, .07f, .13f, .85f));
    shardLabel = Text("Shard total", counter, string.Empty, new Vector2(244, 50), new Vector2(.5f, .5f), new Vector2(14, 0), 26, Color.white);
    Fill(Rect("Shard icon", counter, new Vector2(32, 32), new Vector2(0, .5f), new Vector2(22, 0)), Color.white).sprite = LoadSprite("PactShards.png");
    // The exit button sits under the full-screen panel rather than the fitted room, so it is
    // placed relative to the screen edges.
    RectTransform exit = Rect("Leave service room", panelRect, new Vector2(238, 60), new Vector2(.16f, .065f), Vector2.zero);
    Image exitImage = Fill(exit, Color.white, true);
    GameUISelectableButton nativeBack = NativeMerchantBackButton();
    Image nativeBackImage = nativeBack?.targetGraphic as Image;
    if (nativeBackImage?.sprite != null)
    {
      exitImage.sprite = nativeBackImage.sprite;
      exitImage.type = nativeBackImage.type;
      exitImage.color = nativeBackImage.color;
    }
    else
    {
      exitImage.sprite = FallbackButtonFrame();
    }
    GameUISelectableButton exitButton = exit.gameObject.AddComponent<GameUISelectableButton>();
    exitButton.targetGraphic = exitImage;
    exitButton.onClick.AddListener(Close);
    TextMeshProUGUI exitText = Text("Exit label", exit, DivineText.Get("common.leave"), new Vector2(210, 52), new Vector2(.5f, .5f), Vector2.zero, 25, Color.white);
    TextMeshProUGUI nativeBackText = nativeBack?.GetComponentInChildren<TextMeshProUGUI>(true);
    // When the merchant back button exists, the exit label copies its font, size and colour.
    if (nativeBackText != null)
    {
      exitText.font = DivineFont.Get(nativeBackText.font);
      exitText.fontSize = nativeBackText.fontSize;
      exitText.color = nativeBackText.color;
    }
    // The order matters: the room is painted and the node is marked viewed and saved before
    // initialized is set. Only then can Update or SettingsChanged act on this view.
    RefreshState();
    DivineRunState.MarkNodeViewed(save, location);
    save.Save(true, false);
    initialized = true;
    Plugin.Log("Divine service room opened: " + kind + " at " + location + (forTesting ? " (test)" : ""));
    // In test mode the test panel is raised above the newly added backdrop.
    if (forTesting) GetComponent<DivineServiceTestPanel>()?.BringToFront();
  }

  /// <summary>
  /// Rebuilds every label, icon and interactable state from the save and the cached offers. Main
  /// claims use the keys "spell-main" and "unit-main"; stone claims use
  /// UpgradeStoneService.Service(kind, slot + 1). Does nothing before the panel exists.
  /// </summary>
  private void RefreshState()
  {
    if (panel == null) return;
    bool mainComplete = DivineRunState.ServiceClaimed(save, location, kind == TempleKind.Spell ? "spell-main" : "unit-main");
    mainTitle.text = mainComplete ? DivineText.Get("common.used") : kind == TempleKind.Spell ? DivineText.Get("service.fusedSpell") : DivineText.Get("service.unitEssenceFusion");
    mainBody.text = mainComplete ? DivineText.Get("service.complete") : kind == TempleKind.Spell ? GameDescriptionText.Format(DivineText.Get("service.spellSummary")) : DivineText.Get("service.essenceSummary");
    mainShardButton.SetActive(!mainComplete);
    TextMeshProUGUI mainGain = mainShardButton.GetComponentInChildren<TextMeshProUGUI>(true);
    if (mainGain != null) mainGain.text = "+" + (kind == TempleKind.Spell ? Plugin.Settings.shardsPerSpellStitch : Plugin.Settings.shardsPerFusion);
    for (int slot = 0; slot < 2; slot++)
    {
      bool claimed = DivineRunState.ServiceClaimed(save, location, UpgradeStoneService.Service(kind, slot + 1));
      // A stone can be clicked only when no service is running, it is unclaimed and it has an
      // offer. For example, an offered, unclaimed slot during a running service stays disabled
      // until the service returns.
      stoneButtons[slot].interactable = !serviceInProgress && !claimed && stones[slot] != null;
      stoneTitles[slot].text = stones[slot] == null ? DivineText.Get("service.stoneUnavailable") : DivineText.Format(kind == TempleKind.Spell ? slot == 0 ? "service.smallStoneTitle" : "service.largeStoneTitle" : slot == 0 ? "service.tierOneTitle" : "service.tierTwoTitle", stones[slot].DisplayTitle);
      stoneIcons[slot].sprite = UpgradeStoneService.GetOfferIcon(stones[slot], save.GetAllGameData());
      // The icon is hidden when there is no sprite, so an empty white square never shows.
      stoneIcons[slot].enabled = stoneIcons[slot].sprite != null;
      stoneIcons[slot].color = claimed ? new Color(0.65f, 0.65f, 0.65f, 0.8f) : Color.white;
      stoneBodies[slot].text = stones[slot] == null ? DivineText.Get("service.stoneUnavailableHelp") : claimed ? DivineText.Format("service.usedStoneDescription", stones[slot].Description) : stones[slot].Description;
      // The shard badge is hidden once its reward is claimed or when there is no offer.
      stoneShardButtons[slot].SetActive(!claimed && stones[slot] != null);
      if (stones[slot] != null)
      {
        TextMeshProUGUI stoneGain = stoneShardButtons[slot].GetComponentInChildren<TextMeshProUGUI>(true);
        if (stoneGain != null) stoneGain.text = "+" + stones[slot].shards;
      }
    }
    mainButton.interactable = !serviceInProgress && !mainComplete;
    // Shows the current shards over the final-boss threshold; for example, 7 shards with a
    // threshold of 20 reads "7/20".
    shardLabel.text = DivineRunState.GetShards(save) + "/" + Plugin.Settings.finalBossShardThreshold;
  }

  /// <summary>
  /// Sets serviceInProgress and repaints before launching, so every button is disabled while the
  /// service screen is open. The returned callback clears the flag and queues a repaint. If the
  /// room closed meanwhile, it only clears the flag.
  /// </summary>
  private void StartMainService()
  {
    if (closed || panel == null || serviceInProgress || !mainButton.interactable) return;
    serviceInProgress = true;
    RefreshState();
    Action returned = () =>
    {
      serviceInProgress = false;
      if (closed || panel == null) return;
      LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.SpinnerOnly, RefreshState));
    };
    Action begin = () =>
    {
      // If starting the service throws, returned runs immediately so the room does not stay locked
      // with serviceInProgress set.
      try { if (kind == TempleKind.Spell) SpellStitch.Start(location, save, screens, returned); else TempleSelection.Start(location, save, screens, returned); }
      catch (Exception exception) { Plugin.Error(exception); returned(); }
    };
    LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.SpinnerOnly, begin));
  }

  /// <summary>
  /// Follows the same lock, launch and return pattern as StartMainService. It passes the 1-based
  /// slot and the offer cached when the room opened or was last reset.
  /// </summary>
  private void StartStoneService(int index)
  {
    if (closed || panel == null || serviceInProgress || !stoneButtons[index].interactable) return;
    serviceInProgress = true;
    RefreshState();
    Action returned = () =>
    {
      serviceInProgress = false;
      if (closed || panel == null) return;
      LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.SpinnerOnly, RefreshState));
    };
    LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.SpinnerOnly, () =>
    {
      try { UpgradeStoneService.Start(kind, index + 1, stones[index], location, save, screens, returned); }
      catch (Exception exception) { Plugin.Error(exception); returned(); }
    }));
  }

  internal bool IsVisible => !closed && panel != null && panel.activeSelf;

  internal void RequestClose() => Close();

  /// <summary>
  /// Works only for a test view with service testing enabled and no service running. It clears all
  /// three claims, requests fresh offers and saves. A slot whose offer lookup fails becomes null.
  /// </summary>
  internal void RefreshForTesting()
  {
    if (!Plugin.Settings.enableServiceTesting || !forTesting || closed || serviceInProgress) return;
    DivineRunState.ResetServiceForTesting(save, location, kind == TempleKind.Spell ? "spell-main" : "unit-main");
    for (int slot = 1; slot <= 2; slot++)
    {
      DivineRunState.ResetServiceForTesting(save, location, UpgradeStoneService.Service(kind, slot));
      try { stones[slot - 1] = UpgradeStoneService.GetOffer(save, location, kind, slot); }
      catch (Exception exception) { stones[slot - 1] = null; Plugin.Error(exception); }
    }
    RefreshState();
    save.Save(true, false);
  }

  /// <summary>
  /// Idempotent through closed. The completion callback fires only if divine mode is still on and
  /// the same run is loaded, so a room dropped by a run change never reports completion.
  /// </summary>
  private void CloseImmediate()
  {
    if (closed) return;
    closed = true;
    if (panel != null) Destroy(panel);
    if (Plugin.IsDivine && save != null && Plugin.RunId(save) == openedRunId) completed?.Invoke();
    Destroy(this);
  }

  private void Close()
  {
    // Ignored while a service is running or a close is already pending. The actual teardown runs
    // as a loading-screen task.
    if (closed || closing || serviceInProgress) return;
    closing = true;
    LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.SpinnerOnly, CloseImmediate));
  }
}
