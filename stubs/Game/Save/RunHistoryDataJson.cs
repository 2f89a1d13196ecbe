// Stand-in for the game's RunHistoryDataJson: run history rows, each holding one run summary as JSON text.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class RunHistoryDataJson
{
    [Serializable]
    public class RunEntry
    {
        public string runDataJson;

        public void SetRun(RunAggregateData runData)
        {
            runDataJson = runData == null ? null : JsonUtility.ToJson(runData);
        }

        public RunAggregateData GetRun()
        {
            return string.IsNullOrEmpty(runDataJson) ? null : JsonUtility.FromJson<RunAggregateData>(runDataJson);
        }
    }

    public List<RunEntry> runs = new List<RunEntry>();

    public RunEntry AddRun(RunAggregateData runData)
    {
        var entry = new RunEntry();
        entry.SetRun(runData);
        runs.Add(entry);
        return entry;
    }
}
