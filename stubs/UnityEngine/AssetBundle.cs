// Stand-in for UnityEngine's UnityEngine.AssetBundle: no bundle format can be read here. LoadFromFile gives a bundle for
// a file whose assets (by name) the host registered in `registered`; else the file is a placeholder bundle, a text that
// lists the names of the assets it holds (one a line, `#` lines are comments), and LoadAsset gives a blank asset of the
// asked type for a listed name. A file that lists no name is no bundle (null).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        public static readonly Dictionary<string, Dictionary<string, Object>> registered = new Dictionary<string, Dictionary<string, Object>>();

        private Dictionary<string, Object> assets;
        private HashSet<string> placeholders;

        private AssetBundle()
        {
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (path == null || !File.Exists(path)) return null;
            if (registered.TryGetValue(Path.GetFullPath(path), out Dictionary<string, Object> assets)) return new AssetBundle { assets = assets };
            var names = new HashSet<string>(File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("#")));
            return names.Count > 0 ? new AssetBundle { placeholders = names } : null;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (name == null) return null;
            if (assets != null) return assets.TryGetValue(name, out Object asset) ? asset as T : null;
            return placeholders.Contains(name) ? Blank(typeof(T), name) as T : null;
        }

        /// <summary>A blank asset named after the listed file: a shader, a material on a blank shader, or a second of silence.</summary>
        private static Object Blank(Type type, string name)
        {
            name = Path.GetFileNameWithoutExtension(name);
            if (type == typeof(Shader)) return new Shader { name = name };
            if (type == typeof(Material)) return new Material(new Shader { name = name }) { name = name };
            if (type == typeof(AudioClip)) return AudioClip.Create(name, 44100, 2, 44100, false);
            return null;
        }

        public void Unload(bool unloadAllLoadedObjects) => Destroy(this);
    }
}
