// Stand-in for the game's ShinyShoe.Audio.CoreMusicData: only what the plugin calls, reads by name or patches.
namespace ShinyShoe.Audio
{
    public class CoreMusicData { }
}
