// Stand-in for the game's SoulSaviorRunSetupScreen: only what the plugin calls, reads by name or patches.
public class SoulSaviorRunSetupScreen 
{
    public void ApplyScreenInput() { }
    public void CreateStartingConditions() { }
    public void Initialize() { }
}
