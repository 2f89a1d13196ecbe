// Stand-in for UnityEngine's UnityEngine.Audio.AudioMixer: a mixer whose groups (registered by the host) are found by name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        public List<AudioMixerGroup> groups = new List<AudioMixerGroup>();

        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            groups.Where(group => group != null && group.name.IndexOf(subPath ?? "", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    }
}
