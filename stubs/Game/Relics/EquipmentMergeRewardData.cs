// Stand-in for the game's EquipmentMergeRewardData: a reward that merges equipment cards.
using System;
using System.Collections.Generic;

public class EquipmentMergeRewardData : GrantableRewardData
{
    public void GrantTemporaryReward(SaveManager saveManager, Action<List<CardState>> cardsChosenCallback, List<CardState> chosenCards = null)
    {
        SetSaveManager(saveManager);
        cardsChosenCallback?.Invoke(chosenCards ?? new List<CardState>());
    }
}
