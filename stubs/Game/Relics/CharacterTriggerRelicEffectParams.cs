// Stand-in for the game's CharacterTriggerRelicEffectParams: the character and trigger a relic effect reacts to.
public class CharacterTriggerRelicEffectParams : RelicEffectParams
{
    public CharacterState characterState;
    public CharacterTriggerData.Trigger trigger;
}
