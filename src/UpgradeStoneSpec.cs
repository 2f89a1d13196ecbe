/*
 * Describes an upgrade stone: its pool, effect and stat changes, how its title and description are
 * shown in a chosen language, and how it is turned into JSON and back. Encode and Decode wrap that
 * JSON as a prefixed Base64 id string, and Parse checks every field before returning a stone.
 * ParseCatalog builds the full stone list from a "stones" array and checks it as a whole.
 * ParseClassicMagicPower, PreviousRegionalMagicPower and PickIndex are static helpers that read
 * config values, give fixed values for two specific stones, and pick a list index from a seed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using I2.Loc.SimpleJSON;

namespace DivineWar {
internal sealed class UpgradeStoneSpec {
    /// <summary>
    /// Version marker at the start of every encoded id; Decode rejects any id without it.
    /// </summary>
    internal const string Prefix = "tch.divinewar.stone.v1|";
    /// <summary>
    /// The only pool names Parse accepts, and ParseCatalog requires at least one stone in each of
    /// them.
    /// </summary>
    internal static readonly string[] Pools = {
        "temple1", "temple2", "sanctuary1", "sanctuary2" };
    internal string pool, key, title, effect, nativeUpgradeId = "",
        nativeEnhancerId = "", nativeDescription = "", nativeMerchantId = "";
    internal int nativeRewardIndex, shards, attack, health, size, costReduction,
        magicPower, statusCount = 1, copyCostIncrease = 1;
    internal bool ignoreUpgradeLimit, allowChampion;
    /// <summary>
    /// Only the two "temple" pools count as spell pools, so the two "sanctuary" pools are
    /// non-spell. Parse uses this to split which effects and stats a stone may have.
    /// </summary>
    internal bool IsSpell { get { return pool.StartsWith("temple", StringComparison.Ordinal); } }
    // The visible upgrade name follows the language selected by the player,
    // falling back to the legacy title when no catalog entry exists.
    internal string DisplayTitle { get { return DisplayTitleFor(DivineText.CurrentLanguage); } }
    /// <summary>
    /// The catalog entry is looked up by key; when none exists, the legacy title below is used
    /// instead.
    /// </summary>
    internal string DisplayTitleFor(string language) {
        return DivineText.ConfiguredForLanguage("stone.entry." + key + ".title",
            language, LegacyDisplayTitle(language));
    }
    /// <summary>
    /// For these four keys, a stone whose stored title is one of the listed strings gets a
    /// localized upgraded title. Any other title is returned unchanged, apart from the one
    /// spellchain title swap at the end.
    /// </summary>
    private string LegacyDisplayTitle(string language) {
        switch (key) {
            case "purge":
                if (title == "移除石")
                    return DivineText.ForLanguage("stone.upgradedTitle.purge", language);
                break;
            case "piercing":
                if (title == "穿刺石")
                    return DivineText.ForLanguage("stone.upgradedTitle.piercing", language);
                break;
            case "extreme":
                if (title == "极限石")
                    return DivineText.ForLanguage("stone.upgradedTitle.extreme", language);
                break;
            case "chain":
                if (title == "连锁石" || title == "增殖石")
                    return DivineText.ForLanguage("stone.upgradedTitle.chain", language);
                break;
        }
        return effect == "spellchain" && title == "连锁石" ? "增殖石" : title;
    }
    /// <summary>
    /// Maps the trait effects to card trait names. Parse only allows a non-null Trait in spell
    /// pools.
    /// </summary>
    internal string Trait {
        get {
            return effect == "purge" ? "CardTraitSelfPurge" :
                effect == "piercing" ? "CardTraitIgnoreArmor" :
                effect == "intrinsic" ? "CardTraitIntrinsicState" :
                effect == "spellchain" ? "CardTraitCopyOnPlay" : null;
        }
    }
    /// <summary>
    /// Maps the two status effects to status names. Parse only allows a non-null Status outside
    /// spell pools.
    /// </summary>
    internal string Status {
        get { return effect == "quick" ? "ambush" :
            effect == "multistrike" ? "multistrike" : null; }
    }
    internal string Description {
        get { return DescriptionFor(DivineText.CurrentLanguage); }
    }
    /// <summary>
    /// A "native" stone shows its configured description, falling back to the stored
    /// nativeDescription. Every other stone builds its text from its non-zero stats, then its
    /// effect text, joined by the localized separator.
    /// </summary>
    internal string DescriptionFor(string language) {
        if (effect == "native")
            return GameDescriptionText.Format(DivineText.ConfiguredForLanguage(
                "stone.entry." + key + ".nativeDescription", language, nativeDescription));
        var parts = new List<string>();
        if (attack != 0) parts.Add(DivineText.FormatForLanguage("stone.stat.attack", language, Signed(attack)));
        if (health != 0) parts.Add(DivineText.FormatForLanguage("stone.stat.health", language, Signed(health)));
        if (size != 0) parts.Add(DivineText.FormatForLanguage("stone.stat.size", language, Signed(size)));
        // The cost reduction is shown negated: costReduction 2 gives Signed(-2), which is "-2".
        if (costReduction != 0) parts.Add(DivineText.FormatForLanguage("stone.stat.cost", language, Signed(-costReduction)));
        if (magicPower != 0) parts.Add(DivineText.FormatForLanguage("stone.stat.magicPower", language, magicPower));
        if (effect == "purge") parts.Add(DivineText.ForLanguage("stone.trait.purge", language));
        if (effect == "piercing") parts.Add(DivineText.ForLanguage("stone.trait.piercing", language));
        if (effect == "intrinsic") parts.Add(DivineText.ForLanguage("stone.trait.intrinsic", language));
        if (effect == "quick") parts.Add(DivineText.ForLanguage("stone.trait.quick", language));
        // statusCount defaults to 1, so a multistrike stone without that field still shows a count
        // of 1.
        if (effect == "multistrike")
            parts.Add(DivineText.FormatForLanguage("stone.stat.multistrike", language, statusCount));
        if (effect == "spellchain")
            parts.Add(DivineText.FormatForLanguage("stone.chainDescription", language,
                copyCostIncrease == 0 ? DivineText.ForLanguage("stone.noExtraCost", language) :
                DivineText.FormatForLanguage("stone.extraCost", language, copyCostIncrease)));
        return GameDescriptionText.Format(string.Join(
            DivineText.ForLanguage("stone.separator", language), parts));
    }
    /// <summary>
    /// Adds a plus sign only to positive values: 3 gives "+3", and -2 gives "-2" from the number's
    /// own sign.
    /// </summary>
    private static string Signed(int value) { return (value > 0 ? "+" : "") + value; }
    /// <summary>
    /// The optional native ids are written only when non-empty, and nativeRewardIndex only together
    /// with nativeMerchantId. Omitted fields read back as "" or 0 in Parse, so a round trip gives
    /// the same values.
    /// </summary>
    internal JSONClass ToJson() {
        var json = new JSONClass();
        json["pool"] = pool; json["key"] = key; json["title"] = title;
        json["effect"] = effect; json["shards"].AsInt = shards;
        if (!string.IsNullOrEmpty(nativeUpgradeId)) json["nativeUpgradeId"] = nativeUpgradeId;
        if (!string.IsNullOrEmpty(nativeEnhancerId)) json["nativeEnhancerId"] = nativeEnhancerId;
        if (!string.IsNullOrEmpty(nativeDescription)) json["nativeDescription"] = nativeDescription;
        if (!string.IsNullOrEmpty(nativeMerchantId)) {
            json["nativeMerchantId"] = nativeMerchantId;
            json["nativeRewardIndex"].AsInt = nativeRewardIndex;
        }
        json["attack"].AsInt = attack; json["health"].AsInt = health;
        json["size"].AsInt = size; json["costReduction"].AsInt = costReduction;
        json["magicPower"].AsInt = magicPower; json["statusCount"].AsInt = statusCount;
        json["copyCostIncrease"].AsInt = copyCostIncrease;
        json["ignoreUpgradeLimit"].AsBool = ignoreUpgradeLimit;
        json["allowChampion"].AsBool = allowChampion;
        return json;
    }
    internal string Encode() {
        // The id is the prefix followed by the UTF-8 JSON text encoded as Base64, so it holds no
        // raw JSON characters.
        return Prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(ToJson().ToString()));
    }
    /// <summary>
    /// Checks the prefix before decoding. A malformed Base64 tail makes Convert.FromBase64String
    /// throw FormatException, and the decoded JSON then goes through the full checks in Parse.
    /// </summary>
    internal static UpgradeStoneSpec Decode(string id) {
        if (id == null || !id.StartsWith(Prefix, StringComparison.Ordinal))
            throw new InvalidDataException("Unknown Divine upgrade stone version.");
        return Parse(JSON.Parse(Encoding.UTF8.GetString(
            Convert.FromBase64String(id.Substring(Prefix.Length)))));
    }
    /// <summary>
    /// Reads each field with its default: statusCount and copyCostIncrease default to 1 and all
    /// other numbers to 0, which matches the field initializers. Int and Bool throw on values that
    /// are present but not parseable.
    /// </summary>
    internal static UpgradeStoneSpec Parse(JSONNode n) {
        if (!(n is JSONClass)) throw new InvalidDataException("Stone must be an object.");
        var s = new UpgradeStoneSpec {
            pool = n["pool"].Value, key = n["key"].Value, title = n["title"].Value,
            effect = n["effect"].Value, nativeUpgradeId = n["nativeUpgradeId"].Value,
            nativeEnhancerId = n["nativeEnhancerId"].Value,
            nativeDescription = n["nativeDescription"].Value,
            nativeMerchantId = n["nativeMerchantId"].Value,
            nativeRewardIndex = Int(n, "nativeRewardIndex", 0), shards = Int(n, "shards", 0),
            attack = Int(n, "attack", 0), health = Int(n, "health", 0), size = Int(n, "size", 0),
            costReduction = Int(n, "costReduction", 0), magicPower = Int(n, "magicPower", 0),
            statusCount = Int(n, "statusCount", 1), copyCostIncrease = Int(n, "copyCostIncrease", 1),
            ignoreUpgradeLimit = Bool(n, "ignoreUpgradeLimit"), allowChampion = Bool(n, "allowChampion")
        };
        Guid id;
        // One combined check rejects any invalid stone. It covers the pool, key and title, the
        // effect name, the GUID formats for native ids, and all-zero stats for native effects. It
        // also covers each numeric range and the spell versus non-spell limits: a temple stone
        // with attack 1 fails, and so does a sanctuary stone with effect "purge". A "stats" stone
        // that changes nothing also fails.
        if (!Pools.Contains(s.pool) || string.IsNullOrWhiteSpace(s.key) ||
            string.IsNullOrWhiteSpace(s.title) || s.title.Length > 80 ||
            !new[] { "stats", "purge", "piercing", "intrinsic", "spellchain", "quick", "multistrike",
                "native", "native-pool" }.Contains(s.effect) ||
            (s.effect == "native" && !Guid.TryParse(s.nativeUpgradeId, out id)) ||
            (s.effect == "native-pool" && (!Guid.TryParse(s.nativeMerchantId, out id) ||
                s.nativeRewardIndex < 0 || s.nativeRewardIndex > 30 || s.IsSpell)) ||
            (!string.IsNullOrEmpty(s.nativeEnhancerId) && !Guid.TryParse(s.nativeEnhancerId, out id)) ||
            ((s.effect == "native" || s.effect == "native-pool") && (s.attack != 0 || s.health != 0 ||
                s.size != 0 || s.costReduction != 0 || s.magicPower != 0)) ||
            s.shards < 0 || s.shards > 10000 || s.attack < 0 || s.attack > 10000 ||
            s.health < 0 || s.health > 10000 || s.size < -5 || s.size > 5 ||
            s.costReduction < 0 || s.costReduction > 99 || s.magicPower < 0 || s.magicPower > 10000 ||
            s.statusCount < 1 || s.statusCount > 99 || s.copyCostIncrease < 0 || s.copyCostIncrease > 99 ||
            (s.IsSpell && (s.attack != 0 || s.health != 0 || s.size != 0 || s.Status != null)) ||
            (!s.IsSpell && (s.magicPower != 0 || s.Trait != null)) ||
            (s.effect == "stats" && s.attack == 0 && s.health == 0 && s.size == 0 &&
                s.costReduction == 0 && s.magicPower == 0))
            throw new InvalidDataException("Invalid Divine upgrade stone: " + s.key);
        return s;
    }
    /// <summary>
    /// An empty value returns the fallback, while non-empty text that is not an integer throws.
    /// That difference lets callers layer a config on top of defaults.
    /// </summary>
    private static int Int(JSONNode n, string key, int fallback) {
        string value = n[key].Value;
        if (string.IsNullOrEmpty(value)) return fallback;
        int result;
        if (!int.TryParse(value, out result)) throw new InvalidDataException("Invalid integer: " + key);
        return result;
    }
    /// <summary>
    /// An empty value counts as false; any other text must parse as a boolean or the method throws.
    /// </summary>
    private static bool Bool(JSONNode n, string key) {
        string value = n[key].Value;
        if (string.IsNullOrEmpty(value)) return false;
        bool result;
        if (!bool.TryParse(value, out result)) throw new InvalidDataException("Invalid boolean: " + key);
        return result;
    }
    internal static List<UpgradeStoneSpec> ParseCatalog(string json) {
        return ParseCatalog(JSON.Parse(json));
    }
    /// <summary>
    /// Parses each entry in order, so the first invalid stone stops the whole catalog. Key
    /// uniqueness is checked with ordinal comparison, so keys differing only in case count as
    /// different.
    /// </summary>
    internal static List<UpgradeStoneSpec> ParseCatalog(JSONNode root) {
        JSONArray array = (root != null ? root["stones"] : null) as JSONArray;
        if (array == null) throw new InvalidDataException("Missing stones array.");
        var result = new List<UpgradeStoneSpec>();
        for (int i = 0; i < array.Count; i++) result.Add(Parse(array[i]));
        if (result.Select(s => s.key).Distinct(StringComparer.Ordinal).Count() != result.Count ||
            Pools.Any(p => !result.Any(s => s.pool == p)))
            throw new InvalidDataException("Stone keys must be unique and all four pools must have entries.");
        return result;
    }
    /// <summary>
    /// Each value starts from defaults with -1 as its fallback, so a key missing from both defaults
    /// and root fails the minimum check and throws. When root gives a value, it replaces the
    /// default.
    /// </summary>
    internal static ValueTuple<int, int> ParseClassicMagicPower(JSONNode root, JSONNode defaults) {
        JSONNode values = root["classicMagicPower"];
        if (values != null && !(values is JSONClass))
            throw new InvalidDataException("classicMagicPower must be an object.");
        JSONNode fallback = defaults["classicMagicPower"];
        Func<string, int, int> read = (key, minimum) => {
            int value = Int(fallback, key, -1);
            if (values != null) value = Int(values, key, value);
            if (value < minimum || value > 10000)
                throw new InvalidDataException("Invalid magic power: classicMagicPower." + key);
            return value;
        };
        // The "piercing" value may be 0, but "extreme" must be at least 1; both are capped at
        // 10000.
        return ValueTuple.Create(read("piercing", 0), read("extreme", 1));
    }
    /// <summary>
    /// Returns a fixed value only when the key, pool and effect all match one of the two listed
    /// combinations; any other stone gets null.
    /// </summary>
    internal static int? PreviousRegionalMagicPower(UpgradeStoneSpec stone) {
        switch (stone.key) {
            case "piercing": return stone.pool == "temple1" && stone.effect == "piercing" ? 15 : (int?)null;
            case "extreme": return stone.pool == "temple2" && stone.effect == "stats" ? 45 : (int?)null;
        }
        return null;
    }
    /// <summary>
    /// Gives a result that depends only on seed, identity and count, always in the range 0 to
    /// count-1. A count below 1 throws before any division.
    /// </summary>
    internal static int PickIndex(int seed, string identity, int count) {
        if (count < 1) throw new ArgumentOutOfRangeException("count");
        uint hash = 2166136261u ^ unchecked((uint)seed);
        // Each character of the prefixed identity is mixed in with an xor followed by a multiply,
        // so the same inputs always give the same hash.
        foreach (char c in "DivineWar.Stones.v1/" + identity) { hash ^= c; hash *= 16777619u; }
        // Extra shift-xor and multiply steps spread the high bits into the low bits before the
        // modulo. The uint math wraps on overflow, so it never throws.
        hash ^= hash >> 16; hash *= 0x7feb352du; hash ^= hash >> 15;
        return (int)(hash % (uint)count);
    }
}
}
