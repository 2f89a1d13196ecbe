// Stand-in for BepInEx's BepInEx.BepInPlugin: the plugin's id, name and version.
namespace BepInEx
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class BepInPlugin : System.Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new System.Version(Version);
        }
    }
}
