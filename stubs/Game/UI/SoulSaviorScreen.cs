// Stand-in for the game's SoulSaviorScreen: only what the plugin calls, reads by name or patches.
public class SoulSaviorScreen 
{
    public void Initialize() { }
    public void SetScreenActive() { }
}
