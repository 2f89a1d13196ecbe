/*
 * Runs the Divine hoard node: it draws a seeded set of Divine artifacts, stores the offer in the
 * save so that reloading shows the same choices, and shows them in the relic draft screen. Taking
 * a relic grants shards, while skipping claims the node without shards. Either way, each
 * location's hoard is claimed once. Spell-driven bump movement is also counted per character, so
 * that the Iron Cage relic reacts only to those moves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DivineWar {
	static class DivineHoard {
		static void Finish(Action callback) { callback?.Invoke(); }
		/// <summary>
		/// The offer row lives in the save's defeated-boss list under a key built from distance,
		/// branch and index, and the draw is seeded from the run seed plus that key. Stored IDs are
		/// filtered to Divine ones, deduplicated and resolved, and relics already owned or reserved
		/// are dropped.
		/// </summary>
		static List<CollectableRelicData> Offers(SaveManager save, RewardState.Location location) {
			var data = (SaveData)AccessTools.Property(typeof(SaveManager), "ActiveSaveData").GetValue(save, null);
			var defeated = (List<string>)AccessTools.Field(typeof(SaveData), "regionRunDefeatedBosses").GetValue(data);
			string node = location.Distance + "." + location.Branch + "." + location.Index;
			const string prefix = "tch.divinewar.hoardOffers.v1=";
			string marker = prefix + node + "=";
			var stored = DivineHoardOfferStore.GetOrCreate(defeated, marker, () => {
				var offers = DivineArtifactPolicy.Draw(DivineArtifacts.Eligible(save), data.GetSeed() + ":divine-hoard:" + node, Plugin.NodeSettings.HoardOfferCount);
				Plugin.Log("Divine hoard offers at " + node + ": " + offers.Count + " / requested " + Plugin.NodeSettings.HoardOfferCount);
				return offers.Select(DivineArtifacts.Id).ToList();
			}, () => save.Save(true, false));
			return stored.Substring(marker.Length).Split(';')
				.Where(DivineArtifactPolicy.IsDivine)
				.Distinct()
				.Select(x => DivineArtifacts.Resolve(save.GetAllGameData(), x))
				.Where(x => x != null && !save.GetHasRelic(x) && !save.IsRelicReserved(x.GetID()))
				.ToList();
		}
		static bool active;
		static SaveManager activeSave;
		static string activeRun;
		static RelicDraftScreen activeDraft;
		static RewardState.Location activeLocation;
		public static void Start(RewardState.Location location, SaveManager save, ScreenManager screens, Action callback) {
			if (!Plugin.IsDivine || DivineRunState.ServiceClaimed(save, location, "hoard")) { callback?.Invoke(); return; }
			string run = Plugin.RunId(save);
			// A repeated call while this run's draft is still open returns without invoking
			// callback; the open draft's completion calls it.
			if (active && ReferenceEquals(activeSave, save) && activeRun == run && screens.GetScreenActive(ScreenName.RelicDraft)) return;
			bool classic = SaveSlot.IsClassicDivine(save);
			var offered = classic ? ClassicHoard.Offers(save, location) : Offers(save, location);
			if (offered.Count == 0) {
				screens.ShowDialog(new Dialog.Data { content = DivineText.Get("hoard.empty"), button1Text = DivineText.Get("common.confirm"), callbackClose = _ => Finish(callback) });
				return;
			}
			active = true; activeSave = save; activeRun = run; activeLocation = location;
			string selected = null;
			bool completed = false;
			bool Current() {
				return Plugin.IsDivine && Plugin.RunId(save) == run;
			}
			bool ShouldCommit(RelicData relic) {
				return !completed && Current() && relic != null &&
					!DivineRunState.ServiceClaimed(save, location, "hoard") && offered.Any(x => x.GetID() == relic.GetID()) &&
					!save.GetHasRelic(relic) && (!classic || !save.IsRelicReserved(relic.GetID()));
			}
			// Pays shards and claims the node only once the chosen relic is actually owned. After
			// a claim, ServiceClaimed turns any later call into a no-op.
			void Commit() {
				if (!Current() || selected == null || DivineRunState.ServiceClaimed(save, location, "hoard")) return;
				var relic = offered.FirstOrDefault(item => item.GetID() == selected);
				if (relic == null || !save.GetHasRelic(relic)) return;
				DivineRunState.AddShards(save, Plugin.NodeSettings.HoardShards);
				DivineRunState.ClaimService(save, location, "hoard");
				save.Save(true, false);
			}
			// Runs once when the draft screen completes, whether by a pick or a skip, and clears
			// the static state before handing control back.
			Action complete = () => {
				if (completed) return;
				Commit();
				completed = true; active = false; activeSave = null; activeRun = null; activeDraft = null;
				Finish(callback);
			};
			screens.OnScreenCompleted(ScreenName.RelicDraft, screen => complete());
			screens.ShowScreen(ScreenName.RelicDraft, screen => {
				var draft = (RelicDraftScreen)screen;
				activeDraft = draft;
				draft.Setup(new List<CollectableRelicData>(offered), DivineText.Get("node.hoard"), true, relic => {
					if (ShouldCommit(relic)) {
						selected = relic.GetID();
						draft.GrantRelicAndClose();
						Commit();
					}
				});
			});
		}

		[HarmonyPatch(typeof(RelicDraftScreen), nameof(RelicDraftScreen.SkipDraft))]
		static class CommitHoardSkip {
			/// <summary>
			/// Acts only on the active hoard draft. If the run changed or the hoard is already
			/// claimed, the skip is blocked. Otherwise the node is claimed without shards, and the
			/// save is passed to Postfix, which saves after the skip.
			/// </summary>
			static bool Prefix(RelicDraftScreen __instance, out SaveManager __state) {
				__state = null;
				if (!active || !ReferenceEquals(__instance, activeDraft)) return true;
				if (!Plugin.IsDivine || Plugin.RunId(activeSave) != activeRun || DivineRunState.ServiceClaimed(activeSave, activeLocation, "hoard")) return false;
				DivineRunState.ClaimService(activeSave, activeLocation, "hoard");
				__state = activeSave;
				return true;
			}
			static void Postfix(SaveManager __state) { __state?.Save(true, false); }
		}
	}

	static class DivineHoardOfferStore {
		/// <summary>
		/// A stored row with IDs is returned unchanged, while a bare key is dropped and redrawn. A
		/// row is stored and saved only for a non-empty draw; an empty draw returns just the key.
		/// </summary>
		public static string GetOrCreate(List<string> markers, string key, Func<List<string>> draw, Action save) {
			var existing = markers.Find(x => x.StartsWith(key, StringComparison.Ordinal));
			if (existing != null && existing != key) return existing;
			if (existing != null) markers.Remove(existing);
			var offers = draw();
			string marker = key + string.Join(";", offers);
			if (offers.Count > 0) { markers.Add(marker); save(); }
			return marker;
		}
	}
	static class DivineSpellMovement {
		/// <summary>
		/// Per-character count of spell bumps in progress, so overlapping bumps keep a character
		/// listed until all of them end.
		/// </summary>
		static readonly Dictionary<CharacterState, int> Active = new Dictionary<CharacterState, int>();
		public static bool Contains(CharacterState character) { return character != null && Active.ContainsKey(character); }
		/// <summary>
		/// As an iterator, the counts rise only when the coroutine starts running, and finally
		/// lowers them when the inner routine ends or the coroutine is disposed.
		/// </summary>
		public static IEnumerator Wrap(IEnumerator inner, CharacterState[] targets) {
			foreach (var target in targets) Active[target] = Active.TryGetValue(target, out int count) ? count + 1 : 1;
			try { yield return inner; }
			finally {
				foreach (var target in targets) {
					Active[target] = Active[target] - 1;
					if (Active[target] == 0) Active.Remove(target);
				}
			}
		}
	}

	[HarmonyPatch(typeof(CardEffectBump), nameof(CardEffectBump.ApplyEffect))]
	static class TrackDivineSpellMovement {
		/// <summary>
		/// Wraps only non-ability spells in Divine runs; targets are deduplicated so that each
		/// character is counted once per effect.
		/// </summary>
		static void Postfix(CardEffectParams cardEffectParams, ref IEnumerator __result) {
			var card = cardEffectParams?.playedCard;
			if (Plugin.IsDivine && card != null && card.GetCardType() == CardType.Spell && !card.IsAnyAbility())
				__result = DivineSpellMovement.Wrap(__result,
					cardEffectParams.targets.Where(x => x != null).Distinct().ToArray());
		}
	}

	public sealed class DivineIronCageEffect : RelicEffectAddStatusOnUnitMovedUpDown, ICharacterRoomChangeRelicEffect {
		public override void Initialize(RelicState state, RelicData data, RelicEffectData effect) {
			base.Initialize(state, data, effect);
			// Lifts the base restriction so that moves caused by spells can trigger this relic.
			paramRestrictions &= ~RelicEffectParams.ParameterRestrictions.CannotBeSpell;
		}
		public bool TestCharacterRoomChangeEffect(RelicEffectParams parameters, CharacterState character, CharacterTriggerData.Trigger trigger, ICoreGameManagers managers) {
			return DivineSpellMovement.Contains(character) && base.TestCharacterRoomChangeEffect(parameters, character, trigger, managers);
		}
	}
}
