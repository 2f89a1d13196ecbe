// Stand-in for the game's CardStateModifiers: only what the plugin calls, reads by name or patches.
public class CardStateModifiers 
{
    public void GetMergeCardOverrideDescriptions() { }
}
