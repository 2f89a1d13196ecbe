/*
 * Tests that the three settings files in the config folder are read, applied to a running game and
 * refused when invalid. Each test builds a game through PluginHost and starts a Region run with
 * RegionRun. The static Plugin property a test changes is saved first and restored in a finally
 * block, so other tests see the settings they expect. WithConfig keeps each file on disk only
 * while its body runs.
 */
using System;
using System.IO;
using DivineWar;
using UnityEngine;
using Xunit;

namespace DivineWar.Tests;

public class SettingsTests
{
    /// <summary>
    /// The folder beside the assembly that holds Plugin; the tests write their files here so the
    /// Load methods pick them up.
    /// </summary>
    internal static readonly string ConfigFolder =
        Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "config");

    /// <summary>Writes config/<name> for the body, then deletes it.</summary>
    internal static void WithConfig(string name, string text, Action body)
    {
        // CreateDirectory does nothing when the folder already exists, so repeated calls are
        // harmless.
        Directory.CreateDirectory(ConfigFolder);
        string path = Path.Combine(ConfigFolder, name);
        File.WriteAllText(path, text);
        // The file is deleted even when the body throws, such as a failed assertion, so no file is
        // left behind for a later Load.
        try { body(); }
        finally { File.Delete(path); }
    }

    /// <summary>P-R: the save slot bound to Divine Region, with a fresh Region run active.</summary>
    internal static SaveData RegionRun(Game game, StartingConditions conditions = null)
    {
        // The slot is bound to the Region mode first, then the run type is made active, and only
        // then is the run's save data created.
        SaveSlot.OpenMenu(game.Save, DivineRunMode.DivineRegion, RunType.RunRegion, (_, _) => { });
        game.Save.SetActiveRunType(RunType.RunRegion);
        return game.Save.CreateNewRunSaveData(RunType.RunRegion, conditions, false);
    }

    // The file config/mode.jsonc is loaded; a live apply during a battle keeps the enemy model until the battle ends.
    [Fact]
    public void ModeSettingsFileLoadsAndEnemyChangesWaitForBattleEnd()
    {
        var game = PluginHost.NewGame();
        var data = RegionRun(game);
        var original = Plugin.Settings;
        try
        {
            // The leading line comment checks that Load accepts JSON with comments.
            WithConfig("mode.jsonc", "// user settings\n{\"shardsPerFusion\":40,\"shardStep\":10}", () =>
                Plugin.Settings = ModeSettings.Load());
            Assert.Equal(40, Plugin.Settings.shardsPerFusion);
            Assert.Equal(10, Plugin.Settings.shardStep);

            var temple = game.Data.FindMapNodeData("tch.divinewar.temple.v2.Unit.0");
            temple.TriggerNode(new RewardState.Location(1, 0, 0), game.Save, game.Screens, null);
            // The temple dialog shows the shardsPerFusion value just loaded.
            Assert.Contains("40", game.Screens.dialog.contentLabel.text);

            // A live apply during a battle: the non-enemy value applies at once, the enemy model waits.
            data.SetGameSequence(SaveData.GameSequence.InBattle);
            // mode.jsonc was already deleted, so the 30 and 15 can only come from this mode.json
            // file.
            WithConfig("mode.json", "{\"shardsPerFusion\":30,\"shardStep\":15}", () =>
                ModeSettingsRuntime.Apply(ModeSettings.Load()));
            Assert.Equal(30, Plugin.Settings.shardsPerFusion);
            // shardStep is the enemy-side value, so it is held back while the sequence is
            // InBattle.
            Assert.True(ModeSettingsRuntime.EnemyPending);
            UnityHost.RunFrame();
            Assert.Equal(10, Plugin.Settings.shardStep);
            // Leaving the battle, here by moving to REWARD, lets the next frame apply the held 15
            // and clear the pending flag.
            data.SetGameSequence(SaveData.GameSequence.REWARD);
            UnityHost.RunFrame();
            Assert.Equal(15, Plugin.Settings.shardStep);
            Assert.False(ModeSettingsRuntime.EnemyPending);

            // An invalid file is refused as a whole, so the settings in force stay.
            var before = Plugin.Settings;
            // Load throws before the assignment happens, so Assert.Same finds the very same object
            // still in force.
            WithConfig("mode.jsonc", "{\"shardsPerFusion\":\"many\"}", () =>
                Assert.Contains("shardsPerFusion", Assert.Throws<InvalidDataException>(() => Plugin.Settings = ModeSettings.Load()).Message));
            Assert.Same(before, Plugin.Settings);
        }
        finally { Plugin.Settings = original; }
    }

    // The file config/divine-nodes.jsonc sets the Region boon's gold and shards and the hoard's offer count;
    // invalid rules reject the file.
    [Fact]
    public void NodeSettingsFileSetsBoonAndHoard()
    {
        var game = PluginHost.NewGame();
        RegionRun(game);
        // The game's main language source, which divine artifacts register their text in.
        if (I2.Loc.LocalizationManager.Sources.Count == 0)
            I2.Loc.LocalizationManager.Sources.Add(new I2.Loc.LanguageSourceData { mLanguages = { new I2.Loc.LanguageData { Code = "en" } } });
        // The hoard opens this draft screen, so it needs the screen manager, the relic manager and
        // its registration under RelicDraft.
        var draft = game.Add<RelicDraftScreen>();
        draft.screenManager = game.Screens;
        draft.relicManager = game.Relics;
        game.Screens.RegisterScreen(ScreenName.RelicDraft, draft);
        var original = Plugin.NodeSettings;
        try
        {
            WithConfig("divine-nodes.jsonc", "{\n  // fewer offers\n  \"boonGold\": 50, \"boonShards\": 7, \"hoardOfferCount\": 2,\n" +
                "  /* both utility nodes */ \"initialNodePool\": [\"Hoard\", \"boon\"]\n}", () =>
                Plugin.NodeSettings = DivineNodeSettings.Load());

            // The run is fresh, so the gold and shards equal exactly the boon's 50 and 7.
            Node(game, TempleKind.Boon).TriggerNode(new RewardState.Location(1, 0, 0), game.Save, game.Screens, null);
            Assert.Equal(50, game.Save.GetGold());
            Assert.Equal(7, DivineRunState.GetShards(game.Save));
            // This location is 2.1.0, which is the position the log line names.
            Node(game, TempleKind.Hoard).TriggerNode(new RewardState.Location(2, 1, 0), game.Save, game.Screens, null);
            Assert.Equal(2, draft.relics.Count);
            Assert.True(PluginHost.Logged("Divine hoard offers at 2.1.0: 2 / requested 2"));

            // Each pair is a file body and the exact message expected: a duplicate pool entry, an
            // unknown node name, a zero offer count, a wrong value type, a bad fusion distribution
            // and a root that is not an object.
            foreach (var (rules, message) in new[]
            {
                ("{\"initialNodePool\":[\"boon\",\"boon\"]}", "Invalid divine-nodes.jsonc node rules"),
                ("{\"initialNodePool\":[\"boon\",\"temple\"]}", "Invalid divine-nodes.jsonc: initialNodePool"),
                ("{\"hoardOfferCount\":0}", "Invalid divine-nodes.jsonc node rules"),
                ("{\"boonGold\":\"lots\"}", "Invalid divine-nodes.jsonc: boonGold"),
                ("{\"fusionDistributions\":[{\"unitTemples\":1,\"spellSanctuaries\":3,\"weight\":1}]}", "Invalid divine-nodes.jsonc fusion distribution"),
                ("[1]", "Invalid divine-nodes.jsonc"),
            })
                WithConfig("divine-nodes.jsonc", rules, () =>
                    Assert.Equal(message, Assert.Throws<InvalidDataException>(DivineNodeSettings.Load).Message));
            // With the last file deleted, Load falls back to its default boon gold of 100.
            Assert.Equal(100, DivineNodeSettings.Load().BoonGold);
        }
        finally { Plugin.NodeSettings = original; }
    }

    /// <summary>
    /// The node id is the kind prefix plus the kind name plus ".0"; for Boon that is KindPrefix +
    /// "Boon.0".
    /// </summary>
    private static TempleNodeData Node(Game game, TempleKind kind) =>
        (TempleNodeData)game.Data.FindMapNodeData(TempleNodeData.KindPrefix + kind + ".0");

    /// <summary>A Hud with its deck and gold counters; Initialize runs the badge patch.</summary>
    private static GameObject ShardBadge(Game game)
    {
        var hud = game.Add<Hud>("Hud");
        hud.gameObject.AddComponent<RectTransform>();
        T Counter<T>() where T : HudCountUI
        {
            // Each counter is a child of the Hud with a RectTransform and a TextMeshPro label,
            // which is what Initialize works with.
            var counter = new GameObject(typeof(T).Name, typeof(RectTransform)).AddComponent<T>();
            counter.transform.SetParent(hud.transform, false);
            counter.countLabel = counter.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            return counter;
        }
        hud.deckButton = Counter<DeckCountUI>();
        hud.goldUI = Counter<GoldUI>();
        hud.Initialize(game.Save);
        // The badge is looked up by its child name only after one frame has run.
        UnityHost.RunFrame();
        return hud.transform.Find("Divine shards badge").gameObject;
    }

    // The file config/ui-layout.jsonc moves the shard badge; an out-of-range value falls back for its key only; a
    // malformed file is refused.
    [Fact]
    public void UiLayoutFileMovesTheShardBadge()
    {
        var game = PluginHost.NewGame();
        RegionRun(game);
        var original = Plugin.UiLayout;
        try
        {
            // The first badge uses the layout in force; the second uses the loaded file, so the
            // two positions can be compared.
            var plain = ShardBadge(game);
            WithConfig("ui-layout.jsonc", "// badge only\n{\"shardBadge\":{\"x\":40,\"width\":1000,\"fontSize\":30}}", () =>
                Plugin.UiLayout = DivineUiLayoutSettings.Load());
            var moved = ShardBadge(game);

            Assert.Equal(40f, moved.transform.position.x - plain.transform.position.x, 3);
            Assert.Equal(plain.transform.position.y, moved.transform.position.y, 3);
            // The width of 1000 is out of range, so only that key falls back, to 120, while x and
            // fontSize still apply.
            Assert.Equal(120f, ((RectTransform)moved.transform).sizeDelta.x);
            Assert.Equal(30f, moved.GetComponentInChildren<TMPro.TextMeshProUGUI>().fontSize);

            // A file cut off mid-value is malformed and Load throws.
            WithConfig("ui-layout.jsonc", "{\"shardBadge\":{\"x\":", () =>
                Assert.Throws<InvalidDataException>(DivineUiLayoutSettings.Load));
        }
        finally { Plugin.UiLayout = original; }
    }
}
