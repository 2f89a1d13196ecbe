// Stand-in for UnityEngine's UnityEngine.AssetBundle: no bundle format can be read here, so LoadFromFile gives a bundle only for a file whose assets (by name) the host registered in `registered`, else null.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        public static readonly Dictionary<string, Dictionary<string, Object>> registered = new Dictionary<string, Dictionary<string, Object>>();

        private Dictionary<string, Object> assets;

        private AssetBundle()
        {
        }

        public static AssetBundle LoadFromFile(string path) =>
            path != null && File.Exists(path) && registered.TryGetValue(Path.GetFullPath(path), out Dictionary<string, Object> assets)
                ? new AssetBundle { assets = assets }
                : null;

        public T LoadAsset<T>(string name) where T : Object =>
            assets != null && name != null && assets.TryGetValue(name, out Object asset) ? asset as T : null;

        public void Unload(bool unloadAllLoadedObjects) => Destroy(this);
    }
}
