// Stand-in for the game's ReplayManager: only what the plugin calls, reads by name or patches.
public class ReplayManager
{
    public class ReplayStartParams { }
    public void StartPlayback() { }
}
