/*
 * Harmony patches that change how fused spell cards (those SpellStitch.IsSpike accepts) behave.
 * Damage-scaling traits taken from the fragment cards are kept off the card-wide damage path and
 * applied only to damage from their own fragment's effects, both when damage is dealt and when a
 * kill is previewed. A failed gold cost cancels only the rest of its own fragment's effects,
 * generated copies of a fragment become copies of the fused card, and the title is built from the
 * two fragments' titles. Effects that open a selection dialog are wrapped so the fused card's
 * coroutine waits for hand selection and equipment confirmation, and their callbacks stop acting
 * once the battle ends.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShinyShoe;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DivineWar
{
	/// <summary>
	/// Appends a localized note to a fused card's body text when any of its effects, whether
	/// top-level or inside a trigger, is rejected by SpellStitchBossPolicy.IsBlockedEffect. The
	/// note lists the configured blocked statuses.
	/// </summary>
	[HarmonyPatch(typeof(CardState), nameof(CardState.GenerateCardBodyText))]
	static class ExplainFusionSpellBossRestrictions
	{
		static void Postfix(CardState __instance, ref string generatedText)
		{
			if (!SpellStitch.IsSpike(__instance.GetCardDataID()))
			{
				return;
			}
			if (!__instance.GetEffects().Concat(__instance.GetTriggers().SelectMany(trigger =>
				trigger.GetCardTriggerEffectData().GetCardEffects())).Any(SpellStitchBossPolicy.IsBlockedEffect))
			{
				return;
			}
			// The ids fragile and burnout get localized names, and any other configured id is
			// shown as written. An empty setting joins to an empty list inside the note.
			IEnumerable<string> statuses = Plugin.Settings.spellStitchBossBlockedStatuses.Select(id => id switch
			{
				"fragile" => DivineText.Get("spell.fragile"),
				"burnout" => DivineText.Get("spell.burnout"),
				_ => id,
			});
			generatedText += DivineText.Format(
				"spell.bossRestriction",
				string.Join(DivineText.Get("common.listSeparator"), statuses));
		}
	}
	/// <summary>
	/// Lets per-fragment damage formulas (ScalingAddDamage traits whose bool param is false) act
	/// only on damage from their own fragment's effects, not on all the damage the fused card
	/// deals.
	/// </summary>
	static class SpellStitchDamage
	{
		/// <summary>
		/// Holds the runtime trait that ApplyFormula is running, so ShouldSkipCardWideFormula lets
		/// exactly that call through. It is saved and restored around each call, which keeps nested
		/// evaluations correct, and being ThreadStatic it starts null on each thread.
		/// </summary>
		[ThreadStatic]
		static CardTraitScalingAddDamage evaluatingFormula;

		/// <summary>
		/// Returns the ScalingAddDamage trait definitions on the given card's data, matched by
		/// trait state name. A card whose data is not found yields an empty sequence.
		/// </summary>
		static IEnumerable<CardTraitData> ScalingTraits(CardState source, SaveManager save)
		{
			return save.GetAllGameData().FindCardData(source.GetCardDataID())?.GetTraits().Where(trait =>
				trait.GetTraitStateName() == nameof(CardTraitScalingAddDamage)) ?? Enumerable.Empty<CardTraitData>();
		}

		/// <summary>
		/// Copies each fragment's ScalingAddDamage definitions onto the fused card. Definitions
		/// already on the card are seeded into applied, so a definition shared by several fragments
		/// is added only once. A definition whose AddTrait fails stays marked and is not retried.
		/// </summary>
		internal static void RestoreTraits(CardState parent, SaveManager save)
		{
			HashSet<CardTraitData> applied = new HashSet<CardTraitData>(parent.GetTraitStates()
				.OfType<CardTraitScalingAddDamage>().Select(trait => trait.GetCardTraitData()));
			bool hasScaling = applied.Any(trait => trait.GetParamBool());
			foreach (CardState fragment in SpellStitchSources.Fragments(parent, save))
			{
				foreach (CardTraitData definition in ScalingTraits(fragment, save))
				{
					bool scaling = definition.GetParamBool();
					// Once the card holds a bool-true trait, further bool-true definitions are
					// skipped. Because && binds tighter than ||, Add is only attempted when that
					// skip does not apply. Example: fragments with bool-true traits X then Y add X
					// and skip Y, while all bool-false definitions are added.
					if (scaling && hasScaling || !applied.Add(definition)) continue;
					if (parent.AddTrait(definition))
						hasScaling |= scaling;
				}
			}
		}

		/// <summary>
		/// Runs the formulas of the fragment that owns this effect on the incoming damage and
		/// returns the adjusted amount. Damage passes through unchanged unless save and managers
		/// are present and the effect's parent is the fused card that is being played.
		/// </summary>
		internal static int ApplyFormula(
			CardEffectState effect,
			CardState playedCard,
			int damage,
			CharacterState target,
			CharacterState attacker,
			Damage.Type damageType,
			ICoreGameManagers managers)
		{
			CardState parent = effect.GetParentCardState();
			SaveManager save = effect.SaveManager;
			if (save == null || managers == null || parent == null ||
				parent != playedCard || !SpellStitch.IsSpike(parent.GetCardDataID()))
			{
				return damage;
			}

			CardEffectData sourceEffect = effect.GetSourceCardEffectData();
			// Only the first fragment whose effects contain the source effect data is used. The
			// break after its traits stops later fragments holding the same data from being
			// applied as well.
			foreach (CardState fragment in SpellStitchSources.Fragments(parent, save))
			{
				if (!fragment.GetEffects().Contains(sourceEffect)) continue;
				foreach (CardTraitData definition in ScalingTraits(fragment, save))
				{
					// Bool-true traits stay on the card-wide path and are not run here.
					if (definition.GetParamBool()) continue;
					CardTraitScalingAddDamage runtime =
						parent.GetTraitStates().OfType<CardTraitScalingAddDamage>()
							.FirstOrDefault(trait => trait.GetCardTraitData() == definition);
					if (runtime == null) continue;
					CardTraitScalingAddDamage previous = evaluatingFormula;
					// Marking this trait lets its own OnApplyingDamage pass the skip prefix. Each
					// trait receives the damage returned by the one before it.
					evaluatingFormula = runtime;
					try
					{
						damage = runtime.OnApplyingDamage(
							new CardTraitState.ApplyingDamageParameters
							{
								damage = damage,
								damageSourceCard = parent,
								targetCharacter = target,
								attacker = attacker,
								damageType = damageType,
							}, managers);
					}
					finally
					{
						evaluatingFormula = previous;
					}
				}
				break;
			}
			return damage;
		}

		/// <summary>
		/// True for a fragment formula (bool param false) on a fused card reached through the
		/// normal card-wide damage path, meaning any call except one made while ApplyFormula is
		/// running that same trait. The prefix below turns such calls into no-ops.
		/// </summary>
		internal static bool ShouldSkipCardWideFormula(
			CardTraitScalingAddDamage trait,
			SaveManager save)
		{
			CardState parent = trait.GetCard();
			return evaluatingFormula != trait &&
				!trait.GetParamBool() &&
				save != null &&
				parent != null &&
				SpellStitch.IsSpike(parent.GetCardDataID()) &&
				SpellStitchSources.Fragments(parent, save).Any(source =>
					ScalingTraits(source, save).Contains(trait.GetCardTraitData()));
		}
	}

	/// <summary>
	/// When the trait should be skipped, the original does not run and the incoming damage is
	/// returned unchanged, so fragment formulas don't scale damage from unrelated effects.
	/// </summary>
	[HarmonyPatch(typeof(CardTraitScalingAddDamage), nameof(CardTraitScalingAddDamage.OnApplyingDamage))]
	static class SkipFusionFormulaInCardWideDamage
	{
		static bool Prefix(
			CardTraitScalingAddDamage __instance,
			CardTraitState.ApplyingDamageParameters damageParams,
			ICoreGameManagers coreGameManagers,
			ref int __result)
		{
			if (!SpellStitchDamage.ShouldSkipCardWideFormula(
				__instance, coreGameManagers.GetSaveManager()))
			{
				return true;
			}
			__result = damageParams.damage;
			return false;
		}
	}

	/// <summary>
	/// Patches the coroutine body of CardEffectDamage.ApplyEffect so that actual damage passes
	/// through ApplyFormula before CombatManager.ApplyDamageToTarget.
	/// </summary>
	[HarmonyPatch]
	static class ApplyFusionFragmentDamage
	{
		static MethodBase TargetMethod()
		{
			return AccessTools.EnumeratorMoveNext(
				AccessTools.Method(typeof(CardEffectDamage), nameof(CardEffectDamage.ApplyEffect)));
		}

		static IEnumerable<CodeInstruction> Transpiler(
			IEnumerable<CodeInstruction> instructions,
			MethodBase original)
		{
			MethodInfo apply = AccessTools.Method(
				typeof(CombatManager), nameof(CombatManager.ApplyDamageToTarget));
			MethodInfo bridge = AccessTools.Method(
				typeof(ApplyFusionFragmentDamage), nameof(ApplyDamage));
			// These fields on the coroutine's state object hold the effect and managers. They are
			// read through ldarg.0, which in MoveNext is the state object itself.
			FieldInfo effect = AccessTools.Field(original.DeclaringType, "cardEffectState");
			FieldInfo managers = AccessTools.Field(original.DeclaringType, "coreGameManagers");

			foreach (CodeInstruction instruction in instructions)
			{
				if (!instruction.Calls(apply))
				{
					yield return instruction;
					continue;
				}

				// At each ApplyDamageToTarget call the stack already holds the combat manager,
				// damage, target and parameters. Pushing the effect and managers and then calling
				// the static bridge consumes all six values. Labels and exception blocks move onto
				// the first new instruction, so jumps that targeted the call still reach its
				// replacement.
				yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
				yield return new CodeInstruction(OpCodes.Ldfld, effect);
				yield return new CodeInstruction(OpCodes.Ldarg_0);
				yield return new CodeInstruction(OpCodes.Ldfld, managers);
				yield return new CodeInstruction(OpCodes.Call, bridge);
			}
		}

		/// <summary>
		/// This bridge takes the same leading arguments as the replaced instance call. It passes
		/// the played card and the selfTarget attacker from the parameters to ApplyFormula and
		/// returns the game's own enumerator.
		/// </summary>
		static IEnumerator ApplyDamage(
			CombatManager combat,
			int damage,
			CharacterState target,
			CombatManager.ApplyDamageToTargetParameters parameters,
			CardEffectState effect,
			ICoreGameManagers managers)
		{
			return combat.ApplyDamageToTarget(
				SpellStitchDamage.ApplyFormula(
					effect, parameters.playedCard, damage, target,
					parameters.selfTarget, parameters.damageType, managers),
				target,
				parameters);
		}
	}

	/// <summary>
	/// Makes the kill preview include fragment formulas in the same way, by routing
	/// CharacterState.GetDamageToTarget through GetDamage.
	/// </summary>
	[HarmonyPatch(typeof(CardEffectDamage), nameof(CardEffectDamage.WillEffectKillTarget))]
	static class PreviewFusionFragmentDamage
	{
		static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			MethodInfo preview = AccessTools.Method(
				typeof(CharacterState), nameof(CharacterState.GetDamageToTarget));
			MethodInfo bridge = AccessTools.Method(
				typeof(PreviewFusionFragmentDamage), nameof(GetDamage));

			foreach (CodeInstruction instruction in instructions)
			{
				if (!instruction.Calls(preview))
				{
					yield return instruction;
					continue;
				}

				// Ldarg_3 pushes argument slot 3 of the patched method, which GetDamage receives
				// as its trailing CardEffectState. The other arguments are already on the stack in
				// the order of the original call.
				yield return new CodeInstruction(OpCodes.Ldarg_3).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
				yield return new CodeInstruction(OpCodes.Call, bridge);
			}
		}

		static int GetDamage(
			CharacterState target,
			int damage,
			CharacterState attacker,
			CardState card,
			out int visualDamage,
			Damage.Type damageType,
			CardEffectState effect)
		{
			// Managers come from the global instance. When that instance is null, ApplyFormula
			// returns the damage unchanged and the preview falls back to the game's own value.
			return target.GetDamageToTarget(
				SpellStitchDamage.ApplyFormula(
					effect, card, damage, target, attacker, damageType,
					AllGameManagers.Instance?.GetCoreManagers()),
				attacker,
				card,
				out visualDamage,
				damageType);
		}
	}

	/// <summary>
	/// When a played fused card fails a gold cost, confines the cancellation to the remaining
	/// effects of that cost's own fragment instead of the card's native failure action.
	/// </summary>
	[HarmonyPatch(typeof(CombatManager), nameof(CombatManager.FireCardEffectInternal))]
	static class KeepFusionGoldCostWithinSource
	{
		/// <summary>
		/// Maps each effect-params object to the effects still to be skipped after a gold cost
		/// failed. Weak keys let the entries go away together with their params.
		/// </summary>
		static readonly ConditionalWeakTable<CardEffectParams, List<CardEffectState>> Skipped =
			new ConditionalWeakTable<CardEffectParams, List<CardEffectState>>();

		static bool Prefix(
			CardEffectState cardEffectState,
			CardEffectParams cardEffectParams,
			ref Action effectsFailedAction,
			ref IEnumerator __result)
		{
			CardState parent = cardEffectState.GetParentCardState();
			// Only direct plays of a fused card are handled here. Triggered effects and effects of
			// other cards fire normally.
			if (parent == null || parent != cardEffectParams.playedCard ||
				cardEffectParams.fromTrigger ||
				!SpellStitch.IsSpike(parent.GetCardDataID()))
			{
				return true;
			}

			// An effect in the list becomes a no-op with its targets cleared. The first effect
			// that is not in the list removes the entry, which ends the skipping, so effects after
			// the fragment run normally.
			if (Skipped.TryGetValue(cardEffectParams, out List<CardEffectState> skipped))
			{
				if (skipped.Contains(cardEffectState))
				{
					cardEffectParams.targets.Clear();
					cardEffectParams.targetCards.Clear();
					__result = DivineCoroutines.Empty();
					return false;
				}
				Skipped.Remove(cardEffectParams);
			}

			CardEffectData data = cardEffectState.GetSourceCardEffectData();
			// The effect must be a gold reward with its bool param set and a negative unmodified
			// amount. It must also be set to cancel subsequent effects on failure, but not to fail
			// the cast. Anything else keeps native handling.
			if (effectsFailedAction == null ||
				!(cardEffectState.GetCardEffect() is CardEffectRewardGold) ||
				!cardEffectState.GetParamBool() ||
				cardEffectState.GetUnmodifiedParamInt() >= 0 ||
				!data.GetShouldCancelSubsequentEffectsIfTestFails() ||
				data.GetShouldFailToCastIfTestFails())
			{
				return true;
			}

			List<CardEffectState> remaining = FollowingEffectsInSource(parent, cardEffectState);
			if (remaining != null)
			{
				// The original failure action is replaced, not wrapped. On failure, only this
				// fragment's following effects are recorded for skipping. When no range is found,
				// effectsFailedAction is left as it was.
				effectsFailedAction = delegate
				{
					Skipped.Add(cardEffectParams, remaining);
				};
			}
			return true;
		}

		/// <summary>
		/// Finds the effects that follow the cost within its fragment's block of the fused card's
		/// effect list, with blocks starting at index 1 in fragment order. Example: with fragments
		/// of 3 and 2 effects in a list of 7, a cost at index 2 lies in block [1,4) and yields only
		/// index 3.
		/// </summary>
		static List<CardEffectState> FollowingEffectsInSource(
			CardState parent,
			CardEffectState cost)
		{
			SaveManager save = cost.SaveManager;
			if (save == null)
			{
				return null;
			}

			List<CardEffectState> effects = parent.GetEffectStates();
			int costIndex = effects.IndexOf(cost);
			// Index 0 is outside every fragment block, so a cost there, or a cost that is not
			// found (-1), gives null.
			int start = 1;
			if (costIndex < start)
			{
				return null;
			}

			foreach (CardState fragment in SpellStitchSources.Fragments(parent, save))
			{
				List<CardEffectState> fragmentEffects = fragment.GetEffectStates();
				int end = start + fragmentEffects.Count;
				if (costIndex < end)
				{
					// A null result keeps native handling. That happens when a block reaches the
					// end of the list, or when the cost's source data differs from the fragment
					// effect at the same offset. In the 7-effect example the second block [4,6)
					// passes, while a 6-effect list would reject it.
					if (end >= effects.Count ||
						cost.GetSourceCardEffectData() !=
						fragmentEffects[costIndex - start].GetSourceCardEffectData())
					{
						return null;
					}

					// A count of end - costIndex - 1 takes everything after the cost up to the
					// block's end. For costIndex 2 and end 4 that is one effect.
					return effects.GetRange(costIndex + 1, end - costIndex - 1);
				}
				start = end;
			}
			return null;
		}
	}

	/// <summary>
	/// Helpers that keep a fused card's identity when effects from its fragments refer to the card
	/// itself.
	/// </summary>
	static class SpellStitchIdentity
	{
		/// <summary>
		/// True when an effect of a fused card now targets player and enemies while its source data
		/// targets a single unit.
		/// </summary>
		internal static bool IsSharedPointTarget(CardEffectState effect)
		{
			CardState parent = effect?.GetParentCardState();
			return parent != null && SpellStitch.IsSpike(parent.GetCardDataID()) &&
				effect.GetTargetMode() == TargetMode.PlayerAndEnemies &&
				effect.GetSourceCardEffectData().GetTargetMode() == TargetMode.Single;
		}

		/// <summary>
		/// When a fused card's add-card effect would create the card that effect came from, every
		/// such card in the list is replaced by the fused card's data.
		/// </summary>
		internal static void RebindGeneratedSelfCards(
			CardEffectState effect,
			List<CardData> cards)
		{
			CardState parent = effect?.GetParentCardState();
			SaveManager save = effect?.SaveManager;
			if (parent == null || save == null || cards == null ||
				!SpellStitch.IsSpike(parent.GetCardDataID()) ||
				!(effect.GetCardEffect() is CardEffectAddBattleCard ||
				effect.GetCardEffect() is CardEffectAddBattleCardPerTarget))
			{
				return;
			}

			string origin = null;
			CardEffectData data = effect.GetSourceCardEffectData();
			// Scans the merged fragments for those whose direct or trigger effects include this
			// effect's source data. Fragments with different card ids make the origin ambiguous
			// and stop the rebinding, while several fragments with the same id are accepted.
			foreach (int id in parent.GetCardStateModifiers().GetMergedCardStateIDs())
			{
				CardState fragment = save.GetMergedCardState(id);
				if (fragment == null ||
					!(fragment.GetEffects().Any(item => item == data) ||
					fragment.GetTriggers().Any(trigger => trigger.GetCardTriggerEffectData()
						.GetCardEffects().Any(item => item == data))))
				{
					continue;
				}

				string candidate = fragment.GetCardDataID();
				if (origin != null && origin != candidate)
				{
					return;
				}
				origin = candidate;
			}
			// Nothing changes unless an origin was found and the generated list holds at least one
			// card with that id.
			if (origin == null ||
				!cards.Any(card => card != null && card.GetID() == origin))
			{
				return;
			}

			CardData fusion = save.GetAllGameData().FindCardData(parent.GetCardDataID());
			if (fusion == null)
			{
				return;
			}
			for (int i = 0; i < cards.Count; i++)
			{
				if (cards[i] != null && cards[i].GetID() == origin)
				{
					cards[i] = fusion;
				}
			}
		}

		/// <summary>
		/// When a fused card adds a copy of itself, sets copyModifiersFromCard to the source so the
		/// copy takes the source's modifiers. The merged fragment ids are read from those
		/// modifiers.
		/// </summary>
		internal static void PreserveSelfCopy(
			CardManager.AddCardUpgradingInfo info,
			CardState result)
		{
			CardState source = info?.upgradingCardSource;
			if (source == null || result == null ||
				!SpellStitch.IsSpike(source.GetCardDataID()) ||
				source.GetCardDataID() != result.GetCardDataID())
			{
				return;
			}
			info.copyModifiersFromCard = source;
		}
	}

	/// <summary>
	/// Runs after the pool filter, so the rebinding sees the final contents of the ref list.
	/// </summary>
	[HarmonyPatch(typeof(CardEffectState), "GetFilteredCardListFromPool",
		new[] { typeof(RelicManager), typeof(List<CardData>) },
		new[] { ArgumentType.Normal, ArgumentType.Ref })]
	static class RebindFusionSpellSelfGeneration
	{
		static void Postfix(CardEffectState __instance, List<CardData> toProcessCards)
		{
			SpellStitchIdentity.RebindGeneratedSelfCards(__instance, toProcessCards);
		}
	}

	/// <summary>
	/// Runs before ProcessAddCardUpgrades so that the copy source is set before the upgrades are
	/// processed.
	/// </summary>
	[HarmonyPatch(typeof(CardManager), nameof(CardManager.ProcessAddCardUpgrades))]
	static class PreserveFusionSpellSelfCopy
	{
		static void Prefix(
			CardManager.AddCardUpgradingInfo addCardUpgradingInfo,
			CardState addToCardState)
		{
			SpellStitchIdentity.PreserveSelfCopy(addCardUpgradingInfo, addToCardState);
		}
	}

	/// <summary>
	/// Builds a fused card's title from the titles of its two fragments.
	/// </summary>
	static class SpellStitchNames
	{
		sealed class Sources
		{
			/// <summary>
			/// Title keys are captured at merge time and localized at display time, so a change of
			/// language is reflected in the title.
			/// </summary>
			internal readonly string FirstKey;
			internal readonly string SecondKey;

			internal Sources(CardState first, CardState second)
			{
				FirstKey = first.GetTitleKey();
				SecondKey = second.GetTitleKey();
			}
		}

		static readonly ConditionalWeakTable<CardState, Sources> Titles =
			new ConditionalWeakTable<CardState, Sources>();
		/// <summary>
		/// Tags strips rich-text markup before titles are joined. Cjk detects Han ideographs,
		/// hiragana or katakana, and the particle arrays supply split points for Chinese and
		/// Japanese titles.
		/// </summary>
		static readonly Regex Tags = new Regex(@"<[^>]+>");
		static readonly Regex Cjk = new Regex(@"[\p{IsCJKUnifiedIdeographs}\p{IsHiragana}\p{IsKatakana}]");
		static readonly char[] ChineseParticles = { '之', '的' };
		static readonly char[] JapaneseParticles = { 'の' };

		/// <summary>
		/// Records the fragment title keys after the merge effects are added. Any earlier entry is
		/// removed first, so a card that no longer has exactly two resolvable fragments keeps its
		/// native title.
		/// </summary>
		[HarmonyPatch(typeof(CardState), nameof(CardState.AddAllMergeEffects))]
		static class RememberFusionSources
		{
			static void Postfix(CardState __instance, SaveManager saveManager)
			{
				if (!SpellStitch.IsSpike(__instance.GetCardDataID()))
				{
					return;
				}

				Titles.Remove(__instance);
				IReadOnlyList<int> ids = __instance.GetCardStateModifiers().GetMergedCardStateIDs();
				if (saveManager == null || ids.Count != 2)
				{
					return;
				}

				CardState first = saveManager.GetMergedCardState(ids[0]);
				CardState second = saveManager.GetMergedCardState(ids[1]);
				if (first != null && second != null)
				{
					Titles.Add(__instance, new Sources(first, second));
				}
			}
		}

		[HarmonyPatch(typeof(CardState), nameof(CardState.GetTitle))]
		static class ShowFusionTitle
		{
			static void Postfix(CardState __instance, ref string __result)
			{
				if (!SpellStitch.IsSpike(__instance.GetCardDataID()) ||
					!Titles.TryGetValue(__instance, out Sources sources) ||
					string.IsNullOrEmpty(sources.FirstKey) ||
					string.IsNullOrEmpty(sources.SecondKey))
				{
					return;
				}

				string first = sources.FirstKey.Localize();
				string second = sources.SecondKey.Localize();
				// A localization that equals its key is treated as missing, and the native title
				// is kept.
				if (string.IsNullOrWhiteSpace(first) || first == sources.FirstKey ||
					string.IsNullOrWhiteSpace(second) || second == sources.SecondKey)
				{
					return;
				}
				__result = Combine(first, second, LocalizationUtil.CurrentLanguageCode) ?? __result;
			}
		}

		/// <summary>
		/// Joins the leading part of the first title with the trailing part of the second. Returns
		/// null when either title is empty after tags are stripped. Example in English: Fire Bolt
		/// and Ice Storm give Fire Storm, and two equal titles give that title followed by x2.
		/// </summary>
		internal static string Combine(string first, string second, string language)
		{
			first = Tags.Replace(first, string.Empty).Trim();
			second = Tags.Replace(second, string.Empty).Trim();
			if (first.Length == 0 || second.Length == 0)
			{
				return null;
			}
			if (first == second)
			{
				return first + " x2";
			}

			char[] particles = language?.StartsWith("zh", StringComparison.OrdinalIgnoreCase) == true
				? ChineseParticles
				: language?.StartsWith("ja", StringComparison.OrdinalIgnoreCase) == true
					? JapaneseParticles
					: null;
			string left = TakePart(first, particles, true);
			string right = TakePart(second, particles, false);
			// Parts containing CJK characters are joined without a space only for Chinese or
			// Japanese. Other languages always use a single space.
			string spacing = particles != null && (Cjk.IsMatch(left) || Cjk.IsMatch(right)) ? "" : " ";
			return left + spacing + right;
		}

		/// <summary>
		/// A title with several words, or any title outside Chinese and Japanese or without CJK
		/// characters, gives its first or last whitespace-separated word. A one-word title returns
		/// itself.
		/// </summary>
		static string TakePart(string title, char[] particles, bool leading)
		{
			string[] parts = title.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length > 1 || particles == null || !Cjk.IsMatch(title))
			{
				return leading ? parts[0] : parts[parts.Length - 1];
			}

			// A single CJK word splits at its first particle for the leading part and at its last
			// particle for the trailing part. The leading part drops the particle and the trailing
			// part keeps it, so joining the two titles leaves one particle between the halves.
			int split = leading ? title.IndexOfAny(particles) : title.LastIndexOfAny(particles);
			// When there is no usable particle (missing, or at the first or last character), the
			// split falls at a text-element midpoint. Four elements give elements[2], so each side
			// gets two; five give elements[3], so the leading side gets three and the trailing
			// side two. Working on text elements keeps surrogate pairs and combining marks intact.
			if (split <= 0 || split == title.Length - 1)
			{
				int[] elements = StringInfo.ParseCombiningCharacters(title);
				if (elements.Length == 1)
				{
					return title;
				}
				split = elements[(elements.Length + 1) / 2];
			}
			return leading ? title.Substring(0, split) : title.Substring(split);
		}
	}

	/// <summary>
	/// Tracks one dialog effect of a played fused card. Its coroutine waits for hand selection and
	/// equipment confirmation, and its callbacks stop acting once the step ends or the battle ends.
	/// </summary>
	sealed class FusionSelectionStep
	{
		/// <summary>
		/// Shared by every step of one battle. Ended makes them all inert at once, and
		/// HandSelection names the step whose hand selection is open, so that EndBattle can restore
		/// hand input.
		/// </summary>
		sealed class BattleLifetime
		{
			internal bool Ended;
			internal FusionSelectionStep HandSelection;
		}

		/// <summary>
		/// Battles is keyed by save manager and replaced after each battle. Steps maps the running
		/// coroutine controller to its step.
		/// </summary>
		static readonly ConditionalWeakTable<SaveManager, BattleLifetime> Battles =
			new ConditionalWeakTable<SaveManager, BattleLifetime>();
		static readonly ConditionalWeakTable<CoroutineController, FusionSelectionStep> Steps =
			new ConditionalWeakTable<CoroutineController, FusionSelectionStep>();

		readonly BattleLifetime battle;
		readonly CombatManager combat;
		bool disposed;
		bool handOpen;
		/// <summary>
		/// The hand-input flag as it was before the selection opened, restored when the hand is
		/// detached.
		/// </summary>
		bool previousHandInput;

		FusionSelectionStep(SaveManager save, CombatManager combat, ICardEffectUiDialog effect)
		{
			battle = Battles.GetValue(save, _ => new BattleLifetime());
			this.combat = combat;
			Effect = effect;
		}

		internal ICardEffectUiDialog Effect { get; }
		internal bool IsLive => !disposed && !battle.Ended;
		internal FusionEquipmentConfirmation Equipment { get; set; }

		/// <summary>
		/// Returns the live step of the coroutine that is executing now. Returns null outside such
		/// a coroutine or once the step has ended.
		/// </summary>
		internal static FusionSelectionStep Current
		{
			get
			{
				CoroutineController controller = CoroutineController.CurrentExecuting;
				return controller != null && Steps.TryGetValue(controller, out FusionSelectionStep current) && current.IsLive
					? current
					: null;
			}
		}

		/// <summary>
		/// Wraps the native effect coroutine. Without a current controller or save manager, it only
		/// passes the native coroutine through.
		/// </summary>
		internal static IEnumerator<object> Run(
			IEnumerator native,
			ICoreGameManagers managers,
			ICardEffectUiDialog effect)
		{
			CoroutineController controller = CoroutineController.CurrentExecuting;
			SaveManager save = managers.GetSaveManager();
			if (controller == null || save == null)
			{
				yield return native;
				yield break;
			}

			// A step already registered for this controller is put back in finally, so a nested
			// dialog restores the outer step when it ends.
			Steps.TryGetValue(controller, out FusionSelectionStep previous);
			Steps.Remove(controller);
			FusionSelectionStep step = new FusionSelectionStep(save, managers.GetCombatManager(), effect);
			Steps.Add(controller, step);
			try
			{
				yield return native;
				// After the native dialog finishes, keeps yielding frames while the hand selection
				// is open or an equipment confirmation is pending. It also keeps yielding while
				// the step is not live, so the card's remaining effects don't resume after the
				// battle has ended.
				while (!step.IsLive || step.handOpen || (step.Equipment?.IsPending ?? false))
				{
					yield return null;
				}
			}
			finally
			{
				// Runs on completion or early disposal. The step becomes inert, hand input is
				// restored and the equipment preview is detached.
				step.disposed = true;
				step.DetachHand();
				step.Equipment?.DetachPreview();
				Steps.Remove(controller);
				if (previous != null)
				{
					Steps.Add(controller, previous);
				}
			}
		}

		internal void HandOpened(HandUI hand)
		{
			CardSelectionBehaviour selection = hand.GetSelectionBehaviour();
			// If a card was mid-play, its play state ends so the hand can serve the selection. The
			// completion callback begins that play state again, provided the step is still live.
			bool wasPlaying = selection.IsPlayingCard();
			handOpen = true;
			battle.HandSelection = this;
			previousHandInput = combat.AllowHandUiInputOutsidePlayerActionPhase;
			// Hand input is allowed outside the player action phase while the selection is open.
			// DetachHand restores the saved value.
			combat.SetAllowHandUiInputOutsidePlayerActionPhase(true);
			hand.AddHandSelectionOnCompletedCallback(delegate
			{
				DetachHand();
				if (!wasPlaying || !IsLive) return;
				selection.OnPlayingCardBegin(false);
			});
			if (wasPlaying)
			{
				selection.OnPlayingCardEnd(false);
			}
			selection.FocusDefaultCard(true);
		}

		/// <summary>
		/// Restores the input flag only once, because handOpen is cleared and later calls return
		/// early.
		/// </summary>
		void DetachHand()
		{
			if (!handOpen)
			{
				return;
			}
			handOpen = false;
			combat.SetAllowHandUiInputOutsidePlayerActionPhase(previousHandInput);
			battle.HandSelection = null;
		}

		/// <summary>
		/// Makes every step of the battle inert and restores hand input. Removing the lifetime
		/// gives the next battle on the same save a fresh one, while old steps keep the ended
		/// lifetime and stay inert.
		/// </summary>
		internal static void EndBattle(SaveManager save)
		{
			if (save == null || !Battles.TryGetValue(save, out BattleLifetime battle))
			{
				return;
			}
			battle.Ended = true;
			battle.HandSelection?.DetachHand();
			Battles.Remove(save);
		}
	}

	/// <summary>
	/// Wraps the result of each UI-dialog effect of a played fused card in FusionSelectionStep.Run.
	/// </summary>
	[HarmonyPatch(typeof(GameEffectHelper), nameof(GameEffectHelper.ApplyEffect))]
	static class WaitForFusionSelectionEffects
	{
		static void Postfix(
			CardEffectState effectState,
			CardEffectParams cardEffectParams,
			ICoreGameManagers coreGameManagers,
			ref IEnumerator __result)
		{
			CardState parent = effectState.GetParentCardState();
			if (parent != null && parent == cardEffectParams.playedCard &&
				SpellStitch.IsSpike(parent.GetCardDataID()) &&
				effectState.GetCardEffect() is ICardEffectUiDialog dialog)
			{
				__result = FusionSelectionStep.Run(__result, coreGameManagers, dialog);
			}
		}
	}

	/// <summary>
	/// Binds hand selections started inside a fused card's dialog to its step. The step found in
	/// the prefix reaches the postfix through __state.
	/// </summary>
	[HarmonyPatch(typeof(CardManager), nameof(CardManager.SelectCardFromHand))]
	static class BindFusionHandSelection
	{
		static void Prefix(HandSelectionUI.Params parameters, out FusionSelectionStep __state)
		{
			FusionSelectionStep step = __state = FusionSelectionStep.Current;
			if (step == null)
			{
				return;
			}
			// The chosen and cancelled callbacks become empty coroutines once the step is no
			// longer live, so a late choice does nothing.
			HandSelectionUI.CardStateChosenDelegate choose = parameters.cardChosenCallback;
			if (choose != null)
			{
				parameters.cardChosenCallback = delegate(CardState card, CardManager manager)
				{
					return step.IsLive ? choose(card, manager) : DivineCoroutines.Empty();
				};
			}
			HandSelectionUI.CancelledDelegate cancel = parameters.cancelledCallback;
			if (cancel != null)
			{
				parameters.cancelledCallback = delegate(CardManager manager)
				{
					return step.IsLive ? cancel(manager) : DivineCoroutines.Empty();
				};
			}
			// Duplicate-in-hand selections get a cancel button, which uses the Cancel key when no
			// other key is set.
			if (step.Effect is CardEffectDuplicateCardInHand && !parameters.allowShowCancel)
			{
				parameters.allowShowCancel = true;
				if (string.IsNullOrEmpty(parameters.overrideCancelKey))
				{
					parameters.overrideCancelKey = "Cancel";
				}
			}
		}

		static void Postfix(
			CardManager __instance,
			HandSelectionUI.Params parameters,
			FusionSelectionStep __state,
			ref IEnumerator __result)
		{
			if (__state != null)
			{
				__result = SelectWhenReady(__instance, parameters, __state, __result);
			}
		}

		/// <summary>
		/// Waits until cards stop being added to the hand. Then it runs the native selection only
		/// if the step is live and some hand card has a filterCallback that does not return true,
		/// or if there is any card at all and no filter. Otherwise the native enumerator is
		/// disposed without running.
		/// </summary>
		static IEnumerator<object> SelectWhenReady(
			CardManager cards,
			HandSelectionUI.Params parameters,
			FusionSelectionStep step,
			IEnumerator native)
		{
			while (step.IsLive && cards.isAddingCardsToHand)
			{
				yield return null;
			}
			if (step.IsLive && cards.GetHand().Exists(card => parameters.filterCallback?.Invoke(card) != true))
			{
				yield return native;
			}
			else
			{
				(native as IDisposable)?.Dispose();
			}
		}
	}

	/// <summary>
	/// Captures the current step before the hand selection is shown, then passes the shown HandUI
	/// to that step afterwards.
	/// </summary>
	[HarmonyPatch(typeof(HandUI), nameof(HandUI.ShowHandSelection))]
	static class TrackFusionHandSelectionCompletion
	{
		static void Prefix(out FusionSelectionStep __state)
		{
			__state = FusionSelectionStep.Current;
		}

		static void Postfix(HandUI __instance, FusionSelectionStep __state)
		{
			__state?.HandOpened(__instance);
		}
	}

}
