// Stand-in for the game's DamageHelper: questions about a hit's damage.
public static class DamageHelper
{
    public static bool IsPiercingDamage(CharacterState attacker, CardState damageSourceCard, RelicState damageSourceRelic)
    {
        return attacker != null && attacker.HasStatusEffect("piercing");
    }
}
