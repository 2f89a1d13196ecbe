/*
 * Swaps a character's Spine-animated body for a static sprite loaded from a PNG next to the plugin
 * assembly. Load runs once per process and caches a full-body sprite, a portrait cropped from the
 * same texture and, if an asset bundle supplies a supported shader, a material. Bind adds this
 * component to a CharacterUI, creates a child SpriteRenderer fitted between two VFX anchors and
 * hides the Spine meshes with forceRenderingOff. Each LateUpdate then shows the sprite only while
 * the Spine renderer is visible, copying that renderer's layer and drawing one sorting step above
 * it. A Harmony postfix on BattleIntroEnemy.Set calls Bind for characters that
 * ClassicDivinityBattle.IsPart accepts.
 */
using System;
using System.IO;
using HarmonyLib;
using ShinyShoe;
using UnityEngine;

namespace DivineWar {
    /// <summary>
    /// The high execution order makes this LateUpdate run after most scripts, so the copied layer
    /// and sorting values are the ones set in that frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class ClassicDivinityArt : MonoBehaviour {
        /// <summary>
        /// Set before anything is read, so a missing or undecodable file is never retried; the
        /// sprites then stay null and Bind returns early.
        /// </summary>
        private static bool loadAttempted;
        private static Sprite body, portrait;
        private static Material bodyMaterial;
        private CharacterUIMeshSpine spine;
        private MeshRenderer[] replacedMeshes;
        private GameObject entropyEffects;
        private SpriteRenderer display;

        internal static Sprite Portrait() { Load(); return portrait; }

        internal static void Bind(CharacterUI ui) {
            Load();
            if (body == null || ui == null
                || !(Plugin.Field<CharacterUIMeshBase>(ui, "_characterMesh") is CharacterUIMeshSpine spine)) {
                return;
            }
            Transform top = ui.transform.Find("VfxAnchors/VfxTopAnchor");
            Transform bottom = ui.transform.Find("VfxAnchors/VfxBottomAnchor");
            if (top == null || bottom == null) { return; }
            var art = ui.gameObject.AddComponent<ClassicDivinityArt>();
            art.spine = spine;
            art.replacedMeshes = spine.GetComponentsInChildren<MeshRenderer>(true);
            art.entropyEffects = ui.transform.Find("EntropyTitanCharacterFX")?.gameObject;
            var go = new GameObject("Divinity original artwork");
            go.transform.SetParent(ui.transform, false);
            // Centres the sprite between the two anchors and moves it 0.7 along local negative Z.
            go.transform.localPosition = (top.localPosition + bottom.localPosition) * 0.5f
                                         + Vector3.back * 0.7f;
            // For anchors at y 1 and y 5 the height is 4 + 2.4 = 6.4; a 640-pixel sprite at 100
            // pixels per unit is 6.4 units tall, giving a scale of 1.
            float height = Mathf.Abs(top.localPosition.y - bottom.localPosition.y) + 2.4f;
            go.transform.localScale = Vector3.one * (height / body.bounds.size.y);
            art.display = go.AddComponent<SpriteRenderer>();
            art.display.sprite = body;
            if (bodyMaterial != null) { art.display.sharedMaterial = bodyMaterial; }
            // Stays hidden until LateUpdate confirms the Spine renderer is visible.
            art.display.enabled = false;
            art.SetReplacementActive(true);
        }

        private static void Load() {
            if (loadAttempted) { return; }
            loadAttempted = true;
            string folder = Path.GetDirectoryName(typeof(ClassicDivinityArt).Assembly.Location);
            string path = Path.Combine(folder, "assets", "DivinityArt", "divinity-idle.png");
            if (!File.Exists(path)) { Plugin.Log("Local Divinity artwork is missing: " + path); return; }
            Texture2D texture = null;
            try {
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) {
                    name = "Divinity original artwork"
                };
                // A false return is turned into an exception so the catch block releases the
                // texture.
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), true)) {
                    throw new InvalidDataException("Could not decode Divinity artwork.");
                }
                texture.wrapMode = TextureWrapMode.Clamp;
                body = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), 100f);
                // Crops the top 16% of the image, 46% wide starting at 27% from the left; a
                // 1000x1000 texture gives cut 840 and the rect (270, 840, 460, 160), measured from
                // the bottom-left corner.
                int cut = Mathf.RoundToInt(texture.height * 0.84f);
                var head = new Rect(
                    texture.width * 0.27f, cut, texture.width * 0.46f, texture.height - cut);
                portrait = Sprite.Create(texture, head, new Vector2(0.5f, 0.5f), 100f);
                Plugin.Log("Loaded original Divinity artwork from the local art port.");
            } catch (Exception error) {
                if (body != null) { Destroy(body); }
                if (texture != null) { Destroy(texture); }
                body = null;
                Plugin.Error(error);
            }
            // The bundle is only opened once the sprite exists, since the material is useless
            // without it.
            if (body == null) { return; }
            AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(folder, "assets", "divinity-body.bundle"));
            if (bundle == null) { return; }
            try {
                Shader shader = bundle.LoadAsset<Shader>("assets/divinitybody.shader");
                if (shader != null && shader.isSupported) {
                    bodyMaterial = new Material(shader) { name = "Divinity foreground body" };
                }
            } finally { bundle.Unload(false); }
        }

        private void LateUpdate() {
            if (spine == null || display == null) { return; }
            // Hidden again on every frame in case it was switched back on since the last frame.
            if (entropyEffects != null && entropyEffects.activeSelf) {
                entropyEffects.SetActive(false);
            }
            MeshRenderer renderer = spine.MeshRenderer;
            if (renderer == null) { renderer = spine.GetMeshRenderer(CharacterUI.Anim.NORMAL); }
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) {
                display.enabled = false; return;
            }
            display.gameObject.layer = renderer.gameObject.layer;
            display.sortingLayerID = renderer.sortingLayerID;
            // One order above the Spine renderer so the sprite draws on top of anything sharing
            // its sorting layer.
            display.sortingOrder = renderer.sortingOrder + 1;
            display.enabled = true;
        }

        private void SetReplacementActive(bool active) {
            if (replacedMeshes == null) { return; }
            foreach (MeshRenderer renderer in replacedMeshes) {
                if (renderer != null) { renderer.forceRenderingOff = active; }
            }
            if (entropyEffects != null) { entropyEffects.SetActive(!active); }
            if (!active && display != null) { display.enabled = false; }
        }

        /// <summary>
        /// Enabling hides the Spine meshes, and disabling shows them and the entropy effects again
        /// and hides the sprite.
        /// </summary>
        private void OnEnable() { SetReplacementActive(true); }
        private void OnDisable() { SetReplacementActive(false); }

        [HarmonyPatch(typeof(BattleIntroEnemy), "Set")]
        private static class ShowDivinityPreview {
            /// <summary>
            /// The triple-underscore parameter is Harmony's injection of the patched instance's
            /// instantiatedGameObject field.
            /// </summary>
            private static void Postfix(CharacterData characterData, GameObject ___instantiatedGameObject) {
                if (ClassicDivinityBattle.IsPart(characterData) && ___instantiatedGameObject != null) {
                    Bind(___instantiatedGameObject.GetComponentInChildren<CharacterUI>());
                }
            }
        }
    }
}
