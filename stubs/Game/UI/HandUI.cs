// Stand-in for the game's HandUI: only what the plugin calls, reads by name or patches.
public class HandUI 
{
    public void ShowHandSelection() { }
}
