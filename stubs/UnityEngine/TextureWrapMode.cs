// Stand-in for UnityEngine's UnityEngine.TextureWrapMode: texture wrapping.
namespace UnityEngine
{
    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }
}
