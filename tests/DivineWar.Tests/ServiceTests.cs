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
}
