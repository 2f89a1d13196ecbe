using System.Linq;
using HarmonyLib;
using System.Collections.Generic;

namespace DivineWar;

// CardState cannot construct effects; Mix & Match's safe-copy helper can.
// Keep the original data open for the helper, then patch only the generated
// state in the same call before it is claimed by the save or combat.
[HarmonyPatch(typeof(CardState), nameof(CardState.AddMergeEffect))]
internal static class FusionSpellBossTargets
{
	private static void Postfix(CardState __instance, CardEffectData effectData)
	{
		if (!SpellStitch.IsSpike(__instance.GetCardDataID())) return;
		List<CardEffectState> effects = __instance.GetEffectStates();
		// A card with no effect states has nothing to retarget.
		if (effects.Count == 0) return;

		if (effectData.GetTargetMode() == TargetMode.Character)
		{
			// Existing Chaos-only spikes deliberately retain the native manual
			// two-fragment anchor. Only a spike with a second target-bearing
			// effect receives the no-op deferral shape; its anchor points at
			// that effect's own whole-source contract.
			CardEffectState point = effects[^1];
			// The last effect state is the one this call just added. It may target any character
			// regardless of range.
			point.SetTargetMode(TargetMode.CharacterIgnoreRange);
			// Inspects only the effects strictly between the first and the last. For example, with
			// 4 effects it checks indices 1 and 2; with 2 effects the range is empty and the
			// filters are copied.
			if (SpellStitch.IsMixedSpike(__instance.GetCardDataID()) &&
				!effects.Skip(1).Take(effects.Count - 2)
					.Any(SpellStitchIdentity.IsSharedPointTarget))
			{
				MixedSpellTarget.CopyFiltersToAnchor(effects[0], point);
			}
		}
		// Applied to every added merge effect, not only character-targeted ones. Any one of the
		// three conditions excludes bosses.
		effects[^1].SetTargetIgnoreBosses(!Plugin.Settings.spellStitchCanAffectBosses ||
			effectData.GetTargetIgnoreBosses() || SpellStitchBossPolicy.IsBlockedEffect(effectData));
	}
}
