// Stand-in for the game's RelicState: a collected relic, holding its data and the effects created from it.
using System;
using System.Collections.Generic;

public class RelicState
{
    public RelicData relicData;
    public List<RelicEffectBase> relicEffects = new List<RelicEffectBase>();

    public RelicState()
    {
    }

    public RelicState(RelicData relicData)
    {
        Setup(relicData);
    }

    public void Setup(RelicData relicData)
    {
        this.relicData = relicData;
        relicEffects.Clear();
        if (relicData == null) return;
        foreach (RelicEffectData effectData in relicData.GetEffects())
        {
            Type type = GameClassNames.Find(effectData?.GetEffectClassName());
            if (type == null || !typeof(RelicEffectBase).IsAssignableFrom(type)) continue;
            var effect = (RelicEffectBase)Activator.CreateInstance(type);
            effect.Initialize(this, relicData, effectData);
            relicEffects.Add(effect);
        }
    }

    public string GetRelicDataID() => relicData?.GetID();
    public List<RelicEffectBase> GetRelicEffects() => relicEffects;
}
