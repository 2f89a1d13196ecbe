// Jobs of issue 14: HUD badge, mod text, essence views, logbook panels, assistant panel, settings editor and the
// service-testing buttons.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DivineWar;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DivineWar.Tests;

public class HudTests
{
    /// <summary>P-R (or P-C with classic) with a fresh run whose shard marker holds <paramref name="shards"/>.</summary>
    static SaveData Bind(Game game, int shards, bool classic = false)
    {
        var type = classic ? RunType.Normal : RunType.RunRegion;
        SaveSlot.OpenMenu(game.Save, classic ? DivineRunMode.DivineClassic : DivineRunMode.DivineRegion, type,
            (_, _) => { });
        game.Save.SetActiveRunType(type);
        var data = game.Save.CreateNewRunSaveData(type, null, false);
        var markers = DivineRunState.GetMarkers(data);
        if (classic) markers.Add("tch.divinewar.classic.v1");
        markers.Add("tch.divinewar.shards=" + shards);
        return data;
    }

    static GameObject Ui(Game game, string name, Transform parent = null)
    {
        var gameObject = new GameObject(name, typeof(RectTransform));
        if (parent == null) game.Objects.Add(gameObject);
        else gameObject.transform.SetParent(parent, false);
        return gameObject;
    }

    static T Counter<T>(Game game, Transform parent) where T : HudCountUI
    {
        var counter = Ui(game, typeof(T).Name, parent).AddComponent<T>();
        counter.countLabel = Ui(game, "Label", counter.transform).AddComponent<TextMeshProUGUI>();
        return counter;
    }

    static Hud NewHud(Game game)
    {
        var hud = Ui(game, "Hud").AddComponent<Hud>();
        hud.deckButton = Counter<DeckCountUI>(game, hud.transform);
        hud.goldUI = Counter<GoldUI>(game, hud.transform);
        return hud;
    }

    static IEnumerable<GameObject> Tree(GameObject root) =>
        new[] { root }.Concat(Enumerable.Range(0, root.transform.childCount)
            .SelectMany(i => Tree(root.transform.GetChild(i).gameObject)));

    static readonly string Assets = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "assets");

    /// <summary>The plugin's private static <paramref name="name"/> of <paramref name="type"/>.</summary>
    static HarmonyLib.Traverse Static(System.Type type, string name) => HarmonyLib.Traverse.Create(type).Field(name);

    static GameObject Named(GameObject root, string name) => Tree(root).FirstOrDefault(item => item.name == name);

    // J-UI-1: on a P-R run the Hud.Initialize postfix adds the shard badge with count/threshold, icon and tooltip.
    [Fact]
    public void ShardBadgeShowsProgressOnRegionRun()
    {
        var game = PluginHost.NewGame();
        Bind(game, 35);
        var hud = NewHud(game);

        hud.Initialize(game.Save);
        hud.Initialize(game.Save);
        UnityHost.RunFrame();

        var badges = Tree(hud.gameObject).Where(item => item.name == "Divine shards badge").ToList();
        var badge = Assert.Single(badges);
        Assert.True(badge.activeSelf);
        Assert.Equal("35/100", Named(badge, "Shard value").GetComponent<TextMeshProUGUI>().text);
        Assert.NotNull(Named(badge, "Pact shard icon").GetComponent<Image>());
        var tooltip = badge.GetComponent<TooltipProviderComponent>();
        Assert.Equal(DivineText.Get("shards.title"), tooltip.title);
        Assert.True(tooltip.body.Contains("35"), tooltip.body + "|" + tooltip.title);
        Assert.Contains("100", tooltip.body);

        // Shards change: the next frame shows the new count; a native run hides the badge.
        DivineRunState.AddShards(game.Save, 10);
        UnityHost.RunFrame();
        Assert.Equal("45/100", Named(badge, "Shard value").GetComponent<TextMeshProUGUI>().text);
        SaveSlot.SelectNative(game.Save, true);
        UnityHost.RunFrame();
        Assert.False(badge.activeSelf);
    }

    // J-UI-1: in the Classic Titan finale's looping battle the badge tooltip tells the cycle's shards.
    [Fact]
    public void ShardBadgeShowsTitanLoopHintInTitanBattle()
    {
        var game = PluginHost.NewGame();
        var data = Bind(game, 20, classic: true);
        var titan = PluginHost.Data<ScenarioData>("9928d002-921d-402e-ae3c-ceea3dd606bb");
        game.Data.balanceData = ScriptableObject.CreateInstance<BalanceData>();
        game.Data.balanceData.runData = ScriptableObject.CreateInstance<RunData>();
        game.Data.balanceData.runData.distances.AddRange(new[] { new NodeDistanceData(), new NodeDistanceData { scenario = titan } });
        data.GetRunState().SetDistance(1);
        game.Save.SetGameSequence(SaveData.GameSequence.InBattle, false);
        var hud = NewHud(game);
        hud.Initialize(game.Save);
        new HeroManager { saveManager = game.Save }.SetSpawnPattern(new SpawnPatternData { isLoopingScenario = true });
        UnityHost.RunFrame();

        var badge = Named(hud.gameObject, "Divine shards badge");
        Assert.Equal("20/100", Named(badge, "Shard value").GetComponent<TextMeshProUGUI>().text);
        Assert.Equal(DivineText.Format("shards.titanLoopHint", 20), badge.GetComponent<TooltipProviderComponent>().body);
    }

    // J-UI-2: in English the mod text falls back to the zh-CN catalog; a shard sprite tag in a tooltip or dialog
    // becomes the icon.shards text while PactShards.png is missing, and renders as the sprite once it is there; the
    // badge font is the isolated CJK font.
    [Fact]
    public void ModTextShardTagAndFont()
    {
        var game = PluginHost.NewGame();
        Assert.Equal("en", LocalizationUtil.CurrentLanguageCode);
        var tooltip = Ui(game, "Tooltip").AddComponent<TooltipUI>();
        tooltip.titleText = Ui(game, "Title", tooltip.transform).AddComponent<TextMeshProUGUI>();
        tooltip.bodyText = Ui(game, "Body", tooltip.transform).AddComponent<TextMeshProUGUI>();
        var dialog = Ui(game, "Dialog").AddComponent<Dialog>();
        var png = Path.Combine(Assets, "PactShards.png");
        var logged = PluginHost.Log.Count;
        var shipped = File.Exists(png);
        if (shipped) File.Move(png, png + ".test");
        try
        {
            tooltip.Set(DivineText.Get("shards.title"), "5 " + DivineTextIcons.ShardTag, false);
            dialog.Show(new Dialog.Data { content = DivineTextIcons.ShardTag + " 7" });
            Assert.Equal("契约碎片", tooltip.titleText.text);
            Assert.Equal("5 " + DivineText.Get("icon.shards"), tooltip.bodyText.text);
            Assert.NotEqual("icon.shards", DivineText.Get("icon.shards"));
            Assert.Equal(DivineText.Get("icon.shards") + " 7", dialog.contentLabel.text);
            Assert.Null(tooltip.bodyText.spriteAsset);

            Directory.CreateDirectory(Assets);
            File.WriteAllBytes(png, new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 64, 0, 0, 0, 64, 8, 6, 0, 0, 0 });
            tooltip.Set("", "5 " + DivineTextIcons.ShardTag, false);
            Assert.Equal("5 " + DivineTextIcons.ShardTag, tooltip.bodyText.text);
            Assert.True(tooltip.bodyText.richText);
            Assert.Equal(0, tooltip.bodyText.spriteAsset.GetSpriteIndexFromName("PactShards"));
            Assert.Equal(64, tooltip.bodyText.spriteAsset.spriteSheet.width);
            // Text without the tag gives the label its own sprite asset back.
            tooltip.Set("", "plain", false);
            Assert.Null(tooltip.bodyText.spriteAsset);
        }
        finally
        {
            File.Delete(png);
            if (shipped) File.Move(png + ".test", png);
            Static(typeof(DivineTextIcons), "shardOnly").SetValue(null);
            // The missing-art error is the expected path here; it must not count against the boot check.
            for (var i = PluginHost.Log.Count - 1; i >= logged; i--)
                if (PluginHost.Log[i].Level <= BepInEx.Logging.LogLevel.Error) PluginHost.Log.RemoveAt(i);
        }

        var hud = NewHud(game);
        hud.Initialize(game.Save);
        var font = Named(hud.gameObject, "Shard value").GetComponent<TextMeshProUGUI>().font;
        Assert.Equal("DivineWar Isolated Chinese Font", font.name);
        Assert.True(PluginHost.Logged("Created isolated TMP font from Microsoft YaHei"));
    }
}
