// Stand-in for the game's MainMenuScreen: only what the plugin calls, reads by name or patches.
public class MainMenuScreen 
{
    public void ApplyScreenInput() { }
    public void CollectMenuButtons() { }
    public void Initialize() { }
    public void OpenStartRunDialog() { }
}
