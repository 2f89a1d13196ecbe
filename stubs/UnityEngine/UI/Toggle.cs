// Stand-in for UnityEngine's UnityEngine.UI.Toggle: only what the plugin calls, reads by name or patches.
namespace UnityEngine.UI
{
    public class Toggle : Selectable { }
}
