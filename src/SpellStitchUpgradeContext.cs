using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace DivineWar;

// Fragment-owned text decorations are native CardStateModifiers, keyed by a
// property shared by every CardState copy. A detached source clone provides
// truthful content text while inheriting the Plus state's visible context.
internal static class SpellStitchUpgradeContext
{
	/// <summary>
	/// Thread-static, so text built on one thread never sees another thread's parent. It is set
	/// only for the span of one GenerateCardEffectText call.
	/// </summary>
	[ThreadStatic] internal static CardState TextParent;

	internal static CardState DescriptionView(CardState source, CardState parent, SaveManager save)
	{
		CardState clone = new CardState(save.GetAllGameData().FindCardData(source.GetCardDataID()), save, false, false);
		// The CardData constructor copies source traits and effects. Instantiate
		// this one native detached view's effects against the visible fusion's
		// context; do not create a second pending data/effect graph claim.
		List<CardEffectState> effects = clone.GetEffectStates();
		// The constructor's effect states are discarded and rebuilt from the source's effect data,
		// each bound to the parent, so description values reflect the fusion's upgrades.
		effects.Clear();
		foreach (CardEffectData data in source.GetEffects())
		{
			CardEffectState state = new CardEffectState();
			state.Setup(data, parent, save);
			effects.Add(state);
		}
		return clone;
	}

	// AddStatusEffectParams performs its native by-name status clone internally.
	// Its public CardEffectState field identifies the effect stack, but not the
	// shared decorated CardState. The state getter recovers the one stored copy.
	internal static void BindStatusSource(CharacterState.AddStatusEffectParams parameters, CardEffectState effect)
	{
		CardState card = effect?.GetParentCardState();
		// Non-spike sources keep whatever sourceCardState the native code set.
		if (card == null || !SpellStitch.IsSpike(card.GetCardDataID())) return;
		parameters.sourceCardState = card;
		// Diagnostic output only, written only when service testing is enabled.
		if (Plugin.Settings.enableServiceTesting)
			Plugin.Log("Fusion status context traits: " +
				string.Join(",", card.GetTraitStates().Select(trait => trait.GetType().Name)));
	}
}

// Binding at the mutable parameter facade covers the direct
// CharacterState.AddStatusEffectState path, including Mortal's internal clone.
[HarmonyPatch]
internal static class BindFusionStatusUpgradeContext
{
	/// <summary>
	/// Single throws when zero or several non-generic two-parameter overloads match, so a changed
	/// signature fails at patch time.
	/// </summary>
	private static System.Reflection.MethodBase TargetMethod() =>
		typeof(CharacterState.AddStatusEffectParams).GetMethods()
			.Single(method => method.Name == nameof(CharacterState.AddStatusEffectParams.ApplyEffectParams) &&
				!method.IsGenericMethod && method.GetParameters().Length == 2);

	private static void Postfix(CharacterState.AddStatusEffectParams __instance, CardEffectState cardEffectState)
	{
		SpellStitchUpgradeContext.BindStatusSource(__instance, cardEffectState);
	}
}

[HarmonyPatch(typeof(CardState), nameof(CardState.GenerateCardEffectText))]
internal static class FusionEffectTextUpgradeContext
{
	private static void Prefix(CardState __instance, out CardState __state)
	{
		// Keeps the previous value so nested text generation restores the outer card's context
		// afterwards.
		__state = SpellStitchUpgradeContext.TextParent;
		// Non-spike cards leave the current context in place. The description patch then falls
		// through because their modifiers do not match.
		if (SpellStitch.IsSpike(__instance.GetCardDataID())) SpellStitchUpgradeContext.TextParent = __instance;
	}

	// Do not leak the visible card context if the native text builder faults.
	private static void Finalizer(CardState __state) => SpellStitchUpgradeContext.TextParent = __state;
}

[HarmonyPatch(typeof(CardStateModifiers), nameof(CardStateModifiers.GetMergeCardOverrideDescriptions))]
internal static class DescribeFusionFragmentsWithUpgrades
{
	private static bool Prefix(CardStateModifiers __instance, SaveManager saveManager,
		ref List<string> __result)
	{
		CardState parent = SpellStitchUpgradeContext.TextParent;
		// Uses the native text unless the modifiers being described belong to the current text
		// parent.
		if (parent == null || saveManager == null || !ReferenceEquals(parent.GetCardStateModifiers(), __instance))
			return true;
		List<string> result = new List<string>();
		foreach (int id in __instance.GetMergedCardStateIDs())
		{
			CardState source = saveManager.GetMergedCardState(id);
			string key = source?.GetOverrideDescriptionKey();
			// Sources missing from the registry, without a key, or with an untranslated key are
			// omitted rather than shown as raw keys.
			if (!string.IsNullOrEmpty(key) && key.HasTranslation())
				result.Add(key.Localize(new CardEffectLocalizationContext(
					SpellStitchUpgradeContext.DescriptionView(source, parent, saveManager),
					parent: parent)));
		}
		__result = result;
		// Skips the native method; the list built here replaces its result.
		return false;
	}
}

/// <summary>
/// The full nine-parameter signature selects exactly one AddStatusEffect overload.
/// </summary>
[HarmonyPatch(typeof(CharacterState), nameof(CharacterState.AddStatusEffect), new[] { typeof(string), typeof(int),
	typeof(CharacterState.AddStatusEffectParams), typeof(CharacterState), typeof(bool), typeof(bool), typeof(bool),
	typeof(bool), typeof(bool) })]
internal static class TraceFusionStatusStacks
{
	private static void Prefix(CharacterState __instance, string statusId,
		CharacterState.AddStatusEffectParams addStatusEffectParams, out int __state)
	{
		CardState source = addStatusEffectParams?.sourceCardState;
		// -1 marks an untraced call. The postfix logs only when a count of zero or more was
		// captured.
		__state = Plugin.Settings.enableServiceTesting && source != null && SpellStitch.IsSpike(source.GetCardDataID())
			? __instance.GetStatusEffectStacks(statusId) : -1;
	}

	private static void Postfix(CharacterState __instance, string statusId, int numStacks, int __state)
	{
		// before and after against base shows how many stacks actually landed compared with how
		// many were requested.
		if (__state >= 0)
			Plugin.Log("Fusion status applied: " + statusId + " base=" + numStacks + " before=" + __state +
				" after=" + __instance.GetStatusEffectStacks(statusId));
	}
}
