// Stand-in for the game's RunHistoryDataJson: only what the plugin calls, reads by name or patches.
public class RunHistoryDataJson
{
    public class RunEntry {
        public void GetRun() { }
        public void SetRun() { }
    }
}
