// Stand-in for the game's RunSetupScreen: only what the plugin calls, reads by name or patches.
public class RunSetupScreen 
{
    public void Initialize() { }
}
