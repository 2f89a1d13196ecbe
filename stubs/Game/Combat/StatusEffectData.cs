// Stand-in for the game's StatusEffectData: only what the plugin calls, reads by name or patches.
public class StatusEffectData
{
    public enum DisplayCategory { }
    public enum TriggerStage { }
}
