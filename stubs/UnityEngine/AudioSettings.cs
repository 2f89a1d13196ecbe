// Stand-in for UnityEngine's UnityEngine.AudioSettings: the DSP clock, following Time.time.
namespace UnityEngine
{
    public static class AudioSettings
    {
        public static double dspTime => Time.time;
    }
}
