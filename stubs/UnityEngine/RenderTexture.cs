// Stand-in for UnityEngine's UnityEngine.RenderTexture: a pixel buffer that Graphics.Blit draws into and Texture2D.ReadPixels reads.
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            Reallocate(width, height);
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }
}
