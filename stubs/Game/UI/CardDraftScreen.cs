// Stand-in for the game's CardDraftScreen: only what the plugin calls, reads by name or patches.
public class CardDraftScreen 
{
    public void Setup() { }
}
