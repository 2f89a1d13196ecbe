// Stand-in for the game's TargetMode: whom a card effect targets.
public enum TargetMode
{
    None,
    Single,
    Character,
    CharacterIgnoreRange,
    DropTargetCharacter,
    RandomCharacter,
    Room,
    AllEnemies,
    PlayerAndEnemies,
    TargetAllSameSide,
}
