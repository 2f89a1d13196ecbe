/*
 * Offers, builds and applies upgrade-stone card upgrades for temple and sanctuary services.
 * GetOffer rolls one stone per reward location and service, then stores it as a marker string in
 * the save so later calls return the same stone. Resolve turns an encoded stone id into a cached
 * CardUpgradeData, and builds a linked copy child for spellchain stones. Start opens the deck
 * screen in upgrade mode and records a Session. The Harmony patches then send card collection to
 * Filter, confirmation to Confirm and Commit, and stone-id lookups to Resolve. While Commit runs,
 * Commits holds the save so the Save prefix skips intermediate saves until the final save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using I2.Loc.SimpleJSON;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DivineWar {
    internal static class UpgradeStoneService {
        /// <summary>
        /// Current offer markers have the form prefix + scope + "=" + encoded spec. Markers with
        /// the legacy prefix are reused only when the service was already claimed.
        /// </summary>
        private const string OfferPrefix = "tch.divinewar.stoneOffer.v2=";
        private const string LegacyOfferPrefix = "tch.divinewar.stoneOffer.v1=";
        /// <summary>
        /// Appended to a parent stone id to name its copy child; it is stripped again to recover
        /// the parent id.
        /// </summary>
        private const string CopySuffix = "|copy";
        /// <summary>
        /// Holds resolved upgrades by full id, copy children included, so repeated lookups return
        /// the same object. The spellchain recursion in Resolve also depends on this cache.
        /// </summary>
        private static readonly Dictionary<string, CardUpgradeData> Data = new();
        /// <summary>
        /// Saves that are in the middle of Commit; the SaveManager.Save prefix reads this set
        /// through IsCommitting.
        /// </summary>
        private static readonly HashSet<SaveManager> Commits = new();
        /// <summary>
        /// Null until EnsureCatalog first succeeds.
        /// </summary>
        private static List<UpgradeStoneSpec>? catalog;
        private static (int classic, int unmodifiable) classicMagicPower;
        /// <summary>
        /// At most one deck-screen session at a time. It is cleared when the screen completes, when
        /// ShowScreen throws, or when Confirm finds it stale.
        /// </summary>
        private static Session? active;

        internal static bool IsCommitting(SaveManager save) => Commits.Contains(save);

        /// <summary>
        /// Returns the parent stone's description for a copy-on-play trait whose upgrade parameter
        /// is a stone copy child. Any other trait gets null, and so does a child whose parent is
        /// not a spellchain stone.
        /// </summary>
        internal static string? ChainDescription(CardTraitState trait) {
            if (trait is not CardTraitCopyOnPlay) return null;
            string? id = trait.GetCardTraitData()?.GetCardUpgradeDataParam()?.GetID();
            if (id == null || !id.StartsWith("tch.divinewar.stone.v1|", StringComparison.Ordinal)
                || !id.EndsWith(CopySuffix, StringComparison.Ordinal)) {
                return null;
            }
            var parent = UpgradeStoneSpec.Decode(id[..^CopySuffix.Length]);
            return parent.effect == "spellchain" ? parent.Description : null;
        }

        /// <summary>
        /// Reads the save's regionRunDefeatedBosses list by reflection and returns that list object
        /// itself, so adding to it changes the save data directly.
        /// </summary>
        private static List<string> Markers(SaveManager save) =>
            (List<string>)AccessTools.Field(typeof(SaveData), "regionRunDefeatedBosses")
                .GetValue(SaveData(save))!;

        private static SaveData SaveData(SaveManager save) =>
            (SaveData)AccessTools.Property(typeof(SaveManager), "ActiveSaveData")
                .GetValue(save, null)!;

        /// <summary>
        /// Also serves as the service id for claim checks. For example, Unit tier 2 gives
        /// "temple-stone-2", and Spell tier 1 gives "sanctuary-stone-1".
        /// </summary>
        internal static string Service(TempleKind kind, int tier) =>
            (kind == TempleKind.Unit ? "temple-stone-" : "sanctuary-stone-") + tier;

        internal static UpgradeStoneSpec GetOffer(SaveManager save, RewardState.Location location,
            TempleKind kind, int tier) {
            // Only Unit and Spell kinds with tier 1 or 2 are accepted. Spell maps to the
            // sanctuary pool.
            if ((kind != TempleKind.Unit && kind != TempleKind.Spell) || tier is < 1 or > 2)
                throw new ArgumentOutOfRangeException(nameof(tier));
            // For example, distance 3, branch 1, index 0 with Unit tier 1 gives the scope
            // "3.1.0.temple-stone-1". Each location and service pair therefore has its own offer.
            string scope = location.Distance + "." + location.Branch + "." + location.Index + "."
                + Service(kind, tier);
            string prefix = OfferPrefix + scope + "=";
            var markers = Markers(save);
            string? existing = markers.FirstOrDefault(s => s.StartsWith(prefix, StringComparison.Ordinal));
            // A stored offer is decoded and returned as it stands, so reloading or revisiting the
            // location does not reroll it.
            if (existing != null) return UpgradeStoneSpec.Decode(existing[prefix.Length..]);
            string oldPrefix = LegacyOfferPrefix + scope + "=";
            string? old = markers.FirstOrDefault(s => s.StartsWith(oldPrefix, StringComparison.Ordinal));
            // An unclaimed legacy offer falls through to a fresh roll, and the legacy marker stays
            // in the list.
            if (old != null && DivineRunState.ServiceClaimed(save, location, Service(kind, tier)))
                return UpgradeStoneSpec.Decode(old[oldPrefix.Length..]);
            EnsureCatalog();
            string pool = (kind == TempleKind.Unit ? "temple" : "sanctuary") + tier;
            // Classic saves draw from ClassicUpgradeStones; other saves filter the catalog by pool
            // name such as "temple1". Each stone is then expanded against the save. The ordinal
            // sort by key makes the picked index independent of the source order.
            var candidates = (SaveSlot.IsClassicDivine(save)
                    ? ClassicUpgradeStones.Pool(save, pool)
                    : catalog!.Where(s => s.pool == pool))
                .SelectMany(s => NativeUpgradeStones.Expand(s, save))
                .OrderBy(s => s.key, StringComparer.Ordinal)
                .ToList();
            if (candidates.Count == 0) throw new InvalidDataException("No native upgrade stones for " + pool);
            // PickIndex combines the save's seed with the scope, so the same run and location
            // always land on the same candidate.
            int seed = (int)AccessTools.Method(typeof(SaveData), "GetSeed")
                .Invoke(SaveData(save), null)!;
            var spec = candidates[UpgradeStoneSpec.PickIndex(seed, scope, candidates.Count)];
            // The marker is written before returning, so the next call takes the early return
            // above.
            markers.Add(prefix + spec.Encode());
            return spec;
        }

        internal static IReadOnlyList<UpgradeStoneSpec> Catalog {
            get { EnsureCatalog(); return catalog!; }
        }

        internal static (int Base, int Step) ClassicMagicPower {
            get { EnsureCatalog(); return classicMagicPower; }
        }

        /// <summary>
        /// Loads the catalog once. A config/upgrade-stones.json next to the assembly overrides the
        /// embedded resource, and the embedded resource must exist even when the config file is
        /// used.
        /// </summary>
        private static void EnsureCatalog() {
            if (catalog != null) return;
            DivineSeedRules.FreezeFile("upgrade-stones.json");
            string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
            var config = Path.Combine(root, "config", "upgrade-stones.json");
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DivineWar.upgrade-stones.json")
                ?? throw new InvalidDataException("Missing current upgrade-stone catalog.");
            var bundled = JSON.Parse(new StreamReader(stream).ReadToEnd());
            var document = File.Exists(config) ? JSON.Parse(File.ReadAllText(config)) : bundled;
            // A config that fails to parse, or whose schemaVersion is below 2, is replaced by the
            // bundled catalog.
            if (document == null || document["schemaVersion"].AsInt < 2) {
                document = bundled;
                Plugin.Log("Using bundled defaults for a legacy upgrade-stone catalog.");
            }
            var parsed = UpgradeStoneSpec.ParseCatalog(document);
            // In a schema 2 document, a stone whose magicPower still equals
            // PreviousRegionalMagicPower takes the bundled value for the same key. Single throws
            // if the bundled catalog lacks that key or has it twice.
            if (document["schemaVersion"].AsInt == 2) {
                var currentDefaults = UpgradeStoneSpec.ParseCatalog(bundled);
                foreach (var stone in parsed) {
                    if (stone.magicPower == UpgradeStoneSpec.PreviousRegionalMagicPower(stone))
                        stone.magicPower = currentDefaults.Single(s => s.key == stone.key).magicPower;
                }
            }
            classicMagicPower = UpgradeStoneSpec.ParseClassicMagicPower(document, bundled);
            // catalog is assigned last, so an exception during parsing leaves it null and the next
            // access tries again.
            catalog = parsed;
        }

        internal static CardUpgradeData Resolve(string id, AllGameData all) {
            // A cached entry that compares equal to null is rebuilt instead of returned.
            if (Data.TryGetValue(id, out var existing) && existing != null) return existing;
            bool copy = id.EndsWith(CopySuffix, StringComparison.Ordinal);
            string parentId = copy ? id[..^CopySuffix.Length] : id;
            var spec = UpgradeStoneSpec.Decode(parentId);
            // Native stones wrap an existing game upgrade, so the object comes from
            // NativeUpgradeStones and none of the fields below are set.
            if (spec.effect == "native") {
                if (copy) throw new InvalidDataException("Native upgrade does not define a Divine chain child.");
                var native = NativeUpgradeStones.Resolve(spec, all);
                Data[id] = native;
                return native;
            }
            var data = ScriptableObject.CreateInstance<CardUpgradeData>();
            data.name = "DivineWarStone_" + spec.key + (copy ? "_Copy" : "");
            Set(typeof(GameData), data, "id", id);
            // Any of these list fields that is still null gets a new instance of its declared
            // type, so the Get...().Add calls below have a list to add to.
            foreach (var name in new[] {
                "statusEffectUpgrades", "traitDataUpgrades", "removeTraitUpgrades", "triggerUpgrades",
                "cardTriggerUpgrades", "roomModifierUpgrades", "filters", "upgradesToRemove"
            }) {
                var field = AccessTools.Field(typeof(CardUpgradeData), name);
                if (field.GetValue(data) == null) field.SetValue(data, Activator.CreateInstance(field.FieldType));
            }
            // Both keys are hashed from the full id, so a parent and its copy child get separate
            // localization terms.
            Set(typeof(CardUpgradeData), data, "upgradeTitleKey", DisplayKey(id, spec, false));
            Set(typeof(CardUpgradeData), data, "upgradeDescriptionKey", DisplayKey(id, spec, true));
            // Spell stones put magicPower into both damage and heal; unit stones use attack for
            // damage and add no heal.
            Set(typeof(CardUpgradeData), data, "bonusDamage", spec.IsSpell ? spec.magicPower : spec.attack);
            Set(typeof(CardUpgradeData), data, "bonusHeal", spec.IsSpell ? spec.magicPower : 0);
            Set(typeof(CardUpgradeData), data, "bonusHP", spec.health);
            Set(typeof(CardUpgradeData), data, "bonusSize", spec.size);
            // The copy child's reduction is lowered by copyCostIncrease. For example,
            // costReduction 1 with copyCostIncrease 2 gives the copy -1, which makes it cost one
            // more. The X-cost field gets the same value.
            Set(typeof(CardUpgradeData), data, "costReduction", spec.costReduction - (copy ? spec.copyCostIncrease : 0));
            Set(typeof(CardUpgradeData), data, "xCostReduction", spec.costReduction - (copy ? spec.copyCostIncrease : 0));
            if (!copy) UpgradeStoneRegistry.AddTargetFilters(data, spec, all);

            if (copy) {
                // During spellchain resolution the parent is already in Data, so this lookup
                // returns the half-built parent instead of recursing into it again.
                data.GetUpgradesToRemove().Add(Resolve(parentId, all));
                // The copy removes its parent upgrade and the copy-on-play trait, adds self-purge,
                // and hides its upgrade icon.
                data.GetRemoveTraitUpgrades().Add("CardTraitCopyOnPlay");
                data.GetTraitDataUpgrades().Add(Trait("CardTraitSelfPurge"));
                Set(typeof(CardUpgradeData), data, "hideUpgradeIconOnCard", true);
            } else {
                if (spec.Status != null) data.GetStatusEffectUpgrades().Add(new StatusEffectStackData {
                    statusId = spec.Status, count = spec.statusCount
                });
                if (spec.Trait != null) {
                    var trait = Trait(spec.Trait);
                    if (spec.effect == "spellchain") {
                        // A spellchain trait gets paramInt 1 and links the copy child's upgrade
                        // data as its parameter.
                        Set(typeof(CardTraitData), trait, "paramInt", 1);
                        // Publish the parent before resolving its copy child.
                        Data[id] = data;
                        Set(typeof(CardTraitData), trait, "paramCardUpgradeData", Resolve(id + CopySuffix, all));
                    }
                    data.GetTraitDataUpgrades().Add(trait);
                }
                var icon = GetOfferIcon(spec, all);
                if (icon != null) Set(typeof(CardUpgradeData), data, "upgradeIcon", icon);
            }
            Data[id] = data;
            return data;
        }

        /// <summary>
        /// Gives the new trait an empty status-effect array instead of null.
        /// </summary>
        private static CardTraitData Trait(string name) {
            var trait = new CardTraitData { traitStateName = name };
            Set(typeof(CardTraitData), trait, "paramStatusEffects", Array.Empty<StatusEffectStackData>());
            return trait;
        }

        private static void Set(Type type, object target, string field, object value) {
            AccessTools.Field(type, field).SetValue(target, value);
        }

        /// <summary>
        /// Looks for an icon in a fixed order. A native stone uses the icon of the game upgrade it
        /// names. Other stones try a "Stone_&lt;effect&gt;.png" sprite, then the first game upgrade
        /// with an icon that matches the stone's status, then its trait, then its stat kind. As a
        /// last resort it takes any upgrade that has an icon.
        /// </summary>
        internal static Sprite? GetOfferIcon(UpgradeStoneSpec? spec, AllGameData all) {
            if (spec == null || all == null) return null;
            if (spec.effect == "native")
                return all.FindCardUpgradeData(spec.nativeUpgradeId)?.GetUpgradeIcon();
            var custom = DivineTempleServiceUI.LoadSprite("Stone_" + spec.effect + ".png");
            if (custom != null) return custom;
            var upgrades = all.GetAllCardUpgradeData();
            var stone = upgrades.FirstOrDefault(u => u != null && u.GetUpgradeIcon() != null
                && (spec.Status != null
                    ? u.GetStatusEffectUpgrades().Any(s => s.statusId == spec.Status)
                    : spec.Trait != null
                        ? u.GetTraitDataUpgrades().Any(t => t.traitStateName == spec.Trait)
                        : (spec.IsSpell ? u.GetBonusHeal() : spec.attack > 0 ? u.GetBonusDamage() : u.GetBonusHP()) > 0))
                ?? upgrades.FirstOrDefault(u => u != null && u.GetUpgradeIcon() != null);
            // Null when no upgrade has an icon at all.
            return stone?.GetUpgradeIcon();
        }

        /// <summary>
        /// Hashes the id FNV-1a style: each UTF-16 char is XORed in and the hash is multiplied by
        /// the 64-bit prime. The key carries 16 lowercase hex digits. Each call registers the term
        /// again for every language.
        /// </summary>
        private static string DisplayKey(string id, UpgradeStoneSpec spec, bool description) {
            ulong hash = 14695981039346656037UL;
            foreach (char c in id) {
                hash ^= c;
                // unchecked lets the multiplication wrap even in a checked build.
                unchecked { hash *= 1099511628211UL; }
            }
            string key = "DivineWar_Stone_" + hash.ToString("x16")
                + (description ? "_Description" : "_Title");
            Localize(key, description ? spec.DescriptionFor : spec.DisplayTitleFor);
            return key;
        }

        /// <summary>
        /// Rebuilds the key and terms for a stone id read back from saved data. A decode failure is
        /// logged and yields null instead of throwing.
        /// </summary>
        internal static string? SavedDisplayKey(string? id, bool description) {
            if (id == null || !id.StartsWith("tch.divinewar.stone.v1|", StringComparison.Ordinal)) return null;
            try {
                string parentId = id.EndsWith(CopySuffix, StringComparison.Ordinal)
                    ? id[..^CopySuffix.Length]
                    : id;
                return DisplayKey(id, UpgradeStoneSpec.Decode(parentId), description);
            } catch (Exception e) {
                Plugin.Error(e);
                return null;
            }
        }

        /// <summary>
        /// Finds or adds the term, sizes it to the source's language count, and fills each slot
        /// with the text produced for that language code.
        /// </summary>
        private static void Localize(string key, Func<string, string> text) {
            var source = LocalizationUtil.GetMainLanguageSource();
            var term = source.GetTermData(key, false)
                ?? source.AddTerm(key);
            term.SetNumLanguages(source.mLanguages.Count);
            for (int i = 0; i < source.mLanguages.Count; i++) {
                term.Languages[i] = text(source.mLanguages[i].Code);
            }
        }

        internal static bool Eligible(CardState card, UpgradeStoneSpec spec, SaveManager save, RelicManager? relics) {
            // Rejects cards that are purified, are abilities, or are of the wrong type: spell
            // stones need Spell and all others need Monster. Champions are rejected unless the
            // stone allows them.
            if (card == null || card.IsPurified || card.IsAnyAbility()
                || (card.GetCardType() != (spec.IsSpell ? CardType.Spell : CardType.Monster))
                || (card.IsChampionCard() && !spec.allowChampion)) {
                return false;
            }
            // The card's source data must exist and be playable, and the card must not carry the
            // unplayable trait.
            var source = save.GetAllGameData().FindCardData(card.GetCardDataID());
            if (source == null || source.GetCostType() == CardData.CostType.NonPlayable
                || card.GetTraits().Any(t => t.traitStateName == "CardTraitUnplayable")) return false;
            var data = Resolve(spec.Encode(), save.GetAllGameData());
            // Every target filter on the resolved upgrade must accept the card.
            if (data.GetFilters().Any(mask => !mask.FilterCard(card, relics))) return false;
            // A stats stone whose stats are all zero only reduces cost. For example, costReduction
            // 1 on a card that already costs 0 is rejected, unless the card consumes remaining
            // energy.
            bool inert = spec.effect == "stats" && spec.attack == 0 && spec.health == 0
                && spec.size == 0 && spec.magicPower == 0;
            if (spec.costReduction > 0 && inert && source.GetCostType() != CardData.CostType.ConsumeRemainingEnergy
                && card.GetCostWithoutTraits(true) <= 0) return false;
            // A trait the card already has cannot be added again.
            if (spec.Trait != null
                && card.GetTraits().Any(t => t.traitStateName == spec.Trait)) return false;
            var statuses = new List<StatusEffectStackData>();
            // A quick stone is refused for a card that already has a positive ambush stack.
            if (spec.effect == "quick" && card.TryGetStatusEffects(statuses)
                && statuses.Any(s => s.statusId == "ambush" && s.count > 0)) return false;
            // Attack and status stones need a unit that can attack. Missing spawn data gives null,
            // which is not false, so that card passes.
            if ((spec.attack > 0 || spec.Status != null)
                && card.GetSpawnCharacterData()?.GetCanAttack() == false) return false;
            // Size must stay at least 1. Size 2 with -1 leaves 1 and passes; size 1 with -1 leaves
            // 0 and fails.
            if (spec.size < 0 && card.GetSize(false) + spec.size < 1) return false;
            // Compares visible upgrades with the slot count from balance data and relic effects.
            // With null relics, the effect list stays empty.
            if (!spec.ignoreUpgradeLimit) {
                var effects = new List<IModifyCardUpgradeSlotCountRelicEffect>();
                relics?.GetRelicEffects(effects);
                if (card.GetVisibleUpgradeCount()
                    >= save.GetBalanceData().GetUpgradeSlots(card, effects, relics)) {
                    return false;
                }
            }
            return true;
        }

        internal static void Start(TempleKind kind, int tier, UpgradeStoneSpec spec,
            RewardState.Location location, SaveManager save, ScreenManager screens,
            Action returned) {
            // A current session is already open, so the caller's continuation runs at once and no
            // new screen opens.
            if (active != null && active.IsCurrent) {
                returned?.Invoke();
                return;
            }
            active = null;
            string run = Plugin.RunId(save);
            string service = Service(kind, tier);
            // Outside a divine run, without a run id, or once this service is claimed, only the
            // continuation runs.
            if (!Plugin.IsDivine || string.IsNullOrEmpty(run)
                || DivineRunState.ServiceClaimed(save, location, service)) {
                returned?.Invoke();
                return;
            }
            var relics = AllGameManagers.Instance.GetGameRunManagers().GetRelicManager();
            if (!save.GetDeckState().Any(c => Eligible(c, spec, save, relics))) {
                // The finished flag makes returned run once, even if both the button callback and
                // the close callback fire.
                bool finished = false;
                Action finish = () => {
                    if (!finished) {
                        finished = true;
                        returned?.Invoke();
                    }
                };
                screens.ShowDialog(new Dialog.Data {
                    content = DivineText.Get("stone.noCards"),
                    button1Text = DivineText.Get("common.confirm"),
                    callback1 = finish,
                    callbackClose = d => finish()
                });
                return;
            }
            // Run records the run id now, so IsCurrent can detect a run that has changed by the
            // time the screen completes.
            var session = new Session {
                Save = save,
                Run = run!,
                Location = location,
                Spec = spec,
                Service = service,
                Relics = relics!
            };
            active = session;
            // Registered before ShowScreen. It clears active only if that is still this session,
            // and it calls returned only while the run is unchanged.
            screens.OnScreenCompleted(ScreenName.Deck, _ => {
                if (ReferenceEquals(active, session)) active = null;
                if (session.IsCurrent) returned?.Invoke();
            });
            try {
                screens.ShowScreen(ScreenName.Deck, screen => {
                    session.Screen = (DeckScreen)screen;
                    // Default filters are off; eligibility comes from Filter through the
                    // CollectCardsForMode postfix instead.
                    session.Screen.Setup(new DeckScreen.Params {
                        mode = DeckScreen.Mode.ApplyCardUpgrade,
                        cardUpgradeData = Resolve(spec.Encode(), save.GetAllGameData()),
                        cardTypeFilter = spec.IsSpell ? CardType.Spell : CardType.Monster,
                        allowSelectChampion = spec.allowChampion,
                        ignoreUpgradeLimit = spec.ignoreUpgradeLimit,
                        ignoreDefaultFilters = true,
                        showCancel = true,
                        suppressWritingToReplay = true,
                        rewardSource = GrantableRewardData.Source.Shop,
                        overrideInstructionContent = DivineText.Format(
                            "stone.confirmHint", spec.Description, spec.shards)
                    });
                    var label = Plugin.Field<TMP_Text>(session.Screen, "instructionsTitleLabel");
                    if (label != null) label.text = spec.DisplayTitle;
                });
            } catch {
                if (ReferenceEquals(active, session)) active = null;
                throw;
            }
        }

        /// <summary>
        /// Acts only on the active session's own screen. Ineligible cards stay in the list but get
        /// a disabled reason.
        /// </summary>
        internal static void Filter(DeckScreen? screen, List<CardState>? cards) {
            if (active is not { } s || s.Screen != screen || !s.IsCurrent || cards == null) return;
            foreach (var card in cards)
                if (!Eligible(card, s.Spec, s.Save, s.Relics))
                    card.CurrentDisabledReason = CardState.UpgradeDisabledReason.AlreadyUpgraded;
        }

        /// <summary>
        /// Its result is the Harmony prefix result, where true lets the game's own confirm run. On
        /// screens without a session, the game's confirm is blocked only when a pending upgrade
        /// carries a stone id.
        /// </summary>
        internal static bool Confirm(DeckScreen screen) {
            var s = active;
            if (s == null || s.Screen != screen) {
                var upgrade = Plugin.Field<object>(screen, "cardUpgradesToApply");
                var datas = upgrade == null ? null
                    : Plugin.Field<List<CardUpgradeData>>(upgrade, "UpgradeDatas");
                return datas == null || !datas.Any(d => d != null && d.GetID().StartsWith(
                    "tch.divinewar.stone.v1|", StringComparison.Ordinal));
            }
            // A stale session closes its screen instead of committing.
            if (!s.IsCurrent) {
                active = null;
                screen.Close();
                return false;
            }
            var selected = Plugin.Field<List<int>>(screen, "_selectedIndices");
            var cards = Plugin.Field<List<DeckScreen.CardInfo>>(screen, "cardInfos");
            // Submitted blocks a second commit, and exactly one in-range selection is required.
            if (s.Submitted || selected == null || selected.Count != 1 || cards == null
                || selected[0] < 0 || selected[0] >= cards.Count) return false;
            var card = cards[selected[0]].cardState;
            string? error = Commit(s, card);
            // On success the screen closes; on error a dialog appears and the screen stays open
            // for another pick. The return is always false because this path replaces the game's
            // confirm.
            if (error == null) {
                s.Submitted = true;
                screen.Close();
            } else {
                AllGameManagers.Instance.GetScreenManager().ShowDialog(new Dialog.Data {
                    content = error,
                    button1Text = DivineText.Get("common.confirm")
                });
            }
            return false;
        }

        /// <summary>
        /// Checks the claim, deck membership and eligibility again before applying, then snapshots
        /// the marker list for rollback. It returns null on success or a localized error message.
        /// </summary>
        private static string? Commit(Session s, CardState card) {
            if (DivineRunState.ServiceClaimed(s.Save, s.Location, s.Service))
                return DivineText.Get("stone.used");
            if (!s.Save.GetDeckState().Contains(card) || !Eligible(card, s.Spec, s.Save, s.Relics))
                return DivineText.Get("stone.cardChanged");

            var markers = Markers(s.Save);
            var oldMarkers = markers.ToList();
            var upgrade = new CardUpgradeState();
            // Native stones apply the game's own upgrade data; other stones apply the resolved
            // stone data.
            upgrade.Setup(s.Spec.effect == "native"
                ? s.Save.GetAllGameData().FindCardUpgradeData(s.Spec.nativeUpgradeId)
                : Resolve(s.Spec.Encode(), s.Save.GetAllGameData()), false, false);
            // A false Add means a commit for this save is already running.
            if (!Commits.Add(s.Save)) return DivineText.Get("stone.busy");
            try {
                // While the save is in Commits, SaveManager.Save calls are skipped by the prefix
                // patch.
                card.ApplyPermanentUpgrade(upgrade, s.Save);
                if (!card.GetCardStateModifiers().GetCardUpgrades().Contains(upgrade))
                    throw new InvalidOperationException("Stone upgrade was not applied.");
                DivineRunState.AddShards(s.Save, s.Spec.shards);
                DivineRunState.ClaimService(s.Save, s.Location, s.Service);
            } catch (Exception e) {
                // Rollback removes the upgrade and its trait changes, marks the combined traits
                // dirty, refreshes the card text, and restores the marker list to the snapshot.
                var state = card.GetCardStateModifiers();
                int index = state.GetCardUpgrades().IndexOf(upgrade);
                if (index >= 0) card.RemoveUpgrade(index, state);
                card.RemoveTraitUpgrades(upgrade);
                AccessTools.Method(typeof(CardStateModifiers), "SetCombinedTraitsDirty")
                    .Invoke(state, null);
                card.UpdateDamageText();
                card.UpdateCardBodyText(s.Save);
                markers.Clear();
                markers.AddRange(oldMarkers);
                Plugin.Error(e);
                return DivineText.Get("stone.failed");
            } finally { Commits.Remove(s.Save); }
            // The save is held again for the relic callbacks. Their errors are logged but do not
            // fail an upgrade that has already been applied.
            Commits.Add(s.Save);
            try {
                s.Relics.OnCardPermanentUpgradeApplied(card,
                    Plugin.Field<CardManager>(s.Screen!, "cardManager"));
                s.Relics.ApplyCardStateModifiers(s.Save.GetDeckState());
            } catch (Exception e) {
                Plugin.Error(e);
            } finally { Commits.Remove(s.Save); }
            // This save runs after the save has left Commits, so it is the one save that goes
            // through.
            s.Save.Save(true, false);
            Plugin.Log("Divine stone committed: " + s.Service + "/" + s.Spec.key
                + ", shards=" + DivineRunState.GetShards(s.Save));
            return null;
        }

        /// <summary>
        /// State for one open stone screen, from Start through Commit.
        /// </summary>
        private sealed class Session {
            internal SaveManager Save = null!;
            internal string Run = null!;
            internal string Service = null!;
            internal RewardState.Location Location;
            internal UpgradeStoneSpec Spec = null!;
            internal RelicManager Relics = null!;
            internal DeckScreen? Screen;
            internal bool Submitted;
            /// <summary>
            /// False once the game leaves divine mode or the save's run id differs from the one
            /// captured at Start.
            /// </summary>
            internal bool IsCurrent => Plugin.IsDivine && Plugin.RunId(Save) == Run;
        }
    }

    [HarmonyPatch(typeof(AllGameData), nameof(AllGameData.FindCardUpgradeData))]
    internal static class LoadDivineStoneUpgrade {
        /// <summary>
        /// Stone ids are built by Resolve and skip the game's own lookup; every other id goes
        /// through the original.
        /// </summary>
        static bool Prefix(AllGameData __instance, string id, ref CardUpgradeData __result) {
            if (id == null || !id.StartsWith("tch.divinewar.stone.v1|", StringComparison.Ordinal))
                return true;
            __result = UpgradeStoneService.Resolve(id, __instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(DeckScreen), "CollectCardsForMode")]
    [HarmonyPriority(Priority.Last)]
    internal static class FilterDivineStoneCards {
        /// <summary>
        /// Runs last among postfixes so it marks the final card list.
        /// </summary>
        static void Postfix(DeckScreen __instance, ref List<CardState> __result) {
            UpgradeStoneService.Filter(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(DeckScreen), "ConfirmSelectedCard")]
    internal static class CommitDivineStone {
        static bool Prefix(DeckScreen __instance) => UpgradeStoneService.Confirm(__instance);
    }

    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.Save))]
    internal static class DeferStoneIntermediateSave {
        /// <summary>
        /// Returning false skips the save while this save is committing.
        /// </summary>
        static bool Prefix(SaveManager __instance) => !UpgradeStoneService.IsCommitting(__instance);
    }
}
