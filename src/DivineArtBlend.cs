/*
 * Implements source-over compositing with straight (non-premultiplied) alpha and returns
 * un-premultiplied color. When the combined alpha is zero it returns clear, so the divisions never
 * divide by zero.
 */
namespace DivineWar;

using UnityEngine;

static class DivineArtBlend {
    internal static Color Over(Color background, Color foreground) {
        float backgroundWeight = background.a * (1 - foreground.a);
        float alpha = foreground.a + backgroundWeight;
        if (alpha <= 0) return Color.clear;
        float r = (foreground.r * foreground.a + background.r * backgroundWeight) / alpha;
        float g = (foreground.g * foreground.a + background.g * backgroundWeight) / alpha;
        float b = (foreground.b * foreground.a + background.b * backgroundWeight) / alpha;
        return new(r, g, b, alpha);
    }
}
