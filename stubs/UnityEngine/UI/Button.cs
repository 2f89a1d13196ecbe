// Stand-in for UnityEngine's UnityEngine.UI.Button: only what the plugin calls, reads by name or patches.
namespace UnityEngine.UI
{
    public class Button : Selectable { }
}
