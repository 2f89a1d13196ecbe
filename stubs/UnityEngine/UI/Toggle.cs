// Stand-in for UnityEngine's UnityEngine.UI.Toggle: named by the plugin, no member used.
namespace UnityEngine.UI
{
    public class Toggle : Selectable
    {
    }
}
