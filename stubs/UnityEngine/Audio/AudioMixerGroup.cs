// Stand-in for UnityEngine's UnityEngine.Audio.AudioMixerGroup: only what the plugin calls, reads by name or patches.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : UnityEngine.Object { }
}
