// Stand-in for the game's ScreenManager: only what the plugin calls, reads by name or patches.
public class ScreenManager
{
    public delegate void ScreenActiveCallback(object screen);
    public void ReturnToRiftStation() { }
    public void ShowScreen() { }
}
