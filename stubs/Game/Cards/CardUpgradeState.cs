// Stand-in for the game's CardUpgradeState: one upgrade applied to a card, made from a CardUpgradeData.
using System.Collections.Generic;

public class CardUpgradeState
{
    public string cardUpgradeDataId;
    public CardUpgradeData cardUpgradeData;
    public int attackDamage;
    public int additionalHP;
    public int additionalHeal;
    public int additionalSize;
    public int costReduction;
    public bool isTemporary;
    public bool fromRelic;
    public List<CharacterTriggerData> triggerUpgrades = new List<CharacterTriggerData>();

    public void Setup(CardUpgradeData cardUpgradeData, bool isTemporary, bool fromRelic)
    {
        this.cardUpgradeData = cardUpgradeData;
        cardUpgradeDataId = cardUpgradeData?.GetID();
        this.isTemporary = isTemporary;
        this.fromRelic = fromRelic;
        attackDamage = cardUpgradeData?.GetBonusDamage() ?? 0;
        additionalHP = cardUpgradeData?.GetBonusHP() ?? 0;
        additionalHeal = cardUpgradeData?.GetBonusHeal() ?? 0;
        additionalSize = cardUpgradeData?.GetBonusSize() ?? 0;
        costReduction = cardUpgradeData?.GetCostReduction() ?? 0;
        triggerUpgrades = new List<CharacterTriggerData>(cardUpgradeData?.GetCharacterTriggerUpgrades() ?? new List<CharacterTriggerData>());
    }

    public string GetCardUpgradeDataId() => cardUpgradeDataId;
    public CardUpgradeData GetCardUpgradeData() => cardUpgradeData;
    public int GetAttackDamage() => attackDamage;
    public int GetAdditionalHP() => additionalHP;
    public int GetAdditionalSize() => additionalSize;
    public int GetCostReduction() => costReduction;
    public List<CharacterTriggerData> GetTriggerUpgrades() => triggerUpgrades;

    public void SetAttackDamage(int attackDamage)
    {
        this.attackDamage = attackDamage;
    }

    public void SetAdditionalHP(int additionalHP)
    {
        this.additionalHP = additionalHP;
    }
}
