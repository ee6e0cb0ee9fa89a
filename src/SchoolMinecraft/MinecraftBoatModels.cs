/*
 * Builds boat and raft models from a JSON catalog loaded once from Resources, turning each model
 * part into a child transform with a shared mesh and material, and animates the two paddle parts.
 * Definition supplies the model and Create assembles it, caching meshes and materials in static
 * dictionaries shared by every instance. Row then reposes the paddle transforms that Create
 * recorded.
 */
#nullable disable
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SchoolMinecraft
{
    /// <summary>
    /// Boats and rafts, with or without a chest. Model JSON lives in the
    /// MinecraftBoats/models26_3 resource.
    /// </summary>
    public sealed class MinecraftBoatModels : MonoBehaviour
    {
        /// <summary>
        /// Keyed by catalog id such as "boat" or "chest_raft"; filled once by Definition.
        /// </summary>
        private static readonly Dictionary<string, MinecraftEntityModels.Model> models = new Dictionary<string, MinecraftEntityModels.Model>();
        /// <summary>
        /// Keyed by model id and part name, so each part's mesh is built once and shared by every
        /// boat of that model, whatever its wood.
        /// </summary>
        private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Keyed by an optional "chest_" prefix plus the wood name, so there is one material per
        /// texture.
        /// </summary>
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        private static bool loaded;
        /// <summary>
        /// Paddle transforms set by Create; they stay null when the model has no part with that
        /// name.
        /// </summary>
        private Transform left, right;

        [Serializable] private sealed class Catalog { public MinecraftEntityModels.Model[] models; }

        public static MinecraftEntityModels.Model Definition(bool raft, bool chest = false)
        {
            if (!loaded)
            {
                // Set before loading, so a missing resource is not retried on later calls.
                loaded = true;
                var data = Resources.Load<TextAsset>("MinecraftBoats/models26_3");
                if (data != null) foreach (var item in JsonUtility.FromJson<Catalog>(data.text).models) models[item.id] = item;
            }
            // The id comes from the flags, so a raft with a chest looks up "chest_raft"; the
            // result is null when the catalog lacks that id.
            return models.TryGetValue((chest ? "chest_" : "") + (raft ? "raft" : "boat"), out var model) ? model : null;
        }

        public static MinecraftBoatModels Create(Transform parent, string wood, float units, bool chest = false)
        {
            var root = new GameObject("26.3 " + wood + " boat").AddComponent<MinecraftBoatModels>();
            root.transform.SetParent(parent, false);
            root.transform.localScale = Vector3.one * units;
            // Only bamboo uses the raft model; every other wood gets the boat model.
            var definition = Definition(wood == "bamboo", chest);
            // Without a definition the scaled root is returned with no parts.
            if (definition == null) return root;
            string key = (chest ? "chest_" : "") + wood;
            if (!materials.TryGetValue(key, out var material))
            {
                material = new Material(Resources.Load<Shader>("MinecraftEntity")) { name = "Minecraft " + wood + " boat", mainTexture = Resources.Load<Texture2D>("MinecraftBoats/Textures/" + key) };
                materials.Add(key, material);
            }
            foreach (var part in definition.parts)
            {
                var item = new GameObject(part.name).transform;
                item.SetParent(root.transform, false);
                // Offsets are in 1/16 block units with Y and Z negated; an offset of (0, 16, 32)
                // becomes (0, -1, -2).
                item.localPosition = new Vector3(part.offset[0], -part.offset[1], -part.offset[2]) / 16f;
                item.localRotation = Rotation(part.rotation[0], part.rotation[1], part.rotation[2]);
                if (part.name == "left_paddle") root.left = item;
                if (part.name == "right_paddle") root.right = item;
                // Parts without cubes still get a transform, so a paddle part is recorded and
                // animated even without geometry.
                if (part.cubes.Length == 0) continue;
                string meshKey = definition.id + "/" + part.name;
                if (!meshes.TryGetValue(meshKey, out var mesh)) { mesh = MinecraftEntityModels.Build(definition, part); meshes.Add(meshKey, mesh); }
                item.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                item.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            // Poses the paddles at time zero, so a new boat starts in a defined pose.
            root.Row(0, 0);
            return root;
        }

        private static Quaternion Rotation(float x, float y, float z)
        {
            // Angles are in radians; the product applies X first, then Y, then Z, with Y and Z
            // negated like the offsets in Create.
            return Quaternion.AngleAxis(-z * Mathf.Rad2Deg, Vector3.forward) * Quaternion.AngleAxis(-y * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(x * Mathf.Rad2Deg, Vector3.right);
        }

        /// <summary>Applies the boat/chestboat paddle animation.</summary>
        public void Row(float leftTime, float rightTime)
        {
            Paddle(left, leftTime, false);
            Paddle(right, rightTime, true);
        }
        private static void Paddle(Transform paddle, float time, bool right)
        {
            if (paddle == null) return;
            // (Sin + 1) / 2 maps a sine in -1..1 to 0..1, and Mathf.Lerp clamps it; at factor 0.5
            // the angle is -37.5 degrees, midway between -60 and -15.
            float first = Mathf.Lerp(-Mathf.PI / 3, -Mathf.PI / 12, (MinecraftPhysics.Sin(-time) + 1) / 2);
            // Swing about Y between -45 and 45 degrees, one radian out of phase with the first
            // angle.
            float second = Mathf.Lerp(-Mathf.PI / 4, Mathf.PI / 4, (MinecraftPhysics.Sin(-time + 1) + 1) / 2);
            // The right paddle mirrors the swing as PI minus the angle, and the Z tilt stays fixed
            // at 11.25 degrees.
            paddle.localRotation = Rotation(first, right ? Mathf.PI - second : second, Mathf.PI / 16);
        }
    }
}
