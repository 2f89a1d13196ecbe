// Stand-in for the game's GameStateManager: only what the plugin calls, reads by name or patches.
public class GameStateManager 
{
    public void ContinueRun() { }
    public void LeaveGame() { }
    public void MoveRegionRunToRegion() { }
    public void StartGame() { }
    public void StartRun() { }
}
