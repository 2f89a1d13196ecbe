// Stand-in for UnityEngine's UnityEngine.AssetBundle: no bundle format can be read here, so LoadFromFile gives null for any file.
namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private AssetBundle()
        {
        }

        public static AssetBundle LoadFromFile(string path) => null;

        public T LoadAsset<T>(string name) where T : Object => null;

        public void Unload(bool unloadAllLoadedObjects) => Destroy(this);
    }
}
