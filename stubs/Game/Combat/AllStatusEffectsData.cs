// Stand-in for the game's AllStatusEffectsData: the list of every status effect's data.
using System.Collections.Generic;

public class AllStatusEffectsData
{
    public List<StatusEffectData> statusEffectDatas = new List<StatusEffectData>();

    public List<StatusEffectData> GetStatusEffectData() => statusEffectDatas;
}
