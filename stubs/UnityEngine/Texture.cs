// Stand-in for UnityEngine's UnityEngine.Texture: a size-bearing image with a plain pixel buffer (bottom row first).
namespace UnityEngine
{
    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;
        internal Color32[] m_Pixels = new Color32[0];

        public int width => m_Width;

        public int height => m_Height;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; }

        internal void Reallocate(int width, int height)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = new Color32[width * height];
        }

        internal Color32 Sample(float u, float v)
        {
            if (m_Width == 0 || m_Height == 0) return default;
            int x = Mathf.Clamp((int)(u * m_Width), 0, m_Width - 1);
            int y = Mathf.Clamp((int)(v * m_Height), 0, m_Height - 1);
            return m_Pixels[y * m_Width + x];
        }
    }
}
