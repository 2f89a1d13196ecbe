// Stand-in for the game's CardTraitScalingAddDamage: only what the plugin calls, reads by name or patches.
public class CardTraitScalingAddDamage 
{
    public void OnApplyingDamage() { }
}
