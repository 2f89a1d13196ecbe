// Stand-in for the game's RelicEffectAddTrigger: only what the plugin calls, reads by name or patches.
public class RelicEffectAddTrigger 
{
    public void GetTriggerData() { }
    public void Initialize() { }
}
