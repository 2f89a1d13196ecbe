// Stand-in for the game's SaveManager: only what the plugin calls, reads by name or patches.
public class SaveManager 
{
    public void AddSelectedSoul() { }
    public void BattleComplete() { }
    public void BattleLost() { }
    public void ContinueRunWithReplay() { }
    public void DoesMeetCriteriaForFacingTrueFinalBoss() { }
    public void IsTitanTrialEnabled() { }
    public void LoadClassesFromStartingConditions() { }
    public void LoadRegionMutatorRewards() { }
    public void QueueTrueFinalBossStoryEvent() { }
    public void ResetRandomState() { }
    public void RestartBattle() { }
    public void Save() { }
    public void SetAscensionLevel() { }
    public void SetGameSequence() { }
    public void SetupNodes() { }
    public void SetupRun() { }
    public void StartLoad() { }
    public void StartSaveRunTimeOnly() { }
    public void UndoTurn() { }
}
