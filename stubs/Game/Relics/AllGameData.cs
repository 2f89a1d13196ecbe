// Stand-in for the game's AllGameData: the registry of every data asset, searched by id or asset name.
using System.Collections;
using System.Collections.Generic;

public class AllGameData
{
    public List<CardData> cardDatas = new List<CardData>();
    public List<CardUpgradeData> cardUpgradeDatas = new List<CardUpgradeData>();
    public List<CharacterData> characterDatas = new List<CharacterData>();
    public List<ClassData> classDatas = new List<ClassData>();
    public List<CollectableRelicData> collectableRelicDatas = new List<CollectableRelicData>();
    public List<EnhancerData> enhancerDatas = new List<EnhancerData>();
    public List<MapNodeData> mapNodeDatas = new List<MapNodeData>();
    public List<MutatorData> mutatorDatas = new List<MutatorData>();
    public List<GrantableRewardData> rewardDatas = new List<GrantableRewardData>();
    public List<ScenarioData> scenarioDatas = new List<ScenarioData>();
    public BalanceData balanceData;
    public DifficultyTierDisplayData difficultyTierDisplayData;

    public CardData FindCardData(string id) => FindById(cardDatas, id);
    public CardUpgradeData FindCardUpgradeData(string id) => FindById(cardUpgradeDatas, id);
    public CharacterData FindCharacterData(string id) => FindById(characterDatas, id);
    public ClassData FindClassData(string id) => FindById(classDatas, id);
    public CollectableRelicData FindCollectableRelicData(string id) => FindById(collectableRelicDatas, id);
    public EnhancerData FindEnhancerData(string id) => FindById(enhancerDatas, id);
    public EnhancerData FindEnhancerDataByName(string name) => FindByName(enhancerDatas, name);
    public MapNodeData FindMapNodeData(string id) => FindById(mapNodeDatas, id);
    public MutatorData FindMutatorData(string id) => FindById(mutatorDatas, id);
    public GrantableRewardData FindRewardData(string id) => FindById(rewardDatas, id);
    public GrantableRewardData FindRewardDataByName(string name) => FindByName(rewardDatas, name);
    public ScenarioData FindScenarioDataByName(string name) => FindByName(scenarioDatas, name);

    public List<CardData> GetAllCardData() => cardDatas;
    public List<CardUpgradeData> GetAllCardUpgradeData() => cardUpgradeDatas;
    public List<CharacterData> GetAllCharacterData() => characterDatas;
    public List<CollectableRelicData> GetAllCollectableRelicData() => collectableRelicDatas;
    public List<EnhancerData> GetAllEnhancerData() => enhancerDatas;
    public BalanceData GetBalanceData() => balanceData;
    public DifficultyTierDisplayData GetDifficultyTierDisplayData() => difficultyTierDisplayData;

    public List<IList> GetDataLists()
    {
        return new List<IList>
        {
            cardDatas, cardUpgradeDatas, characterDatas, classDatas, collectableRelicDatas,
            enhancerDatas, mapNodeDatas, mutatorDatas, rewardDatas, scenarioDatas,
        };
    }

    public List<CollectableRelicData> CollectAllAccessibleRelicDatas()
    {
        var result = new List<CollectableRelicData>();
        foreach (CollectableRelicData relic in collectableRelicDatas)
            if (relic != null) result.Add(relic);
        return result;
    }

    private static T FindById<T>(List<T> list, string id) where T : class
    {
        if (list == null || id == null) return null;
        foreach (T item in list)
            if (item is GameData data && data.GetID() == id) return item;
        return null;
    }

    private static T FindByName<T>(List<T> list, string name) where T : class
    {
        if (list == null || name == null) return null;
        foreach (T item in list)
            if (item is UnityEngine.Object asset && asset.name == name) return item;
        return null;
    }
}
