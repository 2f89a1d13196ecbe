// Stand-in for I2 Localization's I2.Loc.SimpleJSON.JSON: only what the plugin calls, reads by name or patches.
namespace I2.Loc.SimpleJSON
{
    public static class JSON { }
}
