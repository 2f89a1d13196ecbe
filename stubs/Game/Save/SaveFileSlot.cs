// Stand-in for the game's save slot: one save file (by name) and the SaveData it holds; writes and reads it as JSON (JsonUtility).
using System.IO;
using UnityEngine;

public class SaveFileSlot
{
    private readonly string fileName;
    private SaveData saveData;

    public SaveFileSlot(string fileName)
    {
        this.fileName = fileName;
    }

    public string GetFileName() => fileName;

    public string GetFilePath() => SaveManager.GetGameSavePath(fileName);

    public SaveData GetSaveData() => saveData;

    public void SetSaveData(SaveData data) => saveData = data;

    public bool HasFile() => File.Exists(GetFilePath());

    public void WriteToFile()
    {
        if (saveData == null)
        {
            return;
        }
        string path = GetFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, ToJson(saveData));
    }

    public static string ToJson(object value) => JsonUtility.ToJson(value, true);

    public static T FromJson<T>(string json) => JsonUtility.FromJson<T>(json);
}
