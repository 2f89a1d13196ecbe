// Stand-in for UnityEngine's UnityEngine.Renderer: drawing settings held as values (nothing is drawn).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        private Material[] m_Materials = new Material[0];

        public bool enabled { get; set; } = true;

        public bool forceRenderingOff { get; set; }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public int sortingLayerID { get; set; }

        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set => m_Materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (blocks.TryGetValue(-1, out MaterialPropertyBlock block)) properties.CopyFrom(block);
            else properties.CopyFrom(new MaterialPropertyBlock());
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var copy = new MaterialPropertyBlock();
            if (properties != null) copy.CopyFrom(properties);
            blocks[materialIndex] = copy;
        }
    }
}
