/*
 * Lets a player, at a reward location and in a Divine run, fuse two spell cards from the deck into
 * one generated spell, with one use of the service per location. Start checks that some legal pair
 * exists, then a Session steps through two deck-screen picks, a preview screen and a confirm
 * dialog; each step is queued in nextStep and runs only when RefreshActive is called. TryCommit
 * adds the fused card, removes both sources, grants shards and claims the service, rolling back
 * deck lists on failure. Harmony patches resolve fused-card IDs, feed preview data to deck
 * screens, hold saves back during a commit and apply the boss-targeting settings.
 */
using HarmonyLib;
using I2.Loc;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DivineWar
{
	internal static class SpellStitch
	{
		/// <summary>
		/// In GetSpike this ID keeps the defaults single=false and room=true, so it builds the
		/// targetless room variant.
		/// </summary>
		internal const string SpikeId = "tch.divinewar.linkedSpike.v1";
		/// <summary>
		/// Every other fused-card ID is this prefix plus one of six suffixes that GetSpike accepts;
		/// IsSpike matches both forms.
		/// </summary>
		private const string VariantPrefix = "tch.divinewar.linkedSpike.v2.";
		private const string NameKey = "DivineWar/LinkedSpike";
		private const string TemplateId = "a6a701f6-cb73-4880-b9b3-ed1abb3b23d4";
		internal const string Service = "spell-main";
		/// <summary>
		/// One CardData per fused-card ID, built once and reused for the rest of the process.
		/// </summary>
		private static readonly Dictionary<string,CardData> Spikes = new Dictionary<string,CardData>();
		/// <summary>
		/// Holds the SaveManager while TryCommit runs; DeferFusionIntermediateSave skips every Save
		/// call on a manager in this set.
		/// </summary>
		private static readonly HashSet<SaveManager> CommitLocks = new HashSet<SaveManager>();
		/// <summary>
		/// At most one selection session exists; Start and RefreshActive finish it when its run no
		/// longer matches.
		/// </summary>
		private static Session active;
		/// <summary>
		/// Card data IDs that FindLegalSource refuses as fusion sources.
		/// </summary>
		private static readonly HashSet<string> IgnoredCards = new HashSet<string>
		{
			"22193a05-0276-4483-9b8f-1637dcf7519e",
			"adfdfdab-18cf-4f2e-8664-f33dd9251ba4",
			"17f98264-cbc5-46c4-8fd8-8f86c413e228",
			"3ca50b9d-9c52-49c8-884f-f4409a4489c9",
			"e2d5dbd1-3930-4a41-9631-bef04cbc3fa4",
			"6a3633b6-4ecc-43b1-bb56-548f56cf1d60",
			"f954f70d-e83b-4c64-9827-89e5770a56ef",
			"ce089ee2-6dcf-42b2-afbb-caea050fe87c"
		};

		internal static bool IsMixedSpike(string id)
		{
			return id != null && id.StartsWith(VariantPrefix + "single.mixed.", StringComparison.Ordinal);
		}

		internal static bool IsCommitting(SaveManager save)
		{
			return CommitLocks.Contains(save);
		}

		internal static bool IsSpike(string id)
		{
			return id == SpikeId || (id != null && id.StartsWith(VariantPrefix, StringComparison.Ordinal));
		}

		/// <summary>
		/// Returns the cached card when one exists. Otherwise it parses the suffix into single and
		/// room and clones the template card found by TemplateId. It then replaces cost, name,
		/// effects, triggers and traits with one null effect and an exhaust trait. Example: suffix
		/// "single.mixed.global" gives single=true and room=false, so the card is not targetless,
		/// does not target a room, and its effect uses DropTargetCharacter with
		/// shouldFailToCastIfTestFails set.
		/// </summary>
		internal static CardData GetSpike(AllGameData data, string id = SpikeId)
		{
			CardData created;
			if (Spikes.TryGetValue(id, out created) && created != null)
			{
				// The cached effect is refreshed from the current setting so that changing
				// spellStitchCanAffectBosses applies to cards already built.
				foreach (CardEffectData cachedEffect in created.GetEffects()) Set(typeof(CardEffectData), cachedEffect, "targetIgnoreBosses", !Plugin.Settings.spellStitchCanAffectBosses);
				return created;
			}
			var single = false;
			var room = true;
			if (id != SpikeId)
			{
				// Because LoadLinkedSpike sends every spike ID here, an unknown suffix throws out
				// of FindCardData.
				if (!IsSpike(id)) throw new ArgumentException("Not a fusion spell ID.");
				var suffix = id.Substring(VariantPrefix.Length);
				if (suffix != "single.room" && suffix != "single.global" && suffix != "targetless.room" && suffix != "targetless.global"
					&& suffix != "single.mixed.room" && suffix != "single.mixed.global")
					throw new ArgumentException("Unknown fusion spell version: " + id);
				single = suffix.StartsWith("single.", StringComparison.Ordinal);
				room = suffix.EndsWith(".room", StringComparison.Ordinal);
			}
			var original = data.FindCardData(TemplateId);
			if (original == null) throw new InvalidOperationException("Fusion spell art template unavailable.");
			var card = UnityEngine.Object.Instantiate(original);
			card.name = "DivineWarFusionSpell";
			Set(typeof(GameData), card, "id", id);
			RegisterName();
			Set(typeof(CardData), card, "nameKey", NameKey);
			Set(typeof(CardData), card, "cost", 2);
			Set(typeof(CardData), card, "costType", CardData.CostType.Default);
			Set(typeof(CardData), card, "overrideDescriptionKey", string.Empty);
			Set(typeof(CardData), card, "linkedClass", null);
			Set(typeof(CardData), card, "cardLoreTooltipKeys", new List<string>());
			card.ClearSpriteCache();
			Set(typeof(CardData), card, "targetless", !single);
			Set(typeof(CardData), card, "targetsRoom", room);
			var effect = new CardEffectData("CardEffectNULL", null, Team.Type.Heroes | Team.Type.Monsters, null);
			Set(typeof(CardEffectData), effect, "targetMode", single ? TargetMode.DropTargetCharacter : TargetMode.None);
			Set(typeof(CardEffectData), effect, "paramBool2", !single);
			if (IsMixedSpike(id))
				Set(typeof(CardEffectData), effect, "shouldFailToCastIfTestFails", true);
			Set(typeof(CardEffectData), effect, "targetIgnoreBosses", !Plugin.Settings.spellStitchCanAffectBosses);
			Set(typeof(CardData), card, "effects", new List<CardEffectData>{effect});
			Set(typeof(CardData), card, "effectTriggers", new List<CharacterTriggerData>());
			Set(typeof(CardData), card, "triggers", new List<CardTriggerEffectData>());
			Set(typeof(CardData), card, "startingUpgrades", new List<CardUpgradeData>());
			Set(typeof(CardData), card, "traits", new List<CardTraitData>{new CardTraitData{traitStateName="CardTraitExhaustState"}});
			// The card is stored after it is fully configured, so a throw above leaves nothing
			// cached.
			Spikes[id] = card;
			return card;
		}

		private static void Set(Type type, object target, string field, object value) { AccessTools.Field(type, field).SetValue(target, value); }

		/// <summary>
		/// Gets or adds the shared name term and fills one entry per loaded language. Languages
		/// whose code starts with "zh" get a null fallback instead of "Fused Spell".
		/// </summary>
		private static void RegisterName()
		{
			var source = LocalizationUtil.GetMainLanguageSource();
			var term = source.GetTermData(NameKey) ?? source.AddTerm(NameKey, eTermType.Text, true);
			term.SetNumLanguages(source.mLanguages.Count);
			for (var i = 0; i < source.mLanguages.Count; i++)
			{
				var code=source.mLanguages[i].Code ?? "";
				term.Languages[i] = DivineText.ForLanguage("spell.cardName", code,
					code.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? null : "Fused Spell");
			}
		}

		internal static bool IsLegalSource(CardState card, SaveManager save) { return FindLegalSource(card,save) != null; }

		/// <summary>
		/// Returns the source card data only when the card qualifies. It must be an unpurified,
		/// unmerged default-cost spell that is not a fused card, not ignored, not "BuildACard", and
		/// has at least one effect. Its target mode must match its data and be Single or Global, or
		/// Room when its first effect targets Room. For example, a Room-mode spell whose first
		/// effect targets something else is rejected.
		/// </summary>
		private static CardData FindLegalSource(CardState card, SaveManager save)
		{
			if (card == null || card.GetCardType() != CardType.Spell || card.IsPurified || IsSpike(card.GetCardDataID()) || IgnoredCards.Contains(card.GetCardDataID()) || card.GetAssetName() == "BuildACard" || card.GetCardStateModifiers().HasMergedCards()) return null;
			var data = save.GetAllGameData().FindCardData(card.GetCardDataID());
			if (data == null || data.IsUnitAbility() || data.IsRoomAbility() || data.GetCostType() != CardData.CostType.Default || data.GetEffects().Count == 0) return null;
			var mode = data.GetCardTargetMode();
			if (card.GetCardTargetMode() != mode || ((mode != CardTargetMode.Single && mode != CardTargetMode.Global)
				&& (mode != CardTargetMode.Room || data.GetEffects()[0].GetTargetMode() != TargetMode.Room))) return null;
			return data;
		}

		/// <summary>
		/// The order of checks matters. The same instance never pairs, and both cards must be legal
		/// sources. A single-target card never pairs with a card carrying the treasure trait, on
		/// the card or on its data. A single-target card with a non-single card pairs only if the
		/// single card's first effect drops on a character and neither card has an AllEnemies
		/// effect. Two cards of the same kind always pair.
		/// </summary>
		internal static bool CanPair(CardState first, CardState second, SaveManager save)
		{
			if (ReferenceEquals(first, second)) return false;
			var a = FindLegalSource(first,save);
			if (a == null) return false;
			var b = FindLegalSource(second,save);
			if (b == null) return false;
			var firstPoint = IsPointSource(first);
			var secondPoint = IsPointSource(second);
			if ((firstPoint && HasOffering(second,b)) || (secondPoint && HasOffering(first,a))) return false;
			if (firstPoint != secondPoint)
			{
				var point = firstPoint ? first : second;
				return point.GetEffects()[0].GetTargetMode() == TargetMode.DropTargetCharacter
					&& !first.GetEffects().Concat(second.GetEffects()).Any(effect => effect.GetTargetMode() == TargetMode.AllEnemies);
			}
			return true;
		}

		private static bool HasOffering(CardState card, CardData source)
		{ return card.HasTrait(typeof(CardTraitTreasure)) || source.GetTraits().Any(trait=>trait.GetTraitStateName()=="CardTraitTreasure"); }

		private static bool IsPointSource(CardState card) { return card.GetCardTargetMode()==CardTargetMode.Single; }

		/// <summary>
		/// Example: a single-target card with a global card whose targets-room flag is false gives
		/// prefix+"single.mixed.global". Two single cards give "single.", and two non-single cards
		/// give "targetless.". The ending is "room" if either card targets a room.
		/// </summary>
		private static string VariantId(CardState first, CardState second)
		{
			return VariantPrefix + (IsPointSource(first) != IsPointSource(second) ? "single.mixed." : (IsPointSource(first) ? "single." : "targetless.")) + (first.GetTargetsRoom() || second.GetTargetsRoom() ? "room" : "global");
		}

		/// <summary>
		/// Returns null on success and a localized message otherwise. The runId passed in must
		/// match the save's current run, the service must be unclaimed, and both cards must still
		/// be in the deck and still pair, because the deck may have changed since selection.
		/// </summary>
		internal static string TryCommit(SaveManager save, RewardState.Location location, string runId, CardState first, CardState second)
		{
			if (!Plugin.IsDivine || string.IsNullOrEmpty(runId) || Plugin.RunId(save) != runId) return DivineText.Get("spell.wrongRun");
			if (DivineRunState.ServiceClaimed(save, location, Service)) return DivineText.Get("spell.alreadyUsed");
			var deck = save.GetDeckState();
			if (!deck.Contains(first) || !deck.Contains(second) || !CanPair(first,second,save)) return DivineText.Get("spell.sourceChanged");
			// ActiveSaveData is read by reflection to reach the merged-card list and the
			// defeated-boss list, so they can be copied for rollback.
			var data = (SaveData)AccessTools.Property(typeof(SaveManager),"ActiveSaveData").GetValue(save,null);
			var merged = data.GetMergedCardStates();
			var defeated = (List<string>)AccessTools.Field(typeof(SaveData),"regionRunDefeatedBosses").GetValue(data);
			var originalDeck = deck.ToList();
			var originalMerged = merged.ToList();
			var originalDefeated = defeated.ToList();
			// This runs after the copies are taken; a second commit on the same save returns the
			// busy message.
			if (!CommitLocks.Add(save)) return DivineText.Get("spell.busy");
			try
			{
				var spike = GetSpike(save.GetAllGameData(), VariantId(first,second));
				var modifiers = SpellStitchSources.ResultModifiers(first,second,save);
				modifiers.AddSourceMergeCard(SpellStitchSources.Snapshot(first,save),save);
				modifiers.AddSourceMergeCard(SpellStitchSources.Snapshot(second,save),save);
				var card = save.AddCardToDeck(spike,modifiers,true,0,false,false,true,false,true);
				// The sources are removed only after the fused card is confirmed in the deck.
				if (card == null || !deck.Contains(card)) throw new InvalidOperationException("Fusion spell not added.");
				save.RemoveCardFromDeck(first); save.RemoveCardFromDeck(second);
				DivineRunState.AddShards(save,Plugin.Settings.shardsPerSpellStitch);
				DivineRunState.ClaimService(save,location,Service);
				// The lock is released before this Save so that the DeferFusionIntermediateSave
				// prefix lets it through; the finally block then removes it again, which does
				// nothing.
				CommitLocks.Remove(save);
				save.Save(true,false);
				Plugin.Log("Spell fusion committed: "+first.GetAssetName()+" + "+second.GetAssetName());
				return null;
			}
			catch(Exception error)
			{
				// The lists are restored in place, so any holder of these list objects sees the
				// pre-commit contents.
				deck.Clear();deck.AddRange(originalDeck);
				merged.Clear();merged.AddRange(originalMerged);
				defeated.Clear();defeated.AddRange(originalDefeated);
				Plugin.Error(error);
				return DivineText.Get("spell.failed");
			}
			finally { CommitLocks.Remove(save); }
		}

		/// <summary>
		/// An active session that is still current blocks a new one; a stale one is finished first.
		/// If the service is already claimed, the callback runs at once.
		/// </summary>
		internal static void Start(RewardState.Location location, SaveManager save, ScreenManager screens, Action callback)
		{
			if (active != null)
			{
				if (active.IsCurrent) return;
				active.Finish();
			}
			if (!Plugin.IsDivine || string.IsNullOrEmpty(Plugin.RunId(save))) return;
			if (DivineRunState.ServiceClaimed(save,location,Service)) { callback?.Invoke(); return; }
			var cards = save.GetDeckState().ToList();
			// Each deck card is tested against each other deck card; CanPair rejects a card paired
			// with itself.
			var possible = cards.Any(a => cards.Any(b => CanPair(a,b,save)));
			if (!possible) { screens.ShowDialog(new Dialog.Data{content=GameDescriptionText.Format(DivineText.Get("spell.requiresPair")),button1Text=DivineText.Get("common.confirm"),callbackClose=_=>callback?.Invoke()}); return; }
			active = new Session(location,save,screens,callback);
			active.Select(false);
		}

		/// <summary>
		/// Runs the step queued by the last closed screen. This keeps the next screen from opening
		/// inside the previous screen's completion callback.
		/// </summary>
		internal static void RefreshActive()
		{
			if (active == null) return;
			if (!active.IsCurrent) { active.Finish(); return; }
			active.Advance();
		}

		internal static bool IsMapSelection(DeckScreen screen) { return active != null && active.IsCurrent && ReferenceEquals(active.Screen, screen); }
		/// <summary>
		/// Serves the preview's negative merged-card IDs, -2 and -3, only for the session's own
		/// save while it is current.
		/// </summary>
		internal static bool TryGetPreviewSource(SaveManager save, int id, out CardState card)
		{ card=null; return active!=null && ReferenceEquals(active.Save,save) && active.IsCurrent && active.PreviewSources.TryGetValue(id,out card); }
		internal static bool TryGetPreviewCards(DeckScreen screen, out List<CardState> cards)
		{ cards=null; if(active==null||!active.IsCurrent||active.Preview==null||!ReferenceEquals(active.PreviewScreen,screen)) return false; cards=new List<CardState>{active.Preview}; return true; }

		/// <summary>
		/// Holds one pick-preview-confirm flow. Select(false) queues Select(true), which queues
		/// ShowPreview, which queues Confirm. Cancelling any screen, or the run changing, ends the
		/// flow through Finish.
		/// </summary>
		private sealed class Session
		{
			internal readonly SaveManager Save;
			private readonly RewardState.Location location;
			private readonly ScreenManager screens;
			private readonly Action completed;
			private readonly string runId;
			private bool finished, confirming;
			private Action nextStep;
			private CardState first, second;
			internal CardState Preview;
			internal DeckScreen Screen, PreviewScreen;
			internal readonly Dictionary<int, CardState> PreviewSources = new Dictionary<int, CardState>();
			/// <summary>
			/// The session goes stale when it finishes, when Divine mode is off, or when the save's
			/// run ID differs from the one captured at creation.
			/// </summary>
			internal bool IsCurrent { get { return !finished && Plugin.IsDivine && Plugin.RunId(Save) == runId; } }

			internal Session(RewardState.Location location, SaveManager save, ScreenManager screens, Action completed)
			{
				this.location=location;Save=save;this.screens=screens;this.completed=completed;runId=Plugin.RunId(save);
			}

			/// <summary>
			/// Finishing is idempotent and clears all preview state. completed runs only if the
			/// session was still current, so a stale run never gets the callback.
			/// </summary>
			internal void Finish()
			{
				if(finished)return;
				var wasCurrent=IsCurrent;finished=true;PreviewSources.Clear();Preview=null;PreviewScreen=null;Screen=null;nextStep=null;
				if(ReferenceEquals(active,this))active=null;
				if(wasCurrent)completed?.Invoke();
			}

			internal void Advance()
			{
				var step=nextStep;nextStep=null;
				if(step!=null)Guard(step);
			}

			/// <summary>
			/// Any exception in a step is logged and shown in a dialog; closing the dialog finishes
			/// the session.
			/// </summary>
			private void Guard(Action action)
			{
				if(!IsCurrent){Finish();return;}
				try{action();}
				catch(Exception error)
				{
					Plugin.Error(error);
					screens.ShowDialog(new Dialog.Data{content=DivineText.Get("spell.unavailable"),
						button1Text=DivineText.Get("common.confirm"),callbackClose=_=>Finish()});
				}
			}

			internal void Select(bool selectingSecond)
			{ Guard(() =>
				{
				CardState chosen=null;
				// The completion handler is registered before the screen is shown. A null choice
				// means the screen closed with no card chosen, which ends the session.
				screens.OnScreenCompleted(ScreenName.Deck, _=>Guard(()=>{Screen=null;if(chosen==null)Finish();else if(selectingSecond){second=chosen;nextStep=ShowPreview;}else{first=chosen;nextStep=()=>Select(true);}}));
				screens.ShowScreen(ScreenName.Deck, screen =>
					{
					var deck=(DeckScreen)screen;Screen=deck;
					// filterFunc is true for cards that cannot pair. For the first pick, that
					// means no deck card pairs with it; for the second pick, it cannot pair with
					// the first card, which is also force-excluded.
					deck.Setup(new DeckScreen.Params{mode=DeckScreen.Mode.OneShot,targetMode=TargetMode.Single,showCancel=true,ignoreDefaultFilters=true,cardTypeFilter=CardType.Spell,forceExcludeCard=selectingSecond?first:null,suppressWritingToReplay=true,rewardSource=GrantableRewardData.Source.RandomStartingChoice,
					  filterFunc=card=>selectingSecond? !SpellStitch.CanPair(first,card,Save) : !Save.GetDeckState().Any(other=>SpellStitch.CanPair(card,other,Save)),
					  overrideInstructionContent=selectingSecond?DivineText.Format("spell.chooseSecond",first.GetTitle()):DivineText.Get("spell.chooseFirst")});
					SetTitle(deck,DivineText.Format("spell.steps",selectingSecond?2:1));
					deck.AddDeckScreenCardStateChosenDelegate(card=>chosen=card);
				});
				}); }

			/// <summary>
			/// Builds a transient fused card that is never added to the deck. Its modifiers list
			/// merged IDs -2 and -3, which TransientLinkedSpikeSources resolves to snapshots of the
			/// two sources. Relic modifiers are applied so the preview reflects them.
			/// </summary>
			private void ShowPreview()
			{ Guard(() =>
				{
				PreviewSources[-2]=SpellStitchSources.Snapshot(first,Save);
				PreviewSources[-3]=SpellStitchSources.Snapshot(second,Save);
				Preview=new CardState();
				var modifiers=SpellStitchSources.ResultModifiers(first,second,Save);
				AccessTools.Field(typeof(CardState),"cardModifiers").SetValue(Preview,modifiers);
				((List<int>)AccessTools.Field(typeof(CardStateModifiers),"mergedCardStateIDs").GetValue(modifiers)).AddRange(new[]{-2,-3});
				Preview.Setup(SpellStitch.GetSpike(Save.GetAllGameData(),VariantId(first,second)),Save,true,false);
				AllGameManagers.Instance.GetGameRunManagers().GetRelicManager().ApplyCardStateModifiers(Preview,true);
				var accepted=false;
				screens.OnScreenCompleted(ScreenName.Deck,_=>Guard(()=>{PreviewScreen=null;Screen=null;if(!accepted)Finish();else nextStep=Confirm;}));
				screens.ShowScreen(ScreenName.Deck,screen =>
					{
					PreviewScreen=(DeckScreen)screen;Screen=PreviewScreen;
					PreviewScreen.Setup(new DeckScreen.Params{mode=DeckScreen.Mode.OneShot,targetMode=TargetMode.Single,showCancel=true,ignoreDefaultFilters=true,suppressWritingToReplay=true,rewardSource=GrantableRewardData.Source.RandomStartingChoice,
					  overrideInstructionContent=DivineText.Format("spell.preview",first.GetTitle(),second.GetTitle())+GameDescriptionText.Format(DivineText.Get("spell.previewDetails"))});
					SetTitle(PreviewScreen,DivineText.Format("spell.steps",3));
					PreviewScreen.AddDeckScreenCardStateChosenDelegate(_=>accepted=true);
				});
				}); }

			/// <summary>
			/// handled and confirming make the confirm button commit at most once. The session
			/// finishes after the commit whether it succeeds or not, and any error message is shown
			/// in a separate dialog.
			/// </summary>
			private void Confirm()
			{
				var handled=false;
				screens.ShowDialog(new Dialog.Data { content=DivineText.Format("spell.confirmPair",first.GetTitle(),second.GetTitle())+GameDescriptionText.Format(DivineText.Format("spell.confirmDetails",Plugin.Settings.shardsPerSpellStitch)), button1Text=DivineText.Get("spell.confirm"), button2Text=DivineText.Get("common.cancel"), defaultIsButton1=false, callback1=()=>
					{
						if(handled || confirming || !IsCurrent)return;handled=true;confirming=true;var error=SpellStitch.TryCommit(Save,location,runId,first,second);
						if(error!=null)screens.ShowDialog(new Dialog.Data{content=error,button1Text=DivineText.Get("common.confirm")});
						Finish();
					}, callback2=Finish, callbackClose=_=>Finish() });
			}

			private static void SetTitle(DeckScreen deck, string value) { var label=Plugin.Field<TMPro.TMP_Text>(deck,"instructionsTitleLabel"); if(label!=null)label.text=value; }
		}
	}

	/// <summary>
	/// Reports the session's deck screens as not being a combat card pile.
	/// </summary>
	[HarmonyPatch(typeof(DeckScreen), "ModeIsCombatCardPile")]
	internal static class FusionMapCardSelection
	{
		private static void Postfix(DeckScreen __instance, ref bool __result)
		{ if (SpellStitch.IsMapSelection(__instance)) __result=false; }
	}

	/// <summary>
	/// Every fused-card ID is built or fetched by GetSpike instead of the normal lookup, so saved
	/// decks holding these IDs can load them.
	/// </summary>
	[HarmonyPatch(typeof(AllGameData), "FindCardData")]
	internal static class LoadLinkedSpike
	{
		private static bool Prefix(AllGameData __instance, string id, ref CardData __result)
		{
			if (!SpellStitch.IsSpike(id)) return true;
			__result = SpellStitch.GetSpike(__instance, id);
			return false;
		}
	}
	/// <summary>
	/// Skips Save on a manager that is mid-commit; TryCommit saves once itself after releasing its
	/// lock.
	/// </summary>
	[HarmonyPatch(typeof(SaveManager), "Save")]
	internal static class DeferFusionIntermediateSave
	{
		private static bool Prefix(SaveManager __instance) { return !SpellStitch.IsCommitting(__instance); }
	}
	[HarmonyPatch(typeof(SaveManager), "GetMergedCardState")]
	internal static class TransientLinkedSpikeSources
	{
		private static bool Prefix(SaveManager __instance, int id, ref CardState __result)
		{ CardState card; if(!SpellStitch.TryGetPreviewSource(__instance,id,out card))return true; __result=card; return false; }
	}
	/// <summary>
	/// On the preview screen, the card list is replaced by the single preview card.
	/// </summary>
	[HarmonyPatch(typeof(DeckScreen), "CollectCardsForMode")]
	internal static class ShowLinkedSpikePreview
	{ private static bool Prefix(DeckScreen __instance, ref List<CardState> __result) { List<CardState> cards;if(!SpellStitch.TryGetPreviewCards(__instance,out cards))return true;__result=cards;return false; } }
	/// <summary>
	/// Blocked statuses come from the spellStitchBossBlockedStatuses setting. An effect is blocked
	/// if its status parameters or its upgrade's status upgrades name any of them.
	/// </summary>
	internal static class SpellStitchBossPolicy
	{
		internal static bool IsBlockedStatus(string id) { return Array.IndexOf(Plugin.Settings.spellStitchBossBlockedStatuses,id)>=0; }
		internal static bool IsBlockedEffect(CardEffectData effect)
		{
			var statuses=effect.GetParamStatusEffects();
			if(statuses!=null&&statuses.Any(status=>IsBlockedStatus(status.statusId)))return true;
			var upgrade=effect.GetParamCardUpgradeData();
			return upgrade!=null&&upgrade.GetStatusEffectUpgrades()?.Any(status=>IsBlockedStatus(status.statusId))==true;
		}
	}

	[HarmonyPatch(typeof(TargetHelper), "CollectTargets", new Type[]{typeof(CardEffectState),typeof(CardEffectParams),typeof(ICoreGameManagers),typeof(bool)})]
	internal static class FilterFusionSpellBossTargets
	{
		// For shared point-target effects, the target team is widened to heroes and monsters
		// during collection. The old value is kept in __state so that both Postfix and Finalizer
		// can restore it.
		private static void Prefix(CardEffectState effectState, out Team.Type? __state)
		{
			__state=null;if(!SpellStitchIdentity.IsSharedPointTarget(effectState))return;__state=effectState.GetTargetTeamType();effectState.SetTargetTeamType(Team.Type.Heroes | Team.Type.Monsters);
		}
		private static void Postfix(CardEffectState effectState, CardEffectParams cardEffectParams, Team.Type? __state)
		{
			if(__state.HasValue)effectState.SetTargetTeamType(__state.Value);
			var parent=effectState?.GetParentCardState();
			if(parent==null||!SpellStitch.IsSpike(parent.GetCardDataID()))return;
			// Non-anchor effects resolve before bosses are removed, and anchor effects resolve
			// after, so only the anchor sees the boss-filtered targets.
			var anchor=MixedSpellTarget.IsAnchor(effectState);
			if(!anchor)MixedSpellTarget.Resolve(effectState,cardEffectParams);
			if(effectState.GetTargetIgnoreBosses())
				cardEffectParams.targets.RemoveAll(target=>target!=null&&target.IsAnyBoss());
			if(anchor)MixedSpellTarget.Resolve(effectState,cardEffectParams);
		}
		private static void Finalizer(CardEffectState effectState, Team.Type? __state)
		{ if(__state.HasValue)effectState.SetTargetTeamType(__state.Value); }
	}

	/// <summary>
	/// The status is dropped only when all three hold: the source card is a fused card, the target
	/// is a boss, and the status is on the blocked list.
	/// </summary>
	[HarmonyPatch(typeof(CharacterState), "AddStatusEffect", new Type[] { typeof(string), typeof(int), typeof(CharacterState.AddStatusEffectParams), typeof(CharacterState), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool) })]
	internal static class BlockFusionSpellBossStatuses
	{
		private static bool Prefix(CharacterState __instance, string statusId, CharacterState.AddStatusEffectParams addStatusEffectParams)
		{ var sourceCard=addStatusEffectParams?.sourceCardState; return sourceCard==null || !SpellStitch.IsSpike(sourceCard.GetCardDataID()) || !__instance.IsAnyBoss() || !SpellStitchBossPolicy.IsBlockedStatus(statusId); }
	}
}
