// Stand-in for the game's Team: only what the plugin calls, reads by name or patches.
public class Team
{
    [System.Flags] public enum Type {
        Monsters,
    }
}
