/*
 * Builds the grafted-equipment card state that a donor card's spawned character would carry, and
 * attaches it to an upgrade preview while a temple selection is active. The Harmony postfix runs
 * after CardManager.GetUpgradedCardState and passes the result to Preview only when the
 * selection's save and run id match the call. Preview checks its preconditions, then asks Prepare
 * for a fresh state. Prepare either carries over the upgrades of a graft the donor already holds
 * or, when it has none, applies relic modifiers.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DivineWar;

internal static class EssenceGrafts
{
    /// <summary>
    /// Returns null when the donor's spawn character data has no grafted equipment. Otherwise the
    /// returned state is always newly built from that equipment data.
    /// </summary>
    internal static CardState Prepare(
        SaveManager save,
        RelicManager? relics,
        CardState donor)
    {
        var effectiveData = donor.GetSpawnCharacterData()?.GetGraftedEquipment();
        if (effectiveData == null)
        {
            return null!;
        }
        var ownState = donor.GetCardStateModifiers()
            .GraftedEquipmentCardState;
        var ownData = ownState == null
            ? null
            : save.GetAllGameData()
                .FindCardData(ownState.GetCardDataID());
        // The stored graft counts as the same equipment if the ids match, or if the name keys
        // match, or if the names match. Empty name keys and empty names never count as a match.
        var sameData = ownData != null
            && (ownData.GetID() == effectiveData.GetID()
                || (!string.IsNullOrEmpty(ownData.GetNameKey())
                    && ownData.GetNameKey()
                        == effectiveData.GetNameKey())
                || (!string.IsNullOrEmpty(ownData.GetName())
                    && ownData.GetName()
                        == effectiveData.GetName()));

        var state = new CardState(effectiveData, save, true, false);
        // A matching graft keeps its temporary and permanent upgrades. Relic modifiers are applied
        // only when there is nothing to copy, and Preview passes null relics, so previews skip
        // them.
        if (sameData)
        {
            state.CopyTemporaryUpgrades(
                ownState!.GetTemporaryCardStateModifiers(),
                save.GetAllGameData(),
                save,
                null);
            state.CopyPermanentUpgrades(
                ownState.GetCardStateModifiers(),
                save.GetAllGameData(),
                save,
                null);
        }
        else
        {
            relics?.ApplyCardStateModifiers(state, true);
        }
        return state;
    }

    internal static bool Preview(
        CardState original,
        CardState preview,
        CardState donor,
        SaveManager save,
        bool? sourceGraft = null)
    {
        // The donor's essence must be in the preview's slots. Neither the original card nor its
        // spawn data may already carry a graft. An explicit sourceGraft argument overrides the
        // resolved essence's flag.
        var applies = save != null
                      && donor != null
                      && original != null
                      && preview != null
                      && !ReferenceEquals(original, preview)
                      && !ReferenceEquals(original, donor)
                      && (sourceGraft ?? Plugin.Essences.Resolve(donor)?.sourceGraft == true)
                      && original.GetCardStateModifiers()
                          .GraftedEquipmentCardState == null
                      && original.GetSpawnCharacterData()
                          ?.GetGraftedEquipment() == null
                      && EssenceFusion.GetEssenceSlots(preview, true)
                          .Any(essence =>
                              essence.cardId
                              == donor.GetCardDataID());
        if (!applies)
        {
            return false;
        }
        var state = Prepare(save, null, donor);
        if (state == null)
        {
            return false;
        }
        // The property is set through reflection rather than a direct assignment. The damage and
        // body text are then refreshed so the preview shows the graft's effect.
        AccessTools.Property(typeof(CardStateModifiers), nameof(CardStateModifiers.GraftedEquipmentCardState))
            .SetValue(preview.GetCardStateModifiers(), state);
        preview.UpdateDamageText();
        preview.UpdateCardBodyText(null!);
        return true;
    }
}

[HarmonyLib.HarmonyPatch(
    typeof(CardManager),
    nameof(CardManager.GetUpgradedCardState),
    typeof(CardData),
    typeof(CardState),
    typeof(CardUpgradeState),
    typeof(SaveManager),
    typeof(AllGameData),
    typeof(bool))]
internal static class PreviewFusedGraftedEquipment
{
    private static void Postfix(
        CardState sourceCardState,
        SaveManager saveManager,
        bool forcePurified,
        CardState __result)
    {
        // This does nothing for purified upgrades, when no donor is selected, or when the save
        // object or run id differ from those captured by TempleSelection.
        if (!Plugin.IsDivine || forcePurified
            || TempleSelection.ActiveDonor == null
            || !ReferenceEquals(
                TempleSelection.ActiveSave,
                saveManager)
            || Plugin.RunId(saveManager)
                != TempleSelection.ActiveRunId)
        {
            return;
        }
        EssenceGrafts.Preview(
            sourceCardState,
            __result,
            TempleSelection.ActiveDonor,
            saveManager,
            TempleSelection.ActiveIsGraft);
    }
}
