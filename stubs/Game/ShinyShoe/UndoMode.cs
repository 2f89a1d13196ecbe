// Stand-in for the game's UndoMode: whether an undo is in progress and which kind (NONE is the resting state).
public enum UndoMode
{
    NONE,
    UNDO_EFFECTS
}
