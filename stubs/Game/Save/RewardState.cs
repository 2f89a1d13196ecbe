// Stand-in for the game's RewardState: only what the plugin calls, reads by name or patches.
public class RewardState
{
    public class Location { }
}
