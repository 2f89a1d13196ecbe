// Stand-in for the game's RunData: the layout of a run (its distances) and, for region runs, the region settings.
using System.Collections.Generic;
using UnityEngine;

public class RunData : ScriptableObject
{
    public class RegionMutatorPool
    {
        public ScenarioData Scenario;
        public List<MutatorData> Mutators = new List<MutatorData>();
    }

    public class ScenarioReplacement
    {
        public ScenarioData ReplacementScenario;
    }

    public class DifficultyTier
    {
        public List<ScenarioReplacement> ScenarioReplacements = new List<ScenarioReplacement>();
    }

    public class RegionSettings
    {
        public bool IsRegionRun;
        public int NumSelectableRegions;
        public List<RegionMutatorPool> RegionMutators = new List<RegionMutatorPool>();
        public List<DifficultyTier> DifficultyTiers = new List<DifficultyTier>();
    }

    public List<NodeDistanceData> distances = new List<NodeDistanceData>();
    public bool hasTrueFinalBoss = true;
    public RegionSettings RegionRunData = new RegionSettings();

    public int GetNumDistances() => distances.Count;

    public NodeDistanceData GetDistanceData(int distance) =>
        distance >= 0 && distance < distances.Count ? distances[distance] : null;

    public int GetRunLengthWithoutTrueFinalBoss() =>
        hasTrueFinalBoss ? System.Math.Max(0, distances.Count - 1) : distances.Count;
}
