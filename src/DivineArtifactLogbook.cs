/*
 * Adds a toggle button to the compendium blessings section that switches the relic lists between
 * divine artifacts and all other relics. Harmony hooks on the section's InitializeImpl attach this
 * component once and refresh its label. A prefix on CompendiumRelicCollection.Set filters each
 * collection's relics by the toggle state. Clicking flips showingDivine, hides tooltips and
 * re-runs InitializeImpl through reflection, so every collection is set again through the filter.
 */
namespace DivineWar;
#pragma warning disable IDE0060

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ShinyShoe;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

sealed class DivineArtifactLogbook : MonoBehaviour {
    TMP_Text label;
    bool showingDivine;
    /// <summary>
    /// Cached handle to the section's initializer, invoked on each toggle to rebuild the lists.
    /// </summary>
    static readonly MethodInfo Refresh = AccessTools.Method(typeof(CompendiumSectionBlessings), "InitializeImpl");

    [HarmonyPatch(typeof(CompendiumSectionBlessings), "InitializeImpl")]
    static class BuildFilter {
        static void Prefix(CompendiumSectionBlessings __instance, TextMeshProUGUI ___countLabel) {
            // The button is anchored to the count label's parent. Without a RectTransform parent,
            // no component is added, so no filtering happens either.
            if (___countLabel == null || ___countLabel.transform.parent is not RectTransform meter) return;
            // The component check stops repeated initialization from adding a second component and
            // button.
            if (!__instance.GetComponent<DivineArtifactLogbook>())
                __instance.gameObject.AddComponent<DivineArtifactLogbook>().Build(__instance, meter, ___countLabel);
        }
        static void Postfix(CompendiumSectionBlessings __instance, List<CompendiumRelicCollection> ___collectionUIs) {
            var filter = __instance.GetComponent<DivineArtifactLogbook>();
            if (filter == null) return;
            filter.UpdateLabel();
            // Collections the filter leaves with no relics are cleared.
            foreach (var collection in ___collectionUIs) if (collection.NumRelicsTotal == 0) collection.Clear();
        }
    }
    [HarmonyPatch(typeof(CompendiumRelicCollection), nameof(CompendiumRelicCollection.Set))]
    static class FilterCollection {
        static void Prefix(CompendiumRelicCollection __instance, ref CompendiumRelicCollection.Data data) {
            // Passing true lets the lookup find the owning section even while objects are
            // inactive.
            var section = __instance.GetComponentInParent<CompendiumSectionBlessings>(true);
            var filter = section?.GetComponent<DivineArtifactLogbook>();
            if (filter == null || data.relics == null) return;
            // Null relics are dropped in both modes; the rest are kept only if their divine status
            // matches the toggle.
            data.relics = data.relics.Where(relic => relic != null &&
                    DivineArtifactPolicy.IsDivine(relic.GetID()) == filter.showingDivine)
                .ToList();
        }
    }
    void Build(CompendiumSectionBlessings section, RectTransform meter, TextMeshProUGUI sample) {
        var button = new GameObject("DivineArtifactLogbookFilter", typeof(RectTransform), typeof(LayoutElement), typeof(Image), typeof(GameUISelectableButton));
        button.layer = meter.gameObject.layer;
        var buttonTransform = (RectTransform)button.transform;
        buttonTransform.SetParent(meter, false);
        // Anchoring at the meter's bottom center with a top pivot makes the button hang below the
        // meter at a Y of 0.
        buttonTransform.anchorMin = buttonTransform.anchorMax = new(.5f, 0);
        buttonTransform.pivot = new(.5f, 1);
        var placement = Plugin.UiLayout.Get("compendiumArtifactFilter", false);
        buttonTransform.anchoredPosition = new(placement.X, placement.Y);
        buttonTransform.sizeDelta = new(placement.Width, placement.Height);
        // ignoreLayout keeps any layout group on the meter from moving or resizing the button.
        button.GetComponent<LayoutElement>().ignoreLayout = true;
        var image = button.GetComponent<Image>();
        image.color = new(0.44f, 0.3f, 0.19f, 1);
        var selectable = button.GetComponent<GameUISelectableButton>();
        selectable.targetGraphic = image;
        selectable.onClick.AddListener(() => {
            showingDivine = !showingDivine;
            CoreSignals.HideAllTooltips.Dispatch();
            Refresh!.Invoke(section, null);
        });
        var labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        labelObject.layer = button.layer;
        var labelTransform = (RectTransform)labelObject.transform;
        labelTransform.SetParent(buttonTransform, false);
        labelTransform.anchorMin = Vector2.zero;
        labelTransform.anchorMax = Vector2.one;
        labelTransform.offsetMin = new(6, 0);
        labelTransform.offsetMax = new(-6, 0);
        label = labelObject.GetComponent<TextMeshProUGUI>();
        label.font = DivineFont.Get(sample.font);
        label.alignment = TextAlignmentOptions.Center;
        label.color = Color.white;
        // Disabling raycasts on the label lets clicks reach the button's image.
        label.raycastTarget = false;
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Ellipsis;
        // Auto-sizing shrinks text between the layout's max and min sizes before the ellipsis
        // applies.
        label.enableAutoSizing = true;
        label.fontSize = label.fontSizeMax = placement.FontSize;
        label.fontSizeMin = placement.MinFontSize;
        UpdateLabel();
    }
    void UpdateLabel() {
        if (label == null) return;
        label.text = DivineText.Format("artifactLogbook.showing",
            showingDivine ? DivineText.Get("artifactLogbook.divine")
                          : DivineText.Get("artifactLogbook.other"));
    }
    /// <summary>
    /// Subscribing on enable and unsubscribing on disable refreshes the text on language change
    /// without leaving a listener on a disabled object.
    /// </summary>
    void OnEnable() { CoreSignals.LanguageChanged.AddListener(UpdateLabel); UpdateLabel(); }
    void OnDisable() => CoreSignals.LanguageChanged.RemoveListener(UpdateLabel);
}
