// Stand-in for BepInEx's BepInEx.Configuration.ConfigFile: only what the plugin calls, reads by name or patches.
namespace BepInEx.Configuration
{
    public class ConfigFile { }
}
