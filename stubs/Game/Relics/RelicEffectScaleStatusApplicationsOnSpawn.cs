// Stand-in for the game's RelicEffectScaleStatusApplicationsOnSpawn: only what the plugin calls, reads by name or patches.
public class RelicEffectScaleStatusApplicationsOnSpawn 
{
    public void GetStatusEffectAdjustments() { }
}
