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
            Type type = FindEffectType(effectData?.GetEffectClassName());
            if (type == null || !typeof(RelicEffectBase).IsAssignableFrom(type)) continue;
            var effect = (RelicEffectBase)Activator.CreateInstance(type);
            effect.Initialize(this, relicData, effectData);
            relicEffects.Add(effect);
        }
    }

    public string GetRelicDataID() => relicData?.GetID();
    public List<RelicEffectBase> GetRelicEffects() => relicEffects;

    public static Type FindEffectType(string className)
    {
        if (string.IsNullOrEmpty(className)) return null;
        Type type = Type.GetType(className, false);
        if (type != null) return type;
        int comma = className.IndexOf(',');
        if (comma >= 0)
        {
            string typeName = className.Substring(0, comma).Trim();
            string assemblyName = className.Substring(comma + 1).Trim();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                if (assembly.GetName().Name == assemblyName && assembly.GetType(typeName, false) is Type found)
                    return found;
            return null;
        }
        return typeof(RelicState).Assembly.GetType(className, false);
    }
}
