/*
 * Shows a small tag on each card summary item whose card has essence slots, naming the essence's
 * source, and hides the tag otherwise. The Set postfix syncs the tag with the shown card, and the
 * Clear postfix passes null so the tag is hidden. The tag is looked up by name under the item's
 * layout group, so each item builds it at most once and reuses it later.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static DivineWar.EssenceFusion;

namespace DivineWar;

internal static class EssenceHistoryUI
{
    private const string TagName = "DivineEssenceHistoryTag";

    /// <summary>
    /// The method returns early if the item has no cardItemLayout field value. A null card or a
    /// card with no essence slots only deactivates an existing tag and never creates one.
    /// </summary>
    internal static void Sync(CardSummaryItem item, CardState card)
    {
        var layout = Plugin.Field<LayoutGroup>(
            item,
            "cardItemLayout");
        if (layout == null)
        {
            return;
        }
        var transform = layout.transform.Find(TagName) as RectTransform;
        if (card == null || !GetEssenceSlots(card, false).Any())
        {
            if (transform != null)
            {
                transform.gameObject.SetActive(false);
            }
            return;
        }

        var data = AllGameManagers.Instance
            ?.GetSaveManager()?.GetAllGameData();
        // When the source name cannot be resolved, the localized "unknown" text is used instead,
        // so the tag always has a label.
        var source = GetSourceName(card, data)
            ?? DivineText.Get("essence.unknown");
        // The tag is a fixed 168 by 24 layout element with a background image. Its text child is
        // stretched to fill it, inset 5 units left and right and 1 unit top and bottom.
        if (transform == null)
        {
            var created = new GameObject(
                TagName,
                typeof(RectTransform),
                typeof(Image),
                typeof(LayoutElement));
            transform = (RectTransform)created.transform;
            transform.SetParent(layout.transform, false);
            var element = created.GetComponent<LayoutElement>();
            element.preferredHeight = element.minHeight = 24f;
            element.preferredWidth = 168f;
            var image = created.GetComponent<Image>();
            image.color = new Color(0.25f, 0.10f, 0.34f, .96f);
            image.raycastTarget = false;
            var textObject = new GameObject(
                "Source",
                typeof(RectTransform),
                typeof(TextMeshProUGUI));
            var textRect = (RectTransform)textObject.transform;
            textRect.SetParent(transform, false);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(5f, 1f);
            textRect.offsetMax = new Vector2(-5f, -1f);
            var text = textObject.GetComponent<TextMeshProUGUI>();
            // The font is derived from the item's own name label font, so it can follow that
            // label.
            text.font = DivineFont.Get(
                Plugin.Field<TextMeshProUGUI>(item, "nameLabel")?.font);
            text.fontSize = 16f;
            text.fontSizeMin = 11f;
            text.fontSizeMax = 16f;
            // Auto-sizing shrinks long names from 16 down to 11 points on one line and cuts off
            // anything still too long with an ellipsis. Rich text is off, so markup in a name
            // shows as plain characters.
            text.enableAutoSizing = true;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.richText = false;
            text.alignment = TextAlignmentOptions.Center;
            text.color = new Color(.95f, .86f, 1f);
            text.raycastTarget = false;
        }
        // The text is rewritten on every sync because the item may now show a different card than
        // when the tag was built.
        transform!.GetComponentInChildren<TMP_Text>().text =
            DivineText.Format("essence.source", source);
        transform.gameObject.SetActive(true);
        // Moving the tag to the first sibling puts it at the top of the layout, and the bottom
        // padding is set each time it is shown.
        transform.SetAsFirstSibling();
        layout.padding.bottom = 3;
    }
}

[HarmonyLib.HarmonyPatch(
    typeof(CardSummaryItem),
    nameof(CardSummaryItem.Set),
    typeof(CardSummaryItem.Data))]
internal static class ShowHistoryEssenceTag
{
    private static void Postfix(
        CardSummaryItem __instance,
        CardSummaryItem.Data data)
    {
        EssenceHistoryUI.Sync(__instance, data.cardState);
    }
}

[HarmonyLib.HarmonyPatch(
    typeof(CardSummaryItem),
    nameof(CardSummaryItem.Clear))]
internal static class ClearHistoryEssenceTag
{
    private static void Postfix(CardSummaryItem __instance)
    {
        EssenceHistoryUI.Sync(__instance, null);
    }
}
