// Stand-in for UnityEngine's UnityEngine.ImageConversion: LoadImage reads a PNG's size from its IHDR chunk (pixels stay clear).
namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < 24) return false;
            // Only PNG data passes; Unity's LoadImage also decodes JPG, which returns false here.
            for (int i = 0; i < signature.Length; i++)
            {
                if (data[i] != signature[i]) return false;
            }
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int width = ReadInt(data, 16);
            int height = ReadInt(data, 20);
            if (width <= 0 || height <= 0) return false;
            tex.LoadSize(width, height, markNonReadable);
            return true;
        }

        private static int ReadInt(byte[] data, int offset) =>
            (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }
}
