// Stand-in for UnityEngine's UnityEngine.Material: a shader plus property values kept in dictionaries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private static readonly int mainTex = Shader.PropertyToID("_MainTex");

        private Dictionary<int, float> floats = new Dictionary<int, float>();
        private Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        private Dictionary<int, Texture> textures = new Dictionary<int, Texture>();

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            floats = new Dictionary<int, float>(source.floats);
            vectors = new Dictionary<int, Vector4>(source.vectors);
            textures = new Dictionary<int, Texture>(source.textures);
        }

        public Shader shader { get; set; }

        public Texture mainTexture
        {
            get => GetTexture(mainTex);
            set => SetTexture(mainTex, value);
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        /// <summary>
        /// True only for properties already set on this material; Unity asks the shader instead, so
        /// unset shader properties count there.
        /// </summary>
        public bool HasProperty(int nameID) => floats.ContainsKey(nameID) || vectors.ContainsKey(nameID) || textures.ContainsKey(nameID);

        public void SetFloat(string name, float value) => floats[Shader.PropertyToID(name)] = value;

        public void SetVector(string name, Vector4 value) => vectors[Shader.PropertyToID(name)] = value;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;

        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out Texture value) && value != null ? value : null;
    }
}
