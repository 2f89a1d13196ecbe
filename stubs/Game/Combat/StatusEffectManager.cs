// Stand-in for the game's StatusEffectManager: only what the plugin calls, reads by name or patches.
public class StatusEffectManager 
{
    public void GetTMPSpriteTag() { }
}
