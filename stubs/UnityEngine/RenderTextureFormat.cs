// Stand-in for UnityEngine's UnityEngine.RenderTextureFormat: the pixel formats a RenderTexture is asked for.
namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }
}
