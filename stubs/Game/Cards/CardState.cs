// Stand-in for the game's CardState: only what the plugin calls, reads by name or patches.
public class CardState
{
    public enum UpgradeDisabledReason { }
    public void AddAllMergeEffects() { }
    public void AddMergeEffect() { }
    public void GenerateCardBodyText() { }
    public void GenerateCardEffectText() { }
    public void GetTitle() { }
}
