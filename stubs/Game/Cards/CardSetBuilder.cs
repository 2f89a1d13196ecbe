// Stand-in for the game's CardSetBuilder: only what the plugin calls, reads by name or patches.
public class CardSetBuilder 
{
    public void CollectCards() { }
}
