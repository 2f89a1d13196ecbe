// Stand-in for UnityEngine's UnityEngine.AudioClip: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class AudioClip : Object { }
}
