// Stand-in for the game's CharacterTriggerData: only what the plugin calls, reads by name or patches.
public class CharacterTriggerData
{
    public enum Trigger { }
}
