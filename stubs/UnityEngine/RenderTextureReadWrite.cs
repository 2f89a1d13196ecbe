// Stand-in for UnityEngine's UnityEngine.RenderTextureReadWrite: colour conversion on RenderTexture reads and writes.
namespace UnityEngine
{
    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2,
    }
}
