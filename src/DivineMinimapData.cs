/*
 * Switches the minimap between the game's own display data and a cloned, ten-section copy whenever
 * the save slot's region is divine. It fills each section with custom titles, node markers, shared
 * markers, boundary lines and battle placement. SelectDisplayData installs the clone, or puts the
 * original data back and undoes the section changes. Refresh and UpdateLabels then fill and
 * relabel the sections. Layout and title properties are recorded the first time they are touched,
 * in weak tables keyed by the UI objects, so RestorePositions and the non-divine path can put them
 * back.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using I2.Loc;
using ShinyShoe;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DivineWar;

internal static class DivineMinimapData
{
    /// <summary>
    /// Starts at -100 so that the very first UpdateLabels call already passes the 30-frame
    /// throttle: for example, frame 0 minus -100 is 100, which is at least 30.
    /// </summary>
    private static int lastHeadingSearchFrame = -100;
    /// <summary>
    /// The game's own display data that the divine clone replaced; SelectDisplayData assigns it
    /// back when the region stops being divine.
    /// </summary>
    private static MapDisplayData original;
    /// <summary>
    /// The edited clone of the original data; comparing the screen's field against it tells whether
    /// the divine layout is active.
    /// </summary>
    private static MapDisplayData divine;
    /// <summary>
    /// Created lazily by Unknown and compared by reference to mark nodes whose contents stay
    /// hidden.
    /// </summary>
    private static UnknownDivineMapNode unknown;
    /// <summary>
    /// Cached result of QuestionDisc, so the texture and sprite are built at most once.
    /// </summary>
    private static Sprite questionDisc;
    /// <summary>
    /// The map heading text found by UpdateLabels; null means it is still unknown or has already
    /// been restored.
    /// </summary>
    private static TextMeshProUGUI mapHeading;
    /// <summary>
    /// Heading text as it was before being overwritten, used to put it back when the heading has no
    /// Localize component.
    /// </summary>
    private static string originalHeading;

    /// <summary>
    /// These snapshot classes wrap the state structs because ConditionalWeakTable only accepts
    /// reference types as values.
    /// </summary>
    private sealed class RectSnapshot
    {
        internal RectState State;
    }

    private sealed class ParentSnapshot
    {
        internal Transform Parent;
    }

    private sealed class TitleSnapshot
    {
        internal TitleState State;
    }

    /// <summary>
    /// Holds the six RectTransform properties that RestorePositions writes back; the constructor
    /// copies them from a live rect.
    /// </summary>
    private struct RectState
    {
        internal RectState(RectTransform rect)
        {
            AnchorMin = rect.anchorMin;
            AnchorMax = rect.anchorMax;
            Pivot = rect.pivot;
            Position = rect.anchoredPosition;
            Size = rect.sizeDelta;
            Scale = rect.localScale;
        }

        internal Vector2 AnchorMin;
        internal Vector2 AnchorMax;
        internal Vector2 Pivot;
        internal Vector2 Position;
        internal Vector2 Size;
        internal Vector3 Scale;
    }

    /// <summary>
    /// Records the title properties that FixTitleLayout overrides, so the non-divine path in
    /// SelectDisplayData can restore them.
    /// </summary>
    private struct TitleState
    {
        internal TitleState(TextMeshProUGUI title)
        {
            AutoSize = title.enableAutoSizing;
            Wrap = title.enableWordWrapping;
            FontSize = title.fontSize;
            Overflow = title.overflowMode;
        }

        internal bool AutoSize;
        internal bool Wrap;
        internal float FontSize;
        internal TextOverflowModes Overflow;
    }

    /// <summary>
    /// The weak keys let an entry disappear along with its UI object. Each entry holds the state
    /// from the first time the object was seen, not its latest state.
    /// </summary>
    private static readonly ConditionalWeakTable<RectTransform, RectSnapshot> OriginalPositions = new();
    private static readonly ConditionalWeakTable<MinimapBattleNode, ParentSnapshot> OriginalBattleParents = new();
    private static readonly ConditionalWeakTable<TextMeshProUGUI, TitleSnapshot> OriginalTitles = new();

    /// <summary>
    /// GetValue runs the factory only when the rect has no entry yet. Calling this again after the
    /// rect has been moved therefore returns the untouched first snapshot, not the current layout.
    /// </summary>
    private static RectState Remember(RectTransform rect)
    {
        return OriginalPositions.GetValue(rect, static r => new RectSnapshot { State = new RectState(r) }).State;
    }

    internal static MapNodeData Unknown => unknown ??= ScriptableObject.CreateInstance<UnknownDivineMapNode>();
    /// <summary>
    /// True only after SelectDisplayData has installed the clone on this screen; the field is read
    /// by name through Plugin.Field.
    /// </summary>
    internal static bool UsesRegionLayout(MinimapScreen screen) => divine != null && Plugin.Field<MapDisplayData>(screen, "mapDisplayData") == divine;

    /// <summary>
    /// Has two paths. Outside a divine region it restores the heading and, if the clone is active,
    /// the game data and every touched section. Inside one, it clones the current data and installs
    /// the ten-section copy.
    /// </summary>
    internal static void SelectDisplayData(MinimapScreen screen)
    {
        var field = AccessTools.Field(typeof(MinimapScreen), "mapDisplayData");
        var map = field.GetValue(screen) as MapDisplayData;
        if (!SaveSlot.IsRegionDivine())
        {
            // A heading with a Localize component gets that component re-enabled; otherwise the
            // saved text is written back. Both stored references are then cleared so the next
            // search starts over.
            if (mapHeading != null)
            {
                var localize = mapHeading.GetComponent<Localize>();
                if (localize != null) localize.enabled = true;
                else if (originalHeading != null) TextMeshProHelper.SetTextSafe(mapHeading, originalHeading);
                mapHeading = null;
                originalHeading = null;
            }
            // Sections are restored only while the clone is still assigned, so a screen that never
            // got the divine layout is left alone.
            if (map == divine && original != null)
            {
                field.SetValue(screen, original);
                var ordinarySections = Plugin.Field<List<MinimapSection>>(screen, "sections");
                if (ordinarySections != null)
                {
                    foreach (var section in ordinarySections)
                    {
                        // The objects added by SetShared and DrawBoundary are found by name and
                        // hidden rather than destroyed, so a later divine Populate can reuse them.
                        var sharedNode = section.transform.Find("Divine extra shared node");
                        if (sharedNode != null) sharedNode.gameObject.SetActive(false);
                        var sharedMarkers = section.transform.Find("Divine shared markers");
                        if (sharedMarkers != null) sharedMarkers.gameObject.SetActive(false);
                        var boundary = section.transform.Find("Divine boundary lines");
                        if (boundary != null) boundary.gameObject.SetActive(false);
                        RestorePositions(section);
                        var battle = Plugin.Field<MinimapBattleNode>(section, "battleNode");
                        // Moves the battle node back under the parent recorded by ReflowBattle, if
                        // one was recorded and still exists.
                        if (battle != null && OriginalBattleParents.TryGetValue(battle, out var parent) && parent.Parent != null)
                            battle.transform.SetParent(parent.Parent, false);
                        var title = Plugin.Field<TextMeshProUGUI>(section, "sectionNameLabel");
                        if (title != null)
                        {
                            // Reverses FixTitleLayout and Populate: shows the title's background
                            // again, lets Localize drive the text, and restores the four recorded
                            // text settings.
                            var bg = title.transform.parent?.Find("Bg");
                            if (bg != null) bg.gameObject.SetActive(true);
                            var titleLoc = title.GetComponent<Localize>();
                            if (titleLoc != null) titleLoc.enabled = true;
                            if (OriginalTitles.TryGetValue(title, out var savedTitle))
                            {
                                title.enableAutoSizing = savedTitle.State.AutoSize;
                                title.enableWordWrapping = savedTitle.State.Wrap;
                                title.fontSize = savedTitle.State.FontSize;
                                title.overflowMode = savedTitle.State.Overflow;
                            }
                        }
                        var sectionNumber = Plugin.Field<TextMeshProUGUI>(section, "sectionNumberLabel")?.GetComponent<Localize>();
                        if (sectionNumber != null) sectionNumber.enabled = true;
                        // Icons hidden by SetMarker for unknown nodes are switched back on,
                        // including markers on inactive objects.
                        foreach (var marker in section.GetComponentsInChildren<MinimapNodeMarker>(true))
                        {
                            var icon = Plugin.Field<Image>(marker, "icon");
                            if (icon != null) icon.enabled = true;
                        }
                    }
                }
            }
            return;
        }
        // Already showing the clone, so there is nothing to do. A new clone is made only when a
        // different, non-null data object is found on the screen.
        if (map == divine) return;
        if (map == null) return;
        original = map;
        // The clone is what gets edited and assigned, while original keeps the game's data for the
        // non-divine path.
        divine = Object.Instantiate(map);
        divine.name = "Divine ordinal minimap data";
        var data = (List<MapDisplayData.SectionDisplayData>)AccessTools.Field(typeof(MapDisplayData), "sectionDisplayData").GetValue(divine);
        // Only the first section's slot orders are replaced, with the fixed strings as given.
        if (data.Count > 0)
        {
            AccessTools.Field(typeof(MapDisplayData.SectionDisplayData), "leftNodeSlotOrder").SetValue(data[0], "1,3");
            AccessTools.Field(typeof(MapDisplayData.SectionDisplayData), "rightNodeSlotOrder").SetValue(data[0], "2");
        }
        // Pads the data to ten sections to match the indices 0 to 9 handled by Populate. Every
        // added entry uses the same name key and slot orders.
        while (data.Count < 10)
        {
            var line = new MapDisplayData.SectionDisplayData();
            AccessTools.Field(line.GetType(), "sectionNameKey").SetValue(line, "MapRegion_Name9");
            AccessTools.Field(line.GetType(), "leftNodeSlotOrder").SetValue(line, "1,2,3,4");
            AccessTools.Field(line.GetType(), "rightNodeSlotOrder").SetValue(line, "1,2,3,4");
            data.Add(line);
        }
        field.SetValue(screen, divine);
    }

    /// <summary>
    /// Sets each section's sibling index to its list position, so section 0 becomes the first child
    /// and the rest follow in list order.
    /// </summary>
    internal static void OrderFromTop(MinimapScreen screen)
    {
        if (!SaveSlot.IsRegionDivine()) return;
        var sections = Plugin.Field<List<MinimapSection>>(screen, "sections");
        if (sections == null) return;
        for (var i = 0; i < sections.Count; i++) sections[i].transform.SetSiblingIndex(i);
    }

    internal static int TrainOrdinal(SaveManager save, out bool atBattle) => DivineMinimapPosition.Ordinal(save, out atBattle);

    /// <summary>
    /// Rebuilds a section from the run's real node state at the region's start distance plus half.
    /// Nodes that open both path lists alike become Shared, and the rest go to each side. For
    /// example, left [A,B,C] and right [A,B,D,E] give Shared [A,B], side 0 [C] and side 1 [D,E].
    /// </summary>
    private static ResourceNodePlan.Section Actual(SaveManager save, int region, int half)
    {
        var state = save.GetRunState().GetNodeStateAtDistance(RegionRunSetupHelper.GetRegionStartDistance(region) + half);
        // Returning null when there are fewer than two paths makes Populate fall back to
        // ResourceNodePlan.Build.
        if (state?.mapNodes == null || state.mapNodes.Count < 2) return null;
        var left = state.mapNodes[0].Nodes;
        var right = state.mapNodes[1].Nodes;
        var result = new ResourceNodePlan.Section();
        var shared = 0;
        while (shared < left.Count && shared < right.Count && left[shared] == right[shared])
        {
            result.Shared.Add(left[shared]);
            shared++;
        }
        for (var i = shared; i < left.Count; i++) result.Sides[0].Add(left[i]);
        for (var i = shared; i < right.Count; i++) result.Sides[1].Add(right[i]);
        return result;
    }

    /// <summary>
    /// Sets a marker's data at slot 0 and hides its icon when the data is the Unknown placeholder.
    /// </summary>
    private static void SetMarker(MinimapNodeMarker marker, MapNodeData data)
    {
        if (marker == null) return;
        marker.Set(data, 0);
        var icon = Plugin.Field<Image>(marker, "icon");
        if (icon != null) icon.enabled = data != Unknown;
    }

    /// <summary>
    /// Writes back every recorded child rect, including inactive ones. Rects that Remember never
    /// saw keep their current layout.
    /// </summary>
    private static void RestorePositions(MinimapSection section)
    {
        foreach (var rect in section.GetComponentsInChildren<RectTransform>(true))
        {
            if (!OriginalPositions.TryGetValue(rect, out var position)) continue;
            var s = position.State;
            rect.anchorMin = s.AnchorMin;
            rect.anchorMax = s.AnchorMax;
            rect.pivot = s.Pivot;
            rect.anchoredPosition = s.Position;
            rect.sizeDelta = s.Size;
            rect.localScale = s.Scale;
        }
    }

    /// <summary>
    /// Forces a single-line, 30-point title with no auto-size, sets the grandparent group to 500
    /// wide, and sizes the title's parent label to fit the text.
    /// </summary>
    private static void FixTitleLayout(TextMeshProUGUI title)
    {
        if (title == null) return;
        // Records the title's settings before the first override; later calls leave that record
        // unchanged.
        OriginalTitles.GetValue(title, static t => new TitleSnapshot { State = new TitleState(t) });
        var group = title.transform.parent?.parent as RectTransform;
        if (group != null)
        {
            Remember(group);
            const float width = 500f;
            // Writes the size only when it is off by more than half a unit, so repeated calls from
            // UpdateLabels leave an already-correct group untouched.
            if (Mathf.Abs(group.rect.width - width) > 0.5f)
                group.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        }
        if (title.enableWordWrapping) title.enableWordWrapping = false;
        if (title.overflowMode != TextOverflowModes.Overflow) title.overflowMode = TextOverflowModes.Overflow;
        if (title.enableAutoSizing) title.enableAutoSizing = false;
        const float titleFontSize = 30f;
        if (title.fontSize != titleFontSize) title.fontSize = titleFontSize;
        var label = title.transform.parent as RectTransform;
        if (label == null || group == null) return;
        Remember(label);
        var bg = label.Find("Bg");
        // The background is shown only when the title has text, so empty second-half titles show
        // no plate.
        if (bg != null) bg.gameObject.SetActive(!string.IsNullOrEmpty(title.text));
        var minimum = 100f;
        var preferred = title.GetPreferredValues(title.text, 1000f, 0f).x;
        // The text width plus 75 of padding, clamped to 100..420. A preferred width of 200 gives
        // 275, 400 gives 475 clamped to 420, and an empty title gives 75 raised to 100.
        var textWidth = Mathf.Clamp(preferred + 75f, minimum, 420f);
        if (Mathf.Abs(label.rect.width - textWidth) > 1f)
            label.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, textWidth);
    }

    /// <summary>
    /// Places a side node layout in its half of the section. Branch 0 anchors to the left half with
    /// a right pivot; any other value uses the right half with a left pivot.
    /// </summary>
    private static void FixSideLayout(RectTransform rect, int branch)
    {
        if (rect == null) return;
        // The rect's real state is remembered for RestorePositions, and the fixed side layout
        // below is applied on top of it, keeping only the rect's current scale.
        Remember(rect);
        var saved = new RectState(rect)
        {
            AnchorMin = new Vector2(branch == 0 ? 0f : 0.5f, 0.5f),
            AnchorMax = new Vector2(branch == 0 ? 0.5f : 1f, 0.5f),
            Pivot = new Vector2(branch == 0 ? 1f : 0f, 0.5f),
            Position = new Vector2(branch == 0 ? -135f : 135f, branch == 0 ? -25f : 30f),
            Size = new Vector2(-135f, 160f)
        };
        // The final position is pushed 55 outward from the base: branch 0 ends at (-190, -25) and
        // branch 1 at (190, 30). Each property is written only when it differs.
        var position = saved.Position + new Vector2(branch == 0 ? -55f : 55f, 0f);
        if (rect.anchorMin != saved.AnchorMin) rect.anchorMin = saved.AnchorMin;
        if (rect.anchorMax != saved.AnchorMax) rect.anchorMax = saved.AnchorMax;
        if (rect.pivot != saved.Pivot) rect.pivot = saved.Pivot;
        if (rect.sizeDelta != saved.Size) rect.sizeDelta = saved.Size;
        if (rect.anchoredPosition != position) rect.anchoredPosition = position;
    }

    /// <summary>
    /// Mirrors a rect around the vertical middle, based on its remembered state rather than its
    /// current one, so repeated calls give the same result. For example, anchors y 0.2..0.4 become
    /// 0.6..0.8 and position y 15 becomes -15.
    /// </summary>
    private static void MirrorVertical(RectTransform rect)
    {
        if (rect == null) return;
        var s = Remember(rect);
        rect.anchorMin = new Vector2(s.AnchorMin.x, 1f - s.AnchorMax.y);
        rect.anchorMax = new Vector2(s.AnchorMax.x, 1f - s.AnchorMin.y);
        rect.pivot = s.Pivot;
        rect.anchoredPosition = new Vector2(s.Position.x, -s.Position.y);
    }

    /// <summary>
    /// Turns section 9 into the finale: only the final track is shown, every node list and marker
    /// is emptied, and the track gets finale tooltips.
    /// </summary>
    private static void SetFinalTrack(MinimapSection section)
    {
        Plugin.Field<GameObject>(section, "splitTrack")?.SetActive(false);
        Plugin.Field<GameObject>(section, "singleTrack")?.SetActive(false);
        var final = Plugin.Field<GameObject>(section, "finalTrack");
        if (final != null)
        {
            final.SetActive(true);
            var trackRect = final.GetComponent<RectTransform>();
            if (trackRect != null)
            {
                Remember(trackRect);
                trackRect.anchorMax = trackRect.anchorMin = new Vector2(0.5f, 0.66f);
                trackRect.pivot = new Vector2(0.5f, 0.5f);
                trackRect.anchoredPosition = Vector2.zero;
                // The negative y scale flips the track vertically while shrinking it to 65
                // percent.
                trackRect.localScale = new Vector3(0.65f, -0.65f, 1f);
            }
            foreach (var tip in final.GetComponentsInChildren<TooltipProviderComponent>(true))
                tip.SetTooltipLocalized(DivineText.Get("map.finale"), DivineText.Get("map.finaleHint"), TooltipDesigner.TooltipDesignType.Design01);
        }
        GameObjectUtil.ClearViewList<MinimapNodeMarker>(Plugin.Field<LayoutGroup>(section, "leftNodeLayout"));
        GameObjectUtil.ClearViewList<MinimapNodeMarker>(Plugin.Field<LayoutGroup>(section, "rightNodeLayout"));
        // New empty lists replace the section's marker lists so they match the layouts that were
        // just cleared.
        AccessTools.Field(typeof(MinimapSection), "leftNodeMarkers").SetValue(section, new List<MinimapNodeMarker>());
        AccessTools.Field(typeof(MinimapSection), "rightNodeMarkers").SetValue(section, new List<MinimapNodeMarker>());
        Plugin.Field<MinimapNodeMarker>(section, "centerNode")?.Clear();
        Plugin.Field<MinimapNodeMarker>(section, "pactNode")?.Clear();
        Plugin.Field<MinimapBattleNode>(section, "battleNode")?.Clear();
    }

    /// <summary>
    /// Pins the battle node, and the battle anchor, to the bottom centre of the section.
    /// </summary>
    private static void ReflowBattle(MinimapSection section, int index)
    {
        var battle = Plugin.Field<MinimapBattleNode>(section, "battleNode");
        if (battle == null) return;
        // For the first section, an inactive battle node is moved under the section itself so it
        // can show. Its first parent is recorded so SelectDisplayData can move it back.
        if (index == 0 && !battle.gameObject.activeInHierarchy)
        {
            OriginalBattleParents.GetValue(battle, static b => new ParentSnapshot { Parent = b.transform.parent });
            battle.transform.SetParent(section.transform, false);
            battle.transform.SetAsLastSibling();
        }
        var battleRect = battle.GetComponent<RectTransform>();
        if (battleRect != null)
        {
            Remember(battleRect);
            battleRect.anchorMax = battleRect.anchorMin = new Vector2(0.5f, 0f);
            battleRect.pivot = new Vector2(0.5f, 0.5f);
            battleRect.anchoredPosition = Vector2.zero;
        }
        var anchor = Plugin.Field<Transform>(section, "battleAnchor");
        // An anchor inside the battle node already moves with it, so only a separate anchor is
        // repositioned.
        if (anchor != null && !anchor.IsChildOf(battle.transform))
        {
            var rect = anchor.GetComponent<RectTransform>();
            if (rect != null)
            {
                Remember(rect);
                rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = Vector2.zero;
            }
        }
    }

    /// <summary>
    /// Replaces the section's bottom border with up to four thin lines, built once per section and
    /// then reused by name.
    /// </summary>
    private static void DrawBoundary(MinimapSection section, int index)
    {
        var border = Plugin.Field<GameObject>(section, "bottomBorder");
        if (border != null) border.SetActive(false);
        var found = section.transform.Find("Divine boundary lines");
        if (found == null)
        {
            found = new GameObject("Divine boundary lines", typeof(RectTransform)).transform;
            found.SetParent(section.transform, false);
            ((RectTransform)found).anchorMin = Vector2.zero;
            ((RectTransform)found).anchorMax = Vector2.one;
            ((RectTransform)found).offsetMin = Vector2.zero;
            ((RectTransform)found).offsetMax = Vector2.zero;
            for (var i = 0; i < 4; i++)
            {
                var line = new GameObject("Boundary " + i, typeof(RectTransform), typeof(Image));
                var rect = line.GetComponent<RectTransform>();
                rect.SetParent(found, false);
                rect.anchorMin = new Vector2(i % 2 == 0 ? 0.08f : 0.54f, 0f);
                rect.anchorMax = new Vector2(i % 2 == 0 ? 0.46f : 0.92f, 0f);
                rect.sizeDelta = new Vector2(0f, 2f);
                rect.anchoredPosition = new Vector2(0f, i < 2 ? 0f : 9f);
                var image = line.GetComponent<Image>();
                image.color = new Color(0.37f, 0.23f, 0.13f, 0.70f);
                image.raycastTarget = false;
            }
        }
        found.gameObject.SetActive(index < 9);
        var full = index > 0 && index % 2 == 0;
        for (var i = 0; i < 4; i++) found.GetChild(i).gameObject.SetActive(i < 2 || full);
    }

    /// <summary>
    /// Draws a 64-pixel disc in code and caches it as a sprite: transparent outside radius 30, a
    /// dark ring from 26 to 30, and a light fill inside.
    /// </summary>
    private static Sprite QuestionDisc()
    {
        if (questionDisc != null) return questionDisc;
        const int size = 64;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        var pixels = new Color32[size * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                // 31.5 is the centre between the middle pixels of a 64-pixel grid, which keeps the
                // disc symmetric.
                var dist = Vector2.Distance(new Vector2(x, y), new Vector2(31.5f, 31.5f));
                pixels[y * size + x] = dist > 30f ? new Color32(0, 0, 0, 0)
                    : dist > 26f ? new Color32(102, 69, 41, 255)
                    : new Color32(231, 213, 178, 255);
            }
        tex.SetPixels32(pixels);
        // Uploads the pixels without mipmaps and marks the texture as no longer readable, which
        // frees the CPU copy.
        tex.Apply(false, true);
        questionDisc = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        return questionDisc;
    }

    /// <summary>
    /// Shows up to three shared nodes in a column at the section centre, in place of the game's
    /// centre and pact markers, creating each slot object the first time it is needed.
    /// </summary>
    private static void SetShared(MinimapSection section, List<MapNodeData> shared)
    {
        var center = Plugin.Field<MinimapNodeMarker>(section, "centerNode");
        var pact = Plugin.Field<MinimapNodeMarker>(section, "pactNode");
        if (center == null) return;
        var holder = section.transform.Find("Divine shared markers");
        if (holder == null)
        {
            holder = new GameObject("Divine shared markers", typeof(RectTransform)).transform;
            var rect = (RectTransform)holder;
            rect.SetParent(section.transform, false);
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(70f, 190f);
            rect.anchoredPosition = Vector2.zero;
        }
        // The game's own centre and pact markers are emptied so they do not draw under the shared
        // column.
        center.Clear();
        pact?.Clear();
        holder.gameObject.SetActive(shared.Count > 0);
        // There are exactly three slots. Entries past the third are not shown, and slots past the
        // list's count are hidden.
        for (var i = 0; i < 3; i++)
        {
            var item = holder.Find("Shared " + i);
            if (item == null && i < shared.Count)
            {
                var root = new GameObject("Shared " + i, typeof(RectTransform), typeof(Image), typeof(GameUISelectableButton), typeof(TooltipProviderComponent));
                root.transform.SetParent(holder, false);
                item = root.transform;
                var mark = new GameObject("Unknown marker", typeof(RectTransform), typeof(TextMeshProUGUI));
                mark.transform.SetParent(item, false);
                var text = mark.GetComponent<TextMeshProUGUI>();
                text.font = DivineFont.Get(Plugin.Field<TextMeshProUGUI>(section, "sectionNameLabel")?.font);
                text.fontSize = 32f;
                text.color = new Color(0.33f, 0.21f, 0.12f);
                text.alignment = TextAlignmentOptions.Center;
                text.raycastTarget = false;
                var textRect = text.rectTransform;
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.offsetMin = textRect.offsetMax = Vector2.zero;
            }
            if (item == null) continue;
            item.gameObject.SetActive(i < shared.Count);
            if (i >= shared.Count) continue;
            var rect = item.GetComponent<RectTransform>();
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            var dense = shared.Count == 3;
            rect.sizeDelta = dense ? new Vector2(43f, 43f) : new Vector2(48f, 48f);
            // Items are centred on zero. Three items use 43-unit icons spaced 52 apart at y 52, 0
            // and -52. Two use 48-unit icons at 30.5 and -30.5, and one sits at 0.
            rect.anchoredPosition = new Vector2(0f, ((shared.Count - 1) * 0.5f - i) * (dense ? 52f : 61f));
            // Unknown entries show the question disc with a "?" overlay in white; known ones show
            // the node's minimap icon tinted brown with empty overlay text.
            var secret = shared[i] == Unknown;
            var icon = item.GetComponent<Image>();
            icon.sprite = secret ? QuestionDisc() : shared[i].GetMinimapIcon();
            icon.color = secret ? Color.white : new Color(0.37f, 0.23f, 0.13f);
            icon.preserveAspect = true;
            icon.raycastTarget = true;
            TextMeshProHelper.SetTextSafe(item.Find("Unknown marker").GetComponent<TextMeshProUGUI>(), secret ? "?" : string.Empty, true);
            item.GetComponent<TooltipProviderComponent>().SetTooltipLocalized(shared[i].GetTooltipTitle(), shared[i].GetTooltipBody(), TooltipDesigner.TooltipDesignType.Design01);
        }
    }

    /// <summary>
    /// Lays out one divine section for index 0 to 9. Index 0 is the start with its first battle,
    /// index 9 is the finale, and 1 to 8 hold the two halves of four regions.
    /// </summary>
    internal static void Populate(MinimapSection section, SaveManager save, int index)
    {
        if (!SaveSlot.IsRegionDivine(save) || index < 0 || index > 9) return;
        // Every pass begins from the recorded original layout, so the fixes below are applied to
        // the same starting point each time.
        RestorePositions(section);
        var leftover = section.transform.Find("Divine region divider");
        // A divider object from earlier is hidden if it is found.
        if (leftover != null) leftover.gameObject.SetActive(false);
        DrawBoundary(section, index);
        var title = Plugin.Field<TextMeshProUGUI>(section, "sectionNameLabel");
        var number = Plugin.Field<TextMeshProUGUI>(section, "sectionNumberLabel");
        if (number != null)
        {
            var localize = number.GetComponent<Localize>();
            if (localize != null) localize.enabled = false;
            TextMeshProHelper.SetTextSafe(number, (index + 1).ToString(), true);
        }
        if (title != null)
        {
            var localize = title.GetComponent<Localize>();
            if (localize != null) localize.enabled = false;
            FixTitleLayout(title);
        }
        // The start section shows the scenario at distance 0 if there is one. Otherwise it shows a
        // placeholder battle icon with the first-battle tooltip, then re-enables every marker
        // icon.
        if (index == 0)
        {
            if (title != null) TextMeshProHelper.SetTextSafe(title, DivineText.Get("map.start"));
            var battle = Plugin.Field<MinimapBattleNode>(section, "battleNode");
            if (battle != null)
            {
                var scenario = save.GetScenarioData(0);
                if (scenario != null) battle.Set(scenario);
                else
                {
                    battle.gameObject.SetActive(true);
                    Plugin.Field<Image>(battle, "battleIcon")?.gameObject.SetActive(true);
                    Plugin.Field<Image>(battle, "bossIcon")?.gameObject.SetActive(false);
                    Plugin.Field<TooltipProviderComponent>(battle, "tooltipProvider")?.SetTooltipLocalized(
                        DivineText.Get("map.firstBattle"), DivineText.Get("map.firstBattleHint"), TooltipDesigner.TooltipDesignType.Design01);
                }
            }
            ReflowBattle(section, index);
            foreach (var marker in section.GetComponentsInChildren<MinimapNodeMarker>(true))
            {
                var markerIcon = Plugin.Field<Image>(marker, "icon");
                if (markerIcon != null) markerIcon.enabled = true;
            }
            return;
        }
        if (index == 9)
        {
            if (title != null) TextMeshProHelper.SetTextSafe(title, DivineText.Get("map.finalBoss"));
            SetFinalTrack(section);
            // An empty list hides the shared column on the finale.
            SetShared(section, new List<MapNodeData>());
            return;
        }
        Plugin.Field<GameObject>(section, "splitTrack")?.SetActive(true);
        Plugin.Field<GameObject>(section, "singleTrack")?.SetActive(false);
        Plugin.Field<GameObject>(section, "finalTrack")?.SetActive(false);
        // For example, index 4 gives region (4-1)/2 = 1 and half (4-1)%2 = 1, the second half of
        // the second region.
        var region = (index - 1) / 2;
        var half = (index - 1) % 2;
        var visited = save.GetVisitedRegions();
        // Regions the run has not visited yet are unbound. They use region 0 for lookups and a
        // planned section from ResourceNodePlan.Build instead of the real node state.
        var bound = region < visited.Count;
        var actualRegion = bound ? visited[region] : 0;
        var split = bound ? Actual(save, actualRegion, half) : null;
        split ??= ResourceNodePlan.Build(save, region, actualRegion, half);
        if (title != null)
            TextMeshProHelper.SetTextSafe(title, half == 0 ? RegionTitle(save, bound, actualRegion) : string.Empty);
        for (var branch = 0; branch < 2; branch++)
        {
            var layoutName = branch == 0 ? "leftNodeLayout" : "rightNodeLayout";
            var markerName = branch == 0 ? "leftNodeMarkers" : "rightNodeMarkers";
            var layout = Plugin.Field<LayoutGroup>(section, layoutName);
            var rect = layout?.GetComponent<RectTransform>();
            if (rect != null) FixSideLayout(rect, branch);
            // Fills each side's layout with markers for that side's nodes and stores the new list
            // in the section's marker field, so it matches what is shown.
            var markers = GameObjectUtil.PopulateViewList<MapNodeData, MinimapNodeMarker>(layout, split.Sides[branch], true);
            AccessTools.Field(typeof(MinimapSection), markerName).SetValue(section, markers);
            foreach (var marker in markers)
            {
                var markerIcon = Plugin.Field<Image>(marker, "icon");
                if (markerIcon != null) markerIcon.enabled = true;
            }
            DivineMinimapSideLayout.Rebuild(layout, true);
        }
        // For a bound region the real shared nodes are shown. For an unbound one each shared node
        // becomes Unknown, except the third shared node of region 3's second half, which stays
        // visible.
        var shared = bound ? split.Shared : new List<MapNodeData>();
        if (!bound)
            for (var i = 0; i < split.Shared.Count; i++)
                shared.Add(region == 3 && half == 1 && i == 2 ? split.Shared[i] : Unknown);
        SetShared(section, shared);
        // The battle scenario is read at the actual region's start distance plus the half, the
        // same distance Actual uses for the node state.
        var scenarioIndex = RegionRunSetupHelper.GetRegionStartDistance(actualRegion) + half;
        var battleNode = Plugin.Field<MinimapBattleNode>(section, "battleNode");
        battleNode?.Set(save.GetScenarioData(scenarioIndex));
        ReflowBattle(section, index);
        // For an unvisited region the boss icon is hidden, the small battle icon is shown, and the
        // tooltip uses the hidden-battle text; the title depends on the half.
        if (!bound && battleNode != null)
        {
            var large = Plugin.Field<Image>(battleNode, "bossIcon");
            var small = Plugin.Field<Image>(battleNode, "battleIcon");
            if (large != null) large.gameObject.SetActive(false);
            if (small != null) small.gameObject.SetActive(true);
            Plugin.Field<TooltipProviderComponent>(battleNode, "tooltipProvider")?.SetTooltipLocalized(half == 1 ? DivineText.Get("map.bossBattle") : DivineText.Get("map.battle"), DivineText.Get("map.hiddenBattle"), TooltipDesigner.TooltipDesignType.Design01);
        }
    }

    /// <summary>
    /// Refills at most ten sections, limited by both the section list and the display data, then
    /// relabels them, restacks them in order, and syncs the position marker.
    /// </summary>
    internal static void Refresh(MinimapScreen screen)
    {
        if (!SaveSlot.IsRegionDivine()) return;
        var save = AllGameManagers.Instance?.GetSaveManager();
        var sections = Plugin.Field<List<MinimapSection>>(screen, "sections");
        var data = Plugin.Field<MapDisplayData>(screen, "mapDisplayData");
        if (save == null || sections == null || data == null) return;
        var count = System.Math.Min(sections.Count, System.Math.Min(data.DisplayData.Count, 10));
        for (var i = 0; i < count; i++) sections[i].Set(data.DisplayData[i], save, i);
        UpdateLabels(screen, save, sections);
        OrderFromTop(screen);
        DivineMinimapPosition.Sync(screen, true);
    }

    /// <summary>
    /// An unvisited region gets a question mark. A visited one uses the battle name at the region's
    /// end distance, falling back to a numbered title counted from 1.
    /// </summary>
    private static string RegionTitle(SaveManager save, bool bound, int region)
    {
        if (!bound) return "？";
        var battle = save.GetScenarioData(RegionRunSetupHelper.GetRegionEndDistance(region))?.GetBattleName();
        if (!string.IsNullOrEmpty(battle)) return battle;
        return DivineText.Format("map.regionNumber", region + 1);
    }

    /// <summary>
    /// Reapplies the heading, section numbers, side layouts and titles without rebuilding the
    /// markers. It does nothing while the screen is inactive.
    /// </summary>
    internal static void UpdateLabels(MinimapScreen screen, SaveManager save = null, List<MinimapSection> sections = null)
    {
        if (!SaveSlot.IsRegionDivine() || screen == null || !screen.gameObject.activeInHierarchy) return;
        save ??= AllGameManagers.Instance?.GetSaveManager();
        sections ??= Plugin.Field<List<MinimapSection>>(screen, "sections");
        if (save == null || sections == null) return;
        // While the heading is unknown, the search runs at most once every 30 frames.
        if (mapHeading == null && Time.frameCount - lastHeadingSearchFrame >= 30)
        {
            lastHeadingSearchFrame = Time.frameCount;
            TextMeshProUGUI fallback = null;
            foreach (var text in screen.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                // Text inside a section is never taken as the heading.
                if (text.GetComponentInParent<MinimapSection>() != null) continue;
                var value = text.text ?? string.Empty;
                // A text containing both fixed fragments is taken at once. Otherwise the largest
                // text of at least 30 points that contains either fragment becomes the fallback.
                if (value.Contains("天堂之门") && value.Contains("地图"))
                {
                    mapHeading = text;
                    break;
                }
                if (!value.Contains("地图") && !value.Contains("天堂之门")) continue;
                if (text.fontSize < 30f) continue;
                if (fallback == null || text.fontSize > fallback.fontSize) fallback = text;
            }
            // Only when the screen gives neither kind of match is the whole root hierarchy
            // searched, and then only active texts that contain both fragments count.
            if (mapHeading == null && fallback == null)
            {
                foreach (var text in screen.transform.root.GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    if (!text.gameObject.activeInHierarchy || text.GetComponentInParent<MinimapSection>() != null) continue;
                    var value = text.text ?? string.Empty;
                    if (value.Contains("天堂之门") && value.Contains("地图"))
                    {
                        mapHeading = text;
                        break;
                    }
                }
            }
            mapHeading ??= fallback;
            // The heading's text is saved before it is overwritten, for the non-divine restore in
            // SelectDisplayData.
            if (mapHeading != null) originalHeading = mapHeading.text;
        }
        if (mapHeading != null)
        {
            var headingLocalize = mapHeading.GetComponent<Localize>();
            // Localize is disabled so it stops driving the text, and the title is written only
            // when it differs.
            if (headingLocalize != null) headingLocalize.enabled = false;
            if (mapHeading.text != DivineText.Get("map.title")) TextMeshProHelper.SetTextSafe(mapHeading, DivineText.Get("map.title"));
        }
        var visited = save.GetVisitedRegions();
        var count = System.Math.Min(sections.Count, 10);
        for (var index = 0; index < count; index++)
        {
            var section = sections[index];
            var number = Plugin.Field<TextMeshProUGUI>(section, "sectionNumberLabel");
            var title = Plugin.Field<TextMeshProUGUI>(section, "sectionNameLabel");
            var expected = (index + 1).ToString();
            if (number != null)
            {
                var localize = number.GetComponent<Localize>();
                if (localize != null) localize.enabled = false;
                if (number.text != expected) TextMeshProHelper.SetTextSafe(number, expected);
            }
            if (title == null) continue;
            for (var branch = 0; branch < 2; branch++)
            {
                var layout = Plugin.Field<LayoutGroup>(section, branch == 0 ? "leftNodeLayout" : "rightNodeLayout");
                var rect = layout?.GetComponent<RectTransform>();
                // The finale section has no side layouts to fix.
                if (rect == null || index == 9) continue;
                FixSideLayout(rect, branch);
                DivineMinimapSideLayout.Rebuild(layout, false);
            }
            // Titles follow the same rules as Populate: start, finale, empty for second halves,
            // and otherwise the region title or a question mark.
            string value;
            if (index == 0) value = DivineText.Get("map.start");
            else if (index == 9) value = DivineText.Get("map.finalBoss");
            else if ((index - 1) % 2 == 1) value = string.Empty;
            else
            {
                var region = (index - 1) / 2;
                value = region < visited.Count ? RegionTitle(save, true, visited[region]) : "？";
            }
            var localizeTitle = title.GetComponent<Localize>();
            if (localizeTitle != null) localizeTitle.enabled = false;
            if (title.text != value) TextMeshProHelper.SetTextSafe(title, value);
            FixTitleLayout(title);
        }
    }
}
