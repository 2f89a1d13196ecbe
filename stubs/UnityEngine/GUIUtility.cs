// Stand-in for UnityEngine's UnityEngine.GUIUtility: the system clipboard, a plain string.
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
