// Stand-in for the game's ICardModifierRelicEffect: a relic effect that modifies card states.
public interface ICardModifierRelicEffect
{
    bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager);
}
