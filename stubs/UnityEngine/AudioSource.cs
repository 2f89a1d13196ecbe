// Stand-in for UnityEngine's UnityEngine.AudioSource: plays a clip (nothing is heard); Play and PlayScheduled record the start.
namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public bool loop { get; set; }

        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = clip != null;
        }

        public void PlayScheduled(double time)
        {
            isPlaying = clip != null;
        }
    }
}
