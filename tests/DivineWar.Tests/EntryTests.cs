/*
 * Tests that the Divine War plugin adds a Divine entry to the main menu, runs its mode picker, and
 * keeps Classic and Region Divine runs in their own save files apart from the native saves. Each
 * test builds a fresh game with PluginHost.NewGame and a menu with Menu, and many also register
 * run data with Layouts. Player input is sent through Press on the menu and Choose on the picker,
 * both passing the Submit control to ApplyScreenInput. Results are read from the save files
 * through SaveFile, from SaveSlot's mode, from dialog text and from PluginHost's log. The Divine
 * entry only exists after menu.Initialize, so every test calls Initialize before pressing it, and
 * calls it again to return to the menu between runs.
 */
using System;
using System.IO;
using System.Linq;
using DivineWar;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DivineWar.Tests;

public class EntryTests
{
    /// <summary>A main menu as the game builds it: start-run and rift buttons, each with a label, and the background art.</summary>
    private static MainMenuScreen Menu(Game game)
    {
        // The name given here becomes the menu object's name. The entry and the art are installed
        // under this object's children, Background and Buttons.
        var menu = game.Add<MainMenuScreen>("MainMenu");
        var background = new GameObject("Background", typeof(RectTransform), typeof(Image));
        background.transform.SetParent(menu.transform, false);
        // MainMenuGetsDivineEntryAndStationArt expects its three overlays as the only children of
        // this Background object, and the no-art test expects it to have none.
        background.GetComponent<Image>().sprite = Sprite.Create(new Texture2D(2000, 1200), new Rect(0, 0, 2000, 1200), new Vector2(0.5f, 0.5f));
        background.GetComponent<Image>().sprite.name = "BG_CovenantOutpost2";
        var buttons = new GameObject("Buttons", typeof(RectTransform));
        buttons.transform.SetParent(menu.transform, false);
        // Both buttons share the Buttons parent. The entry test asserts that the Divine entry is
        // cloned into startRunButton's parent, so it becomes their sibling.
        menu.startRunButton = MenuButton(buttons.transform, "StartRun");
        menu.soulSaviorButton = MenuButton(buttons.transform, "RiftStation");
        // Pressing startRunButton in DivineRunsSaveToDedicatedFilesAndLeaveNativeSlotAlone goes
        // through this dialog, and that press is what rebinds the native slot.
        menu.startRunOptionsDialog = game.Add<GameModeOptionsDialog>();
        // Registering the menu under ScreenName.MainMenu lets ReturnToMainMenu and
        // GetScreenActive(ScreenName.MainMenu) find it.
        game.Screens.RegisterScreen(ScreenName.MainMenu, menu);
        return menu;
    }

    /// <summary>
    /// Builds an item holding a Button child with the GameUISelectableButton and a Sign/Label child
    /// with the text. The label text is set to the item's name, so a test can confirm that cloning
    /// the start-run button into the entry leaves the original's "StartRun" text untouched.
    /// </summary>
    private static MainMenuButton MenuButton(Transform parent, string name)
    {
        var item = new GameObject(name, typeof(RectTransform));
        item.transform.SetParent(parent, false);
        var button = item.AddComponent<MainMenuButton>();
        var selectable = new GameObject("Button", typeof(RectTransform), typeof(GameUISelectableButton));
        selectable.transform.SetParent(item.transform, false);
        var sign = new GameObject("Sign", typeof(RectTransform));
        sign.transform.SetParent(item.transform, false);
        var label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        label.transform.SetParent(sign.transform, false);
        button.label = label.GetComponent<TextMeshProUGUI>();
        button.label.text = name;
        return button;
    }

    /// <summary>The main menu, initialised, with the Divine entry pressed: the mode picker dialog.</summary>
    private static (MainMenuScreen Menu, Dialog Picker) OpenPicker(Game game)
    {
        // Initialize must come before the lookup because it installs the entry. Single throws if
        // Initialize added no entry or added a duplicate.
        var menu = Menu(game);
        menu.Initialize(game.Save, game.State, game.Screens);
        Press(menu, menu.menuButtons.Single(b => b.name == "DivineWarMenuButton").Button);
        return (menu, game.Screens.dialog);
    }

    /// <summary>The picker's row with this caption, under the Region or Classic banner (or the Back row for null).</summary>
    private static GameUISelectableButton Row(Dialog picker, string banner, string caption) =>
        picker.GetComponentsInChildren<GameUISelectableButton>(true).Single(row => row.name == caption
            && (banner == null ? row.transform.parent.name == "DivineWarModePicker" : row.transform.parent.name == banner));

    /// <summary>
    /// Submits on the row through the picker's own ApplyScreenInput, the same path a player's
    /// confirm takes. Row throws unless exactly one row matches the banner and caption.
    /// </summary>
    private static void Choose(Dialog picker, string banner, string caption) =>
        picker.ApplyScreenInput(new CoreInputControlMapping(), Row(picker, banner, caption), InputManager.Controls.Submit);

    /// <summary>
    /// Run layouts for Classic (3 distances) and Region (4 regions of 2 after an entry row) runs, the resource nodes
    /// Region plans place, and clans (with their Sub ally) each with its banner node.
    /// </summary>
    private static void Layouts(Game game, params string[] clans)
    {
        // Classic runs use runData and Region runs use regionRunData. Only the second is flagged
        // as a Region run.
        var balance = ScriptableObject.CreateInstance<BalanceData>();
        balance.runData = ScriptableObject.CreateInstance<RunData>();
        balance.regionRunData = ScriptableObject.CreateInstance<RunData>();
        balance.regionRunData.RegionRunData.IsRegionRun = true;
        // Walks distances 0 to 8. Classic gets an entry only for 0, 1 and 2, which makes 3, and
        // Region gets all 9, which is the entry row plus 4 regions of 2.
        for (var distance = 0; distance < 9; distance++)
        {
            if (distance < 3) balance.runData.distances.Add(new NodeDistanceData());
            balance.regionRunData.distances.Add(new NodeDistanceData());
        }
        game.Data.balanceData = balance;
        // The merchant id must be loaded as MerchantData. Every other node id is loaded as plain
        // MapNodeData.
        foreach (var id in NodeIds)
            game.Data.mapNodeDatas.Add(id == ArtifactMerchant ? PluginHost.Data<MerchantData>(id) : PluginHost.Data<MapNodeData>(id));
        // Each clan expands to itself and its Sub ally, so "RegionClan" registers both
        // "RegionClan" and "RegionClanSub". This matches the SubclassId that Conditions builds.
        foreach (var id in clans.SelectMany(clan => new[] { clan, clan + "Sub" }))
        {
            var clan = PluginHost.Data<ClassData>(id);
            // The title is the id, so the picker's run summary and the missing-clan message show
            // strings the tests can match, such as "RegionClanSub".
            clan.title = id;
            game.Data.classDatas.Add(clan);
            // Each clan gets a banner reward node, id plus "Banner", that requires that clan and
            // grants the reward with id plus "Reward". Its icon prefab is an added MapNodeIcon.
            var banner = PluginHost.Data<RewardNodeData>(id + "Banner");
            banner.isBannerNode = true;
            banner.requiredClass = clan;
            banner.mapIconPrefab = game.Add<MapNodeIcon>();
            banner.rewards.Add(PluginHost.Data<GrantableRewardData>(id + "Reward"));
            game.Data.mapNodeDatas.Add(banner);
        }
        // "Pyre" is the character that Conditions names as PyreOriginalCharacterId.
        game.Data.characterDatas.Add(PluginHost.Data<CharacterData>("Pyre"));
    }

    /// <summary>
    /// The same id also appears in NodeIds. Layouts compares against this constant to choose
    /// MerchantData for it.
    /// </summary>
    private const string ArtifactMerchant = "f57bc1e9-4e86-4abf-af2a-0d56d2b3f59a";

    /// <summary>The game's resource nodes (shops, forge, shrine, heal, gold, purge...) that Region plans place.</summary>
    private static readonly string[] NodeIds =
    {
        "ed1b1cfa-9da2-4588-85fe-6360913ef41e", "9a70610f-8900-4900-b96d-4f88faa0f105", "e2c67b52-4d52-48b5-b20a-c6f4c12e44fa",
        "f57bc1e9-4e86-4abf-af2a-0d56d2b3f59a", "3287b9bb-140d-4dbd-aea9-0f5f84027836", "a183b211-8a77-4dcb-8790-125884ca9373",
        "c93db782-fb06-49f5-9075-e3abcafdeb82", "126c5cca-adee-457b-9e44-d59797d031ed", "be526e1d-45a2-4395-976f-1a621b6966e7",
        "8b3b7ab6-eeac-4d59-bfcc-3810e4578aa1", "4bf25395-246f-41ac-a895-e5845cac63f5", "64346907-2874-4635-9b3b-4a4f33445e67",
        "5133241e-f581-40b4-bcbd-507fb2477621",
    };

    /// <summary>
    /// The subclass id is always the clan plus "Sub". A clan that Layouts never registered, such as
    /// "LostClan", therefore leaves both ids unresolved.
    /// </summary>
    private static StartingConditions Conditions(string clan) => new() { ClassId = clan, SubclassId = clan + "Sub", PyreOriginalCharacterId = "Pyre" };

    /// <summary>
    /// From the main menu, a new Divine run of the banner's mode, one battle won at the given distance, saved; then back
    /// to the main menu.
    /// </summary>
    private static SaveData PlayDivine(Game game, MainMenuScreen menu, string banner, string clan, int distance,
        CardData card = null, bool leaveInBattle = false)
    {
        // Initialize comes first so that the entry exists even on the first call. Later calls
        // rebuild the menu after a previous run.
        menu.Initialize(game.Save, game.State, game.Screens);
        Press(menu, menu.menuButtons.Single(b => b.name == "DivineWarMenuButton").Button);
        Choose(game.Screens.dialog, banner, "新的一局");
        // Choose has stored the chosen mode's run type in pendingNewRunType. The run is started
        // with it, as the setup screen would.
        game.State.StartRun(game.State.pendingNewRunType!.Value, "", Conditions(clan), false);
        // This is the run's data object before it is saved. ModeContinuesOrStartsEachMode later
        // checks that Continue loads a different object with the same ID.
        var data = game.Save.ActiveSaveData;
        data.GetRunState().SetDistance(distance);
        // One battle is won, so the run counts as started. Otherwise the picker would show no
        // Continue row for it.
        game.Save.BattleComplete(3, 3);
        if (card != null) game.Save.AddCardToDeck(card, null, false, 0, false, false, false, false, false);
        // With leaveInBattle the save is left inside the battle scenario and the menu is not
        // reinitialised. DivineBattleRestartIsGuarded needs this state to restart the battle.
        if (leaveInBattle) game.Save.LoadScenario();
        game.Save.Save(true, false);
        if (!leaveInBattle) menu.Initialize(game.Save, game.State, game.Screens);
        return data;
    }

    /// <summary>
    /// Resolves a save name to the path the game uses, so tests can read or write the files
    /// directly.
    /// </summary>
    private static string SaveFile(string name) => SaveManager.GetGameSavePath(name);

    private static void Press(MainMenuScreen menu, GameUISelectableButton button) =>
        menu.ApplyScreenInput(new CoreInputControlMapping(), button, InputManager.Controls.Submit);

    /// <summary>The entry caches its art for the process: forget it so each test loads the files there now.</summary>
    private static void ForgetArt()
    {
        // These static fields on DivineEntry hold art loaded by an earlier test. Clearing them
        // makes the next Initialize read the asset files again. If a field is renamed,
        // AccessTools.Field returns null and SetValue throws.
        foreach (var name in new[] { "groundSprite", "highlightSprite", "stationSprite" })
            AccessTools.Field(typeof(DivineEntry), name).SetValue(null, null);
    }

    // Initialize on the main menu clones the start-run button into the Divine entry and lays the station art
    // over the background.
    [Fact]
    public void MainMenuGetsDivineEntryAndStationArt()
    {
        var game = PluginHost.NewGame();
        ForgetArt();
        var menu = Menu(game);

        menu.Initialize(game.Save, game.State, game.Screens);
        // The second Initialize checks that the install is idempotent. The Assert.Single below
        // fails if the entry or the art were added twice.
        menu.Initialize(game.Save, game.State, game.Screens);

        var entries = menu.GetComponentsInChildren<MainMenuButton>(true).Where(b => b.name == "DivineWarMenuButton").ToList();
        var entry = Assert.Single(entries);
        Assert.Same(menu.startRunButton.transform.parent, entry.transform.parent);
        Assert.Equal("神战", entry.label.text);
        Assert.True(entry.label.gameObject.activeInHierarchy);
        Assert.Contains(entry, menu.menuButtons);
        Assert.Equal("StartRun", menu.startRunButton.label.text);
        Assert.True(PluginHost.Logged("Divine War menu entry installed"));
        var background = menu.transform.Find("Background");
        // The order of the children is checked: ground patch, then highlight, then station, so the
        // station is drawn over its highlight.
        Assert.Equal(new[] { "DivineWarGroundPatch", "DivineWarStationHighlight", "DivineWarStation" },
            Enumerable.Range(0, background.childCount).Select(i => background.GetChild(i).name));
        var highlight = background.Find("DivineWarStationHighlight").gameObject;
        // The highlight starts hidden and only appears once the entry's button is put into its
        // selected state.
        Assert.False(highlight.activeSelf);
        entry.Button.SetSelectionState(true, false, false);
        Assert.True(highlight.activeSelf);
        Assert.Equal(740, background.Find("DivineWarStation").GetComponent<Image>().sprite.rect.width);
    }

    // The entry with no art beside the plugin: the entry still installs, and the missing file is logged.
    [Fact]
    public void MainMenuEntryWithoutArtLogsMissingFile()
    {
        var game = PluginHost.NewGame();
        ForgetArt();
        var menu = Menu(game);

        // Only the ground patch file is overridden here. The log line must name that file's full
        // path under PluginHost.Assets.
        using (PluginHost.Asset("MainMenuGroundPatch.png", null))
            menu.Initialize(game.Save, game.State, game.Screens);

        Assert.Single(menu.menuButtons, b => b.name == "DivineWarMenuButton");
        Assert.True(PluginHost.Logged("Divine War main-menu art missing: " + Path.Combine(PluginHost.Assets, "MainMenuGroundPatch.png")));
        // Background ends up with no children at all, although only one file is missing. A missing
        // file therefore skips every overlay, not just its own.
        Assert.Empty(menu.transform.Find("Background").Cast<Transform>());
    }

    // A Divine run (Classic, then Region) chosen in the picker saves to its own file; the native saves stay
    // as they were, and the native start-run dialog rebinds the native slot.
    [Fact]
    public void DivineRunsSaveToDedicatedFilesAndLeaveNativeSlotAlone()
    {
        var game = PluginHost.NewGame();
        Layouts(game, "NativeClan", "ClassicClan", "RegionClan");
        // A native run is started first so that save-singlePlayer exists. Its text and data object
        // are kept, so any Divine write to the native slot would show up.
        game.State.StartRun(RunType.Normal, "", Conditions("NativeClan"), false);
        var nativeData = game.Save.singlePlayerSave.GetSaveData();
        var nativeFile = File.ReadAllText(SaveFile("save-singlePlayer"));

        var (menu, picker) = OpenPicker(game);
        Choose(picker, "Classic banner", "新的一局");
        // Choosing Classic only sets the pending type to Normal. The run itself starts on the next
        // line, as the setup screen would start it.
        Assert.Equal(RunType.Normal, game.State.pendingNewRunType);
        game.State.StartRun(RunType.Normal, "", Conditions("ClassicClan"), false);
        game.Save.Save(true, false);

        Assert.Equal(DivineRunMode.DivineClassic, SaveSlot.ModeFor(game.Save));
        Assert.Contains("ClassicClan", File.ReadAllText(SaveFile("save-divineWarClassic")));
        Assert.Equal(nativeFile, File.ReadAllText(SaveFile("save-singlePlayer")));
        Assert.Same(nativeData, game.Save.singlePlayerSave.GetSaveData());

        menu.Initialize(game.Save, game.State, game.Screens);
        Press(menu, menu.menuButtons.Single(b => b.name == "DivineWarMenuButton").Button);
        Choose(game.Screens.dialog, "Region banner", "新的一局");
        game.State.StartRun(RunType.RunRegion, "", Conditions("RegionClan"), false);
        game.Save.Save(true, false);

        Assert.True(SaveSlot.IsRegionDivine(game.Save));
        Assert.Contains("RegionClan", File.ReadAllText(SaveFile("save-divineWar")));
        // The Region Divine run writes save-divineWar, so the native region file is never created.
        Assert.False(File.Exists(SaveFile("save-regionRun")));
        Assert.Equal(nativeFile, File.ReadAllText(SaveFile("save-singlePlayer")));

        // The native start-run button rebinds the native slot. After that, the region save's file
        // name is back to save-regionRun and the Normal run resolves to the native data again.
        Press(menu, menu.startRunButton.Button);

        Assert.Equal(DivineRunMode.Native, SaveSlot.ModeFor(game.Save));
        Assert.Same(nativeData, game.Save.GetActiveSaveDataImpl(RunType.Normal));
        Assert.Equal("save-regionRun", game.Save.regionRunSave.GetFileName());
    }

    // The picker shows both modes; a mode with a started run shows its progress and a Continue row that
    // resumes it; Back closes the picker; New Run over an unreadable save says so and keeps the file, and otherwise
    // opens that mode's setup.
    [Fact]
    public void ModePickerContinuesOrStartsEachMode()
    {
        var game = PluginHost.NewGame();
        Layouts(game, "RegionClan");
        var menu = Menu(game);
        game.Screens.RegisterScreen(ScreenName.SetupAdventure, game.Add<RunSetupScreen>());
        var run = PlayDivine(game, menu, "Region banner", "RegionClan", 2);
        // An unreadable Classic file tests both the picker's summary, which must skip and log it,
        // and New Run, which must refuse and keep it.
        File.WriteAllText(SaveFile("save-divineWarClassic"), "{ not json");

        Press(menu, menu.menuButtons.Single(b => b.name == "DivineWarMenuButton").Button);
        var picker = game.Screens.dialog;

        Assert.Equal("选择神战模式", picker.contentLabel.text);
        // The picker hides the dialog's usual content root and shows its own layout. The root is
        // active again once a row closes the picker.
        Assert.False(picker.contentRoot.gameObject.activeSelf);
        var layout = picker.transform.Find("DivineWarModePicker");
        Assert.NotNull(layout.Find("Region banner/Current run"));
        // SetDistance(2) is shown as "第 3 站". The summary label shows the distance counted from
        // one, together with the clan title.
        Assert.Contains("第 3 站", layout.Find("Region banner/Current run").GetComponentsInChildren<TextMeshProUGUI>().Select(l => l.text).Single(t => t.Contains("RegionClan")));
        Assert.Null(layout.Find("Classic banner/Current run"));
        Assert.Null(layout.Find("Classic banner/继续"));
        // When a mode has a run, the picker's default selection is that mode's Continue row.
        Assert.Same(Row(picker, "Region banner", "继续"), picker.GetDefaultGameUISelectable());
        Assert.True(PluginHost.Logged("Could not read Divine run summary"));

        Choose(picker, "Region banner", "继续");

        Assert.False(picker.IsOpen);
        Assert.True(picker.contentRoot.gameObject.activeSelf);
        Assert.True(SaveSlot.IsRegionDivine(game.Save));
        Assert.Equal(RunType.RunRegion, game.Save.GetRunType());
        Assert.Equal(run.GetID(), game.Save.ActiveSaveData.GetID());
        // Continue reloads the run from the dedicated file, so the ID matches but the object is
        // new.
        Assert.NotSame(run, game.Save.ActiveSaveData);
        Assert.Equal(2, game.Save.GetCurrentDistance());

        menu.Initialize(game.Save, game.State, game.Screens);
        Press(menu, menu.menuButtons.Single(b => b.name == "DivineWarMenuButton").Button);
        // A null banner selects the Back row, which sits directly under the picker root. Back
        // clears the pending type and the Divine binding.
        Choose(game.Screens.dialog, null, "返回");

        Assert.False(game.Screens.dialog.IsOpen);
        Assert.Equal(DivineRunMode.Native, SaveSlot.ModeFor(game.Save));
        Assert.Null(game.State.pendingNewRunType);

        Press(menu, menu.menuButtons.Single(b => b.name == "DivineWarMenuButton").Button);
        Choose(game.Screens.dialog, "Classic banner", "新的一局");

        // New Run over the unreadable Classic save shows an error and opens no setup. After the
        // dialog closes, the slot is native and the file text is unchanged.
        Assert.Equal("无法读取这局游戏的存档。", game.Screens.dialog.contentLabel.text);
        Assert.False(game.Screens.GetScreenActive(ScreenName.SetupAdventure));
        game.Screens.dialog.PressButton1();
        Assert.Equal(DivineRunMode.Native, SaveSlot.ModeFor(game.Save));
        Assert.Equal("{ not json", File.ReadAllText(SaveFile("save-divineWarClassic")));

        // Once the file is gone, the same choice binds Classic and opens the setup.
        File.Delete(SaveFile("save-divineWarClassic"));
        Press(menu, menu.menuButtons.Single(b => b.name == "DivineWarMenuButton").Button);
        Choose(game.Screens.dialog, "Classic banner", "新的一局");

        Assert.Equal(DivineRunMode.DivineClassic, SaveSlot.ModeFor(game.Save));
        Assert.True(game.Screens.GetScreenActive(ScreenName.SetupAdventure));
        Assert.Equal(RunType.Normal, game.State.pendingNewRunType);
    }

    // A Divine save whose deck holds a card the game no longer has is blocked: Continue shows why, loads
    // through the game are refused, and nothing is written over the file.
    [Fact]
    public void SaveWithMissingCardIsBlockedAndKept()
    {
        var game = PluginHost.NewGame();
        Layouts(game, "ClassicClan", "RegionClan");
        var menu = Menu(game);
        var torch = PluginHost.Data<CardData>("Torch");
        game.Data.cardDatas.Add(torch);
        PlayDivine(game, menu, "Classic banner", "ClassicClan", 1, torch);
        PlayDivine(game, menu, "Region banner", "RegionClan", 1, torch);
        // The card and the subclass are removed only after both runs were saved, so the saves
        // refer to data the game no longer has.
        game.Data.cardDatas.Remove(torch);
        game.Data.classDatas.RemoveAll(clan => clan.GetID() == "RegionClanSub");
        var classicFile = File.ReadAllText(SaveFile("save-divineWarClassic"));

        Press(menu, menu.menuButtons.Single(b => b.name == "DivineWarMenuButton").Button);
        Choose(game.Screens.dialog, "Classic banner", "继续");

        Assert.Equal("无法继续这局游戏：缺少卡牌：Torch", game.Screens.dialog.contentLabel.text);
        // These calls go straight through the game with no picker. The save must not overwrite the
        // blocked file, and ContinueRun must record a failed load instead of entering the run.
        game.Save.Save(true, false);
        game.Save.StartSaveRunTimeOnly();
        game.State.ContinueRun(RunType.Normal);
        Assert.Equal(RunType.Normal, game.State.failedLoadRunType);
        Assert.False(game.State.inGame);
        Assert.Equal(classicFile, File.ReadAllText(SaveFile("save-divineWarClassic")));
        game.Screens.dialog.PressButton1();
        Assert.Equal(DivineRunMode.Native, SaveSlot.ModeFor(game.Save));

        Press(menu, menu.menuButtons.Single(b => b.name == "DivineWarMenuButton").Button);
        Choose(game.Screens.dialog, "Region banner", "继续");

        // The Region save also holds Torch, but the message names only the missing subclass.
        Assert.Equal("无法继续这局游戏：缺少氏族：RegionClanSub", game.Screens.dialog.contentLabel.text);
    }

    // A battle restart in a Divine run keeps the dedicated slot and writes nothing while the replay runs; a
    // replay that fails verification returns to the main menu and rebinds the native slot, one that comes back to the
    // same battle completes and saves.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DivineBattleRestartIsGuarded(bool replayMatches)
    {
        var game = PluginHost.NewGame();
        Layouts(game, "ClassicClan");
        var menu = Menu(game);
        // The run is left inside its battle, and the battle screen is made active below, as during
        // a real fight.
        var data = PlayDivine(game, menu, "Classic banner", "ClassicClan", 1, leaveInBattle: true);
        game.Screens.SetScreenActive(ScreenName.Battle, true);
        var before = File.ReadAllText(SaveFile("save-divineWarClassic"));
        var replays = new ReplayManager();

        game.Save.RestartBattle();
        replays.StartPlayback(new ReplayManager.ReplayStartParams { verificationMode = ReplayManager.VerificationMode.Verify });
        // Changes made while the replay runs are saved, but the file must still match its text
        // from before the restart.
        game.Save.GetRunState().SetDistance(2);
        game.Save.Save(true, false);
        Assert.Equal(before, File.ReadAllText(SaveFile("save-divineWarClassic")));
        replays.FinishPlayback(replayMatches, replayMatches ? "" : "desync");
        // One frame is advanced, so anything the plugin schedules after playback finishes runs
        // before the checks.
        UnityHost.RunFrame();

        Assert.True(PluginHost.Logged("Divine battle restart started; retaining dedicated save slot"));
        // The restart is counted once on the run's replay data in both cases.
        Assert.Equal(1, data.GetReplayData().GetNumRestartsUsedThisRun());
        if (replayMatches)
        {
            Assert.True(PluginHost.Logged("Divine replay transition completed"));
            Assert.Equal(DivineRunMode.DivineClassic, SaveSlot.ModeFor(game.Save));
            // When the replay matches, the distance set during playback, 2, is written once it
            // completes.
            Assert.Contains("\"currentDistance\": 2", File.ReadAllText(SaveFile("save-divineWarClassic")));
        }
        else
        {
            Assert.True(PluginHost.Logged("Divine replay transition cancelled by mode selection"));
            Assert.True(game.Screens.GetScreenActive(ScreenName.MainMenu));
            Assert.False(game.Screens.GetScreenActive(ScreenName.Battle));
            Assert.Equal("这局神战无法回放。", game.Screens.dialog.contentLabel.text);
            Assert.Equal(DivineRunMode.Native, SaveSlot.ModeFor(game.Save));
            Assert.Equal(before, File.ReadAllText(SaveFile("save-divineWarClassic")));
        }
    }

    /// <summary>The Classic setup screen: win-streak widgets, Back and Start buttons, starting Normal runs.</summary>
    private static RunSetupScreen ClassicSetup(Game game, string clan)
    {
        // The screen is registered under SetupAdventure, the screen that choosing Classic in the
        // picker opens.
        var setup = game.Add<RunSetupScreen>("RunSetup");
        setup.runType = RunType.Normal;
        setup.startingConditions = Conditions(clan);
        setup.winStreakUI = game.Add<WinStreakUI>();
        setup.winStreakUI.label = game.Add<TextMeshProUGUI>();
        setup.trueFinalBossWinStreakUI = game.Add<WinStreakUI>();
        setup.backButton = game.Add<GameUISelectableButton>("Back");
        setup.startButton = game.Add<GameUISelectableButton>("Start");
        game.Screens.RegisterScreen(ScreenName.SetupAdventure, setup);
        return setup;
    }

    // A Classic Divine run is set up on the standard setup screen even before the tutorial was seen, with
    // blank win streaks; Back leads to the main menu; Start begins a standard (not tutorial) run whose save carries
    // the classic marker. A native start without the tutorial seen stays a tutorial run.
    [Fact]
    public void ClassicDivineSetupSkipsTutorial()
    {
        var game = PluginHost.NewGame();
        Layouts(game, "NativeClan", "ClassicClan");
        // The tutorial is marked unseen and the win streak is raised, so a native start shows a
        // streak and becomes a tutorial run. The Divine start below then shows that neither
        // carries over.
        game.Save.metagameSaveData.hasSeenFtueScenario = false;
        game.Save.metagameSaveData.winStreak.Increase();
        var menu = Menu(game);
        var setup = ClassicSetup(game, "NativeClan");
        menu.Initialize(game.Save, game.State, game.Screens);
        setup.Initialize(game.Save, game.State, game.Screens);
        setup.ApplyScreenInput(new CoreInputControlMapping(), setup.startButton, InputManager.Controls.Submit);
        Assert.True(game.Save.IsFtueRun);
        Assert.True(setup.winStreakUI.gameObject.activeSelf);
        // The map is made active so the check after Back proves that Back from a Divine setup
        // clears it.
        game.Screens.SetScreenActive(ScreenName.Map, true);
        menu.Initialize(game.Save, game.State, game.Screens);
        // The same setup screen is reused for the Divine start, now with the ClassicClan
        // conditions.
        setup.startingConditions = Conditions("ClassicClan");

        Press(menu, menu.menuButtons.Single(b => b.name == "DivineWarMenuButton").Button);
        Choose(game.Screens.dialog, "Classic banner", "新的一局");
        setup.Initialize(game.Save, game.State, game.Screens);

        Assert.True(game.Screens.GetScreenActive(ScreenName.SetupAdventure));
        Assert.False(setup.winStreakUI.gameObject.activeSelf);
        Assert.Equal("", setup.winStreakUI.label.text);
        Assert.False(setup.trueFinalBossWinStreakUI.gameObject.activeSelf);

        setup.ApplyScreenInput(new CoreInputControlMapping(), setup.backButton, InputManager.Controls.Submit);

        Assert.True(game.Screens.GetScreenActive(ScreenName.MainMenu));
        Assert.False(game.Screens.GetScreenActive(ScreenName.SetupAdventure));
        Assert.False(game.Screens.GetScreenActive(ScreenName.Map));

        Press(menu, menu.menuButtons.Single(b => b.name == "DivineWarMenuButton").Button);
        Choose(game.Screens.dialog, "Classic banner", "新的一局");
        setup.ApplyScreenInput(new CoreInputControlMapping(), setup.startButton, InputManager.Controls.Submit);

        Assert.False(game.Save.IsFtueRun);
        Assert.Equal("ClassicClan", game.Save.ActiveSaveData.GetMainClassID());
        // The classic marker appears only in the Divine file, never in the native one.
        Assert.Contains("tch.divinewar.classic.v1", File.ReadAllText(SaveFile("save-divineWarClassic")));
        Assert.DoesNotContain("tch.divinewar.classic.v1", File.ReadAllText(SaveFile("save-singlePlayer")));
    }

    // The Region Divine setup hides the soul controls and skips the soul tutorial; Start begins a run with
    // no souls (a null quick-restart list stays null); a start that fails is logged stage by stage.
    [Fact]
    public void RegionDivineSetupStartsWithoutSouls()
    {
        var game = PluginHost.NewGame();
        Layouts(game, "RegionClan");
        var menu = Menu(game);
        var setup = game.Add<SoulSaviorRunSetupScreen>("RegionSetup");
        setup.editSoulsButton = game.Add<GameUISelectableButton>("EditSouls");
        setup.soulItem1Root = new GameObject("Soul1");
        setup.soulItem2Root = new GameObject("Soul2");
        setup.soulItem3Root = new GameObject("Soul3");
        setup.startButton = game.Add<GameUISelectableButton>("Start");
        setup.backButton = game.Add<GameUISelectableButton>("Back");
        // "LostClan" is not registered by Layouts, so the first Start throws. Both stages it
        // reaches are logged.
        setup.startingConditions = Conditions("LostClan");
        setup.startingConditions.Souls = new() { "SoulA", "SoulB" };
        // A null quick-restart list must come back empty after the run starts.
        setup.startingConditions.QuickRestartSouls = null;
        game.Screens.RegisterScreen(ScreenName.ChapterSetup, setup);
        menu.Initialize(game.Save, game.State, game.Screens);

        Press(menu, menu.menuButtons.Single(b => b.name == "DivineWarMenuButton").Button);
        Choose(game.Screens.dialog, "Region banner", "新的一局");
        setup.Initialize(game.Save, game.State, game.Screens);
        // The intro coroutine is drained synchronously. introShown staying false shows that the
        // soul tutorial was skipped.
        var intro = setup.TrySoulSaviorIntroCoroutine();
        while (intro.MoveNext()) { }

        Assert.True(game.Screens.GetScreenActive(ScreenName.ChapterSetup));
        Assert.False(setup.editSoulsButton.gameObject.activeSelf);
        Assert.All(new[] { setup.soulItem1Root, setup.soulItem2Root, setup.soulItem3Root }, root => Assert.False(root.activeSelf));
        Assert.False(setup.introShown);

        Assert.ThrowsAny<Exception>(() =>
            setup.ApplyScreenInput(new CoreInputControlMapping(), setup.startButton, InputManager.Controls.Submit));
        Assert.True(PluginHost.Logged("Run setup failed at SetupNodes"));
        Assert.True(PluginHost.Logged("Run setup failed at StartRun"));

        setup.startingConditions = Conditions("RegionClan");
        setup.startingConditions.Souls = new() { "SoulA" };
        setup.ApplyScreenInput(new CoreInputControlMapping(), setup.startButton, InputManager.Controls.Submit);
        // A soul added after the start must still leave the run's souls empty.
        game.Save.AddSelectedSoul("SoulC");

        Assert.True(PluginHost.Logged("Run setup: StartRun entered; souls=0"));
        Assert.Equal("RegionClan", game.Save.ActiveSaveData.GetMainClassID());
        Assert.Empty(game.Save.GetStartingConditions().Souls);
        Assert.Empty(game.Save.GetStartingConditions().QuickRestartSouls);
        Assert.Empty(game.Save.ActiveSaveData.souls);
        Assert.Null(setup.savedState);
        Assert.True(File.Exists(SaveFile("save-divineWar")));
    }

    // Winning or losing a Classic or Region Divine run leaves every native win streak as it was, and the
    // game sees no streak for the run; a native run still counts.
    [Fact]
    public void DivineRunsLeaveNativeWinStreaksAlone()
    {
        var game = PluginHost.NewGame();
        Layouts(game, "NativeClan", "ClassicClan", "RegionClan");
        var metagame = game.Save.metagameSaveData;
        // The three counts are made distinct, so any streak a Divine run touched would change the
        // "2 3 4" string.
        metagame.winStreak.count = 2;
        metagame.soulSaviorWinStreak.count = 3;
        metagame.trueFinalBossMaxAscensionRandomWinStreak.count = 4;
        var menu = Menu(game);
        menu.Initialize(game.Save, game.State, game.Screens);
        string Streaks() => $"{metagame.winStreak.count} {metagame.soulSaviorWinStreak.count} {metagame.trueFinalBossMaxAscensionRandomWinStreak.count}";

        foreach (var (banner, clan) in new[] { ("Classic banner", "ClassicClan"), ("Region banner", "RegionClan") })
        {
            Press(menu, menu.menuButtons.Single(b => b.name == "DivineWarMenuButton").Button);
            Choose(game.Screens.dialog, banner, "新的一局");
            game.State.StartRun(game.State.pendingNewRunType!.Value, "", Conditions(clan), false);

            Assert.Null(game.Save.GetWinStreakDataForActiveRunType());
            // Only Classic runs have a covenant, hence a max-covenant random streak.
            var random = banner == "Classic banner";
            // Victory and then defeat are tracked in each mode. Neither may move a native count.
            game.Save.TrackClassVictory(false, random, true);
            game.Save.TrackClassDefeat(false, random, false);
            Assert.Equal("2 3 4", Streaks());
            menu.Initialize(game.Save, game.State, game.Screens);
        }

        game.State.StartRun(RunType.Normal, "", Conditions("NativeClan"), false);
        game.Save.TrackClassVictory(false, true, true);

        // The native victory with random set moves winStreak from 2 to 3 and the max-ascension
        // random streak from 4 to 5. The soul savior streak stays at 3.
        Assert.Equal("3 3 5", Streaks());
        Assert.Same(metagame.winStreak, game.Save.GetWinStreakDataForActiveRunType());
    }

    // New Run over a started Divine run asks first (the prompt without a win streak, as Divine runs have none):
    // cancelling keeps the run and opens nothing, confirming opens the setup.
    [Fact]
    public void NewRunOverStartedRunAsksToAbandonIt()
    {
        var game = PluginHost.NewGame();
        Layouts(game, "ClassicClan");
        // A non-zero native streak shows that the prompt leaves out the streak because the run is
        // Divine, not because the count is zero.
        game.Save.metagameSaveData.winStreak.count = 5;
        var menu = Menu(game);
        game.Screens.RegisterScreen(ScreenName.SetupAdventure, game.Add<RunSetupScreen>());
        var run = PlayDivine(game, menu, "Classic banner", "ClassicClan", 1);
        game.Screens.SetScreenActive(ScreenName.SetupAdventure, false);
        // The state PlayDivine left is cleared, so each round's setup screen and pending type come
        // only from the prompt.
        game.State.pendingNewRunType = null;

        foreach (var confirm in new[] { false, true })
        {
            Press(menu, menu.menuButtons.Single(b => b.name == "DivineWarMenuButton").Button);
            Choose(game.Screens.dialog, "Classic banner", "新的一局");

            Assert.Equal("ConfirmAbandonRun", game.Screens.dialog.contentLabel.text);
            // Button1 confirms and Button2 cancels. The active run's ID is unchanged after either
            // button.
            if (confirm) game.Screens.dialog.PressButton1();
            else game.Screens.dialog.PressButton2();
            Assert.Equal(confirm, game.Screens.GetScreenActive(ScreenName.SetupAdventure));
            Assert.Equal(confirm ? RunType.Normal : null, game.State.pendingNewRunType);
            Assert.Equal(run.GetID(), game.Save.ActiveSaveData.GetID());
            menu.Initialize(game.Save, game.State, game.Screens);
        }
    }

    // The native modes' entry points rebind the native slot: the rift station button, and the rift station screen when
    // shown (hiding it keeps the selection). Leaving a Region Divine run for the rift station goes to the main menu.
    [Fact]
    public void NativeEntryPointsRebindNativeSlot()
    {
        var game = PluginHost.NewGame();
        var menu = Menu(game);
        var rift = game.Add<SoulSaviorScreen>("Rift");
        rift.saveManager = game.Save;
        game.Screens.RegisterScreen(ScreenName.RiftStation, rift);
        menu.Initialize(game.Save, game.State, game.Screens);
        // Binds a Divine mode by choosing New Run under the given banner. No layouts are
        // registered here, and none are needed to bind.
        void Bind(string banner)
        {
            Press(menu, menu.menuButtons.Single(b => b.name == "DivineWarMenuButton").Button);
            Choose(game.Screens.dialog, banner, "新的一局");
        }

        Bind("Classic banner");
        // The rift station button rebinds the native slot even while Classic Divine is bound.
        Press(menu, menu.soulSaviorButton.Button);
        Assert.Equal(DivineRunMode.Native, SaveSlot.ModeFor(game.Save));
        Assert.True(game.Screens.GetScreenActive(ScreenName.RiftStation));

        game.Screens.ReturnToMainMenu();
        Bind("Region banner");
        // Hiding the rift screen keeps the Region Divine binding and its save-divineWar file name.
        rift.SetScreenActive(false);
        Assert.Equal(DivineRunMode.DivineRegion, SaveSlot.ModeFor(game.Save));
        Assert.Equal("save-divineWar", game.Save.regionRunSave.GetFileName());
        // While a Region Divine run is bound, returning to the rift station lands on the main menu
        // instead.
        game.Screens.ReturnToRiftStation();
        Assert.True(game.Screens.GetScreenActive(ScreenName.MainMenu));
        Assert.False(game.Screens.GetScreenActive(ScreenName.RiftStation));
        // Showing the rift screen rebinds the native slot, so the next return reaches the rift
        // station.
        rift.SetScreenActive(true);
        Assert.Equal(DivineRunMode.Native, SaveSlot.ModeFor(game.Save));
        Assert.Equal("save-regionRun", game.Save.regionRunSave.GetFileName());
        game.Screens.ReturnToRiftStation();
        Assert.True(game.Screens.GetScreenActive(ScreenName.RiftStation));
    }
}
