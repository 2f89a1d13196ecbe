using System;
using System.IO;
using DivineWar;
using UnityEngine;
using Xunit;

namespace DivineWar.Tests;

public class SettingsTests
{
    internal static readonly string ConfigFolder =
        Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "config");

    /// <summary>Writes config/<name> for the body, then deletes it.</summary>
    internal static void WithConfig(string name, string text, Action body)
    {
        Directory.CreateDirectory(ConfigFolder);
        string path = Path.Combine(ConfigFolder, name);
        File.WriteAllText(path, text);
        try { body(); }
        finally { File.Delete(path); }
    }

    /// <summary>P-R: the save slot bound to Divine Region, with a fresh Region run active.</summary>
    internal static SaveData RegionRun(Game game, StartingConditions conditions = null)
    {
        SaveSlot.OpenMenu(game.Save, DivineRunMode.DivineRegion, RunType.RunRegion, (_, _) => { });
        game.Save.SetActiveRunType(RunType.RunRegion);
        return game.Save.CreateNewRunSaveData(RunType.RunRegion, conditions, false);
    }

    // J-SET-1: config/mode.jsonc is loaded; a live apply during a battle keeps the enemy model until the battle ends.
    [Fact]
    public void ModeSettingsFileLoadsAndEnemyChangesWaitForBattleEnd()
    {
        var game = PluginHost.NewGame();
        var data = RegionRun(game);
        var original = Plugin.Settings;
        try
        {
            WithConfig("mode.jsonc", "// user settings\n{\"shardsPerFusion\":40,\"shardStep\":10}", () =>
                Plugin.Settings = ModeSettings.Load());
            Assert.Equal(40, Plugin.Settings.shardsPerFusion);
            Assert.Equal(10, Plugin.Settings.shardStep);

            var temple = game.Data.FindMapNodeData("tch.divinewar.temple.v2.Unit.0");
            temple.TriggerNode(new RewardState.Location(1, 0, 0), game.Save, game.Screens, null);
            Assert.Contains("40", game.Screens.dialog.contentLabel.text);

            // A live apply during a battle: the non-enemy value applies at once, the enemy model waits.
            data.SetGameSequence(SaveData.GameSequence.InBattle);
            WithConfig("mode.json", "{\"shardsPerFusion\":30,\"shardStep\":15}", () =>
                ModeSettingsRuntime.Apply(ModeSettings.Load()));
            Assert.Equal(30, Plugin.Settings.shardsPerFusion);
            Assert.True(ModeSettingsRuntime.EnemyPending);
            UnityHost.RunFrame();
            Assert.Equal(10, Plugin.Settings.shardStep);
            data.SetGameSequence(SaveData.GameSequence.REWARD);
            UnityHost.RunFrame();
            Assert.Equal(15, Plugin.Settings.shardStep);
            Assert.False(ModeSettingsRuntime.EnemyPending);

            // An invalid file is refused as a whole, so the settings in force stay.
            var before = Plugin.Settings;
            WithConfig("mode.jsonc", "{\"shardsPerFusion\":\"many\"}", () =>
                Assert.Contains("shardsPerFusion", Assert.Throws<InvalidDataException>(() => Plugin.Settings = ModeSettings.Load()).Message));
            Assert.Same(before, Plugin.Settings);
        }
        finally { Plugin.Settings = original; }
    }
}
