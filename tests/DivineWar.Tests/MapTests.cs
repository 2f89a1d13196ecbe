/*
 * Drives the Divine War plugin inside a hosted game through xUnit and checks the run setups it
 * produces. Static helpers build the game data: map nodes, two clans with banner nodes, and region
 * or Classic distance rows. Other helpers start a run through SaveSlot and the game state manager,
 * build the UI hierarchies that map sections and the minimap expect, and write config files only
 * for the length of one test. Each test makes a fresh game with PluginHost.NewGame, fills its
 * data, calls game methods, then asserts on PluginHost.Log lines, string markers saved in
 * regionRunDefeatedBosses, and UI state. RegionData must run before StartRegion, because starting
 * the run reads balanceData.regionRunData. Static state shared across tests is restored in finally
 * blocks: Plugin.Settings, Plugin.ClassicNodeLayout and the BossRewardSwap cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DivineWar;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DivineWar.Tests;

/// <summary>
/// Holds no instance state; each test builds its own game and fixture through the static helpers
/// below.
/// </summary>
public class MapTests
{
    // The map-node ids ResourceNodePlan asks for (ResourceNodePlan.cs:16-29).
    const string UnitShop = "ed1b1cfa-9da2-4588-85fe-6360913ef41e", SpellShop = "9a70610f-8900-4900-b96d-4f88faa0f105",
        EquipmentShop = "e2c67b52-4d52-48b5-b20a-c6f4c12e44fa", ArtifactShop = "f57bc1e9-4e86-4abf-af2a-0d56d2b3f59a",
        Forge = "3287b9bb-140d-4dbd-aea9-0f5f84027836", Shrine = "a183b211-8a77-4dcb-8790-125884ca9373",
        Heal = "c93db782-fb06-49f5-9075-e3abcafdeb82", Gold = "126c5cca-adee-457b-9e44-d59797d031ed",
        Purge = "be526e1d-45a2-4395-976f-1a621b6966e7", Duplicate = "8b3b7ab6-eeac-4d59-bfcc-3810e4578aa1",
        Equipment = "4bf25395-246f-41ac-a895-e5845cac63f5", BannerMain = "64346907-2874-4635-9b3b-4a4f33445e67",
        BannerSub = "5133241e-f581-40b4-bcbd-507fb2477621";
    /// <summary>
    /// Prefix of the plan entries stored as strings in the save's regionRunDefeatedBosses list;
    /// tests count entries that start with it rather than parse them.
    /// </summary>
    const string PlanMarker = "tch.divinewar.nodePlan.v5=";

    /// <summary>
    /// Folder beside the plugin assembly where WithModeFile and the layout test write their .jsonc
    /// files; it is created on demand before writing.
    /// </summary>
    static string ConfigDirectory => Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "config");

    /// <summary>
    /// Creates data with the given id and registers it in game.Data.mapNodeDatas, so that
    /// FindMapNodeData lookups can resolve it; the instance is returned for further setup.
    /// </summary>
    static T Node<T>(Game game, string id) where T : MapNodeData
    {
        var node = PluginHost.Data<T>(id);
        game.Data.mapNodeDatas.Add(node);
        return node;
    }

    /// <summary>Region-run data: every node id the plan asks for, two clans with banners, 10 distances.</summary>
    static void RegionData(Game game, int startNodes = 2)
    {
        // The four shop ids are made as MerchantData; all the other plan ids are plain
        // MapNodeData.
        foreach (var id in new[] { UnitShop, SpellShop, EquipmentShop, ArtifactShop })
            Node<MerchantData>(game, id);
        foreach (var id in new[] { Forge, Shrine, Heal, Gold, Purge, Duplicate, Equipment, BannerMain, BannerSub })
            Node<MapNodeData>(game, id);
        // Each clan gets a ClassData and a banner reward node tied to it, with ids such as
        // "BannerClanMain"; these are separate from the BannerMain and BannerSub ids registered
        // just above.
        foreach (var clan in new[] { "ClanMain", "ClanSub" })
        {
            var data = PluginHost.Data<ClassData>(clan);
            game.Data.classDatas.Add(data);
            var banner = Node<RewardNodeData>(game, "Banner" + clan);
            banner.isBannerNode = true;
            banner.requiredClass = data;
            banner.mapIconPrefab = game.Add<MapNodeIcon>("BannerIcon");
            banner.rewards.Add(PluginHost.Data<GrantableRewardData>("BannerReward" + clan));
        }
        // The run is flagged as a region run with four selectable regions, which matches the
        // region loops 0..3 in the tests.
        var run = ScriptableObject.CreateInstance<RunData>();
        run.RegionRunData.IsRegionRun = true;
        run.RegionRunData.NumSelectableRegions = 4;
        // Order matters: Take(startNodes) picks from the front, so startNodes = 1 gives a start
        // row holding only Heal, while 2 gives Heal and Gold.
        var native = new[] { Heal, Gold, Purge }.Select(game.Data.FindMapNodeData).ToArray();
        for (int distance = 0; distance < 10; distance++)
        {
            // Scenario ids run "Battle0" to "Battle9", one per distance; the mutator pools later
            // match on these scenario instances.
            var row = new NodeDistanceData { scenario = PluginHost.Data<ScenarioData>("Battle" + distance) };
            // Row 0 is one branch; region rows have both branches with three native nodes in common.
            row.leftBranchNodes.AddRange(distance == 0 ? native.Take(startNodes) : native);
            // Distance 9 stays single-branch like distance 0; rows 1 to 8 get a right branch with
            // the same nodes in reverse order, Purge, Gold, Heal.
            if (distance > 0 && distance < 9) row.rightBranchNodes.AddRange(native.Reverse());
            run.distances.Add(row);
        }
        // A fresh BalanceData replaces whatever NewGame supplied, so regionRunData is the only run
        // data the region tests see.
        game.Data.balanceData = ScriptableObject.CreateInstance<BalanceData>();
        game.Data.balanceData.regionRunData = run;
    }

    /// <summary>P-R: the Divine Region slot is bound and a new run with this seed is set up (SetupRun).</summary>
    static SaveData StartRegion(Game game, int seed, Action<SaveData> before = null)
    {
        // Binds the Divine Region save slot before any run data exists; the completion callback is
        // ignored.
        SaveSlot.OpenMenu(game.Save, DivineRunMode.DivineRegion, RunType.RunRegion, (_, _) => { });
        game.Save.SetActiveRunType(RunType.RunRegion);
        // The class ids match the ClassData names that RegionData registers, and the final false
        // is passed through unchanged.
        var data = game.Save.CreateNewRunSaveData(RunType.RunRegion, new StartingConditions
            { Seed = seed, ClassId = "ClanMain", SubclassId = "ClanSub", PyreOriginalCharacterId = "Pyre" }, false);
        // The hook runs after the save data exists but before StartGame, so anything it adds
        // (story events, pregenerated rewards) is present when the run is set up;
        // RegionStartCleanupAndReservations depends on this order.
        before?.Invoke(data);
        game.State.StartGame();
        return data;
    }

    /// <summary>
    /// RectTransform is listed first so every UI object has one. SetParent with worldPositionStays
    /// false keeps local values, so anchoredPosition stays exactly what the test sets, relative to
    /// the parent.
    /// </summary>
    static GameObject Ui(string name, Transform parent, params Type[] components)
    {
        var gameObject = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        gameObject.transform.SetParent(parent, false);
        return gameObject;
    }

    /// <summary>
    /// Returns the component added by the non-generic Ui, for the common one-component case.
    /// </summary>
    static T Ui<T>(string name, Transform parent) where T : Component => Ui(name, parent, typeof(T)).GetComponent<T>();

    /// <summary>
    /// Counts every log entry containing the text anywhere and skips entries with null text; used
    /// to prove that an action adds no new log lines.
    /// </summary>
    static int Count(string text) => PluginHost.Log.Count(entry => entry.Text != null && entry.Text.Contains(text));

    /// <summary>Runs the body with config/mode.jsonc holding the json, loaded as Awake loads it.</summary>
    static void WithModeFile(string json, Action body)
    {
        // Settings are loaded after the file is written, as Awake would load them, so the body
        // sees the mode; the finally block deletes the file and reloads, so later tests get
        // default settings even when an assertion throws.
        var path = Path.Combine(ConfigDirectory, "mode.jsonc");
        // CreateDirectory does nothing when the folder already exists, so repeated runs are
        // harmless.
        Directory.CreateDirectory(ConfigDirectory);
        File.WriteAllText(path, json);
        try
        {
            Plugin.Settings = ModeSettings.Load();
            body();
        }
        finally
        {
            File.Delete(path);
            Plugin.Settings = ModeSettings.Load();
        }
    }

    /// <summary>
    /// Reads the nodes of one branch at a distance from the run state; branch is an index into
    /// mapNodes, and the tests use 0 and 1, casting the same index to MapScreen.BranchSelection.
    /// </summary>
    static List<MapNodeData> Branch(SaveManager save, int distance, int branch) =>
        save.GetRunState().GetNodeStateAtDistance(distance).mapNodes[branch].Nodes;

    // Entering region 0 applies the seeded entry plan (temple/shrine/forge plus the extra artifact merchant),
    // saves all plans, and the region-choice preview shows the planned temple, sanctuary, boon and hoard nodes.
    [Fact]
    public void RegionEntryNodePlan()
    {
        // The mode file enables the extra artifact merchant on entry 1, which the checks on
        // post[2] below rely on.
        var game = PluginHost.NewGame();
        RegionData(game);
        WithModeFile("{\"extraArtifactMerchantFromEntry\":1}", () =>
        {
            var data = StartRegion(game, 12345);
            // Starting the run already stores all 32 plan entries, before any region is entered.
            Assert.Equal(32, data.regionRunDefeatedBosses.Count(marker => marker.StartsWith(PlanMarker)));

            // The region-choice screen previews the shared nodes of each unvisited region.
            var previews = new List<MapNodeData>();
            // Previews from all four regions go into one list, so the kind set below covers the
            // whole run, not one region.
            for (int region = 0; region < 4; region++)
                RegionRunSetupHelper.GetCentralRewardsForRegion(region, game.Save, previews);
            // The icon is made black first, so the white assertion proves that Setup sets the
            // colour for temple nodes.
            var display = game.Add<RegionSelectionMapNodeDisplay>();
            display.icon = display.gameObject.AddComponent<Image>();
            display.icon.color = Color.black;
            var kinds = new HashSet<TempleKind>();
            foreach (var temple in previews.OfType<TempleNodeData>())
            {
                display.Setup(temple);
                Assert.Equal(Color.white, display.icon.color);
                Assert.Same(temple.GetMapIcon(), display.icon.sprite);
                kinds.Add(temple.Kind);
            }
            // Set equality: across all previewed temples, exactly these four kinds appear, and no
            // other.
            Assert.Equal(new[] { TempleKind.Unit, TempleKind.Spell, TempleKind.Boon, TempleKind.Hoard }.ToHashSet(), kinds);

            // Region 0 is the first entry, so the entry=1 plan applies here, including the extra
            // merchant.
            game.State.MoveRegionRunToRegion(0);

            Assert.True(PluginHost.Logged("Divine node plan: entry=1 region=0 distance=1"));
            Assert.True(PluginHost.Logged("Divine node plan: entry=1 region=0 distance=2"));
            // Both branch indices get the same layout: a temple first at distance 1, and a temple,
            // then Shrine or Forge, then the extra merchant at distance 2.
            for (int branch = 0; branch < 2; branch++)
            {
                Assert.IsType<TempleNodeData>(Branch(game.Save, 1, branch)[0]);
                var post = Branch(game.Save, 2, branch);
                Assert.IsType<TempleNodeData>(post[0]);
                // The map section lists the temple once.
                Assert.Same(post[0], Assert.Single(global::MapSection.GetMapNodeDataForBranch(2, (MapScreen.BranchSelection)branch, game.Save),
                    entry => entry.data is TempleNodeData).data);
                // Which of Shrine and Forge appears depends on the seed, so either one is
                // accepted.
                Assert.Contains(post[1].GetID(), new[] { Shrine, Forge });
                Assert.Equal(RegionResourcePolicy.ExtraArtifactMerchantId, post[2].name);
                // The extra merchant is registered in game data, so looking up its id returns the
                // same instance the branch holds.
                Assert.Same(post[2], game.Data.FindMapNodeData(RegionResourcePolicy.ExtraArtifactMerchantId));
            }
            // The plan entries reach the region save file on disk, not only the in-memory save
            // data.
            Assert.Contains(PlanMarker, File.ReadAllText(SaveManager.GetGameSavePath(SaveSlot.RegionSaveName)));

            // The second entry (region 2) takes entry plan 2, without the extra merchant; a visited region is not re-planned.
            game.State.MoveRegionRunToRegion(2);
            Assert.True(PluginHost.Logged("Divine node plan: entry=2 region=2 distance=6 shared=2"));
            // Only the first entry adds the extra merchant, so distance 6 of entry 2 must not
            // contain it.
            Assert.DoesNotContain(Branch(game.Save, 6, 0), node => node.name == RegionResourcePolicy.ExtraArtifactMerchantId);
            // Re-entering an already visited region must log no new plan line and must keep the
            // stored entry count at 32.
            int plans = Count("Divine node plan:");
            game.State.MoveRegionRunToRegion(0);
            Assert.Equal(plans, Count("Divine node plan:"));
            Assert.Equal(32, data.regionRunDefeatedBosses.Count(marker => marker.StartsWith(PlanMarker)));
        });
    }

    // After SetupNodes a Divine region run gets a boon/hoard on a plain start row, and the region-start rows
    // lose their story events and pregenerated resource rewards (mutator reservations stay); LoadRegionMutatorRewards
    // rebuilds a missing mutator reservation when exactly one scenario candidate exists.
    [Theory]
    [InlineData(2)]
    [InlineData(1)]
    public void RegionStartCleanupAndReservations(int startNodes)
    {
        // startNodes is 2 or 1, which decides whether the start row is long enough to receive a
        // boon or hoard temple.
        var game = PluginHost.NewGame();
        RegionData(game, startNodes);
        var run = game.Data.balanceData.regionRunData;
        // Mutator reward data is put at distances 2, 6 and 8; only distance 2 gets a pregenerated
        // reservation in the save below.
        var mutatorReward = new Dictionary<int, RegionMutatorRewardData>();
        foreach (var distance in new[] { 2, 6, 8 })
        {
            mutatorReward[distance] = PluginHost.Data<RegionMutatorRewardData>("MutatorReward" + distance);
            run.distances[distance].battleRewards.Add(mutatorReward[distance]);
        }
        // Distance 6 has a single candidate mutator, so its reservation can be rebuilt. Distance 8
        // has two candidates, so it cannot be.
        var pool6 = new RunData.RegionMutatorPool { Scenario = run.distances[6].scenario };
        pool6.Mutators.Add(PluginHost.Data<MutatorData>("MutatorA"));
        var pool8 = new RunData.RegionMutatorPool { Scenario = run.distances[8].scenario };
        pool8.Mutators.AddRange(new[] { PluginHost.Data<MutatorData>("MutatorB"), PluginHost.Data<MutatorData>("MutatorC") });
        run.RegionRunData.RegionMutators.AddRange(new[] { pool6, pool8 });
        var story = PluginHost.Data<StoryEventData>("Story");
        // Builds a pregenerated relic reward on branch 0 at a distance, whose giver id is also
        // used in its relic id, e.g. (2, "Shop") gives relic "RelicShop".
        static SaveData.PregeneratedRelicReward Reward(int distance, string giver)
        {
            var reward = new SaveData.PregeneratedRelicReward { relicDataID = "Relic" + giver };
            reward.id.location = new RewardState.Location(distance, 0);
            reward.id.rewardGiverID = giver;
            return reward;
        }

        // Story events at distances 3 and 0 and four rewards are injected before StartGame, so
        // that setup can clean them.
        var data = StartRegion(game, 777, data =>
        {
            data.storyEventStates.Add(new StoryEventState(story, 3, 0));
            data.storyEventStates.Add(new StoryEventState(story, 0, 0));
            data.pregeneratedRelicRewards.AddRange(new[] { Reward(3, "Story"), Reward(2, "Shop"), Reward(0, "Shop"), Reward(2, "MutatorReward2") });
        });

        // With two start nodes, a boon or hoard temple is appended to the start row and logged;
        // with one, the row gets no temple.
        var start = Branch(game.Save, 0, 0);
        if (startNodes >= 2)
        {
            var temple = Assert.IsType<TempleNodeData>(start.Last());
            Assert.Contains(temple.Kind, new[] { TempleKind.Boon, TempleKind.Hoard });
            Assert.True(PluginHost.Logged("Divine starting node: " + temple.Kind));
        }
        else Assert.DoesNotContain(start, node => node is TempleNodeData);
        // The distance 3 story event is removed and the distance 0 one stays.
        Assert.Equal(new[] { 0 }, data.storyEventStates.Select(state => state.distance));
        // Of the four rewards, 3.Story and 2.Shop are removed; 0.Shop stays, and so does the
        // mutator reservation 2.MutatorReward2.
        Assert.Equal(new[] { "0.Shop", "2.MutatorReward2" },
            data.pregeneratedRelicRewards.Select(reward => reward.id.location.Distance + "." + reward.id.rewardGiverID));

        // Restoring only succeeds where exactly one scenario candidate exists: distance 6 gains
        // MutatorA, while distance 8 (two candidates) is refused, logged, and adds nothing to the
        // save.
        game.Save.LoadRegionMutatorRewards();
        Assert.True(PluginHost.Logged("Restored Divine region mutator reservation at 6: MutatorA"));
        Assert.True(PluginHost.Logged("Cannot restore Divine region mutator reward at 8: expected one scenario candidate, found 2"));
        Assert.Contains(game.Save.loadedRegionMutatorRewards, reward => reward.id.rewardGiverID == "MutatorReward6" && reward.relicDataID == "MutatorA");
        Assert.DoesNotContain(data.pregeneratedRelicRewards, reward => reward.id.rewardGiverID == "MutatorReward8");
    }

    /// <summary>
    /// Builds a section with shared slots along y = 0 at x = 0, 200 and so on, a pact slot at (100,
    /// 300), and left and right columns at x = -300 and x = 500 with y = 0, -200, -400. The method
    /// name hides the MapSection type, which is why the type is written as global::MapSection
    /// elsewhere in this class.
    /// </summary>
    static MapSection MapSection(Transform map, string name, int sharedSlots = 2)
    {
        var section = Ui<MapSection>(name, map);
        MapNodeUI Slot(string slot, float x, float y)
        {
            var node = Ui<MapNodeUI>(slot, section.transform);
            ((RectTransform)node.transform).anchoredPosition = new Vector2(x, y);
            return node;
        }
        for (int i = 0; i < sharedSlots; i++) section.sharedMapNodes.Add(Slot("Shared " + i, 200 * i, 0));
        section.pactMapNodes.Add(Slot("Pact", 100, 300));
        for (int i = 0; i < 3; i++)
        {
            section.leftMapNodes.Add(Slot("Left " + i, -300, -200 * i));
            section.rightMapNodes.Add(Slot("Right " + i, 500, -200 * i));
        }
        return section;
    }

    // Map sections of a Divine region run lay the extra artifact merchant's row out as a column on native
    // plates (with the overlay's own plates stripped), and other three-shared-node rows as a shared-node template.
    [Fact]
    public void RegionMapNodeLayoutAndPlates()
    {
        var game = PluginHost.NewGame();
        RegionData(game);
        // Textures are looked up by name, so only the names and the plate pixels matter; the plate
        // is filled with 40 × 40 = 1600 white pixels.
        var overlayTexture = new Texture2D(16, 32) { name = "SoulSaviorMap_Overlays" };
        var plateSource = new Texture2D(40, 40) { name = "SoulSaviorMap_Limbo_Overlay" };
        plateSource.SetPixels(Enumerable.Repeat(Color.white, 1600).ToArray());
        WithModeFile("{\"extraArtifactMerchantFromEntry\":1}", () =>
        {
            // Entering region 0 puts the extra merchant in the distance 2 row, which is what turns
            // Section 2 into a column.
            StartRegion(game, 4242);
            game.State.MoveRegionRunToRegion(0);
            var map = new GameObject("Map", typeof(RectTransform));
            game.Objects.Add(map);
            // The first section carries an overlay image whose CardEffects material holds the
            // overlay texture in _Layer2Tex; the plugin swaps that texture out.
            var before = MapSection(map.transform, "Section 1");
            var overlay = Ui<Image>("Overlay", before.transform);
            overlay.material = new Material(Shader.Find("CardEffects"));
            overlay.material.SetTexture("_Layer2Tex", overlayTexture);
            overlay.gameObject.AddComponent<AnimateCardEffects>();
            var column = MapSection(map.transform, "Section 2");
            var template = MapSection(map.transform, "Section 3");
            var narrow = MapSection(map.transform, "Section 4", 1);

            // The column is initialised twice on purpose: the single-plate assertion below fails
            // if a second setup stacks another plate.
            column.Initialize(2, game.Managers, null);
            column.Initialize(2, game.Managers, null);
            template.Initialize(3, game.Managers, null);
            // A section with one shared slot, at distance 4, is used to show that the native
            // layout is left alone.
            narrow.Initialize(4, game.Managers, null);
            // Two frames let any layout work deferred past Initialize run before the assertions.
            UnityHost.RunFrames(2);

            Assert.True(PluginHost.Logged("Divine fixed-shop shared column: distance=2"));
            Assert.True(PluginHost.Logged("Fixed-shop background overlays: 1"));
            Assert.True(PluginHost.Logged("Reused native map plate: SoulSaviorMap_Limbo_Overlay"));
            Assert.True(PluginHost.Logged("Divine shared-node template: distance=3"));
            // The column ends with three shared nodes at x = 100 and y = -120, 0 and 120, and no
            // pact node.
            Assert.Equal(new[] { new Vector2(100, -120), new Vector2(100, 0), new Vector2(100, 120) },
                column.sharedMapNodes.Select(node => ((RectTransform)node.transform).anchoredPosition));
            Assert.Empty(column.pactMapNodes);
            foreach (var node in column.sharedMapNodes)
            {
                // Each column node has exactly one child image named with the Divine prefix; at
                // sibling index 0 it draws behind the node.
                var plate = Assert.Single(node.GetComponentsInChildren<Image>(true), image => image.name.StartsWith("Divine"));
                Assert.Equal(0, plate.transform.GetSiblingIndex());
                Assert.Equal("Divine native map plate", plate.sprite.name);
            }
            Assert.Equal("Divine shared plates removed", overlay.material.GetTexture("_Layer2Tex").name);
            // The template section gains a third shared slot whose base object is active.
            Assert.True(template.sharedMapNodes[2].transform.Find("Divine shared node base").gameObject.activeSelf);
            // A section with one shared slot keeps the native layout.
            Assert.Single(narrow.pactMapNodes);
            Assert.Single(narrow.sharedMapNodes);
        });
        // The textures are destroyed outside WithModeFile, after the settings have been reloaded.
        UnityEngine.Object.Destroy(overlayTexture);
        UnityEngine.Object.Destroy(plateSource);
    }

    /// <summary>
    /// Builds a minimap screen whose sections have every field the minimap code sets. Only the
    /// first six rows get native display data, so a relayout has to supply the rest.
    /// </summary>
    static MinimapScreen Minimap(Game game, int rows)
    {
        var screen = new GameObject("Minimap", typeof(RectTransform)).AddComponent<MinimapScreen>();
        game.Objects.Add(screen.gameObject);
        screen.scrollRect = Ui<ScrollRect>("Scroll", screen.transform);
        screen.playerMarker = Ui("Player", screen.transform).transform;
        screen.mapDisplayData = ScriptableObject.CreateInstance<MapDisplayData>();
        for (int i = 0; i < rows; i++)
        {
            var section = Ui<MinimapSection>("Section " + i, screen.scrollRect.transform);
            var label = Ui("Label", Ui("Title group", section.transform).transform);
            Ui("Bg", label.transform);
            section.sectionNameLabel = Ui<TMPro.TextMeshProUGUI>("Title", label.transform);
            section.sectionNumberLabel = Ui<TMPro.TextMeshProUGUI>("Number", section.transform);
            section.splitTrack = Ui("Split", section.transform);
            section.singleTrack = Ui("Single", section.transform);
            section.finalTrack = Ui("Final", section.transform);
            section.bottomBorder = Ui("Border", section.transform);
            section.leftNodeLayout = Ui<VerticalLayoutGroup>("Left", section.transform);
            section.rightNodeLayout = Ui<VerticalLayoutGroup>("Right", section.transform);
            section.centerNode = Ui<MinimapNodeMarker>("Center", section.transform);
            section.pactNode = Ui<MinimapNodeMarker>("Pact", section.transform);
            section.battleNode = Ui<MinimapBattleNode>("Battle", section.transform);
            section.battleNode.battleIcon = Ui<Image>("Battle icon", section.battleNode.transform);
            section.battleNode.bossIcon = Ui<Image>("Boss icon", section.battleNode.transform);
            section.battleNode.tooltipProvider = section.battleNode.gameObject.AddComponent<TooltipProviderComponent>();
            section.battleAnchor = Ui("Battle anchor", section.transform).transform;
            section.centerAnchor = Ui("Center anchor", section.transform).transform;
            section.leftAnchor = Ui("Left anchor", section.transform).transform;
            section.rightAnchor = Ui("Right anchor", section.transform).transform;
            // The native region minimap has fewer rows than sections.
            if (i < 6) screen.mapDisplayData.sectionDisplayData.Add(new MapDisplayData.SectionDisplayData { sectionNameKey = "Native" + i });
        }
        return screen;
    }

    /// <summary>
    /// Reads the title text of one minimap row.
    /// </summary>
    static string Title(MinimapScreen screen, int row) => screen.sections[row].sectionNameLabel.text;

    // The minimap of a Divine region run shows ten rows (start, eight region halves, final boss); a visited
    // region shows its own nodes, an unvisited one "？" and hidden shared stops; the HUD shows the minimap button.
    [Fact]
    public void RegionMinimapRelayout()
    {
        var game = PluginHost.NewGame();
        RegionData(game);
        StartRegion(game, 99);
        // Region 2 is entered first, so it becomes entry 1 and is shown on minimap row 1.
        game.State.MoveRegionRunToRegion(2);
        var hud = game.Add<Hud>();
        hud.minimapButtonRoot = Ui("Minimap button", hud.transform);
        hud.minimapButtonRoot.SetActive(false);
        // The HUD button starts inactive, so the assertion proves that a Divine region run turns
        // it on.
        hud.RefreshBossTargetUIs();
        Assert.True(hud.minimapButtonRoot.activeSelf);

        var screen = Minimap(game, 10);
        // The second section's left layout is moved to (7, 8) so the native-run check at the end
        // can see it restored.
        var side = (RectTransform)screen.GetComponentsInChildren<MinimapSection>(true)[1].leftNodeLayout.transform;
        side.anchoredPosition = new Vector2(7, 8);
        screen.PreloadingInitialize(game.Save);
        screen.SetScreenActive(true);
        UnityHost.RunFrame();

        // Ten display rows are produced even though only six native rows exist.
        Assert.Equal(10, screen.mapDisplayData.DisplayData.Count);
        Assert.Equal(DivineText.Get("map.start"), Title(screen, 0));
        // The row-1 title numbers the region from one, so region index 2 shows as 3.
        Assert.Equal(DivineText.Format("map.regionNumber", 3), Title(screen, 1));
        // Rows 2 to 8 alternate: blank rows and rows showing the full-width "？", one per unvisited
        // region.
        Assert.Equal(new[] { "", "？", "", "？", "", "？", "" }, Enumerable.Range(2, 7).Select(row => Title(screen, row)));
        Assert.Equal(DivineText.Get("map.finalBoss"), Title(screen, 9));
        Assert.Equal(Enumerable.Range(1, 10).Select(n => n.ToString()), screen.sections.Select(section => section.sectionNumberLabel.text));
        Assert.Equal(Enumerable.Range(0, 10), screen.sections.Select(section => section.transform.GetSiblingIndex()));
        // Rows 0 to 8 get boundary lines; the final boss row does not.
        for (int row = 0; row < 9; row++) Assert.NotNull(screen.sections[row].transform.Find("Divine boundary lines"));
        // Row 1 (visited region 2) shows its planned temple; row 3 (unvisited) hides its shared stop.
        var visitedStop = screen.sections[1].transform.Find("Divine shared markers/Shared 0");
        Assert.Same(Branch(game.Save, 5, 0)[0].GetMinimapIcon(), visitedStop.GetComponent<Image>().sprite);
        var hiddenStop = screen.sections[3].transform.Find("Divine shared markers/Shared 0");
        // A hidden stop uses the full-width "？" as its tooltip title but the ASCII "?" in its
        // marker text.
        Assert.Equal("？", hiddenStop.GetComponent<TooltipProviderComponent>().title);
        Assert.Equal("?", hiddenStop.Find("Unknown marker").GetComponent<TMPro.TextMeshProUGUI>().text);
        Assert.Equal(2, screen.sections[1].leftNodeMarkers.Count); // entry 1, pre-boss: a shop and a banner per side
        // The player is placed in row 0 with the view scrolled to the top, position 1.
        Assert.True(screen.playerMarker.IsChildOf(screen.sections[0].transform));
        Assert.Equal(1f, screen.scrollRect.verticalNormalizedPosition);
        // Back in a native run, a side layout returns to where the game put it.
        Assert.NotEqual(new Vector2(7, 8), side.anchoredPosition);
        SaveSlot.SelectNative(game.Save, true);
        screen.PreloadingInitialize(game.Save);
        Assert.Equal(new Vector2(7, 8), side.anchoredPosition);
    }

    // The manual-scroll focus is the inverse of ScrollToSection's formula, guarded for fewer than four rows.
    [Theory]
    [InlineData(10, 0.571f, 3)]
    [InlineData(2, 0f, 1)]
    public void MinimapManualScrollFocus(int rows, float position, int focus)
    {
        var game = PluginHost.NewGame();
        SaveSlot.OpenMenu(game.Save, DivineRunMode.DivineRegion, RunType.RunRegion, (_, _) => { });
        var screen = Minimap(game, rows);
        // PreloadingInitialize is not called here, so the sections are added by hand before
        // scrolling.
        screen.sections.AddRange(screen.GetComponentsInChildren<MinimapSection>(true));
        // Cases: ten rows at 0.571 focus row 3; two rows at 0 focus row 1, the guarded short case.
        screen.scrollRect.verticalNormalizedPosition = position;
        screen.HandleManualScroll();
        Assert.Equal(focus, screen.focusedSectionIndex);
    }

    // With every region visited and 9 battles but shards below the threshold, the final boss is locked with the
    // finale tooltip, Continue offers only to end the expedition, and only a gated first-place final win is recorded.
    [Fact]
    public void RegionFinaleShardGate()
    {
        // Marker stored in the save only when a qualifying final win is recorded.
        const string Won = "tch.divinewar.finalBossWon.v1";
        var game = PluginHost.NewGame();
        RegionData(game);
        var data = StartRegion(game, 5);
        // Every region is visited once and the shard marker says 40, below the threshold of 100
        // shown in the tooltip.
        for (int region = 0; region < 4; region++) game.State.MoveRegionRunToRegion(region);
        data.regionRunDefeatedBosses.Add("tch.divinewar.shards=40");
        data.runState.numBattlesCompleted = 8;
        var screen = game.Add<RegionSelectionScreen>();
        screen.continueButton = Ui<GameUISelectableButton>("Continue", screen.transform);
        screen.finalBossButton = Ui<RegionSelectionScreen.RegionButton>("Final boss", screen.transform);
        Ui<GameUISelectableButton>("Button", screen.finalBossButton.transform);
        screen.finalBossButton.lockedIndicator = Ui("Locked", screen.finalBossButton.transform);
        screen.finalBossButton.selectedIndicator = Ui("Selected", screen.finalBossButton.transform);
        screen.finalBossTooltipSelectable = Ui<GameUISelectableWithNavigation>("Final tooltip", screen.transform);
        screen.finalBossTooltipSelectable.targetGraphic = Ui<Image>("Tooltip graphic", screen.finalBossTooltipSelectable.transform);
        screen.finalBossTooltipSelectable.gameObject.SetActive(false);
        screen.finalBossTooltipProvider = screen.finalBossTooltipSelectable.gameObject.AddComponent<TooltipProviderComponent>();

        // One battle short: Continue is left to the game, and the finale stays out of reach.
        screen.Initialize(game.Save, game.State, game.Screens);
        Assert.False(screen.finalBossButton.Button.interactable);
        screen.ApplyScreenInput(null, screen.continueButton, InputManager.Controls.Submit);
        Assert.Null(game.Screens.dialog);
        Assert.Equal(7, game.Save.GetCurrentDistance());

        // At nine battles the shard gate takes over: the button shows its lock, and the tooltip
        // reports the threshold of 100 against the current 40.
        data.runState.numBattlesCompleted = 9;
        screen.Initialize(game.Save, game.State, game.Screens);
        Assert.True(screen.finalBossButton.lockedIndicator.activeSelf);
        Assert.True(screen.finalBossTooltipSelectable.gameObject.activeSelf);
        Assert.Equal(DivineText.Get("finale.title"), screen.finalBossTooltipProvider.title);
        Assert.Equal(GameDescriptionText.Format(DivineText.Format("finale.tooltip", 100, 40)), screen.finalBossTooltipProvider.body);
        // Continue is now handled by the plugin and opens a dialog whose only offer is to end the
        // expedition.
        Assert.True(screen.ApplyScreenInput(null, screen.continueButton, InputManager.Controls.Submit));
        var dialog = game.Screens.dialog;
        game.Objects.Add(dialog.gameObject);
        Assert.Equal(DivineText.Format("finale.insufficientShards", 100, 40), dialog.data.content);
        Assert.Equal(DivineText.Get("finale.endExpedition"), dialog.data.button1Text);
        // Moving to the final region with too few shards leaves the distance at 7, and a
        // first-place win there is not recorded.
        game.State.MoveRegionRunToRegion(-1);
        Assert.Equal(7, game.Save.GetCurrentDistance());
        game.Save.victorySectionState = SaveManager.VictorySectionState.VictoryFirstPlace;
        game.Save.BattleComplete(3, 3);
        Assert.DoesNotContain(Won, data.regionRunDefeatedBosses);
        // The dialog button ends the game back to the main menu.
        dialog.button1.onClick.Invoke();
        Assert.Equal(GameStateManager.EndGameReason.BackToMainMenu, game.State.endGameReason);

        // The marker is replaced in place with 100 shards, so only the gate condition changes for
        // the second attempt.
        data.regionRunDefeatedBosses[data.regionRunDefeatedBosses.IndexOf("tch.divinewar.shards=40")] = "tch.divinewar.shards=100";
        game.State.MoveRegionRunToRegion(-1);
        Assert.Equal(9, game.Save.GetCurrentDistance());
        // With the gate met, the same first-place win now records the marker.
        game.Save.BattleComplete(3, 3);
        Assert.Contains(Won, data.regionRunDefeatedBosses);
    }

    // A region boss's soul draft becomes the pyre-artifact draft (the whole BlessingDraftBoss pool), region
    // upgrade rewards go, and the draft's own id resolves through FindRewardData.
    [Fact]
    public void RegionBossGivesPyreArtifactDraft()
    {
        // The private static reward cache of BossRewardSwap is cleared before and after, so a
        // draft built for another game does not leak in or out.
        var cache = AccessTools.Field(typeof(BossRewardSwap), "reward");
        cache.SetValue(null, null);
        var game = PluginHost.NewGame();
        RegionData(game);
        // The pool holds a neutral artifact and one linked to a clan outside this run, so a class
        // filter would drop the second.
        var other = PluginHost.Data<ClassData>("ClanOther");
        var pool = ScriptableObject.CreateInstance<RelicPool>();
        pool.relicDataChoices.Add(PluginHost.Data<CollectableRelicData>("NeutralArtifact"));
        var linked = PluginHost.Data<CollectableRelicData>("OtherClanArtifact");
        linked.linkedClass = other;
        pool.relicDataChoices.Add(linked);
        var source = PluginHost.Data<RelicDraftRewardData>("BlessingDraftBoss");
        source.draftPool = pool;
        game.Data.rewardDatas.Add(source);
        var run = game.Data.balanceData.regionRunData;
        // Distance 1 has a soul draft alone; distance 2 has a soul draft, a region upgrade and
        // gold.
        run.distances[1].battleRewards.Add(PluginHost.Data<SoulDraftRewardData>("SoulDraft"));
        run.distances[2].battleRewards.AddRange(new GrantableRewardData[] { PluginHost.Data<SoulDraftRewardData>("SoulDraft"),
            PluginHost.Data<MapObjects.MapNodeData.RegionRewardUpgradeRewardData>("RegionUpgrade"), PluginHost.Data<GrantableRewardData>("Gold") });
        StartRegion(game, 3);
        try
        {
            // At distance 2 the soul draft becomes the pyre draft, the region upgrade is dropped
            // and gold stays, so the ids read BossRewardSwap.RewardId, then "Gold".
            var boss = run.distances[2].GetBattleRewards(game.Save);
            var draft = Assert.IsType<RelicDraftRewardData>(boss[0]);
            Assert.Equal("DivineWarBossPyreDraft", draft.name);
            Assert.Equal(new[] { BossRewardSwap.RewardId, "Gold" }, boss.Select(reward => reward.GetID()));
            Assert.Same(draft, game.Data.FindRewardData(BossRewardSwap.RewardId));
            var offered = new List<CollectableRelicData>();
            draft.GetRelicsFromClasses(offered, game.Save.GetMainClass(), game.Save.GetSubClass());
            // The pyre draft offers the whole pool, including the other clan's artifact, while the
            // source draft yields only the neutral one.
            Assert.Equal(pool.relicDataChoices, offered);
            // A non-boss battle and the source draft itself keep their native rewards.
            Assert.IsType<SoulDraftRewardData>(Assert.Single(run.distances[1].GetBattleRewards(game.Save)));
            source.GetRelicsFromClasses(offered, game.Save.GetMainClass(), game.Save.GetSubClass());
            Assert.Equal("NeutralArtifact", Assert.Single(offered).GetID());
        }
        finally { cache.SetValue(null, null); }
    }

    /// <summary>
    /// Prefix of the Classic plan entry; the rest of the entry is one digit per planned distance.
    /// </summary>
    const string ClassicPlan = "tch.divinewar.classic.nodes.v1=";

    /// <summary>P-C: the Divine Classic slot is bound and a Normal run of this many distances (one the final boss) is started.</summary>
    static SaveData StartClassic(Game game, int seed, int distances)
    {
        // Every distance row holds the same native node in both branches, so any temple a section
        // shows must come from the plan.
        var run = ScriptableObject.CreateInstance<RunData>();
        var native = Node<MapNodeData>(game, "NativeNode");
        for (int distance = 0; distance < distances; distance++)
        {
            var row = new NodeDistanceData { scenario = PluginHost.Data<ScenarioData>("Battle" + distance) };
            row.leftBranchNodes.Add(native);
            row.rightBranchNodes.Add(native);
            run.distances.Add(row);
        }
        game.Data.balanceData = ScriptableObject.CreateInstance<BalanceData>();
        game.Data.balanceData.runData = run;
        SaveSlot.OpenMenu(game.Save, DivineRunMode.DivineClassic, RunType.Normal, (_, _) => { });
        // The run starts through StartRun with RunType.Normal, after OpenMenu has bound the Divine
        // Classic slot.
        game.State.StartRun(RunType.Normal, "", new StartingConditions
            { Seed = seed, ClassId = "ClanMain", SubclassId = "ClanSub", PyreOriginalCharacterId = "Pyre" }, false);
        return game.Save.ActiveSaveData;
    }

    /// <summary>A Classic map section whose pact node sits among the scenery its obstacle sorter orders.</summary>
    static MapSection ClassicSection(Transform map, int distance)
    {
        // The pact node is placed under the obstacle sorter beside a tree at (0, -100), with a
        // foreground object after the sorter; moving the node out of the sorter and after the
        // foreground is what the layout test checks.
        var section = Ui<MapSection>("Section " + distance, map);
        section.obstacleSorter = Ui<MapObstacleSorter>("Scenery", section.transform);
        ((RectTransform)Ui("Tree", section.obstacleSorter.transform).transform).anchoredPosition = new Vector2(0, -100);
        var pact = Ui<MapNodeUI>("Pact", section.obstacleSorter.transform);
        ((RectTransform)pact.transform).anchoredPosition = new Vector2(50, 20);
        section.pactMapNodes.Add(pact);
        Ui("Foreground", section.transform);
        return section;
    }

    // A Classic-Divine run plans one divine node per distance (a boon or hoard first, at least two
    // temples and a sanctuary); each map section shows it in the shared branch, its id resolves, and the minimap shows it.
    [Theory]
    [InlineData(6, 5)]
    [InlineData(4, 0)]
    public void ClassicDivineNodePerDistance(int distances, int planned)
    {
        var game = PluginHost.NewGame();
        var data = StartClassic(game, 2024, distances);
        // SingleOrDefault: at most one plan entry may exist.
        var marker = data.regionRunDefeatedBosses.SingleOrDefault(value => value.StartsWith(ClassicPlan));
        if (planned == 0) Assert.Null(marker); // a run of three distances is too short for a plan
        else
        {
            var digits = marker.Substring(ClassicPlan.Length);
            // The planned count is one below the distance count when a plan exists, e.g. 6
            // distances give 5 digits, each from 0 to 3.
            Assert.Matches("^[0-3]{" + planned + "}$", digits);
            // The first digit is 2 or 3, and the string holds at least two 0s and one 1, per the
            // plan rules in the test comment.
            Assert.Contains(digits[0], "23");
            Assert.True(digits.Count(digit => digit == '0') >= 2 && digits.Contains('1'));
        }
        var map = new GameObject("Map", typeof(RectTransform));
        game.Objects.Add(map);
        var minimap = Ui<MinimapSection>("Minimap section", map.transform);
        minimap.pactNode = Ui<MinimapNodeMarker>("Pact marker", minimap.transform);
        // One minimap section is reused and Set again for each distance, so its pact marker
        // reflects the latest distance.
        for (int distance = 0; distance < distances; distance++)
        {
            var section = ClassicSection(map.transform, distance);
            section.Initialize(distance, game.Managers, null);
            minimap.Set(new MapDisplayData.SectionDisplayData(), game.Save, distance);
            var pact = section.pactMapNodes[0];
            // Distances past the plan hide both the section pact node and the minimap pact marker.
            if (distance >= planned)
            {
                Assert.False(pact.gameObject.activeSelf);
                Assert.False(minimap.pactNode.gameObject.activeSelf);
                continue;
            }
            var node = Assert.IsType<TempleNodeData>(pact.GetData());
            // The digit character minus '0' is its number, e.g. '2' gives 2, which must equal the
            // node's kind cast to int.
            Assert.Equal(marker[ClassicPlan.Length + distance] - '0', (int)node.Kind);
            Assert.Contains(pact, section.mapNodesByBranch[MapScreen.BranchSelection.Shared]);
            Assert.True(pact.gameObject.activeSelf && pact.CanActivate);
            Assert.Same(node, game.Data.FindMapNodeData(node.GetID()));
            Assert.Same(node, minimap.pactNode.data);
            Assert.True(minimap.pactNode.gameObject.activeSelf);
        }
    }

    // The file config/classic-node-layout.jsonc moves the Classic node of distance 2 and draws it in front of the
    // scenery; a repeated setup does not stack the offset, other distances stay put, and an invalid file is refused.
    [Fact]
    public void ClassicNodePlacementOffsets()
    {
        var game = PluginHost.NewGame();
        StartClassic(game, 7, 6);
        var path = Path.Combine(ConfigDirectory, "classic-node-layout.jsonc");
        Directory.CreateDirectory(ConfigDirectory);
        try
        {
            // A file with section "9" must be refused with InvalidDataException when it is loaded.
            File.WriteAllText(path, "{\"sections\":{\"9\":{\"x\":1}}}");
            Assert.Throws<InvalidDataException>(() => ClassicNodeLayoutSettings.Load());
            File.WriteAllText(path, "{\"sections\":{\"2\":{\"x\":30,\"y\":-10,\"inFrontOfScenery\":true}}}");
            Plugin.ClassicNodeLayout = ClassicNodeLayoutSettings.Load();
            var map = new GameObject("Map", typeof(RectTransform));
            game.Objects.Add(map);
            var moved = ClassicSection(map.transform, 2);
            var still = ClassicSection(map.transform, 1);
            moved.Initialize(2, game.Managers, null);
            // SetUpNodes runs after Initialize, so a stacked offset would show up here; the
            // expected position is the anchor plus the offset once: (50, 20) + (30, -10) = (80,
            // 10).
            moved.SetUpNodes();
            still.Initialize(1, game.Managers, null);

            Assert.True(PluginHost.Logged("Classic divine node: distance=2, section=Section 2, anchor=(50.00, 20.00), offset=(30, -10), layer=section foreground"));
            var node = (RectTransform)moved.pactMapNodes[0].transform;
            Assert.Equal(new Vector2(80, 10), node.anchoredPosition);
            // In front of the scenery means the node moves from the sorter to the section and
            // becomes its last child, drawn after the foreground.
            Assert.Same(moved.transform, node.parent);
            Assert.Equal(moved.transform.childCount - 1, node.GetSiblingIndex());
            // Distance 1 has no entry in the file, so its node keeps (50, 20) under the sorter.
            var native = (RectTransform)still.pactMapNodes[0].transform;
            Assert.Equal(new Vector2(50, 20), native.anchoredPosition);
            Assert.Same(still.obstacleSorter.transform, native.parent);
        }
        finally
        {
            // The file is deleted and the layout reloaded, even after a failure, so later tests
            // see no offsets.
            File.Delete(path);
            Plugin.ClassicNodeLayout = ClassicNodeLayoutSettings.Load();
        }
    }
}
