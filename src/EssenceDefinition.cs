using System;
using System.Collections.Generic;
using UnityEngine;

namespace DivineWar
{
    // Data contract for the essence fusion mechanic. A definition is pure
    // data: one unit of every unit may have an essence whose stats, mechanic
    // and card text are decided here. Definitions are committed as reviewable
    // JSON and applied at run start.
    [Serializable]
    internal sealed class EssenceDefinition
    {
        // Source card this essence belongs to.
        public string cardId;
        public string characterId;

        // Identity of the source data this was drafted against. A definition
        // whose digest no longer matches its source is stale and must not fuse.
        public string sourceDigest;
        public int definitionVersion;

        // "native" or "divinewar/region". "world" origins stay locked in v1.
        public string origin;

        // False for placeholder rows that ship in the data file but grant
        // nothing; they exist so every unit reports its own missing status.
        public bool reviewed;

        // Passive stat and cost effect, fused by the game's own card-upgrade
        // machinery.
        public int bonusAttack;
        public int bonusHealth;
        public int bonusSize;
        public int costChange;

        // The stat bonus and the added mechanic are each optional. A donor can
        // later regain its natural card text, but does not gain an already-fused
        // character mechanic retroactively.
        public bool nativeMechanics = true;
        public string mechanicText;
        public string cardText;
        public string notes;

        // Source text distinguishes a true semantic addition from stat-only
        // language. The former may extend the card's visible subtype list.
        public bool sourceAbility;

        // One of the support-owned templates that reproduce the unit's real
        // native executable fields. Missing identity rows are unavailable.
        public string abilityTemplateId;
        public bool replaceAbility;
        public string abilityName;
        public string abilityText;
        /// <summary>
        /// The initializers make these empty lists rather than null for any definition built
        /// without them.
        /// </summary>
        public List<int> sourceCardTraits = new List<int>();
        public List<string> traitNames = new List<string>();
        public List<string> addedSubtypes = new List<string>();
        public List<EssenceEffectSpec> abilityEffects = new List<EssenceEffectSpec>();
        public List<EssenceStatusSpec> statusEffects = new List<EssenceStatusSpec>();
        public List<EssenceTriggerSpec> triggers = new List<EssenceTriggerSpec>();
        public List<int> roomModifiers = new List<int>();
        /// <summary>
        /// Nullable so that an absent parameter stays distinct from an explicit zero.
        /// </summary>
        public int? roomModifierParamInt;

        // Marks this card as the Graft container.
        public bool sourceGraft;
        public bool requiresEmptyGraft;

        // Model Popper duplicates fusion-added permanent attributes, but not the
        // donor's base stats or its already-fused superclass.
        public bool inheritDonorPermanentStats;
        public bool grantsBanner;

        // Populated by the registry from the external mod's real ResourceCard,
        // never from the committed definition entry.
        internal ExternalEssenceSource externalSource;
        internal CardUpgradeData externalUpgrade;
        internal string unavailableReason;
    }
}
