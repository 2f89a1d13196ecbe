// Stand-in for the game's RngId: the named random streams of a run.
public enum RngId
{
    Engine,
    Battle,
    MapNode,
    Relics
}
