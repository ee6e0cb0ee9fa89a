/*
 * Loads a JSON catalog of box-built entity models from Unity Resources once, and turns a model id
 * into a hierarchy of transforms with meshes under a MinecraftEntityPose. Create builds the base
 * layer, then extra layers for certain ids, then glowing copies of spider meshes. AddLayer walks a
 * model's parts in order, parenting each part to an earlier part or to the layer root, and Build
 * and Face turn each part's cubes into quads. Models, meshes and materials sit in static
 * dictionaries, so every entity of a kind shares them. Positions are in 1/16 units with Y and Z
 * negated.
 */
using System.Collections.Generic;
using UnityEngine;

public static class MinecraftEntityModels
{
    [System.Serializable]
    public sealed class Cube
    {
        /// <summary>
        /// Pixel origin of the cube's unwrapped texture layout; Face divides it by the model's
        /// width and height.
        /// </summary>
        public float[] uv;
        public float[] min;
        public float[] size;
        /// <summary>
        /// Grows every side by this amount while the UV rectangle keeps the unexpanded size: min 0,
        /// size 4, inflate 0.5 spans -0.5 to 4.5.
        /// </summary>
        public float inflate;
        public bool mirror;
    }

    [System.Serializable]
    public sealed class Part
    {
        public string name;
        /// <summary>
        /// Must name a part that appears earlier in the parts array; otherwise the part attaches to
        /// the layer root.
        /// </summary>
        public string parent;
        public float[] offset;
        /// <summary>
        /// Radians, converted by Rotation.
        /// </summary>
        public float[] rotation;
        public float scale = 1;
        public Cube[] cubes;
    }

    [System.Serializable]
    public sealed class Model
    {
        public string id;
        public int width;
        public int height;
        public float scale = 1;
        /// <summary>
        /// Multiplies only the root's scale, while scale also multiplies the root's position.
        /// </summary>
        public float rootScale = 1;
        public float[] rootOffset;
        public Part[] parts;
    }

    [System.Serializable]
    private sealed class Catalog
    {
        public Model[] models;
    }

    private static readonly Dictionary<string, Model> models = new Dictionary<string, Model>();
    private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
    private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
    /// <summary>
    /// Set before reading, so a missing asset is not looked up again and Get then returns null for
    /// every id.
    /// </summary>
    private static bool loaded;

    public static Model Get(string id)
    {
        if (!loaded)
        {
            loaded = true;
            var asset = Resources.Load<TextAsset>("MinecraftEntities/models26_3");
            if (asset != null)
                foreach (var model in JsonUtility.FromJson<Catalog>(asset.text).models)
                    models[model.id] = model;
        }
        Model found;
        models.TryGetValue(id, out found);
        return found;
    }

    public static Material Material(string texture, string overlay = null)
    {
        // A null overlay gives a key like "cow/", the same key an empty overlay would give.
        string key = texture + "/" + overlay;
        Material material;
        if (materials.TryGetValue(key, out material)) return material;
        material = new Material(Resources.Load<Shader>("MinecraftEntity") ?? Shader.Find("Minecraft/Entity")) {
            name = "Minecraft entity " + texture,
            mainTexture = Resources.Load<Texture2D>("MinecraftEntities/Textures/" + texture)
        };
        if (overlay != null)
        {
            // The overlay is only bound when requested, with _UseOverlay switching it on in the
            // shader.
            material.SetTexture("_Overlay", Resources.Load<Texture2D>("MinecraftEntities/Textures/" + overlay));
            material.SetFloat("_UseOverlay", 1);
        }
        materials[key] = material;
        return material;
    }

    /// <summary>
    /// Converts to Unity space: [8, 24, -4] becomes (0.5, -1.5, 0.25).
    /// </summary>
    private static Vector3 V(float[] v) { return new Vector3(v[0], -v[1], -v[2]) / 16; }

    /// <summary>
    /// The rightmost factor applies first, so X, then Y, then Z; Y and Z angles are negated to
    /// match V's axis flips.
    /// </summary>
    private static Quaternion Rotation(float[] r)
    {
        return Quaternion.AngleAxis(-r[2] * Mathf.Rad2Deg, Vector3.forward) *
               Quaternion.AngleAxis(-r[1] * Mathf.Rad2Deg, Vector3.up) *
               Quaternion.AngleAxis(r[0] * Mathf.Rad2Deg, Vector3.right);
    }

    public static MinecraftEntityPose Create(Transform parent, string id, float units)
    {
        var pose = new GameObject("26.3 " + id).AddComponent<MinecraftEntityPose>();
        pose.transform.SetParent(parent, false);
        // The villager kinds get a plains overlay texture; every other id gets none.
        AddLayer(pose, id, units, id == "villager" ? "villager_type_plains" : id == "villager_baby" ? "villager_baby_type_plains" : id == "zombie_villager" ? "zombie_villager_type_plains" : id == "zombie_villager_baby" ? "zombie_villager_baby_type_plains" : null);
        if (id == "sheep") AddLayer(pose, "sheep_wool", units, null);
        if (id == "sheep_baby") AddLayer(pose, "sheep_wool_baby", units, null);
        if (id == "slime") AddLayer(pose, "slime_outer", units, null);
        if (id == "stray") AddLayer(pose, "stray_overlay", units, null);
        if (id == "spider" || id == "cave_spider")
        {
            Material eyes;
            if (!materials.TryGetValue("spider_eyes_emissive", out eyes))
            {
                eyes = new Material(Resources.Load<Shader>("MinecraftEntityEmissive")) { mainTexture = Resources.Load<Texture2D>("MinecraftEntities/Textures/spider_eyes") };
                // One/One blending is additive, so the eyes brighten whatever is behind them.
                eyes.SetFloat("_SrcBlend", 1); // One
                eyes.SetFloat("_DstBlend", 1);
                materials["spider_eyes_emissive"] = eyes;
            }
            // Runs after all layers exist; GetComponentsInChildren returns an array, so the glow
            // filters added here are not visited again.
            foreach (var mesh in pose.GetComponentsInChildren<MeshFilter>())
            {
                var glow = new GameObject("Spider eyes");
                glow.transform.SetParent(mesh.transform, false);
                glow.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
                glow.AddComponent<MeshRenderer>().sharedMaterial = eyes;
            }
        }
        // Removes "_baby" anywhere: "zombie_villager_baby" becomes "zombie_villager".
        pose.Kind = id.Replace("_baby", "");
        return pose;
    }

    private static void AddLayer(MinecraftEntityPose pose, string id, float units, string overlay)
    {
        var model = Get(id);
        // Unknown ids add nothing.
        if (model == null) return;
        var root = new GameObject(id + " mesh").transform;
        root.SetParent(pose.transform, false);
        root.localScale = Vector3.one * units * model.scale * model.rootScale;
        // The root sits 24/16 up (6/16 for minecart) plus rootOffset, scaled by units and scale:
        // units 2, scale 1 puts it at y = 3.
        root.localPosition = (Vector3.up * (id == "minecart" ? 0.375f : 1.5f) +
                              (model.rootOffset == null ? Vector3.zero : V(model.rootOffset))) * units * model.scale;
        var nodes = new Dictionary<string, Transform>();
        foreach (var part in model.parts)
        {
            var node = new GameObject(part.name).transform;
            Transform parentNode;
            node.SetParent(part.parent != null && nodes.TryGetValue(part.parent, out parentNode) ? parentNode : root, false);
            node.localPosition = V(part.offset);
            node.localRotation = Rotation(part.rotation);
            node.localScale = Vector3.one * part.scale;
            // A repeated part name replaces the lookup entry, so later children attach to the
            // newest node.
            nodes[part.name] = node;
            pose.Add(part.name, node);
            // Parts without cubes stay as bare pivots for their children.
            if (part.cubes.Length == 0) continue;
            // Keyed by layer id and part name, so each part's mesh is built once per run.
            string key = id + "/" + part.name;
            Mesh mesh;
            if (!meshes.TryGetValue(key, out mesh))
            {
                mesh = Build(model, part);
                meshes[key] = mesh;
            }
            node.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The slime shell uses a translucent shader with the base slime texture instead of a
            // texture named after the layer.
            if (id == "slime_outer")
            {
                Material material;
                if (!materials.TryGetValue("slime_outer", out material))
                {
                    material = new Material(Resources.Load<Shader>("MinecraftEntityTranslucent")) { mainTexture = Resources.Load<Texture2D>("MinecraftEntities/Textures/slime"), name = "26.3 translucent slime shell" };
                    materials["slime_outer"] = material;
                }
                node.gameObject.AddComponent<MeshRenderer>().sharedMaterial = materials["slime_outer"];
            }
            else node.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Material(id, overlay);
        }
        // The bow is added only when the layer has a right_arm part.
        if ((id == "skeleton" || id == "stray") && nodes.ContainsKey("right_arm"))
            AddBow(nodes["right_arm"]);
    }

    private static void AddBow(Transform hand)
    {
        // A world sprite that is not a Texture2D becomes null and no bow is added.
        var sprite = MinecraftItemModels.Texture("item/bow") ?? MinecraftItemRegistry.WorldSprite(new MinecraftItemStack("minecraft:bow", 1)) as Texture2D;
        if (sprite == null) return;
        Mesh mesh;
        if (!meshes.TryGetValue("held_bow", out mesh))
        {
            mesh = MinecraftHeldItemView.BuildMesh(sprite);
            // An empty mesh is not cached, so the next call tries again.
            if (mesh == null || mesh.vertexCount == 0) return;
            var vertices = mesh.vertices;
            // The display transform applies first, then the fixed -90° X and 180° Y rotation.
            var display = Matrix4x4.Rotate(Quaternion.Euler(-90, 180, 0)) * MinecraftItemModels.DisplayTransform("item/bow", false, false);
            for (int i = 0; i < vertices.Length; i++) vertices[i] = display.MultiplyPoint3x4(vertices[i]);
            mesh.vertices = vertices;
            mesh.RecalculateBounds(); mesh.RecalculateNormals();
            meshes["held_bow"] = mesh;
        }
        Material material;
        if (!materials.TryGetValue("held_bow", out material))
        {
            material = new Material(Resources.Load<Shader>("MinecraftEntity")) { name = "Minecraft skeleton bow", mainTexture = sprite };
            // Cached with the first sprite, so later bows reuse that texture.
            materials["held_bow"] = material;
        }
        var bow = new GameObject("Bow");
        bow.transform.SetParent(hand, false);
        // Places the bow 10/16 down the arm from its pivot.
        bow.transform.localPosition = new Vector3(0, -10.0f / 16, 0);
        bow.AddComponent<MeshFilter>().sharedMesh = mesh;
        bow.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    public static Mesh Build(Model model, Part part)
    {
        var verts = new List<Vector3>();
        var uv = new List<Vector2>();
        var indices = new List<int>();
        foreach (var cube in part.cubes)
        {
            float x = cube.min[0] - cube.inflate, y = cube.min[1] - cube.inflate, z = cube.min[2] - cube.inflate;
            float X = cube.min[0] + cube.size[0] + cube.inflate;
            float Y = cube.min[1] + cube.size[1] + cube.inflate;
            float Z = cube.min[2] + cube.size[2] + cube.inflate;
            bool mirror = cube.mirror;
            // Swapping x and X flips the face winding; Face reverses vertex order to undo that.
            if (mirror)
            {
                float swap = x;
                x = X;
                X = swap;
            }
            // Corners 0 to 3 lie at z and 4 to 7 at Z; 1, 2, 5 and 6 at X; 2, 3, 6 and 7 at Y.
            var p = new[] {
                new Vector3(x, y, z), new Vector3(X, y, z), new Vector3(X, Y, z), new Vector3(x, Y, z),
                new Vector3(x, y, Z), new Vector3(X, y, Z), new Vector3(X, Y, Z), new Vector3(x, Y, Z)
            };
            // The unwrap has a top strip of two w-by-d faces from u + d and a lower strip of side,
            // front, side, back of widths d, w, d, w. With u = v = 0 and w = h = d = 8, the top
            // faces span u 8 to 16 and 16 to 24, and the lower faces span u 0 to 32 at v 8 to 16.
            float u = cube.uv[0], v = cube.uv[1], w = cube.size[0], h = cube.size[1], d = cube.size[2];
            Face(p, new[] { 5, 4, 0, 1 }, u + d, v, u + d + w, v + d, mirror, model, verts, uv, indices);
            // Here v0 is greater than v1, which flips this face's texture vertically.
            Face(p, new[] { 2, 3, 7, 6 }, u + d + w, v + d, u + d + w + w, v, mirror, model, verts, uv, indices);
            Face(p, new[] { 0, 4, 7, 3 }, u, v + d, u + d, v + d + h, mirror, model, verts, uv, indices);
            Face(p, new[] { 1, 0, 3, 2 }, u + d, v + d, u + d + w, v + d + h, mirror, model, verts, uv, indices);
            Face(p, new[] { 5, 1, 2, 6 }, u + d + w, v + d, u + d + w + d, v + d + h, mirror, model, verts, uv, indices);
            Face(p, new[] { 4, 5, 6, 7 }, u + d + w + d, v + d, u + d + w + d + w, v + d + h, mirror, model, verts, uv, indices);
        }
        var mesh = new Mesh { name = "26.3 " + model.id + "/" + part.name };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(indices, 0);
        // Faces share no vertices, so each face gets its own flat normals.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void Face(Vector3[] p, int[] order, float u0, float v0, float u1, float v1, bool mirror, Model model, List<Vector3> verts, List<Vector2> uv, List<int> indices)
    {
        // The first vertex takes the (u1, v0) corner and the rest follow counterclockwise in
        // texture space.
        var p0 = new Vector2(u1, v0); var p1 = new Vector2(u0, v0); var p2 = new Vector2(u0, v1); var p3 = new Vector2(u1, v1); // Minecraft PolygonQuad UV points
        var uvs = new[] { p0, p1, p2, p3 };
        int start = verts.Count;
        for (int i = 0; i < 4; i++)
        {
            // Mirroring reverses vertices and UVs together, keeping each corner paired with its
            // UV.
            int oppositePoint = mirror ? 3 - i : i;
            var local = p[order[oppositePoint]];
            // The same axis flip and 1/16 scale as V, relative to the part's pivot.
            verts.Add(new Vector3(local.x, -local.y, -local.z) / 16);
            // Texture rows count down from the top while Unity's v counts up: height 64 and v 16
            // give 0.75.
            uv.Add(new Vector2(uvs[oppositePoint].x / model.width, 1 - uvs[oppositePoint].y / model.height));
        }
        // Two triangles, 0-1-2 and 0-2-3, cover the quad.
        indices.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
    }
}
