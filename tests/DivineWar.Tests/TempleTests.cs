// Temple nodes, the service room and essence fusion.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DivineWar;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DivineWar.Tests;

/// <summary>
/// Tests the plugin's temple map nodes, the service room the map opens for them, and essence fusion
/// run through the game's deck screen. Each test starts from PluginHost.NewGame, binds a region run
/// with RegionRun, and drives the UI through the game's own entry points: ApplyScreenInput on a
/// node, onClick on a named plaque, then focus, select and confirm on the deck screen. Results are
/// read back from the save: deck contents, card upgrades, and marker strings appended to
/// regionRunDefeatedBosses for shards, service claims and seen temples. The deck screen must be
/// created and registered before the centre plaque is pressed, because fusion opens
/// ScreenName.Deck. Tests that touch global registries (external providers, the essence catalog and
/// its config file) restore them in finally blocks.
/// </summary>
public class TempleTests
{
    // P-R: the save slot bound to Divine Region the way the plugin's picker binds it, with a started run.
    private static SaveData RegionRun(Game game, int shards = 0)
    {
        // The picker's callback is discarded; the call only binds the save slot to Divine Region.
        // The active run type is set before the run data is created, in the same order the picker
        // uses.
        SaveSlot.OpenMenu(game.Save, DivineRunMode.DivineRegion, RunType.RunRegion, (_, _) => { });
        game.Save.SetActiveRunType(RunType.RunRegion);
        var data = game.Save.CreateNewRunSaveData(RunType.RunRegion, null, false);
        data.SetIsSetUp(true);
        // The run's shard count lives as a marker string in the defeated-bosses list. For example,
        // shards: 7 stores "tch.divinewar.shards=7", which the room shows as "7/" plus the final
        // boss threshold. A fusion's shards appear as a new marker with the raised count.
        data.regionRunDefeatedBosses.Add("tch.divinewar.shards=" + shards);
        return data;
    }

    private static MapScreen Map(Game game)
    {
        // The service room is added as a DivineTempleServiceUI component on this same GameObject,
        // so tests find it with map.GetComponent and see it gone once the room closes.
        var map = game.Add<MapScreen>();
        map.Initialize(game.Save, game.Screens);
        game.Screens.RegisterScreen(ScreenName.DivineMap, map);
        game.Screens.SetScreenActive(ScreenName.DivineMap, true);
        return map;
    }

    private static MapNodeUI Node(Game game, Transform parent, string id, RewardState.Location location)
    {
        // Each node gets its own icon child because temple nodes hide that icon in favour of their
        // own art. Set resolves the node data by id through FindMapNodeData.
        var node = new GameObject(id).AddComponent<MapNodeUI>();
        node.transform.SetParent(parent, false);
        node.icon = new GameObject("icon").AddComponent<MapNodeIcon>();
        node.icon.transform.SetParent(node.transform, false);
        node.Set(game.Data.FindMapNodeData(id), location, null, game.Save);
        return node;
    }

    /// <summary>
    /// The true argument includes inactive children, so objects such as the hidden Used marker can
    /// still be found. The helper returns the first Transform with that exact name, or null.
    /// </summary>
    private static Transform Child(Component root, string name) =>
        root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    /// <summary>
    /// Returns null rather than throwing when the child or its TextMeshProUGUI is missing.
    /// </summary>
    private static string Text(Component root, string name) => Child(root, name)?.GetComponent<TextMeshProUGUI>()?.text;

    /// <summary>
    /// Reuses an already registered subtype so the same key never adds a second entry. Otherwise it
    /// creates data for the key and adds it to the static SubtypeManager list, where it stays for
    /// later lookups in the same process.
    /// </summary>
    private static SubtypeData Subtype(string key)
    {
        var found = SubtypeManager.GetSubtypeData(key);
        if (found != null) return found;
        var subtype = PluginHost.Data<SubtypeData>(key);
        subtype.key = key;
        SubtypeManager.subtypes.Add(subtype);
        return subtype;
    }

    private static CardData Unit(Game game, string characterId, int attack, int health, params string[] subtypes)
    {
        // Existing character data for the id is reused and modified. A second call with the same
        // id therefore overwrites its stats and appends its subtype keys again. The card id is
        // "card-" plus the character id, and essence upgrade ids later embed both, e.g.
        // "card-unit-alpha|unit-alpha".
        var character = game.Data.FindCharacterData(characterId) ?? PluginHost.Data<CharacterData>(characterId);
        character.attackDamage = attack;
        character.health = health;
        foreach (var key in subtypes) character.subtypeKeys.Add(Subtype(key).Key);
        var card = PluginHost.Data<CardData>("card-" + characterId);
        card.cardType = CardType.Monster;
        card.spawnCharacterData = character;
        game.Data.characterDatas.Add(character);
        game.Data.cardDatas.Add(card);
        return card;
    }

    /// <summary>
    /// Returns the new CardState. Tests compare these by reference, so two deck entries from one
    /// CardData stay distinct.
    /// </summary>
    private static CardState AddToDeck(Game game, CardData card) =>
        game.Save.AddCardToDeck(card, null, false, 0, false, false, false, false, false);

    /// <summary>The deck screen the game shows for card picks, with its instruction labels.</summary>
    private static DeckScreen DeckScreen(Game game)
    {
        // The instruction labels are created and parented by hand because the external provider
        // test reads the description label's text for the essence preview. Registering under
        // ScreenName.Deck is what lets the temple's centre plaque open this screen.
        var deck = game.Add<DeckScreen>();
        deck.Initialize(game.Screens, game.Save, null);
        deck.instructionsTitleLabel = new GameObject("title").AddComponent<TextMeshProUGUI>();
        deck.instructionsDescriptionLabel = new GameObject("body").AddComponent<TextMeshProUGUI>();
        deck.instructionsTitleLabel.transform.SetParent(deck.transform, false);
        deck.instructionsDescriptionLabel.transform.SetParent(deck.transform, false);
        game.Screens.RegisterScreen(ScreenName.Deck, deck);
        return deck;
    }

    /// <summary>
    /// Calls the button's onClick handlers directly. A missing child makes Child return null, so
    /// the GetComponent call throws instead of failing quietly.
    /// </summary>
    private static void Press(Component root, string name) =>
        Child(root, name).GetComponent<GameUISelectableButton>().onClick.Invoke();

    /// <summary>Picks the deck screen's card of the given unit and confirms it.</summary>
    private static void Pick(DeckScreen deck, CardState card)
    {
        // Cards are matched by reference to the offered CardStates. The order of focus, then
        // select, then confirm mirrors player input, and focusing is what fills the description
        // label that the provider test reads.
        int index = deck.cardInfos.FindIndex(info => info.cardState == card);
        Assert.True(index >= 0, "the card is offered");
        deck.HandleCardFocusInput(index);
        deck.SelectCard(index);
        deck.ConfirmSelectedCard();
    }

    /// <summary>From the map: a unit temple's room opened at 1.0.0 and its centre plaque pressed.</summary>
    private static MapScreen OpenUnitTemple(Game game)
    {
        // The node sits at location 1.0.0, so its room logs "at 1.0.0" and a fusion here writes
        // the claim "tch.divinewar.service.v3=1.0.0.unit-main".
        var map = Map(game);
        var node = Node(game, map.transform, "tch.divinewar.temple.v2.Unit.0", new RewardState.Location(1, 0, 0));
        map.ApplyScreenInput(null, node, InputManager.Controls.Clicked);
        Press(map, "Central synthesis service");
        return map;
    }

    /// <summary>The fusion: the donor's essence into the recipient, from the unit temple at 1.0.0.</summary>
    private static CardState Fuse(Game game, DeckScreen deck, CardState donor, CardState recipient)
    {
        // The donor is picked first and the recipient second. The assertion confirms that the
        // donor card has left the deck, and the recipient is returned for further checks.
        OpenUnitTemple(game);
        Pick(deck, donor);
        Pick(deck, recipient);
        Assert.DoesNotContain(donor, game.Save.GetDeckState());
        return recipient;
    }

    // Temple map nodes: the node type from its id, its art, its tooltip and its Used marker.
    [Fact]
    public void TempleNodesResolveFromTheirIdsAndShowTheirArt()
    {
        var game = PluginHost.NewGame();
        var data = RegionRun(game);
        // A v2 id carries the temple kind and a number, and it resolves to a TempleNodeData of
        // that kind.
        var spell = Assert.IsType<TempleNodeData>(game.Data.FindMapNodeData("tch.divinewar.temple.v2.Spell.1"));
        Assert.Equal(TempleKind.Spell, spell.Kind);
        // Repeating the same lookup must return the very same object, not a new copy.
        Assert.Same(spell, game.Data.FindMapNodeData("tch.divinewar.temple.v2.Spell.1"));
        // The older v1 id form still resolves, and it resolves as a Unit temple.
        Assert.Equal(TempleKind.Unit, Assert.IsType<TempleNodeData>(game.Data.FindMapNodeData("tch.divinewar.temple.v1.0")).Kind);
        Assert.Equal(TempleKind.Boon, Assert.IsType<TempleNodeData>(game.Data.FindMapNodeData("tch.divinewar.temple.v2.Boon.0")).Kind);
        // Ids the nodes don't own fall through to the native lookup, which has none.
        Assert.Null(game.Data.FindMapNodeData("tch.divinewar.temple.v2.Spell.-1"));
        // An unknown kind in an otherwise valid v2 id also falls through to the native lookup and
        // gives null.
        Assert.Null(game.Data.FindMapNodeData("tch.divinewar.temple.v2.Shrine.0"));
        Assert.Equal(DivineText.Get("node.sanctuary"), spell.GetTooltipTitle());
        Assert.NotNull(spell.GetMapIcon());
        Assert.NotNull(spell.GetMinimapIcon());

        // On the map, a temple node shows its own art and stone base and hides the native icon.
        // Its Used marker already carries the localized text but starts inactive.
        var map = Map(game);
        var ui = Node(game, map.transform, "tch.divinewar.temple.v2.Spell.1", new RewardState.Location(2, 0, 0));
        Assert.True(Child(ui, "DivineTempleMapArt").gameObject.activeSelf);
        Assert.True(Child(ui, "DivineTempleStoneBase").gameObject.activeSelf);
        Assert.False(ui.icon.gameObject.activeSelf);
        var used = Child(ui, "DivineTempleUsedMarker");
        Assert.Equal(DivineText.Get("common.used"), used.GetComponent<TextMeshProUGUI>().text);
        Assert.False(used.gameObject.activeSelf);

        // Claimed, but the run is still at the node's distance: not yet shown as used.
        data.regionRunDefeatedBosses.Add("tch.divinewar.service.v3=2.0.0.spell-main");
        // The claim key is the service prefix, then the node location, then the plaque, here
        // "=2.0.0.spell-main". The node is at distance 2, so the marker stays hidden until the
        // run's distance moves past it to 3.
        ui.RefreshState(new MapNodeUI.RefreshStateData { saveManager = game.Save });
        Assert.False(used.gameObject.activeSelf);
        data.runState.SetDistance(3);
        ui.RefreshState(new MapNodeUI.RefreshStateData { saveManager = game.Save });
        Assert.True(used.gameObject.activeSelf);

        // The same node object reused for a native node hides the temple art.
        ui.Set(ScriptableObject.CreateInstance<MapNodeData>(), new RewardState.Location(3, 0, 0), null, game.Save);
        Assert.False(Child(ui, "DivineTempleMapArt").gameObject.activeSelf);
        Assert.False(Child(ui, "DivineTempleUsedMarker").gameObject.activeSelf);
    }

    // The temple/sanctuary service room opens from the map node, blocks map input and closes on the close input.
    [Theory]
    [InlineData("tch.divinewar.temple.v2.Unit.0", "Unit")]
    [InlineData("tch.divinewar.temple.v2.Spell.0", "Spell")]
    public void ServiceRoomOpensFromTheMapAndBlocksMapInput(string id, string kind)
    {
        var game = PluginHost.NewGame();
        var data = RegionRun(game, shards: 7);
        var map = Map(game);
        var at = new RewardState.Location(1, 0, 0);
        var node = Node(game, map.transform, id, at);
        // The Boon temple next to the tested node is used directly from the map, with no room:
        // clicking it writes "service.v3=1.0.1.boon". This lets the test show whether map input
        // got through.
        var other = Node(game, map.transform, "tch.divinewar.temple.v2.Boon.0", new RewardState.Location(1, 0, 1));

        // The click is reported as handled, and the room opens on the map.
        Assert.True(map.ApplyScreenInput(null, node, InputManager.Controls.Clicked));

        var room = map.GetComponent<DivineTempleServiceUI>();
        Assert.True(room.IsVisible);
        Assert.NotNull(Child(map, "Divine service room"));
        Assert.NotNull(Child(map, "Left stone service"));
        Assert.NotNull(Child(map, "Right stone service"));
        Assert.NotNull(Child(map, "Central synthesis service"));
        // The room shows the run's shard marker as a count over the threshold: 7 stored shards
        // read "7/" plus finalBossShardThreshold.
        Assert.Equal("7/" + Plugin.Settings.finalBossShardThreshold, Text(map, "Shard total"));
        // Opening a room records its location as seen, "templeSeen.v2=1.0.0", without claiming any
        // service.
        Assert.Contains("tch.divinewar.templeSeen.v2=1.0.0", data.regionRunDefeatedBosses);
        Assert.True(PluginHost.Logged("Divine service room opened: " + kind + " at 1.0.0"));
        // Viewed at its own distance, a Unit or Spell temple is not yet shown as used.
        node.RefreshState(new MapNodeUI.RefreshStateData { saveManager = game.Save });
        Assert.False(Child(node, "DivineTempleUsedMarker").gameObject.activeSelf);

        // While the room is open, input on another node is swallowed.
        Assert.True(map.ApplyScreenInput(null, other, InputManager.Controls.Clicked));
        Assert.DoesNotContain("tch.divinewar.service.v3=1.0.1.boon", data.regionRunDefeatedBosses);
        // Swallowed input also leaves gold untouched.
        Assert.Equal(0, data.GetGold());

        // Cancel closes the room. The component is removed and the room's objects are destroyed,
        // so both lookups return null.
        Assert.True(map.ApplyScreenInput(null, null, InputManager.Controls.Cancel));
        Assert.Null(map.GetComponent<DivineTempleServiceUI>());
        Assert.Null(Child(map, "Divine service room"));
        // With the room gone, the map handles input again.
        Assert.True(map.ApplyScreenInput(null, other, InputManager.Controls.Clicked));
        Assert.Contains("tch.divinewar.service.v3=1.0.1.boon", data.regionRunDefeatedBosses);
    }

    // Essence fusion from the unit temple's centre plaque: a donor unit into a recipient, shards, the claim.
    [Fact]
    public void EssenceFusionMovesTheDonorIntoTheRecipient()
    {
        var game = PluginHost.NewGame();
        var data = RegionRun(game, shards: 3);
        var deckScreen = DeckScreen(game);
        var alpha = AddToDeck(game, Unit(game, "unit-alpha", 10, 20));
        var beta = AddToDeck(game, Unit(game, "unit-beta", 4, 6));
        var champion = Unit(game, "champion-alpha", 9, 9);
        // A champion unit is in the deck but must not be offered as a donor.
        champion.spawnCharacterData.isChampion = true;
        AddToDeck(game, champion);
        var map = OpenUnitTemple(game);

        // The donor pick lists the units but not the champion; leaving it takes nothing.
        Assert.True(game.Screens.GetScreenActive(ScreenName.Deck));
        Assert.Equal(new[] { alpha, beta }, deckScreen.cardInfos.Select(info => info.cardState));
        // Closing the screen before any pick leaves the deck at three cards and the shards at
        // three. The centre plaque stays available and keeps its service name.
        deckScreen.Close();
        Assert.Equal(3, game.Save.GetDeckState().Count);
        Assert.Equal(3, DivineRunState.GetShards(game.Save));
        Assert.Equal(DivineText.Get("service.unitEssenceFusion"), Text(Child(map, "Central synthesis service"), "Service name"));

        Press(map, "Central synthesis service");
        Pick(deckScreen, alpha);
        // After the donor pick, the recipient list drops the donor; the champion is still not
        // offered, which leaves only beta.
        Assert.Equal(new[] { beta }, deckScreen.cardInfos.Select(info => info.cardState));
        Pick(deckScreen, beta);

        Assert.DoesNotContain(alpha, game.Save.GetDeckState());
        var upgrade = Assert.Single(beta.GetCardStateModifiers().GetCardUpgrades());
        Assert.StartsWith("tch.divinewar.essence.v3|card-unit-alpha|unit-alpha|", upgrade.GetCardUpgradeDataId());
        // Fused stats are the donor's base stats times essenceOneSizeStatRatio, rounded half to
        // even. With a ratio of 0.25, for instance, attack 10 gives 2.5, which rounds to 2, and
        // health 20 gives 5.
        double ratio = Plugin.Settings.essenceOneSizeStatRatio;
        Assert.Equal((int)Math.Round(10 * ratio, MidpointRounding.ToEven), upgrade.GetAttackDamage());
        Assert.Equal((int)Math.Round(20 * ratio, MidpointRounding.ToEven), upgrade.GetAdditionalHP());
        // Each fusion adds shardsPerFusion to the stored count, and the marker string is rewritten
        // with the new total.
        int shards = 3 + Plugin.Settings.shardsPerFusion;
        Assert.Contains("tch.divinewar.shards=" + shards, data.regionRunDefeatedBosses);
        Assert.Contains("tch.divinewar.service.v3=1.0.0.unit-main", data.regionRunDefeatedBosses);
        Assert.True(PluginHost.Logged("Essence committed: card-unit-beta, shards=" + shards));
        // The commit also writes the region save file to disk.
        Assert.True(File.Exists(SaveManager.GetGameSavePath(SaveSlot.RegionSaveName)));
        // Back in the room, the centre plaque is used up.
        Assert.Equal(DivineText.Get("common.used"), Text(Child(map, "Central synthesis service"), "Service name"));
        Assert.False(Child(map, "Central synthesis service").GetComponent<GameUISelectableButton>().interactable);
    }

    // Rules: one essence per unit. A fused unit is neither offered as a donor nor accepted as a recipient.
    [Fact]
    public void FusedUnitTakesNoSecondEssence()
    {
        var game = PluginHost.NewGame();
        var data = RegionRun(game);
        var deckScreen = DeckScreen(game);
        var alphaCard = Unit(game, "unit-alpha", 10, 20);
        var betaCard = Unit(game, "unit-beta", 4, 6);
        var alpha = AddToDeck(game, alphaCard);
        var fused = AddToDeck(game, betaCard);
        // Gamma and delta share card data with alpha and beta. This shows that the one-essence
        // rule follows each CardState, not the CardData.
        var gamma = AddToDeck(game, alphaCard);
        var delta = AddToDeck(game, betaCard);
        Fuse(game, deckScreen, alpha, fused);

        var map = Map(game);
        // A second Unit temple at 2.0.0, so a successful fusion here claims "2.0.0.unit-main"
        // rather than the first temple's claim.
        var node = Node(game, map.transform, "tch.divinewar.temple.v2.Unit.1", new RewardState.Location(2, 0, 0));
        map.ApplyScreenInput(null, node, InputManager.Controls.Clicked);
        Press(map, "Central synthesis service");
        // The fused card is left out of the donor list.
        Assert.Equal(new[] { gamma, delta }, deckScreen.cardInfos.Select(info => info.cardState));
        Pick(deckScreen, gamma);
        // During the recipient pick, the fused card reports MaxUpgradeCount as its disabled
        // reason, while its unfused twin reports None.
        Assert.Equal(CardState.UpgradeDisabledReason.MaxUpgradeCount, fused.CurrentDisabledReason);
        Assert.Equal(CardState.UpgradeDisabledReason.None, delta.CurrentDisabledReason);
        Pick(deckScreen, fused);

        // Confirming the fused card anyway is rejected with the invalid-recipient text. Nothing is
        // consumed and no claim is written.
        Assert.True(PluginHost.Logged("Essence application rejected: " + DivineText.Get("essence.invalidRecipient")));
        Assert.Contains(gamma, game.Save.GetDeckState());
        Assert.Single(fused.GetCardStateModifiers().GetCardUpgrades());
        Assert.DoesNotContain("tch.divinewar.service.v3=2.0.0.unit-main", data.regionRunDefeatedBosses);
        // The screen stays open for another pick.
        Pick(deckScreen, delta);
        Assert.DoesNotContain(gamma, game.Save.GetDeckState());
        Assert.Contains("tch.divinewar.service.v3=2.0.0.unit-main", data.regionRunDefeatedBosses);
    }

    /// <summary>An outside plugin's essence provider: it answers every unit with the upgrade it was given.</summary>
    private sealed class Provider : IExternalEssenceProvider
    {
        /// <summary>
        /// Upgrade must be set before Query or Restore is called, or Answer throws. The counters
        /// let tests check that the plugin really asked this provider.
        /// </summary>
        internal CardUpgradeData Upgrade;
        internal int Queries, Restores;

        public ExternalEssenceResult Query(CharacterData character, CardState card) { Queries++; return Answer(); }

        public ExternalEssenceResult Restore(ExternalEssenceSource source) { Restores++; return Answer(); }

        private ExternalEssenceResult Answer() => new(ExternalEssenceStatus.Available, Upgrade.GetID(), Upgrade);
    }

    /// <summary>
    /// The only provider id that Register accepts. Any other id throws ArgumentException.
    /// </summary>
    private const string AdapterId = "tch.mt2.divinewar.conductoradapter";

    // An outside provider registered under the one allowed id supplies the essence of a non-official unit.
    [Fact]
    public void ExternalProviderSuppliesTheEssenceOfANonOfficialUnit()
    {
        var game = PluginHost.NewGame();
        RegionRun(game);
        var deckScreen = DeckScreen(game);
        var donor = AddToDeck(game, Unit(game, "modded-lancer", 5, 5));
        var recipient = AddToDeck(game, Unit(game, "unit-beta", 4, 6));
        var upgrade = PluginHost.Data<CardUpgradeData>("mod.lancer.essence");
        upgrade.bonusDamage = 3;
        upgrade.bonusHP = 4;
        upgrade.costReduction = 1;
        var provider = new Provider { Upgrade = upgrade };
        // Registering under any other id is refused before anything is stored.
        Assert.Throws<ArgumentException>(() => ExternalEssenceProviders.Register("other.provider", provider));
        ExternalEssenceProviders.Register(AdapterId, provider);
        try
        {
            // A second registration under the allowed id throws InvalidOperationException while
            // the first one is still registered.
            Assert.Throws<InvalidOperationException>(() => ExternalEssenceProviders.Register(AdapterId, new Provider()));
            OpenUnitTemple(game);
            // Focusing the donor fills the preview label from the provider's upgrade. bonusDamage
            // 3 shows as +3 Attack, bonusHP 4 as +4 Health, and costReduction 1 as -1 Ember.
            deckScreen.HandleCardFocusInput(deckScreen.cardInfos.FindIndex(info => info.cardState == donor));
            string preview = deckScreen.instructionsDescriptionLabel.text;
            Assert.Contains("+3<sprite name=\"Attack\">", preview);
            Assert.Contains("+4<sprite name=\"Health\">", preview);
            Assert.Contains("-1<sprite name=\"Ember\">", preview);
            Pick(deckScreen, donor);
            Pick(deckScreen, recipient);

            Assert.DoesNotContain(donor, game.Save.GetDeckState());
            var fused = Assert.Single(recipient.GetCardStateModifiers().GetCardUpgrades());
            // External essences use the v4 id. It starts with the donor card and character ids and
            // ends with the provider id and the provider's upgrade id.
            Assert.StartsWith("tch.divinewar.essence.v4|card-modded-lancer|modded-lancer|", fused.GetCardUpgradeDataId());
            Assert.EndsWith("|" + AdapterId + "|mod.lancer.essence", fused.GetCardUpgradeDataId());
            Assert.Equal(3, fused.GetAttackDamage());
            Assert.Equal(4, fused.GetAdditionalHP());
            Assert.Equal(1, fused.GetCostReduction());
            Assert.True(provider.Queries > 0);
            // A save that names the fused id asks the provider to restore its upgrade.
            Assert.Same(fused.GetCardUpgradeData(), game.Data.FindCardUpgradeData(fused.GetCardUpgradeDataId()));
            Assert.True(provider.Restores > 0);
        }
        finally
        {
            // Unregister only removes the provider instance that was registered. A different
            // instance under the same id returns false. Running this in finally keeps the registry
            // clear for other tests even when an assertion fails.
            Assert.False(ExternalEssenceProviders.Unregister(AdapterId, new Provider()));
            Assert.True(ExternalEssenceProviders.Unregister(AdapterId, provider));
        }
    }

    // Rule: which provider answers can be used (size 0 and any cost change are usable).
    [Theory]
    [InlineData(ExternalEssenceStatus.Available, 0, 0, null)]
    [InlineData(ExternalEssenceStatus.Available, 2, -1, null)]
    [InlineData(ExternalEssenceStatus.Available, -1, 0, "bonusSize")]
    [InlineData(ExternalEssenceStatus.Available, 0, int.MinValue, "costReduction")]
    [InlineData(ExternalEssenceStatus.Initializing, 0, 0, "essence.externalInitializing")]
    [InlineData(ExternalEssenceStatus.NotApplicable, 0, 0, "essence.externalMissing")]
    public void ExternalAnswersAreUsableUnlessTheyCarryWhatAFusionCannotHold(ExternalEssenceStatus status, int size, int cost, string reason)
    {
        // Unavailable returns null for a usable answer and a localized reason otherwise. Size 0
        // and a cost change of -1 pass. A negative size is rejected naming "bonusSize",
        // int.MinValue cost is rejected naming "costReduction", and the Initializing and
        // NotApplicable statuses map to their own texts.
        PluginHost.NewGame();
        var upgrade = PluginHost.Data<CardUpgradeData>("mod.rule.essence");
        upgrade.bonusSize = size;
        upgrade.costReduction = cost;
        string result = ExternalEssenceUpgrade.Unavailable(new ExternalEssenceResult(status, "mod.rule.essence", upgrade));
        // Reasons starting with "essence." are text keys compared directly. Any other reason is a
        // field name inserted into the unsupported-answer message.
        if (reason == null) Assert.Null(result);
        else if (reason.StartsWith("essence.")) Assert.Equal(DivineText.Get(reason), result);
        else Assert.Equal(DivineText.Format("essence.externalUnsupported", reason), result);
    }

    // A fused unit survives a reload of its save and shows what it gained: stats, subtypes and banner.
    [Fact]
    public void FusedUnitSurvivesAReloadAndShowsItsGains()
    {
        var game = PluginHost.NewGame();
        var data = RegionRun(game);
        var deckScreen = DeckScreen(game);
        // The donor brings Imp and BannerUnit subtypes, and the recipient has only Mech. The
        // banner and subtype checks below can pass only through the essence.
        var donor = AddToDeck(game, Unit(game, "unit-alpha", 10, 20, "SubtypesData_Imp", "SubtypesData_BannerUnit"));
        var recipient = Fuse(game, deckScreen, donor, AddToDeck(game, Unit(game, "unit-beta", 4, 6, "SubtypesData_Mech")));
        var before = Assert.Single(recipient.GetCardStateModifiers().GetCardUpgrades());
        // A run under way after a battle, saved; then the picker's Continue loads it again from the file.
        data.SetGameSequence(SaveData.GameSequence.REWARD);
        game.Save.Save(true, false);
        SaveSlot.RegionMenuResult? result = null;
        // The answer passed to the callback is captured. CanContinue means every upgrade named in
        // the saved deck could be resolved.
        SaveSlot.OpenMenu(game.Save, DivineRunMode.DivineRegion, RunType.RunRegion, (_, answer) => result = answer);
        Assert.Equal(SaveSlot.RegionMenuResult.CanContinue, result);
        // Once the menu has reopened the slot from the file, the active data is a new SaveData
        // object, so what follows reads the reloaded run.
        Assert.NotSame(data, DivineRunState.ActiveData(game.Save));
        game.Save.ContinueRunWithReplay(RunType.RunRegion, "", null, false);

        var card = Assert.Single(game.Save.loadedDeck);
        var after = Assert.Single(card.GetCardStateModifiers().GetCardUpgrades());
        Assert.Equal(before.GetCardUpgradeDataId(), after.GetCardUpgradeDataId());
        // The reloaded upgrade id resolves through FindCardUpgradeData to the very data object the
        // card holds.
        Assert.Same(after.GetCardUpgradeData(), game.Data.FindCardUpgradeData(after.GetCardUpgradeDataId()));
        Assert.Equal((before.GetAttackDamage(), before.GetAdditionalHP()), (after.GetAttackDamage(), after.GetAdditionalHP()));

        string typeLine = "";
        card.GetCardTypeCardText(ref typeLine);
        // The type line lists the recipient's own subtype first, then the donor's, with BannerUnit
        // before Imp.
        Assert.Equal("SubtypesData_Mech, SubtypesData_BannerUnit, SubtypesData_Imp", typeLine);
        var cards = new CardManager { saveManager = game.Save };
        var cardUi = game.Add<CardUI>();
        cardUi.cardManager = cards;
        // The banner root starts inactive, so its activation can only come from the BannerUnit
        // subtype gained by fusion.
        cardUi._bannerRoot = new GameObject("banner");
        cardUi._bannerRoot.SetActive(false);
        cardUi.UpdateBannerRoot(card);
        Assert.True(cardUi._bannerRoot.activeSelf);
        Assert.True(cards.IsBannerCard(card));
        Assert.True(cards.DoesCardStatePassSubtypeCheck(card, Subtype("SubtypesData_Imp")));
        // A subtype that neither unit had fails the check.
        Assert.False(cards.DoesCardStatePassSubtypeCheck(card, Subtype("SubtypesData_Dragon")));
        var unit = game.Add<CharacterState>();
        unit.spawnerCard = card;
        // A character spawned from the reloaded card reports the same three subtypes in the same
        // order as the card's type line.
        unit.InitialSetup(new CharacterState.CharacterStateSetup { characterData = card.GetSpawnCharacterData(), allGameManagers = game.Managers });
        Assert.Equal(new[] { "SubtypesData_Mech", "SubtypesData_BannerUnit", "SubtypesData_Imp" }, unit.GetSubtypes().Select(s => s.Key));
    }

    // A fused unit with a save whose essence id cannot be rebuilt: the picker refuses to continue it.
    [Fact]
    public void SaveWithAnUnreadableEssenceIsNotContinued()
    {
        var game = PluginHost.NewGame();
        var data = RegionRun(game);
        var card = AddToDeck(game, Unit(game, "unit-beta", 4, 6));
        var broken = new CardUpgradeState();
        // The upgrade data's id has the essence prefix but fields the plugin cannot rebuild.
        // Attaching it and saving a run in its reward step produces a save whose upgrade cannot be
        // restored.
        broken.Setup(PluginHost.Data<CardUpgradeData>("tch.divinewar.essence.v3|card-unit-alpha|unit-alpha|x|0|0|0|0|"), false, false);
        card.GetCardStateModifiers().AddUpgrade(broken, null);
        data.SetGameSequence(SaveData.GameSequence.REWARD);
        game.Save.Save(true, false);

        SaveSlot.RegionMenuResult? result = null;
        SaveSlot.OpenMenu(game.Save, DivineRunMode.DivineRegion, RunType.RunRegion, (_, answer) => result = answer);

        // The picker refuses to continue the run, and BlockedReason names the unresolvable upgrade
        // id.
        Assert.Equal(SaveSlot.RegionMenuResult.DependenciesMissing, result);
        Assert.Equal(DivineText.Format("menu.missingUpgrade", broken.GetCardUpgradeDataId()), SaveSlot.BlockedReason(game.Save));
    }

    /// <summary>
    /// The order matters. Config entries take their index from each name's position, the extra
    /// fields further down align with it, and the fired list must match it exactly.
    /// </summary>
    private static readonly string[] EffectClasses =
    {
        "EssenceChompEffect", "EssenceFeedBuffsEffect", "EssenceFeedStatsEffect", "EssenceSummonCardlessEffect",
        "EssenceSummonDeckUnitEffect", "EssenceSummonSpikedriverEffect", "EssencePostCombatStatsEffect",
        "EssencePyregelGrowthEffect", "EssenceRandomGraftEffect",
    };

    // An essence entry names each effect class in its ability's effects; the fused unit's ability fires each.
    [Fact]
    public void EssenceEffectClassesNamedByDataFireInBattle()
    {
        var game = PluginHost.NewGame();
        RegionRun(game);
        var deckScreen = DeckScreen(game);
        var template = PluginHost.Data<CardData>("ability-hydra");
        template.isUnitAbility = true;
        // The ability template gets one blank effect per class, matching the index each config
        // entry carries.
        foreach (var _ in EffectClasses) template.effects.Add(new CardEffectData());
        var statsTemplate = PluginHost.Data<CardUpgradeData>("upgrade-feed-template");
        var spike = Unit(game, "spike-minion", 1, 1);
        var gear = PluginHost.Data<CardData>("card-gear");
        game.Data.cardDatas.AddRange(new[] { template, gear });
        game.Data.cardUpgradeDatas.Add(statsTemplate);
        var donor = AddToDeck(game, Unit(game, "unit-alpha", 10, 20));
        var recipient = AddToDeck(game, Unit(game, "unit-beta", 4, 6));
        // Extra JSON fields for each effect, aligned by position with EffectClasses; an empty
        // string adds nothing. For example, position 6, EssencePostCombatStatsEffect, gets amount
        // 2 and additionalAmount 3, which later appear as +2 attack and +3 health.
        var extra = new[]
        {
            "\"amount\":2", "", "\"upgradeId\":\"upgrade-feed-template\"", "\"characterId\":\"unit-beta\"", "",
            "\"cardId\":\"card-spike-minion\"", "\"amount\":2,\"additionalAmount\":3", "", "\"poolCardIds\":[\"card-gear\"]",
        };
        // Each entry reads like {"index":0,"effect":"DivineWar.EssenceChompEffect,
        // DivineWar","amount":2}, naming its effect class by assembly-qualified type name.
        string effects = string.Join(",", EffectClasses.Select((name, i) =>
            "{\"index\":" + i + ",\"effect\":\"DivineWar." + name + ", DivineWar\"" + (extra[i].Length > 0 ? "," + extra[i] : "") + "}"));
        // The catalog is fed a jsonc file placed in a config folder next to the plugin assembly.
        // The leading comment line is part of the file content.
        string config = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "config");
        string file = Path.Combine(config, "essences.reviewed.jsonc");
        Directory.CreateDirectory(config);
        File.WriteAllText(file, "// reviewed essences\n{\"schema\":\"divine-essence-1\",\"entries\":[{\"cardId\":\"card-unit-alpha\"," +
            "\"characterId\":\"unit-alpha\",\"reviewed\":true,\"nativeMechanics\":false,\"bonusAttack\":1,\"bonusHealth\":2," +
            "\"abilityTemplateId\":\"ability-hydra\",\"abilityEffects\":[" + effects + "]}]}");
        // The catalog's private entries dictionary is read through reflection so the finally block
        // can empty it.
        var entries = (IDictionary)AccessTools.Field(typeof(EssenceCatalog), "entries").GetValue(Plugin.Essences);
        try
        {
            Plugin.Essences.LoadAdjacentConfig();
            Assert.True(PluginHost.Logged("Loaded 1 essence definitions."));
            Fuse(game, deckScreen, donor, recipient);
            var upgrade = Assert.Single(recipient.GetCardStateModifiers().GetCardUpgrades()).GetCardUpgradeData();
            var ability = upgrade.GetUnitAbilityUpgrade();
            Assert.StartsWith("tch.divinewar.essence.ability.v1|", ability.GetID());
            Assert.Same(ability, game.Data.FindCardData(ability.GetID()));

            // A battle: one floor with room for summons, the fused unit, a victim and a feeder.
            var managers = game.Managers;
            var room = game.Add<RoomState>();
            // Eight monster spawn points leave room for the three units spawned below plus three
            // summons.
            for (int i = 0; i < 8; i++) room.spawnPoints.Add(new SpawnPoint { roomOwner = room, team = Team.Type.Monsters });
            var combat = managers.combatManager = new CombatManager { allGameManagers = managers };
            var rooms = managers.roomManager = new RoomManager { rooms = { room }, roomUI = game.Add<RoomUI>() };
            var monsters = managers.monsterManager = new MonsterManager { allGameManagers = managers, saveManager = game.Save, roomManager = rooms };
            managers.statusEffectManager = new StatusEffectManager();
            managers.statusEffectManager.allStatusEffectsData.statusEffectDatas.Add(
                new StatusEffectData { statusId = "armor", displayCategory = StatusEffectData.DisplayCategory.Positive });
            managers.cardManager = new CardManager { saveManager = game.Save, relicManager = game.Relics };
            // Each spawn runs CreateMonsterState through PluginHost.Drain and returns the newest
            // active monster. The fused unit, the victim and the feeder therefore take monster
            // slots 0, 1 and 2.
            CharacterState Spawn(CardData card, CardState spawner)
            {
                PluginHost.Drain(monsters.CreateMonsterState(card.spawnCharacterData, spawner, 0, null, SpawnMode.Summoned, null, null,
                    false, null, null, null, false, null, false, null));
                return monsters.activeMonsters.Last();
            }
            var unit = Spawn(recipient.cardData, recipient);
            unit.characterUI = game.Add<CharacterUI>();
            var victim = Spawn(donor.cardData, null);
            var feeder = Spawn(donor.cardData, null);
            unit.lastFeederCharacter = feeder;
            // The unit's 3 armor is what the feed-buffs effect is later seen to pass to the
            // feeder.
            unit.AddStatusEffect("armor", 3, null);
            // The feeder's 4 pyregel stacks are the source of the unit's +4 from pyregel growth.
            feeder.AddStatusEffect("pyregel", 4, null);

            var abilityCard = new CardState(ability, game.Save, false, false);
            var fired = new List<string>();
            // Each effect is fired in order against the fused unit. Chomp targets the victim and
            // every other effect targets the feeder, and a failure callback throws naming the
            // class that failed.
            foreach (var effect in abilityCard.GetEffectStates())
            {
                string name = effect.GetCardEffect()?.GetType().Name;
                fired.Add(name);
                var parameters = new CardEffectParams { selfTarget = unit, playedCard = abilityCard };
                parameters.targets.Add(name == "EssenceChompEffect" ? victim : feeder);
                PluginHost.Drain(combat.FireCardEffectInternal(effect, parameters, () => throw new InvalidOperationException(name + " failed its test")));
            }
            Assert.Equal(EffectClasses, fired);

            // Chomp: the victim is eaten, the popup shows, and two feedings fire.
            Assert.False(victim.IsAlive);
            Assert.Contains(DivineText.ForLanguage("essence.chomp.cast", DivineText.CurrentLanguage), unit.notifications);
            Assert.Equal(2, combat.firedTriggers.Count(t => t.character == unit && t.trigger == CharacterTriggerData.Trigger.Feeding));
            Assert.Equal(2, combat.appliedCardTriggers.Count(t => t == CardTriggerType.EnemyConsumed));
            // Feed buffs and feed stats reach the feeder.
            Assert.Equal(3, feeder.GetStatusEffectStacks("armor"));
            var fed = Assert.Single(feeder.appliedUpgrades);
            Assert.Equal((4, 6), (fed.GetAttackDamage(), fed.GetAdditionalHP()));
            // Three summons: the cardless one, a deck unit and the spike minion.
            var summoned = monsters.activeMonsters.Skip(3).ToList();
            Assert.Equal(new[] { "unit-beta", "unit-beta", "spike-minion" }, summoned.Select(c => c.GetSourceCharacterData().GetID()));
            Assert.Null(summoned[0].GetSpawnerCard());
            // The deck-unit summon gets its own spawner card, not the recipient's CardState.
            Assert.NotSame(recipient, summoned[1].GetSpawnerCard());
            // A previewed summon puts the room's spawn points back where it found them.
            int shift = room.monsterSpawnPointShift;
            game.Save.PreviewMode = true;
            var summon = abilityCard.GetEffectStates().First(effect => effect.GetCardEffect() is EssenceSummonCardlessEffect);
            PluginHost.Drain(combat.FireCardEffectInternal(summon, new CardEffectParams { selfTarget = unit, playedCard = abilityCard }, () => { }));
            game.Save.PreviewMode = false;
            Assert.Equal(shift, room.monsterSpawnPointShift);
            // Post-combat stats (+2/+3) and pyregel growth (+4) on the unit; the stats stay on its card.
            Assert.Equal(6, unit.attackBuff);
            Assert.Equal(new[] { 2, 4 }, recipient.GetTemporaryCardStateModifiers().GetAdditionalDamage());
            Assert.Equal(new[] { 3 }, recipient.GetTemporaryCardStateModifiers().GetAdditionalHP());
            // Random graft: the pool's one card is grafted on the unit's card and equipped.
            Assert.Equal("card-gear", recipient.GetCardStateModifiers().GraftedEquipmentCardState.GetCardDataID());
            Assert.Equal("card-gear", Assert.Single(unit.equipment).GetCardDataID());
        }
        finally
        {
            // The config file is deleted and the entries cleared before the reload, so the catalog
            // returns to its state without this file, even after a failed assertion.
            File.Delete(file);
            entries.Clear();
            Plugin.Essences.LoadAdjacentConfig();
        }
    }
}
