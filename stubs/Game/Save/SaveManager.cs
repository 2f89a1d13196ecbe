// Stand-in for the game's SaveManager: the active run's save slots, SaveData and run bookkeeping, and the data the host registers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ShinyShoe;
using ShinyShoe.SyncData;

/// <summary>
/// Keeps two save slots, one for region runs and one for all other run types, and sends most
/// run-level reads and writes through the slot picked by the active run type. Loading reads the
/// slot's JSON file synchronously, and continuing, restarting or undoing runs its coroutine to
/// completion at once. The node, relic and reroll reward generators only append a text request to
/// rewardGenerationRequests. Metagame data is written separately to metagame.json in the saves
/// folder.
/// </summary>
public class SaveManager
{
    public enum GameSpeed
    {
        Normal,
        Fast,
        Ultra,
        Instant
    }

    public enum VictorySectionState
    {
        None,
        Victory,
        VictoryFirstPlace
    }

    public static string saveFolder = Path.Combine(AppContext.BaseDirectory, "saves");

    public SaveFileSlot singlePlayerSave = new SaveFileSlot("save-singlePlayer");
    public SaveFileSlot regionRunSave = new SaveFileSlot("save-regionRun");
    public MutableRules mutableRules = new MutableRules();
    public MetagameSaveData metagameSaveData = new MetagameSaveData();
    public ScenarioData testScenario;

    public AllGameData allGameData;
    public RelicManager relicManager;
    public List<MutatorData> mutators = new List<MutatorData>();
    public List<string> randomClassIds = new List<string>();
    public GameSpeed activeGameSpeed;
    public VictorySectionState victorySectionState;
    public CharacterData pyreCharacterData;
    public ScenarioData loadedScenario;
    public List<CardState> loadedDeck;
    public List<SaveData.PregeneratedRelicReward> loadedRegionMutatorRewards = new List<SaveData.PregeneratedRelicReward>();
    public readonly List<string> rewardGenerationRequests = new List<string>();

    private RunType activeRunType;
    private string activeSharecode = "";

    public SaveData ActiveSaveData => GetActiveSaveDataImpl(activeRunType);

    public bool IsInRestartBattleMode { get; set; }

    public UndoMode UndoMode { get; set; }

    public bool IsInUndoMode { get; set; }

    public bool InTestScenario { get; set; }

    public bool IsInfiniteScenario { get; set; }

    public bool PreviewMode { get; set; }

    public bool HasAlliedChampion { get; set; }

    public RunHistoryManager RunHistoryManager { get; set; }

    public bool IsRegionRun => activeRunType == RunType.RunRegion;

    public bool IsEndlessRun => ActiveSaveData?.isEndlessRun ?? false;

    public bool IsFtueRun => ActiveSaveData?.GetStartingConditions()?.IsFtueRun ?? false;

    public static string GetGameSavePath(string fileName) => Path.Combine(saveFolder, fileName + ".json");

    public static int GetRunLengthWithoutTrueFinalBoss(bool includeDevOnly, bool isQuickRestart, bool isRegionRun, BalanceData balanceData) =>
        balanceData?.GetRunData(includeDevOnly, isQuickRestart, isRegionRun)?.GetRunLengthWithoutTrueFinalBoss() ?? 0;

    public SaveFileSlot GetSaveRunTypeDataImpl(RunType runType)
    {
        if (runType == RunType.RunRegion)
        {
            return regionRunSave;
        }
        return singlePlayerSave;
    }

    public SaveData GetActiveSaveDataImpl(RunType runType)
    {
        SaveFileSlot slot = GetSaveRunTypeDataImpl(runType);
        return slot?.GetSaveData();
    }

    public RunType GetRunType() => activeRunType;

    public void SetActiveRunType(RunType runType) => activeRunType = runType;

    public string GetShareCode() => activeSharecode;

    public void SetActiveSharecode(string sharecode) => activeSharecode = sharecode ?? "";

    public string GetRunId() => ActiveSaveData.GetID();

    public bool HasRun(RunType runType, string sharecode = "", bool ignoreDefeatedRuns = false)
    {
        SaveData data = GetActiveSaveDataImpl(runType);
        return data != null && data.IsSetUp() && !(ignoreDefeatedRuns && data.isDefeated);
    }

    public bool IsAlive()
    {
        SaveData data = ActiveSaveData;
        return data != null && !data.isDefeated;
    }

    public SaveData CreateNewRunSaveData(RunType runType, StartingConditions startingConditions, bool isFtue)
    {
        StartingConditions conditions = startingConditions?.Copy() ?? new StartingConditions();
        conditions.IsFtueRun = isFtue;
        var data = new SaveData();
        data.SetRunType(runType);
        data.SetStartingConditions(conditions);
        data.SetSeed(conditions.Seed != 0 ? conditions.Seed : new Random().Next(1, int.MaxValue));
        data.SetAscensionLevel(conditions.AscensionLevel);
        data.SetRegionRunDifficultyTier(conditions.GetRegionRunDifficultyTier());
        data.SetPyreCharacterId(conditions.PyreOriginalCharacterId);
        GetSaveRunTypeDataImpl(runType)?.SetSaveData(data);
        return data;
    }

    public void Save(bool writeToFile, bool saveReplay)
    {
        SaveData data = ActiveSaveData;
        if (data == null)
        {
            return;
        }
        if (relicManager != null)
        {
            data.relicIds = relicManager.relicStates
                .Where(relic => relic != null && !(relic is CovenantState) && relic.GetRelicDataID() != null)
                .Select(relic => relic.GetRelicDataID())
                .ToList();
        }
        if (writeToFile)
        {
            GetSaveRunTypeDataImpl(activeRunType)?.WriteToFile();
        }
    }

    public void StartSaveRunTimeOnly()
    {
        if (ActiveSaveData != null)
        {
            GetSaveRunTypeDataImpl(activeRunType)?.WriteToFile();
        }
    }

    public void StartSavingMetagame()
    {
        if (metagameSaveData == null)
        {
            return;
        }
        string path = GetGameSavePath("metagame");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, SaveFileSlot.ToJson(metagameSaveData));
    }

    public void StartLoad(RunType runType, string sharecode, Action<bool> doneCallback)
    {
        SetActiveRunType(runType);
        SetActiveSharecode(sharecode);
        SaveFileSlot slot = GetSaveRunTypeDataImpl(runType);
        if (slot == null || !slot.HasFile())
        {
            doneCallback?.Invoke(false);
            return;
        }
        SaveData data;
        try
        {
            data = LoadSaveFileAsync(slot.GetFilePath()).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            data = null;
        }
        if (data == null)
        {
            doneCallback?.Invoke(false);
            return;
        }
        slot.SetSaveData(data);
        doneCallback?.Invoke(true);
    }

    public Task<SaveData> LoadSaveFileAsync(string saveFilePath)
    {
        if (!File.Exists(saveFilePath))
        {
            return Task.FromResult<SaveData>(null);
        }
        string json = File.ReadAllText(saveFilePath);
        return Task.FromResult(SaveFileSlot.FromJson<SaveData>(json));
    }

    public void ContinueRunWithReplay(RunType runType, string sharecode, Action doneCallback, bool isUndo)
    {
        SetActiveRunType(runType);
        SetActiveSharecode(sharecode);
        IsInUndoMode = isUndo;
        RunToEnd(ContinueRunCoroutine());
        IsInUndoMode = false;
        doneCallback?.Invoke();
    }

    public IEnumerator ContinueRunCoroutine()
    {
        SaveData data = ActiveSaveData;
        if (data == null)
        {
            yield break;
        }
        LoadMutatorsFromFile();
        LoadPyreFromFile();
        LoadRelicStatesFromFile();
        LoadCovenantsFromFile();
        LoadSoulsFromFile();
        yield return null;
        LoadDeckFromFile(data.GetDeckState());
        if (data.GetGameSequence() == SaveData.GameSequence.InBattle)
        {
            LoadScenario();
        }
    }

    public void RestartBattle()
    {
        SaveData data = ActiveSaveData;
        if (data == null || !IsInBattle())
        {
            return;
        }
        data.GetReplayData().numRestartsUsedThisRun++;
        IsInRestartBattleMode = true;
        RunToEnd(RestartBattleCoroutine());
    }

    public IEnumerator RestartBattleCoroutine()
    {
        yield return null;
        SetGameSequence(SaveData.GameSequence.BeginNewBattle, false);
        LoadScenario();
        IsInRestartBattleMode = false;
    }

    public void UndoTurn()
    {
        SaveData data = ActiveSaveData;
        if (data == null || !IsInBattle())
        {
            return;
        }
        data.GetReplayData().numUndosUsedThisRun++;
        IsInUndoMode = true;
        RunToEnd(ContinueRunCoroutine());
        IsInUndoMode = false;
    }

    public SaveData.ReplayData GetReplayData() => ActiveSaveData?.GetReplayData();

    public void LoadMutatorsFromFile()
    {
        List<string> mutatorIds = ActiveSaveData?.GetStartingConditions()?.Mutators;
        mutators = mutatorIds == null || allGameData == null
            ? new List<MutatorData>()
            : mutatorIds.Select(allGameData.FindMutatorData).Where(mutator => mutator != null).ToList();
    }

    public void LoadPyreFromFile()
    {
        SaveData data = ActiveSaveData;
        if (data == null)
        {
            return;
        }
        pyreCharacterData = string.IsNullOrEmpty(data.GetPyreCharacterId())
            ? null : allGameData?.FindCharacterData(data.GetPyreCharacterId());
    }

    public void LoadRelicStatesFromFile()
    {
        SaveData data = ActiveSaveData;
        if (data == null || relicManager == null || allGameData == null || data.relicIds.Count == 0)
        {
            return;
        }
        relicManager.relicStates.RemoveAll(relic => !(relic is CovenantState));
        foreach (string relicId in data.relicIds)
        {
            CollectableRelicData relicData = allGameData.FindCollectableRelicData(relicId);
            if (relicData != null)
            {
                relicManager.relicStates.Add(new RelicState(relicData));
            }
        }
    }

    public void LoadCovenantsFromFile()
    {
    }

    public void LoadSoulsFromFile()
    {
        SaveData data = ActiveSaveData;
        if (data != null)
        {
            data.souls.RemoveAll(string.IsNullOrEmpty);
        }
    }

    public void LoadDeckFromFile(List<CardState> deck)
    {
        loadedDeck = deck;
    }

    public CharacterData GetActiveSavePyreCharacterData() => pyreCharacterData;

    public bool GetHasSeenFtueScenario() => metagameSaveData?.hasSeenFtueScenario ?? false;

    public void SetupRun()
    {
        SaveData data = ActiveSaveData;
        if (data == null)
        {
            return;
        }
        StartingConditions conditions = data.GetStartingConditionsCopy() ?? new StartingConditions();
        ResetRandomState();
        LoadClassesFromStartingConditions(conditions, false);
        SetAscensionLevel(conditions.AscensionLevel);
        data.GetRunState().SetDistance(0);
        SetupNodes();
        data.SetIsSetUp(true);
        SetGameSequence(SaveData.GameSequence.NodeSelection, false);
    }

    public void ResetRandomState()
    {
        SaveData data = ActiveSaveData;
        if (data == null)
        {
            return;
        }
        data.randomState = new SaveData.RandomState { seed = data.GetSeed() };
        RandomManager.Init(data.GetRandomState(), this);
    }

    public void LoadClassesFromStartingConditions(StartingConditions startingConditions, bool supressRollingRandomClan)
    {
        SaveData data = ActiveSaveData;
        if (data == null || startingConditions == null)
        {
            return;
        }
        string mainClassId = startingConditions.ClassId;
        string subClassId = startingConditions.SubclassId;
        if (!supressRollingRandomClan && randomClassIds.Count > 0)
        {
            if (!string.IsNullOrEmpty(startingConditions.RandomMainId))
            {
                mainClassId = randomClassIds[RandomManager.Range(0, randomClassIds.Count, RngId.Engine)];
            }
            if (!string.IsNullOrEmpty(startingConditions.RandomSubId))
            {
                subClassId = randomClassIds[RandomManager.Range(0, randomClassIds.Count, RngId.Engine)];
            }
        }
        data.SetMainClass(mainClassId, startingConditions.MainChampionIndex, startingConditions.RandomMainId);
        data.SetSubClass(subClassId, startingConditions.SubChampionIndex, startingConditions.RandomSubId);
    }

    public StartingConditions.ClassLevelsAndUnlocks CreateStartingConditionClassLevelsAndUnlocks() =>
        metagameSaveData?.CreateClassLevelsAndUnlocks() ?? new StartingConditions.ClassLevelsAndUnlocks();

    public StartingConditions GetStartingConditions() => ActiveSaveData?.GetStartingConditions();

    public void SetAscensionLevel(int ascensionLevel) => ActiveSaveData?.SetAscensionLevel(ascensionLevel);

    public int GetAscensionLevel() => ActiveSaveData?.GetAscensionLevel() ?? 0;

    public void SetupNodes()
    {
        if (IsRegionRun)
        {
            RegionRunSetupHelper.DistributeNodes(this, relicManager);
            return;
        }
        CreateNodeStates();
    }

    // One node state a distance of the run data.
    internal void CreateNodeStates()
    {
        RunData runData = GetRunData();
        RunState runState = GetRunState();
        if (runData == null || runState == null)
        {
            return;
        }
        var states = new List<NodeState>();
        for (int distance = 0; distance < runData.GetNumDistances(); distance++)
        {
            states.Add(runData.GetDistanceData(distance).CreateNodeState());
        }
        runState.SetNodeStates(states);
    }

    public void GenerateNodeRewardsAtDistance(int distance, int branch, bool isEndlessRun, bool hasAlliedChampion)
    {
        rewardGenerationRequests.Add("nodeRewards:" + distance + "." + branch);
    }

    public void GenerateStoryEventsAtDistance(int distance, int branch)
    {
        SaveData data = ActiveSaveData;
        NodeState state = GetRunState()?.GetNodeStateAtDistance(distance, false);
        if (data == null || state == null || branch < 0 || branch >= state.mapNodes.Count)
        {
            return;
        }
        foreach (StoryEventPoolData pool in state.mapNodes[branch].Nodes.OfType<StoryEventPoolData>())
        {
            List<StoryEventData> events = pool.GetStoryEvents();
            if (events.Count == 0)
            {
                continue;
            }
            StoryEventData picked = events[RandomManager.Range(0, events.Count, RngId.MapNode)];
            data.storyEventStates.Add(new StoryEventState(picked, distance, branch));
        }
    }

    public void GenerateRelicRewardsAtDistance(int distance, int branch, int count)
    {
        rewardGenerationRequests.Add("relicRewards:" + distance + "." + branch + "x" + count);
    }

    public void GenerateRerollRelicRewardsAtDistance(int distance, int branch)
    {
        rewardGenerationRequests.Add("rerollRelicRewards:" + distance + "." + branch);
    }

    public void LoadRegionMutatorRewards()
    {
        loadedRegionMutatorRewards = new List<SaveData.PregeneratedRelicReward>(ActiveSaveData?.pregeneratedRelicRewards
            ?? new List<SaveData.PregeneratedRelicReward>());
    }

    public void AddPregeneratedRelicReward(GrantableRewardData reward, RewardState.Location location, RelicData relic, bool claimed)
    {
        SaveData data = ActiveSaveData;
        if (data == null)
        {
            return;
        }
        var record = new SaveData.PregeneratedRelicReward { relicDataID = relic?.GetID(), claimed = claimed };
        record.id.location = location;
        record.id.rewardGiverID = reward?.GetRewardGiverID();
        data.pregeneratedRelicRewards.Add(record);
    }

    public List<SaveData.PregeneratedRelicReward> GetPregeneratedRelicRewards() => ActiveSaveData?.pregeneratedRelicRewards;

    public bool IsRelicReserved(string relicId) =>
        ActiveSaveData?.pregeneratedRelicRewards.Any(reward => !reward.claimed && reward.relicDataID == relicId) ?? false;

    public void AddSelectedSoul(string soulId)
    {
        ActiveSaveData?.souls.Add(soulId);
    }

    public RunState GetRunState() => ActiveSaveData?.GetRunState();

    public RunData GetRunData() => GetBalanceData()?.GetRunData(false, false, IsRegionRun);

    public int GetCurrentDistance() => GetRunState()?.GetCurrentDistance() ?? 0;

    public int GetCurrentBranch() => GetRunState()?.GetCurrentBranch() ?? 0;

    public int GetRunLength() => GetRunData()?.GetNumDistances() ?? 0;

    public int GetRunLengthWithoutTrueFinalBoss() =>
        GetRunLengthWithoutTrueFinalBoss(false, false, IsRegionRun, GetBalanceData());

    public List<int> GetVisitedRegions() => ActiveSaveData?.GetVisitedRegions() ?? new List<int>();

    public bool HasRegionBeenVisited(int regionIndex) => GetVisitedRegions().Contains(regionIndex);

    public SaveData.GameSequence GetGameSequence() => ActiveSaveData?.GetGameSequence() ?? SaveData.GameSequence.MainMenu;

    public void SetGameSequence(SaveData.GameSequence setGameSequence, bool saveGame)
    {
        SaveData data = ActiveSaveData;
        if (data == null)
        {
            return;
        }
        data.SetGameSequence(setGameSequence);
        if (saveGame)
        {
            Save(true, false);
        }
    }

    public bool IsInBattle() => GetGameSequence() == SaveData.GameSequence.InBattle;

    public bool IsInBattleIntro() => GetGameSequence() == SaveData.GameSequence.BeginNewBattle;

    public ScenarioData GetScenarioData(int distance)
    {
        if (InTestScenario && testScenario != null)
        {
            return testScenario;
        }
        return GetRunData()?.GetDistanceData(distance)?.GetScenario();
    }

    public ScenarioData GetCurrentScenarioData() => GetScenarioData(GetCurrentDistance());

    public void EnableEditorSaveGameLaunchTestScenario(RunType runType, string sharecode, ScenarioData scenario, bool isInfiniteScenario)
    {
        SetActiveRunType(runType);
        SetActiveSharecode(sharecode);
        testScenario = scenario;
        InTestScenario = true;
        IsInfiniteScenario = isInfiniteScenario;
    }

    public void LoadScenario()
    {
        loadedScenario = GetCurrentScenarioData();
        SetGameSequence(SaveData.GameSequence.InBattle, false);
    }

    public void BattleComplete(int turnsLasted, int totalTurns)
    {
        SaveData data = ActiveSaveData;
        if (data == null)
        {
            return;
        }
        data.RecordBattleComplete(turnsLasted, totalTurns);
        data.GetRunState().IncrementBattlesCompleted();
        SetGameSequence(SaveData.GameSequence.REWARD, false);
    }

    public void BattleLost(int turnsLasted, int totalTurns)
    {
        SaveData data = ActiveSaveData;
        if (data == null)
        {
            return;
        }
        data.RecordBattleLost(turnsLasted, totalTurns);
        data.isDefeated = true;
    }

    public VictorySectionState GetVictorySectionState() => victorySectionState;

    public bool IsTitanTrialEnabled() =>
        ActiveSaveData?.GetStartingConditions()?.classLevelsAndUnlocks?.tfb ?? false;

    public bool DoesMeetCriteriaForFacingTrueFinalBoss(bool hasThisBattleTitanTrialBeenOffered) =>
        hasThisBattleTitanTrialBeenOffered && IsTitanTrialEnabled() && GetRunState() != null
        && GetCurrentDistance() >= GetRunLengthWithoutTrueFinalBoss();

    public void QueueTrueFinalBossStoryEvent()
    {
        SaveData data = ActiveSaveData;
        if (data != null)
        {
            data.trueFinalBossStoryEventQueued = true;
        }
    }

    public int GetTowerHP() => ActiveSaveData?.GetTowerHP() ?? 0;

    public void SetTowerHP(int setHP) => ActiveSaveData?.SetTowerHP(Math.Max(0, setHP));

    public void AdjustGold(int amount, bool isReward, bool playSound)
    {
        SaveData data = ActiveSaveData;
        if (data != null)
        {
            data.SetGold(Math.Max(0, data.GetGold() + amount));
        }
    }

    public int GetGold() => ActiveSaveData?.GetGold() ?? 0;

    public List<CardState> GetDeckState() => ActiveSaveData?.GetDeckState();

    public CardState AddCardToDeck(CardData cardData, CardStateModifiers startingModifiers, bool applyStartingUpgrades, int upgradeLevel,
        bool showAnimation, bool isTemporary, bool saveGame, bool fromReward, bool countAsAcquired)
    {
        SaveData data = ActiveSaveData;
        if (data == null || cardData == null)
        {
            return null;
        }
        var card = new CardState();
        if (startingModifiers != null)
        {
            card.cardModifiers = startingModifiers;
        }
        card.Setup(cardData, this, applyStartingUpgrades, false);
        data.GetDeckState().Add(card);
        if (saveGame)
        {
            Save(true, false);
        }
        return card;
    }

    public void RemoveCardFromDeck(CardState card) => ActiveSaveData?.GetDeckState().Remove(card);

    public CardState GetMergedCardState(int id) => ActiveSaveData?.GetMergedCardState(id);

    public int AddGraftedCardState(CardState card) => ActiveSaveData?.AddGraftedCardState(card) ?? -1;

    public List<RelicState> GetCollectedRelics() => relicManager?.relicStates ?? new List<RelicState>();

    public bool GetHasRelic(RelicData relic) =>
        relic != null && GetCollectedRelics().Any(owned => owned != null && owned.GetRelicDataID() == relic.GetID());

    public bool IsItemUnlockedForRun(GameData item, bool ignoreDlc) =>
        item != null && (metagameSaveData?.IsItemUnlocked(item.GetID()) ?? true);

    public List<CovenantState> GetCovenants() => GetCollectedRelics().OfType<CovenantState>().ToList();

    public bool IsDlcInstalled(DLC dlc) => dlc == DLC.None || (AppManager.PlatformServices?.IsDlcInstalled(dlc) ?? false);

    public bool IsDlcEnabledForCurrentRun(DLC dlc) =>
        dlc == DLC.None || (IsDlcInstalled(dlc) && (GetStartingConditions()?.EnabledDlcs?.Contains(dlc) ?? false));

    public ClassData GetMainClass() => FindClass(ActiveSaveData?.GetMainClassID());

    public ClassData GetSubClass() => FindClass(ActiveSaveData?.GetSubClassID());

    private ClassData FindClass(string classId) =>
        string.IsNullOrEmpty(classId) ? null : allGameData?.FindClassData(classId);

    public GameSpeed GetActiveGameSpeed() => activeGameSpeed;

    public AllGameData GetAllGameData() => allGameData;

    public BalanceData GetBalanceData() => allGameData?.GetBalanceData();

    public MetagameSaveData GetMetagameSave() => metagameSaveData;

    public void TrackClassVictory(bool trueFinalBoss, bool maxAscensionRandom, bool noUndoOrRestart)
    {
        metagameSaveData?.TrackClassVictory_IncreaseWinStreak(IsRegionRun);
        if (maxAscensionRandom)
        {
            metagameSaveData?.TrackTrueFinalBossMaxAscensionRandomVictory_IncreaseWinStreak();
        }
    }

    public void TrackClassDefeat(bool trueFinalBoss, bool maxAscensionRandom, bool noUndoOrRestart)
    {
        metagameSaveData?.ResetWinStreak(IsRegionRun);
        if (maxAscensionRandom)
        {
            metagameSaveData?.ResetWinStreakForTrueFinalBossMaxAscensionRandom();
        }
    }

    public WinStreak GetWinStreakDataForActiveRunType() => metagameSaveData?.GetWinStreak(IsRegionRun);

    public RunAggregateData CreateRunAggregateData(bool isVictory = false)
    {
        SaveData data = ActiveSaveData;
        if (data == null)
        {
            return null;
        }
        var aggregate = new RunAggregateData();
        aggregate.ResetData(data, isVictory);
        return aggregate;
    }

    /// <summary>
    /// Unlike Unity's StartCoroutine, which resumes a coroutine on later frames, this drives it to
    /// the end within one call. When a step yields another IEnumerator, that inner one runs fully
    /// before the outer one resumes. A yield of null or of any other value only moves on to the
    /// next step without waiting.
    /// </summary>
    private static void RunToEnd(IEnumerator routine)
    {
        var stack = new Stack<IEnumerator>();
        stack.Push(routine);
        while (stack.Count > 0)
        {
            IEnumerator top = stack.Peek();
            if (!top.MoveNext())
            {
                stack.Pop();
            }
            else if (top.Current is IEnumerator inner)
            {
                stack.Push(inner);
            }
        }
    }
}
