// Stand-in for the game's StatusEffectData: one status effect's data; its getters return its fields.
using UnityEngine;

public class StatusEffectData
{
    public enum DisplayCategory
    {
        Negative,
        Positive
    }

    public enum TriggerStage
    {
        Start
    }

    public string statusId;
    public string statusEffectStateName;
    public DisplayCategory displayCategory;
    public TriggerStage triggerStage;
    public Sprite icon;
    public bool isStackable = true;
    public bool isHidden;
    public bool showNotificationsOnRemoval = true;
    public bool scalesInEndless = true;

    public Sprite GetIcon() => icon;

    public bool IsStackable() => isStackable;

    public bool IsHidden() => isHidden;
}
