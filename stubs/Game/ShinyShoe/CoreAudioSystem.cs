// Stand-in for the game's ShinyShoe.Audio.CoreAudioSystem: plays a music track by name; PlayMusicInternal is the coroutine that gives each of the track's clips, in order, its own AudioSource and plays it.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ShinyShoe.Audio
{
    public class CoreAudioSystem : MonoBehaviour
    {
        public CoreAudioSystemData AudioSystemData;
        public List<AudioSource> musicSources = new List<AudioSource>();

        public IEnumerator PlayMusicInternal(string trackName)
        {
            CoreMusicData.MusicDefinition track = FindTrack(trackName);
            if (track == null)
            {
                yield break;
            }
            foreach (CoreMusicData.MusicClip entry in track.Clips)
            {
                AudioSource source = gameObject.AddComponent<AudioSource>();
                source.clip = entry.Clip;
                musicSources.Add(source);
                source.Play();
                yield return null;
            }
        }

        private CoreMusicData.MusicDefinition FindTrack(string trackName)
        {
            CoreMusicData.MusicDefinition[] tracks = AudioSystemData?.MusicDefData?.Tracks;
            if (tracks == null)
            {
                return null;
            }
            foreach (CoreMusicData.MusicDefinition track in tracks)
            {
                if (track != null && track.Name == trackName)
                {
                    return track;
                }
            }
            return null;
        }
    }
}
