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
        // The game's main language source, which divine artifacts and stones register their text in.
        if (I2.Loc.LocalizationManager.Sources.Count == 0)
            I2.Loc.LocalizationManager.Sources.Add(new I2.Loc.LanguageSourceData
                { mLanguages = { new I2.Loc.LanguageData { Code = "en" }, new I2.Loc.LanguageData { Code = "zh-CN" } } });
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

    private static int ShardCount(Game game) => DivineRunState.GetShards(game.Save);

    private static TempleNodeData Node(Game game, TempleKind kind, int slot) =>
        (TempleNodeData)game.Data.FindMapNodeData(TempleNodeData.KindPrefix + kind + "." + slot);

    // J-SVC-10: a Boon node grants gold (100 in Classic, boonGold in Region) and boonShards once, claims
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

    // J-SVC-11: a Region hoard opens a RelicDraft titled node.hoard with hoardOfferCount divine artifacts; a pick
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

    // J-SVC-11: a Classic hoard without its draft reward has no offers and shows hoard.empty; closing that dialog
    // (not by its button) still continues the map (GAPS C14).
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
}
