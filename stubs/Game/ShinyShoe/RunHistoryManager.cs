// Stand-in for the game's ShinyShoe.SyncData.RunHistoryManager: the run history; AddRun keeps a run, GetGameRun finds one by player and run id and hands it to the success callback, or reports an error when there is none.
using System;
using System.Collections.Generic;
using ShinyShoe.Networking;

namespace ShinyShoe.SyncData
{
    public class RunHistoryManager
    {
        public List<RunAggregateData> Runs = new List<RunAggregateData>();

        public void AddRun(RunAggregateData run)
        {
            Runs.Add(run);
        }

        public void GetGameRun(string platformUserId, string runId, Action<RunAggregateData> onSuccess,
            Action<NetworkErrorInformation> onError)
        {
            RunAggregateData run = Runs.Find(entry => entry.GetID() == runId && entry.GetPlatformUserId() == platformUserId);
            if (run != null)
            {
                onSuccess?.Invoke(run);
            }
            else
            {
                onError?.Invoke(new NetworkErrorInformation());
            }
        }
    }
}
