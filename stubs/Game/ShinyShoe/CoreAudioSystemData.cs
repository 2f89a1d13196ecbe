// Stand-in for the game's ShinyShoe.Audio.CoreAudioSystemData: the audio system's data; the plugin reads its music data.
namespace ShinyShoe.Audio
{
    public class CoreAudioSystemData
    {
        public CoreMusicData MusicDefData;
    }
}
