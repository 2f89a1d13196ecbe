// Stand-in for the game's SaveData: only what the plugin calls, reads by name or patches.
public class SaveData
{
    public class PregeneratedRelicReward { }
    public enum GameSequence { }
    public void GetScore() { }
}
