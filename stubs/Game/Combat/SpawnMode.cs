// Stand-in for the game's SpawnMode: how a unit enters a room.
public enum SpawnMode
{
    Normal,
    Summoned
}
