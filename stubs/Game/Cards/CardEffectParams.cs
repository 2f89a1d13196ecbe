// Stand-in for the game's CardEffectParams: the targets and context of one effect firing.
using System.Collections.Generic;

public class CardEffectParams
{
    public List<CharacterState> targets = new List<CharacterState>();
    public List<CardState> targetCards = new List<CardState>();
    public CharacterState selfTarget;
    public CharacterState dyingCharacter;
    public CharacterState cardTriggeredCharacter;
    public CharacterState overrideTargetCharacter;
    public CardState playedCard;
    public SpawnPoint dropLocation;
    public bool fromTrigger;
}
