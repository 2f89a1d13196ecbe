// Stand-in for the game's RunType: the kind of run a save slot holds.
public enum RunType
{
    Normal,
    Ascension,
    RunRegion,
    Tutorial
}
