using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace DivineWar;

// A mixed fusion canonically starts from the second fragment's own target
// contract and then copies its intersected filters to the anchor. With one or
// more shared-point skip effects, each native source step keeps its original
// builder. The anchor chooses one eligible character, each shared point strips
// its source builder's wider truthful target group to that character, and
// any later no-op effect preserves Mix & Match repetition.
internal static class MixedSpellTarget
{
	/// <summary>
	/// Reference holder, so the anchor can store its choice and later effects of the same cast can
	/// read it.
	/// </summary>
	private sealed class Pick { internal CharacterState Unit; }
	/// <summary>
	/// Keyed by one cast's CardEffectParams, so a pick lives only as long as that parameters object
	/// and never reaches another cast.
	/// </summary>
	private static readonly ConditionalWeakTable<CardEffectParams, Pick> Picks = new();
	/// <summary>
	/// Resolved once by name. Every name must exist on CardEffectState for the copy below to work.
	/// </summary>
	private static readonly FieldInfo[] Filters = new[]
	{
		"targetCharacterSubtype", "targetCharacterExcludedSubtypes",
		"targetModeStatusEffectsFilter", "targetModeStatusEffectsExcludedFilter",
		"targetModeHealthFilter"
	}.Select(name => AccessTools.Field(typeof(CardEffectState), name)).ToArray();

	// Preserve native list ownership and simple value-field ownership; do not
	// alias one effect state's mutable lists into its partner.
	internal static void CopyFiltersToAnchor(CardEffectState anchor, CardEffectState point)
	{
		// CardEffectState's public targeting is not a reusable
		// component. Copy only its filter contract. ChangeTargetMode gave a
		// spike a boss destroyer's opaque delegate and event state.
		anchor.SetTargetTeamType(point.GetTargetTeamType());
		foreach (FieldInfo field in Filters)
		{
			object value = field.GetValue(point);
			// List filters are copied element by element into the anchor's own list, so the two
			// states never share a mutable list.
			if (value is IList source)
			{
				IList target = (IList)field.GetValue(anchor);
				target.Clear();
				foreach (object filter in source) target.Add(filter);
			}
			else field.SetValue(anchor, value);
		}
		// Preserve the compatible per-fragment override fallback: only targets
		// that were invalid as written remain invalid after consulting it.
		anchor.SetTargetIgnoreBosses(!Plugin.Settings.spellStitchCanAffectBosses ||
			point.GetSourceCardEffectData().GetTargetIgnoreBosses());
	}

	/// <summary>
	/// The anchor is the first effect state of a mixed spike. No other effect on that card counts
	/// as the anchor.
	/// </summary>
	internal static bool IsAnchor(CardEffectState effect) =>
		effect?.GetParentCardState() is { } card && SpellStitch.IsMixedSpike(card.GetCardDataID()) &&
		ReferenceEquals(card.GetEffectStates()[0], effect);

	internal static void Resolve(CardEffectState effect, CardEffectParams parameters)
	{
		CardState card = effect?.GetParentCardState();
		if (card == null || !SpellStitch.IsMixedSpike(card.GetCardDataID())) return;

		if (IsAnchor(effect))
		{
			// An explicit override target wins over the occupant of the drop location.
			CharacterState manual = parameters.overrideTargetCharacter ??
				parameters.dropLocation?.GetCharacterState();
			// An invalid or absent pick is stored as null. Shared points then resolve to no target
			// instead of keeping their wider group.
			Picks.GetValue(parameters, _ => new Pick()).Unit =
				Valid(manual) && parameters.targets.Contains(manual) ? manual : null;
			return;
		}

		// Effects resolved with no anchor pick in these parameters keep their native target list.
		if (!SpellStitchIdentity.IsSharedPointTarget(effect) || !Picks.TryGetValue(parameters, out Pick pick)) return;
		// Narrows the source builder's group to at most the anchor's one unit. A pick that has
		// since died or been destroyed leaves the list empty.
		parameters.targets.Clear();
		if (Valid(pick.Unit)) parameters.targets.Add(pick.Unit);
	}

	private static bool Valid(CharacterState unit) => unit != null && unit.IsAlive && !unit.IsDestroyed;
}

// Native select casts drain the enumerator before attempting a drop, so the
// legal candidates survive that destructive list and can drive retargeting.
// Only the Mixed anchor uses that candidate as the one selected unit. Other
// effects still receive an explicit pick in their own manual step; without
// one they retain the original candidate list as a fallback.
[HarmonyPatch(typeof(TargetHelper), nameof(TargetHelper.CheckTargetsOverride))]
internal static class ValidateMixedSpellDrop
{
	private static void Prefix(CardEffectState effectState, List<CharacterState> targets, SpawnPoint dropLocation,
		CharacterState overrideTargetCharacter, out bool __state)
	{
		__state = false;
		// Only the mixed anchor is validated here. Other effects keep the native candidate list.
		if (!MixedSpellTarget.IsAnchor(effectState)) return;
		CharacterState picked = overrideTargetCharacter ?? dropLocation?.GetCharacterState();
		// True means there is no live picked unit among the candidates. The check runs before the
		// native call consumes the list.
		__state = picked == null || !picked.IsAlive || picked.IsDestroyed || !targets.Contains(picked);
	}

	private static void Postfix(List<CharacterState> targets, bool __state)
	{
		// Cleared only after the native call, so its own candidate handling still saw the full
		// list.
		if (__state) targets.Clear();
	}
}
