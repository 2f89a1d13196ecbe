// Stand-in for the game's DifficultyTierDisplayData: the display names of the region difficulty tiers.
using System.Collections.Generic;

public class DifficultyTierDisplayData : GameData
{
    public List<string> difficultyTierNameList = new List<string>();

    public List<string> GetDifficultyTierNameList() => difficultyTierNameList;
}
