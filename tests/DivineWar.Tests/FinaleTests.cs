using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DivineWar;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DivineWar.Tests;

public class FinaleTests
{
    private const string NativeFinaleId = "9928d002-921d-402e-ae3c-ceea3dd606bb";
    private const int FinalDistance = 3;

    private static string PluginDir => Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

    /// <summary>P-C: a Classic-Divine run (four distances, the native Titan scenario at the last) with shards.</summary>
    private static Game ClassicRun(int shards, int seed = 1234)
    {
        var game = PluginHost.NewGame();
        var finale = PluginHost.Data<ScenarioData>(NativeFinaleId);
        finale.name = "Level9TrueFinalBoss_V2";
        finale.battleTrackNameData = "BattleMusic_Titans";
        finale.spawnPattern = new SpawnPatternData();
        game.Data.scenarioDatas.Add(finale);
        var balance = ScriptableObject.CreateInstance<BalanceData>();
        balance.runData = ScriptableObject.CreateInstance<RunData>();
        for (int distance = 0; distance <= FinalDistance; distance++)
            balance.runData.distances.Add(new NodeDistanceData
                { scenario = distance == FinalDistance ? finale : PluginHost.Data<ScenarioData>("battle" + distance) });
        game.Data.balanceData = balance;
        SaveSlot.OpenMenu(game.Save, DivineRunMode.DivineClassic, RunType.Normal, (_, _) => { });
        game.Save.SetActiveRunType(RunType.Normal);
        var data = game.Save.CreateNewRunSaveData(RunType.Normal, new StartingConditions { Seed = seed }, false);
        data.regionRunDefeatedBosses.Add("tch.divinewar.classic.v1");
        data.regionRunDefeatedBosses.Add("tch.divinewar.shards=" + shards);
        data.GetRunState().SetDistance(FinalDistance);
        return game;
    }

    private static List<string> Markers(Game game) => game.Save.ActiveSaveData.regionRunDefeatedBosses;

    /// <summary>Writes config/mode.json with the Titan finale on or off and reloads the settings; dispose restores.</summary>
    private static IDisposable TitanSetting(bool enabled, int musicChance = 30)
    {
        string path = Path.Combine(PluginDir, "config", "mode.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "{ \"classicTitanFinale\": { \"enabled\": " + (enabled ? "true" : "false")
            + ", \"divinityMusicChancePercent\": " + musicChance
            + ", \"shardsPerSavageryLoop\": 5, \"spellShield\": 1, \"corruption\": 1 } }");
        Plugin.Settings = ModeSettings.Load();
        return new Cleanup(() => { File.Delete(path); Plugin.Settings = ModeSettings.Load(); });
    }

    private sealed class Cleanup(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    // J-FIN-1: at the Classic finale with enough shards the Titan trial is met, the choice is frozen at
    // ShowingAgility (Titan by default, Divinity when the Titan finale is off), and the native story stays hidden.
    [Fact]
    public void ClassicFinaleChoiceIsFrozenAtShowingAgility()
    {
        var game = ClassicRun(shards: 100);
        Assert.True(game.Save.DoesMeetCriteriaForFacingTrueFinalBoss(true));
        Assert.False(game.Save.DoesMeetCriteriaForFacingTrueFinalBoss(false));
        Assert.False(game.Save.IsTitanTrialEnabled());
        game.Save.QueueTrueFinalBossStoryEvent();
        Assert.False(game.Save.ActiveSaveData.trueFinalBossStoryEventQueued);
        game.Save.GetScenarioData(FinalDistance);
        game.Save.SetGameSequence(SaveData.GameSequence.ShowingAgility, false);
        Assert.Contains("tch.divinewar.classic.finale=titan", Markers(game));
        Assert.Contains("tch.divinewar.classic.finaleStarted.v1", Markers(game));
        Assert.Single(Markers(game), marker => marker.StartsWith("tch.divinewar.classic.titanMusic="));
        Assert.True(PluginHost.Logged($"Classic finale started: Titan (distance={FinalDistance})."));

        using (TitanSetting(enabled: false))
        {
            // The frozen identity stays Titan.
            game.Save.SetGameSequence(SaveData.GameSequence.ShowingAgility, false);
            Assert.DoesNotContain("tch.divinewar.classic.finale=divinity", Markers(game));
            game = ClassicRun(shards: 150);
            game.Save.SetGameSequence(SaveData.GameSequence.ShowingAgility, false);
            Assert.Contains("tch.divinewar.classic.finale=divinity", Markers(game));
            Assert.True(PluginHost.Logged($"Classic finale started: Divinity (distance={FinalDistance})."));
        }
    }

    // J-FIN-1 (mistakes): too few shards, or not at the finale distance: no trial, no marker.
    [Fact]
    public void ClassicFinaleNeedsShardsAndTheFinalDistance()
    {
        var game = ClassicRun(shards: 99);
        Assert.False(game.Save.DoesMeetCriteriaForFacingTrueFinalBoss(true));
        game = ClassicRun(shards: 100);
        game.Save.ActiveSaveData.GetRunState().SetDistance(FinalDistance - 1);
        game.Save.SetGameSequence(SaveData.GameSequence.ShowingAgility, false);
        Assert.DoesNotContain(Markers(game), marker => marker.StartsWith("tch.divinewar.classic.finale"));
        // A native run keeps the native story event.
        game = PluginHost.NewGame();
        game.Save.SetActiveRunType(RunType.Normal);
        game.Save.CreateNewRunSaveData(RunType.Normal, null, false);
        game.Save.QueueTrueFinalBossStoryEvent();
        Assert.True(game.Save.ActiveSaveData.trueFinalBossStoryEventQueued);
    }
}
