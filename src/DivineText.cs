/*
 * Supplies localized mod text and an inline pact-shard icon for TextMeshPro labels, and patches a
 * few game UI methods to use them. Text lookups try the requested locale, then each shorter parent
 * locale, in embedded JSON catalogs that are loaded lazily and cached. Before a tooltip or dialog
 * label receives its text, Prepare gives that label a sprite asset holding the shard icon, with
 * the label's own asset as fallback. Once the tag is gone from the label's text, Prepare puts back
 * the saved asset and rich-text flag. A separate prefix absorbs world-map input while the temple
 * service UI on the same object is visible, and turns close inputs into a close request.
 */
namespace DivineWar
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.Serialization.Json;
    using System.Collections.Generic;
    using System.IO;
    using System.Globalization;
    using DG.Tweening;
    using HarmonyLib;
    using BepInEx;
    using System.Linq;
    using UnityEngine;
    using UnityEngine.SceneManagement;
    using UnityEngine.UI;
    using TMPro;
    using UnityEngine.EventSystems;
    using UnityEngine.TextCore;
    using Random = UnityEngine.Random;

    [HarmonyPatch(typeof(MapScreen), "ApplyScreenInput")]
    // Keep the world map from handling inputs while the temple service UI is open.
    internal static class BlockMapInputDuringDivineService
    {
        #pragma warning disable IDE0060
        /// <summary>
        /// Returning true lets the original ApplyScreenInput run unchanged. Returning false skips
        /// it, and the caller then receives the value written to __result instead of the original's
        /// result.
        /// </summary>
        private static bool Prefix(MapScreen __instance, InputManager.Controls triggeredMappingID,
            ref bool __result)
        {
            // The service UI is looked up on the map screen's own GameObject. When none is
            // attached, or it is hidden, map input is not touched.
            DivineTempleServiceUI ui = __instance.GetComponent<DivineTempleServiceUI>();
            if (ui == null || !ui.IsVisible)
            {
                return true;
            }

            // Keep the gameplay controls inert while the service UI is open.
            if (InputHelper.IsCloseInput(triggeredMappingID))
            {
                // This only asks the UI to close. The input is consumed below whether or not the
                // UI closes.
                ui.RequestClose();
            }

            __result = true;
            return false;
        }
        #pragma warning restore IDE0060
    }

    // Local text provider for all mod-visible strings.
    //
    // Embedded JSON catalogs hold the text per locale. A missing key falls back to
    // the default Chinese catalog, then to the supplied text or the key itself.
    internal static class DivineText
    {
        /// <summary>
        /// This locale is used when no language is given, and it is also the last catalog consulted
        /// before falling back to caller text or the key.
        /// </summary>
        private const string DefaultLocale = "zh-CN";
        private const string ResourcePrefix = "DivineWar.Localization.";

        /// <summary>
        /// Keys are compared case-insensitively, so "zh-cn" and "zh-CN" share one cache entry. A
        /// locale with no embedded resource is cached as an empty dictionary, so the manifest is
        /// searched for it only once.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Catalogs
            = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// While this delegate is unset, CurrentLanguage is null, and Translation then treats the
        /// request as the default locale.
        /// </summary>
        internal static Func<string> GameLanguage { private get; set; }
        internal static string CurrentLanguage => GameLanguage?.Invoke();

        internal static string Get(string key)
        {
            return ForLanguage(key, CurrentLanguage);
        }

        internal static string Format(string key, params object[] arguments)
        {
            return string.Format(CultureInfo.CurrentCulture, Get(key), arguments);
        }

        internal static string ForLanguage(string key, string language, string existing = null)
        {
            // The order is requested locale chain, then the caller's existing text, then the
            // default catalog, then the key. For example, a key absent everywhere with no existing
            // text returns the key itself.
            return Translation(key, language) ?? existing ?? Lookup(DefaultLocale, key) ?? key;
        }

        internal static string FormatForLanguage(string key, string language, params object[] arguments)
        {
            return string.Format(CultureInfo.CurrentCulture,
                ForLanguage(key, language), arguments);
        }

        internal static string Translation(string key, string language)
        {
            // Underscores are normalized, so "zh_Hans_CN" is searched as "zh-Hans-CN".
            string locale = (language ?? DefaultLocale).Replace('_', '-');
            // Only plain "zh", "zh-SG" and "zh-Hans…" count as Chinese here. Other locales,
            // including "zh-TW", get null rather than the default catalog when their chain finds
            // nothing.
            bool chinese = locale.Equals("zh", StringComparison.OrdinalIgnoreCase)
                || locale.Equals("zh-SG", StringComparison.OrdinalIgnoreCase)
                || locale.StartsWith("zh-Hans", StringComparison.OrdinalIgnoreCase);
            string value = Lookup(locale, key);
            int separator = locale.LastIndexOf('-');
            // Each pass drops the last subtag. "en-US" tries "en-US" and then "en". The loop stops
            // when no hyphen remains past the first character.
            while (value == null && separator > 0)
            {
                locale = locale.Substring(0, separator);
                value = Lookup(locale, key);
                separator = locale.LastIndexOf('-');
            }
            return value ?? (chinese ? Lookup(DefaultLocale, key) : null);
        }

        internal static string Configured(string key, string original)
        {
            return ConfiguredForLanguage(key, CurrentLanguage, original);
        }

        /// <summary>
        /// Unlike ForLanguage, the default catalog outranks the caller's original text here, and a
        /// total miss yields an empty string, never the key.
        /// </summary>
        internal static string ConfiguredForLanguage(string key, string language, string original)
        {
            return Translation(key, language) ?? Lookup(DefaultLocale, key) ?? original ?? string.Empty;
        }

        private static string Lookup(string locale, string key)
        {
            // Catalogs are loaded once per locale; empty entries count as missing.
            lock (Catalogs)
            {
                Dictionary<string, string> catalog;
                if (!Catalogs.TryGetValue(locale, out catalog))
                {
                    Assembly assembly = typeof(DivineText).Assembly;
                    // For "zh-CN" this is "DivineWar.Localization.zh-CN.json". It is matched
                    // case-insensitively against the manifest names, because the locale may arrive
                    // in any case.
                    string name = ResourcePrefix + locale + ".json";
                    string resource = Array.Find(assembly.GetManifestResourceNames(),
                        value => string.Equals(value, name, StringComparison.OrdinalIgnoreCase));
                    using (Stream stream = resource == null ? null : assembly.GetManifestResourceStream(resource))
                    {
                        // If Read throws on a malformed resource, nothing is cached, so the next
                        // lookup for that locale tries to load it again.
                        catalog = stream == null ? new Dictionary<string, string>() : Read(stream);
                        Catalogs.Add(locale, catalog);
                    }
                }

                string value;
                return catalog.TryGetValue(key, out value) && !string.IsNullOrEmpty(value)
                    ? value : null;
            }
        }

        private static Dictionary<string, string> Read(Stream stream)
        {
            // The simple dictionary format reads a flat JSON object of "key": "text" pairs
            // straight into the dictionary.
            return (Dictionary<string, string>)new DataContractJsonSerializer(
                typeof(Dictionary<string, string>),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true })
                .ReadObject(stream);
        }
    }

    // A DivineWar-owned TMP SpriteAsset that also uses the game's current native
    // SpriteAsset as fallback. This lets the in-text sprite tag work even when the
    // currently active app-language SpriteAsset does not contain custom sprites.
    internal static class DivineTextIcons
    {
        /// <summary>
        /// TMP resolves the sprite name in this tag against the character name that Create assigns.
        /// </summary>
        internal const string ShardTag = "<sprite name=\"PactShards\">";
        /// <summary>
        /// Maps each native asset to its wrapper. Weak keys let a wrapper be collected together
        /// with its native asset.
        /// </summary>
        private static readonly ConditionalWeakTable<TMP_SpriteAsset, TMP_SpriteAsset> Tables
            = new ConditionalWeakTable<TMP_SpriteAsset, TMP_SpriteAsset>();
        /// <summary>
        /// Holds per-label state, so a label can be restored after it no longer shows the tag.
        /// </summary>
        private static readonly ConditionalWeakTable<TMP_Text, Binding> Bindings
            = new ConditionalWeakTable<TMP_Text, Binding>();
        /// <summary>
        /// Every asset built by Create is added here. For returns these unchanged, so a label that
        /// already holds a wrapper is never wrapped a second time.
        /// </summary>
        private static readonly HashSet<TMP_SpriteAsset> Owned = new HashSet<TMP_SpriteAsset>();

        /// <summary>
        /// Original and RichText are the label's own values, captured before the first swap.
        /// Applied is true while the label carries a wrapper.
        /// </summary>
        private sealed class Binding
        {
            internal TMP_SpriteAsset Original;
            internal bool RichText;
            internal bool Applied;
        }

        /// <summary>
        /// Stays null until Ensure succeeds. After a failure, each later call tries again, and
        /// warned keeps the error from being logged more than once.
        /// </summary>
        private static TMP_SpriteAsset shardOnly;
        private static bool warned;

        // Return (and cache) a fallback asset for a native language's SpriteAsset.
        // ConditionalWeakTable makes language switches allocate the equivalent asset once per native asset.
        internal static TMP_SpriteAsset For(TMP_SpriteAsset original)
        {
            // With no asset on the label, TMP's default sprite asset becomes the fallback.
            original = original ?? TMP_Settings.defaultSpriteAsset;
            if (original != null && Owned.Contains(original))
            {
                return original;
            }

            // If the shard atlas cannot be built, the label keeps its original asset untouched.
            TMP_SpriteAsset icon = Ensure();
            if (icon == null)
            {
                return original;
            }
            if (original == null)
            {
                return icon;
            }

            // Every wrapper shares the shard atlas's single texture and material.
            return Tables.GetValue(original, _ =>
                Create(original, icon.spriteSheet, icon.material));
        }

        // Game labels never enable the sprite tag themselves. Detect our private tag
        // here, bind the native SpriteAsset for this label, and remove the tag from
        // text when the sprite cannot be created.
        internal static string Prepare(TMP_Text label, string text)
        {
            if (label == null)
            {
                return text;
            }

            // When the text has no tag, a label that was swapped earlier gets its saved asset and
            // rich-text flag back.
            if (string.IsNullOrEmpty(text) || !text.Contains(ShardTag))
            {
                Binding existing;
                if (Bindings.TryGetValue(label, out existing) && existing.Applied)
                {
                    label.spriteAsset = existing.Original;
                    label.richText = existing.RichText;
                    existing.Applied = false;
                }
                return text;
            }

            // Without the atlas, the tag is replaced by the localized "icon.shards" text, and the
            // label is left as it is.
            if (Ensure() == null)
            {
                return text.Replace(ShardTag, DivineText.Get("icon.shards"));
            }

            Binding binding = Bindings.GetValue(label, _ => new Binding());
            // Originals are captured only on the first swap. Without this check, a second call
            // would save the wrapper as the label's "original".
            if (!binding.Applied)
            {
                binding.Original = label.spriteAsset;
                binding.RichText = label.richText;
            }
            label.spriteAsset = For(binding.Original);
            // TMP parses sprite tags only when rich text is enabled.
            label.richText = true;
            binding.Applied = true;

            return text;
        }

        // Create the reusable shard-only atlas exactly once. Creation uses the default
        // sprite asset's shader, falling back to TextMeshPro/Sprite.
        private static TMP_SpriteAsset Ensure()
        {
            if (shardOnly != null)
            {
                return shardOnly;
            }

            Texture2D texture = null;
            Material material = null;

            try
            {
                // The icon is read from assets/PactShards.png beside the mod's assembly.
                string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string path = Path.Combine(root,
                    "assets", "PactShards.png");
                Shader shader = TMP_Settings.defaultSpriteAsset?.material?.shader
                    ?? Shader.Find("TextMeshPro/Sprite");

                // Throwing here sends every failure through the single cleanup and logging path
                // below.
                if (shader == null || !File.Exists(path))
                {
                    throw new InvalidOperationException(
                        "Pact shard text icon texture or sprite shader unavailable.");
                }

                // The 2×2 size is only a starting size. LoadImage resizes the texture to the PNG's
                // own dimensions.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "DivineWar shard text icon",
                    hideFlags = HideFlags.DontUnloadUnusedAsset,
                };
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
                {
                    throw new InvalidDataException("Could not load PactShards.png.");
                }

                material = new Material(shader)
                {
                    name = "DivineWar text icon material",
                    mainTexture = texture,
                    hideFlags = HideFlags.DontUnloadUnusedAsset,
                };

                // The shard-only atlas has no native fallback. For wraps it per native asset.
                shardOnly = Create(null, texture, material);
            }
            catch (Exception exception)
            {
                // Avoid leaking a texture/material pair if asset creation fails once.
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
                if (material != null)
                {
                    UnityEngine.Object.Destroy(material);
                }
                if (!warned)
                {
                    Plugin.Error(exception);
                    warned = true;
                }
            }

            return shardOnly;
        }

        // Popups may show an arbitrary single mod sprite. This standalone asset avoids
        // accidentally depending on whichever optional texture happens to be active.
        internal static TMP_SpriteAsset CreateStandalone(Sprite icon, Material material)
        {
            // The glyph covers the sprite's whole texture, and both the character and the asset
            // take the sprite's name.
            return Create(null, icon.texture, material, icon.name, icon.name);
        }

        // The native asset, if any, is the fallback, so normal text keeps using its
        // original sprites. The icon uses a fixed private-use code point.
        private static TMP_SpriteAsset Create(TMP_SpriteAsset native, Texture texture,
            Material material, string iconName = "PactShards",
            string assetName = "DivineWar Text Icons")
        {
            TMP_SpriteAsset asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
            // A wrapper's name gets " - " and the native asset's name appended.
            asset.name = assetName + (native == null ? "" : " - " + native.name);
            asset.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Avoid TMP's runtime GUID/description asset-version upgrade path.
            AccessTools.Field(typeof(TMP_SpriteAsset), "m_Version").SetValue(asset, "1.1.0");
            // Both hash codes are derived from names, so they must be set after the name and
            // material are assigned.
            asset.hashCode = TMP_TextUtilities.GetSimpleHashCode(asset.name);
            asset.spriteSheet = texture;
            asset.material = material;
            asset.materialHashCode = TMP_TextUtilities.GetSimpleHashCode(material.name);
            // The face metrics use the texture height as point size and ascent, with descent at
            // zero, so the icon sits on the baseline and spans the full ascent.
            AccessTools.Field(typeof(TMP_SpriteAsset), "m_FaceInfo").SetValue(asset, new FaceInfo
            {
                pointSize = texture.height,
                scale = 1f,
                ascentLine = texture.height,
                capLine = texture.height,
                descentLine = 0f,
            });

            // A single glyph covering the whole texture.
            TMP_SpriteGlyph glyph = new TMP_SpriteGlyph(0, new GlyphMetrics(
                    texture.width, texture.height, 0, texture.height,
                    texture.width), new GlyphRect(
                    0, 0, texture.width, texture.height), 1f, 0);
            AccessTools.Field(typeof(TMP_SpriteAsset), "m_SpriteGlyphTable")
                .SetValue(asset, new List<TMP_SpriteGlyph> { glyph });

            AccessTools.Field(typeof(TMP_SpriteAsset), "m_SpriteCharacterTable")
                .SetValue(asset, new List<TMP_SpriteCharacter>
                {
                    new TMP_SpriteCharacter(57344, asset, glyph) { name = iconName, scale = 1f },
                });
            asset.fallbackSpriteAssets = native == null ? new List<TMP_SpriteAsset>()
                : new List<TMP_SpriteAsset> { native };
            // The lookup tables are built from the glyph and character lists set just above
            // through reflection, so this call must come after them.
            asset.UpdateLookupTables();
            // Strong references here also keep every created asset alive.
            Owned.Add(asset);
            return asset;
        }
    }

    [HarmonyPatch(typeof(TooltipUI), "Set", new Type[] { typeof(string), typeof(string), typeof(bool) })]
    // Bind the private sprite tag on the tooltip title and body labels.
    internal static class BindDivineTooltipIcons
    {
        #pragma warning disable IDE0060
        // Harmony injects the tooltip's private title and body label fields. The ref parameters
        // make the original Set receive the prepared text.
        private static void Prefix(ref string title, ref string body,
            TextMeshProUGUI ___titleText, TextMeshProUGUI ___bodyText)
        {
            title = DivineTextIcons.Prepare(___titleText, title);
            body = DivineTextIcons.Prepare(___bodyText, body);
        }
        #pragma warning restore IDE0060
    }

    // Bind the private sprite tag on the dialog's content label.
    [HarmonyPatch(typeof(Dialog), "Show", new Type[] { typeof(Dialog.Data) })]
    internal static class BindDivineDialogIcons
    {
        #pragma warning disable IDE0060
        private static void Prefix(Dialog.Data data, TextMeshProUGUI ___contentLabel)
        {
            // The content is rewritten on the same Data object before the original Show reads it.
            data.content = DivineTextIcons.Prepare(___contentLabel, data.content);
        }
        #pragma warning restore IDE0060
    }
}
