// Stand-in for UnityEngine's UnityEngine.ColorSpace: gamma or linear rendering.
namespace UnityEngine
{
    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1,
    }
}
