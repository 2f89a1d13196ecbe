// Stand-in for the game's BalanceData: the run layouts, pyre hearts, upgrade slots and timings the host registers.
using System.Collections.Generic;
using UnityEngine;

public class BalanceData : ScriptableObject
{
    public class TimingData
    {
        public float HellforgedBossCharacterSpawnPause;
    }

    public RunData runData;
    public RunData regionRunData;
    public RunData quickRestartRunData;
    public RunData devRunData;
    public List<CharacterData> pyreHeartCharacterDatas = new List<CharacterData>();
    public int upgradeSlots;

    public RunData GetRunData(bool includeDevOnly, bool isQuickRestart, bool isRegionRun)
    {
        if (isRegionRun)
        {
            return regionRunData;
        }
        if (includeDevOnly && devRunData != null)
        {
            return devRunData;
        }
        if (isQuickRestart && quickRestartRunData != null)
        {
            return quickRestartRunData;
        }
        return runData;
    }

    public List<CharacterData> GetPyreHeartCharacterDatas() => pyreHeartCharacterDatas;

    public int GetUpgradeSlots(CardState card, List<IModifyCardUpgradeSlotCountRelicEffect> effects, RelicManager relicManager) =>
        upgradeSlots;
}
