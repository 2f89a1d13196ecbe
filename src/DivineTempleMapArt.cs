/*
 * Draws custom temple artwork on map nodes during Divine runs and marks spent temples. After
 * MapNodeUI.Set, the Postfix adds or reuses named child images for a stone base and the temple
 * art, creates a hidden "used" text marker once, and hides the native icon. After
 * MapNodeUI.RefreshState, RefreshDivineTempleMapArt finds those children by name, tints them and
 * shows the marker once the temple counts as visited. Sprites come from PNG files in an assets
 * folder next to the plugin assembly, loaded on first request and cached in static fields, and
 * GetDataIcon serves the same cached sprites to other callers.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace DivineWar
{
    [HarmonyPatch(typeof(MapNodeUI), "Set")]
    internal static class DivineTempleMapArt
    {
        private const string ChildName = "DivineTempleMapArt";
        private const string BaseChildName = "DivineTempleStoneBase";
        private const string UsedChildName = "DivineTempleUsedMarker";
        private static Sprite templeSprite, sanctuarySprite, sanctuaryPreviewSprite, sanctuaryMiniSprite,
            templeMiniSprite, boonSprite, hoardSprite, boonMiniSprite, hoardMiniSprite, baseSprite;
        private static bool templeLoadAttempted, sanctuaryLoadAttempted, sanctuaryPreviewLoadAttempted, sanctuaryMiniLoadAttempted,
            templeMiniLoadAttempted, boonLoadAttempted, hoardLoadAttempted, boonMiniLoadAttempted, hoardMiniLoadAttempted, baseLoadAttempted;

        /// <summary>
        /// Each sprite has its own cache field and attempt flag passed by ref; the flag is set
        /// before loading, so a missing or undecodable file is tried only once and later calls
        /// return null without touching the disk again.
        /// </summary>
        private static Sprite GetSprite(string name, ref Sprite cached, ref bool attempted, bool trimAlpha = false)
        {
            if (attempted) return cached;
            attempted = true;
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "assets", name);
            if (!File.Exists(path)) { Plugin.Log("Divine temple map art missing: " + path); return null; }
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))) return null;
            texture.name = name;
            var rect = new Rect(0f, 0f, texture.width, texture.height);
            if (trimAlpha)
            {
                // Removing the sprite's transparent margin keeps every minimap node exactly centred.
                Color32[] pixels = texture.GetPixels32();
                int left = texture.width, right = 0, bottom = texture.height, top = 0;
                for (int y = 0; y < texture.height; y++)
                    for (int x = 0; x < texture.width; x++)
                        if (pixels[y * texture.width + x].a > 32) { left = Math.Min(left, x); right = Math.Max(right, x); bottom = Math.Min(bottom, y); top = Math.Max(top, y); }
                if (right >= left && top >= bottom) rect = new Rect(left, bottom, right - left + 1, top - bottom + 1);
            }
            // The sprite pivot is centred at 100 pixels per unit, and the assignment stores it in
            // the caller's cache field.
            return cached = Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Minimap requests get the small icons and others get the full art; only the sanctuary
        /// minimap icon is alpha-trimmed. Spell overhead art here is a different file and cache
        /// from the sanctuary art drawn on map nodes. Kinds other than the four listed give null.
        /// </summary>
        internal static Sprite GetDataIcon(TempleKind kind, bool minimap)
        {
            if (kind == TempleKind.Spell)
                return minimap
                    ? GetSprite("Icon_MiniMap_Sanctuary.png", ref sanctuaryMiniSprite, ref sanctuaryMiniLoadAttempted, true)
                    : GetSprite("POI-sanctuary-overhead.png", ref sanctuaryPreviewSprite, ref sanctuaryPreviewLoadAttempted);
            if (kind == TempleKind.Unit)
                return minimap
                    ? GetSprite("Icon_MiniMap_PactTemple.png", ref templeMiniSprite, ref templeMiniLoadAttempted)
                    : GetSprite("POI-temple.png", ref templeSprite, ref templeLoadAttempted);
            if (kind == TempleKind.Boon)
                return minimap
                    ? GetSprite("Icon_MiniMap_TitansCoins.png", ref boonMiniSprite, ref boonMiniLoadAttempted)
                    : GetSprite("POI_titanscoins.png", ref boonSprite, ref boonLoadAttempted);
            if (kind == TempleKind.Hoard)
                return minimap
                    ? GetSprite("Icon_MiniMap_TitansBoon.png", ref hoardMiniSprite, ref hoardMiniLoadAttempted)
                    : GetSprite("POI-titansboon.png", ref hoardSprite, ref hoardLoadAttempted);
            return null;
        }

        /// <summary>
        /// A child is found by name and reused, so repeated Set calls on the same node do not stack
        /// images. Position and size are applied only when the child is first created; sprite,
        /// raycast and sibling order are refreshed on every call.
        /// </summary>
        private static GameObject ShowImage(MapNodeUI node, string name, Sprite imageSprite, Vector2 position, Vector2 size, bool behind)
        {
            Transform existing = node.transform.Find(name);
            GameObject imageObject;
            if (existing == null)
            {
                imageObject = new GameObject(name, typeof(RectTransform), typeof(Image));
                var rect = imageObject.GetComponent<RectTransform>();
                rect.SetParent(node.transform, false);
                var centre = new Vector2(0.5f, 0.5f);
                rect.anchorMin = centre; rect.anchorMax = centre; rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = position; rect.sizeDelta = size;
                // Images placed behind are not raycast targets, so clicks pass through them to the
                // node.
                imageObject.GetComponent<Image>().raycastTarget = !behind;
            }
            else imageObject = existing.gameObject;
            var image = imageObject.GetComponent<Image>();
            image.sprite = imageSprite;
            image.raycastTarget = !behind; imageObject.SetActive(true);
            // First sibling draws beneath the node's other graphics, last sibling draws over them.
            if (behind) imageObject.transform.SetAsFirstSibling(); else imageObject.transform.SetAsLastSibling();
            return imageObject;
        }

        private static void Postfix(MapNodeUI __instance, MapNodeData data)
        {
            Transform existing = __instance.transform.Find(ChildName);
            Transform existingBase = __instance.transform.Find(BaseChildName);
            Transform usedMarker = __instance.transform.Find(UsedChildName);
            // Nodes can be set again with other data, so art left from an earlier temple is hidden
            // when the mode is not Divine or the data is not a temple.
            if (!Plugin.IsDivine || !(data is TempleNodeData temple))
            {
                if (existing != null) existing.gameObject.SetActive(false);
                if (existingBase != null) existingBase.gameObject.SetActive(false);
                if (usedMarker != null) usedMarker.gameObject.SetActive(false);
                return;
            }
            Sprite imageSprite = temple.Kind == TempleKind.Boon
                ? GetSprite("POI_titanscoins.png", ref boonSprite, ref boonLoadAttempted)
                : temple.Kind == TempleKind.Hoard
                    ? GetSprite("POI-titansboon.png", ref hoardSprite, ref hoardLoadAttempted)
                    : temple.Kind == TempleKind.Spell
                        ? GetSprite("POI-sanctuary.png", ref sanctuarySprite, ref sanctuaryLoadAttempted)
                        : GetSprite("POI-temple.png", ref templeSprite, ref templeLoadAttempted);
            // Without art the native node icon stays visible and nothing is added.
            if (imageSprite == null) return;
            Sprite baseImage = GetSprite("POI_Map_Portal_Structure.png", ref baseSprite, ref baseLoadAttempted);
            // The stone base sits 16 units below the centre and behind; the temple art goes 12
            // units above the centre and in front.
            if (baseImage != null) ShowImage(__instance, BaseChildName, baseImage, new Vector2(0f, -16f), new Vector2(180f, 189f), true);
            var art = ShowImage(__instance, ChildName, imageSprite, new Vector2(0f, 12f), new Vector2(135f, 104f), false);
            art.GetComponent<Image>().color = Color.white;
            if (usedMarker == null)
            {
                GameObject markerObject = new GameObject(UsedChildName, typeof(RectTransform), typeof(TextMeshProUGUI));
                var markerRect = markerObject.GetComponent<RectTransform>();
                markerRect.SetParent(__instance.transform, false);
                var centre = new Vector2(0.5f, 0.5f);
                markerRect.anchorMin = centre; markerRect.anchorMax = centre; markerRect.pivot = new Vector2(0.5f, 0.5f);
                markerRect.anchoredPosition = new Vector2(0f, -72f);
                markerRect.sizeDelta = new Vector2(120f, 28f);
                var title = markerObject.GetComponent<TextMeshProUGUI>();
                title.font = DivineFont.Get(); title.fontSize = 22f; title.fontStyle = FontStyles.Bold;
                title.alignment = TextAlignmentOptions.Center; title.color = new Color(0.93f, 0.85f, 1f);
                title.raycastTarget = false; title.text = DivineText.Get("common.used");
                // The marker starts hidden; the RefreshState patch shows it when the temple is
                // visited.
                markerObject.SetActive(false);
            }
            // The native icon is read through Plugin.Field by name and hidden so it does not draw
            // over the custom art.
            var icon = Plugin.Field<MapNodeIcon>(__instance, "icon");
            if (icon != null) icon.gameObject.SetActive(false);
        }
    }

    [HarmonyPatch(typeof(MapNodeUI), "RefreshState")]
    internal static class RefreshDivineTempleMapArt
    {
        private static void Postfix(MapNodeUI __instance, MapNodeUI.RefreshStateData stateData)
        {
            // The child names searched below repeat the constants of DivineTempleMapArt and must
            // match them.
            if (!(Plugin.IsDivine && __instance.GetData() is TempleNodeData temple)) return;
            Transform markerTransform = __instance.transform.Find("DivineTempleMapArt");
            if (markerTransform == null) return;
            Image image = markerTransform.GetComponent<Image>();
            if (image == null) return;
            RewardState.Location location = __instance.GetLocation();
            // Unit and Spell temples count as used only after the run has moved past the node's
            // distance. A null location or save manager keeps them unused. Boon and Hoard temples
            // count as soon as they are visited.
            bool visitedTemple = temple.HasBeenVisited(location, stateData.saveManager) &&
                (temple.Kind != TempleKind.Unit && temple.Kind != TempleKind.Spell ||
                    location != null && stateData.saveManager != null &&
                    stateData.saveManager.GetCurrentDistance() > location.Distance);
            // Visited temples are dimmed to translucent grey-violet, activatable ones are full
            // white, and any other state gets a lighter grey; the base copies the same tint.
            image.color = visitedTemple ? new Color(0.42f, 0.38f, 0.48f, 0.76f) : __instance.CanActivate ? Color.white : new Color(0.75f, 0.75f, 0.8f, 0.85f);
            Transform baseTransform = __instance.transform.Find("DivineTempleStoneBase");
            if (baseTransform != null) baseTransform.GetComponent<Image>().color = image.color;
            Transform usedTransform = __instance.transform.Find("DivineTempleUsedMarker");
            if (usedTransform != null) usedTransform.gameObject.SetActive(visitedTemple);
        }
    }
}
