/*
 * Runs the essence-fusion temple service as two deck screens, and patches DeckScreen so the second
 * screen commits the fusion. Start registers a completion handler and then opens a donor screen.
 * When that screen closes, the donor's prepared essence is stored in the static Active fields and
 * a recipient screen opens in upgrade mode. While the donor screen is open, the focus patch
 * previews each card's essence. While the recipient screen is open, other patches disable
 * ineligible cards, preview the upgraded card and replace confirmation with Commit. ResetActive
 * clears the shared state on every exit, and each handler compares the run id captured at start so
 * that a stale flow does nothing.
 */
using System;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DivineWar
{
    // Two card-selection flows: donor, then recipient, with preview and cancellation.
    // All per-selection state lives here.
    internal static class TempleSelection
    {
        /// <summary>
        /// A non-null ActiveDonor is what switches on the recipient-screen patches. It is set only
        /// after a donor has been prepared successfully.
        /// </summary>
        internal static CardState ActiveDonor;
        internal static EssenceFusion.Selection ActiveEssence;
        /// <summary>
        /// One-entry cache used by PreviewDonor: the donor reference and the selection prepared for
        /// it.
        /// </summary>
        private static CardState previewDonor; private static EssenceFusion.Selection donorPreview;
        /// <summary>
        /// True only while the donor screen is open. It gates the focus preview patch.
        /// </summary>
        internal static bool SelectingDonor;
        internal static SaveManager ActiveSave; internal static string ActiveRunId;
        internal static RelicManager ActiveRelics; internal static RewardState.Location ActiveLocation;
        /// <summary>
        /// Set by the recipient screen so that Commit can hand the chosen card back to the
        /// completion handler registered in Start.
        /// </summary>
        internal static Action<CardState> ActiveRecipientSelected;

        /// <summary>
        /// If this location's "unit-main" service is already claimed, only the callback runs.
        /// Otherwise each completion handler is registered before the ShowScreen call it belongs
        /// to, and the donor-screen handler itself registers and opens the recipient screen.
        /// </summary>
        internal static void Start(RewardState.Location location, SaveManager save, ScreenManager screens, Action callback)
        {
            if (DivineRunState.ServiceClaimed(save, location, "unit-main")) { callback?.Invoke(); return; }
            ResetActive();
            var relics = AllGameManagers.Instance.GetGameRunManagers().GetRelicManager();
            CardState donor = null;
            string runId = Plugin.RunId(save);
            ActiveSave = save; ActiveRunId = runId; SelectingDonor = true;
            screens.OnScreenCompleted(ScreenName.Deck, closed =>
            {
                SelectingDonor = false;
                // If divine mode is off, or the run changed while the screen was open, state is
                // dropped and the callback is not invoked.
                if (!Plugin.IsDivine || runId == null || Plugin.RunId(save) != runId) { ResetActive(); return; }
                // No donor was recorded by the chosen-card delegate, so state is cleared and the
                // callback still runs.
                if (donor == null) { ResetActive(); callback?.Invoke(); return; }

                // Reuses the selection cached while the donor was focused, if it is the same card
                // and it had an upgrade.
                var prepared = PreviewDonor(donor, save); var upgrade = prepared.Upgrade;
                // Without an upgrade there is nothing to apply. The callback is passed to the
                // notification dialog when a reason exists, and is called directly otherwise.
                if (upgrade == null)
                {
                    ResetActive();
                    string reason = prepared.Definition?.unavailableReason;
                    if (reason != null) screens.ShowNotificationDialog(reason, callback);
                    else callback?.Invoke();
                    return;
                }
                CardState recipient = null;
                // The Active fields are filled only here, so the recipient patches stay inert
                // during donor selection.
                ActiveDonor = donor; ActiveEssence = prepared; ActiveSave = save; ActiveRunId = runId;
                ActiveRelics = relics; ActiveLocation = location;
                screens.OnScreenCompleted(ScreenName.Deck, _ =>
                {
                    // recipient is non-null only if Commit passed a card through
                    // ActiveRecipientSelected. This block only logs; any exception it throws shows
                    // the temple failure dialog.
                    try { if (recipient != null) Plugin.Log("Essence committed: " + recipient.GetAssetName() + ", shards=" + DivineRunState.GetShards(save)); }
                    catch (Exception e) { Plugin.Error(e); screens.ShowDialog(new Dialog.Data { content = DivineText.Get("service.templeFailure"), button1Text = DivineText.Get("common.confirm") }); }
                    finally
                    {
                        // ResetActive always runs, but the callback fires only if the same divine
                        // run is still active.
                        bool completed = Plugin.IsDivine && runId != null && Plugin.RunId(save) == runId;
                        ResetActive(); if (completed) callback?.Invoke();
                    }
                });
                screens.ShowScreen(ScreenName.Deck, screen =>
                {
                    var deck = (DeckScreen)screen;
                    // The donor is force-excluded from the recipient list, the essence upgrade is
                    // the upgrade to apply, and the upgrade limit is ignored. Champion recipients
                    // depend on the settings.
                    deck.Setup(new DeckScreen.Params
                    {
                        mode = DeckScreen.Mode.UpgradeCards, showCancel = true, allowSelectChampion = Plugin.Settings.allowChampionRecipients,
                        ignoreUpgradeLimit = true, ignoreDefaultFilters = true, cardTypeFilter = CardType.Monster, cardUpgradeData = upgrade,
                        forceExcludeCard = donor, rewardSource = GrantableRewardData.Source.Battle,
                        overrideInstructionContent = EssenceFusion.GetPreviewText(donor, upgrade, save, relics, prepared.Definition)
                    });
                    var title = Plugin.Field<TMP_Text>(deck, "instructionsTitleLabel"); if (title != null) title.text = DivineText.Get("service.essenceFusion");
                    // Captured by the completion handler above, which reads recipient after the
                    // screen closes.
                    ActiveRecipientSelected = card => recipient = card;
                });
            });
            screens.ShowScreen(ScreenName.Deck, screen =>
            {
                var deck = (DeckScreen)screen;
                // The filter predicate is true for null cards, non-monsters, champions, cards
                // without spawn character data, and cards that already have any fusion.
                deck.Setup(new DeckScreen.Params { mode = DeckScreen.Mode.RemoveCards, showCancel = true, ignoreDefaultFilters = true,
                    cardTypeFilter = CardType.Monster, rewardSource = GrantableRewardData.Source.Battle,
                    filterFunc = card => card == null || !card.IsMonsterCard() || card.IsChampionCard() || card.GetSpawnCharacterData() == null || EssenceFusion.GetFusions(card).Any(),
                    overrideInstructionContent = DivineText.Get("service.chooseDonor") });
                var title = Plugin.Field<TMP_Text>(deck, "instructionsTitleLabel"); if (title != null) title.text = DivineText.Get("service.essenceFusion");
                // The chosen card is written into the donor local that the completion handler
                // reads.
                deck.AddDeckScreenCardStateChosenDelegate(card => donor = card);
            });
        }

        /// <summary>
        /// True only when a definition exists and its sourceGraft is true.
        /// </summary>
        internal static bool ActiveIsGraft => ActiveEssence?.Definition?.sourceGraft == true;

        /// <summary>
        /// The cache is keyed by reference, and preparation reruns when the donor differs or the
        /// cached result has no upgrade, so a failed preparation is tried again. For example,
        /// focusing A, then B, then A again prepares A twice.
        /// </summary>
        internal static EssenceFusion.Selection PreviewDonor(CardState donor, SaveManager save)
        {
            if (!ReferenceEquals(previewDonor, donor) || donorPreview?.Upgrade == null)
            {
                previewDonor = donor;
                donorPreview = EssenceFusion.Prepare(donor, save.GetAllGameData());
            }
            return donorPreview;
        }

        /// <summary>
        /// Called on every exit path of the flow and by ConfirmDivineEssence when the run changed.
        /// It also clears the preview cache.
        /// </summary>
        internal static void ResetActive()
        {
            ActiveDonor = null; ActiveEssence = null; previewDonor = null; donorPreview = null; ActiveSave = null; ActiveRunId = null; ActiveRelics = null;
            ActiveLocation = null; ActiveRecipientSelected = null; SelectingDonor = false;
        }
    }

    [HarmonyPatch(typeof(DeckScreen), nameof(DeckScreen.HandleCardFocusInput))]
    internal static class ShowFocusedEssenceEffect
    {
        /// <summary>
        /// Active only while the donor screen is open. It replaces the instructions title with the
        /// focused donor's name, and the body with the fusion preview or the unavailable reason.
        /// </summary>
        static void Postfix(DeckScreen __instance, int focusedIndex)
        {
            if (!Plugin.IsDivine || !TempleSelection.SelectingDonor) return;
            var cards = Plugin.Field<System.Collections.Generic.List<DeckScreen.CardInfo>>(__instance, "cardInfos");
            if (cards == null || focusedIndex < 0 || focusedIndex >= cards.Count) return;
            var donor = cards[focusedIndex].cardState; var save = AllGameManagers.Instance.GetSaveManager();
            var prepared = TempleSelection.PreviewDonor(donor, save); var upgrade = prepared.Upgrade;
            var relics = AllGameManagers.Instance.GetGameRunManagers().GetRelicManager();
            var title = Plugin.Field<TMP_Text>(__instance, "instructionsTitleLabel");
            var body = Plugin.Field<TMP_Text>(__instance, "instructionsDescriptionLabel");
            if (title != null) title.text = DivineText.Format("essence.source", donor.GetTitle());
            // Falls back to the definition's unavailableReason, and to an empty string when there
            // is no definition or reason.
            if (body != null) body.text = upgrade != null ? EssenceFusion.GetPreviewText(donor, upgrade, save, relics, prepared.Definition) : prepared.Definition?.unavailableReason ?? "";
        }
    }

    /// <summary>
    /// Only Unit and Spell temples are adjusted, and every other node keeps the state RefreshState
    /// gave it.
    /// </summary>
    [HarmonyPatch(typeof(MapNodeUI), nameof(MapNodeUI.RefreshState))]
    internal static class KeepDivineServiceNodeArtworkAvailable
    {
        internal static void Postfix(MapNodeUI __instance)
        {
            if (!Plugin.IsDivine || !(__instance.GetData() is TempleNodeData temple) || temple.Kind != TempleKind.Unit && temple.Kind != TempleKind.Spell) return;
            // Re-applies the node's own canActivate value through SetTemporaryState after the
            // native refresh has run.
            __instance.SetTemporaryState(Plugin.Field<bool>(__instance, "canActivate"), false);
        }
    }

    [HarmonyPatch(typeof(MapNodeUI), nameof(MapNodeUI.SetVisited))]
    internal static class KeepDivineServiceNodeArtworkAfterClick
    {
        /// <summary>
        /// Runs the same adjustment after a node is marked visited.
        /// </summary>
        static void Postfix(MapNodeUI __instance) => KeepDivineServiceNodeArtworkAvailable.Postfix(__instance);
    }

    [HarmonyPatch(typeof(DeckScreen), nameof(DeckScreen.ConfirmSelectedCard))]
    internal static class ConfirmDivineEssence
    {
        /// <summary>
        /// Only acts during recipient selection, that is, while ActiveDonor is set. If the save or
        /// run no longer matches, state is cleared and the screen closes without a fusion. Every
        /// handled path returns false, which skips the native confirmation. An exception shows the
        /// essence failure dialog.
        /// </summary>
        static bool Prefix(DeckScreen __instance)
        {
            if (!Plugin.IsDivine || TempleSelection.ActiveDonor == null) return true;
            if (TempleSelection.ActiveSave == null || Plugin.RunId(TempleSelection.ActiveSave) != TempleSelection.ActiveRunId)
            { TempleSelection.ResetActive(); __instance.Close(); return false; }
            try { return Commit(__instance); }
            catch (Exception e) { Plugin.Error(e); AllGameManagers.Instance.GetScreenManager().ShowDialog(new Dialog.Data { content = DivineText.Get("service.essenceFailure"), button1Text = DivineText.Get("common.confirm") }); return false; }
        }

        /// <summary>
        /// Requires exactly one selected index within cardInfos; otherwise it returns false and
        /// nothing happens. TryFuse returns null on success and a message when the fusion is
        /// blocked.
        /// </summary>
        private static bool Commit(DeckScreen deck)
        {
            var selected = Plugin.Field<System.Collections.Generic.List<int>>(deck, "_selectedIndices");
            var cards = Plugin.Field<System.Collections.Generic.List<DeckScreen.CardInfo>>(deck, "cardInfos");
            if (selected == null || selected.Count != 1 || cards == null || selected[0] < 0 || selected[0] >= cards.Count) return false;
            var recipient = cards[selected[0]].cardState;
            string blocked = EssenceFusion.TryFuse(TempleSelection.ActiveSave, TempleSelection.ActiveRelics, recipient, TempleSelection.ActiveDonor, TempleSelection.ActiveEssence);
            var screens = AllGameManagers.Instance.GetScreenManager();
            if (blocked != null) { screens.ShowDialog(new Dialog.Data { content = blocked, button1Text = DivineText.Get("common.confirm") }); Plugin.Log("Essence application rejected: " + blocked); return false; }
            // Shards and the service claim are recorded before Save so both persist together. The
            // recipient is then passed back before Close.
            DivineRunState.AddShards(TempleSelection.ActiveSave, Plugin.Settings.shardsPerFusion);
            DivineRunState.ClaimService(TempleSelection.ActiveSave, TempleSelection.ActiveLocation, "unit-main");
            TempleSelection.ActiveSave.Save(true, false);
            TempleSelection.ActiveRecipientSelected?.Invoke(recipient);
            deck.Close();
            return false;
        }
    }

    /// <summary>
    /// Runs last among postfixes and marks each card that CanReceiveForDonor rejects with the
    /// MaxUpgradeCount disabled reason.
    /// </summary>
    [HarmonyPatch(typeof(DeckScreen), nameof(DeckScreen.CollectCardsForMode)), HarmonyPriority(Priority.Last)]
    internal static class EssenceRecipientAvailability
    {
        static void Postfix(ref System.Collections.Generic.List<CardState> __result)
        {
            if (!Plugin.IsDivine || TempleSelection.ActiveDonor == null || __result == null) return;
            var save = AllGameManagers.Instance.GetSaveManager();
            var relics = AllGameManagers.Instance.GetGameRunManagers().GetRelicManager();
            foreach (var card in __result)
                if (!EssenceFusion.CanReceiveForDonor(save, relics, card, TempleSelection.ActiveDonor, TempleSelection.ActiveEssence))
                    card.CurrentDisabledReason = CardState.UpgradeDisabledReason.MaxUpgradeCount;
        }
    }

    [HarmonyPatch(typeof(DeckScreen), nameof(DeckScreen.UpdateSelected))]
    internal static class PreviewSelectedDivineEssence
    {
        /// <summary>
        /// Shows the single selected recipient with the essence applied. A CardUpgradeState is
        /// built from the essence upgrade, and an upgraded card state is computed for that index.
        /// The private ApplyStateToCardUI is invoked through reflection. Errors are only logged.
        /// </summary>
        static void Postfix(DeckScreen __instance)
        {
            var donor = TempleSelection.ActiveDonor; var save = TempleSelection.ActiveSave;
            if (!Plugin.IsDivine || donor == null || save == null || Plugin.RunId(save) != TempleSelection.ActiveRunId) return;
            var selected = Plugin.Field<System.Collections.Generic.List<int>>(__instance, "_selectedIndices");
            var cards = Plugin.Field<System.Collections.Generic.List<DeckScreen.CardInfo>>(__instance, "cardInfos");
            if (selected == null || selected.Count != 1 || cards == null || selected[0] < 0 || selected[0] >= cards.Count) return;
            int index = selected[0]; var recipient = cards[index].cardState;
            var relics = TempleSelection.ActiveRelics;
            if (!EssenceFusion.CanReceiveForDonor(save, relics, recipient, donor, TempleSelection.ActiveEssence)) return;
            var upgrade = TempleSelection.ActiveEssence?.Upgrade;
            if (upgrade == null) return;
            try
            {
                var state = new CardUpgradeState(); state.Setup(upgrade, false, false);
                var data = save.GetAllGameData().FindCardData(recipient.GetCardDataID()); if (data == null) return;
                cards[index].cardStateApplied = CardManager.GetUpgradedCardState(data, recipient, state, save, save.GetAllGameData(), false);
                AccessTools.Method(typeof(DeckScreen), "ApplyStateToCardUI").Invoke(__instance, new object[] { index, new System.Collections.Generic.List<CardUpgradeState> { state } });
            }
            catch (Exception e) { Plugin.Error(e); }
        }
    }
}
