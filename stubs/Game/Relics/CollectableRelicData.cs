// Stand-in for the game's CollectableRelicData: a relic a run can collect.
public class CollectableRelicData : RelicData
{
    public CollectableRarity rarity;
    public string relicActivatedKey;
    public bool disallowInDeploymentPhase;
    public ClassData linkedClass;
    public bool isBossGivenRelic;

    public ClassData GetLinkedClass() => linkedClass;
    public string GetLinkedClassID() => linkedClass?.GetID();
    public bool IsBossGivenRelic() => isBossGivenRelic;
}
