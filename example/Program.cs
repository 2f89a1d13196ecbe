// The program's start: does the host's part and no more. It sets up the stand-in game's managers and a little
// game data, loads DivineWar.dll the way the plugin loader does, runs a few frames and prints the plugin's log.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

internal static class Program
{
    private static int Main()
    {
        ManualLogSource.AnyLogEvent += (_, entry) => Console.WriteLine($"[{entry.Level,-7}:{entry.Source.SourceName,10}] {entry.Data}");

        // The game's managers and data: two clans with their champions, a pyre and two units. Their ids are the
        // ones the plugin's id lists (src/Resources/*-ids.txt) name.
        var data = new AllGameData();
        foreach (var (clan, champion) in new[] { ("clan-alpha", "champion-alpha"), ("clan-beta", "champion-beta") })
        {
            var card = Data<CardData>(champion);
            var character = Data<CharacterData>(champion);
            card.spawnCharacterData = character;
            var clanData = Data<ClassData>(clan);
            clanData.championCards.Add(card);
            data.classDatas.Add(clanData);
            data.cardDatas.Add(card);
            data.characterDatas.Add(character);
        }
        data.characterDatas.Add(Data<CharacterData>("pyre-basic"));
        data.characterDatas.Add(Data<CharacterData>("unit-alpha"));
        data.characterDatas.Add(Data<CharacterData>("unit-beta"));
        var managers = new GameObject("AllGameManagers").AddComponent<AllGameManagers>();
        managers.saveManager = new SaveManager { allGameData = data };
        managers.screenManager = new GameObject("ScreenManager").AddComponent<ScreenManager>();

        // The loader's part: load the DLL, find the [BepInPlugin] class and create its component.
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DivineWar.dll"));
        var pluginType = assembly.GetTypes().Single(type => type.GetCustomAttribute<BepInPlugin>() != null);
        var plugin = Chainloader.LoadPlugin(pluginType);
        UnityHost.RunFrames(3);

        var patched = Harmony.GetAllPatchedMethods().Count();
        Console.WriteLine($"{pluginType.FullName} enabled={plugin.enabled}, patched methods={patched}");
        return plugin.enabled ? 0 : 1;
    }

    private static T Data<T>(string id) where T : GameData
    {
        var item = ScriptableObject.CreateInstance<T>();
        item.name = id;
        AccessTools.Field(typeof(GameData), "id").SetValue(item, id);
        return item;
    }
}
