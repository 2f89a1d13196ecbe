// Stand-in for the game's Damage: only what the plugin calls, reads by name or patches.
public class Damage
{
    public enum Type { }
}
