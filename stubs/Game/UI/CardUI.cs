// Stand-in for the game's CardUI: only what the plugin calls, reads by name or patches.
public class CardUI 
{
    public void SetCardActiveInDeckScreen() { }
    public void UpdateTextContent() { }
}
