// Stand-in for the game's CardTraitScalingAddDamage: the trait that adds damage to its card's hits.
public class CardTraitScalingAddDamage : CardTraitState
{
    public override int OnApplyingDamage(ApplyingDamageParameters damageParams, ICoreGameManagers coreGameManagers)
    {
        int damage = damageParams.damage;
        if (damageParams.damageSourceCard == GetCard())
        {
            damage += GetParamInt();
        }
        return damage;
    }
}
