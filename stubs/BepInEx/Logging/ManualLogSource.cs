// Stand-in for BepInEx's BepInEx.Logging.ManualLogSource: only what the plugin calls, reads by name or patches.
namespace BepInEx.Logging
{
    public class ManualLogSource { }
}
