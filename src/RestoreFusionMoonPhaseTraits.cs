using System.Collections.Generic;
using HarmonyLib;
using System.Linq;
using System.Reflection;

namespace DivineWar;

// Moon-gated native triggers read the exposed state list, not every internal
// constructor. Restore only the source fragment's own moon-phase entries; do
// not copy arbitrary traits or virtual lifecycle methods into the fusion.
[HarmonyPatch]
internal static class RestoreFusionMoonPhaseTraits
{
	private static IEnumerable<MethodBase> TargetMethods()
	{
		// A completed parent can rebuild its effective visible traits without
		// reprocessing sources already virtually claimed by an active pair.
		// SetupMergeCards is the same attach step for its remaining unused
		// sources. Keep duplicate prevention inside the family.
		yield return AccessTools.Method(typeof(CardState), nameof(CardState.SetupTraits));
		// Both patched methods run the same postfix. The attached set keeps a second pass from
		// adding what the first already added.
		yield return AccessTools.Method(typeof(CardState), nameof(CardState.SetupMergeCards));
	}

	private static void Postfix(CardState __instance, SaveManager saveManager)
	{
		// No save manager, a purified card, or a non-spike card leaves the traits as the native
		// setup built them.
		if (saveManager == null || __instance.IsPurified ||
			!SpellStitch.IsSpike(__instance.GetCardDataID())) return;
		// Seeded with the moon traits already present, so repeated setup calls never attach the
		// same trait data twice. Add returning false also dedupes fragments that share a trait.
		HashSet<CardTraitData> attached = new HashSet<CardTraitData>(
			__instance.GetTraitStates().OfType<CardTraitAddCardUpgradeOnMoonPhase>()
			.Select(state => state.GetCardTraitData()));
		AllGameData allData = saveManager.GetAllGameData();
		foreach (CardState fragment in SpellStitchSources.Fragments(__instance, saveManager))
		{
			CardData sourceData = allData.FindCardData(fragment.GetCardDataID());
			// A fragment whose card data is missing contributes nothing instead of failing setup.
			if (sourceData == null) continue;
			foreach (CardTraitData trait in sourceData.GetTraits())
			{
				if (trait.GetTraitStateName() != nameof(CardTraitAddCardUpgradeOnMoonPhase) ||
					!attached.Add(trait)) continue;
				// The native public trait state reacts to upgrades and end
				// turn. AddPermanentTrait would leave it outside that list.
				__instance.AddTrait(trait);
			}
		}
		// Moon upgrades can replace this card's full effect pipeline after
		// the initial trait setup. No-op composites are reapplied last.
		SpellStitchDamage.RestoreTraits(__instance, saveManager);
	}
}
