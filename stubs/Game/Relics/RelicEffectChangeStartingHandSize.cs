// Stand-in for the game's RelicEffectChangeStartingHandSize: a relic effect changing the starting hand size by Value.
public class RelicEffectChangeStartingHandSize : RelicEffectBase
{
    public int Value { get; private set; }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        Value = relicEffectData.GetParamInt();
    }
}
