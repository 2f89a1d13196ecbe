// Stand-in for the game's ShinyShoe.Logging.Log: the game's logger; only the undo mode it tags entries with is kept.
namespace ShinyShoe.Logging
{
    public static class Log
    {
        public static UndoMode GameUndoMode;

        public static void SetGameUndoMode(UndoMode undoMode)
        {
            GameUndoMode = undoMode;
        }
    }
}
