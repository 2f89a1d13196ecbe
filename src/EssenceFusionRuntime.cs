/*
 * Builds and applies permanent essence upgrades that fuse a donor unit card from the deck into a
 * recipient unit, then removes the donor. Every stat, the banner flag, the subtypes and any
 * external provider reference are encoded into the upgrade's id string. TryDecode reads that id
 * back, and GetOrCreate caches one built upgrade per id, so the FindCardUpgradeData patch can
 * rebuild the same upgrade from a saved id. TryFuse runs its validation chain before changing
 * anything, with CanReceiveForDonor and CanReceive enforcing the slot limit. The remaining Harmony
 * patches expose fused banner and subtype data to deployment, character setup and subtype checks
 * in divine mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DivineWar {
    /// <summary>
    /// Fuses a donor unit card into a recipient unit as a permanent upgrade.
    /// The fusion is encoded in the upgrade id so saves can rebuild it.
    /// </summary>
    internal static class EssenceFusion {
        /// <summary>
        /// Id prefix Encode writes for fusions without an external source. The FindCardUpgradeData
        /// prefix below repeats all four prefix literals, so any change here needs the same change
        /// there.
        /// </summary>
        internal const string Prefix = "tch.divinewar.essence.v3|";
        /// <summary>
        /// Prefix Encode writes when the definition has an external source; these ids carry two
        /// extra trailing fields, the provider id and the upgrade id.
        /// </summary>
        internal const string ExternalPrefix = "tch.divinewar.essence.v4|";
        /// <summary>
        /// Only read by TryDecode, never written: this format has attack, health and size but no
        /// cost field.
        /// </summary>
        private const string PreviousPrefix = "tch.divinewar.essence.v2|";
        /// <summary>
        /// Only read by TryDecode: this format has just card id, character id, banner flag and
        /// subtypes, so its stats decode as zero.
        /// </summary>
        private const string LegacyPrefix = "tch.divinewar.essence.v1|";
        /// <summary>
        /// CanReceive rejects a card once it holds this many decodable fusions, and GetEssenceSlots
        /// caps its result at this count.
        /// </summary>
        internal const int SlotCapacity = 1;

        /// <summary>
        /// Built upgrades for non-external ids, keyed ordinally and never evicted, so one id always
        /// maps to the same instance.
        /// </summary>
        private static readonly Dictionary<string, CardUpgradeData> UpgradeData =
            new Dictionary<string, CardUpgradeData>(StringComparer.Ordinal);
        /// <summary>
        /// External entries also keep the provider's source upgrade, so GetOrCreate can rebuild
        /// when the provider hands back a different object for the same id.
        /// </summary>
        private static readonly Dictionary<string, (CardUpgradeData Source, CardUpgradeData Built)> ExternalData =
            new Dictionary<string, (CardUpgradeData Source, CardUpgradeData Built)>();

        /// <summary>
        /// Resolves the definition once and builds its upgrade, so the same Selection can be passed
        /// to CanReceiveForDonor and TryFuse. A null definition yields a null Upgrade.
        /// </summary>
        internal static Selection Prepare(CardState donor, AllGameData allData) {
            EssenceDefinition definition = Plugin.Essences.Resolve(donor);
            return new Selection {
                Definition = definition,
                Upgrade = CreateUpgradeData(definition, donor, allData)
            };
        }

        /// <summary>
        /// Returns null on success, or the localized message for the first failed check. Every
        /// check runs before the deck is touched, and the order of the final steps is apply,
        /// verify, graft, then remove the donor.
        /// </summary>
        internal static string TryFuse(SaveManager save, RelicManager relics, CardState recipient, CardState donor, Selection prepared = null) {
            if (!Plugin.IsDivine || save == null || recipient is null || donor is null)
                return DivineText.Get("essence.wrongMode");

            List<CardState> deck = save.GetDeckState();
            // Both cards must be in the deck and be different objects.
            if (deck == null || !deck.Contains(recipient) || !deck.Contains(donor) || ReferenceEquals(recipient, donor))
                return DivineText.Get("essence.chooseDistinct");

            if (!recipient.IsMonsterCard() || recipient.GetSpawnCharacterData() == null)
                return DivineText.Get("essence.recipientNotUnit");

            // Without a prepared selection, the definition and upgrade are built here from the
            // save's game data.
            if (prepared == null)
                prepared = Prepare(donor, save.GetAllGameData());

            EssenceDefinition definition = prepared.Definition;
            if (definition == null)
                return DivineText.Get("essence.invalidDonor");
            // A definition can resolve but be disabled; its own reason text is returned unchanged.
            if (definition.unavailableReason != null)
                return definition.unavailableReason;

            if (!CanReceiveForDonor(save, relics, recipient, donor, prepared))
                return DivineText.Get("essence.invalidRecipient");

            CardUpgradeData upgrade = prepared.Upgrade;
            if (upgrade == null)
                return DivineText.Get("essence.missingUpgrade");

            CardState graft = null;
            // Graft-based essences prepare the donor's graft card before the upgrade is applied,
            // so a missing graft aborts with the deck unchanged.
            if (definition.sourceGraft) {
                graft = EssenceGrafts.Prepare(save, relics, donor);
                if (graft is null)
                    return DivineText.Get("essence.missingGraft");
            }

            var upgradeState = new CardUpgradeState();
            upgradeState.Setup(upgrade, false, false);
            recipient.ApplyPermanentUpgrade(upgradeState, save, false, null);
            // Presence is re-checked by id after applying; on failure the method returns before
            // attaching a graft or removing the donor.
            if (!HasUpgrade(recipient, upgrade.GetID()))
                return DivineText.Get("essence.applyFailed");

            if (!(graft is null)) {
                // AddGraftedCardState returns an index that GraftEquipment uses to link the graft
                // to the recipient.
                int graftIndex = save.AddGraftedCardState(graft);
                recipient.GetCardStateModifiers().GraftEquipment(graftIndex, save);
            }

            // The donor is removed last, so every earlier failure leaves it in the deck.
            save.RemoveCardFromDeck(donor);
            return null;
        }

        internal static bool HasUpgrade(CardState card, string id) {
            // Compares upgrade data ids with string equality, which is ordinal.
            return !(card is null)
                && card.GetCardStateModifiers().GetCardUpgrades().Any(u => u.GetCardUpgradeDataId() == id);
        }

        internal static CardUpgradeData CreateUpgradeData(CardState donor, AllGameData allData) {
            return CreateUpgradeData(Plugin.Essences.Resolve(donor), donor, allData);
        }

        /// <summary>
        /// Returns null for a missing or disabled definition. Otherwise it encodes the definition
        /// and donor into an id and fetches or builds that id, so donors whose definitions and
        /// inherited stats encode identically share one cached upgrade.
        /// </summary>
        internal static CardUpgradeData CreateUpgradeData(EssenceDefinition essence, CardState donor, AllGameData allData) {
            if (essence == null || essence.unavailableReason != null)
                return null;
            return GetOrCreate(Encode(essence, donor), allData, donor.GetSpawnCharacterData(), essence.externalUpgrade);
        }

        internal static bool CanReceiveForDonor(SaveManager save, RelicManager relics, CardState recipient, CardState donor, Selection prepared = null) {
            // Starts with the general slot and unit checks in CanReceive, then adds the checks
            // that depend on this donor.
            if (ReferenceEquals(recipient, donor) || !CanReceive(save, relics, recipient))
                return false;

            EssenceDefinition essence = prepared?.Definition ?? Plugin.Essences.Resolve(donor);
            // Graft-based essences need a recipient with no graft on its card state and none on
            // its spawn character.
            if (essence != null && (essence.sourceGraft || essence.requiresEmptyGraft)) {
                if (!(recipient.GetCardStateModifiers().GraftedEquipmentCardState is null)
                    || recipient.GetSpawnCharacterData()?.GetGraftedEquipment() != null)
                    return false;
            }

            // Without a selection, this builds and caches the upgrade just to inspect its ability
            // flags.
            CardUpgradeData upgrade = prepared == null
                ? CreateUpgradeData(essence, donor, save.GetAllGameData())
                : prepared.Upgrade;
            if (upgrade == null)
                return false;

            // BuildUpgrade sets both flags whenever the donor character has a unit ability. Such
            // an essence only fits units with neither a base ability nor an ability upgrade.
            if (upgrade.GetUnitAbilityUpgrade() != null && upgrade.GetDoNotReplaceExistingUnitAbility())
                return recipient.GetSpawnCharacterData()?.GetUnitAbilityCardData() == null
                    && !recipient.HasUnitAbilityUpgrade();

            return true;
        }

        internal static bool CanReceiveForDonorAfterUpgrade(SaveManager save, RelicManager relics, CardState recipient, CardState donor) {
            // Checks only the save, deck membership and distinctness; slot capacity and graft
            // state are not re-examined.
            if (save is null)
                return false;
            // Comparing with true turns a null deck into false.
            return save.GetDeckState()?.Contains(recipient) == true
                && save.GetDeckState().Contains(donor)
                && !ReferenceEquals(recipient, donor);
        }

        /// <summary>
        /// Builds the recipient-choice text: a heading naming the donor, then each nonzero stat
        /// delta, then mechanic text, joined with a localized separator.
        /// </summary>
        internal static string GetPreviewText(CardState donor, CardUpgradeData upgrade, SaveManager save, RelicManager relics, EssenceDefinition authored = null) {
            CharacterData character = donor.GetSpawnCharacterData();
            string name = character?.GetName();
            if (string.IsNullOrWhiteSpace(name))
                name = donor.GetTitle();

            var parts = new List<string> { DivineText.Format("essence.chooseRecipient", name) };

            // Positive values get an explicit plus, and negatives already print their minus. For
            // example, bonusDamage 3 gives "+3" before the Attack sprite.
            if (upgrade.GetBonusDamage() != 0)
                parts.Add((upgrade.GetBonusDamage() > 0 ? "+" : "") + upgrade.GetBonusDamage() + "<sprite name=\"Attack\">");
            if (upgrade.GetBonusHP() != 0)
                parts.Add((upgrade.GetBonusHP() > 0 ? "+" : "") + upgrade.GetBonusHP() + "<sprite name=\"Health\">");
            if (upgrade.GetBonusSize() != 0)
                parts.Add((upgrade.GetBonusSize() > 0 ? "+" : "") + upgrade.GetBonusSize() + "<sprite name=\"Capacity\">");
            // The sign is inverted for display. costReduction 2 shows "-2" Ember and -1 shows
            // "+1"; because BuildUpgrade stores costReduction as -costChange, costChange 1 shows
            // "+1".
            if (upgrade.GetCostReduction() != 0)
                parts.Add((upgrade.GetCostReduction() > 0 ? "-" : "+") + Math.Abs(upgrade.GetCostReduction()) + "<sprite name=\"Ember\">");

            // Falls back to looking the definition up by card id and character id.
            if (authored == null)
                authored = Plugin.Essences.Find(donor.GetCardDataID(), character?.GetID());

            // Reviewed definitions show authored text. Otherwise the game's own upgrade text is
            // used, and an exception there is logged and the text left out so the preview still
            // renders.
            if (authored != null && authored.reviewed) {
                string reviewed = GetReviewedPreviewText(authored, upgrade);
                if (!string.IsNullOrEmpty(reviewed))
                    parts.Add(reviewed);
            } else {
                try {
                    upgrade.GetCardText(out string text, donor, relics, save, true, false);
                    if (!string.IsNullOrWhiteSpace(text))
                        parts.Add(text);
                } catch (Exception ex) {
                    Plugin.Error(ex);
                }
            }

            return string.Join(DivineText.Get("essence.previewSeparator"), parts);
        }

        internal static string GetReviewedPreviewText(EssenceDefinition definition, CardUpgradeData upgrade) {
            // A localized override keyed by the entry's cardId replaces the authored mechanicText
            // when one is configured.
            string text = EssenceTextFormatter.Format(
                DivineText.Configured("essence.entry." + definition.cardId + ".mechanicText", definition.mechanicText));
            if (!definition.inheritDonorPermanentStats)
                return text;

            // Stat-inheriting entries whose text is empty, or whose authored text equals this one
            // literal, show the generic carapace rule instead.
            if (string.IsNullOrEmpty(text) || definition.mechanicText == "+?攻，+？血")
                text = EssenceTextFormatter.Format(DivineText.Get("essence.carapaceRule"));

            // The empty note is appended only when inheritance produced neither an attack nor an
            // HP bonus.
            if (upgrade.GetBonusDamage() != 0 || upgrade.GetBonusHP() != 0)
                return text;
            return text + DivineText.Get("essence.carapaceEmpty");
        }

        internal static bool CanReceive(SaveManager save, RelicManager relics, CardState card) {
            // Counts only permanent fusions that decode, so with a capacity of 1 any existing
            // fusion blocks another. The relics argument is not read.
            return save != null
                && !(card is null)
                && card.IsMonsterCard()
                && card.GetSpawnCharacterData() != null
                && GetFusions(card).Count() < SlotCapacity;
        }

        /// <summary>
        /// Lazily yields a payload for each permanent upgrade whose id decodes and skips all
        /// others; a null card yields nothing.
        /// </summary>
        internal static IEnumerable<EssencePayload> GetFusions(CardState card) {
            if (card is null)
                yield break;
            foreach (CardUpgradeState upgrade in card.GetCardStateModifiers().GetCardUpgrades()) {
                if (TryDecode(upgrade.GetCardUpgradeDataId(), out EssencePayload payload))
                    yield return payload;
            }
        }

        internal static EssencePayload[] GetEssenceSlots(CardState card, bool includePreview = false) {
            // Permanent fusions are taken first and capped. A preview adds at most the first
            // decodable temporary upgrade, and only into a free slot, so the result never exceeds
            // SlotCapacity.
            List<EssencePayload> slots = GetFusions(card).Take(SlotCapacity).ToList();
            if (includePreview && slots.Count < SlotCapacity && !(card is null)) {
                foreach (CardUpgradeState upgrade in card.GetTemporaryCardStateModifiers().GetCardUpgrades()) {
                    if (TryDecode(upgrade.GetCardUpgradeDataId(), out EssencePayload payload)) {
                        slots.Add(payload);
                        break;
                    }
                }
            }
            return slots.ToArray();
        }

        internal static bool HasBanner(CardState card) {
            // Checks permanent fusions only; temporary preview upgrades do not count.
            return GetFusions(card).Any(e => e.banner);
        }

        internal static string GetSourceName(CardState card, AllGameData allData) {
            // Uses the first slot, preview included: the character name first, then the card name.
            // Only an external fusion with no name falls back to the localized unknown text;
            // otherwise a missing name returns null.
            EssencePayload payload = GetEssenceSlots(card, true).FirstOrDefault();
            if (payload == null || allData == null)
                return null;

            string name = allData.FindCharacterData(payload.characterId)?.GetName();
            if (string.IsNullOrWhiteSpace(name))
                name = allData.FindCardData(payload.cardId)?.GetName();

            if (!string.IsNullOrWhiteSpace(name) || payload.externalSource == null)
                return name;
            return DivineText.Get("essence.unknown");
        }

        internal static List<SubtypeData> AddedSubtypes(CardState card, bool includePreview = false) {
            // Accumulates subtypes unique by Key; the local Add drops null and none subtypes.
            var result = new List<SubtypeData>();

            void Add(SubtypeData subtype) {
                if (!(subtype is null) && !subtype.IsNone && !result.Any(x => x.Key == subtype.Key))
                    result.Add(subtype);
            }

            foreach (EssencePayload payload in GetEssenceSlots(card, includePreview)) {
                if (payload.banner)
                    Add(SubtypeManager.GetSubtypeData("SubtypesData_BannerUnit"));

                foreach (string key in payload.subtypes)
                    Add(SubtypeManager.GetSubtypeData(key));

                // Internal fusions, and external ones whose encoded subtypes already include a
                // custom key, stop here; only the remaining external fusions inherit subtypes from
                // the live character.
                if (payload.externalSource == null || payload.subtypes.Any(EssenceCatalog.IsCustomSubtypeKey))
                    continue;

                // Looks the character up through the current save's game data and reads its
                // subtypeKeys field by reflection. A null at any step skips this payload.
                CharacterData character = GameObjectUtil.OrNull<AllGameManagers>(AllGameManagers.Instance)
                    ?.GetSaveManager()?.GetAllGameData()?.FindCharacterData(payload.characterId);
                List<string> keys = character == null ? null : Plugin.Field<List<string>>(character, "subtypeKeys");
                if (keys == null)
                    continue;

                // Only transferable conductor subtypes with custom keys are inherited.
                foreach (SubtypeData subtype in EssenceCatalog.TransferableConductorSubtypes(SubtypeManager.GetSubtypeData(keys))) {
                    if (EssenceCatalog.IsCustomSubtypeKey(subtype.Key))
                        Add(subtype);
                }
            }

            return result;
        }

        /// <summary>
        /// Joins the fields with pipes and escapes the text fields, so ids containing '|' or ','
        /// cannot shift TryDecode's split. For example, card "A", character "B", attack 2, health
        /// 3, size 0, cost 1, banner set and no subtypes gives Prefix + "A|B|2|3|0|1|1|". That is
        /// eight fields, the last one empty.
        /// </summary>
        private static string Encode(EssenceDefinition essence, CardState donor) {
            int attack = essence.bonusAttack;
            int health = essence.bonusHealth;
            // Stat-inheriting essences add the donor's accumulated permanent damage and HP to the
            // authored bonuses, so the value is fixed at fusion time inside the id.
            if (essence.inheritDonorPermanentStats) {
                CardStateModifiers modifiers = donor.GetCardStateModifiers();
                if (!(modifiers is null)) {
                    attack = WithDonorGrowth(attack, modifiers.GetAdditionalDamage());
                    health = WithDonorGrowth(health, modifiers.GetAdditionalHP());
                }
            }

            // Empty and duplicate subtype keys are dropped, keeping their first-seen order.
            string[] subtypes = (essence.addedSubtypes ?? new List<string>())
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct()
                .ToArray();

            ExternalEssenceSource external = essence.externalSource;
            return (external == null ? Prefix : ExternalPrefix)
                + Uri.EscapeDataString(essence.cardId) + "|"
                + Uri.EscapeDataString(essence.characterId) + "|"
                + attack + "|"
                + health + "|"
                + essence.bonusSize + "|"
                + essence.costChange + "|"
                + (essence.grantsBanner ? "1" : "0") + "|"
                + string.Join(",", subtypes.Select(Uri.EscapeDataString))
                + (external == null
                    ? ""
                    : "|" + Uri.EscapeDataString(external.ProviderId) + "|" + Uri.EscapeDataString(external.UpgradeId));
        }

        private static int WithDonorGrowth(int bonus, IEnumerable<int> values) {
            // Sums in long and treats a negative total as no growth, capping at int.MaxValue. For
            // example, bonus 2 with values {3, -1} gives 4, and with {-5} gives 2.
            return (int)Math.Min(int.MaxValue, bonus + Math.Max(0L, values.Sum(v => (long)v)));
        }

        /// <summary>
        /// Returns false, leaving payload null, for unknown prefixes, wrong field counts, banner
        /// flags other than "0" or "1", bad escapes, and unparsable or overflowing numbers.
        /// </summary>
        internal static bool TryDecode(string id, out EssencePayload payload) {
            payload = null;
            if (id == null)
                return false;

            bool legacy = id.StartsWith(LegacyPrefix, StringComparison.Ordinal);
            bool previous = id.StartsWith(PreviousPrefix, StringComparison.Ordinal);
            bool external = id.StartsWith(ExternalPrefix, StringComparison.Ordinal);
            if (!legacy && !previous && !external && !id.StartsWith(Prefix, StringComparison.Ordinal))
                return false;

            // Field layouts are v1 card|char|banner|subtypes (4 fields), v2
            // card|char|atk|hp|size|banner|subtypes (7), v3 adding cost at index 5 (8), and v4
            // adding provider and upgrade ids (10).
            string prefix = legacy ? LegacyPrefix : previous ? PreviousPrefix : external ? ExternalPrefix : Prefix;
            // Empty entries are kept so that an empty subtype list still counts as a field.
            string[] parts = id.Substring(prefix.Length).Split('|', StringSplitOptions.None);
            int bannerIndex = legacy ? 2 : previous ? 5 : 6;
            int expectedLength = legacy ? 4 : previous ? 7 : external ? 10 : 8;
            if (parts.Length != expectedLength || (parts[bannerIndex] != "0" && parts[bannerIndex] != "1"))
                return false;

            try {
                // Only v3 and v4 ids are marked reviewed, so BuildUpgrade never looks up a
                // definition for older ids.
                payload = new EssencePayload {
                    cardId = Uri.UnescapeDataString(parts[0]),
                    characterId = Uri.UnescapeDataString(parts[1]),
                    attack = legacy ? 0 : int.Parse(parts[2]),
                    health = legacy ? 0 : int.Parse(parts[3]),
                    size = legacy ? 0 : int.Parse(parts[4]),
                    costChange = legacy || previous ? 0 : int.Parse(parts[5]),
                    banner = parts[bannerIndex] == "1",
                    subtypes = parts[bannerIndex + 1].Length == 0
                        ? new string[0]
                        : parts[bannerIndex + 1].Split(',', StringSplitOptions.None).Select(Uri.UnescapeDataString).ToArray(),
                    reviewed = !legacy && !previous
                };

                if (external) {
                    string providerId = Uri.UnescapeDataString(parts[8]);
                    string upgradeId = Uri.UnescapeDataString(parts[9]);
                    // External ids are rejected when the provider is unsupported, the upgrade or
                    // character id is blank, or the character is official.
                    if (!ExternalEssenceProviders.IsSupported(providerId)
                        || string.IsNullOrWhiteSpace(upgradeId)
                        || string.IsNullOrWhiteSpace(payload.characterId)
                        || EssenceCatalog.IsOfficialCharacter(payload.characterId)) {
                        payload = null;
                        return false;
                    }
                    payload.externalSource = new ExternalEssenceSource(providerId, payload.characterId, upgradeId);
                }
                return true;
            } catch (Exception ex) when (ex is UriFormatException || ex is FormatException || ex is OverflowException) {
                return false;
            }
        }

        /// <summary>
        /// Returns null for undecodable ids; otherwise returns the cached build or builds and
        /// caches a new one.
        /// </summary>
        internal static CardUpgradeData GetOrCreate(string id, AllGameData allData, CharacterData donorCharacter = null, CardUpgradeData externalUpgrade = null) {
            if (!TryDecode(id, out EssencePayload payload))
                return null;

            bool external = payload.externalSource != null;
            if (external) {
                // When no source is passed in, the provider is asked to restore it; on failure
                // nothing is cached. A cache hit requires the same source object, otherwise the
                // entry is rebuilt and overwritten.
                if (externalUpgrade == null && !TryRestoreExternal(payload, allData, out externalUpgrade, out _))
                    return null;
                if (ExternalData.TryGetValue(id, out var cached) && ReferenceEquals(cached.Source, externalUpgrade))
                    return cached.Built;
            } else if (UpgradeData.TryGetValue(id, out CardUpgradeData existing)) {
                return existing;
            }

            CardUpgradeData created = BuildUpgrade(id, allData, donorCharacter, payload, externalUpgrade);
            if (external)
                ExternalData[id] = (externalUpgrade, created);
            else
                UpgradeData.Add(id, created);
            return created;
        }

        /// <summary>
        /// Succeeds only if the character exists in allData, the provider reports the source
        /// available, and the restored upgrade id matches the encoded one. reason holds the message
        /// for the first failure.
        /// </summary>
        internal static bool TryRestoreExternal(EssencePayload payload, AllGameData allData, out CardUpgradeData upgrade, out string reason) {
            upgrade = null;
            if (allData?.FindCharacterData(payload.characterId) == null) {
                reason = DivineText.Format("menu.missingCharacter", payload.characterId);
                return false;
            }

            ExternalEssenceResult result = ExternalEssenceProviders.Restore(payload.externalSource);
            reason = ExternalEssenceUpgrade.Unavailable(result);
            if (reason != null)
                return false;

            if (!string.Equals(result.UpgradeId, payload.externalSource.UpgradeId, StringComparison.Ordinal)) {
                reason = DivineText.Get("essence.externalMissing");
                return false;
            }

            upgrade = result.Upgrade;
            return true;
        }

        internal static CardUpgradeData BuildUpgrade(string id, AllGameData allData, CharacterData donorCharacter, EssencePayload payload, CardUpgradeData externalUpgrade) {
            // The encoded id is written into GameData's private id field, so the game's id lookups
            // and saves see the encoded string.
            CardUpgradeData upgrade = ScriptableObject.CreateInstance<CardUpgradeData>();
            upgrade.name = "DivineWarEssence";
            AccessTools.Field(typeof(GameData), "id").SetValue(upgrade, id);

            // Null list fields are replaced with empty instances of their declared type, so the
            // Add calls below and the game's own iteration do not meet null.
            foreach (string listName in new[] {
                "statusEffectUpgrades", "traitDataUpgrades", "removeTraitUpgrades", "triggerUpgrades",
                "cardTriggerUpgrades", "roomModifierUpgrades", "filters", "upgradesToRemove" }) {
                FieldInfo field = AccessTools.Field(typeof(CardUpgradeData), listName);
                if (field.GetValue(upgrade) == null)
                    field.SetValue(upgrade, Activator.CreateInstance(field.FieldType));
            }

            void Set(string fieldName, object value) =>
                AccessTools.Field(typeof(CardUpgradeData), fieldName).SetValue(upgrade, value);

            Set("upgradeTitleKey", DivineText.Get("essence.upgradeTitle"));
            Set("hideUpgradeIconOnCard", true);
            Set("bonusDamage", payload.attack);
            Set("bonusHP", payload.health);
            Set("bonusSize", payload.size);
            // The payload's costChange is stored negated.
            Set("costReduction", -payload.costChange);

            // External builds keep only the encoded stats plus what Apply copies from the
            // provider's upgrade. With no source, as in run history, the upgrade is stats only.
            if (payload.externalSource != null) {
                if (externalUpgrade != null)
                    ExternalEssenceUpgrade.Apply(upgrade, externalUpgrade);
                return upgrade;
            }

            // The donor character passed in takes precedence over the lookup by id.
            CharacterData character = donorCharacter ?? allData?.FindCharacterData(payload.characterId);
            CardData card = allData?.FindCardData(payload.cardId);
            EssenceDefinition definition = payload.reviewed ? Plugin.Essences.Find(payload.cardId, payload.characterId) : null;
            // Entries without a reviewed definition always copy native mechanics; reviewed
            // definitions can turn this off.
            bool nativeMechanics = definition == null || definition.nativeMechanics;

            if (character != null && nativeMechanics) {
                // Status effects are copied, while triggers, room modifiers and traits are added
                // as references. Special-ability triggers are left out.
                foreach (StatusEffectStackData status in character.GetStartingStatusEffects() ?? Array.Empty<StatusEffectStackData>()) {
                    if (!(status is null))
                        upgrade.GetStatusEffectUpgrades().Add(status.Copy());
                }
                foreach (CharacterTriggerData trigger in character.GetTriggers()) {
                    if (!(trigger is null) && !CharacterTriggerData.IsSpecialAbilityTrigger(trigger.GetTrigger()))
                        upgrade.GetCharacterTriggerUpgrades().Add(trigger);
                }
                foreach (RoomModifierData modifier in character.GetRoomModifiersData()) {
                    if (!(modifier is null))
                        upgrade.GetRoomModifierUpgrades().Add(modifier);
                }
                CardData ability = character.GetUnitAbilityCardData();
                if (ability != null) {
                    // These two fields together drive the ability check in CanReceiveForDonor.
                    Set("unitAbilityUpgrade", ability);
                    Set("doNotReplaceExistingUnitAbility", true);
                }
            }

            if (card != null && nativeMechanics) {
                foreach (CardTraitData trait in card.GetTraits()) {
                    if (!(trait is null))
                        upgrade.GetTraitDataUpgrades().Add(trait);
                }
                foreach (CardTriggerEffectData trigger in card.GetCardTriggers()) {
                    if (!(trigger is null))
                        upgrade.GetCardTriggerUpgrades().Add(trigger);
                }
                foreach (CharacterTriggerData trigger in card.GetEffectTriggers()) {
                    if (!(trigger is null) && !CharacterTriggerData.IsSpecialAbilityTrigger(trigger.GetTrigger()))
                        upgrade.GetCharacterTriggerUpgrades().Add(trigger);
                }
            }

            // Authored mechanics are applied after native ones, on top of them.
            if (definition != null && definition.reviewed)
                EssenceMechanics.Apply(upgrade, definition, character, allData);

            if (allData != null) {
                // Borrows the icon of the first game upgrade that has one.
                CardUpgradeData iconSource = allData.GetAllCardUpgradeData()
                    .FirstOrDefault(x => x != null && x.GetUpgradeIcon() != null);
                if (iconSource != null)
                    Set("upgradeIcon", iconSource.GetUpgradeIcon());
            }

            return upgrade;
        }

        /// <summary>
        /// Carries the result of Prepare between the eligibility check and the fusion.
        /// </summary>
        internal sealed class Selection {
            internal EssenceDefinition Definition;
            internal CardUpgradeData Upgrade;
        }
    }

    /// <summary>
    /// Decoded form of an essence id; externalSource is set only for v4 ids.
    /// </summary>
    internal sealed class EssencePayload {
        internal string cardId;
        internal string characterId;
        internal int attack;
        internal int health;
        internal int size;
        internal int costChange;
        internal bool reviewed;
        internal bool banner;
        internal string[] subtypes;
        internal ExternalEssenceSource externalSource;
    }

    [HarmonyPatch(typeof(AllGameData), "FindCardUpgradeData")]
    internal static class LoadEssenceUpgrades {
        /// <summary>
        /// Returning false skips the game's lookup and uses __result. Nested essence ids resolve
        /// first, non-essence ids go to the original method, and essence ids never do, even when
        /// the build fails.
        /// </summary>
        private static bool Prefix(AllGameData __instance, string id, ref CardUpgradeData __result) {
            if (EssenceMechanics.TryResolveNested(id, __instance, out CardUpgradeData nested)) {
                __result = nested;
                return false;
            }

            if (id == null
                || (!id.StartsWith("tch.divinewar.essence.v3|", StringComparison.Ordinal)
                    && !id.StartsWith("tch.divinewar.essence.v4|", StringComparison.Ordinal)
                    && !id.StartsWith("tch.divinewar.essence.v2|", StringComparison.Ordinal)
                    && !id.StartsWith("tch.divinewar.essence.v1|", StringComparison.Ordinal)))
                return true;

            __result = EssenceFusion.GetOrCreate(id, __instance, null, null);
            // During run-history drawing, an external id whose source cannot be restored is still
            // built, stats only, and not cached.
            if (__result == null
                && ReadExternalEssenceHistory.Active
                && EssenceFusion.TryDecode(id, out EssencePayload payload)
                && payload.externalSource != null)
                __result = EssenceFusion.BuildUpgrade(id, __instance, null, payload, null);
            return false;
        }
    }

    /// <summary>
    /// While run history is drawn, external essences whose source is gone are
    /// still rebuilt so the history entry can be shown.
    /// </summary>
    [HarmonyPatch(typeof(RunSummaryDetailsUI), "AddCards")]
    internal static class ReadExternalEssenceHistory {
        /// <summary>
        /// Per-thread nesting count; Finalizer runs even when AddCards throws, so the count returns
        /// to zero.
        /// </summary>
        [ThreadStatic]
        private static int depth;

        internal static bool Active => depth > 0;

        private static void Prefix() {
            depth++;
        }

        private static void Finalizer() {
            depth--;
        }
    }

    [HarmonyPatch(typeof(CardManager), "IsBannerCard")]
    internal static class FusedBannerInDeployment {
        private static void Postfix(CardState card, ref bool __result) {
            // Only turns a false result true, and only in divine mode.
            if (!__result && Plugin.IsDivine)
                __result = EssenceFusion.HasBanner(card);
        }
    }

    [HarmonyPatch(typeof(CharacterState), "SetupSubtypes")]
    internal static class FusedCharacterSubtypes {
        private static void Postfix(CharacterState __instance) {
            if (!Plugin.IsDivine)
                return;

            List<SubtypeData> subtypes = __instance.GetSubtypes();
            // Appends permanent fusion subtypes after the game's setup, skipping keys already
            // present; preview upgrades are excluded.
            foreach (SubtypeData subtype in EssenceFusion.AddedSubtypes(__instance.GetSpawnerCard(), false)) {
                if (!subtypes.Any(x => x.Key == subtype.Key))
                    subtypes.Add(subtype);
            }
        }
    }

    [HarmonyPatch(typeof(CardManager), "DoesCardStatePassSubtypeCheck")]
    internal static class FusedCardSubtypeChecks {
        private static void Postfix(CardState cardState, SubtypeData subtype, ref bool __result) {
            // Only rescues failed checks, matching by subtype key against permanent fusion
            // subtypes.
            if (!__result && Plugin.IsDivine && !(subtype is null) && !subtype.IsNone)
                __result = EssenceFusion.AddedSubtypes(cardState, false).Any(x => x.Key == subtype.Key);
        }
    }
}
