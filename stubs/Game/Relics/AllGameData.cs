// Stand-in for the game's AllGameData: only what the plugin calls, reads by name or patches.
public class AllGameData 
{
    public void FindCardData() { }
    public void FindCardUpgradeData() { }
    public void FindCharacterData() { }
    public void FindEnhancerData() { }
    public void FindMapNodeData() { }
    public void GetAllCardUpgradeData() { }
    public void GetAllEnhancerData() { }
}
