// Stand-in for the game's Team: the two sides of a battle.
public class Team
{
    [System.Flags]
    public enum Type
    {
        Heroes = 1,
        Monsters = 2
    }
}
