// Stand-in for the game's CardStatistics: only what the plugin calls, reads by name or patches.
public class CardStatistics
{
    public enum TrackedValueType { }
}
