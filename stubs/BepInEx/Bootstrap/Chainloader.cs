// Stand-in for BepInEx's BepInEx.Bootstrap.Chainloader: only what the plugin calls, reads by name or patches.
namespace BepInEx.Bootstrap
{
    public static class Chainloader { }
}
