// Stand-in for the game's CharacterUI: only what the plugin calls, reads by name or patches.
public class CharacterUI 
{
    public void Setup() { }
}
