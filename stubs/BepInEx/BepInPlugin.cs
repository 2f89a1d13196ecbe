// Stand-in for BepInEx's BepInEx.BepInPlugin: the plugin's name (its id and version are given, not read).
namespace BepInEx
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class BepInPlugin : System.Attribute
    {
        public string Name { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }
    }
}
