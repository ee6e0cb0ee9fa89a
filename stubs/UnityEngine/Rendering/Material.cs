// Stand-in for the game engine: Shader, Material and MaterialPropertyBlock, keeping the values set on them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();

        Shader() { }

        /// <summary>
        /// Always true in this stub; Unity gives false when the graphics device can't run the
        /// shader.
        /// </summary>
        public bool isSupported => true;

        // The queue that a material with this shader draws in unless it sets its own.
        internal int renderQueue => 2000;

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        // The shader that the resources or Find gave under that name: one supported shader per name.
        internal static Shader Placeholder(string name)
        {
            // Unlike Unity's Shader.Find, which gives null for a name it doesn't know, any name
            // gives a shader here.
            if (!loaded.TryGetValue(name, out Shader shader) || shader == null) loaded[name] = shader = new Shader { name = name };
            return shader;
        }

        public static Shader Find(string name) => Placeholder(name);
    }

    public class Material : Object
    {
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        internal Dictionary<int, object> values = new Dictionary<int, object>();
        Vector2 textureScale = Vector2.one, textureOffset = Vector2.zero;
        int queue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
            // The properties that the shaders declare: a tint and a main texture.
            values[ColorId] = Color.white;
            values[MainTexId] = null;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            values = new Dictionary<int, object>(source.values);
            textureScale = source.textureScale;
            textureOffset = source.textureOffset;
            queue = source.queue;
        }

        public Shader shader { get; set; }

        public int renderQueue
        {
            get => queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000;
            set => queue = value;
        }

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }
        public Vector2 mainTextureScale { get => textureScale; set => textureScale = value; }
        public Vector2 mainTextureOffset { get => textureOffset; set => textureOffset = value; }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// True for any property once something has been set on it, since every setter adds its ID;
        /// in Unity this depends on the properties that the shader declares.
        /// </summary>
        public bool HasProperty(int nameID) => values.ContainsKey(nameID);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => values.TryGetValue(nameID, out object value) && value is float f ? f : 0f;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out object value) && value is Color c ? c : default;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => values.TryGetValue(nameID, out object value) ? value as Texture : null;
        public void SetMatrix(string name, Matrix4x4 value) => SetMatrix(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => values[nameID] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<int, object> values = new Dictionary<int, object>();

        public void Clear() => values = new Dictionary<int, object>();

        public bool HasColor(string name) => HasColor(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => values.TryGetValue(nameID, out object value) && value is Color;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out object value) && value is Color c ? c : default;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
    }
}
