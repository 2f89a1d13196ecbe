// Stand-in for the game's CharacterTriggerData: a unit trigger (when it fires, and its effects).
using System.Collections.Generic;

/// <summary>
/// Special ability triggers are those listed in the static specialAbilityTriggers list, which
/// starts empty.
/// </summary>
public class CharacterTriggerData
{
    public enum Trigger
    {
        OnSpawned,
        OnTurnStart,
        OnWillEnterConveyorBelt,
        OnWillEnterConveyorBeltViaAttack,
        Feeding
    }

    public static List<Trigger> specialAbilityTriggers = new List<Trigger>();

    public Trigger trigger;
    public List<CardEffectData> effects = new List<CardEffectData>();
    public string descriptionKey = "";
    public int triggerAtThreshold;

    public CharacterTriggerData(Trigger trigger, CardEffectData effect)
    {
        this.trigger = trigger;
        if (effect != null)
        {
            effects.Add(effect);
        }
    }

    public static bool IsSpecialAbilityTrigger(Trigger trigger) => specialAbilityTriggers.Contains(trigger);

    public Trigger GetTrigger() => trigger;

    public List<CardEffectData> GetEffects() => effects;

    public int GetTriggerAtThreshold() => triggerAtThreshold;
}
