using System;
using System.Collections.Generic;
using HarmonyLib;

namespace DivineWar;

internal static class SpellStitchSources
{
	/// <summary>
	/// Native upgrade looked up in game data. ResultModifiers throws when it is absent.
	/// </summary>
	private const string InfusionUpgradeId = "83a6c9ec-0e40-48e6-8a4c-695a68b7e990";

	/// <summary>
	/// Builds a fresh card from the source's CardData alone, so the snapshot shares no state IDs or
	/// upgrades with the owned source.
	/// </summary>
	internal static CardState Snapshot(CardState source, SaveManager save)
	{
		// The source may be a durable map reward already currently attached
		// to someone's owned card. A savedState data constructor would adopt
		// its IDs and complete save-action state.
		return new CardState(save.GetAllGameData().FindCardData(source.GetCardDataID()),
			save, false, false);
	}

	// Corrupt is a state the player can still see and cleanse after fusion.
	// Preserve its existing Infused power as a fused result modifier, not as a
	// permanent trait on either source fragment.
	internal static CardStateModifiers ResultModifiers(CardState first, CardState second, SaveManager save)
	{
		// Stays empty when neither source carries Corrupt.
		CardStateModifiers result = new CardStateModifiers();
		if (first.HasPermanentTrait(typeof(CardTraitCorruptState)) ||
			second.HasPermanentTrait(typeof(CardTraitCorruptState)))
		{
			CardUpgradeData upgrade = save.GetAllGameData().FindCardUpgradeData(InfusionUpgradeId);
			// Failing here stops a fusion from being built without the Infused power it should
			// carry.
			if (upgrade == null) throw new InvalidOperationException("Native Infused upgrade is unavailable.");
			CardUpgradeState state = new CardUpgradeState();
			state.Setup(upgrade, false, false);
			result.AddUpgrade(state, null);
		}
		return result;
	}

	internal static IEnumerable<CardState> Fragments(CardState parent, SaveManager save)
	{
		// SetupMergeCards claims pending RewardSourceState data. Inspect only
		// this pair's retained IDs through the asset's native registry, and
		// tolerate a missing registry entry without creating another sentinel.
		foreach (int id in parent.GetCardStateModifiers().GetMergedCardStateIDs())
		{
			CardState merged = save.GetMergedCardState(id);
			// IDs with no registry entry are skipped, so fewer fragments than merged IDs may be
			// yielded.
			if (merged != null) yield return merged;
		}
	}
}
