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
    private static readonly string Assets =
        Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!, "assets");

    /// <summary>A main menu as the game builds it: start-run and rift buttons, each with a label, and the background art.</summary>
    private static MainMenuScreen Menu(Game game)
    {
        var menu = game.Add<MainMenuScreen>("MainMenu");
        var background = new GameObject("Background", typeof(RectTransform), typeof(Image));
        background.transform.SetParent(menu.transform, false);
        background.GetComponent<Image>().sprite = Sprite.Create(new Texture2D(2000, 1200), new Rect(0, 0, 2000, 1200), new Vector2(0.5f, 0.5f));
        background.GetComponent<Image>().sprite.name = "BG_CovenantOutpost2";
        var buttons = new GameObject("Buttons", typeof(RectTransform));
        buttons.transform.SetParent(menu.transform, false);
        menu.startRunButton = MenuButton(buttons.transform, "StartRun");
        menu.soulSaviorButton = MenuButton(buttons.transform, "RiftStation");
        menu.startRunOptionsDialog = game.Add<GameModeOptionsDialog>();
        game.Screens.RegisterScreen(ScreenName.MainMenu, menu);
        return menu;
    }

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

    private static void Press(MainMenuScreen menu, GameUISelectableButton button) =>
        menu.ApplyScreenInput(new CoreInputControlMapping(), button, InputManager.Controls.Submit);

    /// <summary>A PNG header of the given size: the art loader reads only the size.</summary>
    private static void WritePng(string file, int width, int height)
    {
        var bytes = new byte[33];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(bytes, 0);
        BitConverter.GetBytes(width).Reverse().ToArray().CopyTo(bytes, 16);
        BitConverter.GetBytes(height).Reverse().ToArray().CopyTo(bytes, 20);
        File.WriteAllBytes(Path.Combine(Assets, file), bytes);
    }

    /// <summary>The entry caches its art for the process: forget it so each test loads what it wrote.</summary>
    private static void ForgetArt()
    {
        foreach (var name in new[] { "groundSprite", "highlightSprite", "stationSprite" })
            AccessTools.Field(typeof(DivineEntry), name).SetValue(null, null);
    }

    // J-ENTRY-1: Initialize on the main menu clones the start-run button into the Divine entry and lays the station art
    // over the background.
    [Fact]
    public void MainMenuGetsDivineEntryAndStationArt()
    {
        var game = PluginHost.NewGame();
        Directory.CreateDirectory(Assets);
        ForgetArt();
        try
        {
            WritePng("MainMenuGroundPatch.png", 2000, 1200);
            WritePng("MainMenuStation.png", 740, 555);
            WritePng("MainMenuStationHighlight.png", 740, 555);
            var menu = Menu(game);

            menu.Initialize(game.Save, game.State, game.Screens);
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
            Assert.Equal(new[] { "DivineWarGroundPatch", "DivineWarStationHighlight", "DivineWarStation" },
                Enumerable.Range(0, background.childCount).Select(i => background.GetChild(i).name));
            var highlight = background.Find("DivineWarStationHighlight").gameObject;
            Assert.False(highlight.activeSelf);
            entry.Button.SetSelectionState(true, false, false);
            Assert.True(highlight.activeSelf);
            Assert.Equal(740, background.Find("DivineWarStation").GetComponent<Image>().sprite.rect.width);
        }
        finally
        {
            Directory.Delete(Assets, true);
            ForgetArt();
        }
    }

    // J-ENTRY-1 with no art beside the plugin: the entry still installs, and the missing file is logged.
    [Fact]
    public void MainMenuEntryWithoutArtLogsMissingFile()
    {
        var game = PluginHost.NewGame();
        ForgetArt();
        var menu = Menu(game);

        menu.Initialize(game.Save, game.State, game.Screens);

        Assert.Single(menu.menuButtons, b => b.name == "DivineWarMenuButton");
        Assert.True(PluginHost.Logged("Divine War main-menu art missing: " + Path.Combine(Assets, "MainMenuGroundPatch.png")));
        Assert.Empty(menu.transform.Find("Background").Cast<Transform>());
    }
}
