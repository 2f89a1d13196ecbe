// Stand-in for BepInEx's BepInEx.BaseUnityPlugin: only what the plugin calls, reads by name or patches.
namespace BepInEx
{
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
}
