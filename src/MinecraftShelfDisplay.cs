/*
 * Shows the items stored in a shelf container as meshes in front of the block, rebuilding them in
 * LateUpdate when Refresh marks them dirty, when the block's facing changes, or when the visual is
 * missing or inactive. Placement comes from a catalog loaded once from Resources, keyed by item
 * id, with an optional model name, texture and nine-number pose. Block items use a copy of their
 * block geometry, and other items get a mesh built from a texture found through a chain of
 * fallbacks. Meshes and materials created here are tracked and destroyed by Clear before each
 * rebuild and on destroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class MinecraftShelfDisplay : MonoBehaviour {
    [Serializable] private sealed class Entry { public string id, model, texture; public float[] pose; }
    [Serializable] private sealed class Catalog { public Entry[] entries; }
    /// <summary>
    /// Static, so every shelf shares one catalog; it stays empty if the asset is missing.
    /// </summary>
    private static Dictionary<string, Entry> entries;
    private readonly List<Mesh> meshes = new List<Mesh>();
    private readonly List<Material> ownedMaterials = new List<Material>();
    public MinecraftContainerBlock Container;
    private GameObject visual;
    private bool dirty = true;
    private string facing;
    /// <summary>
    /// Earliest unscaled time of the next rebuild, which limits rebuilds to one every 0.1 s.
    /// </summary>
    private float nextRetry;

    public void Refresh() { dirty = true; }

    private void LateUpdate() {
        if (Container == null || Container.removed || Container.Block == null) return;
        string nextFacing = MinecraftContainers.State(Container.Block, "facing", "north");
        if (visual == null || !visual.activeSelf || nextFacing != facing) dirty = true;
        if (!dirty || Time.unscaledTime < nextRetry) return;
        // dirty is cleared before Build, so an item whose texture is not ready yet can set it
        // again and be retried 0.1 s later.
        nextRetry = Time.unscaledTime + .1f; dirty = false;
        facing = nextFacing;
        Build();
    }

    /// <summary>
    /// Only materials made here are destroyed; block-item materials come from the geometry and are
    /// never added to ownedMaterials.
    /// </summary>
    private void Clear() {
        if (visual != null) Destroy(visual);
        foreach (Mesh mesh in meshes) if (mesh != null) Destroy(mesh);
        meshes.Clear();
        foreach (Material mat in ownedMaterials) if (mat != null) Destroy(mat);
        ownedMaterials.Clear();
    }

    private void OnDestroy() { Clear(); }

    private void Build() {
        Clear();
        if (entries == null) {
            entries = new Dictionary<string, Entry>();
            var catalog = Resources.Load<TextAsset>("MinecraftData/shelf_items26_3");
            if (catalog != null) foreach (var entry in JsonUtility.FromJson<Catalog>(catalog.text).entries) entries[entry.id] = entry;
        }
        visual = new GameObject("Shelf displayed items");
        visual.transform.SetParent(transform, false);
        // Offsets the group by 1.25 on each axis, half of the 2.5 scale set below.
        visual.transform.localPosition = Vector3.one * .5f * 2.5f;
        // Any facing other than north, east or west, including south, gets yaw 0.
        float yaw = facing == "north" ? 180 : facing == "east" ? 90 : facing == "west" ? 270 : 0;
        visual.transform.localRotation = Quaternion.Euler(0, yaw, 0);
        visual.transform.localScale = Vector3.one * 2.5f;
        for (int i = 0; i < Container.items.Length; i++) {
            MinecraftItemStack stack = Container.items[i];
            if (stack.IsEmpty) continue;
            // entry stays null for ids missing from the catalog, which leaves the model, texture
            // and pose at their defaults.
            Entry entry; entries.TryGetValue(stack.id, out entry);
            MinecraftBlockModels.Geometry geometry = MinecraftBlockItemVisuals.Geometry(stack);
            bool isBlockItem = geometry != null;
            Mesh mesh;
            Material[] materials;
            // The geometry mesh is copied because its vertices are rewritten below.
            if (isBlockItem) { mesh = UnityEngine.Object.Instantiate(geometry.mesh); materials = geometry.materials; }
            else {
                bool shield = stack.Definition != null && stack.Definition.shield;
                Texture tex = shield ? MinecraftItemTintTextures.ShieldTexture(stack)
                    : MinecraftItemTintTextures.Texture(stack, entry != null ? entry.model : null);
                if (tex == null && !string.IsNullOrEmpty(entry != null ? entry.texture : null)) tex = Resources.Load<Texture2D>("MinecraftItems/" + entry.texture);
                if (tex == null) tex = MinecraftItemRegistry.WorldSprite(stack);
                // No texture was found, so the slot is skipped and the dirty flag schedules
                // another attempt.
                if (tex == null) { dirty = true; continue; }
                mesh = shield ? UnityEngine.Object.Instantiate(MinecraftSpecialItemModels.ShieldMesh) : MinecraftHeldItemView.BuildMesh(tex as Texture2D);
                Shader shader = Resources.Load<Shader>("MinecraftHeldItem") ?? Shader.Find("Sprites/Default");
                Material mat = new Material(shader) { mainTexture = tex };
                ownedMaterials.Add(mat);
                materials = new[] { mat };
            }
            meshes.Add(mesh);
            float[] p = entry != null ? entry.pose : null;
            Matrix4x4 pose = Matrix4x4.identity;
            // Pose layout: p[0..2] are X, Y and Z angles in degrees combined as X*Y*Z, p[3..5] are
            // the translation and p[6..8] the scale; any other length keeps the identity.
            if (p != null && p.Length == 9) pose = Matrix4x4.TRS(new Vector3(p[3], p[4], p[5]), Quaternion.AngleAxis(p[0], Vector3.right) * Quaternion.AngleAxis(p[1], Vector3.up) * Quaternion.AngleAxis(p[2], Vector3.forward), new Vector3(p[6], p[7], p[8]));
            // Shifts block geometry by -0.5 on each axis before the pose is applied.
            if (isBlockItem) pose *= Matrix4x4.Translate(-Vector3.one * .5f);
            var vertices = mesh.vertices;
            // The pose is baked into the vertices, so each child only needs its slot offset and
            // scale.
            for (int v = 0; v < vertices.Length; v++) vertices[v] = pose.MultiplyPoint3x4(vertices[v]);
            mesh.vertices = vertices;
            mesh.RecalculateBounds(); mesh.RecalculateNormals();
            if (isBlockItem) MinecraftBlockModels.ConvertSourceItemToWorld(mesh);
            GameObject child = new GameObject(stack.DisplayName, typeof(MeshFilter), typeof(MeshRenderer));
            child.transform.SetParent(visual.transform, false);
            // Slots are 0.3125 apart around the middle one: slot 0 at -0.3125, slot 1 at 0, slot 2
            // at 0.3125; the y offset cancels the mesh's bounds centre at the 0.25 child scale.
            child.transform.localPosition = new Vector3((i - 1) * .3125f, -mesh.bounds.center.y * .25f, -.25f);
            child.transform.localScale = Vector3.one * .25f;
            child.GetComponent<MeshFilter>().sharedMesh = mesh;
            child.GetComponent<MeshRenderer>().sharedMaterials = materials;
        }
    }
}
