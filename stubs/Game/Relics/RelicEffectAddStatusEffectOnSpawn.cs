// Stand-in for the game's RelicEffectAddStatusEffectOnSpawn: only what the plugin calls, reads by name or patches.
public class RelicEffectAddStatusEffectOnSpawn 
{
    public void GetStacksToApply() { }
    public void Initialize() { }
}
