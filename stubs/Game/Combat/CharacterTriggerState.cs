// Stand-in for the game's CharacterTriggerState: a trigger live on a character.
using System.Collections.Generic;

/// <summary>
/// GetEffects builds effect states once, on its first setupIfMissing call; before then it returns
/// null.
/// </summary>
public class CharacterTriggerState
{
    public CharacterTriggerData originalTriggerData;
    public CharacterState owner;
    public List<CardEffectState> effects;

    public CharacterTriggerState(CharacterTriggerData triggerData, CharacterState owner)
    {
        originalTriggerData = triggerData;
        this.owner = owner;
    }

    public CharacterTriggerData GetTriggerData() => originalTriggerData;

    public List<CardEffectState> GetEffects(bool setupIfMissing)
    {
        if (effects == null && setupIfMissing)
        {
            effects = new List<CardEffectState>();
            foreach (CardEffectData effectData in originalTriggerData.GetEffects())
            {
                var effect = new CardEffectState();
                effect.Setup(effectData, owner != null ? owner.GetTeamType() : Team.Type.Heroes, owner?.GetSaveManager());
                effects.Add(effect);
            }
        }
        return effects;
    }
}
