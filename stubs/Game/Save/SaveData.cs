// Stand-in for the game's SaveData: one run's saved state (run type, seed, sequence, deck, markers, rewards, records).
using System;
using System.Collections.Generic;
using System.Linq;

[Serializable]
public class SaveData : BaseSaveData
{
    public enum GameSequence
    {
        MainMenu,
        NodeSelection,
        StartingFight,
        BeginNewBattle,
        InBattle,
        ShowingAgility,
        REWARD,
        ShowingStory,
        ShowingActMapTransition,
        ShowingContinueRunScreen
    }

    [Serializable]
    public class PregeneratedRelicReward
    {
        [Serializable]
        public class RewardId
        {
            public RewardState.Location location = new RewardState.Location();
            public string rewardGiverID;
        }

        public RewardId id = new RewardId();
        public string relicDataID;
        public bool claimed;
    }

    [Serializable]
    public class BattleRecord
    {
        public int battleIndex;
        public int loopIndex;
        public bool won;
        public int turnsLasted;
        public int totalTurns;

        public bool WonBattle() => won;
    }

    [Serializable]
    public class ReplayData
    {
        public int numUndosUsedThisRun;
        public int numRestartsUsedThisRun;

        public int GetNumUndosUsedThisRun() => numUndosUsedThisRun;
        public int GetNumRestartsUsedThisRun() => numRestartsUsedThisRun;
    }

    [Serializable]
    public class RandomState
    {
        public int seed;
        public List<int> draws = new List<int>();
    }

    public string id = Guid.NewGuid().ToString();
    public RunType runType;
    public int seed;
    public GameSequence gameSequence;
    public bool isSetUp;
    public StartingConditions startingConditions = new StartingConditions();
    public string pyreCharacterId;
    public int ascensionLevel;
    public int regionRunDifficultyTier;
    public int gold;
    public int towerHP;
    public int score;
    public int endlessScore;
    public bool isEndlessRun;
    public bool isDefeated;
    public bool trueFinalBossStoryEventQueued;
    public List<string> souls = new List<string>();
    public List<string> relicIds = new List<string>();
    public List<CardState> deckState = new List<CardState>();
    public List<CardState> cachedDeckState = new List<CardState>();
    public List<CardState> mergedCardStates = new List<CardState>();
    public List<CardState> graftedCardStates = new List<CardState>();
    public List<CardState> boxedCardStates = new List<CardState>();
    public List<string> regionRunDefeatedBosses = new List<string>();
    public List<StoryEventState> storyEventStates = new List<StoryEventState>();
    public List<PregeneratedRelicReward> pregeneratedRelicRewards = new List<PregeneratedRelicReward>();
    public List<BattleRecord> battleRecords = new List<BattleRecord>();
    public List<int> visitedRegions = new List<int>();
    public RunState runState = new RunState();
    public RandomState randomState = new RandomState();
    public ReplayData replayData = new ReplayData();

    public int RegionRunDifficultyTier => regionRunDifficultyTier;

    public string GetID() => id;

    public RunType GetRunTypeEnum() => runType;

    public void SetRunType(RunType type) => runType = type;

    public int GetSeed() => seed;

    public void SetSeed(int newSeed)
    {
        seed = newSeed;
        if (startingConditions != null)
        {
            startingConditions.Seed = newSeed;
        }
    }

    public GameSequence GetGameSequence() => gameSequence;

    public void SetGameSequence(GameSequence sequence) => gameSequence = sequence;

    public bool IsSetUp() => isSetUp;

    public void SetIsSetUp(bool setUp) => isSetUp = setUp;

    public StartingConditions GetStartingConditions() => startingConditions;

    public StartingConditions GetStartingConditionsCopy() => startingConditions?.Copy();

    public void SetStartingConditions(StartingConditions conditions) => startingConditions = conditions;

    public string GetPyreCharacterId() => pyreCharacterId;

    public void SetPyreCharacterId(string characterId) => pyreCharacterId = characterId;

    public int GetAscensionLevel() => ascensionLevel;

    public void SetAscensionLevel(int level) => ascensionLevel = level;

    public void SetRegionRunDifficultyTier(int tier) => regionRunDifficultyTier = tier;

    public int GetGold() => gold;

    public void SetGold(int amount) => gold = amount;

    public int GetTowerHP() => towerHP;

    public void SetTowerHP(int hp) => towerHP = hp;

    public List<CardState> GetDeckState() => deckState;

    public List<CardState> GetCachedDeckState() => cachedDeckState;

    public List<CardState> GetMergedCardStates() => mergedCardStates;

    public CardState GetMergedCardState(int index) => At(mergedCardStates, index);

    public int AddMergedCardState(CardState card) => Append(mergedCardStates, card);

    public CardState GetGraftedCardState(int index) => At(graftedCardStates, index);

    public int AddGraftedCardState(CardState card) => Append(graftedCardStates, card);

    public CardState GetBoxedCardState(int index) => At(boxedCardStates, index);

    public List<BattleRecord> GetBattleRecords() => battleRecords;

    public int GetNumBattlesWon() => battleRecords.Count(record => record.won);

    public void RecordBattleComplete(int turnsLasted, int totalTurns) => Record(true, turnsLasted, totalTurns);

    public void RecordBattleLost(int turnsLasted, int totalTurns) => Record(false, turnsLasted, totalTurns);

    public int GetScore(bool isEndless) => isEndless ? endlessScore : score;

    public RunState GetRunState() => runState;

    public RandomState GetRandomState() => randomState;

    public ReplayData GetReplayData() => replayData;

    public List<int> GetVisitedRegions() => visitedRegions;

    private void Record(bool won, int turnsLasted, int totalTurns)
    {
        battleRecords.Add(new BattleRecord
        {
            battleIndex = runState?.GetCurrentDistance() ?? 0,
            loopIndex = runState?.GetLoopIndex() ?? 0,
            won = won,
            turnsLasted = turnsLasted,
            totalTurns = totalTurns
        });
    }

    private static CardState At(List<CardState> cards, int index) =>
        index >= 0 && index < cards.Count ? cards[index] : null;

    private static int Append(List<CardState> cards, CardState card)
    {
        cards.Add(card);
        return cards.Count - 1;
    }
}
