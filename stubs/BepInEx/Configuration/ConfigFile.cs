// Stand-in for BepInEx's BepInEx.Configuration.ConfigFile: six plugin files import BepInEx.Configuration but use nothing from it, so this stays empty; it only gives the namespace a type.
namespace BepInEx.Configuration
{
    public class ConfigFile
    {
    }
}
