// Stand-in for UnityEngine's UnityEngine.AudioSource: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class AudioSource : Behaviour { }
}
