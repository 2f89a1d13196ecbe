// Stand-in for the game's CardTargetMode: how a card is aimed when played.
public enum CardTargetMode
{
    Single,
    Global,
    Room,
}
