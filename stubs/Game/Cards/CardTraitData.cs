// Stand-in for the game's CardTraitData: one trait of a card, naming its runtime class in traitStateName.
public class CardTraitData
{
    public string traitStateName;
    public int paramInt;
    public bool paramBool;
    public CardUpgradeData paramCardUpgradeData;
    public StatusEffectStackData[] paramStatusEffects = new StatusEffectStackData[0];

    public void Setup(string traitStateName)
    {
        this.traitStateName = traitStateName;
    }

    public string GetTraitStateName() => traitStateName;
    public int GetParamInt() => paramInt;
    public bool GetParamBool() => paramBool;
    public CardUpgradeData GetCardUpgradeDataParam() => paramCardUpgradeData;
}
