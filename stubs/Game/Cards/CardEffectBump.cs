// Stand-in for the game's CardEffectBump: only what the plugin calls, reads by name or patches.
public class CardEffectBump 
{
    public void ApplyEffect() { }
}
