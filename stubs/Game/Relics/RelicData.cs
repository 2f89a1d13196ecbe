// Stand-in for the game's RelicData: a relic's text, icons and effect list.
using System.Collections.Generic;
using System.Text.RegularExpressions;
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
    // The text's [effectN.power] and [effectN.statusM.power] show the effect's number and status stacks; a token
    // past the lists stays as written.
    public string GetDescription() => descriptionKey == null ? null : Regex.Replace(descriptionKey.Localize(), @"\[effect(\d+)\.(?:status(\d+)\.)?power\]", token =>
    {
        int index = int.Parse(token.Groups[1].Value);
        if (index >= effects.Count) return token.Value;
        if (!token.Groups[2].Success) return effects[index].paramInt.ToString();
        int status = int.Parse(token.Groups[2].Value);
        return status < effects[index].paramStatusEffects.Length ? effects[index].paramStatusEffects[status].count.ToString() : token.Value;
    });
    public Sprite GetIcon() => icon;
    public Sprite GetIconSmall() => iconSmall;
    public List<RelicEffectData> GetEffects() => effects;
}
