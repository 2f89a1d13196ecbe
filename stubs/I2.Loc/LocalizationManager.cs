// Stand-in for I2 Localization's I2.Loc.LocalizationManager: only what the plugin calls, reads by name or patches.
namespace I2.Loc
{
    public static class LocalizationManager { }
}
