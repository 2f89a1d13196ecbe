/*
 * Builds a 256×256 artifact sprite. It scales a foreground sprite's region into a temporary render
 * texture, reads it back to the CPU, and alpha-blends it centered over a background image from the
 * plugin's assets folder. The background is loaded on first use and cached statically, and each
 * call clones it so the cache stays unchanged. The active render target and sRGB write flag are
 * saved before the GPU work and restored in finally, even on failure.
 */
namespace DivineWar;

using System;
using System.IO;
using UnityEngine;

static class DivineArtifactArt {
    static Color[] background;
    const int Size = 256;
    internal static Sprite Compose(Sprite foreground) {
        if (foreground == null) throw new InvalidDataException("Missing divine artifact foreground.");
        if (background == null) LoadBackground();
        var source = foreground.textureRect;
        // Scales the longer side to 194.56 pixels, which is 76 percent of 256. For example, a
        // 512×256 rect scales by 0.38 to 195×97.
        float scale = 194.56f / Math.Max(source.width, source.height);
        int width = Math.Max(1, (int)Math.Round(source.width * scale));
        int height = Math.Max(1, (int)Math.Round(source.height * scale));
        RenderTexture previous = RenderTexture.active;
        bool previousSrgbWrite = GL.sRGBWrite;
        RenderTexture target = null;
        Texture2D read = null;
        Texture2D output = null;
        try {
            target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            // With sRGB write off, the blit into the linear-read/write target stores values
            // without a color-space conversion.
            GL.sRGBWrite = false;
            // The scale and offset turn the sprite's rect within its atlas texture into UV terms,
            // so only that rect is copied.
            Graphics.Blit(
                foreground.texture,
                target,
                new Vector2(source.width / foreground.texture.width,
                    source.height / foreground.texture.height),
                new Vector2(source.x / foreground.texture.width,
                    source.y / foreground.texture.height)
            );
            RenderTexture.active = target;
            read = new(width, height, TextureFormat.RGBA32, false, true);
            read.ReadPixels(new(0, 0, width, height), 0, 0);
            var pixels = (Color[])background.Clone();
            var art = read.GetPixels();
            // Since neither side exceeds 195, both offsets are non-negative. For example, a width
            // of 195 gives left = 30.
            int left = (Size - width) / 2;
            int bottom = (Size - height) / 2;
            for (int y = 0; y < height; y++) {
                for (int x = 0; x < width; x++) {
                    int index = (bottom + y) * Size + left + x;
                    pixels[index] = DivineArtBlend.Over(pixels[index], art[y * width + x]);
                }
            }
            output = new(Size, Size, TextureFormat.RGBA32, false, true) {
                name = "DivineWar_" + foreground.name,
                filterMode = FilterMode.Bilinear
            };
            output.SetPixels(pixels);
            output.Apply(false, true);
            return Sprite.Create(output, new(0, 0, Size, Size), new(0.5f, 0.5f), 100f);
        } catch {
            // The output texture is destroyed only on failure; on success it backs the returned
            // sprite.
            if (output != null) UnityEngine.Object.Destroy(output);
            throw;
        } finally {
            if (read != null) UnityEngine.Object.Destroy(read);
            GL.sRGBWrite = previousSrgbWrite;
            RenderTexture.active = previous;
            if (target != null) RenderTexture.ReleaseTemporary(target);
        }
    }
    static void LoadBackground() {
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        try {
            string path = Path.Combine(DivineArtifacts.DirectoryPath, "assets", "DivineArtifactBG.png");
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))
                || texture.width != Size || texture.height != Size)
                throw new InvalidDataException("Invalid DivineArtifactBG.png.");
            background = texture.GetPixels();
            // In linear color space the PNG's sRGB pixels are converted to linear, so they blend
            // in the same space as the linear read-back art.
            if (QualitySettings.activeColorSpace == ColorSpace.Linear) {
                for (int i = 0; i < background.Length; i++) {
                    background[i] = background[i].linear;
                }
            }
        } finally { UnityEngine.Object.Destroy(texture); }
    }
}
