// Stand-in for UnityEngine's UnityEngine.UI.Image: only what the plugin calls, reads by name or patches.
namespace UnityEngine.UI
{
    public class Image : Graphic { }
}
