// Stand-in for UnityEngine's UnityEngine.Audio.AudioMixerSnapshot: a saved mixer state placeholder.
namespace UnityEngine.Audio
{
    public class AudioMixerSnapshot : Object
    {
    }
}
