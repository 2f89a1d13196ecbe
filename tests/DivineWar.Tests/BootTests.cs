using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace DivineWar.Tests;

public class BootTests
{
    // The loader creates the plugin, Awake installs every patch and logs the loaded line.
    [Fact]
    public void PluginLoadsWithEveryPatchInstalled()
    {
        var plugin = PluginHost.Plugin;

        Assert.True(plugin.enabled);
        // Errors logged while loading; later tests may log their own.
        var loaded = PluginHost.Log.FindIndex(entry => entry.Text == "Divine War 0.2.31 Punished prototype loaded");
        Assert.True(loaded >= 0);
        Assert.DoesNotContain(PluginHost.Log.Take(loaded), entry => entry.Level <= BepInEx.Logging.LogLevel.Error);
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
            .Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
        var patchClasses = typeof(Plugin).Assembly.GetTypes()
            .Where(type => type.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
        Assert.NotEmpty(patchClasses);
        Assert.Empty(patchClasses.Where(type => !applied.Contains(type)).Select(type => type.FullName));
    }
}
