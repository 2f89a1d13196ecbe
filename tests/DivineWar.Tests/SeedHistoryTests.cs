/*
 * Checks how Divine War runs are scored, kept in run history and labelled, and how their seed
 * codes are captured, copied and pasted back to start the same run. Each fact builds a game
 * through PluginHost, binds a save slot to Region or Classic mode, and plays battles through the
 * save manager. Bare UI components get their label fields set by reflection, and assertions read
 * their text. The run aggregate goes from the save into RunHistoryDataJson and back into history
 * rows, summary details, the game-over screen and run info panels. AppManager.BuildVersion and the
 * mode settings are static, so facts that change them restore them in finally blocks.
 */
using System;
using System.Linq;
using ShinyShoe;
using DivineWar;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DivineWar.Tests;

public class SeedHistoryTests
{
    /// <summary>Fights and wins battles 1..count of the active Region run, as the game does.</summary>
    private static void WinBattles(Game game, int count)
    {
        // The hero manager gets the game's save and managers and is installed in game.Managers
        // before the loop, so every battle below goes through this one instance.
        var heroes = new HeroManager { saveManager = game.Save, allGameManagers = game.Managers };
        game.Managers.heroManager = heroes;
        // Battles are numbered from 1, so a count of 5 sets distances 1 to 5, which are the
        // ordinals the first fact expects.
        for (int battle = 1; battle <= count; battle++)
        {
            game.Save.GetRunState().SetDistance(battle);
            // Each battle runs in this order: set the distance, enter BeginNewBattle, give the
            // heroes a spawn pattern, load the scenario, then complete it.
            game.Save.SetGameSequence(SaveData.GameSequence.BeginNewBattle, false);
            heroes.SetSpawnPattern(new SpawnPatternData());
            game.Save.LoadScenario();
            // The first argument, 3, is the turn count that each stored battle record later
            // reports.
            game.Save.BattleComplete(3, 4);
        }
    }

    /// <summary>
    /// Adds a T and a separate TextMeshProUGUI object, then writes the text into T's field through
    /// AccessTools. The field is "label" for CurrencyScoreRow and "runTypeLabel" for any other T,
    /// so any other T must declare runTypeLabel.
    /// </summary>
    private static T Label<T>(Game game, string name) where T : Component
    {
        var owner = game.Add<T>(name);
        var text = new GameObject(name + " label").AddComponent<TextMeshProUGUI>();
        game.Objects.Add(text.gameObject);
        AccessTools.Field(typeof(T), typeof(T) == typeof(CurrencyScoreRow) ? "label" : "runTypeLabel").SetValue(owner, text);
        return owner;
    }

    // A finished Region run is marked, scored with its shards, kept in history and labelled.
    [Fact]
    public void FinishedDivineRunIsMarkedScoredAndLabelledInHistory()
    {
        var game = PluginHost.NewGame();
        var data = SettingsTests.RegionRun(game);
        WinBattles(game, 5);
        // 30 shards are added after the battles and a score of 1000 is set, which fixes the
        // expected total below.
        DivineRunState.AddShards(game.Save, 30);
        data.score = 1000;

        // The metrics are stored as a prefixed marker string on the run, and Single requires
        // exactly one such marker.
        var metrics = DivineRunState.GetMarkers(data).Single(marker => marker.StartsWith("tch.divinewar.historyMetrics="));
        var report = DivineHistoryStorage.Parse(metrics.Substring("tch.divinewar.historyMetrics=".Length));
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, report.battles.Select(battle => battle.ordinal));
        Assert.All(report.battles, battle => Assert.True(battle.completed && battle.won && battle.turns == 3));

        var run = game.Save.CreateRunAggregateData();
        Assert.Equal("tch.divinewar.history.v1", run.GetChallengeId());
        // Region shards are worth 14 each here: 1000 + 30 × 14 = 1420.
        Assert.Equal(1000 + 30 * 14, run.GetScore());

        var entry = new RunHistoryDataJson().AddRun(run);
        // The serialized entry carries the history report under divineWarHistory, which the later
        // Get call reads back.
        Assert.Contains("\"divineWarHistory\"", entry.runDataJson);
        var loaded = entry.GetRun();
        var row = Label<RunHistoryEntryUI>(game, "row");
        row.Set(loaded);
        Assert.Equal(DivineText.Get("mode.title"), row.runTypeLabel.text);
        var details = Label<RunSummaryDetailsUI>(game, "details");
        // The gold row is preset to "1420" before Set, so the assertions check what Set appends:
        // the suffix built from 420, the shard part of the score.
        details.goldScoreRow = Label<CurrencyScoreRow>(game, "gold");
        details.goldScoreRow.label.text = "1420";
        details.Set(loaded);
        Assert.Equal(DivineText.Get("mode.title"), details.runTypeLabel.text);
        Assert.EndsWith(DivineText.Format("result.shardScoreSuffix", 420), details.goldScoreRow.label.text);
        Assert.Contains("30", details.goldScoreRow.label.text);
        var kept = DivineHistoryStorage.Get(loaded);
        // The kept report holds 30 final shards, a shard score of 420 (30 × 14) and the 5 battles.
        Assert.Equal((30, 420, 5), (kept.finalShards, kept.shardScore, kept.battles.Count));
        // A report field that was never set (no seed was captured) reads back as null, not as text.
        Assert.Null(kept.seedCode);
    }

    /// <summary>P-C: the save slot bound to Classic Divine, with a fresh Classic run active and saved.</summary>
    internal static SaveData ClassicRun(Game game, StartingConditions conditions = null)
    {
        // Binds the slot to Classic with a callback that does nothing, so the run created next is
        // a Classic Divine run.
        SaveSlot.OpenMenu(game.Save, DivineRunMode.DivineClassic, RunType.Normal, (_, _) => { });
        game.Save.SetActiveRunType(RunType.Normal);
        var data = game.Save.CreateNewRunSaveData(RunType.Normal, conditions, false);
        game.Save.Save(true, false);
        return data;
    }

    // Branches: a Classic run is labelled and scored as Classic; a native run with souls and an entry whose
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
        // Classic scoring gives 30 for 10 shards after two recorded battles, which is 3 per shard
        // in this case.
        Assert.Equal(10 * 3, run.GetScore());
        var row = Label<RunHistoryEntryUI>(game, "classic row");
        row.Set(new RunHistoryDataJson().AddRun(run).GetRun());
        Assert.Equal(DivineText.Get("mode.classic"), row.runTypeLabel.text);
        // Bonus(1000, 12) is 25000. A negative first argument gives 0, and Add saturates:
        // int.MaxValue - 1 plus 10 at weight 1 stays int.MaxValue instead of wrapping.
        Assert.Equal(25000, DivineShardScore.Bonus(1000, 12));
        Assert.Equal(0, DivineShardScore.Bonus(-5, 3));
        Assert.Equal(int.MaxValue, DivineShardScore.Add(int.MaxValue - 1, 10, 1));

        // A fresh game with no Divine slot binding, so the RunRegion run below is a native run.
        game = PluginHost.NewGame();
        game.Save.SetActiveRunType(RunType.RunRegion);
        var native = game.Save.CreateNewRunSaveData(RunType.RunRegion, new StartingConditions { Souls = { "soul-a" } }, false);
        native.score = 500;
        run = game.Save.CreateRunAggregateData();
        // A native run gets an empty challenge id and keeps its own score of 500, even with a soul
        // in its starting conditions.
        Assert.Equal("", run.GetChallengeId());
        Assert.Equal(500, run.GetScore());
        var entry = new RunHistoryDataJson().AddRun(run);
        Assert.DoesNotContain("divineWarHistory", entry.runDataJson);
        row = Label<RunHistoryEntryUI>(game, "native row");
        row.Set(entry.GetRun());
        // With no Divine label, the row shows the enum name of the run type.
        Assert.Equal("RunRegion", row.runTypeLabel.text);

        // Appends metrics whose battles field is a number rather than a list. GetRun logs and
        // ignores them instead of failing, and Get then finds no report.
        entry.runDataJson = DivineHistoryStorage.Append(entry.runDataJson, "{\"schemaVersion\":1,\"battles\":7}");
        var broken = entry.GetRun();
        Assert.True(PluginHost.Logged("Ignoring optional Divine history metrics"));
        Assert.Null(DivineHistoryStorage.Get(broken));
    }

    /// <summary>The build whose clan slots dw2-official-ids.txt records, so DW2 short codes can be made.</summary>
    private static readonly BuildVersion RecordedBuild = new() { number = "17948", commitHash = "51a921d3af0927dc11cf6b8716c301b27f86ce2c" };

    /// <summary>The example's game data: clans clan-alpha/clan-beta with their champions, and the pyre pyre-basic.</summary>
    private static void AddClansAndPyre(Game game)
    {
        // Each clan gets its champion card, and the clan, card and champion character are
        // registered in the game data.
        foreach (var (clan, champion) in new[] { ("clan-alpha", "champion-alpha"), ("clan-beta", "champion-beta") })
        {
            var card = PluginHost.Data<CardData>(champion);
            var clanData = PluginHost.Data<ClassData>(clan);
            clanData.championCards.Add(card);
            game.Data.classDatas.Add(clanData);
            game.Data.cardDatas.Add(card);
            game.Data.characterDatas.Add(PluginHost.Data<CharacterData>(champion));
        }
        var pyre = PluginHost.Data<CharacterData>("pyre-basic");
        game.Data.characterDatas.Add(pyre);
        // A new BalanceData holds pyre-basic as its only pyre heart, so a seed code can name that
        // pyre.
        game.Data.balanceData = ScriptableObject.CreateInstance<BalanceData>();
        game.Data.balanceData.pyreHeartCharacterDatas.Add(pyre);
    }

    /// <summary>
    /// The default conditions are main clan-alpha at level 5, ally clan-beta at level 3, difficulty
    /// tier 1 and pyre-basic. Passing a null pyre leaves the run with no seed code to capture.
    /// </summary>
    private static StartingConditions Conditions(int seed, string pyre = "pyre-basic")
    {
        var conditions = new StartingConditions { Seed = seed, regionRunDifficultyTier = 1 };
        conditions.SetMainClass("clan-alpha", 0, "");
        conditions.SetSubClass("clan-beta", 0, "");
        conditions.SetPyreCharacterId(pyre, "");
        conditions.SetClassLevelsAndUnlocks(new(new[] { new StartingConditions.ClassLevelInfo("clan-alpha", 5),
            new StartingConditions.ClassLevelInfo("clan-beta", 3) }, false));
        return conditions;
    }

    /// <summary>The run summary screen, registered, with its challenge button and its label.</summary>
    private static RunSummaryScreen SummaryScreen(Game game)
    {
        var summary = game.Add<RunSummaryScreen>("RunSummaryScreen");
        summary.summaryDetailsUI = Label<RunSummaryDetailsUI>(game, "details");
        summary.summaryDetailsUI.generateChallengeButton = new GameObject("challenge group");
        summary.summaryDetailsUI.generateChallengeButton.transform.SetParent(summary.transform, false);
        // The challenge group starts inactive, so the later activeSelf check shows the mod turned
        // it on.
        summary.summaryDetailsUI.generateChallengeButton.SetActive(false);
        summary.createChallengeButton = new GameObject("challenge", typeof(RectTransform)).AddComponent<GameUISelectableButton>();
        summary.createChallengeButton.transform.SetParent(summary.transform, false);
        var label = new GameObject("label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        label.transform.SetParent(summary.createChallengeButton.transform, false);
        // "Challenge" is the game's own text, which the button must show again after the summary
        // is left.
        label.text = "Challenge";
        game.Screens.RegisterScreen(ScreenName.RunSummaryScreen, summary);
        return summary;
    }

    /// <summary>Starts a Classic Divine run from the main menu, ends it, and opens its summary from the result screen.</summary>
    private static (RunSummaryScreen Summary, DivineHistoryReport Report) RunToSummary(Game game, StartingConditions conditions)
    {
        SaveSlot.OpenMenu(game.Save, DivineRunMode.DivineClassic, RunType.Normal, (_, _) => { });
        // Starting the run after the slot is bound is the departure, where the seed code and
        // baseline are recorded.
        game.State.StartRun(RunType.Normal, "", conditions, false);
        var run = game.Save.CreateRunAggregateData();
        var summary = SummaryScreen(game);
        var result = game.Add<GameOverScreen>();
        result.Initialize(game.Save, game.Screens, run);
        // The game-over screen opens the summary registered above, and the report is read from the
        // same run aggregate.
        result.ShowRunSummary();
        return (summary, DivineHistoryStorage.Get(run));
    }

    // The seed is captured at departure; the run summary's challenge button reads seed.copy and copies the
    // DW2 short code, then the DW1 full code.
    [Fact]
    public void SeedCapturedAtDepartureIsCopiedFromTheRunSummary()
    {
        var game = PluginHost.NewGame();
        AddClansAndPyre(game);
        var build = AppManager.BuildVersion;
        // This build has recorded clan slots, so a DW2 short code can be made. It is restored in
        // the finally block.
        AppManager.BuildVersion = RecordedBuild;
        try
        {
            var (summary, report) = RunToSummary(game, Conditions(424242));
            Assert.StartsWith("DW1.", report.seedCode);
            // The baseline starts with the build as "number#commit", then the mod version, then
            // the rules text after "rules2:".
            Assert.StartsWith(RecordedBuild.number + "#" + RecordedBuild.commitHash + "|0.2.31|rules2:", report.seedBaseline);
            Assert.Equal(424242, DivineRunState.ActiveData(game.Save).GetSeed());

            var label = summary.createChallengeButton.GetComponentInChildren<TextMeshProUGUI>();
            Assert.Equal(DivineText.Get("seed.copy"), label.text);
            Assert.True(summary.summaryDetailsUI.generateChallengeButton.activeSelf);
            summary.HandleCreateChallengeButton();
            // The press copies a code instead of starting the game's challenge request, so
            // challengeRequestedFor stays null.
            Assert.Null(summary.challengeRequestedFor);
            // A DW2 code is "DW2." plus exactly 18 digits or capital letters, 22 characters in
            // all, so its last character is at index 21.
            Assert.Matches("^DW2\\.[0-9A-Z]{18}$", GUIUtility.systemCopyBuffer);
            var decoded = DivineShortSeedCode.Decode(GUIUtility.systemCopyBuffer);
            Assert.Equal((424242, "clan-alpha", "clan-beta", "pyre-basic"), (decoded.Seed, decoded.Main.Clan, decoded.Ally.Clan, decoded.Pyre));
            Assert.Equal(DivineText.Get("seed.shortCopied"), game.Screens.dialog.contentLabel.text);
            // The dialog's first button swaps the clipboard to the full DW1 code and changes the
            // message to seed.copied.
            game.Screens.dialog.PressButton1();
            Assert.Equal(report.seedCode, GUIUtility.systemCopyBuffer);
            Assert.Equal(DivineText.Get("seed.copied"), game.Screens.dialog.contentLabel.text);

            // Leaving the summary gives the button back to the game.
            summary.SetScreenActive(false);
            Assert.Equal("Challenge", label.text);
        }
        finally { AppManager.BuildVersion = build; }
    }

    // Branches: a build without recorded clan slots copies the DW1 full code at once; a run without a pyre
    // has no code to capture, and the button says what is missing.
    [Fact]
    public void SeedCopyFallsBackToFullCodeOrReportsMissingConditions()
    {
        var build = AppManager.BuildVersion;
        // This build has no recorded clan slots, so no short code can be made and the full code is
        // copied at once.
        AppManager.BuildVersion = new BuildVersion { number = "20001", commitHash = "feedface" };
        try
        {
            var game = PluginHost.NewGame();
            AddClansAndPyre(game);
            var (summary, report) = RunToSummary(game, Conditions(7));
            summary.HandleCreateChallengeButton();
            Assert.Equal(report.seedCode, GUIUtility.systemCopyBuffer);
            Assert.Equal(7, DivineSeedCode.Decode(GUIUtility.systemCopyBuffer).Seed);
            Assert.Equal(DivineText.Get("seed.copied"), game.Screens.dialog.contentLabel.text);

            game = PluginHost.NewGame();
            AddClansAndPyre(game);
            // The clipboard is cleared so the empty check below shows nothing was copied.
            GUIUtility.systemCopyBuffer = "";
            (summary, report) = RunToSummary(game, Conditions(8, pyre: null));
            // Without a pyre no code is captured, and pressing the button only reports the missing
            // conditions.
            Assert.Null(report.seedCode);
            summary.HandleCreateChallengeButton();
            Assert.Equal("", GUIUtility.systemCopyBuffer);
            Assert.Equal(DivineText.Get("seed.missingConditions"), game.Screens.dialog.contentLabel.text);
        }
        finally { AppManager.BuildVersion = build; }
    }

    /// <summary>P-C with the Classic setup screen open (its assistant panel built), showing these conditions.</summary>
    private static RunSetupScreen ClassicSetup(Game game)
    {
        AddClansAndPyre(game);
        SaveSlot.OpenMenu(game.Save, DivineRunMode.DivineClassic, RunType.Normal, (_, _) => { });
        var setup = game.Add<RunSetupScreen>("RunSetupScreen");
        // The setup screen shows conditions with seed 0, so a launched run's seed can only come
        // from the pasted code.
        setup.startingConditions = Conditions(0);
        game.Screens.RegisterScreen(ScreenName.SetupAdventure, setup);
        game.State.StartNewRun(RunType.Normal);
        setup.Initialize(game.Save, game.State, game.Screens);
        // One frame is run so the setup screen builds its assistant panel before Paste looks for
        // it.
        UnityHost.RunFrame();
        return setup;
    }

    /// <summary>Presses the panel's assistant.seed button, types the code into the paste dialog and presses Start.</summary>
    private static void Paste(Game game, RunSetupScreen setup, string code)
    {
        var panel = setup.transform.Find("Divine service test panel");
        Assert.True(panel.gameObject.activeInHierarchy);
        // Exactly one button in the panel, inactive ones included, is named with the localized
        // assistant.seed text plus " button".
        panel.GetComponentsInChildren<Button>(true).Single(button => button.name == DivineText.Get("assistant.seed") + " button").onClick.Invoke();
        var dialog = game.Screens.dialog;
        Assert.Equal(DivineText.Get("seed.paste"), dialog.contentLabel.text);
        dialog.GetComponentInChildren<TMP_InputField>().text = code;
        dialog.PressButton1();
    }

    // A pasted DW1 or DW2 code from a copied run launches a run with the code's seed and clans; with
    // other rules in force the mismatch prompt asks first; bad codes are refused with a message.
    [Fact]
    public void PastedSeedLaunchesTheSameRun()
    {
        var build = AppManager.BuildVersion;
        AppManager.BuildVersion = RecordedBuild;
        var settings = Plugin.Settings;
        try
        {
            var game = PluginHost.NewGame();
            AddClansAndPyre(game);
            var (summary, report) = RunToSummary(game, Conditions(31337));
            summary.HandleCreateChallengeButton();
            // codes[0] is the DW1 full code from the report, and codes[1] is the DW2 short code
            // the button left on the clipboard.
            var codes = new[] { report.seedCode, GUIUtility.systemCopyBuffer };
            Assert.StartsWith("DW2.", codes[1]);

            foreach (var code in codes)
            {
                game = PluginHost.NewGame();
                var setup = ClassicSetup(game);
                Paste(game, setup, code);
                var data = DivineRunState.ActiveData(game.Save);
                Assert.True(data.IsSetUp());
                Assert.Equal((31337, "clan-alpha", "clan-beta", RunType.Normal), (data.GetSeed(), data.GetMainClassID(), data.GetSubClassID(), data.GetRunTypeEnum()));
            }

            game = PluginHost.NewGame();
            var changed = ClassicSetup(game);
            // Changing shardsPerFusion to 41 makes the current rules differ from those in the
            // code, so pasting prompts before any run is set up.
            ModeSettingsRuntime.Apply(ModeSettings.Parse("{\"shardsPerFusion\":41}"));
            Paste(game, changed, codes[0]);
            Assert.Equal(DivineText.Format("seed.mismatchPrompt", DivineText.Get("seed.rulesMismatch")), game.Screens.dialog.contentLabel.text);
            Assert.Equal(DivineText.Get("seed.acceptMismatch"), game.Screens.dialog.data.button1Text);
            // Before acceptance there may be no active data at all, hence the null-conditional
            // that falls back to false.
            Assert.False(DivineRunState.ActiveData(game.Save)?.IsSetUp() ?? false);
            game.Screens.dialog.PressButton1();
            Assert.Equal(31337, DivineRunState.ActiveData(game.Save).GetSeed());

            game = PluginHost.NewGame();
            var refused = ClassicSetup(game);
            foreach (var (code, message) in new[] { ("DW1.@@@@", "seed.unreadable"), ("hello", "seed.invalid"),
                         (codes[1].Substring(0, 21) + (codes[1][21] == '0' ? "1" : "0"), "seed.checksum") })
            {
                Paste(game, refused, code);
                Assert.Equal(DivineText.Get(message), game.Screens.dialog.contentLabel.text);
            }
            // None of the refused codes launches a run.
            Assert.Null(DivineRunState.ActiveData(game.Save));
        }
        finally
        {
            AppManager.BuildVersion = build;
            ModeSettingsRuntime.Apply(settings);
        }
    }

    /// <summary>The game-over screen with its title, headers, both win-streak widgets (showing a streak) and gold panel.</summary>
    private static GameOverScreen ResultScreen(Game game)
    {
        var screen = game.Add<GameOverScreen>("GameOverScreen");
        // Each part is a new child of the game-over screen, so Find and the activeSelf checks work
        // on the screen's own hierarchy.
        T Part<T>(string name) where T : Component
        {
            var part = new GameObject(name, typeof(RectTransform)).AddComponent<T>();
            part.transform.SetParent(screen.transform, false);
            return part;
        }
        screen.titleLabel = Part<TextMeshProUGUI>("title");
        // "Defeat" is the game's own title, which must stay unchanged for a native run.
        screen.titleLabel.text = "Defeat";
        screen.victoryHeader = Part<RectTransform>("victory").gameObject;
        screen.defeatHeader = Part<RectTransform>("defeat").gameObject;
        screen.winStreakUI = Part<WinStreakIncreaseUI>("streak");
        screen.trueFinalBossWinStreakUI = Part<WinStreakIncreaseUI>("titan streak");
        // Both streak widgets are set to show a streak and are active, so a hidden widget means
        // the mod cleared it.
        screen.winStreakUI.Set(2, 3);
        screen.trueFinalBossWinStreakUI.Set(0, 1);
        screen.goldAnimatedUI = Part<GameOverAnimatedUI>("gold panel");
        screen.goldUI = Part<GoldScoreModifierDisplay>("gold");
        screen.goldUI.goldLabel = Part<TextMeshProUGUI>("gold label");
        return screen;
    }

    private static RunInfo RunInfoPanel(Game game)
    {
        var info = game.Add<RunInfo>();
        info.runTypeLabel = new GameObject("run type", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        info.runTypeLabel.transform.SetParent(info.transform, false);
        return info;
    }

    // After a Classic defeat the result screen shows result.classicDefeat, clears both win-streak widgets and
    // adds the shard reward row under the gold panel; the run-info label reads mode.classic.
    [Fact]
    public void ClassicDefeatResultScreen()
    {
        var game = PluginHost.NewGame();
        var data = ClassicRun(game);
        DivineRunState.AddShards(game.Save, 20);
        // Three won battles at (4, 4) and then a loss at (2, 4) end the run in defeat with 20
        // shards.
        for (int battle = 0; battle < 3; battle++) game.Save.BattleComplete(4, 4);
        game.Save.BattleLost(2, 4);
        var run = game.Save.CreateRunAggregateData();
        var screen = ResultScreen(game);

        screen.Initialize(game.Save, game.Screens, run);
        Assert.Equal(DivineText.Get("result.classicDefeat"), screen.titleLabel.text);
        Assert.True(screen.defeatHeader.activeSelf && !screen.victoryHeader.activeSelf);
        Assert.False(screen.winStreakUI.gameObject.activeSelf || screen.trueFinalBossWinStreakUI.gameObject.activeSelf);
        var row = screen.goldAnimatedUI.transform.Find("DivineShardRewardRow").GetComponent<TextMeshProUGUI>();
        Assert.StartsWith("20", row.text);
        // The reward row starts with the shard count 20 and ends with the suffix for 6 × 20 = 120.
        Assert.EndsWith(DivineText.Format("result.shardScoreSuffix", 6 * 20), row.text);
        var info = RunInfoPanel(game);
        info.Initialize(game.Save);
        Assert.Equal(DivineText.Get("mode.classic"), info.runTypeLabel.text);
    }

    // Branches: a Region defeat reads result.regionDefeat and mode.title; a native run keeps the game's title,
    // streaks and label and gets no reward row.
    [Fact]
    public void RegionAndNativeResultScreens()
    {
        var game = PluginHost.NewGame();
        SettingsTests.RegionRun(game);
        // Losing the first battle of a Region run gives a Region defeat.
        game.Save.BattleLost(1, 1);
        var screen = ResultScreen(game);
        screen.Initialize(game.Save, game.Screens, game.Save.CreateRunAggregateData());
        Assert.Equal(DivineText.Get("result.regionDefeat"), screen.titleLabel.text);
        Assert.False(screen.winStreakUI.gameObject.activeSelf);
        // A Region defeat also gets the shard reward row under the gold panel.
        Assert.True(screen.goldAnimatedUI.transform.Find("DivineShardRewardRow").gameObject.activeSelf);
        var info = RunInfoPanel(game);
        info.Initialize(game.Save);
        Assert.Equal(DivineText.Get("mode.title"), info.runTypeLabel.text);

        game = PluginHost.NewGame();
        game.Save.SetActiveRunType(RunType.Normal);
        // A Normal run with no slot binding and no conditions is native.
        game.Save.CreateNewRunSaveData(RunType.Normal, null, false);
        game.Save.BattleLost(1, 1);
        screen = ResultScreen(game);
        screen.Initialize(game.Save, game.Screens, game.Save.CreateRunAggregateData());
        Assert.Equal("Defeat", screen.titleLabel.text);
        Assert.True(screen.winStreakUI.gameObject.activeSelf && screen.trueFinalBossWinStreakUI.gameObject.activeSelf);
        // Transform.Find returns null here, so no reward row was added for the native run.
        Assert.Null(screen.goldAnimatedUI.transform.Find("DivineShardRewardRow"));
        info = RunInfoPanel(game);
        info.Initialize(game.Save);
        Assert.Equal("Normal", info.runTypeLabel.text);
    }

    // Seed-code rules: a full code survives the round trip; altered or foreign text is refused with its own message;
    // the differences list names each mismatch; the short code refuses what it cannot carry.
    [Fact]
    public void SeedCodeRules()
    {
        // A negative seed of -5 is used to show that negative seeds survive encoding.
        var code = DivineSeedLaunch.FromConditions(Conditions(-5), true, "17948#x");
        code.ModVersion = "0.2.31";
        code.Rules = "rules2:AB";
        code.Mutators = new[] { "mutator-a" };
        var text = code.Encode();
        // The spaces around the text are trimmed before decoding.
        var back = DivineSeedCode.Decode(" " + text + " ");
        // ClassLevels holds the two level entries from Conditions.
        Assert.Equal((-5, "clan-alpha", "clan-beta", "pyre-basic", "mutator-a", 2), (back.Seed, back.Main, back.Ally, back.Pyre, back.Mutators.Single(), back.ClassLevels.Length));

        // Each refusal is an InvalidDataException whose message is the localized text for its
        // reason.
        string Refusal(string value) => Assert.Throws<System.IO.InvalidDataException>(() => DivineSeedCode.Decode(value)).Message;
        Assert.Equal(DivineText.Get("seed.invalid"), Refusal("XY1.abc"));
        Assert.Equal(DivineText.Get("seed.unsupportedFormat"), Refusal("DW9.abc"));
        // Swaps the second-to-last character between 'A' and 'B', leaving the last one, so only
        // the checksum fails.
        Assert.Equal(DivineText.Get("seed.checksum"), Refusal(text.Substring(0, text.Length - 2) + (text[^2] == 'A' ? "B" : "A") + text[^1]));
        code.Main = code.Ally;
        // Main and ally being the same clan makes encoding refuse with missingConditions.
        Assert.Equal(DivineText.Get("seed.missingConditions"), Assert.Throws<System.IO.InvalidDataException>(code.Encode).Message);

        back.RulesChanged = true;
        // Only the game version differs ("1#y" against "17948#x"), and RulesChanged adds
        // changedRules after the game mismatch.
        Assert.Equal(new[] { DivineText.Get("seed.gameMismatch"), DivineText.Get("seed.changedRules") }, back.Differences("1#y", "0.2.31", "rules2:AB"));
        back.Rules = "";
        // With the mod version 0.3.0 and empty rules, the list reads in the order mod mismatch,
        // missing rules, changed rules.
        Assert.Equal(new[] { DivineText.Get("seed.modMismatch"), DivineText.Get("seed.missingRules"), DivineText.Get("seed.changedRules") },
            back.Differences("17948#x", "0.3.0", "rules2:AB"));
        // The short code needs the recorded build, the recorded rules, no changed rules and a pyre
        // it knows.
        back.GameVersion = RecordedBuild.number + "#" + RecordedBuild.commitHash;
        back.Rules = "rules2:AB";
        back.RulesChanged = false;
        Assert.True(DivineShortSeedCode.TryEncode(back, out var compact));
        // Decoding a lowercased short code still gives seed -5.
        Assert.Equal(-5, DivineShortSeedCode.Decode(compact.ToLowerInvariant()).Seed);
        back.RulesChanged = true;
        Assert.False(DivineShortSeedCode.TryEncode(back, out _));
        back.RulesChanged = false;
        back.Pyre = "pyre-unknown";
        // An unknown pyre cannot be carried in the short code, so TryEncode returns false.
        Assert.False(DivineShortSeedCode.TryEncode(back, out _));
    }
}
