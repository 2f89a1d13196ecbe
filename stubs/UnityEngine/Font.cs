// Stand-in for UnityEngine's UnityEngine.Font: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class Font : Object { }
}
