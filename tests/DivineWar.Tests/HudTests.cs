// HUD badge, mod text, essence views, logbook panels, assistant panel, settings editor, service testing.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DivineWar;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace DivineWar.Tests;

public class HudTests
{
    /// <summary>
    /// Folder of the test assembly; the mode config file the tests write and delete sits under its
    /// config subfolder.
    /// </summary>
    static readonly string Dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
    static readonly string ModeFile = Path.Combine(Dir, "config", "mode.jsonc");

    /// <summary>P-R (or P-C) with a fresh run whose shard marker holds <paramref name="shards"/>.</summary>
    static SaveData Bind(Game game, int shards, bool classic = false)
    {
        // Classic binds to the normal run type and Region to the region run type, so both the menu
        // choice and the active run follow the flag.
        var type = classic ? RunType.Normal : RunType.RunRegion;
        // The callback is a no-op because the tests only need the mode chosen, not the menu's
        // result.
        SaveSlot.OpenMenu(game.Save, classic ? DivineRunMode.DivineClassic : DivineRunMode.DivineRegion, type, (_, _) => { });
        game.Save.SetActiveRunType(type);
        var data = game.Save.CreateNewRunSaveData(type, null, false);
        // Classic runs carry this extra marker in the defeated-bosses list before the shard
        // marker, so a Classic save differs from a Region save.
        if (classic) data.regionRunDefeatedBosses.Add("tch.divinewar.classic.v1");
        // The shard count is stored as a text marker, e.g. shards 35 gives
        // "tch.divinewar.shards=35", which the badge later reads back.
        data.regionRunDefeatedBosses.Add("tch.divinewar.shards=" + shards);
        return data;
    }

    /// <summary>
    /// Root objects are registered with the game so the host tracks them; children are parented
    /// without keeping world position, as UI layout expects.
    /// </summary>
    static GameObject Ui(Game game, string name, Transform parent = null)
    {
        var gameObject = new GameObject(name, typeof(RectTransform));
        if (parent == null) game.Objects.Add(gameObject);
        else gameObject.transform.SetParent(parent, false);
        return gameObject;
    }

    /// <summary>
    /// Builds a fresh RectTransform object, optionally under parent, and returns the added
    /// component, so nested UI is wired in one call.
    /// </summary>
    static T Add<T>(Game game, string name, Component parent = null) where T : Component =>
        Ui(game, name, parent?.transform).AddComponent<T>();

    /// <summary>
    /// Gives the HUD the deck button, gold display and gold label it needs before Initialize, so
    /// the plugin's postfix has a complete HUD to extend.
    /// </summary>
    static Hud NewHud(Game game)
    {
        var hud = Add<Hud>(game, "Hud");
        hud.deckButton = Add<DeckCountUI>(game, "Deck", hud);
        hud.goldUI = Add<GoldUI>(game, "Gold", hud);
        hud.goldUI.countLabel = Add<TextMeshProUGUI>(game, "Label", hud.goldUI);
        return hud;
    }

    /// <summary>
    /// One RunData is shared by both the normal and the region slots, so distances added for either
    /// run type land in the same list.
    /// </summary>
    static RunData Runs(Game game)
    {
        game.Data.balanceData = ScriptableObject.CreateInstance<BalanceData>();
        return game.Data.balanceData.runData = game.Data.balanceData.regionRunData = ScriptableObject.CreateInstance<RunData>();
    }

    /// <summary>
    /// Walks the hierarchy depth first with the root first, inactive objects included, so lookups
    /// also find hidden UI.
    /// </summary>
    static IEnumerable<GameObject> Tree(GameObject root) => new[] { root }.Concat(Enumerable.Range(0, root.transform.childCount)
        .SelectMany(i => Tree(root.transform.GetChild(i).gameObject)));

    /// <summary>
    /// Returns the first match in that walk, or null when no object has the name.
    /// </summary>
    static GameObject Named(GameObject root, string name) => Tree(root).FirstOrDefault(item => item.name == name);

    /// <summary>
    /// Null when the object or its text component is missing, which lets assertions compare against
    /// null instead of throwing.
    /// </summary>
    static string Text(GameObject root, string name) => Named(root, name)?.GetComponent<TMP_Text>()?.text;

    /// <summary>
    /// Picks the last active object with the name, so a hidden copy is skipped; it throws if none
    /// is active or the match has no Button.
    /// </summary>
    static void Click(GameObject root, string name) =>
        Tree(root).Last(item => item.name == name && item.activeInHierarchy).GetComponent<Button>().onClick.Invoke();

    /// <summary>A plugin's private static field (caches tests reset).</summary>
    static Traverse Static(System.Type type, string name) => Traverse.Create(type).Field(name);

    /// <summary>
    /// Localized text for a key, so expectations follow the catalog rather than fixed strings.
    /// </summary>
    static string T(string key) => DivineText.Get(key);

    static string F(string key, params object[] values) => DivineText.Format(key, values);

    /// <summary>
    /// The assistant panel is looked up by name under whichever host built it, HUD or setup screen.
    /// </summary>
    static GameObject Panel(Component host) => Named(host.gameObject, "Divine service test panel");

    // On a P-R run the Hud.Initialize postfix adds the shard badge with count/threshold, icon and tooltip.
    [Fact]
    public void ShardBadgeShowsProgressOnRegionRun()
    {
        // Every test starts from a new game so UI objects and save state from other tests do not
        // leak in.
        var game = PluginHost.NewGame();
        Bind(game, 35);
        var hud = NewHud(game);
        // Initialize runs twice; the Single assertion below proves the second call does not add a
        // second badge.
        hud.Initialize(game.Save);
        hud.Initialize(game.Save);
        UnityHost.RunFrame();

        var badge = Assert.Single(Tree(hud.gameObject), item => item.name == "Divine shards badge");
        Assert.True(badge.activeSelf);
        // The value reads count over threshold: the 35 from Bind over 100.
        Assert.Equal("35/100", Text(badge, "Shard value"));
        Assert.NotNull(Named(badge, "Pact shard icon").GetComponent<Image>().sprite);
        var tooltip = badge.GetComponent<TooltipProviderComponent>();
        Assert.Equal(T("shards.title"), tooltip.title);
        // The tooltip body nests the region hint inside the progress text and passes the result
        // through the game's own description formatter.
        Assert.Equal(GameDescriptionText.Format(F("shards.progress", F("shards.regionHint", 20), 100, 35)), tooltip.body);
        // A native run hides the badge.
        SaveSlot.SelectNative(game.Save, true);
        UnityHost.RunFrame();
        // The badge stays in the hierarchy but is deactivated once a native run is selected, so
        // switching back can reuse it.
        Assert.False(badge.activeSelf);
    }

    // In the Classic Titan finale's looping battle the badge tooltip tells the cycle's shards.
    [Fact]
    public void ShardBadgeShowsTitanLoopHintInTitanBattle()
    {
        var game = PluginHost.NewGame();
        var data = Bind(game, 20, classic: true);
        // Index 0 is left empty so the scenario lands at distance 1, which SetDistance selects
        // below.
        Runs(game).distances.AddRange(new[] { new NodeDistanceData(),
            new NodeDistanceData { scenario = PluginHost.Data<ScenarioData>("9928d002-921d-402e-ae3c-ceea3dd606bb") } });
        data.GetRunState().SetDistance(1);
        // The run must be in battle for the tooltip to switch to the loop hint.
        data.SetGameSequence(SaveData.GameSequence.InBattle);
        var hud = NewHud(game);
        hud.Initialize(game.Save);
        // Marking the spawn pattern as looping is what turns the tooltip from progress text into
        // the cycle hint.
        new HeroManager { saveManager = game.Save }.SetSpawnPattern(new SpawnPatternData { isLoopingScenario = true });
        UnityHost.RunFrame();

        var badge = Named(hud.gameObject, "Divine shards badge");
        Assert.Equal("20/100", Text(badge, "Shard value"));
        // Unlike the region case, the body is compared unformatted, with the hint alone and no
        // progress line.
        Assert.Equal(F("shards.titanLoopHint", 20), badge.GetComponent<TooltipProviderComponent>().body);
    }

    // English falls back to the zh-CN text; the shard tag is icon.shards text without PactShards.png, the
    // sprite with it; the badge uses the isolated CJK font.
    [Fact]
    public void ModTextShardTagAndFont()
    {
        var game = PluginHost.NewGame();
        var tooltip = Add<TooltipUI>(game, "Tooltip");
        tooltip.titleText = Add<TextMeshProUGUI>(game, "Title", tooltip);
        tooltip.bodyText = Add<TextMeshProUGUI>(game, "Body", tooltip);
        var dialog = Add<Dialog>(game, "Dialog");
        // The icon asset is built once per session: forget one built by an earlier test.
        Static(typeof(DivineTextIcons), "shardOnly").SetValue(null);
        // With PactShards.png given as null the icon is unavailable, so the shard tag is expected
        // to turn into the icon.shards text.
        using (PluginHost.Asset("PactShards.png", null))
        {
            tooltip.Set(T("shards.title"), "5 " + DivineTextIcons.ShardTag, false);
            dialog.Show(new Dialog.Data { content = DivineTextIcons.ShardTag + " 7" });
            // The title shows the zh-CN string, proving that English falls back to that catalog.
            Assert.Equal("契约碎片", tooltip.titleText.text);
            Assert.Equal("5 " + T("icon.shards"), tooltip.bodyText.text);
            Assert.Equal(T("icon.shards") + " 7", dialog.contentLabel.text);
        }

        // Outside the using block the icon is available again, so the tag stays in the text and is
        // drawn as a sprite.
        tooltip.Set("", "5 " + DivineTextIcons.ShardTag, false);
        Assert.Equal("5 " + DivineTextIcons.ShardTag, tooltip.bodyText.text);
        Assert.True(tooltip.bodyText.richText);
        // The label gets a sprite asset whose first sprite is named PactShards, and rich text on
        // so the tag renders.
        Assert.Equal(0, tooltip.bodyText.spriteAsset.GetSpriteIndexFromName("PactShards"));
        // Text without the tag gives the label its own sprite asset back.
        tooltip.Set("", "plain", false);
        // A body without the tag clears the sprite asset again, so the icon does not stick to
        // later tooltips.
        Assert.Null(tooltip.bodyText.spriteAsset);

        var hud = NewHud(game);
        hud.Initialize(game.Save);
        // The badge value label uses the plugin's isolated CJK font instead of the game's font.
        Assert.Equal("DivineWar Isolated Chinese Font", Named(hud.gameObject, "Shard value").GetComponent<TMP_Text>().font.name);
    }

    static CardState Unit(Game game, string id, int attack, int health, bool champion = false)
    {
        // Name key, attack, health and champion flag are overwritten so the later texts and
        // overlays are predictable, e.g. the name reads id plus "-name".
        var character = PluginHost.Data<CharacterData>(id);
        (character.nameKey, character.attackDamage, character.health, character.isChampion) = (id + "-name", attack, health, champion);
        var card = PluginHost.Data<CardData>("card-" + id);
        (card.cardType, card.spawnCharacterData) = (CardType.Monster, character);
        game.Data.characterDatas.Add(character);
        game.Data.cardDatas.Add(card);
        // The unit card is added to the deck; the returned CardState is what fusion and the views
        // work on.
        return game.Save.AddCardToDeck(card, null, false, 0, false, false, false, false, false);
    }

    /// <summary>A card view as the game builds it (frame, unit name label, nameplates), showing the card.</summary>
    static CardUI CardView(Game game, Component parent, CardState card)
    {
        // Only the frame parts the plugin touches are built: the monster name label and the
        // nameplates holder.
        var ui = Add<CardUI>(game, "Card", parent);
        ui._cardFrame = Add<CardFrameUI>(game, "Frame", ui);
        ui._cardFrame.nameLabelMonster = Add<TextMeshProUGUI>(game, "Name", ui._cardFrame);
        ui._cardFrame.nameplatesTransform = Ui(game, "Nameplates", ui._cardFrame.transform).transform;
        ui.UpdateTextContent(card, null, false);
        return ui;
    }

    /// <summary>
    /// Looks only at direct children, so the overlay must be placed on the card itself; null when
    /// none was added.
    /// </summary>
    static GameObject Overlay(CardUI ui) => ui.transform.Find("DivineEssenceEffectOverlay")?.gameObject;

    // Essence toggle on the Compendium cards and a Divine deck screen (not a native one, nor a draft screen
    // without subheader); it lays the overlay on unit cards; the fused card has its source plaque and history tag.
    [Fact]
    public void EssenceViewsOnCompendiumCardsAndHistory()
    {
        var game = PluginHost.NewGame();
        var deck = Add<DeckScreen>(game, "Deck");
        // A deck screen on a native run shows no essence toggle; after Bind makes it a Divine run,
        // the same screen gets one.
        deck.Initialize(game.Screens, game.Save, null);
        deck.Setup(new DeckScreen.Params());
        Assert.Null(Named(deck.gameObject, "DivineEssenceViewToggle"));
        Bind(game, 0);
        deck.Setup(new DeckScreen.Params());
        Assert.Equal(F("essence.off", T("essence.effects")), Text(Named(deck.gameObject, "DivineEssenceViewToggle"), "Label"));
        // A draft screen set up without a subheader must not get the toggle; Objects[^1] is that
        // screen, the last root added.
        Add<CardDraftScreen>(game, "Draft").Setup(new List<CardState>(), _ => { });
        Assert.Null(Named(game.Objects[^1], "DivineEssenceViewToggle"));
        var donor = Unit(game, "unit-alpha", 10, 20);
        var fused = Unit(game, "unit-beta", 4, 6);
        var champion = Unit(game, "champion-alpha", 9, 9, champion: true);
        // A null result is what the test takes as success; from here fused has unit-alpha as its
        // essence source.
        Assert.Null(EssenceFusion.TryFuse(game.Save, game.Relics, fused, donor));
        var section = Add<CompendiumSectionCards>(game, "Compendium cards");
        section.filterToolbar = Add<FilterToolbar>(game, "Toolbar", section);
        section.filterToolbar.searchFilterUI = Add<SearchFilterUI>(game, "Search", section.filterToolbar);
        // Card views are built before InitializeImpl so the section finds them when it adds
        // nameplates.
        var views = new[] { donor, fused, champion }.Select(card => CardView(game, section, card)).ToList();

        section.InitializeImpl();
        // The second InitializeImpl checks that the toggle is not duplicated.
        section.InitializeImpl();
        var toggle = Assert.Single(Tree(section.gameObject), item => item.name == "DivineEssenceViewToggle");
        // The Compendium toggle is labeled for preview, unlike the deck screen's effects label.
        Assert.Equal(F("essence.off", T("essence.preview")), Text(toggle, "Label"));
        // Only the fused card gets a source plaque, reading "+ " and the donor's name; the donor
        // has none.
        Assert.Equal("+ unit-alpha-name", Text(Named(views[1].gameObject, "DivineEssenceNameplate"), "Source"));
        Assert.Null(Named(views[0].gameObject, "DivineEssenceNameplate"));

        toggle.GetComponent<Button>().onClick.Invoke();
        Assert.Equal(F("essence.on", T("essence.preview")), Text(toggle, "Label"));
        // With the view on, a plain unit card gets an overlay with a non-empty effect text.
        Assert.False(string.IsNullOrEmpty(Text(Overlay(views[0]), "Essence effect")));
        Assert.True(Overlay(views[1]).activeSelf);
        // The champion card gets no overlay at all, not merely an inactive one.
        Assert.Null(Overlay(views[2]));
        // Back to the pool, the overlay goes; pressing again turns the view off.
        views[0].SetInPool(true);
        Assert.False(Overlay(views[0]).activeSelf);
        toggle.GetComponent<Button>().onClick.Invoke();
        Assert.False(Overlay(views[1]).activeSelf);

        var row = Add<CardSummaryItem>(game, "History row");
        row.cardItemLayout = Add<VerticalLayoutGroup>(game, "Layout", row);
        // The history row shows the fused card's donor name in its tag.
        row.Set(new CardSummaryItem.Data { cardState = fused });
        var tag = Named(row.gameObject, "DivineEssenceHistoryTag");
        Assert.Equal(F("essence.source", "unit-alpha-name"), Text(tag, "Source"));
        row.Clear();
        // Clear hides the tag, and setting a card with no source keeps it hidden rather than
        // showing an empty tag.
        Assert.False(tag.activeSelf);
        row.Set(new CardSummaryItem.Data { cardState = champion });
        Assert.False(tag.activeSelf);
    }

    static CharacterUI Character(Game game, CardState spawner)
    {
        var ui = Add<CharacterUI>(game, "Character");
        var spine = Add<CharacterUIMeshSpine>(game, "Spine", ui);
        // The mesh needs bounds and a renderer with two materials, since the overlay copies one
        // crystal material per body material.
        spine.mesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
        var body = spine.gameObject.AddComponent<MeshRenderer>();
        body.sharedMaterials = new[] { new Material(Shader.Find("Spine")), new Material(Shader.Find("Spine")) };
        // Body sort order 4; the glow overlay is expected one above it.
        body.sortingOrder = 4;
        spine.gameObject.AddComponent<MeshFilter>().sharedMesh = spine.mesh;
        ui.Setup(new CharacterState { spawnerCard = spawner });
        return ui;
    }

    // A fused unit glows with the bundle's crystal material; without the bundle it does not.
    [Fact]
    public void FusedUnitsGlow()
    {
        var game = PluginHost.NewGame();
        Bind(game, 0);
        var donor = Unit(game, "unit-alpha", 6, 6);
        var fused = Unit(game, "unit-beta", 3, 3);
        Assert.Null(EssenceFusion.TryFuse(game.Save, game.Relics, fused, donor));
        // The material loader is internal, so it is found by name and its static cache reached
        // through reflection.
        var loader = AccessTools.TypeByName("DivineWar.FusedCrystalMaterial");
        var logged = PluginHost.Log.Count;
        try
        {
            // The failed flag is cleared so the load is attempted again even if an earlier test
            // marked it as failed.
            Static(loader, "failed").SetValue(false);
            // A null bundle makes loading fail; the failure is logged and the fused unit gets no
            // glow mesh.
            using (PluginHost.Asset("FusedCrystals/divinecrystals.bundle", null))
            {
                var unlit = Character(game, fused);
                // Only log entries added since the count taken above are searched, so older
                // messages cannot satisfy the check.
                Assert.Contains(PluginHost.Log.Skip(logged), entry => entry.Text.Contains("Fused crystal bundle could not be loaded."));
                Assert.Null(Named(unlit.gameObject, "Divine fused character mesh"));
            }

            // Cleared again so the next load, with the bundle present, is not skipped because of
            // the failure just caused.
            Static(loader, "failed").SetValue(false);
            var plain = Character(game, donor);
            var glowing = Character(game, fused);
            UnityHost.RunFrame();
            Assert.True(PluginHost.Logged("Fused character crystal shader loaded"));
            Assert.Null(Named(plain.gameObject, "Divine fused character mesh"));
            var overlay = Named(glowing.gameObject, "Divine fused character mesh").GetComponent<MeshRenderer>();
            var crystal = Static(loader, "material").GetValue<Material>();
            Assert.True(overlay.enabled);
            // Both body materials are replaced by the same cached crystal material.
            Assert.Equal(new[] { crystal, crystal }, overlay.sharedMaterials);
            // One above the body's 4, so the glow draws over the unit.
            Assert.Equal(5, overlay.sortingOrder);
        }
        finally
        {
            // Resets the cached material and flag so later tests load from scratch.
            Static(loader, "material").SetValue(null);
            Static(loader, "failed").SetValue(false);
        }
    }

    /// <summary>
    /// Requires exactly one object named "Button" with that label, so a duplicate or missing button
    /// fails the test.
    /// </summary>
    static void Press(GameObject root, string label) => Tree(root)
        .Single(item => item.name == "Button" && Text(item, "Label") == label).GetComponent<Button>().onClick.Invoke();

    // The logbook shard preview: Classic at 50 shards recomputes attack, health and stacks from the profile,
    // Region adds its shard tiers, the base game shows the data.
    [Fact]
    public void LogbookShardPreviewPanel()
    {
        var game = PluginHost.NewGame();
        var saved = Plugin.Settings;
        Directory.CreateDirectory(Path.GetDirectoryName(ModeFile));
        // Grunt's Classic profile: attack 5 plus 1 per 10 shards, health 20 plus 2 per 10, armor 1
        // plus 1 per 25, each capped.
        File.WriteAllText(ModeFile, @"{""classicChosenStats"":{""Grunt"":{
            ""attack"":{""base"":5,""shardsPerStep"":10,""perStep"":1,""max"":99},
            ""health"":{""base"":20,""shardsPerStep"":10,""perStep"":2,""max"":999},
            ""startingStatuses"":[{""status"":""armor"",""stacks"":{""base"":1,""shardsPerStep"":25,""perStep"":1,""max"":9}}]}}}");
        try
        {
            // Settings are reloaded from the file just written; the saved instance is restored in
            // finally.
            Plugin.Settings = ModeSettings.Load();
            Runs(game);
            game.Managers.statusEffectManager = new StatusEffectManager();
            // The armor status must exist in the status manager for the profile's starting status
            // to be shown.
            game.Managers.statusEffectManager.allStatusEffectsData.statusEffectDatas.Add(new StatusEffectData { statusId = "armor" });
            var grunt = PluginHost.Data<CharacterData>("Grunt");
            (grunt.attackDamage, grunt.health) = (2, 6);
            var sort = ScriptableObject.CreateInstance<EnemyLogbookSortData>();
            // Only Grunt is marked discovered; the second entry exists to check that an
            // undiscovered enemy shows no panel.
            foreach (var unit in new[] { grunt, PluginHost.Data<CharacterData>("Hidden") })
                sort.enemyCharacterDatas.Add(new EnemyLogbookSortData.LogbookEnemyEntry { CharacterData = unit });
            var section = Add<CompendiumSectionEnemies>(game, "Enemies");
            section.discoveredCharacters.Add(grunt);
            // Two buttons match the two logbook entries.
            for (var i = 0; i < 2; i++) section.baseGameCharacterButtons.Add(Add<CharacterButtonUI>(game, "Enemy", section));
            var details = section.characterDataUI = Add<CompendiumEnemyDetailsUI>(game, "Details", section);
            details.statsContainer = Ui(game, "Stats", details.transform);
            section.covenantRankFilterUI = Add<DropdownFilterUI>(game, "Covenant filter", section);

            section.Initialize(sort, game.Managers);
            var panel = Named(details.gameObject, "DivineWar Shard Preview");
            // The panel is built hidden and only appears once an entry is selected.
            Assert.False(panel.activeSelf);
            section.SelectEntry(0);
            Assert.True(panel.activeSelf);
            Assert.Equal("Shard preview", Text(panel, "Title"));
            // At 0 shards only the profile bases apply: attack 5, health 20, armor 1.
            Assert.Equal((5, 20, "armor 1"), (details.attack, details.health, details.statusText));
            var field = Named(panel, "Shard count").GetComponent<TMP_InputField>();
            field.text = "50";
            field.onEndEdit.Invoke(field.text);
            // At 50 shards: attack 5 + 50/10×1 = 10, health 20 + 5×2 = 30, armor 1 + 50/25×1 = 3.
            Assert.Equal((10, 30, "armor 3"), (details.attack, details.health, details.statusText));
            // Unreadable input keeps the count.
            field.text = "x";
            field.onEndEdit.Invoke(field.text);
            // Text that is not a number is replaced by the last valid count, and stats stay the
            // same.
            Assert.Equal("50", field.text);
            Assert.Equal((10, 30), (details.attack, details.health));

            Press(panel, "Divine War Classic ›");
            // Pressing the Classic button leaves the profile view: stats no longer follow the
            // Grunt profile and the armor status goes.
            Assert.Equal((4, 12, ""), (details.attack, details.health, details.statusText));
            Press(panel, "Divine War Region ›");
            // Pressing the Region button reaches the base-game view: the raw 2/6 from the data,
            // with the shard field locked.
            Assert.Equal((2, 6), (details.attack, details.health));
            Assert.False(field.interactable);
            // An undiscovered enemy shows no panel, nor does a cleared page.
            section.SelectEntry(1);
            Assert.False(panel.activeSelf);
            section.SelectEntry(0);
            details.Clear();
            Assert.False(panel.activeSelf);
        }
        finally
        {
            File.Delete(ModeFile);
            Plugin.Settings = saved;
        }
    }

    /// <summary>
    /// Collectable relics are cast to RelicData because the collection data holds the base type.
    /// </summary>
    static CompendiumRelicCollection.Data Relics(params string[] ids) =>
        new() { relics = ids.Select(id => (RelicData)PluginHost.Data<CollectableRelicData>(id)).ToList() };

    /// <summary>
    /// Empty when the collection was given no data, so a hidden collection compares as an empty
    /// list.
    /// </summary>
    static IEnumerable<string> Shown(CompendiumRelicCollection collection) =>
        collection.data?.relics.Select(relic => relic.GetID()) ?? Enumerable.Empty<string>();

    // The relic logbook filter shows other relics, then only divine artifacts; no count label, no filter.
    [Fact]
    public void ArtifactFilterInRelicLogbook()
    {
        var game = PluginHost.NewGame();
        var section = Add<CompendiumSectionBlessings>(game, "Blessings");
        // The count label sits inside a Meter object; the filter is expected beside it under the
        // same parent.
        section.countLabel = Add<TextMeshProUGUI>(game, "Count", Add<RectTransform>(game, "Meter", section));
        const string vault = "tch.divinewar.artifact.gold-vault", banner = "tch.divinewar.artifact.hell-banner";
        section.collectionDatas.AddRange(new[] { Relics("relic-a", vault, "relic-b"), Relics(banner) });
        // A null relic is added so the filter must skip it without failing.
        section.collectionDatas[0].relics.Add(null);
        for (var i = 0; i < 2; i++) section.collectionUIs.Add(Add<CompendiumRelicCollection>(game, "Collection", section));

        section.Initialize();
        var filter = Assert.Single(Tree(section.gameObject), item => item.name == "DivineArtifactLogbookFilter");
        Assert.Same(section.countLabel.transform.parent, filter.transform.parent);
        Assert.Equal(F("artifactLogbook.showing", T("artifactLogbook.other")), Text(filter, "Label"));
        // The default view hides divine artifacts and the null entry, leaving only the ordinary
        // relics.
        Assert.Equal(new[] { "relic-a", "relic-b" }, Shown(section.collectionUIs[0]));
        // The second collection holds only a divine artifact, so under the default view it has
        // nothing to show and is hidden.
        Assert.False(section.collectionUIs[1].gameObject.activeSelf);

        filter.GetComponent<GameUISelectableButton>().onClick.Invoke();
        Assert.Equal(F("artifactLogbook.showing", T("artifactLogbook.divine")), Text(filter, "Label"));
        Assert.Equal(new[] { vault }, Shown(section.collectionUIs[0]));
        Assert.Equal(new[] { banner }, Shown(section.collectionUIs[1]));
        Assert.True(section.collectionUIs[1].gameObject.activeSelf);
        // The count shows the divine artifacts across all collections: the vault and the banner.
        Assert.Equal("2", section.countLabel.text);

        var bare = Add<CompendiumSectionBlessings>(game, "Other blessings");
        bare.collectionDatas.Add(Relics("relic-a", vault));
        bare.collectionUIs.Add(Add<CompendiumRelicCollection>(game, "Collection", bare));
        bare.Initialize();
        // Without a count label the section gets no filter and lists every relic unfiltered.
        Assert.Null(Named(bare.gameObject, "DivineArtifactLogbookFilter"));
        Assert.Equal(new[] { "relic-a", vault }, Shown(bare.collectionUIs[0]));
    }

    /// <summary>
    /// Labels of every button under the actions area, in hierarchy order.
    /// </summary>
    static IEnumerable<string> Actions(GameObject panel) => Tree(Named(panel, "Assistant actions"))
        .Where(item => item.GetComponent<Button>() != null).Select(item => Text(item, "Label"));

    /// <summary>
    /// A pointer event with only a position, which is all the drag handler reads.
    /// </summary>
    static PointerEventData At(float x, float y) => new(null) { position = new Vector2(x, y) };

    // The assistant panel: seed and difficulty on Classic setup, settings and difficulty in gameplay; drag
    // and collapse are kept in the player prefs.
    [Fact]
    public void AssistantPanelOnSetupAndInGameplay()
    {
        var game = PluginHost.NewGame();
        Bind(game, 0, classic: true);
        var setup = Add<RunSetupScreen>(game, "Run setup");
        setup.Initialize(game.Save, game.State, game.Screens);
        // The second Initialize must not add a second panel, as Single checks.
        setup.Initialize(game.Save, game.State, game.Screens);
        var panel = Assert.Single(Tree(setup.gameObject), item => item.name == "Divine service test panel");
        UnityHost.RunFrame();
        // The panel is hidden until the setup adventure screen becomes active.
        Assert.False(panel.activeSelf);
        game.Screens.SetScreenActive(ScreenName.SetupAdventure, true);
        UnityHost.RunFrame();
        Assert.True(panel.activeSelf);
        Assert.Equal(T("assistant.title"), Text(Named(panel, "Drag header"), "Label"));
        // On Classic setup the actions are seed and difficulty, in that order.
        Assert.Equal(new[] { T("assistant.seed"), T("difficulty.title") }, Actions(panel));

        game.Screens.SetScreenActive(ScreenName.SetupAdventure, false);
        game.Screens.SetScreenActive(ScreenName.Map, true);
        var hud = NewHud(game);
        ((RectTransform)hud.transform).sizeDelta = new Vector2(1920, 1080);
        hud.Initialize(game.Save);
        panel = Panel(hud);
        try
        {
            UnityHost.RunFrame();
            // Once gameplay starts, the setup screen's panel is hidden and the HUD's own panel
            // takes over.
            Assert.False(Panel(setup).activeSelf);
            Assert.True(panel.activeSelf);
            Assert.Equal(new[] { T("assistant.settings"), T("difficulty.title") }, Actions(panel));
            // The Testing area stays hidden while service testing is off.
            Assert.False(Named(panel, "Testing").activeSelf);

            var drag = Named(panel, "Drag header").GetComponent<DivineTestPanelDrag>();
            drag.OnBeginDrag(At(10, 10));
            drag.OnDrag(At(110, -40));
            // Moving the pointer by (+100, −50) must place the panel at (620, 205).
            Assert.Equal(new Vector2(620, 205), ((RectTransform)panel.transform).anchoredPosition);
            // Past the edge of the screen the panel stays inside it.
            drag.OnDrag(At(5000, -40));
            drag.OnEndDrag(null);
            // 960 is half the 1920 width; 960 − 332/2 = 794 keeps the panel at the right edge
            // instead of following the pointer to 5000.
            Assert.Equal(960 - 332 / 2f, PlayerPrefs.GetFloat("DivineWar.TestPanel.X", 0));
            Assert.Equal(205, PlayerPrefs.GetFloat("DivineWar.TestPanel.Y", 0));
            Click(panel, T("assistant.collapse") + " button");
            // Collapsing stores 0 under the Expanded key; the default 1 would show if nothing were
            // written.
            Assert.Equal(0, PlayerPrefs.GetInt("DivineWar.TestPanel.Expanded", 1));
            Assert.False(Named(panel, "Assistant actions").activeSelf);

            // Off the gameplay screens the panel hides.
            game.Screens.SetScreenActive(ScreenName.Map, false);
            UnityHost.RunFrame();
            Assert.False(panel.activeSelf);
        }
        finally { PlayerPrefs.DeleteAll(); }
    }

    /// <summary>
    /// Each setting row is named "Setting " plus the setting key, with its input field somewhere
    /// inside.
    /// </summary>
    static TMP_InputField Field(GameObject editor, string setting) =>
        Named(editor, "Setting " + setting).GetComponentInChildren<TMP_InputField>();

    /// <summary>The editor's status line: the last label directly on its window.</summary>
    static string Status(GameObject editor) => Named(editor, "Divine mode configuration").GetComponentsInChildren<TMP_Text>()
        .Last(label => label.transform.parent.name == "Divine mode configuration").text;

    // The settings editor: shardsPerFusion 30, Save & Apply rewrites mode.jsonc (with .panel.bak) and the
    // live settings; an invalid value is rejected; a false switch reads "off", not "Close".
    [Fact]
    public void SettingsEditorSavesAndApplies()
    {
        var game = PluginHost.NewGame();
        var original = Plugin.Settings;
        // An English catalog, so that the switch's label and the Close button's differ.
        var catalogs = (Dictionary<string, Dictionary<string, string>>)Static(typeof(DivineText), "Catalogs").GetValue();
        catalogs.TryGetValue("en", out var english);
        // A minimal English catalog with distinct "Off" and "Close" texts lets the test tell the
        // switch from the close button.
        catalogs["en"] = new() { ["settings.on"] = "On", ["settings.off"] = "Off", ["settings.close"] = "Close" };
        Directory.CreateDirectory(Path.GetDirectoryName(ModeFile));
        // The file starts with a comment, so the backup check below can show the original text is
        // kept verbatim.
        const string mine = "// mine\n{\"shardsPerFusion\":25}";
        File.WriteAllText(ModeFile, mine);
        try
        {
            Bind(game, 0);
            Runs(game);
            game.Screens.SetScreenActive(ScreenName.Map, true);
            var hud = NewHud(game);
            hud.Initialize(game.Save);
            UnityHost.RunFrame();
            Click(hud.gameObject, T("assistant.settings") + " button");
            var editor = Named(hud.gameObject, "Divine settings overlay");
            // On a Region run the editor is titled with the region title.
            Assert.Equal(T("settings.regionTitle"), Text(editor, "Label"));
            var testing = Named(editor, "Setting enableServiceTesting");
            Assert.Equal("Off", Text(Tree(testing).First(item => item.GetComponent<Button>() != null), "Label"));
            Assert.Equal("Close", Text(Named(editor, "Close"), "Label"));
            Click(testing, "Off");
            // The switch keeps its object name "Off" while its label changes to "On", so lookups
            // by name still find it.
            Assert.Equal("On", Text(Named(testing, "Off"), "Label"));

            Field(editor, "shardsPerFusion").text = "30";
            Click(editor, T("settings.saveAndApply"));
            // Save & Apply changes the live settings: the typed 30 and the switch turned on.
            Assert.Equal((30, true), (Plugin.Settings.shardsPerFusion, Plugin.Settings.enableServiceTesting));
            Assert.Equal(T("settings.saved") + T("settings.mapUnchanged"), Status(editor));
            // The rewritten file is read back through the plugin's config reader to check the
            // saved value.
            Assert.Equal(30, ModeConfigDocument.Read(File.ReadAllText(ModeFile))["shardsPerFusion"].AsInt);
            // Before rewriting, the previous file content is copied to the .panel.bak file
            // unchanged.
            Assert.Equal(mine, File.ReadAllText(ModeFile + ".panel.bak"));

            Field(editor, "shardsPerFusion").text = "0";
            Click(editor, T("settings.apply"));
            // Zero is rejected: the status starts with the rejected text and the live value stays
            // 30.
            Assert.StartsWith(F("settings.rejected", ""), Status(editor));
            Assert.Equal(30, Plugin.Settings.shardsPerFusion);
            Click(editor, "Close");
            Assert.False(editor.activeSelf);
        }
        finally
        {
            // Restores the catalog exactly, removing the English entry if there was none before.
            if (english == null) catalogs.Remove("en"); else catalogs["en"] = english;
            File.Delete(ModeFile);
            File.Delete(ModeFile + ".panel.bak");
            Plugin.Settings = original;
        }
    }

    /// <summary>Runs the body with enableServiceTesting on (the plugin must be loaded first).</summary>
    static void WithServiceTesting(System.Action body)
    {
        // Reads Plugin.Settings, so it needs the settings loaded; the old value comes back even if
        // the body throws.
        var saved = Plugin.Settings.enableServiceTesting;
        Plugin.Settings.enableServiceTesting = true;
        try { body(); }
        finally { Plugin.Settings.enableServiceTesting = saved; }
    }

    // With enableServiceTesting the Testing buttons open test rooms at the current distance and Refresh
    // clears their claims; without it they are hidden.
    [Fact]
    public void TestServiceRoomsFromTheAssistant()
    {
        var game = PluginHost.NewGame();
        var data = Bind(game, 0);
        var map = Add<MapScreen>(game, "Divine map");
        map.Initialize(game.Save, game.Screens);
        game.Screens.RegisterScreen(ScreenName.DivineMap, map);
        game.Screens.SetScreenActive(ScreenName.DivineMap, true);
        var hud = NewHud(game);
        hud.Initialize(game.Save);
        UnityHost.RunFrame();
        Assert.False(Named(Panel(hud), "Testing").activeSelf);
        // The room location the test rooms report, logged as "2.-99.-99".
        var location = new RewardState.Location(2, -99, -99);
        string Service() => Text(Named(map.gameObject, "Central synthesis service"), "Service name");

        WithServiceTesting(() =>
        {
            // A frame is run so the panel notices the setting change and shows the Testing area.
            UnityHost.RunFrame();
            var panel = Panel(hud);
            Assert.True(Named(panel, "Testing").activeSelf);
            // The distance is set before clicking, so the test room opens at distance 2.
            data.GetRunState().SetDistance(2);
            Click(panel, T("node.sanctuary") + " button");
            Assert.True(PluginHost.Logged("Divine service room opened: Spell at 2.-99.-99 (test)"));
            // Two claims are made at the test location so the temple shows as used and Refresh has
            // something to clear.
            DivineRunState.ClaimService(game.Save, location, "unit-main");
            DivineRunState.ClaimService(game.Save, location, "temple-stone-1");
            Click(panel, T("node.temple") + " button");
            Assert.True(PluginHost.Logged("Divine service room opened: Unit at 2.-99.-99 (test)"));
            Assert.True(map.GetComponent<DivineTempleServiceUI>().IsVisible);
            Assert.Equal(T("common.used"), Service());

            // The offer marker for the temple stone is captured to prove Refresh keeps it.
            var offer = data.regionRunDefeatedBosses.Single(marker => marker.Contains("2.-99.-99.temple-stone-1="));
            Click(panel, T("assistant.refresh") + " button");
            Assert.False(DivineRunState.ServiceClaimed(game.Save, location, "unit-main"));
            Assert.False(DivineRunState.ServiceClaimed(game.Save, location, "temple-stone-1"));
            // Refresh clears the claims but leaves the stored offer.
            Assert.Contains(offer, data.regionRunDefeatedBosses);
            Assert.NotEqual(T("common.used"), Service());
            // Refresh leaves a region save file on disk.
            Assert.True(File.Exists(SaveManager.GetGameSavePath(SaveSlot.RegionSaveName)));
        });
        // Without the setting the Testing area goes, and Refresh changes nothing.
        UnityHost.RunFrame();
        Assert.False(Named(Panel(hud), "Testing").activeSelf);
        DivineRunState.ClaimService(game.Save, location, "unit-main");
        // With the setting off, RefreshForTesting leaves the claim in place.
        map.GetComponent<DivineTempleServiceUI>().RefreshForTesting();
        Assert.True(DivineRunState.ServiceClaimed(game.Save, location, "unit-main"));
    }

    /// <summary>P-C at the reward step at distance 1, the finale at 3, its units in the data, the run saved.</summary>
    static SaveData ClassicAtReward(Game game)
    {
        // The finale scenario gets a name and an empty spawn pattern so the finale test can build
        // its battle from it.
        var finale = PluginHost.Data<ScenarioData>("9928d002-921d-402e-ae3c-ceea3dd606bb");
        (finale.name, finale.spawnPattern) = ("Level9TrueFinalBoss_V2", new SpawnPatternData());
        game.Data.scenarioDatas.Add(finale);
        var runs = Runs(game);
        // Distances 0 to 3, with the finale at 3 and plain battles before it.
        for (var distance = 0; distance <= 3; distance++)
            runs.distances.Add(new NodeDistanceData { scenario = distance == 3 ? finale : PluginHost.Data<ScenarioData>("battle" + distance) });
        // Finale units with known stats 10 attack and 50 health are registered so the battle can
        // be built.
        foreach (var key in new[] { "Pyre", "Boss_Level9_Entropy_Bot_V2", "Boss_Level9_Entropy_Mid_V2", "Boss_Level9_Entropy_Top_V2", "DivineWarFinaleEnemy" })
        {
            var unit = PluginHost.Data<CharacterData>(key);
            (unit.attackDamage, unit.health) = (10, 50);
            game.Data.characterDatas.Add(unit);
        }
        game.Managers.statusEffectManager = new StatusEffectManager();
        SaveSlot.OpenMenu(game.Save, DivineRunMode.DivineClassic, RunType.Normal, (_, _) => { });
        game.Save.SetActiveRunType(RunType.Normal);
        // The Pyre character id is given as a starting condition, matching the Pyre unit
        // registered above.
        var data = game.Save.CreateNewRunSaveData(RunType.Normal, new StartingConditions { PyreOriginalCharacterId = "Pyre" }, false);
        data.SetIsSetUp(true);
        data.regionRunDefeatedBosses.Add("tch.divinewar.shards=20");
        data.GetRunState().SetDistance(1);
        data.SetGameSequence(SaveData.GameSequence.REWARD);
        // The run is written to disk so the test can later compare the file and prove the test
        // battle left it alone.
        game.Save.Save(true, false);
        return data;
    }

    // At a Classic reward step the Divinity test shows and runs the finale on an in-memory copy; clear
    // enemies; the end leads to the main menu, the real run and its file unchanged.
    [Fact]
    public void DivinityFinaleTestRunsOnACopy()
    {
        var game = PluginHost.NewGame();
        // The divinity cleanse art is provided as null, the case where the cleanse falls back to
        // the damage-shield status.
        using (PluginHost.DivinityArt(("DivinityArt/divinity-cleanse.png", null)))
            WithServiceTesting(() => DivinityFinaleTest(game));
    }

    static void DivinityFinaleTest(Game game)
    {
        // The main menu the game opened at start; it is initialized again each time it is shown.
        var menu = Add<MainMenuScreen>(game, "Main menu");
        // The main menu must be initialized and registered so the end of the test battle can
        // return to it.
        menu.Initialize(game.Save, game.State, game.Screens);
        game.Screens.RegisterScreen(ScreenName.MainMenu, menu);
        var data = ClassicAtReward(game);
        var file = SaveManager.GetGameSavePath(SaveSlot.ClassicSaveName);
        var saved = File.ReadAllText(file);
        // A snapshot of the markers, compared at the end to prove the real run was not changed.
        var markers = data.regionRunDefeatedBosses.ToList();
        game.Screens.SetScreenActive(ScreenName.Map, true);
        var hud = NewHud(game);
        hud.Initialize(game.Save);
        var combat = game.Managers.combatManager = new CombatManager();
        UnityHost.RunFrame();
        var start = Named(Panel(hud), T("assistant.testDivinity") + " button");
        Assert.True(start.activeInHierarchy);

        // Without the damage-shield status (the cleanse icon's fallback) the build fails: the test says so and the
        // real run stays active.
        start.GetComponent<Button>().onClick.Invoke();
        // With no damage-shield status registered the build fails: a failure dialog shows and the
        // real run stays active.
        Assert.Equal(T("testing.divinityFailed"), game.Screens.dialog.contentLabel.text);
        Assert.Same(data, game.Save.ActiveSaveData);
        Assert.False(game.Save.InTestScenario);
        game.Screens.dialog.Close();
        // Registering the status lets the second attempt build the battle.
        game.Managers.statusEffectManager.GetAllStatusEffectsData().GetStatusEffectData().Add(new StatusEffectData { statusId = "damage shield" });

        start.GetComponent<Button>().onClick.Invoke();
        var copy = game.Save.ActiveSaveData;
        Assert.NotSame(data, copy);
        // The test runs on a separate save with its own ID, not on the real run.
        Assert.NotEqual(data.GetID(), copy.GetID());
        Assert.True(game.Save.InTestScenario && game.Save.IsInBattle());
        Assert.Equal(3, game.Save.GetCurrentDistance());
        // The copy starts the finale at distance 3 with 100 shards, while the real run stays at 20
        // shards.
        Assert.Equal(100, DivineRunState.GetShards(game.Save));
        Assert.True(ClassicDivinityBattle.TryGet(game.Save.loadedScenario.GetSpawnPattern(), out var battle));
        // Every part of the built finale battle is a divinity part.
        Assert.All(battle.Parts, part => Assert.True(ClassicDivinityBattle.IsPart(part)));
        game.Save.Save(true, false);
        // Saving during the test battle does not rewrite the Classic save file.
        Assert.Equal(saved, File.ReadAllText(file));

        // In the battle the clear button takes the plain enemy.
        var enemy = game.Add<CharacterState>("enemy");
        // The enemy is placed on the Heroes team and in the hero manager's active heroes, where
        // the clear button finds it.
        enemy.InitialSetup(new CharacterState.CharacterStateSetup { characterData = game.Data.FindCharacterData("DivineWarFinaleEnemy"),
            characterTeam = Team.Type.Heroes, allGameManagers = game.Managers });
        game.Managers.heroManager = new HeroManager { saveManager = game.Save };
        game.Managers.heroManager.activeHeroes.Add(enemy);
        // With the end-turn button shown, the test button is expected to hide.
        combat.showEndTurnButton = true;
        UnityHost.RunFrame();
        Assert.False(start.activeSelf);
        Click(Panel(hud), T("assistant.clearEnemies") + " button");
        // Clear enemies queues exactly one effect, aimed at that enemy.
        Assert.Same(enemy, Assert.Single(combat.queuedEffects).target);

        // A defeat ends the test battle with the finished dialog, and closing it leads to the main
        // menu.
        game.State.EndGame(GameStateManager.EndGameReason.Defeat);
        Assert.Equal(T("testing.divinityFinished"), game.Screens.dialog.contentLabel.text);
        game.Screens.dialog.Close();
        Assert.True(game.Screens.GetScreenActive(ScreenName.MainMenu));
        // Showing the menu initializes it again, which ends the test scenario.
        menu.Initialize(game.Save, game.State, game.Screens);
        Assert.False(game.Save.InTestScenario);
        Assert.Equal(saved, File.ReadAllText(file));
        Assert.Equal(markers, data.regionRunDefeatedBosses);
        // The real run is back at its reward step distance 1, with its file and markers as before.
        Assert.Equal(1, data.GetRunState().GetCurrentDistance());
    }
}
