// Stand-in for the game's GameEffectHelper: only what the plugin calls, reads by name or patches.
public class GameEffectHelper 
{
    public void ApplyEffect() { }
}
