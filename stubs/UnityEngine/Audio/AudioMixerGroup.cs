// Stand-in for UnityEngine's UnityEngine.Audio.AudioMixerGroup: an audio mixer group placeholder.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
