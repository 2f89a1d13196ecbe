// Stand-in for the game's StatusEffectState: a status live on a character, made from its data.
public class StatusEffectState
{
    public string statusId;
    public StatusEffectData sourceStatusEffectData;

    public string GetStatusId() => statusId;

    public StatusEffectData GetSourceStatusEffectData() => sourceStatusEffectData;

    public StatusEffectData.DisplayCategory GetDisplayCategory() =>
        sourceStatusEffectData != null ? sourceStatusEffectData.displayCategory : default;
}
