/*
 * Loads item display models from a JSON resource on the first lookup and keeps them keyed by id
 * without the "minecraft:" prefix. The texture and transform helpers both start from Get, so they
 * share that cache and its single load. Textures are loaded by name and cached per name, and each
 * hand and view has its own 9-float array that DisplayTransform turns into a matrix.
 */
using System.Collections.Generic;
using UnityEngine;

public static class MinecraftItemModels
{
    [System.Serializable] public sealed class Model
    {
        public string id;
        public string texture;
        public float[] firstRight;
        public float[] firstLeft;
        public float[] thirdRight;
        public float[] thirdLeft;
    }

    [System.Serializable] private sealed class ModelFile { public Model[] models; }

    private static readonly Dictionary<string, Model> models = new Dictionary<string, Model>();
    private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    private static bool loaded;

    public static Model Get(string id)
    {
        if (!loaded)
        {
            // The flag is set before loading, so a missing resource is not looked for again and
            // the table stays empty.
            loaded = true;
            var file = Resources.Load<TextAsset>("MinecraftData/item_models26_3");
            if (file != null)
                foreach (var model in JsonUtility.FromJson<ModelFile>(file.text).models)
                    models[model.id.Replace("minecraft:", "")] = model;
        }
        // Stored and queried ids both lose the prefix, so "minecraft:stick" and "stick" find the
        // same model, and a null id gives null.
        return id != null && models.TryGetValue(id.Replace("minecraft:", ""), out var found) ? found : null;
    }

    public static Texture2D Texture(string modelId)
    {
        Model model = Get(modelId);
        if (model == null || string.IsNullOrEmpty(model.texture)) return null;
        if (!textures.TryGetValue(model.texture, out Texture2D texture))
        {
            texture = Resources.Load<Texture2D>("MinecraftItems/" + model.texture);
            // A failed load is cached as null too, so the next call returns null from the table
            // without calling Resources.Load again.
            textures[model.texture] = texture;
        }
        return texture;
    }

    public static Matrix4x4 DisplayTransform(string modelId, bool left = false, bool firstPerson = true)
    {
        Model model = Get(modelId);
        if (model == null) return Matrix4x4.identity;
        // Each array holds rotation in degrees about x, y and z at 0–2, translation at 3–5 and
        // scale at 6–8, and an array of any other length gives identity.
        float[] transform = firstPerson ? (left ? model.firstLeft : model.firstRight) : (left ? model.thirdLeft : model.thirdRight);
        if (transform == null || transform.Length != 9) return Matrix4x4.identity;
        // The left hand mirrors the right: x translation and the y and z rotations are negated, so
        // [0,45,0, 1,2,3, 1,1,1] becomes a move to (-1,2,3) and a turn of -45° about up.
        float side = left ? -1f : 1f;
        // The product scales first, then rotates, then translates, and the rotation applies z,
        // then y, then x.
        return Matrix4x4.Translate(new Vector3(side * transform[3], transform[4], transform[5])) *
               Matrix4x4.Rotate(Quaternion.AngleAxis(transform[0], Vector3.right) *
                                Quaternion.AngleAxis(side * transform[1], Vector3.up) *
                                Quaternion.AngleAxis(side * transform[2], Vector3.forward)) *
               Matrix4x4.Scale(new Vector3(transform[6], transform[7], transform[8]));
    }
}
