// Stand-in for the game's Damage: the kinds of damage.
public class Damage
{
    public enum Type
    {
        Default
    }
}
