// Stand-in for the game's TimeScaleType: who asked for a time scale.
public enum TimeScaleType
{
    SAVE_MANAGER
}
