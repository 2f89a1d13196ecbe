// Stand-in for the game's RunSummaryScreen: only what the plugin calls, reads by name or patches.
public class RunSummaryScreen
{
    public class RunSummaryLeaderboardData { }
}
