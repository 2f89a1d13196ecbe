/*
 * Builds the mode picker panel at runtime out of RectTransforms, sliced Images, RawImages and
 * TextMeshPro labels, placed beside a native content transform. The constructor creates the framed
 * root and its header. Callers then add one banner per mode with AddBanner, may put a run summary
 * and action buttons on each returned banner, and add a back button at the bottom. Every frame
 * shape goes through Fill, which uses one chamfered sprite built lazily and kept in a static
 * field. Every banner's artwork is darkened by one gradient texture, also built lazily and kept in
 * a static field.
 */
using ShinyShoe;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DivineWar;

internal sealed class DivineModePickerLayout
{
    /// <summary>
    /// Silver marks the regional mode and ordinary buttons, Gold marks the classic mode and primary
    /// buttons, and Focus is the highlighted or selected button tint.
    /// </summary>
    private static readonly Color Silver = new(0.48f, 0.57f, 0.62f);
    private static readonly Color Gold = new(0.73f, 0.56f, 0.30f);
    private static readonly Color Focus = new(1.0f, 0.82f, 0.43f);
    private static readonly Color Ink = new(0.065f, 0.075f, 0.100f);

    private const float MenuScale = 1.12f;
    private readonly TMP_FontAsset font;
    private static Sprite chamfer;
    private static Texture2D bannerShade;

    internal RectTransform Root { get; }

    /// <summary>
    /// The panel is parented to nativeContent's parent, so it sits beside that content rather than
    /// inside it; font is kept for every later Label call.
    /// </summary>
    internal DivineModePickerLayout(RectTransform nativeContent, TMP_FontAsset font)
    {
        this.font = font;
        Root = At(nativeContent.parent, "DivineWarModePicker",
            new Vector2(0.5f, 0.5f), new Vector2(760f, 446f), Vector2.zero);
        // Scaling the root scales every child with it, so all sizes and offsets below are
        // unscaled: the 760-wide panel appears about 851 wide.
        Root.localScale = Vector3.one * MenuScale;
        // The grey fill under a face inset by 2 leaves a 2-unit border ring around a nearly opaque
        // Ink face.
        Fill(Root, new Color(0.27f, 0.32f, 0.37f));
        Fill(Inset(Root, "Panel face", 2f), new Color(Ink.r, Ink.g, Ink.b, 0.98f));

        // Top-anchored with the default centred pivot, so y -45 puts the 52-tall header between
        // -19 and -71, and the rule at -75 falls just below it.
        RectTransform header = At(Root, "Header", new Vector2(0.5f, 1f),
            new Vector2(716f, 52f), new Vector2(0f, -45f));
        Label(header, DivineText.Get("mode.title"), 36f, Color.white,
            TextAlignmentOptions.Center);
        Fill(At(Root, "Header rule", new Vector2(0.5f, 1f),
                new Vector2(716f, 1f), new Vector2(0f, -75f)),
            new Color(0.44f, 0.37f, 0.28f));
    }

    internal RectTransform AddBanner(bool region, bool hasRun)
    {
        Color accent = region ? Silver : Gold;
        // With height 134, the regional banner centred at -154 spans -87 to -221 and the classic
        // one at -300 spans -233 to -367, leaving a 12-unit gap between them.
        RectTransform banner = At(Root, region ? "Region banner" : "Classic banner",
            new Vector2(0.5f, 1f), new Vector2(716f, 134f), new Vector2(0f, region ? -154f : -300f));
        Fill(banner, accent);
        Fill(Inset(banner, "Bevel", 2f),
            Color.Lerp(Ink, accent, 0.25f));
        RectTransform art = Inset(banner, "Banner artwork", 5f);
        Fill(art, Color.white);
        // The mask clips the illustration and shade to this 5-unit inset's chamfered shape, and
        // showMaskGraphic false keeps the white fill itself from drawing.
        art.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        Sprite sprite = DivineTempleServiceUI.LoadSprite(region ? "TempleRoom.png" : "SanctuaryRoom.png");
        var image = Inset(art, "Illustration", 0f).gameObject.AddComponent<RawImage>();
        image.raycastTarget = false;
        // This mode tint is what shows if the sprite fails to load, because the RawImage then has
        // no texture.
        image.color = region ? new Color(0.31f, 0.28f, 0.48f) : new Color(0.23f, 0.38f, 0.34f);
        if (sprite != null)
        {
            image.texture = sprite.texture;
            // The UV rect keeps the full texture width and crops the height so the visible band
            // matches the 706 by 124 artwork area (134 minus 5 on each side). For a 1920 by 1080
            // texture, aspect is about 1.778, height is about 0.312, and the band starts at about
            // 0.344, which is the vertical middle.
            float aspect = sprite.texture.width / (float)sprite.texture.height;
            float height = aspect * 124f / 706f;
            image.uvRect = new Rect(0f, (1f - height) * 0.5f, 1f, height);
            image.color = new Color(0.85f, 0.85f, 0.85f);
        }
        var shade = Inset(art, "Artwork shade", 0f).gameObject.AddComponent<RawImage>();
        shade.raycastTarget = false;
        shade.texture = BannerShade();
        Fill(At(banner, "Mode accent", new Vector2(0f, 0.5f),
            new Vector2(3f, 77f), new Vector2(21f, 0f)), accent);

        // When hasRun is true, the name and route labels move up by 20 and 25 units, making room
        // for the run summary box at y -31.
        RectTransform name = At(banner, "Mode name", new Vector2(0f, 0.5f),
            new Vector2(270f, 44f), new Vector2(165f, hasRun ? 37f : 17f));
        Label(name, region ? DivineText.Get("mode.region") : DivineText.Get("mode.classic"), 33f,
            Color.white, TextAlignmentOptions.Left, TextOverflowModes.Ellipsis);
        RectTransform route = At(banner, "Route type", new Vector2(0f, 0.5f),
            new Vector2(270f, 24f), new Vector2(165f, hasRun ? 5f : -20f));
        Label(route, region ? DivineText.Get("menu.regionalRoute") : DivineText.Get("menu.classicRoute"), 17f,
            Color.Lerp(accent, Color.white, 0.55f), TextAlignmentOptions.Left, TextOverflowModes.Ellipsis);
        return banner;
    }

    internal void AddRunSummary(RectTransform banner, ClassData main, ClassData sub, string progress)
    {
        // Centred at x 246 and 432 wide, the box spans 30 to 462 in the banner. That keeps it
        // clear of the right-anchored action buttons, which span about 526 to 688.
        RectTransform box = At(banner, "Current run", new Vector2(0f, 0.5f),
            new Vector2(432f, 33f), new Vector2(246f, -31f));
        Fill(box, new Color(0.53f, 0.46f, 0.36f));
        Fill(Inset(box, "Run summary face", 1f),
            new Color(0.085f, 0.085f, 0.110f));
        // Each 22-wide icon covers 13 to 35 or 38 to 60, and the text area centred at 239 and 352
        // wide starts at 63, just after them. A null class or icon leaves its slot empty.
        AddClassIcon(box, main?.GetIcon(), 24f);
        AddClassIcon(box, sub?.GetIcon(), 49f);
        string title = main?.GetTitle() ?? DivineText.Get("common.random");
        string subTitle = sub?.GetTitle() ?? DivineText.Get("common.random");
        RectTransform text = At(box, "Clans and progress", new Vector2(0f, 0.5f),
            new Vector2(352f, 29f), new Vector2(239f, 0f));
        Label(text, title + " / " + subTitle + "   ·   " + progress, 17f,
            new Color(0.97f, 0.92f, 0.84f), TextAlignmentOptions.Left);
    }

    /// <summary>
    /// Right-anchored at x -109 with width 162, the button's right edge sits 28 units inside the
    /// banner; callers pass y to stack buttons, and resume selects the primary colours.
    /// </summary>
    internal GameUISelectableButton AddModeAction(RectTransform banner, string caption, float y, bool resume = false)
    {
        return ActionButton(banner, caption, new Vector2(1f, 0.5f),
            new Vector2(-109f, y), new Vector2(162f, 41f), resume);
    }

    internal GameUISelectableButton AddBack()
    {
        // Bottom-centred 36 units up with height 46, so the button spans 13 to 59 above the
        // panel's bottom edge.
        return ActionButton(Root, DivineText.Get("common.back"), new Vector2(0.5f, 0f),
            new Vector2(0f, 36f), new Vector2(147f, 46f), false);
    }

    private GameUISelectableButton ActionButton(RectTransform parent, string caption,
        Vector2 anchor, Vector2 position, Vector2 size, bool primary)
    {
        RectTransform root = At(parent, caption, anchor, size, position);
        // Only this white border accepts raycasts, and ColorTint multiplies its white by the
        // ColorBlock entry. The border therefore shows exactly Gold or Silver normally and Focus
        // when highlighted or selected, while the face inset by 3 keeps its fixed colour.
        Image border = Fill(root, Color.white);
        border.raycastTarget = true;
        RectTransform face = Inset(root, "Button face", 3f);
        Fill(face, primary ? new Color(0.34f, 0.22f, 0.09f) : new Color(0.10f, 0.13f, 0.18f));
        Label(Inset(face, "Button label", 1f), caption, 22f, Color.white,
            TextAlignmentOptions.Center, TextOverflowModes.Overflow);
        var button = root.gameObject.AddComponent<GameUISelectableButton>();
        button.targetGraphic = border;
        button.transition = Selectable.Transition.ColorTint;
        button.colors = new ColorBlock
        {
            normalColor = primary ? Gold : Silver,
            highlightedColor = Focus,
            selectedColor = Focus,
            pressedColor = new Color(0.86f, 0.56f, 0.22f),
            disabledColor = new Color(0.32f, 0.32f, 0.34f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
        return button;
    }

    private static void AddClassIcon(RectTransform parent, Sprite sprite, float x)
    {
        if (sprite == null)
        {
            return;
        }
        var icon = At(parent, "Clan icon", new Vector2(0f, 0.5f),
            new Vector2(22f, 22f), new Vector2(x, 0f)).gameObject.AddComponent<Image>();
        icon.sprite = sprite;
        icon.preserveAspect = true;
        icon.raycastTarget = false;
    }

    private void Label(RectTransform parent, string caption, float size, Color color,
        TextAlignmentOptions alignment, TextOverflowModes overflow = TextOverflowModes.Ellipsis)
    {
        var text = parent.gameObject.AddComponent<TextMeshProUGUI>();
        text.font = font;
        text.text = caption;
        text.alignment = alignment;
        text.color = color;
        text.raycastTarget = false;
        text.enableWordWrapping = false;
        text.enableAutoSizing = true;
        // Auto-sizing shrinks text to as little as 78% of the given size before the overflow mode
        // applies; a 33-unit name can drop to about 25.7 before an ellipsis cuts it.
        text.fontSizeMin = size * 0.78f;
        text.fontSizeMax = size;
        text.overflowMode = overflow;
    }

    private static RectTransform At(Transform parent, string name, Vector2 anchor,
        Vector2 size, Vector2 position)
    {
        RectTransform rect = CreateRect(parent, name);
        // Collapsing both anchors to one point makes sizeDelta the absolute size and
        // anchoredPosition the offset of the centred pivot from that point.
        rect.anchorMin = rect.anchorMax = anchor;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    private static RectTransform Inset(RectTransform parent, string name, float margin)
    {
        RectTransform rect = CreateRect(parent, name);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(margin, margin);
        // offsetMax is negated because it is measured from the top-right corner, so every edge
        // moves inward by margin.
        rect.offsetMax = -rect.offsetMin;
        return rect;
    }

    private static RectTransform CreateRect(Transform parent, string name)
    {
        // The child takes its parent's layer, and SetParent with worldPositionStays false keeps
        // the local values assigned afterwards in the parent's space.
        var child = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        var rect = (RectTransform)child.transform;
        rect.SetParent(parent, false);
        return rect;
    }

    private static Image Fill(RectTransform rect, Color color)
    {
        Image image = rect.gameObject.AddComponent<Image>();
        image.sprite = Chamfer();
        // Sliced drawing keeps the sprite's 11-unit borders fixed while the middle stretches, so
        // every frame has the same cut corners whatever its size.
        image.type = Image.Type.Sliced;
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    private static Sprite Chamfer()
    {
        if (chamfer != null)
        {
            return chamfer;
        }
        var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        var pixels = new Color32[32 * 32];
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                // edge sums the distances to the nearest vertical and nearest horizontal edge, and
                // any pixel below 10 is transparent, cutting a diagonal off each corner. For
                // example, (0,0) gives 0 and is clear, while (5,5) and (0,10) give 10 and are
                // opaque.
                int edge = Mathf.Min(x, 31 - x) + Mathf.Min(y, 31 - y);
                pixels[y * 32 + x] = new Color32(255, 255, 255, edge >= 10 ? (byte)255 : (byte)0);
            }
        }
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        // A transparent pixel needs both coordinates within 9 of an edge, so the 11-pixel borders
        // hold every cut pixel and the stretched middle is fully opaque.
        chamfer = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(.5f, .5f), 100f,
            0, SpriteMeshType.FullRect, new Vector4(11f, 11f, 11f, 11f));
        return chamfer;
    }

    private static Texture2D BannerShade()
    {
        if (bannerShade != null)
        {
            return bannerShade;
        }
        var texture = new Texture2D(64, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        bannerShade = texture;
        for (int x = 0; x < 64; x++)
        {
            float t = x / 63f;
            // Alpha eases from 0.88 at the left to 0.18 at the right; for example, x 31 gives t
            // about 0.49, smoothstep about 0.49 and alpha about 0.54.
            float coverage = Mathf.Lerp(0.88f, 0.18f, Mathf.SmoothStep(0f, 1f, t));
            bannerShade.SetPixel(x, 0, new Color(Ink.r, Ink.g, Ink.b, coverage));
        }
        bannerShade.Apply(false, true);
        return bannerShade;
    }
}
