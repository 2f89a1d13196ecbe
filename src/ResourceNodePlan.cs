/*
 * Builds, stores and applies seeded layouts for the first two rows of each Divine region. A plan
 * is keyed by entry ordinal (0–3), region (0–3) and section (0 pre-boss row, 1 post-boss row). It
 * holds shared nodes that go into both branches, plus one node list per branch. Generate derives a
 * plan from the run seed and plugin settings through Hash-based flips and shuffles; SaveAllPlans
 * writes all 32 plans as strings into a save-data list, and Build reads them back. Apply writes
 * two sections into a region's row templates, regenerates their event and relic rewards, and
 * restores the previous lists if any step throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DivineWar {
    // Divine regional layers: four entry nodes x four regions x two resource sections.
    // Section 0 is the pre-boss section, section 1 is immediately after that region's boss.
    internal static class ResourceNodePlan {
        private const string PlanPrefix = "tch.divinewar.nodePlan.v5=";
        private const string UnitShop = "ed1b1cfa-9da2-4588-85fe-6360913ef41e";
        private const string SpellShop = "9a70610f-8900-4900-b96d-4f88faa0f105";
        private const string EquipmentShop = "e2c67b52-4d52-48b5-b20a-c6f4c12e44fa";
        private const string ArtifactShop = "f57bc1e9-4e86-4abf-af2a-0d56d2b3f59a";
        private const string Forge = "3287b9bb-140d-4dbd-aea9-0f5f84027836";
        private const string Shrine = "a183b211-8a77-4dcb-8790-125884ca9373";
        private const string Heal = "c93db782-fb06-49f5-9075-e3abcafdeb82";
        private const string Gold = "126c5cca-adee-457b-9e44-d59797d031ed";
        private const string Purge = "be526e1d-45a2-4395-976f-1a621b6966e7";
        private const string Duplicate = "8b3b7ab6-eeac-4d59-bfcc-3810e4578aa1";
        private const string Equipment = "4bf25395-246f-41ac-a895-e5845cac63f5";
        private const string Event = "a183b211-8a77-4dcb-8790-125884ca9373";
        private const string BannerMain = "64346907-2874-4635-9b3b-4a4f33445e67";
        private const string BannerSub = "5133241e-f581-40b4-bcbd-507fb2477621";

        /// <summary>
        /// Apply puts Shared into both branch groups of a row, while Sides[0] and Sides[1] go only
        /// into the branch group with the same index.
        /// </summary>
        internal sealed class Section {
            internal readonly List<MapNodeData> Shared = new List<MapNodeData>();
            internal readonly List<MapNodeData>[] Sides =
                { new List<MapNodeData>(), new List<MapNodeData>() };
        }

        /// <summary>
        /// The salt is multiplied first, by operator precedence, and then XORed into the seed;
        /// unchecked lets every multiplication wrap. Different salts give independent draws from
        /// one seed, which keeps each choice in this class repeatable for a run.
        /// </summary>
        private static uint Hash(int seed, int salt) {
            // lowbias32 finalizer.
            unchecked {
                uint value = (uint)(seed ^ salt * (int)(-0x61c88647));
                value = (value ^ (value >> 16)) * 0x7FEB352D;
                value = (value ^ (value >> 15)) * 0x846CA68B;
                return value ^ (value >> 16);
            }
        }

        /// <summary>
        /// The lowest bit of the hash serves as a coin flip.
        /// </summary>
        private static bool Flip(int seed, int salt) => (Hash(seed, salt) & 1) != 0;

        /// <summary>
        /// Yields 0 to 3, the region where the run of celestial shrines starts in Generate.
        /// </summary>
        private static int ShrineRegion(int seed) => (int)(Hash(seed, 102) % 4);

        // Resolve a banner placeholder to this climb's actual clan banner node.
        private static MapNodeData ResolveBanner(MapNodeData node, SaveManager save) {
            bool main = node.GetID() == BannerMain;
            if (!main && node.GetID() != BannerSub) {
                return node;
            }
            // Only the two placeholder IDs are replaced. The first game map node that is a banner
            // reward for the run's main or sub clan wins; it must also not be soul-savior
            // upgraded, have an icon prefab and hold at least one reward. A null clan or no match
            // throws, so plan building fails rather than keeping a placeholder.
            var allNodes = (List<MapNodeData>)AccessTools.Field(typeof(AllGameData), "mapNodeDatas")
                .GetValue(save.GetAllGameData());
            ClassData clan = main ? save.GetMainClass() : save.GetSubClass();
            MapNodeData banner = allNodes.Find(x => {
                var reward = x as RewardNodeData;
                return reward != null && reward.GetIsBannerNode() &&
                    !reward.GetIsSoulSaviorUpgradedNode() &&
                    clan != null && reward.RequiredClass != null &&
                    reward.RequiredClass.GetID() == clan.GetID() &&
                    reward.GetMapIconPrefab() != null && reward.GetRewards().Count > 0;
            });
            if (banner == null) {
                throw new InvalidOperationException(
                    "No banner reward for " + (main ? "main" : "sub") + " clan " + clan?.name);
            }
            return banner;
        }

        /// <summary>
        /// Generate puts banners only in side lists, so Shared is not resolved.
        /// </summary>
        private static void ResolveBanners(Section section, SaveManager save) {
            for (int side = 0; side < 2; side++) {
                for (int i = 0; i < section.Sides[side].Count; i++) {
                    section.Sides[side][i] = ResolveBanner(section.Sides[side][i], save);
                }
            }
        }

        // Repair already-generated rows in place.
        internal static void RepairOldBannerNodes(SaveManager save, int distance) {
            NodeState state = save?.GetRunState()?.GetNodeStateAtDistance(distance);
            if (state == null) { return; }
            bool changed = false;
            for (int group = 0; group < state.mapNodes.Count; group++) {
                var branch = state.mapNodes[group];
                var nodes = branch.Nodes;
                // Only the first Nodes.Count minus RandomizedNodesData.Count entries are checked,
                // and the rest stay as they are. Replace keeps each repaired node at its index.
                int count = nodes.Count - branch.RandomizedNodesData.Count;
                for (int i = 0; i < count; i++) {
                    MapNodeData repaired = ResolveBanner(nodes[i], save);
                    if (repaired != nodes[i]) {
                        branch.Replace(repaired, i);
                        changed = true;
                    }
                }
            }
            if (!changed) { return; }
            Plugin.Log("Repaired placeholder banners at distance " + distance);
            // Reward regeneration runs once per branch group, and the save is written, only when
            // the repaired row is the current distance; other rows only get their node lists
            // fixed.
            if (distance != save.GetCurrentDistance()) { return; }
            // Rebuild the rewards offered at the current node.
            MethodInfo generate = AccessTools.Method(typeof(SaveManager), "GenerateNodeRewardsAtDistance");
            for (int group = 0; group < state.mapNodes.Count; group++) {
                generate.Invoke(save, new object[] {
                    distance, group, save.IsEndlessRun, save.HasAlliedChampion
                });
            }
            save.Save(true, false);
        }

        /// <summary>
        /// This is a Fisher–Yates shuffle driven by Hash instead of a random stream. Position i
        /// swaps with a j in 0..i drawn with salt + i, so the same seed and salt always give the
        /// same order.
        /// </summary>
        private static void Shuffle<T>(List<T> values, int seed, int salt) {
            for (int i = values.Count - 1; i > 0; i--) {
                int j = (int)(Hash(seed, salt + i) % (uint)(i + 1));
                (values[i], values[j]) = (values[j], values[i]);
            }
        }

        /// <summary>
        /// Every draw here uses only the seed, not the region or section. All regions therefore
        /// share one formula and one shuffled order, and each region takes its own slot in it.
        /// </summary>
        private static TempleKind DivineKind(int seed, int region, int section) {
            DivineNodeSettings settings = Plugin.NodeSettings;
            int total = 0;
            foreach (DivineNodeSettings.FusionDistribution item in settings.FusionDistributions) {
                total += item.Weight;
            }
            // This is a weighted pick: with weights 3 and 1 (total 4), draws 0–2 choose the first
            // formula and draw 3 the second. A total of zero makes the modulo throw
            // DivideByZeroException.
            int draw = (int)(Hash(seed, 301) % (uint)total);
            DivineNodeSettings.FusionDistribution formula = null;
            foreach (DivineNodeSettings.FusionDistribution item in settings.FusionDistributions) {
                if (draw < item.Weight) {
                    formula = item;
                    break;
                }
                draw -= item.Weight;
            }
            if (formula == null) {
                throw new InvalidOperationException("No Divine fusion distribution");
            }

            List<TempleKind> fusions = new List<TempleKind>();
            for (int i = 0; i < formula.UnitTemples; i++) {
                fusions.Add(TempleKind.Unit);
            }
            for (int i = 0; i < formula.SpellSanctuaries; i++) {
                fusions.Add(TempleKind.Spell);
            }
            Shuffle(fusions, seed, 310);
            if (section == 1) {
                // Post-boss rows take the first four shuffled fusions, one per region index, so
                // the list must hold at least four entries.
                return fusions[region];
            }

            // Pre-boss temples take the remaining fusions, filled by the
            // early utility kinds in a seeded order.
            List<TempleKind> kinds = fusions.GetRange(4, fusions.Count - 4);
            // The pre-boss list ends with four kinds: the fusions.Count − 4 leftover fusions plus
            // 8 − fusions.Count utility kinds. For example, with 6 fusions that is two leftovers
            // plus two utility kinds, taken in turn from a seeded start in EarlyUtilityOrder.
            int utilitySlots = 8 - fusions.Count;
            // A two-entry order picks its start index with a single flip; a longer order takes the
            // hash modulo its length.
            int first = settings.EarlyUtilityOrder.Count == 2
                ? (Flip(seed, 320) ? 1 : 0)
                : (int)(Hash(seed, 320) % (uint)settings.EarlyUtilityOrder.Count);
            for (int i = 0; i < utilitySlots; i++) {
                kinds.Add(settings.EarlyUtilityOrder[(first + i) % settings.EarlyUtilityOrder.Count]);
            }
            Shuffle(kinds, seed, 330);
            return kinds[region];
        }
        /// <summary>
        /// Any unknown node ID throws, so no plan is built with a gap.
        /// </summary>
        private static MapNodeData Find(AllGameData data, string id) =>
            data.FindMapNodeData(id) ?? throw new InvalidOperationException("Missing map resource node " + id);

        /// <summary>
        /// Collects the IDs of every event active at the distance and of their follow-up events,
        /// then removes each pregenerated relic reward whose giver is one of them. Events without
        /// data are skipped, and the events themselves stay in the list.
        /// </summary>
        internal static void RemoveUnusedEventRewards(List<StoryEventState> events,
            List<SaveData.PregeneratedRelicReward> relics, int distance) {
            var ids = new HashSet<string>();
            foreach (StoryEventState state in events) {
                if (!state.IsActive(distance)) {
                    continue;
                }
                StoryEventData data = state.StoryEventData;
                if (data == null) {
                    continue;
                }
                ids.Add(data.GetID());
                foreach (FollowupEventData followup in data.FollowupEvents) {
                    if (followup?.StoryEventData != null) {
                        ids.Add(followup.StoryEventData.GetID());
                    }
                }
            }
            relics.RemoveAll(x => ids.Contains(x.id.rewardGiverID));
        }

        /// <summary>
        /// Plans are stored as strings in the save's defeated-bosses list. The list object itself
        /// is returned, so adding to it changes the active save data.
        /// </summary>
        private static List<string> Markers(SaveManager save) {
            object active = AccessTools.Property(typeof(SaveManager), "ActiveSaveData").GetValue(save, null);
            return (List<string>)AccessTools.Field(typeof(SaveData), "regionRunDefeatedBosses").GetValue(active);
        }

        /// <summary>
        /// For ordinal 1, region 2, section 0, the key ends in 1.2.0= and the plan follows it. The
        /// trailing = stops a prefix search from matching a longer key.
        /// </summary>
        private static string Key(int ordinal, int region, int section) =>
            PlanPrefix + ordinal + "." + region + "." + section + "=";

        internal static Section Build(SaveManager save, int ordinal, int region, int section) {
            // With no stored plan, a fresh one is generated but not stored; only SaveAllPlans
            // writes plans.
            string marker = Markers(save).Find(x => x.StartsWith(Key(ordinal, region, section), StringComparison.Ordinal));
            if (marker == null) {
                return Generate(save, ordinal, region, section);
            }
            // A stored value has three groups split by '|': shared, side 0 and side 1, each a
            // comma-separated ID list. An empty group yields an empty string, which the
            // IsNullOrEmpty check skips.
            string[] groups = marker.Substring(Key(ordinal, region, section).Length).Split('|');
            if (groups.Length != 3) {
                throw new InvalidOperationException("Invalid saved Divine node plan");
            }
            Section result = new Section();
            List<MapNodeData>[] targets = { result.Shared, result.Sides[0], result.Sides[1] };
            for (int g = 0; g < 3; g++) {
                foreach (string id in groups[g].Split(',')) {
                    if (!string.IsNullOrEmpty(id)) {
                        targets[g].Add(Find(save.GetAllGameData(), id));
                    }
                }
            }
            ResolveBanners(result, save);
            // When the shared row holds a story event pool, side pools become equipment.
            if (result.Shared.Exists(x => x is StoryEventPoolData)) {
                for (int side = 0; side < 2; side++) {
                    for (int i = 0; i < result.Sides[side].Count; i++) {
                        if (result.Sides[side][i] is StoryEventPoolData) {
                            result.Sides[side][i] = Find(save.GetAllGameData(), Equipment);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Covers all 32 combinations of ordinal, region and section. Plans already present are
        /// left untouched, so a plan stays fixed once written.
        /// </summary>
        internal static void SaveAllPlans(SaveManager save) {
            // Generate and persist every missing route plan.
            List<string> markers = Markers(save);
            for (int ordinal = 0; ordinal < 4; ordinal++) {
                for (int region = 0; region < 4; region++) {
                    for (int section = 0; section < 2; section++) {
                        string key = Key(ordinal, region, section);
                        if (!markers.Exists(x => x.StartsWith(key, StringComparison.Ordinal))) {
                            Section generated = Generate(save, ordinal, region, section);
                            // The IDs are taken after Generate has resolved banners, so stored
                            // plans name concrete banner nodes rather than placeholders.
                            markers.Add(key + JoinIds(generated.Shared) + "|" +
                                JoinIds(generated.Sides[0]) + "|" + JoinIds(generated.Sides[1]));
                        }
                    }
                }
            }
        }

        private static Section Generate(SaveManager save, int ordinal, int region, int section) {
            // Region is not checked here; for section 0, DivineKind indexes a four-entry list with
            // it, so only 0 to 3 work.
            if (ordinal < 0 || ordinal > 3 || section < 0 || section > 1) {
                throw new ArgumentOutOfRangeException();
            }
            int seed = DivineRunState.ActiveData(save).GetSeed();
            AllGameData data = save.GetAllGameData();
            Section result = new Section();
            int celestialRegion = ShrineRegion(seed);
            TempleKind kind = DivineKind(seed, region, section);
            // Each shared list starts with the temple kind DivineKind assigns to this region and
            // section.
            result.Shared.Add(TempleNodeData.GetOrCreate(kind, section, data, Find(data, Shrine)));
            if (section == 1) {
                // Shrines go to a run of regions starting at celestialRegion and wrapping past 3.
                // With celestialRegion 3 and a count of 2, regions 3 and 0 give 0 and 1 and get
                // Shrine, while region 1 gives 2 and gets Forge.
                bool celestial = (region - celestialRegion + 4) % 4 < Plugin.NodeSettings.CelestialShrineCount;
                result.Shared.Add(Find(data, celestial ? Shrine : Forge));
                // The setting counts entries from 1, while ordinal starts at 0.
                if (Plugin.Settings.extraArtifactMerchantFromEntry == ordinal + 1) {
                    result.Shared.Add(RegionResourcePolicy.GetExtraArtifactMerchant(data));
                }
            }

            // Each ordinal has a fixed shop pair per section, and a seeded flip fills any
            // unit-or-spell slot. Ordinal 1 reuses salt 120 with the choice inverted, so its two
            // sections get opposite unit and spell shops.
            string[] shops;
            if (ordinal == 0) {
                shops = section == 0
                    ? new[] { UnitShop, SpellShop }
                    : new[] { EquipmentShop, Flip(seed, 110) ? UnitShop : SpellShop };
            } else if (ordinal == 1) {
                shops = section == 0
                    ? new[] { ArtifactShop, Flip(seed, 120) ? UnitShop : SpellShop }
                    : new[] { EquipmentShop, Flip(seed, 120) ? SpellShop : UnitShop };
            } else if (ordinal == 2) {
                shops = section == 0
                    ? new[] { ArtifactShop, EquipmentShop }
                    : new[] { UnitShop, SpellShop };
            } else {
                shops = section == 0
                    ? new[] { EquipmentShop, Flip(seed, 130) ? UnitShop : SpellShop }
                    : new[] { UnitShop, SpellShop };
            }
            // Salts 200 to 207 give each ordinal and section its own flip for which branch gets
            // which shop.
            if (Flip(seed, 200 + ordinal * 2 + section)) {
                Array.Reverse(shops);
            }
            for (int side = 0; side < 2; side++) {
                result.Sides[side].Add(Find(data, shops[side]));
            }

            if (ordinal == 0 && section == 0) {
                // The first pre-boss pair gets one main and one sub banner.
                bool first = Flip(seed, 211);
                result.Sides[0].Add(Find(data, first ? BannerSub : BannerMain));
                result.Sides[1].Add(Find(data, first ? BannerMain : BannerSub));
            } else if (ordinal == 0) {
                for (int side = 0; side < 2; side++) {
                    result.Sides[side].Add(Find(data,
                        shops[side] == EquipmentShop ? Gold : (Flip(seed, 212) ? BannerSub : BannerMain)));
                }
            } else {
                string[] services;
                if (ordinal == 1) {
                    services = section == 0
                        ? new[] { Shrine, Purge }
                        : new[] { Duplicate, Equipment };
                } else if (ordinal == 2) {
                    services = section == 0
                        ? new[] { Equipment, Duplicate }
                        : new[] { Equipment, Purge };
                } else {
                    services = section == 0
                        ? new[] { Shrine, Purge }
                        : new[] { Duplicate, Equipment };
                }
                if (Flip(seed, 220 + ordinal * 2 + section)) {
                    Array.Reverse(services);
                }
                string[] support = { Gold, Heal };
                if (Flip(seed, 230 + ordinal * 2 + section)) {
                    Array.Reverse(support);
                }
                for (int side = 0; side < 2; side++) {
                    // Salt 240 is shared by all later ordinals, and the choice is inverted between
                    // sections, so the pre-boss and post-boss rows offer opposite clan banners.
                    string banner = section == 0
                        ? (Flip(seed, 240) ? BannerSub : BannerMain)
                        : (Flip(seed, 240) ? BannerMain : BannerSub);
                    // For ordinal 1 the service follows the shop. Before the boss, the
                    // artifact-shop branch gets a shrine and the other branch a banner; after it,
                    // the equipment-shop branch gets duplicate and the other branch a banner.
                    string service = ordinal == 1
                        ? (section == 0
                            ? (shops[side] == ArtifactShop ? Shrine : banner)
                            : (shops[side] == EquipmentShop ? Duplicate : banner))
                        : services[side];
                    // Each branch of a later ordinal ends up with shop, service and support, three
                    // side nodes, against two in ordinal 0.
                    result.Sides[side].Add(Find(data, service));
                    result.Sides[side].Add(Find(data, support[side]));
                }
            }
            // Bind the concrete banner nodes before the plan is persisted.
            ResolveBanners(result, save);
            return result;
        }

        internal static void Apply(SaveManager save, int ordinal, int region) {
            // All plans are stored first so Build reads saved plans and does not generate unsaved
            // ones.
            SaveAllPlans(save);
            Section[] sections = { Build(save, ordinal, region, 0), Build(save, ordinal, region, 1) };
            List<MapNodeData>[,] originals = new List<MapNodeData>[2, 2];
            object active = AccessTools.Property(typeof(SaveManager), "ActiveSaveData").GetValue(save, null);
            List<StoryEventState> originalEvents = (List<StoryEventState>)AccessTools
                .Field(typeof(SaveData), "storyEventStates").GetValue(active);
            // The event and relic lists are edited in place, so copies are taken before any change
            // for the catch block to restore.
            List<StoryEventState> preservedEvents = new List<StoryEventState>(originalEvents);
            List<SaveData.PregeneratedRelicReward> originalRelics = (List<SaveData.PregeneratedRelicReward>)AccessTools
                .Field(typeof(SaveData), "pregeneratedRelicRewards").GetValue(active);
            List<SaveData.PregeneratedRelicReward> preservedRelics = new List<SaveData.PregeneratedRelicReward>(originalRelics);
            try {
                for (int row = 0; row < 2; row++) {
                    int distance = RegionRunSetupHelper.GetRegionStartDistance(region) + row;
                    NodeState template = save.GetRunState().GetNodeStateAtDistance(distance);
                    // Each row must have exactly two branch groups, one per side list.
                    if (template?.mapNodes == null || template.mapNodes.Count != 2) {
                        throw new InvalidOperationException("Missing region node template " + distance);
                    }
                    Section section = sections[row];
                    for (int side = 0; side < 2; side++) {
                        NodeState.BranchGroup group = template.mapNodes[side];
                        originals[row, side] = group.Nodes;
                        // Each branch is refilled with the shared nodes first, then its own side
                        // nodes.
                        group.ClearMapNodeData();
                        foreach (MapNodeData node in section.Shared) { group.Add(node); }
                        foreach (MapNodeData node in section.Sides[side]) { group.Add(node); }
                    }
                    // Old rewards at this distance are cleared before new ones are generated. The
                    // relic removal must precede RemoveAll, because it looks the rewards up
                    // through the events still active.
                    RemoveUnusedEventRewards(originalEvents, originalRelics, distance);
                    originalEvents.RemoveAll(x => x.IsActive(distance));
                    // Drop resource rewards already pregenerated for this distance.
                    DivineRegionMutatorRewards.RemoveResourceRewardsAtDistance(
                        save, originalRelics, distance);
                    // A story pool in the shared list, which both branches hold, is generated for
                    // branch 0; otherwise the branch whose side list holds one is used.
                    int storySide = -1;
                    if (section.Shared.Exists(x => x is StoryEventPoolData)) { storySide = 0; }
                    else if (section.Sides[0].Exists(x => x is StoryEventPoolData)) { storySide = 0; }
                    else if (section.Sides[1].Exists(x => x is StoryEventPoolData)) { storySide = 1; }
                    if (storySide >= 0) {
                        AccessTools.Method(typeof(SaveManager), "GenerateStoryEventsAtDistance")
                            .Invoke(save, new object[] { distance, storySide });
                    }
                    // Relic rewards and reroll rewards are generated for both branches of the row.
                    for (int branch = 0; branch < 2; branch++) {
                        AccessTools.Method(typeof(SaveManager), "GenerateRelicRewardsAtDistance")
                            .Invoke(save, new object[] { distance, branch, 2 });
                        AccessTools.Method(typeof(SaveManager), "GenerateRerollRelicRewardsAtDistance")
                            .Invoke(save, new object[] { distance, branch });
                    }
                    Plugin.Log("Divine node plan: entry=" + (ordinal + 1) + " region=" + region +
                        " distance=" + distance + " shared=" + section.Shared.Count +
                        " side=" + section.Sides[0].Count + "/" + section.Sides[1].Count);
                }
            } catch {
                // Rows already rewritten are refilled from their recorded node lists, events and
                // relics are restored from the copies, and the exception is rethrown to the
                // caller.
                for (int row = 0; row < 2; row++) {
                    for (int side = 0; side < 2; side++) {
                        if (originals[row, side] == null) {
                            continue;
                        }
                        int distance = RegionRunSetupHelper.GetRegionStartDistance(region) + row;
                        NodeState.BranchGroup group = save.GetRunState().GetNodeStateAtDistance(distance).mapNodes[side];
                        group.ClearMapNodeData();
                        foreach (MapNodeData node in originals[row, side]) { group.Add(node); }
                    }
                }
                originalEvents.Clear();
                originalEvents.AddRange(preservedEvents);
                originalRelics.Clear();
                originalRelics.AddRange(preservedRelics);
                throw;
            }
        }

        /// <summary>
        /// Stored form of a node list: IDs joined by commas, giving an empty string for an empty
        /// list.
        /// </summary>
        internal static string JoinIds(List<MapNodeData> nodes) =>
            string.Join(",", nodes.ConvertAll(x => x.GetID()));
    }
}
