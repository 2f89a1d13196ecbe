// Stand-in for the game's StartingConditions: only what the plugin calls, reads by name or patches.
public class StartingConditions
{
    public class ClassLevelInfo { }
}
