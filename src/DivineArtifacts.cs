/*
 * Builds divine variants of collectable relics from a JSON catalog and serves them to the game by
 * ID. Load reads the embedded catalog and an optional config override. Resolve turns an ID into a
 * relic: it finds the definition, checks that the source relic still matches it, clones the relic,
 * applies stat patches through Apply, adds text and art, and caches the result. The Harmony
 * prefixes below send divine relic and upgrade lookups through Resolve, so save reload and hoard
 * eligibility share one cache. Eligible narrows the configured catalog to what the current run may
 * offer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DivineWar;

// One catalog and one resolver. Eligibility and native save reload
// pass through this boundary.
internal static class DivineArtifacts {
    /// <summary>
    /// Resolved relics keyed by full divine ID, written only after every build step has succeeded.
    /// </summary>
    private static readonly Dictionary<string, CollectableRelicData>
        Relics = new();
    /// <summary>
    /// Upgrade data carried by resolved relics, keyed by the upgrade's own ID and read by
    /// ResolveUpgrade.
    /// </summary>
    private static readonly Dictionary<string, CardUpgradeData>
        Upgrades = new();
    /// <summary>
    /// Divine ID to its definition's sourceId. It is filled only by a successful Resolve, so
    /// Eligible resolves owned relics before it reads this.
    /// </summary>
    private static readonly Dictionary<string, string>
        SourceIds = new();
    private static readonly Dictionary<string, string>
        PortIds = new();
    /// <summary>
    /// IDs whose build threw. Resolve returns null for them for the rest of the session instead of
    /// retrying.
    /// </summary>
    private static readonly HashSet<string> Failed = new();
    /// <summary>
    /// MemberwiseClone is protected, so it is called through reflection. The copy is shallow, so
    /// nested lists and arrays stay shared with the original.
    /// </summary>
    private static readonly MethodInfo CloneMethod = AccessTools.Method(
        typeof(object), nameof(MemberwiseClone));
    /// <summary>
    /// defaults is the embedded catalog. configured is the config file's table, or the defaults
    /// when no file exists, or an empty table when the file fails.
    /// </summary>
    private static DivineArtifactTable defaults, configured;
    /// <summary>
    /// This is set before any work, so Load's body runs at most once, even if it throws.
    /// </summary>
    private static bool loaded;

    /// <summary>
    /// Returns null for a null ID or an unresolved one. Otherwise it returns the definition's port,
    /// which may itself be empty.
    /// </summary>
    internal static string PortFor(string id) =>
        id is not null && PortIds.TryGetValue(id, out var port)
            ? port
            : null;

    internal static string SourceFor(string id) =>
        id is not null && SourceIds.TryGetValue(id, out var source)
            ? source
            : null;

    /// <summary>
    /// Folder of the plugin assembly. Load looks for config/divine-artifacts.json beneath it.
    /// </summary>
    internal static string DirectoryPath =>
        Path.GetDirectoryName(
            Assembly.GetExecutingAssembly().Location);

    internal static System.Collections.Generic.IReadOnlyList<
        DivineArtifactDefinition> Catalog {
            get {
                // After an invalid config this list is empty, and that is what disables the hoard.
                Load();
                return configured.entries;
            }
        }

    private static void Load() {
        if (loaded) return;
        loaded = true;
        DivineSeedRules.FreezeFile("divine-artifacts.json");
        using (var stream = Assembly
            .GetExecutingAssembly()
            .GetManifestResourceStream(
            "DivineWar.divine-artifacts.json"))
        using (var reader = new StreamReader(stream))
            defaults = DivineArtifactJson.ReadTable(
                reader.ReadToEnd());
        // An invalid embedded catalog throws here without being caught, unlike the config file
        // below.
        DivineArtifactPolicy.Validate(defaults);
        configured = defaults;

        var path = Path.Combine(
            DirectoryPath, "config", "divine-artifacts.json");
        if (!File.Exists(path)) {
            Plugin.Log("Divine artifact built-in catalog: "
                + configured.entries.Count + " entries.");
            return;
        }
        try {
            var parsed = DivineArtifactJson.ReadTable(
                File.ReadAllText(path));
            DivineArtifactPolicy.Validate(parsed);
            configured = parsed;
            Plugin.Log("Divine artifact catalog: "
                + parsed.entries.Count + " entries, "
                + parsed.entries.Count(x => x.enabled)
                + " enabled; " + path);
        } catch (Exception e) {
            // No entries are set here, so Catalog and Eligible have nothing to offer. Resolve can
            // still fall back to defaults for legacy IDs.
            configured = new DivineArtifactTable { schema =
                "divine-artifacts-1" };
            Plugin.Log("Divine artifact config invalid; hoard "
                + "disabled. Built-in IDs remain loadable.");
            Plugin.Error(e);
        }
    }

    internal static CollectableRelicData Resolve(
        AllGameData all, string id) {
        // The cache hit and the Failed check both come before any parsing, so repeated lookups of
        // one ID stay cheap.
        if (!DivineArtifactPolicy.IsDivine(id)) return null;
        if (Relics.TryGetValue(id, out var existing)
            && existing != null) return existing;
        if (Failed.Contains(id)) return null;

        CollectableRelicData clone = null;
        try {
            string key;
            DivineArtifactDefinition entry;
            // A snapshot ID carries its serialized definition, so the relic is rebuilt from the ID
            // itself. The decoded entry is validated as a one-entry table and must name the same
            // key.
            if (DivineArtifactPolicy.TrySnapshot(id, out key,
                out var json)) {
                entry = DivineArtifactJson.ReadDefinition(json);
                DivineArtifactPolicy.Validate(
                    new DivineArtifactTable { schema =
                        "divine-artifacts-1", entries = { entry } });
                if (entry.id != key)
                    throw new InvalidDataException(
                        "Mismatched divine artifact snapshot.");
            } else {
                // Legacy-ordinal IDs cannot carry their catalogue payload.
                Load();
                // A legacy ID is the fixed prefix plus the catalog key, e.g.
                // tch.divinewar.artifact.foo gives foo. The key is searched in configured first,
                // then in defaults.
                key = id.Substring(
                    "tch.divinewar.artifact.".Length);
                entry = configured.entries.FirstOrDefault(
                    x => x.id == key) ?? defaults.entries.FirstOrDefault(
                    x => x.id == key);
                // This return does not add the ID to Failed, so an unknown legacy key is looked up
                // again on every call.
                if (entry is null) return null;
            }
            bool ported = !string.IsNullOrEmpty(entry.port);
            var source = ported
                ? DivineArtifactPorts.Create(entry, id)
                : all.GetAllCollectableRelicData().FirstOrDefault(
                    x => x != null && x.GetID() == entry.sourceId);
            // A ported relic without an icon borrows one from its source relic. Failing that, it
            // takes the first relic that has any icon.
            if (ported && source.GetIcon() == null) {
                var sourceBase = all.GetAllCollectableRelicData(
                    ).FirstOrDefault(x => x != null
                    && x.GetID() == entry.sourceId)
                    ?? all.GetAllCollectableRelicData(
                    ).FirstOrDefault(x => x?.GetIcon() != null);
                if (sourceBase != null) {
                    Set(typeof(RelicData), source, "icon",
                        sourceBase.GetIcon());
                    Set(typeof(RelicData), source, "iconSmall",
                        sourceBase.GetIconSmall());
                }
            }
            // Refuses to build when the game's source relic no longer matches the catalog. Asset
            // name, boss-given flag, linked clan (null read as none) and the ordered effect class
            // names must all agree.
            if (source == null
                || source.name != entry.sourceAsset
                || source.IsBossGivenRelic()
                || (source.GetLinkedClassID() ?? "none")
                    != entry.clanId
                || !source.GetEffects().Select(x =>
                    x.GetEffectClassName()).SequenceEqual(
                    entry.effectClasses)) {
                throw new InvalidDataException(
                    "Source artifact changed or unavailable: "
                    + entry.id);
            }

            // The ported relic owns its created data, so it is used as it
            // is and not copied with Instantiate.
            clone = ported ? source
                : UnityEngine.Object.Instantiate(source);
            clone.name = "DivineWar_" + entry.id;
            // The clone takes the full divine ID, so the game's lookups and saves refer to it and
            // not to the source.
            Set(typeof(GameData), clone, "id", id);
            // Effects are shallow clones, so Apply's scalar edits leave the source relic
            // unchanged. Apply replaces nested lists before it edits them.
            var effects = source.GetEffects().Select(x =>
                (RelicEffectData)CloneMethod.Invoke(x, null)).ToList();
            Set(typeof(RelicData), clone, "effects", effects);

            // Keyed by effect index, so several upgrade patches on one effect edit a single
            // upgrade copy.
            var cloneUpgrades = new Dictionary<int, CardUpgradeData>();
            // patch.effect indexes the cloned effect list. An index out of range throws and fails
            // the whole build.
            foreach (var patch in entry.patches)
                Apply(effects[patch.effect], patch, id,
                    cloneUpgrades);
            RegisterText(source, clone, entry, id);
            // If composing throws, the source icons are kept and the relic still registers. The
            // small icon falls back to the main icon when the source has none.
            try {
                Set(typeof(RelicData), clone, "icon",
                    DivineArtifactArt.Compose(source.GetIcon()));
                Set(typeof(RelicData), clone, "iconSmall",
                    DivineArtifactArt.Compose(source.GetIconSmall()
                    ?? source.GetIcon()));
            } catch (Exception e) {
                Set(typeof(RelicData), clone, "icon",
                    source.GetIcon());
                Set(typeof(RelicData), clone, "iconSmall",
                    source.GetIconSmall());
                Plugin.Log("Divine artifact art unavailable; retaining "
                    + "source icon for " + entry.id);
                Plugin.Error(e);
            }

            // Registration comes after patches, text and art, so a failed build leaves nothing in
            // these dictionaries.
            foreach (var upgrade in cloneUpgrades.Values)
                Upgrades[upgrade.GetID()] = upgrade;
            foreach (var effect in effects)
                if (effect.GetParamCardUpgradeData() != null)
                    Upgrades[effect.GetParamCardUpgradeData().GetID()] =
                        effect.GetParamCardUpgradeData();
            Relics[id] = clone;
            SourceIds[id] = entry.sourceId;
            PortIds[id] = entry.port;
            Plugin.Log("Registered permanent divine artifact "
                + entry.id);
            return clone;
        } catch (Exception e) {
            // When ported, the clone is the object DivineArtifactPorts built, so it is destroyed
            // as well.
            if (clone != null) UnityEngine.Object.Destroy(clone);
            Failed.Add(id);
            Plugin.Error(e);
            return null;
        }
    }

    /// <summary>
    /// Applies one catalog patch to one effect. A patch names a field, the value it expects to find
    /// there and the value to write, and a mismatch throws so that Resolve refuses the relic. For
    /// example, upgradeAttack with expected 3 and value 6 requires bonusDamage to be 3, then sets
    /// it to 6.
    /// </summary>
    private static void Apply(RelicEffectData effect,
        DivineArtifactPatch patch, string id,
        Dictionary<int, CardUpgradeData> upgrades) {
        object target = effect;
        string field = patch.field;
        string statusId = DivineArtifactPolicy.RuntimeStatusId(
            patch.statusId);
        // The condition list is replaced by its Copy() results on the effect. The first
        // condition's paramInt is then edited on the effect's own list, not on one still shared
        // with the source.
        if (field == "conditionAmount") {
            var conditions = effect.GetEffectConditions()
                .Select(x => x.Copy()).ToList();
            target = conditions[0];
            field = "paramInt";
            Set(typeof(RelicEffectData), effect, "effectConditions",
                conditions);
        } else if (field is "cardEffectAmount"
            or "cardStatusCount") {
            // Card effects are shallow-cloned and written back. The patch always targets the first
            // card effect.
            var cards = effect.GetParamCardEffectData()
                .Select(x => (CardEffectData)CloneMethod.Invoke(x,
                    null)).ToList();
            Set(typeof(RelicEffectData), effect,
                "paramCardEffects", cards);
            target = cards[0];
            if (field == "cardStatusCount") {
                var statuses = cards[0].GetParamStatusEffectStackData()
                    .Select(x => x.Copy()).ToArray();
                // Single throws unless exactly one stack has this status ID.
                var status = statuses.Single(x =>
                    x.statusId == statusId);
                if (status.count != patch.expected)
                    throw new InvalidDataException(
                        "Nested status changed.");
                status.count = patch.value;
                Set(typeof(CardEffectData), cards[0],
                    "paramStatusEffects", statuses);
                return;
            }
            field = "paramInt";
        }
        if (field == "statusCount") {
            var statuses = effect.GetParamStatusEffects();
            var index = Array.FindIndex(statuses,
                x => x.statusId == statusId);
            if (index < 0 || statuses[index].count != patch.expected)
                throw new InvalidDataException(
                    "Source status changed: " + id);
            // The whole array is replaced, so the source's array keeps its old count.
            var copies = statuses.Select(x => x.Copy()).ToArray();
            copies[index].count = patch.value;
            Set(typeof(RelicEffectData), effect, "paramStatusEffects",
                copies);
            return;
        }
        if (field.StartsWith("upgrade", StringComparison.Ordinal)) {
            // The first upgrade patch on an effect instantiates its upgrade, names it id.upgrade.N
            // with N the effect index, and points the effect at it. Later patches on that effect
            // reuse the same upgrade.
            if (!upgrades.TryGetValue(patch.effect,
                out var upgrade)) {
                var source = effect.GetParamCardUpgradeData();
                if (source == null)
                    throw new InvalidDataException(
                        "Missing source upgrade: " + id);
                upgrade = UnityEngine.Object.Instantiate(source);
                Set(typeof(GameData), upgrade, "id", id
                    + ".upgrade." + patch.effect);
                upgrades.Add(patch.effect, upgrade);
                Set(typeof(RelicEffectData), effect,
                    "paramCardUpgradeData", upgrade);
            }
            target = upgrade;
            if (field == "upgradeStatusCount") {
                var statuses = upgrade.GetStatusEffectUpgrades()
                    .Select(x => x.Copy()).ToList();
                var status = statuses.Single(x =>
                    x.statusId == statusId);
                if (status.count != patch.expected)
                    throw new InvalidDataException(
                        "Upgrade status changed.");
                status.count = patch.value;
                Set(typeof(CardUpgradeData), upgrade,
                    "statusEffectUpgrades", statuses);
                return;
            }
            // xCostReduction changes only when it equals expected, and a mismatch here does not
            // throw. The costReduction check further down still applies.
            if (field == "upgradeCost"
                && upgrade.GetXCostReduction() == patch.expected) {
                Set(typeof(CardUpgradeData), upgrade,
                    "xCostReduction", patch.value);
            }
            // Any other upgrade field name falls through to bonusSize.
            field = field == "upgradeAttack" ? "bonusDamage"
                : field == "upgradeHP" ? "bonusHP"
                : field == "upgradeCost" ? "costReduction" : "bonusSize";
        }
        // The field is looked up on the target's runtime type and read and written as an int. A
        // missing field or a value other than expected throws.
        var info = AccessTools.Field(target.GetType(), field);
        if (info == null || (int)info.GetValue(target) != patch.expected)
            throw new InvalidDataException("Source benefit changed: "
                + id + ":" + field);
        info.SetValue(target, patch.value);
    }

    /// <summary>
    /// AccessTools.Field returns null for an unknown field, so a wrong name throws here. Inside
    /// Resolve, that fails the build.
    /// </summary>
    private static void Set(Type type, object target,
        string field, object value) =>
        AccessTools.Field(type, field).SetValue(target, value);

    /// <summary>
    /// Adds or reuses the terms id.name and id.description and points the clone's keys at them.
    /// Chinese languages fall back to the catalog name. Other languages fall back to Divine plus
    /// the source's translated name, or its asset name when that translation is missing.
    /// </summary>
    private static void RegisterText(CollectableRelicData source,
        CollectableRelicData clone,
        DivineArtifactDefinition entry, string id) {
        var languageSource = LocalizationUtil.GetMainLanguageSource();
        var nameSource = languageSource.GetTermData(source.GetNameKey(), false);
        var name = languageSource.GetTermData(id + ".name", false)
            ?? languageSource.AddTerm(id + ".name",
                I2.Loc.eTermType.Text, true);
        name.SetNumLanguages(languageSource.mLanguages.Count);
        for (int i = 0; i < languageSource.mLanguages.Count; i++) {
            string code = languageSource.mLanguages[i].Code ?? "";
            string sourceName = nameSource?.Languages.ElementAtOrDefault(
                i) ?? source.name;
            string fallback = code.StartsWith("zh",
                StringComparison.OrdinalIgnoreCase)
                ? entry.name : "Divine " + sourceName;
            name.Languages[i] = DivineText.ForLanguage(
                "artifact.entry." + entry.id + ".name", code, fallback);
        }
        Set(typeof(RelicData), clone, "nameKey", id + ".name");

        bool ported = !string.IsNullOrEmpty(entry.port);
        var authored = ported
            ? DivineArtifactPorts.Describe(entry.port,
                clone.GetEffects(), "zh-CN")
            : entry.descriptionOverride;
        // Without authored text no description term is made, and the clone keeps the description
        // key it already had.
        if (string.IsNullOrEmpty(authored)) return;
        var sourceDescription = languageSource.GetTermData(
            source.GetDescriptionKey(), false);
        var description = languageSource.GetTermData(id + ".description",
            false) ?? languageSource.AddTerm(id + ".description",
                I2.Loc.eTermType.Text, true);
        description.SetNumLanguages(languageSource.mLanguages.Count);
        for (int i = 0; i < languageSource.mLanguages.Count; i++) {
            var fallback = sourceDescription?.Languages.ElementAtOrDefault(
                i) ?? entry.description;
            // Swaps the placeholders through a temporary one: power becomes secondarypower, and
            // secondarypower becomes power.
            if (entry.sourceAsset == "GainBonusOnThreeCardsPlayed") {
                // The source reward itself is an "every three" milestone;
                // the exact translated template receives the same magnitude.
                fallback = fallback
                    .Replace("[effect0.power]", "[effect0.editorDraw]")
                    .Replace("[effect0.secondarypower]", "[effect0.power]")
                    .Replace("[effect0.editorDraw]", "[effect0.secondarypower]");
            }
            string code = languageSource.mLanguages[i].Code ?? "";
            // Ported descriptions are generated per language code. Other relics use the override
            // text for Chinese and the adjusted source template elsewhere.
            description.Languages[i] = ported
                ? DivineArtifactPorts.Describe(entry.port,
                    clone.GetEffects(), code)
                : DivineText.ForLanguage(
                    "artifact.entry." + entry.id + ".descriptionOverride",
                    code, code.StartsWith("zh",
                    StringComparison.OrdinalIgnoreCase)
                    ? authored : fallback);
        }
        Set(typeof(RelicData), clone, "descriptionKey",
            id + ".description");
    }

    /// <summary>
    /// Upgrade IDs are a relic ID plus .upgrade.N. For example, X.upgrade.0 first resolves relic X
    /// so that its upgrades are in Upgrades, then looks up the full ID.
    /// </summary>
    internal static CardUpgradeData ResolveUpgrade(AllGameData all,
        string id) {
        if (!DivineArtifactPolicy.IsDivine(id)) return null;
        int start = id.LastIndexOf(".upgrade.", StringComparison.Ordinal);
        if (start < 0) return null;
        Resolve(all, id[..start]);
        return Upgrades.TryGetValue(id, out var upgrade) ? upgrade : null;
    }

    internal static List<DivineArtifactDefinition> Eligible(
        SaveManager save) {
        Load();
        var ownedSources = new HashSet<string>(StringComparer.Ordinal);
        // Resolving each owned divine relic fills SourceIds. An entry is then skipped if any owned
        // divine relic shares its source.
        foreach (var owned in save.GetCollectedRelics()) {
            string id = owned.GetRelicDataID();
            if (!DivineArtifactPolicy.IsDivine(id)) continue;
            Resolve(save.GetAllGameData(), id);
            if (SourceIds.TryGetValue(id, out var source))
                ownedSources.Add(source);
        }
        var enabled = configured.entries.Where(entry => entry.enabled).ToList();
        var clanMatched =
            enabled.Where(entry => DivineArtifactPolicy.MatchesClan(
                entry.clanId, save.GetMainClass()?.GetID(),
                save.GetSubClass()?.GetID())).ToList();
        var unowned = clanMatched.Where(entry =>
            !ownedSources.Contains(entry.sourceId)).ToList();
        var resolved = unowned.Where(entry => SourceUnlocked(save, entry))
            .ToList();
        // Reservation is checked on the snapshot ID that Id builds for the entry.
        var result = resolved.Where(entry => !save.IsRelicReserved(Id(entry)))
            .ToList();
        Plugin.Log("Divine hoard eligibility: configured="
            + configured.entries.Count + ", enabled=" + enabled.Count
            + ", clan=" + clanMatched.Count + ", unowned="
            + unowned.Count + ", resolved=" + resolved.Count + ", unreserved="
            + result.Count);
        return result;
    }

    /// <summary>
    /// The ID embeds the serialized definition, so a saved relic keeps its own definition.
    /// Resolve's TrySnapshot branch reads it back.
    /// </summary>
    internal static string Id(DivineArtifactDefinition entry) =>
        DivineArtifactPolicy.SnapshotId(entry.id,
            DivineArtifactJson.WriteDefinition(entry));

    private static bool SourceUnlocked(SaveManager save,
        DivineArtifactDefinition entry) {
        // Ported entries skip the unlock check and only need to resolve. A failed resolve is
        // cached in Failed, so the entry stays ineligible for the session.
        if (!string.IsNullOrEmpty(entry.port))
            return Resolve(save.GetAllGameData(), Id(entry)) != null;
        var source = save.GetAllGameData().GetAllCollectableRelicData(
            ).FirstOrDefault(x => x != null
            && x.GetID() == entry.sourceId);
        return source != null
            && save.IsItemUnlockedForRun(source, false)
            && Resolve(save.GetAllGameData(), Id(entry)) != null;
    }
}

/// <summary>
/// Takes over the game's relic lookup for divine IDs. Other IDs fall through to the native method.
/// </summary>
[HarmonyPatch(typeof(AllGameData), "FindCollectableRelicData")]
internal static class ResolveDivineArtifact {
    static bool Prefix(AllGameData __instance, string id,
        ref CollectableRelicData __result) {
        if (!DivineArtifactPolicy.IsDivine(id)) return true;
        __result = DivineArtifacts.Resolve(__instance, id);
        if (__result == null)
            // Deleting the ID would make an already-saved collection
            // silently lose data, and then rewrite that repaired save.
            throw new InvalidDataException(
                "Cannot restore divine artifact; refusing to let native "
                + "loading remove its saved ID. See DivineWar log.");
        // Returning false skips the native lookup entirely.
        return false;
    }
}

/// <summary>
/// Intercepts upgrade lookups the same way, but a null result is returned as it is rather than
/// thrown.
/// </summary>
[HarmonyPatch(typeof(AllGameData), "FindCardUpgradeData")]
internal static class ResolveDivineArtifactUpgrade {
    static bool Prefix(AllGameData __instance, string id,
        ref CardUpgradeData __result) {
        if (!DivineArtifactPolicy.IsDivine(id)) return true;
        __result = DivineArtifacts.ResolveUpgrade(__instance, id);
        return false;
    }
}
