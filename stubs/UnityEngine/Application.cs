// Stand-in for UnityEngine's UnityEngine.Application: application settings held as values; data goes to a temp folder.
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;

        public static bool isPlaying => true;

        public static string persistentDataPath { get; } = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "unity-stand-in", System.Environment.ProcessId.ToString())).FullName;
    }
}
