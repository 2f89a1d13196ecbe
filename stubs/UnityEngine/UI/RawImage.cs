// Stand-in for UnityEngine's UnityEngine.UI.RawImage: only what the plugin calls, reads by name or patches.
namespace UnityEngine.UI
{
    public class RawImage : Graphic { }
}
