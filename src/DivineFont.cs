/*
 * Creates one TextMeshPro font asset for Chinese text and caches it for all later calls. The font
 * source comes from a font already loaded in memory, from installed OS fonts, or from the caller's
 * font, in that order. Creation is attempted only once; after a failure every call returns the
 * caller's font or the TMP default.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;

namespace DivineWar
{
    internal static class DivineFont
    {
        private static TMP_FontAsset isolated;
        private static bool attempted;
        internal static TMP_FontAsset Get(TMP_FontAsset preferred = null)
        {
            if (isolated != null) return isolated;
            // The attempted flag stops a failed creation from being retried on every call.
            if (attempted) return preferred ?? TMP_Settings.defaultFontAsset;
            attempted = true;
            try
            {
                Font source = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(asset =>
                    asset != null && asset.sourceFontFile != null &&
                    asset.name.IndexOf("NotoSansSC", StringComparison.OrdinalIgnoreCase) >= 0)?.sourceFontFile;
                // This runs only when no loaded TMP font asset has a matching name and a source
                // font file.
                if (source == null) source = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "Microsoft YaHei UI", "SimHei" }, 32);
                if (source == null) source = preferred?.sourceFontFile;
                if (source == null) throw new InvalidOperationException("No Chinese font source");
                isolated = TMP_FontAsset.CreateFontAsset(source);
                if (isolated == null) throw new InvalidOperationException("TMP font creation failed");
                isolated.name = "DivineWar Isolated Chinese Font";
                // DontUnloadUnusedAsset stops Unity from unloading the created asset when unused
                // assets are cleared.
                isolated.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // The result of the glyph check is used only in the log message.
                bool hasGlyph = isolated.HasCharacter('使', false, true);
                Plugin.Log("Created isolated TMP font from " + source.name + "; own glyph U+4F7F=" + hasGlyph);
            }
            catch (Exception exception) { Plugin.Error(exception); isolated = null; }
            // On failure isolated is null, so the caller's font or the TMP default is returned.
            return isolated ?? preferred ?? TMP_Settings.defaultFontAsset;
        }
    }
}
