// Stand-in for the game's IStatusEffectRelicEffect: a relic effect that names the statuses it applies.
public interface IStatusEffectRelicEffect
{
    StatusEffectStackData[] GetStatusEffects();
}
