// Stand-in for the game's StartingConditions: the choices a run starts from (clans, pyre, levels, souls).
using System;
using System.Collections.Generic;
using System.Linq;
using ShinyShoe;

[Serializable]
public class StartingConditions
{
    [Serializable]
    public class ClassLevelInfo
    {
        public string classId;
        public int level;

        public ClassLevelInfo()
        {
        }

        public ClassLevelInfo(string classId, int level)
        {
            this.classId = classId;
            this.level = level;
        }
    }

    [Serializable]
    public class ClassLevelsAndUnlocks
    {
        public ClassLevelInfo[] classLevels = Array.Empty<ClassLevelInfo>();
        public bool tfb;

        public ClassLevelsAndUnlocks()
        {
        }

        public ClassLevelsAndUnlocks(ClassLevelInfo[] classLevels, bool tfb)
        {
            this.classLevels = classLevels ?? Array.Empty<ClassLevelInfo>();
            this.tfb = tfb;
        }

        public ClassLevelsAndUnlocks Copy() => new ClassLevelsAndUnlocks(
            classLevels.Select(row => new ClassLevelInfo(row.classId, row.level)).ToArray(), tfb);
    }

    public int Seed;
    public int AscensionLevel;
    public int regionRunDifficultyTier;
    public string ClassId;
    public string SubclassId;
    public int MainChampionIndex;
    public int SubChampionIndex;
    public string RandomMainId;
    public string RandomSubId;
    public string PyreOriginalCharacterId;
    public string randomPyreId;
    public bool IsFtueRun;
    public List<string> Mutators = new List<string>();
    public List<DLC> EnabledDlcs = new List<DLC>();
    public List<string> Souls = new List<string>();
    public List<string> QuickRestartSouls = new List<string>();
    public ClassLevelsAndUnlocks classLevelsAndUnlocks = new ClassLevelsAndUnlocks();

    public bool IsRandomPyreHeart => !string.IsNullOrEmpty(randomPyreId);

    public bool IsRandomRandomRandom =>
        !string.IsNullOrEmpty(RandomMainId) && !string.IsNullOrEmpty(RandomSubId) && IsRandomPyreHeart;

    public int GetRegionRunDifficultyTier() => regionRunDifficultyTier;

    public void SetMainClass(string classId, int championIndex, string randomClassId)
    {
        ClassId = classId;
        MainChampionIndex = championIndex;
        RandomMainId = randomClassId;
    }

    public void SetSubClass(string classId, int championIndex, string randomClassId)
    {
        SubclassId = classId;
        SubChampionIndex = championIndex;
        RandomSubId = randomClassId;
    }

    public void SetPyreCharacterId(string pyreCharacterId, string randomPyreId)
    {
        PyreOriginalCharacterId = pyreCharacterId;
        this.randomPyreId = randomPyreId;
    }

    public void SetSeed(int seed) => Seed = seed;

    public void SetAscensionLevel(int ascensionLevel) => AscensionLevel = ascensionLevel;

    public void SetRegionRunDifficultyTier(int tier) => regionRunDifficultyTier = tier;

    public void SetMutatorIds(IEnumerable<string> mutatorIds) =>
        Mutators = mutatorIds == null ? new List<string>() : new List<string>(mutatorIds);

    public void SetEnabledDlcs(IEnumerable<DLC> dlcs) =>
        EnabledDlcs = dlcs == null ? new List<DLC>() : new List<DLC>(dlcs);

    public void SetSoulIds(List<string> soulIds) => Souls = soulIds;

    public void SetQuickRestartSoulIds(List<string> soulIds) => QuickRestartSouls = soulIds;

    public void SetClassLevelsAndUnlocks(ClassLevelsAndUnlocks levelsAndUnlocks) =>
        classLevelsAndUnlocks = levelsAndUnlocks ?? new ClassLevelsAndUnlocks();

    public ClassLevelsAndUnlocks GetUnlockInfoCopy() => (classLevelsAndUnlocks ?? new ClassLevelsAndUnlocks()).Copy();

    public StartingConditions Copy()
    {
        var copy = (StartingConditions)MemberwiseClone();
        copy.Mutators = Mutators == null ? null : new List<string>(Mutators);
        copy.EnabledDlcs = EnabledDlcs == null ? null : new List<DLC>(EnabledDlcs);
        copy.Souls = Souls == null ? null : new List<string>(Souls);
        copy.QuickRestartSouls = QuickRestartSouls == null ? null : new List<string>(QuickRestartSouls);
        copy.classLevelsAndUnlocks = classLevelsAndUnlocks?.Copy();
        return copy;
    }
}
