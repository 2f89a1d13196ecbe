using System.Linq;
using DivineWar;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace DivineWar.Tests;

public class SeedHistoryTests
{
    /// <summary>Fights and wins battles 1..count of the active Region run, as the game does.</summary>
    private static void WinBattles(Game game, int count)
    {
        var heroes = new HeroManager { saveManager = game.Save, allGameManagers = game.Managers };
        game.Managers.heroManager = heroes;
        for (int battle = 1; battle <= count; battle++)
        {
            game.Save.GetRunState().SetDistance(battle);
            game.Save.SetGameSequence(SaveData.GameSequence.BeginNewBattle, false);
            heroes.SetSpawnPattern(new SpawnPatternData());
            game.Save.LoadScenario();
            game.Save.BattleComplete(3, 4);
        }
    }

    private static T Label<T>(Game game, string name) where T : Component
    {
        var owner = game.Add<T>(name);
        var text = new GameObject(name + " label").AddComponent<TextMeshProUGUI>();
        game.Objects.Add(text.gameObject);
        AccessTools.Field(typeof(T), typeof(T) == typeof(CurrencyScoreRow) ? "label" : "runTypeLabel").SetValue(owner, text);
        return owner;
    }

    // J-HIST-1: a finished Region run is marked, scored with its shards, kept in history and labelled.
    [Fact]
    public void FinishedDivineRunIsMarkedScoredAndLabelledInHistory()
    {
        var game = PluginHost.NewGame();
        var data = SettingsTests.RegionRun(game);
        WinBattles(game, 5);
        DivineRunState.AddShards(game.Save, 30);
        data.score = 1000;

        var metrics = DivineRunState.GetMarkers(data).Single(marker => marker.StartsWith("tch.divinewar.historyMetrics="));
        var report = DivineHistoryStorage.Parse(metrics.Substring("tch.divinewar.historyMetrics=".Length));
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, report.battles.Select(battle => battle.ordinal));
        Assert.All(report.battles, battle => Assert.True(battle.completed && battle.won && battle.turns == 3));

        var run = game.Save.CreateRunAggregateData();
        Assert.Equal("tch.divinewar.history.v1", run.GetChallengeId());
        Assert.Equal(1000 + 30 * 14, run.GetScore());

        var entry = new RunHistoryDataJson().AddRun(run);
        Assert.Contains("\"divineWarHistory\"", entry.runDataJson);
        var loaded = entry.GetRun();
        var row = Label<RunHistoryEntryUI>(game, "row");
        row.Set(loaded);
        Assert.Equal(DivineText.Get("mode.title"), row.runTypeLabel.text);
        var details = Label<RunSummaryDetailsUI>(game, "details");
        details.goldScoreRow = Label<CurrencyScoreRow>(game, "gold");
        details.goldScoreRow.label.text = "1420";
        details.Set(loaded);
        Assert.Equal(DivineText.Get("mode.title"), details.runTypeLabel.text);
        Assert.EndsWith(DivineText.Format("result.shardScoreSuffix", 420), details.goldScoreRow.label.text);
        Assert.Contains("30", details.goldScoreRow.label.text);
        var kept = DivineHistoryStorage.Get(loaded);
        Assert.Equal((30, 420, 5), (kept.finalShards, kept.shardScore, kept.battles.Count));
        // A report field that was never set (no seed was captured) reads back as null, not as text.
        Assert.Null(kept.seedCode);
    }

    /// <summary>P-C: the save slot bound to Classic Divine, with a fresh Classic run active and saved.</summary>
    internal static SaveData ClassicRun(Game game, StartingConditions conditions = null)
    {
        SaveSlot.OpenMenu(game.Save, DivineRunMode.DivineClassic, RunType.Normal, (_, _) => { });
        game.Save.SetActiveRunType(RunType.Normal);
        var data = game.Save.CreateNewRunSaveData(RunType.Normal, conditions, false);
        game.Save.Save(true, false);
        return data;
    }

    // J-HIST-1 branches: a Classic run is labelled and scored as Classic; a native run with souls and an entry whose
    // stored metrics are broken are left as the game made them.
    [Fact]
    public void HistoryRulesForClassicNativeAndBrokenMetrics()
    {
        var game = PluginHost.NewGame();
        var classic = ClassicRun(game);
        classic.RecordBattleComplete(2, 2);
        classic.RecordBattleComplete(2, 2);
        DivineRunState.AddShards(game.Save, 10);
        var run = game.Save.CreateRunAggregateData();
        Assert.Equal("tch.divinewar.classic.history.v1", run.GetChallengeId());
        Assert.Equal(10 * 3, run.GetScore());
        var row = Label<RunHistoryEntryUI>(game, "classic row");
        row.Set(new RunHistoryDataJson().AddRun(run).GetRun());
        Assert.Equal(DivineText.Get("mode.classic"), row.runTypeLabel.text);
        Assert.Equal(25000, DivineShardScore.Bonus(1000, 12));
        Assert.Equal(0, DivineShardScore.Bonus(-5, 3));
        Assert.Equal(int.MaxValue, DivineShardScore.Add(int.MaxValue - 1, 10, 1));

        game = PluginHost.NewGame();
        game.Save.SetActiveRunType(RunType.RunRegion);
        var native = game.Save.CreateNewRunSaveData(RunType.RunRegion, new StartingConditions { Souls = { "soul-a" } }, false);
        native.score = 500;
        run = game.Save.CreateRunAggregateData();
        Assert.Equal("", run.GetChallengeId());
        Assert.Equal(500, run.GetScore());
        var entry = new RunHistoryDataJson().AddRun(run);
        Assert.DoesNotContain("divineWarHistory", entry.runDataJson);
        row = Label<RunHistoryEntryUI>(game, "native row");
        row.Set(entry.GetRun());
        Assert.Equal("RunRegion", row.runTypeLabel.text);

        entry.runDataJson = DivineHistoryStorage.Append(entry.runDataJson, "{\"schemaVersion\":1,\"battles\":7}");
        var broken = entry.GetRun();
        Assert.True(PluginHost.Logged("Ignoring optional Divine history metrics"));
        Assert.Null(DivineHistoryStorage.Get(broken));
    }
}
