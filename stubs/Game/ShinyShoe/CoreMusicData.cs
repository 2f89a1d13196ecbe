// Stand-in for the game's ShinyShoe.Audio.CoreMusicData: the music tracks, each a name, its mixer and its clips in play order.
using UnityEngine;
using UnityEngine.Audio;

namespace ShinyShoe.Audio
{
    public class CoreMusicData
    {
        public MusicDefinition[] Tracks = new MusicDefinition[0];

        public class MusicDefinition
        {
            public string Name;
            public AudioMixer Mixer;
            public AudioMixerSnapshot[] Snapshots = new AudioMixerSnapshot[0];
            public MusicClip[] Clips = new MusicClip[0];
        }

        public class MusicClip
        {
            public AudioClip Clip;
            public AudioMixerGroup MixerGroup;
        }
    }
}
