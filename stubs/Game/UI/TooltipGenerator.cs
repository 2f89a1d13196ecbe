// Stand-in for the game's TooltipGenerator: builds a character's preview tooltips from its triggers and starting statuses.
using System.Collections.Generic;

public static class TooltipGenerator
{
    public static List<string> GetCharacterPreviewTooltips(CharacterData characterData, SaveManager saveManager)
    {
        List<string> tooltips = new List<string>();
        if (characterData == null)
        {
            return tooltips;
        }
        IReadOnlyList<CharacterTriggerData> triggers = characterData.GetTriggers();
        if (triggers != null)
        {
            foreach (CharacterTriggerData trigger in triggers)
            {
                if (trigger != null && !string.IsNullOrEmpty(trigger.descriptionKey) && !tooltips.Contains(trigger.descriptionKey))
                {
                    tooltips.Add(trigger.descriptionKey);
                }
            }
        }
        List<CharacterTriggerData> abilities = characterData.triggers;
        if (abilities != null)
        {
            foreach (CharacterTriggerData trigger in abilities)
            {
                string keyword = trigger == null ? null : trigger.trigger.ToString();
                if (keyword != null && !tooltips.Contains(keyword))
                {
                    tooltips.Add(keyword);
                }
            }
        }
        StatusEffectStackData[] statuses = characterData.GetStartingStatusEffects();
        if (statuses != null)
        {
            foreach (StatusEffectStackData status in statuses)
            {
                if (status == null)
                {
                    continue;
                }
                int count = status.count + GetStatusEffectStacksAddedByCovenant(status.statusId, characterData, saveManager);
                tooltips.Add(status.statusId + " " + count);
            }
        }
        return tooltips;
    }

    public static int GetStatusEffectStacksAddedByCovenant(string queryStatusId, CharacterData characterData, SaveManager saveManager) => 0;
}
