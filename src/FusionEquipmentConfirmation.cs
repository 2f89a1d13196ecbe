using System;
using HarmonyLib;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DivineWar;

// The native equipment-fusion reward has no callback of its own. A delayed
// form of that callback survives close-and-reopen and is unable to identify
// which modal is live. This state participates in the fusion step's exact
// claim, skip and leave callbacks instead.
internal sealed class FusionEquipmentConfirmation
{
        /// <summary>
        /// Keyed weakly by the native screen object, so dropping a screen also drops its entry.
        /// Each screen maps to at most one owner.
        /// </summary>
        private static readonly ConditionalWeakTable<RewardScreen, FusionEquipmentConfirmation> Previews = new();
        private readonly FusionSelectionStep step;
	private RewardScreen preview;
	private bool requested, decided, exited;

	internal FusionEquipmentConfirmation(FusionSelectionStep step) { this.step = step; }
	/// <summary>
	/// Pending from BindPreview until both a decision (commit or skip) and the live modal's own
	/// close have been seen. It is never pending before a preview was requested.
	/// </summary>
	internal bool IsPending => requested && (!decided || !exited);
	internal void Commit(Action<List<CardState>> apply, List<CardState> chosen)
	{
		// Only the first claim made while the step is live and the modal has not closed reaches
		// the native callback. Later or repeated claims are dropped.
		if (!step.IsLive || decided || exited) return;
		apply(chosen);
		decided = true;
	}

	internal ScreenManager.ScreenActiveCallback BindPreview(ScreenManager screens, ScreenManager.ScreenActiveCallback setup)
	{
		requested = true;
		return screen =>
		{
			if (!step.IsLive) return;
			// A stale modal must not snapshot the currently available card pool.
			RewardScreen reward = (RewardScreen)screen;
			preview = reward;
			// ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
			// first. A reused screen then rebinds to this owner.
			Previews.Remove(reward);
			Previews.Add(reward, this);
			screens.OnScreenCompleted(ScreenName.EquipmentReward, closed =>
			{
				// Ignores the close of an older modal, or of one this owner has since replaced
				// with a newer preview.
				if (!ReferenceEquals(closed, reward) || !ReferenceEquals(preview, reward)) return;
				exited = true;
				DetachPreview();
			});
			setup(screen);
		};
	}

	internal static void Skip(RewardScreen screen)
	{
		if (Previews.TryGetValue(screen, out FusionEquipmentConfirmation owner) && owner.step.IsLive)
		{
			owner.decided = true; // Skipping confirms the normal fallback
		}
	}

	internal void DetachPreview()
	{
		// Removes the entry only while it still points at this owner, since another confirmation
		// may have rebound the same screen.
		if (preview != null && Previews.TryGetValue(preview, out FusionEquipmentConfirmation owner) &&
			ReferenceEquals(owner, this))
		{
			Previews.Remove(preview);
		}
		preview = null;
	}
}

// Bind the game's claim callback before it reaches the effect.
[HarmonyPatch(typeof(EquipmentMergeRewardData), nameof(EquipmentMergeRewardData.GrantTemporaryReward))]
internal static class BindFusionEquipmentGrant
{
	private static void Prefix(ref Action<List<CardState>> cardsChosenCallback)
	{
		FusionSelectionStep selection = FusionSelectionStep.Current;
		// Only the current step's equipment-merge effect is wrapped. A null native callback is
		// left untouched.
		if (selection?.Effect is not CardEffectMergeEquipment || cardsChosenCallback == null) return;

		Action<List<CardState>> apply = cardsChosenCallback;
		FusionEquipmentConfirmation confirmation = new FusionEquipmentConfirmation(selection);
		selection.Equipment = confirmation;
		// The original callback now runs only through Commit, which decides whether the claim
		// applies.
		cardsChosenCallback = cards => confirmation.Commit(apply, cards);
	}
}

// Each RewardScreen is a fresh native preview. Stale manager callbacks are
// ignored before retaining state or enumerating candidates, and only the
// current modal's own completion unlocks the owner.
[HarmonyPatch(typeof(ScreenManager), nameof(ScreenManager.ShowScreen))]
internal static class BindFusionEquipmentPreview
{
	private static void Prefix(ScreenManager __instance, ScreenName name, ref ScreenManager.ScreenActiveCallback screenActiveCallback)
	{
		if (name != ScreenName.EquipmentReward || screenActiveCallback == null) return;
		FusionEquipmentConfirmation confirmation = FusionSelectionStep.Current?.Equipment;
		if (confirmation != null) screenActiveCallback = confirmation.BindPreview(__instance, screenActiveCallback);
	}
}

[HarmonyPatch(typeof(RewardScreen), nameof(RewardScreen.DoSkip))]
internal static class TrackFusionEquipmentPreviewCancellation
{
	private static void Prefix(RewardScreen __instance) => FusionEquipmentConfirmation.Skip(__instance);
}
