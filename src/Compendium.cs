/*
 * Harmony postfixes that add an essence view to the compendium's card section and draw essence
 * information onto cards. After the compendium initializes, the view toggle is attached beside the
 * search filter. After each card text update, a card gets a source nameplate whenever a fused
 * source name exists. It also gets a shaded overlay with the essence preview or unavailable reason
 * when the essence view shows that card. Overlay and nameplate are created on first need, found
 * again by name on later calls, and only hidden, never destroyed. Deck-screen activation changes
 * replay the text update for cards that already carry an overlay.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace DivineWar
{
    [HarmonyPatch(typeof(CompendiumSectionCards), nameof(CompendiumSectionCards.InitializeImpl))]
    static class CompendiumEssenceViewToggle
    {
        /// <summary>
        /// Runs after the card section initializes. It does nothing when the private filter toolbar
        /// field is null, and attaches the toggle only when the search filter UI resolves to a
        /// RectTransform.
        /// </summary>
        static void Postfix(CompendiumSectionCards __instance, FilterToolbar ___filterToolbar)
        {
            if (___filterToolbar == null) return;
            var parent = Plugin.Field<SearchFilterUI>(___filterToolbar, "searchFilterUI")
                ?.transform as RectTransform;
            if (parent != null) EssenceViewController.Attach(__instance, parent);
        }
    }


    [HarmonyPatch(typeof(CardUI), nameof(CardUI.UpdateTextContent))]
    static class RenderEssenceCardText
    {
        /// <summary>
        /// Nameplate sprite built on first use and then shared by every card for the rest of the
        /// session.
        /// </summary>
        static Sprite essenceNameplate;

        /// <summary>
        /// Acts only on cards that already have an overlay. It hides the overlay when the card is
        /// being deactivated, when the essence view does not show the card, or when there is no
        /// card state. Otherwise it reruns UpdateTextContent with the card's current statistics,
        /// which runs this class's Postfix again to refresh the overlay.
        /// </summary>
        internal static void SyncAfterDeckActivation(CardUI ui, bool active)
        {
            var existing = ui.transform.Find(EssenceViewController.OverlayName);
            if (existing == null) return;
            if (!active || !EssenceViewController.Shows(ui, ui.GetCardState()))
            {
                existing.gameObject.SetActive(false);
                return;
            }
            var card = ui.GetCardState();
            if (card == null)
            {
                existing.gameObject.SetActive(false);
                return;
            }
            // Game can reactivate a sibling deck-slot panel after Compendium's
            // post-activation refresh. Replay only ours: this avoids a global
            // card-pool rebuild and cannot synchronously recurse into deck UI.
            ui.UpdateTextContent(card, Plugin.Field<CardStatistics>(ui, "currentCardStats"), false);
        }

        /// <summary>
        /// Paints a 256×40 plaque pixel by pixel. Texture rows count from the bottom, so rows below
        /// 6 and above 33 trim the corners into bevels. At y = 0 or y = 39, cut = 12 and 12 pixels
        /// are cleared on each side, while rows 6 to 33 keep the full width.
        /// </summary>
        static Sprite EssenceNameplate()
        {
            if (essenceNameplate != null) return essenceNameplate;
            var texture = new Texture2D(256, 40, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 40; y++)
            {
                int cut = y > 33 ? (y - 33) * 2 : y < 6 ? (6 - y) * 2 : 0;
                for (int x = 0; x < 256; x++)
                {
                    if (x < cut || x >= 256 - cut) { texture.SetPixel(x, y, Color.clear); continue; }
                    // Distance in pixels to the nearer bevelled side edge of this row, used to
                    // choose the border bands.
                    int nearestFacet = Math.Min(x - cut, 256 - cut - 1 - x);
                    // n runs from 0 at the centre column to 1 at the edges, so the base purple is
                    // brightest in the middle: at x = 128 it is (0.29, 0.09, 0.35).
                    var n = Mathf.Abs(x - 128f) / 128f;
                    var c = new Color(0.20f + ((1 - n) * 0.09f), 0.065f + (1 - n) * 0.025f,
                        0.25f + (1 - n) * 0.10f, 0.98f);
                    // Order matters here. Rows 8 and 9 become a gold band even across the borders.
                    // Then the top three rows and the outer two pixels get the light border, and
                    // the next six pixels a darker rim. Rows 32 to 36 fade toward pinkish purple,
                    // with y = 36 blended 5/9 of the way.
                    if (y == 8 || y == 9) c = new Color(0.72f, 0.48f, 0.25f, 1f);
                    else if (y >= 37 || nearestFacet < 2) c = new Color(0.58f, 0.29f, 0.65f, 1f);
                    else if (nearestFacet < 8)
                        c = new Color(0.32f, 0.12f, 0.46f, 1f);
                    else if (y > 31) c = Color.Lerp(c, new Color(0.43f, 0.18f, 0.49f, 1f),
                        (y - 31f) / 9f);
                    texture.SetPixel(x, y, c);
                }
            }
            // SetPixel changes reach the GPU only after Apply.
            texture.Apply();
            essenceNameplate = Sprite.Create(texture,
                new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100f);
            return essenceNameplate;
        }

        /// <summary>
        /// The source nameplate is refreshed first for any card with a frame, whether or not the
        /// essence view is on. The overlay is then hidden unless all of these hold: the view shows
        /// this card, its essence resolves, and either an upgrade can be built from save data or
        /// the definition carries an unavailable reason.
        /// </summary>
        static void Postfix(CardUI __instance, CardState cardState)
        {
            var overlay = __instance.transform.Find(EssenceViewController.OverlayName);
            var frame = Plugin.Field<CardFrameUI>(__instance, "_cardFrame");
            if (frame != null) UpdateSourceNameplate(frame, cardState);
            if (frame == null || !EssenceViewController.Shows(__instance, cardState))
            {
                if (overlay != null) overlay.gameObject.SetActive(false);
                return;
            }

            var definition = Plugin.Essences.Resolve(cardState);
            if (definition == null) { if (overlay != null) overlay.gameObject.SetActive(false); return; }
            var gameData = GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetSaveManager()?.GetAllGameData();
            // With no save data there is no upgrade, so only a definition with an unavailable
            // reason still shows.
            var upgrade = gameData == null ? null : EssenceFusion.CreateUpgradeData(definition,
                cardState, gameData);
            if (upgrade == null && definition.unavailableReason == null)
            {
                if (overlay != null) overlay.gameObject.SetActive(false);
                return;
            }

            // An unavailable reason replaces the preview outright, so BuildPreviewText is reached
            // only with a non-null upgrade.
            var text = definition.unavailableReason ?? BuildPreviewText(cardState, definition, upgrade);
            if (overlay == null)
            {
                // Built once per card UI and found by name afterwards. It is a full-card shade
                // that ignores raycasts, so clicks still reach the card.
                var overlayObject = new GameObject(EssenceViewController.OverlayName, typeof(RectTransform), typeof(UnityEngine.UI.Image));
                overlay = overlayObject.transform;
                var overlayRect = (RectTransform)overlay;
                overlayRect.SetParent(__instance.transform, false);
                overlayRect.anchorMin = Vector2.zero; overlayRect.anchorMax = Vector2.one;
                overlayRect.offsetMin = overlayRect.offsetMax = Vector2.zero;
                var shade = overlayObject.GetComponent<UnityEngine.UI.Image>();
                shade.color = new Color(0.06f, 0.03f, 0.12f, 0.82f);
                shade.raycastTarget = false;

                var textObject = new GameObject("Essence effect", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
                var textRect = (RectTransform)textObject.transform;
                textRect.SetParent(overlayRect, false);
                // Stop above the card footer so enlarged effect text sits beside
                // its ordinary mana icon instead of colliding with that sprite.
                textRect.anchorMin = new Vector2(.09f, .53f); textRect.anchorMax = new Vector2(.91f, .94f);
                textRect.offsetMin = textRect.offsetMax = Vector2.zero;
                var label = textObject.GetComponent<TMPro.TextMeshProUGUI>();
                label.fontSize = 21f;
                label.enableAutoSizing = true; label.fontSizeMin = 13f; label.fontSizeMax = 21f;
                label.alignment = TMPro.TextAlignmentOptions.Center;
                label.color = Color.white;
                label.raycastTarget = false;
                // Font and sprite asset follow the card's monster name label so the stat sprite
                // tags in the preview resolve; the default TMP sprite asset is used when that
                // label has none.
                TMPro.TMP_Text original = Plugin.Field<TMPro.TMP_Text>(frame, "nameLabelMonster");
                label.font = DivineFont.Get(original?.font);
                label.spriteAsset = DivineTextIcons.For(original?.spriteAsset ??
                    TMPro.TMP_Settings.defaultSpriteAsset);
            }
            // As the last sibling, the overlay renders on top of the card's other children.
            overlay.gameObject.SetActive(true); overlay.SetAsLastSibling();
            // Anchors are reapplied on every refresh so a reused overlay ends with the same text
            // area as a newly built one.
            var overlayTextRect = overlay.Find("Essence effect") as RectTransform;
            if (overlayTextRect != null)
            {
                overlayTextRect.anchorMin = new Vector2(.09f, .53f);
                overlayTextRect.anchorMax = new Vector2(.91f, .94f);
                overlayTextRect.offsetMin = overlayTextRect.offsetMax = Vector2.zero;
            }
            overlay.GetComponentInChildren<TMPro.TMP_Text>().text = text;
        }

        /// <summary>
        /// Builds up to two lines, a stat line and an effect line. Zero stats are skipped and cost
        /// reduction is negated. For example, damage 3, HP -2 and cost reduction 1 give +3, -2 and
        /// -1, each followed by its sprite tag and joined by two spaces.
        /// </summary>
        static string BuildPreviewText(CardState card, EssenceDefinition definition, CardUpgradeData upgrade)
        {
            var stats = new List<string>();
            void AddStat(int value, string icon)
            {
                if (value != 0) stats.Add((value > 0 ? "+" : "") + value + "<sprite name=\"" + icon + "\">");
            }
            AddStat(upgrade.GetBonusDamage(), "Attack");
            AddStat(upgrade.GetBonusHP(), "Health");
            AddStat(upgrade.GetBonusSize(), "Capacity");
            AddStat(-upgrade.GetCostReduction(), "Ember");
            var lines = new List<string>();
            if (stats.Count > 0) lines.Add(string.Join("  ", stats));
            // Reviewed definitions use only their curated text, even when that text is empty.
            string generated = definition.reviewed
                ? EssenceFusion.GetReviewedPreviewText(definition, upgrade) : "";
            // A valid empty curated answer means the fusion deliberately has no
            // readable mechanical suffix. Do not call the generic card API on the
            // captured donor text just to replace that truthful spacer.
            if (string.IsNullOrWhiteSpace(generated) && !definition.reviewed)
            {
                // Errors from the card API are logged, and the preview carries on with whatever
                // text remains.
                try { upgrade.GetCardText(out generated, card, (RelicManager)null, (SaveManager)null, true, false); }
                catch (Exception error) { Plugin.Error(error); }
                // Only source essences fall back to the ordinary card text; an
                // external essence keeps its empty effect text.
                if (string.IsNullOrWhiteSpace(generated) && !(definition.externalSource != null))
                {
                    var managers = GameObjectUtil.OrNull(AllGameManagers.Instance);
                    generated = card.GetCardText(managers?.GetCardStatistics(),
                        managers?.GetSaveManager(), true);
                }
            }
            // When both the stat line and the effect text are empty, the result is the empty
            // string.
            if (!string.IsNullOrWhiteSpace(generated)) lines.Add(generated);
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Adds or refreshes a plaque above the card's nameplates showing "+ " and the fused source
        /// name; an empty name hides an existing plaque. Save data may be null here and is passed
        /// on as is.
        /// </summary>
        static void UpdateSourceNameplate(CardFrameUI frame, CardState card)
        {
            var nameplates = Plugin.Field<Transform>(frame, "nameplatesTransform");
            if (nameplates == null) return;
            var label = nameplates.Find("DivineEssenceNameplate") as RectTransform;
            var gameData = GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetSaveManager()?.GetAllGameData();
            string sourceName = EssenceFusion.GetSourceName(card, gameData);
            if (string.IsNullOrEmpty(sourceName))
            {
                if (label != null) label.gameObject.SetActive(false);
                return;
            }
            if (label == null)
            {
                var box = new GameObject("DivineEssenceNameplate", typeof(RectTransform), typeof(UnityEngine.UI.Image));
                label = (RectTransform)box.transform;
                label.SetParent(nameplates, false);
                label.anchorMin = label.anchorMax = new Vector2(.5f, .5f);
                var parent = nameplates as RectTransform;
                // Width follows the nameplate area less 12 units, never below 220, or 260 when
                // that area has no RectTransform; the plaque is 34 high and sits 42 units above
                // centre.
                label.sizeDelta = new Vector2(parent == null ? 260f : Mathf.Max(220f, parent.rect.width - 12f), 34f);
                label.anchoredPosition = new Vector2(0f, 42f);
                var plaque = box.GetComponent<UnityEngine.UI.Image>();
                var original = Plugin.Field<TMPro.TMP_Text>(frame, "nameLabelMonster");
                plaque.sprite = EssenceNameplate();
                plaque.type = UnityEngine.UI.Image.Type.Simple;
                plaque.preserveAspect = false;
                plaque.color = Color.white;
                plaque.raycastTarget = false;
                var textObject = new GameObject("Source", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
                var text = (RectTransform)textObject.transform;
                text.SetParent(label, false);
                // Text fills the plaque from 25% of its height upward, above the gold band the
                // sprite paints at rows 8 and 9 of 40, which spans 20% to 25%.
                text.anchorMin = new Vector2(.06f, .25f);
                text.anchorMax = new Vector2(.94f, 1f);
                text.offsetMin = text.offsetMax = Vector2.zero;
                var source = textObject.GetComponent<TMPro.TextMeshProUGUI>();
                source.alignment = TMPro.TextAlignmentOptions.Center;
                source.fontSize = 17f;
                source.enableAutoSizing = true; source.fontSizeMin = 13f; source.fontSizeMax = 17f;
                source.color = new Color(1f, .93f, .97f);
                source.outlineColor = new Color(.06f, .03f, .08f);
                source.outlineWidth = .14f;
                source.raycastTarget = false;
                if (original != null) { source.font = DivineFont.Get(original.font); source.fontStyle = original.fontStyle | TMPro.FontStyles.Bold; }
            }
            label.gameObject.SetActive(true);
            // As the first sibling, the plaque draws behind the frame's other nameplate children.
            label.SetAsFirstSibling();
            label.GetComponentInChildren<TMPro.TMP_Text>().text = "+ " + sourceName;
        }
    }


    [HarmonyPatch(typeof(CardUI), nameof(CardUI.SetCardActiveInDeckScreen))]
    static class ResetPooledEssenceOverlay
    {
        /// <summary>
        /// Keeps an existing essence overlay in step with the card's deck-screen activation.
        /// </summary>
        static void Postfix(CardUI __instance, bool active)
        {
            RenderEssenceCardText.SyncAfterDeckActivation(__instance, active);
        }
    }
}
