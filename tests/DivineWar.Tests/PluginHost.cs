// Loads the plugin once, as the example does, and sets up the stand-in game's managers for each test.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DivineWar.Tests;

internal static class PluginHost
{
    internal static readonly List<(LogLevel Level, string Text)> Log = new();
    private static Plugin plugin;

    internal static Plugin Plugin => plugin ??= Load();

    private static Plugin Load()
    {
        ManualLogSource.AnyLogEvent += (_, entry) => { lock (Log) Log.Add((entry.Level, entry.Data?.ToString())); };
        var loaded = (Plugin)Chainloader.LoadPlugin(typeof(Plugin));
        UnityHost.RunFrame();
        return loaded;
    }

    internal static IEnumerable<string> Errors => Log.Where(entry => entry.Level <= LogLevel.Error).Select(entry => entry.Text);

    internal static T Data<T>(string id) where T : GameData
    {
        var item = ScriptableObject.CreateInstance<T>();
        item.name = id;
        AccessTools.Field(typeof(GameData), "id").SetValue(item, id);
        return item;
    }
}
