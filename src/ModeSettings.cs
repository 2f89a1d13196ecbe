/*
 * Turns a JSON mode document into a checked settings object and completes the document from the
 * embedded defaults. Load reads mode.jsonc or mode.json from a config folder beside the assembly,
 * or the embedded defaults when neither exists, and passes the text through Parse to FromDocument.
 * FromDocument fills the public fields by name, then fills in the titan finale, the classic
 * subjects, the chosen mechanics and the feeding-upgrade statuses from the cached default
 * document. It then checks value ranges and writes the remaining field values back into the
 * caller's document, which it keeps as Document. ClassicTitanSettings turns the completed finale
 * row into a fixed enemy profile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace DivineWar
{
    /// <summary>
    /// Validated configuration for the Divine enemy mode. The source document is
    /// completed with the embedded defaults.
    /// </summary>
    [Serializable]
    internal sealed class ModeSettings
    {
        public int shardsPerFusion = 25;
        public int shardsPerSpellStitch = 25;
        public bool allowChampionRecipients;
        public bool spellStitchCanAffectBosses = true;
        public string[] spellStitchBossBlockedStatuses = new[] { "fragile", "burnout" };
        public int shardStep = 20;
        public int maxShardTier = 6;
        public int enemyAttackPerTier = 1;
        public int enemyHealthPerTier = 3;
        public bool enableServiceTesting;
        internal I2.Loc.SimpleJSON.JSONClass Document;
        internal I2.Loc.SimpleJSON.JSONClass EffectiveClassicTitanDocument;
        internal I2.Loc.SimpleJSON.JSONNode EffectiveEnemyDocument;
        internal I2.Loc.SimpleJSON.JSONClass EffectiveChosenDocument;
        internal EnemyBalanceSettings EnemyBalance = new EnemyBalanceSettings();
        internal ChosenSettings Chosen = new ChosenSettings();
        internal DifficultySelection Difficulty = DifficultySelection.Local;
        /// <summary>
        /// Every new instance, including the one FromDocument starts from, builds this from the
        /// default finale row; FromDocument replaces it with one built from the merged row.
        /// </summary>
        internal ClassicTitanSettings ClassicTitan = new ClassicTitanSettings(
            (I2.Loc.SimpleJSON.JSONClass)UnitDefaults.Value["classicTitanFinale"]);

        /// <summary>
        /// Parsed once, on first use, and shared by every instance; the fill-in steps below clone
        /// from it instead of handing out its nodes.
        /// </summary>
        private static readonly Lazy<I2.Loc.SimpleJSON.JSONClass> UnitDefaults = new Lazy<I2.Loc.SimpleJSON.JSONClass>(
            () => ModeConfigDocument.Read(DefaultJson()));
        public int finalBossShardThreshold = 100;
        public int extraArtifactMerchantFromEntry = 4;
        public double essenceDefaultStatRatio = 0.65;
        public double essenceOneSizeStatRatio = 0.8;
        public double essenceMechanicStatPenalty = 0.10;
        public double essenceMinimumStatRatio = 0.30;
        /// <summary>
        /// MemberwiseClone is shallow, so the snapshot shares its arrays, JSON documents and
        /// sub-settings objects with this instance.
        /// </summary>
        internal ModeSettings Snapshot() { return (ModeSettings)MemberwiseClone(); }
        internal static string ConfigPath
        {
            get
            {
                string directory = Path.Combine(Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location), "config");
                string jsonc = Path.Combine(directory, "mode.jsonc");
                // mode.jsonc wins when both exist; otherwise this returns the mode.json path
                // whether or not that file is there.
                return File.Exists(jsonc) ? jsonc : Path.Combine(directory, "mode.json");
            }
        }
        internal static ModeSettings Load()
        {
            return Parse(File.Exists(ConfigPath) ? File.ReadAllText(ConfigPath) : DefaultJson());
        }
        internal static string DefaultJson()
        {
            // The Type overload scopes the resource name by the namespace of ModeSettings; a null
            // stream means the resource is not embedded and is reported as invalid data.
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(typeof(ModeSettings), "mode.json"))
            using (StreamReader reader = new StreamReader(stream
                ?? throw new InvalidDataException("Missing embedded mode defaults.")))
                return reader.ReadToEnd();
        }
        internal static ModeSettings Parse(string json)
        {
            return FromDocument(ModeConfigDocument.Read(json));
        }
        /// <summary>
        /// Changes the passed document in place: missing sections and fields are added to it, and
        /// it becomes the returned object's Document.
        /// </summary>
        internal static ModeSettings FromDocument(I2.Loc.SimpleJSON.JSONClass source)
        {
            if (source == null)
                throw new InvalidDataException("Mode configuration must be an object.");
            ModeSettings result = new ModeSettings();
            // Only public instance fields are mapped, so the internal documents and sub-settings
            // are never read from same-named JSON keys; a field whose key is absent keeps its
            // initializer value.
            foreach (FieldInfo field in typeof(ModeSettings).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                I2.Loc.SimpleJSON.JSONNode node = source[field.Name];
                if (node == null)
                    continue;
                if (field.FieldType == typeof(int))
                {
                    // Values are read as text, so "25" and 25 both give 25, while "2.5" is
                    // rejected as an integer.
                    if (!int.TryParse(node.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                        throw new InvalidDataException(field.Name + " must be an integer.");
                    field.SetValue(result, value);
                }
                else if (field.FieldType == typeof(bool))
                {
                    // bool.TryParse ignores case, so "True" is accepted as well as "true".
                    if (!bool.TryParse(node.Value, out bool value))
                        throw new InvalidDataException(field.Name + " must be true or false.");
                    field.SetValue(result, value);
                }
                else if (field.FieldType == typeof(double))
                {
                    // NaN and infinities are rejected here because the range checks below compare
                    // with zero and would not catch NaN.
                    if (!double.TryParse(node.Value, NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double value)
                        || double.IsNaN(value) || double.IsInfinity(value))
                        throw new InvalidDataException(field.Name + " must be a finite number.");
                    field.SetValue(result, value);
                }
                else if (field.FieldType == typeof(string[]))
                {
                    // An explicit empty array gives an empty list, which replaces the default
                    // entries; object, array or blank entries are rejected.
                    if (!(node is I2.Loc.SimpleJSON.JSONArray array))
                        throw new InvalidDataException(field.Name + " must be an array.");
                    List<string> values = new List<string>();
                    foreach (I2.Loc.SimpleJSON.JSONNode item in array.Childs)
                        if (item is I2.Loc.SimpleJSON.JSONClass || item is I2.Loc.SimpleJSON.JSONArray ||
                            string.IsNullOrWhiteSpace(item.Value))
                            throw new InvalidDataException(field.Name + " contains an invalid status ID.");
                        else values.Add(item.Value);
                    field.SetValue(result, values.ToArray());
                }
            }
            // enemyBalance is handed to its own loader whether or not the key is present.
            result.EnemyBalance = EnemyBalanceSettings.Load(source["enemyBalance"]);
            I2.Loc.SimpleJSON.JSONClass finale = EnemyUnitProfile.Object(
                source["classicTitanFinale"], "classicTitanFinale") ?? new I2.Loc.SimpleJSON.JSONClass();
            // Only keys the user left out are copied from the defaults, so a user value such as
            // "enabled": false survives the merge.
            foreach (System.Collections.Generic.KeyValuePair<string, I2.Loc.SimpleJSON.JSONNode> pair in
                     (I2.Loc.SimpleJSON.JSONClass)UnitDefaults.Value["classicTitanFinale"])
                if (finale[pair.Key] == null)
                    finale[pair.Key] = ModeConfigDocument.Clone(pair.Value);
            // The merged finale is stored back so the written-back document shows every finale
            // key.
            source["classicTitanFinale"] = finale;
            result.ClassicTitan = new ClassicTitanSettings(finale);
            // The clone keeps the effective finale separate from later changes to the source
            // document.
            result.EffectiveClassicTitanDocument = (I2.Loc.SimpleJSON.JSONClass)ModeConfigDocument.Clone(finale);
            // These subjects are copied whole and only when the user document lacks them entirely;
            // a partial user section is not merged with the defaults.
            foreach (string subject in new[] { "classicBossStats", "classicBossRelics", "classicChosenRules" })
                if (source[subject] == null && UnitDefaults.Value[subject] != null)
                    source[subject] = ModeConfigDocument.Clone(UnitDefaults.Value[subject]);
            FillMissingEnemyMechanics(source, "classicChosenStats");
            FillMissingEnemyMechanics(source, "regionChosenStats");
            FillMissingCaelUpgradeStatuses(source);
            result.Chosen = ChosenSettings.Load(source);
            result.EffectiveChosenDocument = new I2.Loc.SimpleJSON.JSONClass();
            // Each chosen subject is cloned after the fill-in steps above, so the effective chosen
            // document holds the completed values.
            foreach (string subject in ChosenSettings.DocumentKeys)
                result.EffectiveChosenDocument[subject] =
                    ModeConfigDocument.Clone(source[subject]);
            // These checks run after the document has been completed, so a failure here leaves the
            // caller's document already changed. The ratios have no upper bound, and
            // extraArtifactMerchantFromEntry must be from 0 to 4.
            if (result.shardsPerFusion < 1 || result.shardsPerSpellStitch < 0 ||
                result.shardStep < 1 ||
                result.maxShardTier < 0 || result.enemyAttackPerTier < 0 ||
                result.enemyHealthPerTier < 0 || result.finalBossShardThreshold < 1
                || result.extraArtifactMerchantFromEntry < 0 ||
                result.extraArtifactMerchantFromEntry > 4
                || result.essenceDefaultStatRatio < 0d
                || result.essenceOneSizeStatRatio < 0d
                || result.essenceMechanicStatPenalty < 0d
                || result.essenceMinimumStatRatio < 0d)
                throw new InvalidDataException("Invalid Divine War mode configuration values.");
            // Missing fields are written back to the document with their current values.
            foreach (FieldInfo field in typeof(ModeSettings).GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (source[field.Name] == null)
                    if (field.GetValue(result) is string[] values)
                    {
                        I2.Loc.SimpleJSON.JSONArray array = new I2.Loc.SimpleJSON.JSONArray();
                        foreach (string status in values)
                            array.Add(new I2.Loc.SimpleJSON.JSONData(status));
                        source[field.Name] = array;
                    }
                    else
                        source[field.Name] = new I2.Loc.SimpleJSON.JSONData(
                            Convert.ToString(field.GetValue(result), CultureInfo.InvariantCulture).ToLowerInvariant());
            result.Document = source;
            // A clone, or null when the document has no enemyBalance key.
            result.EffectiveEnemyDocument = source["enemyBalance"] == null
                ? null : ModeConfigDocument.Clone(source["enemyBalance"]);
            return result;
        }
        /// <summary>
        /// Fills gaps per unit from the default profiles, so units that appear only in the user
        /// document are left unchanged. Nothing is written when the defaults have no such section.
        /// </summary>
        static void FillMissingEnemyMechanics(I2.Loc.SimpleJSON.JSONClass source, string key)
        {
            I2.Loc.SimpleJSON.JSONClass subject = EnemyUnitProfile.Object(source[key], key)
                ?? new I2.Loc.SimpleJSON.JSONClass();
            I2.Loc.SimpleJSON.JSONClass defaults = EnemyUnitProfile.Object(UnitDefaults.Value[key], key);
            if (defaults == null)
                return;
            string[] sections = new[] { "attack", "health" };
            foreach (System.Collections.Generic.KeyValuePair<string, I2.Loc.SimpleJSON.JSONNode> unit in defaults)
            {
                I2.Loc.SimpleJSON.JSONClass profile = EnemyUnitProfile.Object(
                    subject[unit.Key], key + "." + unit.Key) ?? new I2.Loc.SimpleJSON.JSONClass();
                // A section is copied only when the default holds it as an object, and only when
                // the user profile lacks it.
                foreach (string section in sections)
                    if (profile[section] == null && unit.Value[section] is I2.Loc.SimpleJSON.JSONClass values)
                        profile[section] = ModeConfigDocument.Clone(values);
                // Triggers are copied as a whole block when missing; user triggers are never
                // merged with default triggers.
                if (profile["triggers"] == null && unit.Value["triggers"] != null)
                    profile["triggers"] = ModeConfigDocument.Clone(unit.Value["triggers"]);
                // For these two units, startingStatuses are never filled in from the defaults.
                bool modeChooses = unit.Key == "EnchanterT3_Silence_Chosen"
                    || unit.Key == "HordeT1_Forsaken_Chosen";
                if (!modeChooses && profile["startingStatuses"] == null
                    && unit.Value["startingStatuses"] != null)
                    profile["startingStatuses"] = ModeConfigDocument.Clone(
                        unit.Value["startingStatuses"]);
                // A profile that is still empty is not stored, so the user document gets no empty
                // entries for units it does not mention.
                if (profile.Count != 0)
                    subject[unit.Key] = profile;
            }
            source[key] = subject;
        }

        /// <summary>
        /// Each row names a section, an enemy, a feeding-upgrade kind and one status that upgrade
        /// must carry. A user upgrade that lacks the status gets the matching default entry
        /// appended, and its own entries are kept.
        /// </summary>
        static void FillMissingCaelUpgradeStatuses(I2.Loc.SimpleJSON.JSONClass source)
        {
            (string Type, string Enemy, string Upgrade, string Status)[] upgrades =
            {
                ("classicChosenStats", "Boss_Level6_FeedAtkHP_Chosen", "Boss_Level6_FeedAtkHPUpgrade", "regen"),
                ("classicChosenStats", "Boss_Level6_FeedLifesteal_Chosen", "Boss_Level6_FeedLifestealUpgrade", "buff"),
                ("classicBossStats", "Boss_Level6_Cael_AtkHP", "Boss_Level6_FeedAtkHPUpgrade", "regen"),
                ("classicBossStats", "Boss_Level6_Cael_Lifesteal", "Boss_Level6_FeedLifestealUpgrade", "buff")
            };
            foreach ((string type, string enemy, string upgradeKey, string status) in upgrades)
            {
                // The null-conditional index skips enemies whose section is missing; enemies
                // without a matching upgrade are skipped too.
                I2.Loc.SimpleJSON.JSONClass upgrade = FeedingUpgrade(source[type]?[enemy], upgradeKey);
                if (upgrade == null)
                    continue;
                I2.Loc.SimpleJSON.JSONArray statuses = upgrade["statuses"] as I2.Loc.SimpleJSON.JSONArray
                    ?? new I2.Loc.SimpleJSON.JSONArray();
                I2.Loc.SimpleJSON.JSONArray defaults = FeedingUpgrade(UnitDefaults.Value[type]?[enemy], upgradeKey)?["statuses"]
                    as I2.Loc.SimpleJSON.JSONArray;
                // A user statuses value that exists but is not an array is left as it is rather
                // than replaced.
                if (defaults == null || (upgrade["statuses"] != null && !(upgrade["statuses"] is I2.Loc.SimpleJSON.JSONArray)))
                    continue;
                bool present = false;
                foreach (I2.Loc.SimpleJSON.JSONNode currentStatus in statuses.Childs)
                    present |= currentStatus["status"]?.Value == status;
                if (present)
                    continue;
                foreach (I2.Loc.SimpleJSON.JSONNode entry in defaults.Childs)
                    if (entry["status"]?.Value == status)
                    {
                        statuses.Add(ModeConfigDocument.Clone(entry));
                        // Needed when statuses was created above, since the new array is not yet
                        // attached to the upgrade.
                        upgrade["statuses"] = statuses;
                        break;
                    }
            }
        }

        /// <summary>
        /// Returns the cardUpgrade object of the first index-0 trigger effect of that kind whose
        /// upgrade kind is missing or equals upgradeKey, or null. Indexes are compared as the text
        /// "0".
        /// </summary>
        static I2.Loc.SimpleJSON.JSONClass FeedingUpgrade(I2.Loc.SimpleJSON.JSONNode profile, string upgradeKey)
        {
            if (!(profile?["triggers"] is I2.Loc.SimpleJSON.JSONArray triggers))
                return null;
            foreach (I2.Loc.SimpleJSON.JSONNode trigger in triggers.Childs)
            {
                if (trigger["index"]?.Value != "0" ||
                    !(trigger["effects"] is I2.Loc.SimpleJSON.JSONArray effects))
                    continue;
                foreach (I2.Loc.SimpleJSON.JSONNode effect in effects.Childs)
                {
                    if (effect["index"]?.Value != "0" ||
                        effect["kind"]?.Value != "CardEffectAddTempCardUpgradeToUnits" ||
                        !(effect["cardUpgrade"] is I2.Loc.SimpleJSON.JSONClass upgrade))
                        continue;
                    // An upgrade with no kind matches any requested key.
                    if (upgrade["kind"] == null || upgrade["kind"].Value == upgradeKey)
                        return upgrade;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Reads the finale row and builds one enemy profile: a spell-shield starting status, plus
    /// trigger 0 whose effect 1 adds corruption.
    /// </summary>
    internal sealed class ClassicTitanSettings
    {
        internal const string Key = "classicTitanFinale";
        internal readonly bool Enabled;
        internal readonly int DivinityMusicChancePercent;
        internal readonly int ShardsPerSavageryLoop;
        internal readonly EnemyUnitProfile Dominion;

        internal ClassicTitanSettings(I2.Loc.SimpleJSON.JSONClass row)
        {
            Enabled = EnemyUnitProfile.Bool(row["enabled"], "classicTitanFinale.enabled");
            DivinityMusicChancePercent = (int)ShardValue.Number(row["divinityMusicChancePercent"],
                "classicTitanFinale.divinityMusicChancePercent", 0, true);
            // Only the upper bound is checked here; a value of 101 is rejected.
            if (DivinityMusicChancePercent > 100)
                throw new InvalidDataException("classicTitanFinale.divinityMusicChancePercent must be between 0 and 100.");
            ShardsPerSavageryLoop = (int)ShardValue.Number(row["shardsPerSavageryLoop"],
                "classicTitanFinale.shardsPerSavageryLoop", 0, true);
            // Both status amounts are required readings; the profile below stores them under fixed
            // status names rather than the JSON key names.
            ShardValue shield = ShardValue.Read(row["spellShield"], "classicTitanFinale.spellShield", 0, true).Value;
            ShardValue corruption = ShardValue.Read(row["corruption"], "classicTitanFinale.corruption", 0, true).Value;
            Dominion = new EnemyUnitProfile
            {
                Statuses = new System.Collections.Generic.Dictionary<string, ShardValue> { ["spell shield"] = shield }
            };
            EnemyUnitProfile.TriggerRule trigger = new EnemyUnitProfile.TriggerRule
            {
                Kind = 1,
                Enabled = true
            };
            trigger.Effects[1] = new EnemyUnitProfile.EffectRule
            {
                Kind = "CardEffectAddStatusEffect",
                Enabled = true,
                Statuses = new System.Collections.Generic.Dictionary<string, ShardValue>
                    { ["corruption"] = corruption },
                Values = new System.Collections.Generic.Dictionary<string, ShardValue>()
            };
            Dominion.Triggers[0] = trigger;
        }
    }
}
