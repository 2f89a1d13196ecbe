/*
 * Defines the serializable artifact table, the rules each definition must pass, the id scheme for
 * divine artifacts, and a seeded weighted draw. Every divine id starts with Prefix. A snapshot id
 * also embeds a key and, after SnapshotSeparator, the Base64 UTF-8 JSON of a definition, which
 * TrySnapshot decodes back. Validate throws on the first bad entry or patch. Draw picks without
 * replacement, so the same seed and pool always give the same result.
 */
namespace DivineWar;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;

[Serializable] sealed class DivineArtifactTable { public string schema; public List<DivineArtifactDefinition> entries = new(); }
[Serializable] sealed class DivineArtifactDefinition {
    public string id, sourceId, sourceAsset, clanId, name, description, descriptionOverride, origin, notes, port;
    public bool enabled;
    public int weight = 1;
    public List<string> effectClasses = new();
    public List<DivineArtifactPatch> patches = new();
}
[Serializable] sealed class DivineArtifactPatch { public int effect; public string field; public int expected, value; public string statusId; }

static class DivineArtifactPolicy {
    internal const string Prefix = "tch.divinewar.artifact.";
    const string SnapshotSeparator = ".snapshot.";
    /// <summary>
    /// Maps one status id to its runtime spelling; any other id passes through unchanged.
    /// </summary>
    internal static string RuntimeStatusId(string id) => id switch {
        "meleeweakness" => "melee weakness",
        _ => id
    };
    internal static bool IsDivine(string id) => id is not null && id.StartsWith(Prefix, StringComparison.Ordinal);
    internal static string SnapshotId(string key, string json) => Prefix + key + SnapshotSeparator + Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    /// <summary>
    /// Returns false for non-divine ids and ids without the separator. The key is the text between
    /// Prefix and the first separator after it; for example, Prefix + "k.snapshot." + Base64 gives
    /// key k. Invalid Base64 makes Convert throw.
    /// </summary>
    internal static bool TrySnapshot(string id, out string key, out string json) {
        key = json = null;
        if (!IsDivine(id)) return false;
        int separator = id.IndexOf(SnapshotSeparator, Prefix.Length, StringComparison.Ordinal);
        if (separator < 0) return false;
        // The length cap throws on oversized ids before any substring or decoding work.
        if (id.Length > 65536) throw new ArgumentException("Oversized divine artifact snapshot.");
        key = id.Substring(Prefix.Length, separator - Prefix.Length);
        int start = separator + SnapshotSeparator.Length;
        json = Encoding.UTF8.GetString(Convert.FromBase64String(id.Substring(start)));
        return true;
    }
    internal static readonly string[] Ports = { "UnitCost", "GoldVault", "CheatersHand", "Plating",
        "HellBanner","IronCage","InfusedMallet","CarelessLoader","ImprovedFirebox","Conscription",
        "Grindstone","StunCoal","StewardPrototype","EnemyAttack","PyrePackage","LightGift" };
    internal static void Validate(DivineArtifactTable table) {
        // A null table, a different schema or null entries all throw here.
        if (table?.schema != "divine-artifacts-1" || table.entries == null)
            throw new ArgumentException("Unsupported divine artifact table.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in table.entries) {
            // An entry needs a unique id made of letters, digits, hyphens and dots, without the
            // snapshot or upgrade markers. It also needs a GUID source id, a source asset, a name,
            // a description, weight 1 to 1000, a clan of none or a GUID, and at least one effect
            // class, none empty or RelicEffectRemoveSelf. It must have at least one patch.
            // Excluding the snapshot marker keeps TrySnapshot from splitting a table id.
            if (e == null || string.IsNullOrEmpty(e.id) || e.id.Contains(SnapshotSeparator) || e.id.Contains(".upgrade.") || e.id.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '.') || !ids.Add(e.id) ||
                !Guid.TryParse(e.sourceId, out _) || string.IsNullOrEmpty(e.sourceAsset) || string.IsNullOrEmpty(e.name) || string.IsNullOrEmpty(e.description) || e.weight is < 1 or > 1000 || e.clanId != "none" && !Guid.TryParse(e.clanId, out _) ||
                e.effectClasses == null || e.effectClasses.Count == 0 || e.effectClasses.Any(x => string.IsNullOrEmpty(x) || x is "RelicEffectRemoveSelf") || e.patches == null || e.patches.Count == 0)
                throw new ArgumentException("Invalid divine artifact definition: " + e?.id);
            if (!string.IsNullOrEmpty(e.port)) {
                // A port must be in the Ports list and belong to the neutral clan none.
                if (!Ports.Contains(e.port) || e.clanId != "none")
                    throw new ArgumentException("Unknown or non-neutral MT1 artifact port: " + e.id);
            }
            // Built fresh per entry, so uniqueness is enforced only within one definition's
            // patches.
            var pairs = new HashSet<string>();
            foreach (var p in e.patches) {
                // Each patch needs an existing effect index, a listed field, nonzero expected and
                // value, and an absolute value of at most 100000. Mixed signs always throw. Both
                // negative is allowed only for EnemyAttack on paramInt or Conscription on
                // upgradeSize. Status fields need a statusId, and effect, field and statusId
                // together must be unique.
                if (p == null || p.effect < 0 || p.effect >= e.effectClasses.Count || !new[]{"paramInt","paramInt2","paramInt3","statusCount","upgradeAttack","upgradeHP","upgradeCost","upgradeSize","upgradeStatusCount","conditionAmount","cardEffectAmount","cardStatusCount"}.Contains(p.field) ||
                    p.expected == 0 || p.value == 0 || Math.Abs((long)p.value) > 100000 || ((p.expected < 0 || p.value < 0) && !(((e.port == "EnemyAttack" && p.field == "paramInt") || (e.port == "Conscription" && p.field == "upgradeSize")) && p.expected < 0 && p.value < 0)) ||
                    ((p.field == "statusCount" || p.field == "upgradeStatusCount" || p.field == "cardStatusCount") && string.IsNullOrEmpty(p.statusId)) ||
                    !pairs.Add(p.effect + ":" + p.field + ":" + p.statusId))
                    throw new ArgumentException("Invalid divine artifact patch: " + e.id);
                // Combined with the positive-value rule, this keeps the probability paramInt
                // within 1 to 100 for these ports and for the ChanceToCleanse asset.
                if (e.port == "InfusedMallet" || e.port == "StunCoal" || e.sourceAsset == "ChanceToCleanse") {
                    if (p.field == "paramInt" && p.value > 100)
                        throw new ArgumentException("Artifact probability must be between 1 and 100: " + e.id);
                }
                // Each special field is accepted only under the port that uses it; upgradeCost is
                // allowed for two ports.
                if ((p.field == "conditionAmount" && e.port != "HellBanner") ||
                    (p.field == "cardEffectAmount" && e.port != "InfusedMallet") ||
                    (p.field == "cardStatusCount" && e.port != "StunCoal") ||
                    (p.field == "upgradeStatusCount" && e.port != "StewardPrototype") ||
                    (p.field == "upgradeSize" && e.port != "Conscription") ||
                    (p.field == "upgradeCost" && e.port != "UnitCost" && e.port != "Conscription"))
                    throw new ArgumentException("Field requires its reviewed MT1 port template: " + e.id);
            }
        }
    }
    /// <summary>
    /// Clan none matches every pair; otherwise the clan must equal the main or sub clan.
    /// </summary>
    internal static bool MatchesClan(string clan, string main, string sub) => clan == "none" || clan == main || clan == sub;
    internal static List<DivineArtifactDefinition> Draw(IEnumerable<DivineArtifactDefinition> pool, string seed, int count) {
        // The seed is hashed with 32-bit FNV-1a. Zero is replaced because xorshift would stay at
        // zero forever.
        uint state = 2166136261u; foreach (char c in seed) { state ^= c; state *= 16777619u; } if (state == 0) state = 1;
        // Sorting by id makes the result independent of the order the pool arrives in.
        var work = pool.OrderBy(x=>x.id, StringComparer.Ordinal).ToList(); var result = new List<DivineArtifactDefinition>();
        while (work.Count > 0 && result.Count < count) {
            // Weights are summed in long, and since each is at least 1, total stays positive while
            // work is non-empty.
            long total = work.Sum(x => (long)x.weight);
            // One xorshift32 step (13, 17, 5) per pick advances the state.
            state ^= state << 13; state ^= state >> 17; state ^= state << 5;
            // The roll walks the cumulative weights. For example, with weights 3 and 1, roll 2
            // picks the first; roll 3 subtracts 3 to reach 0 and picks the second.
            long roll = state % total; int index = 0;
            while (roll >= work[index].weight) roll -= work[index++].weight;
            // Removing the pick prevents duplicates; asking for more than the pool returns the
            // whole pool in drawn order.
            result.Add(work[index]); work.RemoveAt(index);
        }
        return result;
    }
}
