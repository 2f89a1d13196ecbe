// Stand-in for the game's RelicEffectAddTempUpgrade: a relic effect giving cards a temporary upgrade.
public class RelicEffectAddTempUpgrade : RelicEffectBase, ICardModifierRelicEffect, IStatusEffectRelicEffect
{
    private CardUpgradeData upgradeData;
    private StatusEffectStackData[] statusEffects;

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        upgradeData = relicEffectData.GetParamCardUpgradeData();
        statusEffects = relicEffectData.GetParamStatusEffects();
    }

    public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
    {
        if (cardState == null || upgradeData == null) return false;
        foreach (CardUpgradeMaskData filter in upgradeData.GetFilters())
            if (filter != null && !filter.FilterCard(cardState, relicManager)) return false;
        var upgradeState = new CardUpgradeState();
        upgradeState.Setup(upgradeData, false, false);
        cardState.GetTemporaryCardStateModifiers().AddUpgrade(upgradeState, relicManager);
        return true;
    }

    public bool GetTooltip(out string title, out string body)
    {
        title = upgradeData?.GetUpgradeTitleKey().Localize();
        body = upgradeData?.GetUpgradeDescriptionKey().Localize();
        return upgradeData != null;
    }

    public StatusEffectStackData[] GetStatusEffects() => statusEffects;
}
