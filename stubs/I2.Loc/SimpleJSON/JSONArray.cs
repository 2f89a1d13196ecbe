// Stand-in for I2 Localization's I2.Loc.SimpleJSON.JSONArray: only what the plugin calls, reads by name or patches.
namespace I2.Loc.SimpleJSON
{
    public class JSONArray : JSONNode { }
}
