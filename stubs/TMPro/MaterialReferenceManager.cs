// Stand-in for TextMesh Pro's TMPro.MaterialReferenceManager: the registry of sprite assets by name hash.
using System.Collections.Generic;

namespace TMPro
{
    public static class MaterialReferenceManager
    {
        private static readonly Dictionary<int, TMP_SpriteAsset> spriteAssets = new Dictionary<int, TMP_SpriteAsset>();

        public static void AddSpriteAsset(TMP_SpriteAsset spriteAsset)
        {
            if (spriteAsset == null) return;
            if (!spriteAssets.TryGetValue(spriteAsset.hashCode, out TMP_SpriteAsset existing) || existing == null)
                spriteAssets[spriteAsset.hashCode] = spriteAsset;
        }
    }
}
