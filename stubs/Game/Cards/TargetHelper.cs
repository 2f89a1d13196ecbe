// Stand-in for the game's TargetHelper: only what the plugin calls, reads by name or patches.
public class TargetHelper 
{
    public void CheckTargetsOverride() { }
}
