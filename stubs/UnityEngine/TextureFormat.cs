// Stand-in for UnityEngine's UnityEngine.TextureFormat: the pixel formats a Texture2D is created with.
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
    }
}
