/*
 * Builds a hidden card-art object for spike spells from material.json and images in
 * assets/FusionSpell beside the plugin assembly, and a Harmony prefix on
 * CardData.GetCardArtPrefabVariant returns that object for those cards. GetPrefab makes a material
 * from a card-effects shader and applies the JSON's floats, colors and textures that the shader
 * has. It shows _Layer1Tex through an Image and lets FusionSpellLayers attach animated layer
 * transforms. Any failure is logged and remembered, so later calls return null at once and the
 * game's own art is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using I2.Loc.SimpleJSON;
using UnityEngine;
using UnityEngine.UI;

namespace DivineWar;

internal static class FusionSpellArt
{
    private static GameObject prefab;
    private static bool failed;

    internal static GameObject GetPrefab()
    {
        // Either a built prefab or a recorded failure ends the work here, so loading is tried at
        // most once per session.
        if (prefab != null || failed) { return prefab; }
        try
        {
            string directory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "assets", "FusionSpell");
            JSONNode definition = JSON.Parse(File.ReadAllText(Path.Combine(directory, "material.json")));
            // The non-additive shader is preferred, and the plain card-effects shader is the
            // fallback.
            Shader shader = Shader.Find("Shiny Shoe/CardEffects Non-Additive") ?? Shader.Find("Shiny Shoe/CardEffects");
            if (shader == null) { throw new InvalidOperationException("Native card-art shader unavailable."); }
            Material material = new(shader) { name = "DivineWar_MT1_NexusSpike" };
            foreach (KeyValuePair<string, JSONNode> value in definition["floats"].AsObject)
            {
                if (material.HasProperty(value.Key)) { material.SetFloat(value.Key, value.Value.AsFloat); }
            }
            foreach (KeyValuePair<string, JSONNode> value in definition["colors"].AsObject)
            {
                if (material.HasProperty(value.Key))
                {
                    material.SetVector(value.Key, new Vector4(value.Value[0].AsFloat, value.Value[1].AsFloat,
                        value.Value[2].AsFloat, value.Value[3].AsFloat));
                }
            }
            Texture2D background = null;
            foreach (KeyValuePair<string, JSONNode> item in definition["textures"].AsObject)
            {
                // The 2x2 size is a placeholder; LoadImage replaces it with the file's own
                // dimensions.
                Texture2D texture = new(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(directory, item.Value.Value))))
                { throw new InvalidDataException("Unreadable fusion spell texture: " + item.Value.Value); }
                texture.wrapMode = TextureWrapMode.Clamp;
                if (material.HasProperty(item.Key)) { material.SetTexture(item.Key, texture); }
                // _Layer1Tex also becomes the Image sprite, so it is the one texture entry that
                // must be present.
                if (item.Key == "_Layer1Tex") { background = texture; }
            }
            if (background == null) { throw new InvalidDataException("Fusion spell background missing."); }

            GameObject root = new("DivineWar Fusion Spell MT1 Art", typeof(RectTransform), typeof(Image));
            // Kept inactive while components are added, so AnimateCardEffects does not wake before
            // its layer array is assigned.
            root.SetActive(false);
            root.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(root);
            Image image = root.GetComponent<Image>();
            image.sprite = Sprite.Create(background, new Rect(0, 0, background.width, background.height), new Vector2(0.5f, 0.5f), 100f);
            image.material = material;
            image.raycastTarget = false;
            FusionSpellLayers.Configure(root);
            root.SetActive(true);
            prefab = root;
        }
        catch (System.Exception error) { failed = true; Plugin.Error(error); }
        return prefab;
    }
}

[HarmonyPatch(typeof(CardData), nameof(CardData.GetCardArtPrefabVariant))]
internal static class UseFusionSpellArt
{
    private static bool Prefix(CardData __instance, ref GameObject cardPrefab, ref bool __result)
    {
        if (!SpellStitch.IsSpike(__instance.GetID())) { return true; }
        GameObject art = FusionSpellArt.GetPrefab();
        if (art == null) { return true; }
        cardPrefab = art;
        // Setting the result and returning false skips the original method; other cards, or a
        // failed load, run the original unchanged.
        __result = true;
        return false;
    }
}

internal static class FusionSpellLayers
{
    internal static void Configure(GameObject root)
    {
        Vector3[] positions =
        {
            new(0.110f, 0.065f, 0f), new(-0.045f, -0.035f, 0f), new(0.045f, 0.110f, 0f),
            new(0.025f, 0.010f, 0f), new(0.045f, 0.040f, 0f)
        };
        // Slot 0 and any slots past the five positions stay null, and the five transforms fill
        // slots 1 to 5, so NUM_LAYERS must be at least 6.
        CardEffectTransform[] layers = new CardEffectTransform[CardEffectsMaterial.NUM_LAYERS];
        for (int index = 0; index < positions.Length; index++)
        {
            GameObject layer = new("Spike layer " + (index + 3).ToString());
            layer.transform.SetParent(root.transform, false);
            CardEffectTransform transform = layer.AddComponent<CardEffectTransform>();
            // Fields are set by name through reflection; if a name does not exist,
            // AccessTools.Field yields null, SetValue throws, and GetPrefab records the failure.
            AccessTools.Field(typeof(CardEffectTransform), "position").SetValue(transform, positions[index]);
            AccessTools.Field(typeof(CardEffectTransform), "rotation").SetValue(transform, Vector3.zero);
            AccessTools.Field(typeof(CardEffectTransform), "scale").SetValue(transform, Vector3.one);
            layers[index + 1] = transform;
        }
        AnimateCardEffects animation = root.AddComponent<AnimateCardEffects>();
        AccessTools.Field(typeof(AnimateCardEffects), "_layerTransforms").SetValue(animation, layers);
    }
}
