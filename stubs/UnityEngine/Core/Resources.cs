// Stand-in for the game engine: Resources (files under the build's Resources folder), TextAsset and ScriptableObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>Text or binary data loaded from a .json/.txt/.bytes (and similar) resource.</summary>
    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }

        public string text => Encoding.UTF8.GetString(data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? data.AsSpan(3) : data);
        public byte[] bytes => (byte[])data.Clone();
        public long dataSize => data.Length;
        public override string ToString() => text;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    /// <summary>
    /// Loads Path.Combine(AppContext.BaseDirectory, "Resources", path + extension): .json/.txt/.bytes (and other text) as TextAsset,
    /// .png/.jpg as Texture2D, .shader as a Shader named as its file writes it (Shader "Name"; an empty file: its file name),
    /// .ogg/.wav/.mp3 as an AudioClip placeholder. No file answers null. Assets are cached.
    /// </summary>
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();
        static readonly string[] TextExtensions = { ".json", ".txt", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".fnt" };

        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var key = (path, systemTypeInstance);
            if (cache.TryGetValue(key, out var cached) && cached) return cached;
            foreach (string file in Candidates(path))
            {
                Object asset = Import(file, systemTypeInstance);
                if (asset != null && systemTypeInstance.IsInstanceOfType(asset))
                {
                    cache[key] = asset;
                    return asset;
                }
            }
            return null;
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest(path, typeof(T));
        public static ResourceRequest LoadAsync(string path) => new ResourceRequest(path, typeof(Object));
        public static ResourceRequest LoadAsync(string path, Type type) => new ResourceRequest(path, type);

        /// <summary>
        /// Does nothing in this stub, and the asset stays in the cache, unlike Unity, which frees
        /// the asset's loaded data.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }

        /// <summary>Every live object of the type: scene objects (inactive ones too) and loaded assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in EngineHost.FindObjects(typeof(T), true)) list.Add((T)o);
            foreach (var asset in cache.Values)
                if (asset is T t && asset && !list.Contains(t)) list.Add(t);
            return list.ToArray();
        }

        static IEnumerable<string> Candidates(string path)
        {
            string full = Path.Combine(Root, path.Replace('\\', '/'));
            string directory = Path.GetDirectoryName(full);
            string fileName = Path.GetFileName(full);
            if (directory == null || !Directory.Exists(directory)) yield break;
            var matches = new List<string>();
            foreach (string file in Directory.GetFiles(directory))
                if (string.Equals(Path.GetFileNameWithoutExtension(file), fileName, StringComparison.OrdinalIgnoreCase) && !file.EndsWith(".meta"))
                    matches.Add(file);
            matches.Sort((a, b) => (Path.GetFileNameWithoutExtension(b) == fileName).CompareTo(Path.GetFileNameWithoutExtension(a) == fileName));
            foreach (var m in matches) yield return m;
        }

        static Object Import(string file, Type type)
        {
            string extension = Path.GetExtension(file).ToLowerInvariant();
            string name = Path.GetFileNameWithoutExtension(file);
            if (Array.IndexOf(TextExtensions, extension) >= 0) return new TextAsset(File.ReadAllBytes(file)) { name = name };
            switch (extension)
            {
                case ".png":
                case ".jpg":
                case ".jpeg":
                    var texture = new Texture2D(2, 2) { name = name };
                    texture.LoadImage(File.ReadAllBytes(file));
                    return texture;
                case ".shader":
                    var written = Regex.Match(File.ReadAllText(file), "^\\s*Shader\\s+\"([^\"]+)\"");
                    return Shader.Placeholder(written.Success ? written.Groups[1].Value : name);
                case ".ogg":
                case ".wav":
                case ".mp3":
                    // The audio file is not read here, unlike Unity, which imports the clip's
                    // audio data.
                    return AudioClip.Placeholder(name);
                default:
                    // Any other extension, such as a prefab or material file, gives null here,
                    // unlike Unity, which loads those asset types too.
                    return null;
            }
        }

        internal static void ResetState() => cache.Clear();
    }
}
