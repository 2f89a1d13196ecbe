// Jobs of issue 14: HUD badge, mod text, essence views, logbook panels, assistant panel, settings editor and the
// service-testing buttons.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DivineWar;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DivineWar.Tests;

public class HudTests
{
    /// <summary>P-R (or P-C with classic) with a fresh run whose shard marker holds <paramref name="shards"/>.</summary>
    static SaveData Bind(Game game, int shards, bool classic = false)
    {
        var type = classic ? RunType.Normal : RunType.RunRegion;
        SaveSlot.OpenMenu(game.Save, classic ? DivineRunMode.DivineClassic : DivineRunMode.DivineRegion, type,
            (_, _) => { });
        game.Save.SetActiveRunType(type);
        var data = game.Save.CreateNewRunSaveData(type, null, false);
        var markers = DivineRunState.GetMarkers(data);
        if (classic) markers.Add("tch.divinewar.classic.v1");
        markers.Add("tch.divinewar.shards=" + shards);
        return data;
    }

    static GameObject Ui(Game game, string name, Transform parent = null)
    {
        var gameObject = new GameObject(name, typeof(RectTransform));
        if (parent == null) game.Objects.Add(gameObject);
        else gameObject.transform.SetParent(parent, false);
        return gameObject;
    }

    static T Counter<T>(Game game, Transform parent) where T : HudCountUI
    {
        var counter = Ui(game, typeof(T).Name, parent).AddComponent<T>();
        counter.countLabel = Ui(game, "Label", counter.transform).AddComponent<TextMeshProUGUI>();
        return counter;
    }

    static Hud NewHud(Game game)
    {
        var hud = Ui(game, "Hud").AddComponent<Hud>();
        hud.deckButton = Counter<DeckCountUI>(game, hud.transform);
        hud.goldUI = Counter<GoldUI>(game, hud.transform);
        return hud;
    }

    static IEnumerable<GameObject> Tree(GameObject root) =>
        new[] { root }.Concat(Enumerable.Range(0, root.transform.childCount)
            .SelectMany(i => Tree(root.transform.GetChild(i).gameObject)));

    static readonly string Assets = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "assets");

    /// <summary>The plugin's private static <paramref name="name"/> of <paramref name="type"/>.</summary>
    static HarmonyLib.Traverse Static(System.Type type, string name) => HarmonyLib.Traverse.Create(type).Field(name);

    static readonly string ModeFile = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "config", "mode.jsonc");

    /// <summary>Runs <paramref name="body"/> with the plugin's settings loaded from a mode.jsonc holding <paramref name="json"/>.</summary>
    static void WithMode(string json, System.Action body)
    {
        var saved = Plugin.Settings;
        Directory.CreateDirectory(Path.GetDirectoryName(ModeFile));
        File.WriteAllText(ModeFile, json);
        try
        {
            Plugin.Settings = ModeSettings.Load();
            body();
        }
        finally
        {
            File.Delete(ModeFile);
            Plugin.Settings = saved;
        }
    }

    /// <summary>Runs <paramref name="body"/> with one game language source (en, zh-CN) for the game's own text lookups.</summary>
    static void WithLanguageSource(System.Action body)
    {
        var sources = I2.Loc.LocalizationManager.Sources;
        var source = new I2.Loc.LanguageSourceData();
        source.mLanguages.Add(new I2.Loc.LanguageData { Code = "en" });
        source.mLanguages.Add(new I2.Loc.LanguageData { Code = "zh-CN" });
        I2.Loc.LocalizationManager.Sources = new List<I2.Loc.LanguageSourceData> { source };
        try { body(); }
        finally { I2.Loc.LocalizationManager.Sources = sources; }
    }

    static void Press(GameObject root, string label) =>
        Tree(root).Single(item => item.name == "Button" && Text(item, "Label") == label).GetComponent<Button>().onClick.Invoke();

    static GameObject Named(GameObject root, string name) => Tree(root).FirstOrDefault(item => item.name == name);

    // J-UI-1: on a P-R run the Hud.Initialize postfix adds the shard badge with count/threshold, icon and tooltip.
    [Fact]
    public void ShardBadgeShowsProgressOnRegionRun()
    {
        var game = PluginHost.NewGame();
        Bind(game, 35);
        var hud = NewHud(game);

        hud.Initialize(game.Save);
        hud.Initialize(game.Save);
        UnityHost.RunFrame();

        var badges = Tree(hud.gameObject).Where(item => item.name == "Divine shards badge").ToList();
        var badge = Assert.Single(badges);
        Assert.True(badge.activeSelf);
        Assert.Equal("35/100", Named(badge, "Shard value").GetComponent<TextMeshProUGUI>().text);
        Assert.NotNull(Named(badge, "Pact shard icon").GetComponent<Image>());
        var tooltip = badge.GetComponent<TooltipProviderComponent>();
        Assert.Equal(DivineText.Get("shards.title"), tooltip.title);
        Assert.True(tooltip.body.Contains("35"), tooltip.body + "|" + tooltip.title);
        Assert.Contains("100", tooltip.body);

        // Shards change: the next frame shows the new count; a native run hides the badge.
        DivineRunState.AddShards(game.Save, 10);
        UnityHost.RunFrame();
        Assert.Equal("45/100", Named(badge, "Shard value").GetComponent<TextMeshProUGUI>().text);
        SaveSlot.SelectNative(game.Save, true);
        UnityHost.RunFrame();
        Assert.False(badge.activeSelf);
    }

    // J-UI-1: in the Classic Titan finale's looping battle the badge tooltip tells the cycle's shards.
    [Fact]
    public void ShardBadgeShowsTitanLoopHintInTitanBattle()
    {
        var game = PluginHost.NewGame();
        var data = Bind(game, 20, classic: true);
        var titan = PluginHost.Data<ScenarioData>("9928d002-921d-402e-ae3c-ceea3dd606bb");
        game.Data.balanceData = ScriptableObject.CreateInstance<BalanceData>();
        game.Data.balanceData.runData = ScriptableObject.CreateInstance<RunData>();
        game.Data.balanceData.runData.distances.AddRange(new[] { new NodeDistanceData(), new NodeDistanceData { scenario = titan } });
        data.GetRunState().SetDistance(1);
        game.Save.SetGameSequence(SaveData.GameSequence.InBattle, false);
        var hud = NewHud(game);
        hud.Initialize(game.Save);
        new HeroManager { saveManager = game.Save }.SetSpawnPattern(new SpawnPatternData { isLoopingScenario = true });
        UnityHost.RunFrame();

        var badge = Named(hud.gameObject, "Divine shards badge");
        Assert.Equal("20/100", Named(badge, "Shard value").GetComponent<TextMeshProUGUI>().text);
        Assert.Equal(DivineText.Format("shards.titanLoopHint", 20), badge.GetComponent<TooltipProviderComponent>().body);
    }

    // J-UI-2: in English the mod text falls back to the zh-CN catalog; a shard sprite tag in a tooltip or dialog
    // becomes the icon.shards text while PactShards.png is missing, and renders as the sprite once it is there; the
    // badge font is the isolated CJK font.
    [Fact]
    public void ModTextShardTagAndFont()
    {
        var game = PluginHost.NewGame();
        Assert.Equal("en", LocalizationUtil.CurrentLanguageCode);
        var tooltip = Ui(game, "Tooltip").AddComponent<TooltipUI>();
        tooltip.titleText = Ui(game, "Title", tooltip.transform).AddComponent<TextMeshProUGUI>();
        tooltip.bodyText = Ui(game, "Body", tooltip.transform).AddComponent<TextMeshProUGUI>();
        var dialog = Ui(game, "Dialog").AddComponent<Dialog>();
        var png = Path.Combine(Assets, "PactShards.png");
        var logged = PluginHost.Log.Count;
        var shipped = File.Exists(png);
        if (shipped) File.Move(png, png + ".test");
        // A shipped icon may already sit in the cache from an earlier test.
        Static(typeof(DivineTextIcons), "shardOnly").SetValue(null);
        try
        {
            tooltip.Set(DivineText.Get("shards.title"), "5 " + DivineTextIcons.ShardTag, false);
            dialog.Show(new Dialog.Data { content = DivineTextIcons.ShardTag + " 7" });
            Assert.Equal("契约碎片", tooltip.titleText.text);
            Assert.Equal("5 " + DivineText.Get("icon.shards"), tooltip.bodyText.text);
            Assert.NotEqual("icon.shards", DivineText.Get("icon.shards"));
            Assert.Equal(DivineText.Get("icon.shards") + " 7", dialog.contentLabel.text);
            Assert.Null(tooltip.bodyText.spriteAsset);

            Directory.CreateDirectory(Assets);
            File.WriteAllBytes(png, new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 64, 0, 0, 0, 64, 8, 6, 0, 0, 0 });
            tooltip.Set("", "5 " + DivineTextIcons.ShardTag, false);
            Assert.Equal("5 " + DivineTextIcons.ShardTag, tooltip.bodyText.text);
            Assert.True(tooltip.bodyText.richText);
            Assert.Equal(0, tooltip.bodyText.spriteAsset.GetSpriteIndexFromName("PactShards"));
            Assert.Equal(64, tooltip.bodyText.spriteAsset.spriteSheet.width);
            // Text without the tag gives the label its own sprite asset back.
            tooltip.Set("", "plain", false);
            Assert.Null(tooltip.bodyText.spriteAsset);
        }
        finally
        {
            File.Delete(png);
            if (shipped) File.Move(png + ".test", png);
            Static(typeof(DivineTextIcons), "shardOnly").SetValue(null);
            // The missing-art error is the expected path here; it must not count against the boot check.
            for (var i = PluginHost.Log.Count - 1; i >= logged; i--)
                if (PluginHost.Log[i].Level <= BepInEx.Logging.LogLevel.Error) PluginHost.Log.RemoveAt(i);
        }

        var hud = NewHud(game);
        hud.Initialize(game.Save);
        var font = Named(hud.gameObject, "Shard value").GetComponent<TextMeshProUGUI>().font;
        Assert.Equal("DivineWar Isolated Chinese Font", font.name);
        Assert.True(PluginHost.Logged("Created isolated TMP font from Microsoft YaHei"));
    }

    static CardState Unit(Game game, string id, int attack, int health, bool champion = false)
    {
        var character = PluginHost.Data<CharacterData>(id);
        character.nameKey = id + "-name";
        (character.attackDamage, character.health, character.isChampion) = (attack, health, champion);
        var card = PluginHost.Data<CardData>("card-" + id);
        card.cardType = CardType.Monster;
        card.spawnCharacterData = character;
        game.Data.characterDatas.Add(character);
        game.Data.cardDatas.Add(card);
        return game.Save.AddCardToDeck(card, null, false, 0, false, false, false, false, false);
    }

    /// <summary>A card view as the game builds it: frame, unit name label and nameplates, showing the card.</summary>
    static CardUI CardView(Game game, Transform parent, CardState card)
    {
        var ui = Ui(game, "Card " + card.GetCardDataID(), parent).AddComponent<CardUI>();
        ui._cardFrame = Ui(game, "Frame", ui.transform).AddComponent<CardFrameUI>();
        ui._cardFrame.nameLabelMonster = Ui(game, "Name", ui._cardFrame.transform).AddComponent<TextMeshProUGUI>();
        ui._cardFrame.nameplatesTransform = Ui(game, "Nameplates", ui._cardFrame.transform).transform;
        ui.UpdateTextContent(card, null, false);
        return ui;
    }

    static GameObject Overlay(CardUI ui) => ui.transform.Find("DivineEssenceEffectOverlay")?.gameObject;

    static string Text(GameObject root, string name) => Named(root, name)?.GetComponent<TMP_Text>()?.text;

    /// <summary>The text of the last object of that name (the status line comes last in the editor).</summary>
    static string Text(GameObject root, string name, int last) =>
        Tree(root).Last(item => item.name == name && item.transform.parent == Named(root, "Divine mode configuration").transform).GetComponent<TMP_Text>().text;

    // J-UI-3: the Compendium cards get the essence toggle; pressing it lays the essence overlay on unit cards (not
    // the champion), the fused card carries its source plaque, and a run-history row of it the source tag.
    [Fact]
    public void EssenceViewsOnCompendiumCardsAndHistory()
    {
        var game = PluginHost.NewGame();
        Bind(game, 0);
        var donor = Unit(game, "unit-alpha", 10, 20);
        var fused = Unit(game, "unit-beta", 4, 6);
        var champion = Unit(game, "champion-alpha", 9, 9, champion: true);
        Assert.Null(EssenceFusion.TryFuse(game.Save, game.Relics, fused, donor));
        var section = Ui(game, "Compendium cards").AddComponent<CompendiumSectionCards>();
        section.filterToolbar = Ui(game, "Toolbar", section.transform).AddComponent<FilterToolbar>();
        section.filterToolbar.searchFilterUI = Ui(game, "Search", section.filterToolbar.transform).AddComponent<SearchFilterUI>();
        var views = new[] { donor, fused, champion }.Select(card => CardView(game, section.transform, card)).ToList();

        section.InitializeImpl();
        section.InitializeImpl();
        var toggle = Assert.Single(Tree(section.gameObject), item => item.name == "DivineEssenceViewToggle");
        Assert.Same(section.filterToolbar.searchFilterUI.transform, toggle.transform.parent);
        Assert.Equal(DivineText.Format("essence.off", DivineText.Get("essence.preview")), Text(toggle, "Label"));
        Assert.All(views, view => Assert.Null(Overlay(view)));
        var plaque = Named(views[1].gameObject, "DivineEssenceNameplate");
        Assert.True(plaque.activeSelf);
        Assert.Equal("+ unit-alpha-name", Text(plaque, "Source"));
        Assert.Null(Named(views[0].gameObject, "DivineEssenceNameplate"));

        toggle.GetComponent<Button>().onClick.Invoke();
        Assert.Equal(DivineText.Format("essence.on", DivineText.Get("essence.preview")), Text(toggle, "Label"));
        Assert.True(Overlay(views[0]).activeSelf);
        Assert.False(string.IsNullOrEmpty(Text(Overlay(views[0]), "Essence effect")));
        Assert.True(Overlay(views[1]).activeSelf);
        Assert.Null(Overlay(views[2]));
        // Back to the pool, the overlay goes; pressing again turns the view off.
        views[0].SetInPool(true);
        Assert.False(Overlay(views[0]).activeSelf);
        toggle.GetComponent<Button>().onClick.Invoke();
        Assert.False(Overlay(views[1]).activeSelf);

        var row = Ui(game, "History row").AddComponent<CardSummaryItem>();
        row.cardItemLayout = Ui(game, "Layout", row.transform).AddComponent<VerticalLayoutGroup>();
        row.Set(new CardSummaryItem.Data { cardState = fused });
        var tag = Named(row.gameObject, "DivineEssenceHistoryTag");
        Assert.True(tag.activeSelf);
        Assert.Equal(DivineText.Format("essence.source", "unit-alpha-name"), Text(tag, "Source"));
        row.Clear();
        Assert.False(tag.activeSelf);
        row.Set(new CardSummaryItem.Data { cardState = champion });
        Assert.False(tag.activeSelf);
    }

    static CharacterUI Character(Game game, CardState spawner, out MeshRenderer body)
    {
        var ui = Ui(game, "Character").AddComponent<CharacterUI>();
        var spine = Ui(game, "Spine", ui.transform).AddComponent<CharacterUIMeshSpine>();
        spine.mesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
        body = spine.gameObject.AddComponent<MeshRenderer>();
        body.sharedMaterials = new[] { new Material(Shader.Find("Spine")), new Material(Shader.Find("Spine")) };
        body.sortingOrder = 4;
        spine.gameObject.AddComponent<MeshFilter>().sharedMesh = spine.mesh;
        ui.Setup(new CharacterState { spawnerCard = spawner });
        return ui;
    }

    // J-UI-3: the deck screen of a Divine run gets the essence toggle, a native one and a draft screen without its
    // subheader do not; a fused unit on the field glows with the crystal material from the bundle, and without the
    // bundle it is drawn as before.
    [Fact]
    public void EssenceToggleOnDeckScreensAndCrystalGlow()
    {
        var game = PluginHost.NewGame();
        var deck = Ui(game, "Deck").AddComponent<DeckScreen>();
        deck.Initialize(game.Screens, game.Save, null);
        deck.Setup(new DeckScreen.Params());
        Assert.Null(Named(deck.gameObject, "DivineEssenceViewToggle"));
        Bind(game, 0);
        deck.Setup(new DeckScreen.Params());
        Assert.Equal(DivineText.Format("essence.off", DivineText.Get("essence.effects")),
            Text(Named(deck.gameObject, "DivineEssenceViewToggle"), "Label"));
        var draft = Ui(game, "Draft").AddComponent<CardDraftScreen>();
        draft.Setup(new List<CardState>(), _ => { });
        Assert.Null(Named(draft.gameObject, "DivineEssenceViewToggle"));

        var donor = Unit(game, "unit-alpha", 6, 6);
        var fused = Unit(game, "unit-beta", 3, 3);
        Assert.Null(EssenceFusion.TryFuse(game.Save, game.Relics, fused, donor));
        var bundle = Path.Combine(Assets, "FusedCrystals", "divinecrystals.bundle");
        var crystal = new Material(Shader.Find("DivineWar/FusedCrystals"));
        var loader = HarmonyLib.AccessTools.TypeByName("DivineWar.FusedCrystalMaterial");
        var logged = PluginHost.Log.Count;
        try
        {
            Static(loader, "failed").SetValue(false);
            var unlit = Character(game, fused, out _);
            Assert.Contains(PluginHost.Log.Skip(logged), entry => entry.Text.Contains("Fused crystal bundle could not be loaded."));
            Assert.Null(Named(unlit.gameObject, "Divine fused character mesh"));

            Static(loader, "failed").SetValue(false);
            Directory.CreateDirectory(Path.GetDirectoryName(bundle));
            File.WriteAllBytes(bundle, new byte[0]);
            AssetBundle.registered[Path.GetFullPath(bundle)] = new() { ["Assets/FusedCrystals.mat"] = crystal };
            var plain = Character(game, donor, out _);
            var glowing = Character(game, fused, out var body);
            UnityHost.RunFrame();
            Assert.True(PluginHost.Logged("Fused character crystal shader loaded"));
            Assert.Null(Named(plain.gameObject, "Divine fused character mesh"));
            var overlay = Named(glowing.gameObject, "Divine fused character mesh").GetComponent<MeshRenderer>();
            Assert.Same(body.transform, overlay.transform.parent);
            Assert.True(overlay.enabled);
            Assert.Equal(new[] { crystal, crystal }, overlay.sharedMaterials);
            Assert.Equal(5, overlay.sortingOrder);
        }
        finally
        {
            AssetBundle.registered.Clear();
            File.Delete(bundle);
            Static(loader, "material").SetValue(null);
            Static(loader, "failed").SetValue(false);
            for (var i = PluginHost.Log.Count - 1; i >= logged; i--)
                if (PluginHost.Log[i].Level <= BepInEx.Logging.LogLevel.Error) PluginHost.Log.RemoveAt(i);
        }
    }

    // J-UI-4: an enemy opened in the logbook gets the shard preview panel; Classic at 50 shards recomputes the unit's
    // attack, health and starting stacks from its profile, Region adds its shard tiers, and the base game shows the
    // data stats.
    [Fact]
    public void LogbookShardPreviewPanel() => WithLanguageSource(() => WithMode(@"{""classicChosenStats"":{""Grunt"":{
            ""attack"":{""base"":5,""shardsPerStep"":10,""perStep"":1,""max"":99},
            ""health"":{""base"":20,""shardsPerStep"":10,""perStep"":2,""max"":999},
            ""startingStatuses"":[{""status"":""armor"",""stacks"":{""base"":1,""shardsPerStep"":25,""perStep"":1,""max"":9}}]}}}", () =>
    {
        var game = PluginHost.NewGame();
        game.Data.balanceData = ScriptableObject.CreateInstance<BalanceData>();
        game.Data.balanceData.runData = ScriptableObject.CreateInstance<RunData>();
        game.Managers.statusEffectManager = new StatusEffectManager();
        game.Managers.statusEffectManager.allStatusEffectsData.statusEffectDatas.Add(new StatusEffectData { statusId = "armor" });
        var grunt = PluginHost.Data<CharacterData>("Grunt");
        (grunt.attackDamage, grunt.health) = (2, 6);
        var hidden = PluginHost.Data<CharacterData>("Hidden");
        var sort = ScriptableObject.CreateInstance<EnemyLogbookSortData>();
        foreach (var unit in new[] { grunt, hidden })
            sort.enemyCharacterDatas.Add(new EnemyLogbookSortData.LogbookEnemyEntry { CharacterData = unit });
        var section = Ui(game, "Enemies").AddComponent<CompendiumSectionEnemies>();
        section.discoveredCharacters.Add(grunt);
        for (var i = 0; i < 2; i++) section.baseGameCharacterButtons.Add(Ui(game, "Enemy button", section.transform).AddComponent<CharacterButtonUI>());
        var details = section.characterDataUI = Ui(game, "Details", section.transform).AddComponent<CompendiumEnemyDetailsUI>();
        details.statsContainer = Ui(game, "Stats", details.transform);
        details.nameLabel = Ui(game, "Name", details.transform).AddComponent<TextMeshProUGUI>();
        section.covenantRankFilterUI = Ui(game, "Covenant filter", section.transform).AddComponent<DropdownFilterUI>();

        section.Initialize(sort, game.Managers);
        var panel = Named(details.gameObject, "DivineWar Shard Preview");
        Assert.False(panel.activeSelf);
        section.SelectEntry(0);
        Assert.True(panel.activeSelf);
        Assert.Equal("Shard preview", Text(panel, "Title"));
        Assert.Equal((5, 20, "armor 1"), (details.attack, details.health, details.statusText));
        var field = Named(panel, "Shard count").GetComponent<TMP_InputField>();
        field.text = "50";
        field.onEndEdit.Invoke(field.text);
        Assert.Equal((10, 30, "armor 3"), (details.attack, details.health, details.statusText));
        Press(panel, "+5");
        Press(panel, "−5");
        // Unreadable input keeps the count.
        field.text = "x";
        field.onEndEdit.Invoke(field.text);
        Assert.Equal("50", field.text);
        Assert.Equal((10, 30), (details.attack, details.health));

        Press(panel, "Divine War Classic ›");
        Assert.Equal((4, 12, ""), (details.attack, details.health, details.statusText));
        Assert.Equal("Battle 1 ›", Tree(panel).Where(item => item.name == "Button").Select(item => Text(item, "Label")).Last());
        Press(panel, "Divine War Region ›");
        Assert.Equal((2, 6), (details.attack, details.health));
        Assert.False(field.interactable);

        // An undiscovered enemy shows no panel, nor does a cleared page.
        section.SelectEntry(1);
        Assert.False(panel.activeSelf);
        section.SelectEntry(0);
        Assert.True(panel.activeSelf);
        details.Clear();
        Assert.False(panel.activeSelf);
    }));

    static CompendiumRelicCollection.Data Relics(params string[] ids) =>
        new() { relics = ids.Select(id => (RelicData)PluginHost.Data<CollectableRelicData>(id)).ToList() };

    static IEnumerable<string> Shown(CompendiumRelicCollection collection) =>
        collection.data?.relics.Select(relic => relic.GetID()) ?? Enumerable.Empty<string>();

    // J-UI-5: the relic logbook gets the artifact filter; it lists the other relics, and a click lists only the divine
    // artifacts (a collection left empty is cleared); a section without its count label gets no filter.
    [Fact]
    public void ArtifactFilterInRelicLogbook()
    {
        var game = PluginHost.NewGame();
        var section = Ui(game, "Blessings").AddComponent<CompendiumSectionBlessings>();
        section.countLabel = Ui(game, "Count", Ui(game, "Meter", section.transform).transform).AddComponent<TextMeshProUGUI>();
        const string vault = "tch.divinewar.artifact.gold-vault", banner = "tch.divinewar.artifact.hell-banner";
        section.collectionDatas.Add(Relics("relic-a", vault, "relic-b"));
        section.collectionDatas.Add(Relics(banner));
        section.collectionDatas[0].relics.Add(null);
        for (var i = 0; i < 2; i++) section.collectionUIs.Add(Ui(game, "Collection", section.transform).AddComponent<CompendiumRelicCollection>());

        section.Initialize();
        var filter = Assert.Single(Tree(section.gameObject), item => item.name == "DivineArtifactLogbookFilter");
        Assert.Same(section.countLabel.transform.parent, filter.transform.parent);
        Assert.Equal(DivineText.Format("artifactLogbook.showing", DivineText.Get("artifactLogbook.other")), Text(filter, "Label"));
        Assert.Equal(new[] { "relic-a", "relic-b" }, Shown(section.collectionUIs[0]));
        Assert.False(section.collectionUIs[1].gameObject.activeSelf);
        Assert.Equal("2", section.countLabel.text);

        filter.GetComponent<GameUISelectableButton>().onClick.Invoke();
        Assert.Single(Tree(section.gameObject), item => item.name == "DivineArtifactLogbookFilter");
        Assert.Equal(DivineText.Format("artifactLogbook.showing", DivineText.Get("artifactLogbook.divine")), Text(filter, "Label"));
        Assert.Equal(new[] { vault }, Shown(section.collectionUIs[0]));
        Assert.Equal(new[] { banner }, Shown(section.collectionUIs[1]));
        Assert.True(section.collectionUIs[1].gameObject.activeSelf);
        Assert.Equal("2", section.countLabel.text);

        var bare = Ui(game, "Other blessings").AddComponent<CompendiumSectionBlessings>();
        bare.collectionDatas.Add(Relics("relic-a", vault));
        bare.collectionUIs.Add(Ui(game, "Collection", bare.transform).AddComponent<CompendiumRelicCollection>());
        bare.Initialize();
        Assert.Null(Named(bare.gameObject, "DivineArtifactLogbookFilter"));
        Assert.Equal(new[] { "relic-a", vault }, Shown(bare.collectionUIs[0]));
    }

    static GameObject AssistantPanel(Component host) => Named(host.gameObject, "Divine service test panel");

    static IEnumerable<string> ActionLabels(GameObject panel) =>
        Tree(Named(panel, "Assistant actions")).Where(item => item.GetComponent<Button>() != null).Select(item => Text(item, "Label"));

    // J-UI-6: the assistant panel shows seed and difficulty on the Classic setup screen, settings and difficulty in
    // gameplay; dragging it and collapsing it are kept in the player prefs.
    [Fact]
    public void AssistantPanelOnSetupAndInGameplay()
    {
        var game = PluginHost.NewGame();
        Bind(game, 0, classic: true);
        var setup = Ui(game, "Run setup").AddComponent<RunSetupScreen>();
        setup.Initialize(game.Save, game.State, game.Screens);
        setup.Initialize(game.Save, game.State, game.Screens);
        var panel = Assert.Single(Tree(setup.gameObject), item => item.name == "Divine service test panel");
        UnityHost.RunFrame();
        Assert.False(panel.activeSelf);
        game.Screens.SetScreenActive(ScreenName.SetupAdventure, true);
        UnityHost.RunFrame();
        Assert.True(panel.activeSelf);
        Assert.Equal(DivineText.Get("assistant.title"), Text(Named(panel, "Drag header"), "Label"));
        Assert.Equal(new[] { DivineText.Get("assistant.seed"), DivineText.Get("difficulty.title") }, ActionLabels(panel));

        game.Screens.SetScreenActive(ScreenName.SetupAdventure, false);
        game.Screens.SetScreenActive(ScreenName.Map, true);
        var hud = NewHud(game);
        ((RectTransform)hud.transform).sizeDelta = new Vector2(1920, 1080);
        hud.Initialize(game.Save);
        panel = AssistantPanel(hud);
        try
        {
            UnityHost.RunFrame();
            Assert.False(AssistantPanel(setup).activeSelf);
            Assert.True(panel.activeSelf);
            Assert.Equal(new[] { DivineText.Get("assistant.settings"), DivineText.Get("difficulty.title") }, ActionLabels(panel));
            Assert.False(Named(panel, "Testing").activeSelf);

            var drag = Named(panel, "Drag header").GetComponent<DivineTestPanelDrag>();
            drag.OnBeginDrag(new UnityEngine.EventSystems.PointerEventData(null) { position = new Vector2(10, 10) });
            drag.OnDrag(new UnityEngine.EventSystems.PointerEventData(null) { position = new Vector2(110, -40) });
            Assert.Equal(new Vector2(620, 205), ((RectTransform)panel.transform).anchoredPosition);
            // Past the edge of the screen the panel stays inside it.
            drag.OnDrag(new UnityEngine.EventSystems.PointerEventData(null) { position = new Vector2(5000, -40) });
            drag.OnEndDrag(null);
            Assert.Equal(960 - 332 / 2f, PlayerPrefs.GetFloat("DivineWar.TestPanel.X", 0));
            Assert.Equal(205, PlayerPrefs.GetFloat("DivineWar.TestPanel.Y", 0));
            Tree(Named(panel, "Drag header")).Single(item => item.GetComponent<Button>() != null).GetComponent<Button>().onClick.Invoke();
            Assert.Equal(0, PlayerPrefs.GetInt("DivineWar.TestPanel.Expanded", 1));
            Assert.False(Named(panel, "Assistant actions").activeSelf);

            // Off the gameplay screens, and in a native run, the panel hides.
            game.Screens.SetScreenActive(ScreenName.Map, false);
            UnityHost.RunFrame();
            Assert.False(panel.activeSelf);
            game.Screens.SetScreenActive(ScreenName.Map, true);
            SaveSlot.SelectNative(game.Save, true);
            UnityHost.RunFrame();
            Assert.False(panel.activeSelf);
        }
        finally
        {
            PlayerPrefs.DeleteAll();
        }
    }

    static void Click(GameObject root, string name) =>
        Tree(root).Last(item => item.name == name && item.activeInHierarchy).GetComponent<Button>().onClick.Invoke();

    /// <summary>The gameplay assistant panel on a HUD of a P-R run on the map, its settings button pressed.</summary>
    static GameObject OpenSettings(Game game, out SaveData data)
    {
        data = Bind(game, 0);
        game.Data.balanceData = ScriptableObject.CreateInstance<BalanceData>();
        game.Data.balanceData.regionRunData = ScriptableObject.CreateInstance<RunData>();
        game.Screens.SetScreenActive(ScreenName.Map, true);
        var hud = NewHud(game);
        hud.Initialize(game.Save);
        UnityHost.RunFrame();
        Click(hud.gameObject, DivineText.Get("assistant.settings") + " button");
        return Named(hud.gameObject, "Divine settings overlay");
    }

    static TMP_InputField Field(GameObject editor, string setting) =>
        Named(editor, "Setting " + setting).GetComponentInChildren<TMP_InputField>();

    // J-UI-7: the assistant's settings button opens the editor; shardsPerFusion edited to 30 and Save & Apply rewrite
    // config/mode.jsonc (the old one kept as .panel.bak) and the live settings; an enemy value applied in battle
    // waits for the battle's end; an invalid value is rejected; a false switch reads "off", not "Close" (C10).
    [Fact]
    public void SettingsEditorSavesAndApplies()
    {
        var game = PluginHost.NewGame();
        var original = Plugin.Settings;
        var catalogs = (Dictionary<string, Dictionary<string, string>>)Static(typeof(DivineText), "Catalogs").GetValue();
        catalogs.TryGetValue("en", out var english);
        catalogs["en"] = new() { ["settings.on"] = "On", ["settings.off"] = "Off", ["settings.close"] = "Close" };
        Directory.CreateDirectory(Path.GetDirectoryName(ModeFile));
        File.WriteAllText(ModeFile, "// mine\n{\"shardsPerFusion\":25}");
        try
        {
            var editor = OpenSettings(game, out var data);
            Assert.Equal(DivineText.Get("settings.regionTitle"), Text(editor, "Label"));
            var testing = Named(editor, "Setting enableServiceTesting");
            Assert.Equal("Off", Text(Tree(testing).First(item => item.GetComponent<Button>() != null), "Label"));
            Assert.Equal("Close", Text(Named(editor, "Close"), "Label"));
            Click(testing, "Off");
            Assert.Equal("On", Text(Named(testing, "Off"), "Label"));

            Field(editor, "shardsPerFusion").text = "30";
            Click(editor, DivineText.Get("settings.saveAndApply"));
            Assert.Equal(30, Plugin.Settings.shardsPerFusion);
            Assert.True(Plugin.Settings.enableServiceTesting);
            Assert.Equal(DivineText.Get("settings.saved") + DivineText.Get("settings.mapUnchanged"), Text(editor, "Label", -1));
            Assert.Equal(30, ModeConfigDocument.Read(File.ReadAllText(ModeFile))["shardsPerFusion"].AsInt);
            Assert.Equal("// mine\n{\"shardsPerFusion\":25}", File.ReadAllText(ModeFile + ".panel.bak"));

            // In battle the enemy value waits for the battle's end; the rest applies at once.
            data.SetGameSequence(SaveData.GameSequence.InBattle);
            Field(editor, "enemyAttackPerTier").text = "7";
            Field(editor, "shardsPerFusion").text = "31";
            Click(editor, DivineText.Get("settings.apply"));
            Assert.Equal(DivineText.Get("settings.applied") + DivineText.Get("settings.pending") + DivineText.Get("settings.mapUnchanged"), Text(editor, "Label", -1));
            Assert.Equal(31, Plugin.Settings.shardsPerFusion);
            Assert.NotEqual(7, Plugin.Settings.enemyAttackPerTier);
            data.SetGameSequence(SaveData.GameSequence.REWARD);
            UnityHost.RunFrame();
            Assert.Equal(7, Plugin.Settings.enemyAttackPerTier);

            Field(editor, "shardsPerFusion").text = "0";
            Click(editor, DivineText.Get("settings.apply"));
            Assert.StartsWith(DivineText.Format("settings.rejected", ""), Text(editor, "Label", -1));
            Assert.Equal(31, Plugin.Settings.shardsPerFusion);
            Click(editor, DivineText.Get("settings.defaults"));
            Assert.Equal(DivineText.Get("settings.defaultsDraft"), Text(editor, "Label", -1));
            Assert.Equal("25", Field(editor, "shardsPerFusion").text);
            Click(editor, "Close");
            Assert.False(editor.activeSelf);
        }
        finally
        {
            if (english == null) catalogs.Remove("en"); else catalogs["en"] = english;
            File.Delete(ModeFile);
            File.Delete(ModeFile + ".panel.bak");
            Plugin.Settings = original;
        }
    }

    /// <summary>A P-R run on the Divine map with the HUD's assistant panel, with enableServiceTesting as given.</summary>
    static Hud GameplayWithAssistant(Game game, out SaveData data, out MapScreen map)
    {
        data = Bind(game, 0);
        map = Ui(game, "Divine map").AddComponent<MapScreen>();
        map.Initialize(game.Save, game.Screens);
        game.Screens.RegisterScreen(ScreenName.DivineMap, map);
        game.Screens.SetScreenActive(ScreenName.DivineMap, true);
        var hud = NewHud(game);
        hud.Initialize(game.Save);
        UnityHost.RunFrame();
        return hud;
    }

    static void WithServiceTesting(System.Action body)
    {
        var saved = Plugin.Settings.enableServiceTesting;
        Plugin.Settings.enableServiceTesting = true;
        try { body(); }
        finally { Plugin.Settings.enableServiceTesting = saved; }
    }

    // J-DBG-1: with enableServiceTesting on, the assistant's Testing buttons open a test temple or sanctuary at the
    // current distance, and Refresh clears the room's claims; with it off, the Testing buttons stay hidden.
    [Fact]
    public void TestServiceRoomsFromTheAssistant()
    {
        var game = PluginHost.NewGame();
        var hud = GameplayWithAssistant(game, out var data, out var map);
        Assert.False(Named(AssistantPanel(hud), "Testing").activeSelf);

        WithServiceTesting(() =>
        {
            UnityHost.RunFrame();
            var panel = AssistantPanel(hud);
            Assert.True(Named(panel, "Testing").activeSelf);
            data.GetRunState().SetDistance(2);
            var location = new RewardState.Location(2, -99, -99);
            Click(panel, DivineText.Get("node.sanctuary") + " button");
            Assert.True(PluginHost.Logged("Divine service room opened: Spell at 2.-99.-99 (test)"));
            DivineRunState.ClaimService(game.Save, location, "unit-main");
            DivineRunState.ClaimService(game.Save, location, "temple-stone-1");
            Click(panel, DivineText.Get("node.temple") + " button");
            Assert.True(PluginHost.Logged("Divine service room opened: Unit at 2.-99.-99 (test)"));
            Assert.True(map.GetComponent<DivineTempleServiceUI>().IsVisible);
            Assert.Equal(DivineText.Get("common.used"), Text(Named(map.gameObject, "Central synthesis service"), "Service name"));

            var offer = data.regionRunDefeatedBosses.Single(marker => marker.Contains("2.-99.-99.temple-stone-1="));
            Click(panel, DivineText.Get("assistant.refresh") + " button");
            Assert.False(DivineRunState.ServiceClaimed(game.Save, location, "unit-main"));
            Assert.False(DivineRunState.ServiceClaimed(game.Save, location, "temple-stone-1"));
            Assert.Contains(offer, data.regionRunDefeatedBosses);
            Assert.NotEqual(DivineText.Get("common.used"), Text(Named(map.gameObject, "Central synthesis service"), "Service name"));
            Assert.True(File.Exists(SaveManager.GetGameSavePath(SaveSlot.RegionSaveName)));
        });
        // Without the setting the Testing area goes, and Refresh changes nothing.
        UnityHost.RunFrame();
        Assert.False(Named(AssistantPanel(hud), "Testing").activeSelf);
        DivineRunState.ClaimService(game.Save, new RewardState.Location(2, -99, -99), "unit-main");
        map.GetComponent<DivineTempleServiceUI>().RefreshForTesting();
        Assert.True(DivineRunState.ServiceClaimed(game.Save, new RewardState.Location(2, -99, -99), "unit-main"));
    }

    /// <summary>
    /// P-C at a reward step of battle 1 of a run whose finale (the native Titan scenario) is at distance 3, with the
    /// Pyre, the Divinity floor units and the finale wave enemy in the game data; the run is saved to its file.
    /// </summary>
    static SaveData ClassicAtReward(Game game, int shards)
    {
        var finale = PluginHost.Data<ScenarioData>("9928d002-921d-402e-ae3c-ceea3dd606bb");
        finale.name = "Level9TrueFinalBoss_V2";
        finale.spawnPattern = new SpawnPatternData();
        game.Data.scenarioDatas.Add(finale);
        game.Data.balanceData = ScriptableObject.CreateInstance<BalanceData>();
        game.Data.balanceData.runData = ScriptableObject.CreateInstance<RunData>();
        for (var distance = 0; distance <= 3; distance++)
            game.Data.balanceData.runData.distances.Add(new NodeDistanceData { scenario = distance == 3 ? finale : PluginHost.Data<ScenarioData>("battle" + distance) });
        foreach (var key in new[] { "Pyre", "Boss_Level9_Entropy_Bot_V2", "Boss_Level9_Entropy_Mid_V2", "Boss_Level9_Entropy_Top_V2", "DivineWarFinaleEnemy" })
        {
            var unit = PluginHost.Data<CharacterData>(key);
            (unit.attackDamage, unit.health) = (10, 50);
            game.Data.characterDatas.Add(unit);
        }
        game.Managers.statusEffectManager = new StatusEffectManager();
        SaveSlot.OpenMenu(game.Save, DivineRunMode.DivineClassic, RunType.Normal, (_, _) => { });
        game.Save.SetActiveRunType(RunType.Normal);
        var data = game.Save.CreateNewRunSaveData(RunType.Normal, new StartingConditions { PyreOriginalCharacterId = "Pyre" }, false);
        data.SetIsSetUp(true);
        data.regionRunDefeatedBosses.Add("tch.divinewar.shards=" + shards);
        data.GetRunState().SetDistance(1);
        data.SetGameSequence(SaveData.GameSequence.REWARD);
        game.Save.Save(true, false);
        return data;
    }

    // J-DBG-2: with enableServiceTesting on, the assistant at a Classic reward step offers the Divinity test (C11); it
    // starts the finale battle on an in-memory copy with the shards topped up; the clear button queues the clear
    // effect on the plain enemies; the end leads through testing.divinityFinished to the main menu, and the real run
    // and its file stay as they were.
    [Fact]
    public void DivinityFinaleTestRunsOnACopy()
    {
        var game = PluginHost.NewGame();
        WithServiceTesting(() => DivinityFinaleTest(game));
    }

    static void DivinityFinaleTest(Game game)
    {
        // The main menu the game opened at start; it is initialized again each time it is shown.
        var menu = Ui(game, "Main menu").AddComponent<MainMenuScreen>();
        menu.Initialize(game.Save, game.State, game.Screens);
        game.Screens.RegisterScreen(ScreenName.MainMenu, menu);
        var data = ClassicAtReward(game, 20);
        var file = SaveManager.GetGameSavePath(SaveSlot.ClassicSaveName);
        var saved = File.ReadAllText(file);
        var markers = data.regionRunDefeatedBosses.ToList();
        game.Screens.SetScreenActive(ScreenName.Map, true);
        var hud = NewHud(game);
        hud.Initialize(game.Save);
        var combat = game.Managers.combatManager = new CombatManager();
        UnityHost.RunFrame();
        var finaleButton = Named(AssistantPanel(hud), DivineText.Get("assistant.testDivinity") + " button");
        Assert.True(finaleButton.activeInHierarchy);

        // Without the damage-shield status (the cleanse icon's fallback) the build fails: the test says so and the
        // real run stays active.
        finaleButton.GetComponent<Button>().onClick.Invoke();
        Assert.Equal(DivineText.Get("testing.divinityFailed"), game.Screens.dialog.contentLabel.text);
        Assert.Same(data, game.Save.ActiveSaveData);
        Assert.False(game.Save.InTestScenario);
        game.Screens.dialog.Close();
        game.Managers.statusEffectManager.GetAllStatusEffectsData().GetStatusEffectData()
            .Add(new StatusEffectData { statusId = "damage shield" });

        finaleButton.GetComponent<Button>().onClick.Invoke();
        var copy = game.Save.ActiveSaveData;
        Assert.NotSame(data, copy);
        Assert.NotEqual(data.GetID(), copy.GetID());
        Assert.True(game.Save.InTestScenario);
        Assert.True(game.Save.IsInBattle());
        Assert.Equal(3, game.Save.GetCurrentDistance());
        Assert.Equal(100, DivineRunState.GetShards(game.Save));
        Assert.True(ClassicDivinityBattle.TryGet(game.Save.loadedScenario.GetSpawnPattern(), out var battle));
        Assert.All(battle.Parts, part => Assert.True(ClassicDivinityBattle.IsPart(part)));
        game.Save.Save(true, false);
        Assert.Equal(saved, File.ReadAllText(file));

        // In the battle the clear button takes the plain enemy, not a Divinity part.
        var enemy = game.Add<CharacterState>("enemy");
        enemy.InitialSetup(new CharacterState.CharacterStateSetup { characterData = game.Data.FindCharacterData("DivineWarFinaleEnemy"), characterTeam = Team.Type.Heroes, allGameManagers = game.Managers });
        game.Managers.heroManager = new HeroManager { saveManager = game.Save };
        game.Managers.heroManager.activeHeroes.Add(enemy);
        combat.showEndTurnButton = true;
        UnityHost.RunFrame();
        Assert.False(finaleButton.activeSelf);
        Click(AssistantPanel(hud), DivineText.Get("assistant.clearEnemies") + " button");
        Assert.Same(enemy, Assert.Single(combat.queuedEffects).target);

        game.State.EndGame(GameStateManager.EndGameReason.Defeat);
        Assert.Equal(DivineText.Get("testing.divinityFinished"), game.Screens.dialog.contentLabel.text);
        game.Screens.dialog.Close();
        Assert.True(game.Screens.GetScreenActive(ScreenName.MainMenu));
        menu.Initialize(game.Save, game.State, game.Screens);
        Assert.False(game.Save.InTestScenario);
        Assert.Equal(saved, File.ReadAllText(file));
        Assert.Equal(markers, data.regionRunDefeatedBosses);
        Assert.Equal(1, data.GetRunState().GetCurrentDistance());
    }
}
