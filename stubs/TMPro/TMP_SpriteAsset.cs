// Stand-in for TextMesh Pro's TMPro.TMP_SpriteAsset: sprite sheet, material and the glyph/character tables (set by reflection).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    public class TMP_SpriteAsset : ScriptableObject
    {
        private string m_Version;
        private FaceInfo m_FaceInfo;
        private List<TMP_SpriteGlyph> m_SpriteGlyphTable = new List<TMP_SpriteGlyph>();
        private List<TMP_SpriteCharacter> m_SpriteCharacterTable = new List<TMP_SpriteCharacter>();
        private Dictionary<int, int> m_NameLookup = new Dictionary<int, int>();

        public int hashCode;
        public Material material;
        public int materialHashCode;
        public Texture spriteSheet;
        public List<TMP_SpriteAsset> fallbackSpriteAssets = new List<TMP_SpriteAsset>();

        public string version => m_Version;

        /// <summary>
        /// This rebuilds only the name lookup. TextMesh Pro also rebuilds its glyph and character
        /// lookups here.
        /// </summary>
        public void UpdateLookupTables()
        {
            m_NameLookup = new Dictionary<int, int>();
            for (int i = 0; i < m_SpriteCharacterTable.Count; i++)
            {
                string characterName = m_SpriteCharacterTable[i].name;
                if (characterName != null) m_NameLookup.TryAdd(TMP_TextUtilities.GetSimpleHashCode(characterName), i);
            }
        }

        public int GetSpriteIndexFromName(string name) =>
            m_NameLookup.TryGetValue(TMP_TextUtilities.GetSimpleHashCode(name), out int index) ? index : -1;
    }
}
