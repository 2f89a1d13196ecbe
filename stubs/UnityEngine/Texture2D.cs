// Stand-in for UnityEngine's UnityEngine.Texture2D: a CPU pixel buffer read and written plainly; Apply(_, true) makes it unreadable.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Texture2D : Texture
    {
        private bool m_Readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat,
            mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Reallocate(width, height);
        }

        public TextureFormat format { get; private set; }

        public Color[] GetPixels() => GetPixels(0, 0, m_Width, m_Height);

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > m_Width || y + blockHeight > m_Height)
                throw new ArgumentException("Texture2D.GetPixels: the block is outside the texture.");
            var result = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
            {
                for (int column = 0; column < blockWidth; column++)
                {
                    result[row * blockWidth + column] = m_Pixels[(y + row) * m_Width + x + column];
                }
            }
            return result;
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])m_Pixels.Clone();
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            m_Pixels[y * m_Width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            CheckLength(colors.Length);
            m_Pixels = colors.Select(color => (Color32)color).ToArray();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            CheckLength(colors.Length);
            m_Pixels = (Color32[])colors.Clone();
        }

        public void Apply() => Apply(true, false);

        /// <summary>
        /// This stub uploads nothing, because the pixel buffer is the only copy and changes to it
        /// take effect at once. Apply only checks readability and can mark the texture unreadable.
        /// In Unity, pixel changes reach the GPU only after Apply.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable) m_Readable = false;
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            RenderTexture active = RenderTexture.active;
            // With no active RenderTexture this stub throws. Unity instead reads from the screen.
            if (active == null) throw new UnityException("ReadPixels: no active RenderTexture.");
            for (int row = 0; row < (int)source.height; row++)
            {
                for (int column = 0; column < (int)source.width; column++)
                {
                    int sx = (int)source.x + column, sy = (int)source.y + row, dx = destX + column, dy = destY + row;
                    if (sx < 0 || sy < 0 || sx >= active.m_Width || sy >= active.m_Height) continue;
                    if (dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
                    m_Pixels[dy * m_Width + dx] = active.m_Pixels[sy * active.m_Width + sx];
                }
            }
        }

        internal void LoadSize(int width, int height, bool markNonReadable)
        {
            Reallocate(width, height);
            m_Readable = !markNonReadable;
        }

        private void CheckReadable()
        {
            if (!m_Readable) throw new UnityException("Texture '" + name + "' is not readable.");
        }

        private void CheckLength(int length)
        {
            if (length != m_Width * m_Height) throw new ArgumentException("Texture2D: the pixel array size does not match the texture.");
        }
    }
}
