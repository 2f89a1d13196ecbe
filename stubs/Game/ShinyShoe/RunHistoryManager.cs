// Stand-in for the game's ShinyShoe.SyncData.RunHistoryManager: only what the plugin calls, reads by name or patches.
namespace ShinyShoe.SyncData
{
    public class RunHistoryManager { }
}
