// Stand-in for the game's StatusEffectManager: finds registered status effect data by id.
using System.Collections.Generic;

public class StatusEffectManager
{
    public static Dictionary<string, string> StatusIdToLocalizationExpression = new Dictionary<string, string>();

    public AllStatusEffectsData allStatusEffectsData = new AllStatusEffectsData();

    public AllStatusEffectsData GetAllStatusEffectsData() => allStatusEffectsData;

    public StatusEffectData GetStatusEffectDataById(string statusId, bool logIfMissing = false)
    {
        foreach (StatusEffectData data in allStatusEffectsData.GetStatusEffectData())
        {
            if (data != null && data.statusId == statusId)
            {
                return data;
            }
        }
        return null;
    }

    public string GetTMPSpriteTag(string statusId)
    {
        StatusEffectData data = GetStatusEffectDataById(statusId);
        if (data == null || data.GetIcon() == null)
        {
            return string.Empty;
        }
        return "<sprite name=\"" + data.GetIcon().name + "\">";
    }

    private static string GetLocalizationExpression(string statusId) =>
        statusId != null && StatusIdToLocalizationExpression.TryGetValue(statusId, out string expression)
            ? expression
            : statusId;

    public static string GetLocalizedCardTooltipTextKey(string statusId) =>
        GetLocalizationExpression(statusId) + "_CardTooltipText";

    public static bool TryGetLocalizedName(string statusId, out string name)
    {
        name = null;
        if (string.IsNullOrEmpty(statusId))
        {
            return false;
        }
        string key = GetLocalizationExpression(statusId) + "_CardText";
        if (!key.HasTranslation())
        {
            return false;
        }
        name = key.Localize();
        return true;
    }
}
