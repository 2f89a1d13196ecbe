// Stand-in for the game's ScenarioDifficulty: how hard a battle scenario is.
public enum ScenarioDifficulty
{
    Normal,
    Boss
}
