/*
 * Adds a badge under the HUD's deck count button that shows the run's divine shards against the
 * final-boss threshold. A Harmony postfix on Hud.Initialize attaches the component once.
 * Initialize then builds a purple frame with a dark inset, an icon loaded from a PNG beside the
 * plugin assembly, and an auto-sized label that borrows the gold counter's font. Each frame,
 * Update shows or hides the badge to follow Plugin.IsDivine and rewrites the label and tooltip
 * only when the shard value, threshold or titan-cycle state changes. LateUpdate pins the badge to
 * the deck rect.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using ShinyShoe;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DivineWar;

internal sealed class DivineShardHud : MonoBehaviour
{
    GameObject root;
    TextMeshProUGUI label;
    TooltipProviderComponent tooltip;
    /// <summary>
    /// A value of -1 means the badge has not been drawn yet. Shard counts are compared against it,
    /// so the first Update always redraws.
    /// </summary>
    int displayed = -1;
    int threshold = -1;
    RectTransform deckRect;
    RectTransform badgeRect;
    Vector2 badgeOffset;
    bool wasVisible;
    bool showingTitan;

    void OnEnable() => ModeSettingsRuntime.Changed += Invalidate;
    void OnDisable() => ModeSettingsRuntime.Changed -= Invalidate;
    /// <summary>
    /// Resetting the cached value makes the next Update rebuild the label and tooltip even when the
    /// shard count is unchanged, so settings that only alter the hint text still show.
    /// </summary>
    void Invalidate() => displayed = -1;

    /// <summary>
    /// The anchor is the parent's bottom centre and the pivot is the child's top centre, so the
    /// rect hangs below its anchor point.
    /// </summary>
    static void Place(RectTransform rect, Transform parent, Vector2 position, Vector2 size)
    {
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = new(.5f, 0);
        rect.pivot = new(.5f, 1);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }

    static void PlaceInside(RectTransform rect, Transform parent, Vector2 position, Vector2 size)
    {
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = new(.5f, .5f);
        rect.pivot = new(.5f, .5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }

    internal void Initialize(DeckCountUI deck, GoldUI gold)
    {
        var layout = Plugin.UiLayout;
        var badge = layout.Get("shardBadge", false);
        badgeOffset = new(badge.X, badge.Y);
        // Each layout value is capped by the badge size. For example, with a 120×40 badge, border
        // 4, iconSize 24 and padding 6, the caps are 10, 24 and 14.67, so leftEdge is 10 and
        // iconEnd is 40.
        var outerBorder = Mathf.Min(layout.Value("shardBadge", "border", 0f, 8f), badge.Height / 4f);
        var iconSize = Mathf.Min(layout.Value("shardBadge", "iconSize", 8f, 48f),
            Mathf.Min(badge.Height - 2 * outerBorder, badge.Width / 3f));
        var sidePadding = Mathf.Min(layout.Value("shardBadge", "padding", 0f, 30f),
            (badge.Width - iconSize - 2 * outerBorder) / 6f);
        var leftEdge = outerBorder + sidePadding;
        var iconEnd = leftEdge + iconSize + sidePadding;
        root = new("Divine shards badge", typeof(RectTransform), typeof(Image),
            typeof(GameUISelectableButton), typeof(TooltipProviderComponent));
        deckRect = deck.GetComponent<RectTransform>();
        badgeRect = root.GetComponent<RectTransform>();
        // The zero position is temporary; PositionBadge sets the real placement from the deck
        // rect.
        Place(badgeRect, deck.transform.parent, Vector2.zero, new(badge.Width, badge.Height));
        // ignoreLayout keeps any layout group on the deck's parent from moving or resizing the
        // badge. Making it the last sibling draws it over the other children.
        root.AddComponent<LayoutElement>().ignoreLayout = true;
        root.transform.SetAsLastSibling();
        PositionBadge();
        var image = root.GetComponent<Image>();
        image.color = new(.56f, .40f, .67f, .98f);
        image.raycastTarget = true;
        var button = root.GetComponent<GameUISelectableButton>();
        button.targetGraphic = image;
        button.transition = Selectable.Transition.None;
        button.navigation = new() { mode = Navigation.Mode.None };
        tooltip = root.GetComponent<TooltipProviderComponent>();
        tooltip.SetTooltipSide(TooltipSide.Bottom);
        var border = new GameObject("Dark inset", typeof(RectTransform), typeof(Image));
        PlaceInside(border.GetComponent<RectTransform>(), root.transform, Vector2.zero,
            new(badge.Width - 2 * outerBorder, badge.Height - 2 * outerBorder));
        border.GetComponent<Image>().color = new(.12f, .10f, .17f, 1);
        border.GetComponent<Image>().raycastTarget = false;
        var shard = new GameObject("Pact shard icon", typeof(RectTransform), typeof(Image));
        // The x offset is measured from the badge centre. With the numbers above it is 10 + 12 −
        // 60 = −38.
        PlaceInside(shard.GetComponent<RectTransform>(), root.transform,
            new(leftEdge + iconSize / 2 - badge.Width / 2, 0), new(iconSize, iconSize));
        var icon = shard.GetComponent<Image>();
        icon.raycastTarget = false;
        // If the file is missing or fails to decode, the icon keeps its default sprite-less Image.
        var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "assets", "PactShards.png");

        if (File.Exists(path))
        {
            // The 2×2 size is a placeholder; LoadImage resizes the texture to the PNG's
            // dimensions.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);

            if (ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
            {
                icon.sprite = Sprite.Create(texture, new(0, 0, texture.width, texture.height), new(.5f, .5f), 100);
            }
        }

        var text = new GameObject("Shard value", typeof(RectTransform), typeof(TextMeshProUGUI));
        // With the example numbers, the text is centred at x = 15 and is 70 wide. It spans −20 to
        // 50, which starts at iconEnd and leaves leftEdge of space on the right.
        PlaceInside(text.GetComponent<RectTransform>(), root.transform,
            new((iconEnd - leftEdge) / 2, 0), new(badge.Width - iconEnd - leftEdge, badge.Height - 2 * outerBorder));
        label = text.GetComponent<TextMeshProUGUI>();
        // The private countLabel field is read by reflection. If it is absent, a null font is
        // passed on.
        var source = AccessTools.Field(typeof(HudCountUI), "countLabel")?.GetValue(gold) as TextMeshProUGUI;
        label.font = DivineFont.Get(source?.font);
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.enableAutoSizing = true;
        label.fontSize = badge.FontSize;
        label.fontSizeMin = badge.MinFontSize;
        label.fontSizeMax = badge.FontSize;
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.color = Color.white;
        label.raycastTarget = false;
        label.text = "0/100";
        root.SetActive(Plugin.IsDivine);
        wasVisible = Plugin.IsDivine;
    }

    void Update()
    {
        if (root == null || label == null)
        {
            return;
        }

        var visible = Plugin.IsDivine;

        if (visible != wasVisible)
        {
            root.SetActive(visible);
            wasVisible = visible;
        }

        if (!visible)
        {
            return;
        }

        var manager = AllGameManagers.Instance?.GetSaveManager();
        // During battle the current titan cycle's shard count is shown; otherwise the count stored
        // in the run state is used.
        var cycle = manager?.IsInBattle() == true ? ClassicTitanCycles.Current(manager) : null;
        int value = cycle?.Shards ?? DivineRunState.GetShards(manager);
        var threshold = Plugin.Settings.finalBossShardThreshold;

        // Stopping here when nothing changed avoids rebuilding localized text every frame.
        if (value == displayed && threshold == this.threshold && (cycle != null) == showingTitan)
        {
            return;
        }

        displayed = value;
        this.threshold = threshold;
        showingTitan = cycle != null;
        label.text = value + "/" + threshold;
        // The gain hint depends on whether pact shards are enabled in enemy balance; otherwise it
        // cites the regional shard step.
        var gain = Plugin.Settings.EnemyBalance.PactShards.Enabled
            ? DivineText.Get("shards.classicHint")
            : DivineText.Format("shards.regionHint", Plugin.Settings.shardStep);
        var progress = cycle == null
            ? DivineText.Format("shards.progress", gain, threshold, value)
            : DivineText.Format("shards.titanLoopHint", value);
        tooltip.SetTooltipLocalized(DivineText.Get("shards.title"),
            GameDescriptionText.Format(progress), TooltipDesigner.TooltipDesignType.TextOnly, false);
    }

    /// <summary>
    /// LateUpdate runs after every Update, so the badge follows any movement of the deck button in
    /// the same frame.
    /// </summary>
    void LateUpdate() => PositionBadge();

    void PositionBadge()
    {
        if (badgeRect == null || deckRect == null)
        {
            return;
        }

        // The position is the deck's horizontal centre and bottom edge, plus the configured
        // offset. Because the pivot is at the top, a zero offset puts the badge's top edge on the
        // deck's bottom edge.
        badgeRect.position = deckRect.TransformPoint(new(
            deckRect.rect.center.x + badgeOffset.x,
            deckRect.rect.yMin + badgeOffset.y,
            0));
    }
}

[HarmonyPatch(typeof(Hud), "Initialize")]
internal static class InstallDivineShardHud
{
    /// <summary>
    /// Initialize may run again on the same Hud, so an existing badge is kept rather than
    /// duplicated. If either private field is missing, no badge is added.
    /// </summary>
    static void Postfix(Hud __instance)
    {
        if (__instance.GetComponent<DivineShardHud>() != null)
        {
            return;
        }

        var deck = Plugin.Field<DeckCountUI>(__instance, "deckButton");
        var gold = Plugin.Field<GoldUI>(__instance, "goldUI");

        if (deck == null || gold == null)
        {
            return;
        }

        var hud = __instance.gameObject.AddComponent<DivineShardHud>();
        hud.Initialize(deck, gold);
    }
}
