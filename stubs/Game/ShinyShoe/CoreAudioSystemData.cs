// Stand-in for the game's ShinyShoe.Audio.CoreAudioSystemData: only what the plugin calls, reads by name or patches.
namespace ShinyShoe.Audio
{
    public class CoreAudioSystemData { }
}
