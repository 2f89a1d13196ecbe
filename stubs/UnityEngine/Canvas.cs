// Stand-in for UnityEngine's UnityEngine.Canvas: the UI root; layout is not computed, so ForceUpdateCanvases does nothing.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public static void ForceUpdateCanvases()
        {
        }
    }
}
