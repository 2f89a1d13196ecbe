// Stand-in for the game's Hud: only what the plugin calls, reads by name or patches.
public class Hud 
{
    public void Initialize() { }
}
