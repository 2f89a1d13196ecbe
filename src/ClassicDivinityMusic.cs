/*
 * Swaps the Titans battle track for a bundled intro and loop when the divine finale uses Divinity
 * music, and plays the two clips back to back. A prefix on PlayBattleMusic turns the track name
 * into a prefixed local key, registers a music definition for it in the audio system's data the
 * first time, and falls back to the native track whenever something is missing. A transpiler on
 * the music coroutine sends its single AudioSource.Play call through Play, which starts the intro
 * on the DSP clock and the loop at the moment the intro ends. The prefix only uses the local key
 * after the transpiler has succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using ShinyShoe;
using ShinyShoe.Audio;
using UnityEngine;
using UnityEngine.Audio;

namespace DivineWar;

internal static class ClassicDivinityMusic
{
    private const string TrackPrefix = "DivineWar_Divinity_";
    private const string NativeTitanTrack = "BattleMusic_Titans";
    internal const string TrackTitleKey = "tch.divinewar.classic.divinity.music";
    internal const string TrackTitle = "TheLastDivinityRearranged";

    /// <summary>
    /// Loaded by LoadLocalClips and compared by reference in Play to tell the intro and the loop
    /// apart.
    /// </summary>
    private static AudioClip intro;
    private static AudioClip loop;
    /// <summary>
    /// DSP time at which the intro ends; the intro's Play call sets it and the loop's Play call
    /// reads it, so the intro has to be played first.
    /// </summary>
    private static double loopStart;
    /// <summary>
    /// Set only when the transpiler found exactly one Play call to reroute.
    /// </summary>
    private static bool scheduleHookReady;

    /// <summary>
    /// A track name with this prefix is treated as a local mix whose fallback is the name that
    /// follows the prefix.
    /// </summary>
    internal static string WithLocalMix(string nativeTrack) => TrackPrefix + nativeTrack;

    [HarmonyPatch(typeof(SoundManager), "PlayBattleMusic")]
    private static class RegisterBattleTrack
    {
        private static void Prefix(
            ref string trackNameOverride,
            CoreAudioSystem ___audioSystem,
            List<SoundManager.BattleMusicTrack> ___bossBattleMusicTracks,
            SaveManager ___saveManager
        )
        {
            bool usesDivinityMusic =
                trackNameOverride == NativeTitanTrack && ClassicDivineFinale.UsesDivinityMusic(___saveManager);
            if (usesDivinityMusic)
            {
                trackNameOverride = WithLocalMix(trackNameOverride);
            }
            if (trackNameOverride?.StartsWith(TrackPrefix, StringComparison.Ordinal) != true)
            {
                return;
            }

            // The override is set back to the native name first, so every early return or caught
            // exception below leaves the native track playing.
            string localKey = trackNameOverride;
            string fallback = localKey[TrackPrefix.Length..];
            trackNameOverride = fallback;
            if (!scheduleHookReady || ___audioSystem == null)
            {
                return;
            }

            try
            {
                CoreMusicData data = Traverse.Create(___audioSystem)
                    .Field<CoreAudioSystemData>("AudioSystemData")
                    .Value?.MusicDefData;
                if (data?.Tracks == null)
                {
                    return;
                }
                // Registration happens once per music data: a copy of the native track's mixer and
                // snapshots gets the intro and loop as its clips, both on that mixer's Master
                // group.
                if (!data.Tracks.Any(track => track.Name == localKey))
                {
                    CoreMusicData.MusicDefinition nativeTrack =
                        data.Tracks.FirstOrDefault(track => track.Name == fallback);
                    if (nativeTrack?.Mixer == null || !LoadLocalClips())
                    {
                        return;
                    }
                    AudioMixerGroup group = nativeTrack.Mixer
                        .FindMatchingGroups("Master")
                        .FirstOrDefault(group => group.name == "Master");
                    if (group == null)
                    {
                        return;
                    }
                    CoreMusicData.MusicDefinition definition = new()
                    {
                        Name = localKey,
                        Mixer = nativeTrack.Mixer,
                        Snapshots = nativeTrack.Snapshots,
                        Clips =
                        [
                            new() { Clip = intro, MixerGroup = group },
                            new() { Clip = loop, MixerGroup = group }
                        ]
                    };
                    data.Tracks = data.Tracks.Append(definition).ToArray();
                    Plugin.Log($"Registered local battle music: {TrackTitle}");
                }
                if (usesDivinityMusic)
                {
                    ClassicDivinityBattle.RegisterMusicTitle();
                }
                // Adds a boss track entry with the title key unless one with the same key already
                // exists.
                if (
                    !___bossBattleMusicTracks.Any(track => track.trackNameData == localKey)
                )
                {
                    ___bossBattleMusicTracks.Add(
                        new SoundManager.BattleMusicTrack
                        {
                            trackNameData = localKey,
                            publicTrackNameKey = TrackTitleKey
                        }
                    );
                }
                // Only reached when every step above succeeded.
                trackNameOverride = localKey;
            }
            catch (Exception exception)
            {
                Plugin.Error(exception);
            }
        }
    }

    /// <summary>
    /// Returns true at once when both clips are cached; otherwise it loads them from a bundle in an
    /// assets folder next to the plugin assembly.
    /// </summary>
    private static bool LoadLocalClips()
    {
        if (intro != null && loop != null)
        {
            return true;
        }
        string bundlePath = Path.Combine(
            Path.GetDirectoryName(typeof(ClassicDivinityMusic).Assembly.Location),
            "assets",
            "DivinityMusic",
            "divinity-music.bundle"
        );
        if (!File.Exists(bundlePath))
        {
            return false;
        }
        AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
        if (bundle == null)
        {
            return false;
        }
        AudioClip introClip = bundle.LoadAsset<AudioClip>("assets/intro.wav");
        AudioClip loopClip = bundle.LoadAsset<AudioClip>("assets/loop.wav");
        // Both clips must share their sample rate and channel count. If they do not, the bundle is
        // unloaded with its assets and false is returned, so a later call tries again.
        if (
            introClip == null
            || loopClip == null
            || introClip.frequency != loopClip.frequency
            || introClip.channels != loopClip.channels
        )
        {
            bundle.Unload(true);
            return false;
        }
        intro = introClip;
        loop = loopClip;
        return true;
    }

    [HarmonyPatch]
    private static class ScheduleIntroAndLoop
    {
        /// <summary>
        /// Targets MoveNext of the PlayMusicInternal enumerator, where the coroutine's body runs.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.EnumeratorMoveNext(
                AccessTools.Method(
                    typeof(CoreAudioSystem),
                    "PlayMusicInternal"
                )
            );

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions
        )
        {
            var code = instructions.ToList();
            var play = AccessTools.Method(typeof(AudioSource), nameof(AudioSource.Play), Type.EmptyTypes);
            var calls = code.Where(instruction => instruction.Calls(play)).ToArray();
            // With zero or several Play calls the code is left unchanged and scheduleHookReady
            // stays false.
            if (calls.Length != 1)
            {
                return code;
            }

            // A static method taking an AudioSource uses the same instance the original call left
            // on the stack, so only the opcode and operand change.
            calls[0].opcode = OpCodes.Call;
            calls[0].operand = AccessTools.Method(
                typeof(ScheduleIntroAndLoop),
                nameof(Play),
                [typeof(AudioSource)]
            );
            scheduleHookReady = true;
            return code;
        }

        /// <summary>
        /// Stands in for AudioSource.Play inside the music coroutine; only the two bundled clips
        /// get scheduled playback.
        /// </summary>
        private static void Play(AudioSource source)
        {
            AudioClip clip = source.clip;
            if (clip != null && clip == intro)
            {
                source.loop = false;
                clip.LoadAudioData();
                loop.LoadAudioData();
                // The intro starts 0.15 s ahead on the DSP clock, and loopStart adds the intro's
                // length to that start: 441000 samples at 44100 Hz add 10 s.
                double start = AudioSettings.dspTime + 0.15;
                loopStart = start + (double)clip.samples / clip.frequency;
                source.PlayScheduled(start);
            }
            else if (clip != null && clip == loop)
            {
                source.PlayScheduled(loopStart);
            }
            else
            {
                // Any other clip plays at once, as before.
                source.Play();
            }
        }
    }
}
