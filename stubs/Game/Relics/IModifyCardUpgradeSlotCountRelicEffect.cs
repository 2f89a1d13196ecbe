// Stand-in for the game's IModifyCardUpgradeSlotCountRelicEffect: a relic effect that changes a card's upgrade slot count.
public interface IModifyCardUpgradeSlotCountRelicEffect
{
}
