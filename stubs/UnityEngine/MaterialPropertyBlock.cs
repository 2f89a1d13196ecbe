// Stand-in for UnityEngine's UnityEngine.MaterialPropertyBlock: per-renderer property overrides kept in dictionaries.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<int, Vector4> m_Vectors = new Dictionary<int, Vector4>();
        internal Dictionary<int, Texture> m_Textures = new Dictionary<int, Texture>();

        public void SetVector(int nameID, Vector4 value) => m_Vectors[nameID] = value;

        public void SetTexture(int nameID, Texture value) => m_Textures[nameID] = value;

        public Texture GetTexture(int nameID) => m_Textures.TryGetValue(nameID, out Texture value) && value != null ? value : null;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_Vectors = new Dictionary<int, Vector4>(other.m_Vectors);
            m_Textures = new Dictionary<int, Texture>(other.m_Textures);
        }
    }
}
