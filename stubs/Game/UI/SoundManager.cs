// Stand-in for the game's SoundManager: picks battle music tracks and hands them to the audio system; holds the sfx pause flag.
using System.Collections.Generic;
using ShinyShoe.Audio;
using UnityEngine;

public class SoundManager : MonoBehaviour
{
    public class BattleMusicTrack
    {
        public string trackNameData;
        public string publicTrackNameKey;
    }

    public CoreAudioSystem audioSystem;
    public SaveManager saveManager;
    public List<BattleMusicTrack> battleMusicTracks = new List<BattleMusicTrack>();
    public List<BattleMusicTrack> bossBattleMusicTracks = new List<BattleMusicTrack>();
    public string currentTrackName;
    public bool sfxPaused;

    public void PlayBattleMusic(bool isBossBattle, string trackNameOverride)
    {
        List<BattleMusicTrack> tracks = isBossBattle ? bossBattleMusicTracks : battleMusicTracks;
        string track = trackNameOverride;
        if (string.IsNullOrEmpty(track) && tracks.Count > 0)
        {
            track = tracks[0].trackNameData;
        }
        if (string.IsNullOrEmpty(track))
        {
            return;
        }
        currentTrackName = track;
        if (audioSystem != null)
        {
            audioSystem.StartCoroutine(audioSystem.PlayMusicInternal(track));
        }
    }

    public bool IsSfxPaused() => sfxPaused;

    public void SetSfxPaused(bool paused)
    {
        sfxPaused = paused;
    }
}
