// Stand-in for the game's CardTraitState: the base of a card's runtime traits, created from CardTraitData.traitStateName.
using System;
using System.Reflection;

public class CardTraitState
{
    public class ApplyingDamageParameters
    {
        public int damage;
        public CardState damageSourceCard;
        public CharacterState targetCharacter;
        public CharacterState attacker;
        public Damage.Type damageType;
    }

    public CardTraitData cardTraitData;
    public CardState card;

    internal static CardTraitState Create(CardTraitData cardTraitData, CardState card)
    {
        string name = cardTraitData?.GetTraitStateName();
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        Type type = GameClassNames.Find(name);
        if (type == null || !typeof(CardTraitState).IsAssignableFrom(type))
        {
            return null;
        }
        var trait = (CardTraitState)Activator.CreateInstance(type);
        trait.Setup(cardTraitData, card);
        return trait;
    }

    public virtual void Setup(CardTraitData cardTraitData, CardState card)
    {
        this.cardTraitData = cardTraitData;
        this.card = card;
    }

    public CardTraitData GetCardTraitData() => cardTraitData;
    public CardState GetCard() => card;
    public int GetParamInt() => cardTraitData?.GetParamInt() ?? 0;
    public bool GetParamBool() => cardTraitData?.GetParamBool() ?? false;

    public virtual int OnApplyingDamage(ApplyingDamageParameters damageParams, ICoreGameManagers coreGameManagers)
    {
        return damageParams.damage;
    }
}
