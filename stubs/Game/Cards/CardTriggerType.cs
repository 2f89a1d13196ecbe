// Stand-in for the game's CardTriggerType: the moments a card trigger fires.
public enum CardTriggerType
{
    EnemyConsumed,
}
