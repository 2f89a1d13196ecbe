/*
 * Adds a crystal overlay to the Spine mesh of fused characters. A Harmony postfix on
 * CharacterUI.Setup attaches or reuses one FusedCrystalVfx per character UI and calls Bind. Bind
 * goes on only in divine mode, for a character whose spawner card has fusions and whose mesh is a
 * Spine mesh, and then creates a separate overlay object. Each LateUpdate the overlay follows the
 * spine's current renderer, copies its mesh and sorting, and passes the native texture, feet
 * position and body height to the crystal material through per-slot property blocks.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ShinyShoe;
using UnityEngine;

namespace DivineWar;

/// <summary>
/// A high order makes this LateUpdate run after scripts with a lower order in the same frame, so it
/// copies the mesh and property block they leave.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class FusedCrystalVfx : MonoBehaviour
{
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int Body = Shader.PropertyToID("_CrystalBody");
    private CharacterUIMeshSpine spine;
    private MeshRenderer source;
    private MeshRenderer overlay;
    private MeshFilter filter;
    private MeshFilter sourceFilter;
    private Transform feet;
    private Material[] sourceMaterials;
    private Bounds setupBounds;
    /// <summary>
    /// Cache keyed by native renderer, so going back to a renderer seen before reuses its material
    /// arrays instead of building new ones.
    /// </summary>
    private readonly Dictionary<MeshRenderer, Binding> bindings = [];
    private sealed class Binding
    {
        internal Material[] Native;
        internal Material[] Crystals;
        internal MeshFilter Filter;
    }
    private readonly MaterialPropertyBlock block = new();

    internal void Bind(CharacterUI ui, CharacterState character)
    {
        // Clearing and disabling first makes a reused component drop its previous overlay, and
        // every early return leaves it disabled so LateUpdate does not run.
        Clear();
        enabled = false;
        if (!Plugin.IsDivine || !EssenceFusion.GetFusions(character?.GetSpawnerCard()).Any())
        {
            return;
        }

        spine = Plugin.Field<CharacterUIMeshBase>(ui, "_characterMesh") as CharacterUIMeshSpine;
        if (spine == null || spine.MeshRenderer == null || FusedCrystalMaterial.Get() == null)
        {
            return;
        }
        // Captured once here; LateUpdate uses it for the head height and for the feet position
        // when there is no bottom anchor.
        setupBounds = spine.Mesh.bounds;
        feet = Plugin.Field<Transform>(ui, "vfxBottomAnchor");

        GameObject overlayObject = new("Divine fused character mesh");
        overlayObject.layer = ui.gameObject.layer;
        overlayObject.transform.SetParent(ui.transform, false);
        filter = overlayObject.AddComponent<MeshFilter>();
        overlay = overlayObject.AddComponent<MeshRenderer>();
        overlay.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        overlay.receiveShadows = false;
        enabled = true;
    }

    private void LateUpdate()
    {
        if (spine == null || overlay == null) { return; }
        MeshRenderer native = spine.MeshRenderer;
        if (native == null || !native.enabled || !native.gameObject.activeInHierarchy)
        {
            overlay.enabled = false;
            return;
        }
        // Runs only when the spine hands over a different renderer; the overlay is reset to
        // identity under it so both meshes share one local space.
        if (source != native)
        {
            source = native;
            overlay.transform.SetParent(source.transform, false);
            overlay.transform.localPosition = Vector3.zero;
            overlay.transform.localRotation = Quaternion.identity;
            overlay.transform.localScale = Vector3.one;
            if (!bindings.TryGetValue(source, out var binding))
            {
                Material[] nativeMaterials = source.sharedMaterials;
                binding = new Binding { Native = nativeMaterials, Crystals = new Material[nativeMaterials.Length], Filter = source.GetComponent<MeshFilter>() };
                // One crystal slot per native slot keeps submesh indices aligned, e.g. a renderer
                // with three materials gets three copies of the same crystal material.
                for (int slot = 0; slot < nativeMaterials.Length; slot++)
                {
                    binding.Crystals[slot] = FusedCrystalMaterial.Get();
                }
                bindings.Add(source, binding);
            }
            sourceMaterials = binding.Native;
            sourceFilter = binding.Filter;
            overlay.sharedMaterials = binding.Crystals;
        }
        overlay.enabled = true;
        overlay.gameObject.layer = source.gameObject.layer;
        filter.sharedMesh = sourceFilter?.sharedMesh;
        overlay.sortingLayerID = source.sortingLayerID;
        // One above the native order so the crystal draws on top of it.
        overlay.sortingOrder = source.sortingOrder + 1;

        // The native bottom VFX anchor identifies the feet; the setup bounds
        // identify the artwork and body height.
        Vector3 feetWorld = source.transform.TransformPoint(new Vector3(setupBounds.center.x, setupBounds.min.y, 0f));
        if (feet != null) { feetWorld = feet.position; }
        Vector3 headWorld = source.transform.TransformPoint(new Vector3(setupBounds.center.x, setupBounds.max.y, 0f));
        // x and y are the feet in world space and z is the body height, floored at 0.01: feet at y
        // 1 and head at y 3.5 give z 2.5, while equal heights give 0.01.
        Vector4 geometry = new(feetWorld.x, feetWorld.y,
            Mathf.Max(Mathf.Abs(headWorld.y - feetWorld.y), 0.01f), 0f);
        for (int slot = 0; slot < sourceMaterials.Length; slot++)
        {
            // The block is refilled from the native renderer for every slot, so one slot's texture
            // does not carry over to the next; the renderer's own texture is used before the slot
            // material's.
            source.GetPropertyBlock(block);
            block.SetVector(Body, geometry);
            Texture texture = block.GetTexture(MainTex) ?? sourceMaterials[slot]?.GetTexture(MainTex);
            block.SetTexture(MainTex, texture);
            overlay.SetPropertyBlock(block, slot);
        }
    }

    private void OnDisable()
    {
        if (overlay != null) { overlay.enabled = false; }
    }

    private void OnDestroy()
    {
        Clear();
    }

    private void Clear()
    {
        if (overlay != null)
        {
            overlay.enabled = false;
            Destroy(overlay.gameObject);
        }
        overlay = null;
        source = null;
        spine = null;
        filter = null;
        sourceFilter = null;
        feet = null;
        sourceMaterials = null;
        bindings.Clear();
    }
}

[HarmonyPatch(typeof(CharacterUI), nameof(CharacterUI.Setup))]
internal static class AttachFusedCrystalVfx
{
    private static void Postfix(CharacterUI __instance, CharacterState characterState)
    {
        try
        {
            FusedCrystalVfx effect = __instance.GetComponent<FusedCrystalVfx>();
            if (effect == null)
            {
                effect = __instance.gameObject.AddComponent<FusedCrystalVfx>();
            }
            // Bind runs on every Setup, so a recycled UI rebinds to its new character; exceptions
            // are logged and not passed on to Setup's caller.
            effect.Bind(__instance, characterState);
        }
        catch (System.Exception error)
        {
            Plugin.Error(error);
        }
    }
}
