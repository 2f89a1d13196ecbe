// Stand-in for UnityEngine's UnityEngine.Graphics: Blit copies a texture's pixels into a RenderTexture (nearest sample).
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        /// <summary>
        /// A null dest throws here; Unity then blits to the screen backbuffer instead.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < dest.m_Height; y++)
            {
                for (int x = 0; x < dest.m_Width; x++)
                {
                    float u = (x + 0.5f) / dest.m_Width * scale.x + offset.x;
                    float v = (y + 0.5f) / dest.m_Height * scale.y + offset.y;
                    dest.m_Pixels[y * dest.m_Width + x] = source.Sample(u, v);
                }
            }
        }
    }
}
