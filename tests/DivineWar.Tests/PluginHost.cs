// Loads the plugin once, as the example does, and sets up a fresh stand-in game (managers, data, save folder)
// for each test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DivineWar.Tests;

internal sealed class Game
{
    internal readonly AllGameData Data = new();
    internal readonly RelicManager Relics = new();
    internal SaveManager Save;
    internal GameStateManager State;
    internal ScreenManager Screens;
    internal AllGameManagers Managers;
    internal readonly List<GameObject> Objects = new();

    /// <summary>A component on a new GameObject that the next NewGame destroys.</summary>
    internal T Add<T>(string name = null) where T : Component
    {
        var gameObject = new GameObject(name ?? typeof(T).Name);
        Objects.Add(gameObject);
        return gameObject.AddComponent<T>();
    }
}

internal sealed class Cleanup(Action action) : IDisposable
{
    public void Dispose() => action();
}

internal static class PluginHost
{
    internal static readonly List<(LogLevel Level, string Text)> Log = new();
    private static Plugin plugin;
    private static Game current;
    private static int newGameAt;

    internal static Plugin Plugin => plugin ??= Load();

    private static Plugin Load()
    {
        ManualLogSource.AnyLogEvent += (_, entry) => { lock (Log) Log.Add((entry.Level, entry.Data?.ToString())); };
        var loaded = (Plugin)Chainloader.LoadPlugin(typeof(Plugin));
        UnityHost.RunFrame();
        return loaded;
    }

    internal static IEnumerable<string> Errors => Log.Where(entry => entry.Level <= LogLevel.Error).Select(entry => entry.Text);

    /// <summary>Runs a coroutine and the coroutines it yields to their end (other yields, such as waits, pass).</summary>
    internal static void Drain(System.Collections.IEnumerator routine)
    {
        var stack = new Stack<System.Collections.IEnumerator>();
        stack.Push(routine);
        while (stack.Count > 0)
            if (!stack.Peek().MoveNext()) stack.Pop();
            else if (stack.Peek().Current is System.Collections.IEnumerator inner) stack.Push(inner);
    }

    internal static string Assets => Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "assets");

    /// <summary>Puts the bytes (null: no file) at a path under the plugin's assets/; on dispose the shipped file is back.</summary>
    internal static IDisposable Asset(string path, byte[] bytes)
    {
        path = Path.Combine(Assets, path);
        bool shipped = File.Exists(path);
        if (shipped) File.Move(path, path + ".shipped");
        if (bytes != null) File.WriteAllBytes(path, bytes);
        return new Cleanup(() =>
        {
            File.Delete(path);
            if (shipped) File.Move(path + ".shipped", path);
        });
    }

    /// <summary>
    /// The Divinity art loads once per process: forget what was loaded, put the given files (null: none) into assets/,
    /// and on dispose put the shipped files and the loaded state back.
    /// </summary>
    internal static IDisposable DivinityArt(params (string Path, byte[] Bytes)[] files)
    {
        var fields = new[] { "loadAttempted", "body", "portrait", "bodyMaterial" }.Select(name => AccessTools.Field(typeof(ClassicDivinityArt), name))
            .Concat(new[] { "attempted", "original" }.Select(name => AccessTools.Field(typeof(ClassicDivinityCleanseArt), name))).ToArray();
        object[] saved = fields.Select(field => field.GetValue(null)).ToArray();
        foreach (var field in fields) field.SetValue(null, field.FieldType == typeof(bool) ? false : null);
        var swapped = files.Select(file => Asset(file.Path, file.Bytes)).ToArray();
        return new Cleanup(() =>
        {
            foreach (var file in swapped) file.Dispose();
            for (int i = 0; i < fields.Length; i++) fields[i].SetValue(null, saved[i]);
        });
    }

    /// <summary>Whether a line logged since the current <see cref="NewGame"/> holds the text.</summary>
    internal static bool Logged(string text) => Log.Skip(newGameAt).Any(entry => entry.Text != null && entry.Text.Contains(text));

    /// <summary>
    /// The plugin loaded, and a new game: managers, empty data, a save manager whose files go to a new folder, no
    /// Divine selection.
    /// </summary>
    internal static Game NewGame()
    {
        _ = Plugin;
        if (current != null)
        {
            foreach (var gameObject in current.Objects) UnityEngine.Object.DestroyImmediate(gameObject);
            Directory.Delete(SaveManager.saveFolder, true);
        }
        var game = current = new Game();
        newGameAt = Log.Count;
        SaveManager.saveFolder = Directory.CreateTempSubdirectory("divinewar-").FullName;
        game.Save = new SaveManager { allGameData = game.Data, relicManager = game.Relics };
        game.Save.metagameSaveData.hasSeenFtueScenario = true;
        game.Relics.saveManager = game.Save;
        game.Screens = game.Add<ScreenManager>();
        game.State = new GameStateManager { saveManager = game.Save, screenManager = game.Screens };
        game.Managers = game.Add<AllGameManagers>();
        game.Managers.saveManager = game.Save;
        game.Managers.gameStateManager = game.State;
        game.Managers.screenManager = game.Screens;
        game.Managers.relicManager = game.Relics;
        game.Managers.inputManager = game.Add<InputManager>();
        game.Managers.soundManager = game.Add<SoundManager>();
        game.Managers.timeScaleManager = new TimeScaleManager();
        game.Relics.coreGameManagers = game.Managers;
        // The game has one main language source for the whole process (English and Simplified Chinese here).
        if (I2.Loc.LocalizationManager.Sources.Count == 0)
            I2.Loc.LocalizationManager.Sources.Add(new I2.Loc.LanguageSourceData
                { mLanguages = { new I2.Loc.LanguageData { Code = "en" }, new I2.Loc.LanguageData { Code = "zh-CN" } } });
        return game;
    }

    internal static T Data<T>(string id) where T : GameData
    {
        var item = ScriptableObject.CreateInstance<T>();
        item.name = id;
        AccessTools.Field(typeof(GameData), "id").SetValue(item, id);
        return item;
    }
}
