// Stand-in for the game's CardEffectDamage: only what the plugin calls, reads by name or patches.
public class CardEffectDamage 
{
    public void WillEffectKillTarget() { }
}
