// Stand-in for the game's RelicData: a relic's text, icons and effect list.
using System.Collections.Generic;
using UnityEngine;

public class RelicData : GameData
{
    public string nameKey;
    public string descriptionKey;
    public Sprite icon;
    public Sprite iconSmall;
    public List<string> relicLoreTooltipKeys = new List<string>();
    public List<RelicEffectData> effects = new List<RelicEffectData>();

    public string GetNameKey() => nameKey;
    public string GetDescriptionKey() => descriptionKey;
    public string GetName() => nameKey.Localize();
    public string GetDescription() => descriptionKey.Localize();
    public Sprite GetIcon() => icon;
    public Sprite GetIconSmall() => iconSmall;
    public List<RelicEffectData> GetEffects() => effects;
}
