using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DivineWar;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DivineWar.Tests;

public class ServiceTests
{
    private const string Shards = "tch.divinewar.shards=";

    /// <summary>A new game bound to a Divine mode (P-R or P-C) with a fresh run of its type.</summary>
    private static Game Divine(bool classic = false)
    {
        var game = PluginHost.NewGame();
        var mode = classic ? DivineRunMode.DivineClassic : DivineRunMode.DivineRegion;
        var type = classic ? RunType.Normal : RunType.RunRegion;
        SaveSlot.OpenMenu(game.Save, mode, type, (_, _) => { });
        game.Save.SetActiveRunType(type);
        game.Save.CreateNewRunSaveData(type, null, false);
        if (classic) Markers(game).Add("tch.divinewar.classic.v1");
        Markers(game).Add(Shards + "0");
        return game;
    }

    private static List<string> Markers(Game game) => DivineRunState.ActiveData(game.Save).regionRunDefeatedBosses;

    private static bool LoggedSince(int from, string text) =>
        PluginHost.Log.Skip(from).Any(entry => entry.Text?.Contains(text) == true);

    private static int ShardCount(Game game) => DivineRunState.GetShards(game.Save);

    private static TempleNodeData Node(Game game, TempleKind kind, int slot) =>
        (TempleNodeData)game.Data.FindMapNodeData(TempleNodeData.KindPrefix + kind + "." + slot);

    // A Boon node grants gold (100 in Classic, boonGold in Region) and boonShards once, claims
    // the service and saves; a second visit grants nothing.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BoonNodeGrantsGoldAndShardsOnce(bool classic)
    {
        var game = Divine(classic);
        var gold = Plugin.NodeSettings.BoonGold;
        Plugin.NodeSettings.BoonGold = 40;
        try
        {
            var node = Node(game, TempleKind.Boon, 0);
            var location = new RewardState.Location(2, 1, 0);
            var done = 0;
            Assert.True(node.CanBeTriggered(location, game.Save));
            node.TriggerNode(location, game.Save, game.Screens, () => done++);

            Assert.Equal(classic ? 100 : 40, game.Save.GetGold());
            Assert.Equal(Plugin.NodeSettings.BoonShards, ShardCount(game));
            Assert.Contains("tch.divinewar.service.v3=2.1.0.boon", Markers(game));
            Assert.True(File.Exists(SaveManager.GetGameSavePath(classic ? SaveSlot.ClassicSaveName : SaveSlot.RegionSaveName)));
            Assert.Equal(1, done);
            Assert.False(node.CanBeTriggered(location, game.Save));

            node.TriggerNode(location, game.Save, game.Screens, () => done++);
            Assert.Equal(classic ? 100 : 40, game.Save.GetGold());
            Assert.Equal(Plugin.NodeSettings.BoonShards, ShardCount(game));
            Assert.Equal(2, done);
        }
        finally { Plugin.NodeSettings.BoonGold = gold; }
    }

    private static RelicDraftScreen Draft(Game game)
    {
        var draft = game.Add<RelicDraftScreen>();
        draft.screenManager = game.Screens;
        draft.relicManager = game.Relics;
        game.Screens.RegisterScreen(ScreenName.RelicDraft, draft);
        return draft;
    }

    // A Region hoard opens a RelicDraft titled node.hoard with hoardOfferCount divine artifacts; a pick
    // adds the relic and hoardShards, claims the node and stores the offers.
    [Fact]
    public void HoardNodeOffersDivineArtifactsAndPaysShardsOnPick()
    {
        var game = Divine();
        var draft = Draft(game);
        var count = Plugin.NodeSettings.HoardOfferCount;
        Plugin.NodeSettings.HoardOfferCount = 2;
        try
        {
            var location = new RewardState.Location(3, 0, 1);
            var done = 0;
            Node(game, TempleKind.Hoard, 1).TriggerNode(location, game.Save, game.Screens, () => done++);

            Assert.True(game.Screens.GetScreenActive(ScreenName.RelicDraft));
            Assert.Equal(DivineText.Get("node.hoard"), draft.title);
            Assert.Equal(2, draft.relics.Count);
            Assert.All(draft.relics, relic => Assert.StartsWith(DivineArtifactPolicy.Prefix, relic.GetID()));
            Assert.Contains(Markers(game), marker => marker.StartsWith("tch.divinewar.hoardOffers.v1=3.0.1=" + DivineArtifactPolicy.Prefix));

            draft.ChooseRelic(1);
            Assert.True(game.Save.GetHasRelic(draft.relics[1]));
            Assert.False(game.Save.GetHasRelic(draft.relics[0]));
            Assert.Equal(Plugin.NodeSettings.HoardShards, ShardCount(game));
            Assert.Contains("tch.divinewar.service.v3=3.0.1.hoard", Markers(game));
            Assert.Equal(1, done);
            Assert.False(game.Screens.GetScreenActive(ScreenName.RelicDraft));
        }
        finally { Plugin.NodeSettings.HoardOfferCount = count; }
    }

    // A Classic hoard without its draft reward has no offers and shows hoard.empty; closing that dialog
    // (not by its button) still continues the map.
    [Fact]
    public void EmptyHoardDialogContinuesTheMapWhenClosed()
    {
        var game = Divine(classic: true);
        Draft(game);
        var done = 0;
        Node(game, TempleKind.Hoard, 0).TriggerNode(new RewardState.Location(4, 0, 0), game.Save, game.Screens, () => done++);

        var dialog = game.Screens.dialog;
        Assert.True(dialog.IsOpen);
        Assert.Equal(DivineText.Get("hoard.empty"), dialog.contentLabel.text);
        Assert.False(game.Screens.GetScreenActive(ScreenName.RelicDraft));
        Assert.DoesNotContain(Markers(game), marker => marker.StartsWith("tch.divinewar.classic.hoard.v1="));
        dialog.ApplyScreenInput(null, null, InputManager.Controls.Cancel);
        Assert.False(dialog.IsOpen);
        Assert.Equal(1, done);
    }

    private static string ConfigPath(string name) =>
        Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "config", name);

    /// <summary>Runs body with config/divine-artifacts.json holding json, loaded by the plugin's own loader.</summary>
    private static void WithArtifactCatalog(string json, Action body)
    {
        var path = ConfigPath("divine-artifacts.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, json);
        try { ReloadArtifacts(); body(); }
        finally { File.Delete(path); ReloadArtifacts(); }
    }

    private static void ReloadArtifacts()
    {
        AccessTools.Field(typeof(DivineArtifacts), "loaded").SetValue(null, false);
        _ = DivineArtifacts.Catalog;
    }

    private static string Entry(string id, string sourceId, string asset, string effects, string patch, string port = null) =>
        $@"{{""id"":""{id}"",""sourceId"":""{sourceId}"",""sourceAsset"":""{asset}"",""clanId"":""none"",""name"":""{id}"",
          ""description"":""text"",{(port == null ? "" : $@"""port"":""{port}"",")}""enabled"":true,""weight"":10,
          ""effectClasses"":[{effects}],""patches"":[{patch}]}}";

    private static string Table(params string[] entries) =>
        @"{""schema"":""divine-artifacts-1"",""entries"":[" + string.Join(",", entries) + "]}";

    /// <summary>A game relic with one effect, as a divine artifact's source.</summary>
    private static CollectableRelicData SourceRelic(Game game, string id, string asset, string effect, int paramInt)
    {
        var relic = PluginHost.Data<CollectableRelicData>(id);
        relic.name = asset;
        relic.icon = Sprite.Create(new Texture2D(64, 32), new Rect(0, 0, 64, 32), new Vector2(.5f, .5f));
        relic.icon.name = asset + "Icon";
        relic.effects.Add(new RelicEffectData { relicEffectClassName = effect, paramInt = paramInt });
        game.Data.collectableRelicDatas.Add(relic);
        return relic;
    }

    // A catalog entry patching paramInt 2 -> 3 resolves to a clone with paramInt 3 and a composite icon on
    // the 256x256 background; it is published to the accessible relic pool, offered by the hoard and restored from
    // a saved id.
    [Fact]
    public void DivineArtifactFromCatalogEntryIsCreatedPooledAndRestored()
    {
        const string sourceId = "6d1f0e52-0000-4000-8000-00000000a001";
        var from = PluginHost.Log.Count;
        WithArtifactCatalog(Table(
            Entry("keen-edge", sourceId, "KeenEdge", @"""RelicEffectModifyCardAttack""",
                @"{""effect"":0,""field"":""paramInt"",""expected"":2,""value"":3}"),
            Entry("blunt-edge", "6d1f0e52-0000-4000-8000-00000000a002", "BluntEdge", @"""RelicEffectModifyCardAttack""",
                @"{""effect"":0,""field"":""paramInt"",""expected"":2,""value"":3}")), () =>
        {
            var game = Divine();
            var source = SourceRelic(game, sourceId, "KeenEdge", "RelicEffectModifyCardAttack", 2);
            Assert.True(LoggedSince(from, "Divine artifact catalog: 2 entries, 2 enabled"));

            var relic = game.Data.FindCollectableRelicData(DivineArtifactPolicy.Prefix + "keen-edge");
            Assert.NotSame(source, relic);
            Assert.Equal(3, relic.GetEffects()[0].GetParamInt());
            Assert.Equal(2, source.GetEffects()[0].GetParamInt());
            Assert.Equal(256, relic.GetIcon().texture.width);
            Assert.Equal("DivineWar_KeenEdgeIcon", relic.GetIcon().texture.name);
            Assert.True(LoggedSince(from, "Registered permanent divine artifact keen-edge"));

            // The pool: only the entry whose source the game has is published and eligible.
            var accessible = game.Data.CollectAllAccessibleRelicDatas();
            Assert.Contains(accessible, x => x.GetID().StartsWith(DivineArtifactPolicy.Prefix + "keen-edge.snapshot."));
            var eligible = DivineArtifacts.Eligible(game.Save);
            Assert.Equal(new[] { "keen-edge" }, eligible.Select(x => x.id));

            // Restore: the saved snapshot id loads back into the relic states.
            DivineRunState.ActiveData(game.Save).relicIds.Add(DivineArtifacts.Id(eligible[0]));
            game.Save.LoadRelicStatesFromFile();
            Assert.Equal(3, game.Relics.relicStates.Single().relicData.GetEffects()[0].GetParamInt());
            Assert.Empty(DivineArtifacts.Eligible(game.Save));
        });
    }

    // An invalid user catalog (a port that does not exist, text that is not JSON) is reported and
    // disables the hoard; the built-in ids stay loadable.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void InvalidArtifactCatalogDisablesHoardButKeepsBuiltInIds(bool unknownPort)
    {
        var from = PluginHost.Log.Count;
        WithArtifactCatalog(unknownPort ? Table(Entry("lost-port", "6d1f0e52-0000-4000-8000-00000000a003", "Lost",
            @"""RelicEffectChangeStartingHandSize""", @"{""effect"":0,""field"":""paramInt"",""expected"":1,""value"":2}",
            "NoSuchPort")) : "{ not json", () =>
        {
            var game = Divine();
            Assert.Empty(DivineArtifacts.Eligible(game.Save));
            Assert.NotNull(game.Data.FindCollectableRelicData(DivineArtifactPolicy.Prefix + "gold-vault"));
        });
        Assert.True(LoggedSince(from, "Divine artifact config invalid; hoard disabled"));
    }

    // Ported entries (CheatersHand, ImprovedFirebox) are created from their port, published to the relic
    // catalogs, described by artifact.port.<port>, and CheatersHand draws its extra cards into the deployment hand.
    [Fact]
    public void PortedArtifactsArePublishedDescribedAndCheatersHandDrawsMore()
    {
        WithArtifactCatalog(Table(
            Entry("cheaters-hand", "6d1f0e52-0000-4000-8000-00000000b001", "CheatersHand",
                @"""RelicEffectChangeStartingHandSize"",""RelicEffectCardsFromHandToDeck""",
                @"{""effect"":0,""field"":""paramInt"",""expected"":1,""value"":2}", "CheatersHand"),
            Entry("firebox", "6d1f0e52-0000-4000-8000-00000000b002", "ImprovedFirebox",
                @"""RelicEffectModifyEnergyStartOfCombat""", @"{""effect"":0,""field"":""paramInt"",""expected"":7,""value"":8}",
                "ImprovedFirebox")), () =>
        {
            var game = Divine();
            SourceRelic(game, "6d1f0e52-0000-4000-8000-00000000b009", "Plain", "RelicEffectModifyCardAttack", 1);
            var from = PluginHost.Log.Count;
            var all = game.Data.GetAllCollectableRelicData();
            Assert.True(LoggedSince(from, "Published 2 divine artifacts to native metadata catalogs; reward pools unchanged."));
            var hand = all.Single(x => x.GetID().StartsWith(DivineArtifactPolicy.Prefix + "cheaters-hand.snapshot."));
            var firebox = all.Single(x => x.GetID().StartsWith(DivineArtifactPolicy.Prefix + "firebox.snapshot."));
            Assert.Equal(DivineText.FormatForLanguage("artifact.port.CheatersHand", "en", 2), hand.GetDescription());
            Assert.Equal(DivineText.FormatForLanguage("artifact.port.ImprovedFirebox", "en", 8), firebox.GetDescription());
            Assert.Contains("+2", hand.GetDescription());
            Assert.True(firebox.disallowInDeploymentPhase);

            var cards = new CardManager { relicManager = game.Relics, deploymentPhaseHandSize = 2 };
            for (var i = 0; i < 6; i++) cards.drawPile.Add(new CardState());
            game.Relics.relicStates.Add(new RelicState(firebox));
            cards.DrawDeploymentPhaseHand();
            Assert.Equal(2, cards.GetHand().Count);
            game.Relics.relicStates.Add(new RelicState(hand));
            cards.DrawDeploymentPhaseHand();
            Assert.Equal(6, cards.GetHand().Count);
        });
    }

    private static CardData Card(Game game, string id, CardType type, int cost = 1)
    {
        var card = PluginHost.Data<CardData>(id);
        card.nameKey = id;
        card.cardType = type;
        card.cost = cost;
        game.Data.cardDatas.Add(card);
        return card;
    }

    private static CardState AddToDeck(Game game, CardData card) =>
        game.Save.AddCardToDeck(card, null, false, 0, false, false, false, false, false);

    /// <summary>The map (Region's own or Classic's), a deck screen for card picks, and upgrade slots.</summary>
    private static (MapScreen Map, DeckScreen Deck) Screens(Game game, int upgradeSlots = 2)
    {
        game.Data.balanceData = ScriptableObject.CreateInstance<BalanceData>();
        game.Data.balanceData.upgradeSlots = upgradeSlots;
        var map = game.Add<MapScreen>();
        map.Initialize(game.Save, game.Screens);
        var name = game.Save.IsRegionRun ? ScreenName.DivineMap : ScreenName.Map;
        game.Screens.RegisterScreen(name, map);
        game.Screens.SetScreenActive(name, true);
        var deck = game.Add<DeckScreen>();
        deck.Initialize(game.Screens, game.Save, null);
        deck.instructionsTitleLabel = deck.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        game.Screens.RegisterScreen(ScreenName.Deck, deck);
        return (map, deck);
    }

    /// <summary>Clicks the temple node of the given kind at location on the map, which opens its service room.</summary>
    private static void Visit(Game game, MapScreen map, TempleKind kind, RewardState.Location location)
    {
        var node = new GameObject("node").AddComponent<MapNodeUI>();
        node.transform.SetParent(map.transform, false);
        node.icon = new GameObject("icon").AddComponent<MapNodeIcon>();
        node.icon.transform.SetParent(node.transform, false);
        node.Set(Node(game, kind, 0), location, null, game.Save);
        map.ApplyScreenInput(null, node, InputManager.Controls.Clicked);
    }

    private static Transform Child(Component root, string name) =>
        root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    private static string Text(Component root, string plaque, string label) =>
        Child(Child(root, plaque), label).GetComponent<TMPro.TextMeshProUGUI>().text;

    private static void Press(Component root, string name) =>
        Child(root, name).GetComponent<GameUISelectableButton>().onClick.Invoke();

    private static void Pick(DeckScreen deck, CardState card)
    {
        deck.SelectCard(deck.cardInfos.FindIndex(info => info.cardState == card));
        deck.ConfirmSelectedCard();
    }

    // At a Region unit temple the tier-1 plaque offers the Region pool's stone; a spell at its upgrade limit
    // is refused, an eligible spell gets the stone upgrade (titled through I2 terms), shards rise and the plaque is used.
    [Fact]
    public void RegionStonePlaqueUpgradesAnEligibleSpell()
    {
        var game = Divine();
        var (map, deck) = Screens(game, upgradeSlots: 1);
        var fire = AddToDeck(game, Card(game, "spell-fire", CardType.Spell, 2));
        var full = AddToDeck(game, Card(game, "spell-full", CardType.Spell, 2));
        var old = new CardUpgradeState();
        old.Setup(PluginHost.Data<CardUpgradeData>("upgrade-old"), false, false);
        full.ApplyPermanentUpgrade(old, game.Save);
        AddToDeck(game, Card(game, "unit-alpha", CardType.Monster));
        var at = new RewardState.Location(1, 0, 0);
        Visit(game, map, TempleKind.Unit, at);
        var offer = Markers(game).Single(x => x.StartsWith("tch.divinewar.stoneOffer.v2=1.0.0.temple-stone-1="));
        Assert.Contains(UpgradeStoneSpec.Prefix, offer);
        Assert.Contains("移除石", Text(map, "Left stone service", "Service name"));

        Press(map, "Left stone service");
        Assert.True(game.Screens.GetScreenActive(ScreenName.Deck));
        Assert.Equal(new[] { fire, full }, deck.cardInfos.Select(info => info.cardState));
        Assert.Equal(CardState.UpgradeDisabledReason.AlreadyUpgraded, full.CurrentDisabledReason);
        Pick(deck, full);
        Assert.Equal(DivineText.Get("stone.cardChanged"), game.Screens.dialog.contentLabel.text);
        Assert.Equal(0, ShardCount(game));

        Pick(deck, fire);
        var upgrade = fire.GetCardStateModifiers().GetCardUpgrades().Single().GetCardUpgradeData();
        Assert.Equal(offer.Substring(offer.IndexOf(UpgradeStoneSpec.Prefix)), upgrade.GetID());
        Assert.Equal(1, upgrade.GetCostReduction());
        Assert.Matches("^DivineWar_Stone_[0-9a-f]{16}_Title$", upgrade.GetUpgradeTitleKey());
        Assert.Matches("^DivineWar_Stone_[0-9a-f]{16}_Description$", upgrade.GetUpgradeDescriptionKey());
        Assert.Equal(DivineText.ForLanguage("stone.upgradedTitle.purge", "en"), upgrade.GetUpgradeTitleKey().Localize());
        Assert.Equal(10, ShardCount(game));
        Assert.Contains("tch.divinewar.service.v3=1.0.0.temple-stone-1", Markers(game));
        Assert.True(PluginHost.Logged("Divine stone committed: temple-stone-1/purge, shards=10"));
        Assert.False(game.Screens.GetScreenActive(ScreenName.Deck));
        var spec = UpgradeStoneSpec.Decode(upgrade.GetID());
        Assert.Equal(DivineText.Format("service.usedStoneDescription", spec.Description), Text(map, "Left stone service", "Service description"));
        Assert.False(Child(map, "Left stone service").GetComponent<GameUISelectableButton>().interactable);
    }

    // Classic temples draw from the Classic pools; the tier-2 pool holds the game's own Emberstone+, and that
    // native stone puts the game's own upgrade on the chosen spell.
    [Fact]
    public void ClassicStonePoolOffersTheNativeEmberstone()
    {
        var game = Divine(classic: true);
        var (map, deck) = Screens(game);
        var native = PluginHost.Data<CardUpgradeData>("6d1f0e52-0000-4000-8000-00000000c001");
        native.costReduction = 1;
        game.Data.cardUpgradeDatas.Add(native);
        var ember = PluginHost.Data<EnhancerData>("aa091f01-0547-43a2-b34f-bd4800825423");
        ember.effects.Add(new RelicEffectData { relicEffectClassName = "RelicEffectCardUpgrade", paramCardUpgradeData = native });
        game.Data.enhancerDatas.Add(ember);
        // A run seed whose tier-2 pick is the middle one of classic-chain, classic-ember-plus, classic-extreme.
        var seed = Enumerable.Range(1, 100).First(x => UpgradeStoneSpec.PickIndex(x, "2.0.0.temple-stone-2", 3) == 1);
        DivineRunState.ActiveData(game.Save).SetSeed(seed);
        var spell = AddToDeck(game, Card(game, "spell-ice", CardType.Spell, 1));

        Visit(game, map, TempleKind.Unit, new RewardState.Location(2, 0, 0));
        Press(map, "Right stone service");
        Pick(deck, spell);

        Assert.Same(native, spell.GetCardStateModifiers().GetCardUpgrades().Single().GetCardUpgradeData());
        Assert.Equal(20, ShardCount(game));
        Assert.Contains("tch.divinewar.service.v3=2.0.0.temple-stone-2", Markers(game));
        Assert.True(PluginHost.Logged("Divine stone committed: temple-stone-2/classic-ember-plus, shards=20"));
        Assert.Contains("tch.divinewar.classic.v1", DivineRunState.GetMarkers(SaveSlotFile(SaveSlot.ClassicSaveName)));
    }

    private static SaveData SaveSlotFile(string name) =>
        JsonUtility.FromJson<SaveData>(File.ReadAllText(SaveManager.GetGameSavePath(name)));

    /// <summary>A spell with a translated title whose single target is dropped on a character.</summary>
    private static CardData Spell(Game game, string id, string title, params CardEffectData[] effects)
    {
        var card = Card(game, id, CardType.Spell, 1);
        card.nameKey = "card." + id;
        var source = I2.Loc.LocalizationManager.Sources[0];
        var term = source.GetTermData(card.nameKey) ?? source.AddTerm(card.nameKey);
        term.SetNumLanguages(source.mLanguages.Count);
        term.Languages[0] = title;
        card.effects.AddRange(effects);
        return card;
    }

    private static CardEffectData Effect(string name, int amount, StatusEffectStackData status = null) =>
        new CardEffectData(name, null, Team.Type.Heroes, status) { paramInt = amount, targetMode = TargetMode.DropTargetCharacter };

    /// <summary>The game's template card the fused spell's art comes from.</summary>
    private static void FusionTemplate(Game game) => Card(game, "a6a701f6-cb73-4880-b9b3-ed1abb3b23d4", CardType.Spell, 1);

    /// <summary>
    /// Spell fusion through the sanctuary's centre plaque: the first spell, the second, the preview, then confirm. Returns
    /// the card added to the deck (or null).
    /// </summary>
    private static CardState Stitch(Game game, MapScreen map, DeckScreen deck, CardState first, CardState second,
        RewardState.Location at)
    {
        var before = game.Save.GetDeckState().ToList();
        Visit(game, map, TempleKind.Spell, at);
        Press(map, "Central synthesis service");
        Pick(deck, first);
        UnityHost.RunFrame();
        Pick(deck, second);
        UnityHost.RunFrame();
        Assert.Single(deck.cardInfos);
        Pick(deck, deck.cardInfos[0].cardState);
        UnityHost.RunFrame();
        game.Screens.dialog.PressButton1();
        return game.Save.GetDeckState().Except(before).SingleOrDefault();
    }

    // At a Region sanctuary two eligible spells are fused into a new 2-cost Exhaust card holding both as
    // merged sources; shards rise by shardsPerSpellStitch and spell-main is claimed. A unit is never offered.
    [Fact]
    public void SpellStitchFusesTwoSpellsAtTheSanctuary()
    {
        var game = Divine();
        var (map, deck) = Screens(game);
        FusionTemplate(game);
        var fire = AddToDeck(game, Spell(game, "spell-fire", "Fire Bolt", Effect("CardEffectDamage", 5)));
        AddToDeck(game, Card(game, "unit-alpha", CardType.Monster));
        var at = new RewardState.Location(2, 1, 0);
        // With one spell there is no pair: a dialog says so, and closing it leaves the service unclaimed.
        Visit(game, map, TempleKind.Spell, at);
        Press(map, "Central synthesis service");
        Assert.Equal(GameDescriptionText.Format(DivineText.Get("spell.requiresPair")), game.Screens.dialog.contentLabel.text);
        game.Screens.dialog.ApplyScreenInput(null, null, InputManager.Controls.Cancel);
        Assert.True(Child(map, "Central synthesis service").GetComponent<GameUISelectableButton>().interactable);
        var ice = AddToDeck(game, Spell(game, "spell-ice", "Ice Lance", Effect("CardEffectDamage", 3)));

        var fused = Stitch(game, map, deck, fire, ice, at);

        Assert.NotNull(fused);
        Assert.Equal("tch.divinewar.linkedSpike.v2.single.global", fused.GetCardDataID());
        Assert.Equal(2, fused.GetCostWithoutTraits(true));
        Assert.Contains(fused.GetTraitStates(), trait => trait is CardTraitExhaustState);
        Assert.Equal(new[] { "spell-fire", "spell-ice" }, fused.GetCardStateModifiers().GetMergedCardStateIDs()
            .Select(id => game.Save.GetMergedCardState(id).GetCardDataID()));
        Assert.DoesNotContain(fire, game.Save.GetDeckState());
        Assert.DoesNotContain(ice, game.Save.GetDeckState());
        Assert.Equal(Plugin.Settings.shardsPerSpellStitch, ShardCount(game));
        Assert.Contains("tch.divinewar.service.v3=2.1.0.spell-main", Markers(game));
        Assert.True(PluginHost.Logged("Spell fusion committed: spell-fire + spell-ice"));
        Assert.Equal(DivineText.Get("common.used"), Text(map, "Central synthesis service", "Service name"));
    }

    private static CharacterState Enemy(Game game, string id, int health, bool boss = false)
    {
        var data = PluginHost.Data<CharacterData>(id);
        data.health = health;
        data.isMiniboss = boss;
        var character = game.Add<CharacterState>(id);
        character.InitialSetup(new CharacterState.CharacterStateSetup
            { characterData = data, characterTeam = Team.Type.Heroes, allGameManagers = game.Managers });
        return character;
    }

    /// <summary>
    /// Plays card at pick: each of its effects is fired through the combat manager in turn against the candidates,
    /// in one coroutine (as the game runs a card). Returns the controller and, per effect, the damage the candidates took.
    /// </summary>
    private static (CoroutineController Run, List<int> Hits) Play(CombatManager combat, CardState card, CharacterState pick,
        params CharacterState[] candidates)
    {
        var hits = new List<int>();
        var parameters = new CardEffectParams { playedCard = card, overrideTargetCharacter = pick };
        System.Collections.IEnumerator Routine()
        {
            foreach (var effect in card.GetEffectStates().ToList())
            {
                parameters.targets.Clear();
                parameters.targets.AddRange(candidates);
                var before = candidates.Sum(x => x.GetHP());
                yield return combat.FireCardEffectInternal(effect, parameters, () => { });
                hits.Add(before - candidates.Sum(x => x.GetHP()));
            }
        }
        var run = new CoroutineController(Routine());
        run.RunToCompletion(20);
        return (run, hits);
    }

    // A spell fused from two damage spells (one adding Fragile, one scaling its damage and duplicating a hand
    // card) with spellStitchCanAffectBosses=false: the title combines the sources, the text lists the statuses blocked
    // on bosses, the boss can't be targeted, the scaling trait raises only its own fragment's damage, and leaving the
    // battle ends the open hand selection. A failed gold cost skips only its own fragment's effects; a mixed spell's
    // anchor keeps only a valid pick.
    [Fact]
    public void FusedSpellPlaysWithBossRestrictionsAndPerFragmentScaling()
    {
        var game = Divine();
        var bosses = Plugin.Settings.spellStitchCanAffectBosses;
        Plugin.Settings.spellStitchCanAffectBosses = false;
        try
        {
            var (map, deck) = Screens(game);
            FusionTemplate(game);
            var cost = Effect("CardEffectRewardGold", -10);
            (cost.paramBool, cost.shouldCancelSubsequentEffectsIfTestFails) = (true, true);
            var fire = AddToDeck(game, Spell(game, "spell-fire", "Fire Bolt", cost, Effect("CardEffectDamage", 5),
                Effect("CardEffectAddStatusEffect", 0, new StatusEffectStackData { statusId = "fragile", count = 2 })));
            var iceData = Spell(game, "spell-ice", "Ice Lance", Effect("CardEffectDamage", 3), Effect("CardEffectDuplicateCardInHand", 0));
            iceData.traits.Add(new CardTraitData { traitStateName = nameof(CardTraitScalingAddDamage), paramInt = 4 });
            var ice = AddToDeck(game, iceData);
            var fused = Stitch(game, map, deck, fire, ice, new RewardState.Location(1, 0, 0));

            Assert.Equal("Fire Lance", fused.GetTitle());
            var blocked = string.Join(DivineText.Get("common.listSeparator"), DivineText.Get("spell.fragile"), DivineText.Get("spell.burnout"));
            Assert.EndsWith(DivineText.Format("spell.bossRestriction", blocked), fused.GetCardText(null, game.Save, true));
            Assert.DoesNotContain(DivineText.Format("spell.bossRestriction", blocked), ice.GetCardText(null, game.Save, true));

            var combat = game.Managers.combatManager = new CombatManager { allGameManagers = game.Managers };
            var hand = game.Add<HandUI>();
            hand.selectionBehaviour = new CardSelectionBehaviour();
            var cards = game.Managers.cardManager = hand.cardManager =
                new CardManager { handUI = hand, saveManager = game.Save, relicManager = game.Relics };
            var spare = new CardState(Card(game, "spell-spare", CardType.Spell), game.Save, false, false);
            cards.handCards.Add(spare);
            var boss = Enemy(game, "boss", 50, boss: true);
            var grunt = Enemy(game, "grunt", 50);

            // At the boss: no fragment reaches it; the duplicate's hand pick still works.
            var (run, hits) = Play(combat, fused, boss, boss, grunt);
            Assert.True(combat.AllowHandUiInputOutsidePlayerActionPhase);
            new CoroutineController(hand.ChooseCard(spare)).RunToCompletion();
            run.RunToCompletion(20);
            Assert.True(run.IsDone);
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0 }, hits);
            Assert.Equal(50, boss.GetHP());
            Assert.False(boss.HasStatusEffect("fragile"));
            Assert.Equal(2, cards.GetHand().Count);

            // Failure isolation: without gold Fire's 10-gold cost fails and skips only Fire's own effects; Ice still hits.
            game.Save.AdjustGold(-game.Save.GetGold(), false, false);
            (run, hits) = Play(combat, fused, grunt, boss, grunt);
            new CoroutineController(hand.ChooseCard(spare)).RunToCompletion();
            run.RunToCompletion(20);
            Assert.Equal(new[] { 0, 0, 0, 0, 7, 0 }, hits);
            Assert.False(grunt.HasStatusEffect("fragile"));

            // At the grunt with 10 gold: Fire deals its own 5, Ice 3 + its trait's 4; Fragile lands (traced when testing is on); the
            // duplicate's hand pick stays open.
            game.Save.AdjustGold(10 - game.Save.GetGold(), true, false);
            Plugin.Settings.enableServiceTesting = true;
            (run, hits) = Play(combat, fused, grunt, boss, grunt);
            Plugin.Settings.enableServiceTesting = false;
            Assert.Equal(new[] { 0, 0, 5, 0, 7 }, hits);
            Assert.False(run.IsDone);
            Assert.Equal((0, 2), (game.Save.GetGold(), grunt.GetStatusEffectStacks("fragile")));
            Assert.True(PluginHost.Logged("Fusion status applied: fragile base=2 before=0 after=2"));

            // A mixed spell (a point and a global source): its anchor keeps only a pick among the non-boss candidates; with
            // no pick it keeps none (the native fallback would keep the whole group).
            Press(map, "Leave service room");
            UnityHost.RunFrame();
            var rain = Spell(game, "spell-rain", "Stone Rain", Effect("CardEffectDamage", 2));
            rain.targetless = true;
            var mixed = Stitch(game, map, deck, AddToDeck(game, Spell(game, "spell-bolt", "Bolt", Effect("CardEffectDamage", 4))),
                AddToDeck(game, rain), new RewardState.Location(2, 0, 0));
            foreach (var (pick, kept) in new[] { (grunt, "grunt"), (boss, ""), (null, "") })
            {
                var parameters = new CardEffectParams { playedCard = mixed, overrideTargetCharacter = pick, targets = { boss, grunt } };
                new CoroutineController(combat.FireCardEffectInternal(mixed.GetEffectStates()[0], parameters, () => { })).RunToCompletion();
                Assert.Equal(kept, string.Join(",", parameters.targets.Select(target => target.name)));
            }

            // Leaving the battle while its hand pick is open ends it: hand input is given back, a late pick does nothing.
            game.State.LeaveGame();
            Assert.False(combat.AllowHandUiInputOutsidePlayerActionPhase);
            new CoroutineController(hand.ChooseCard(spare)).RunToCompletion();
            Assert.Equal(3, cards.GetHand().Count);
        }
        finally
        {
            Plugin.Settings.spellStitchCanAffectBosses = bosses;
            Plugin.Settings.enableServiceTesting = false;
        }
    }
}
