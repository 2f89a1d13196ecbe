// Stand-in for the game's BaseSaveData: the class selection shared by every kind of save.
using System;

[Serializable]
public class BaseSaveData
{
    public string mainClassId;
    public int mainChampionIndex;
    public string mainRandomClassId;
    public string subClassId;
    public int subChampionIndex;
    public string subRandomClassId;

    public string GetMainClassID() => mainClassId;
    public string GetSubClassID() => subClassId;

    public void SetMainClass(string classId, int championIndex, string randomClassId)
    {
        mainClassId = classId;
        mainChampionIndex = championIndex;
        mainRandomClassId = randomClassId;
    }

    public void SetSubClass(string classId, int championIndex, string randomClassId)
    {
        subClassId = classId;
        subChampionIndex = championIndex;
        subRandomClassId = randomClassId;
    }
}
