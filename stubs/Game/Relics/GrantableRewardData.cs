// Stand-in for the game's GrantableRewardData: the base of every reward a node, battle or shop grants.
public class GrantableRewardData : GameData
{
    public enum Source
    {
        Battle,
        Shop,
        RandomStartingChoice,
    }

    protected SaveManager saveManager;

    public void SetSaveManager(SaveManager saveManager) => this.saveManager = saveManager;
    public string GetRewardGiverID() => GetID();
}
