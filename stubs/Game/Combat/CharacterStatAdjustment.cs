// Stand-in for the game's CharacterStatAdjustment: attack and health changes to show on a unit.
public class CharacterStatAdjustment
{
    public int attackAdjustment;
    public int healthAdjustment;

    public void Add(CharacterStatAdjustment other)
    {
        if (other == null)
        {
            return;
        }
        attackAdjustment += other.attackAdjustment;
        healthAdjustment += other.healthAdjustment;
    }
}
