// Stand-in for UnityEngine's UnityEngine.Application: application settings held as values.
namespace UnityEngine
{
    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
    }
}
