/*
 * Builds and animates the on-ground model of a dropped item stack under a parent transform. The
 * constructor clones the stack and calls Build, which picks either a block geometry mesh or a flat
 * textured mesh, bakes a per-item ground transform into its vertices and lays out copies via
 * SetCount. Present is called each frame to re-sync the copy count, bob and spin the root, and
 * rebuild the mesh when it is missing. A static lazily loaded catalog supplies per-item model,
 * texture, seed and ground overrides shared by all instances. Dispose releases the root object,
 * the mesh and any material this instance created.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class MinecraftDroppedItemVisuals : IDisposable
{
    /// <summary>
    /// Ground holds nine numbers: Euler angles X, Y, Z in degrees, then translation X, Y, Z, then
    /// scale X, Y, Z, as read by Build.
    /// </summary>
    [Serializable] sealed class Entry { public string id, model, texture; public int seed; public float[] ground; }
    [Serializable] sealed class Catalog { public Entry[] entries; }
    static Dictionary<string, Entry> entries;
    readonly Transform root;
    Mesh mesh;
    Material ownMaterial;
    Material[] materials;
    Bounds modelBounds;
    int seed;
    readonly MinecraftItemStack sourceStack;
    bool schoolTile;
    float nextRetry;
    readonly List<GameObject> copies = new List<GameObject>();
    /// <summary>
    /// Starts at -1 so the first SetCount call always lays out copies.
    /// </summary>
    int visibleCount = -1;

    public MinecraftDroppedItemVisuals(Transform parent, MinecraftItemStack stack, float units)
    {
        root = new GameObject("Ground item models").transform;
        root.SetParent(parent, false);
        root.localScale = Vector3.one * units;
        // The clone is kept so Present can rerun Build later from the same stack.
        sourceStack = stack.Clone();
        if (!Build(sourceStack)) root.gameObject.SetActive(false);
    }
    bool Build(MinecraftItemStack stack) {
        Entry entry = Get(stack.id);
        // The seed fixes the copy jitter in SetCount; with no catalog entry and damage 2 it is 187
        // + 2 = 189.
        seed = (entry?.seed ?? 187) + stack.damage;
        MinecraftBlockDefinition data = MinecraftBlockCatalog.Get(stack.id);
        schoolTile = data?.blockClass=="SchoolTile";
        if(schoolTile){
            // School tiles build only once their custom material has a texture; until then Build
            // fails and Present retries later.
            if(!MinecraftBlockCatalog.TryGetCustomMaterial(stack.id,out Material customMaterial)||customMaterial==null||customMaterial.mainTexture==null)return false;
        }
        MinecraftBlockModels.Geometry geometry=MinecraftBlockItemVisuals.Geometry(stack);
        // A cached geometry whose materials lack textures is invalidated and built again once
        // before giving up.
        if(schoolTile&&geometry!=null&&!MaterialsReady(geometry.materials)){MinecraftBlockItemVisuals.Invalidate(stack.id);geometry=MinecraftBlockItemVisuals.Geometry(stack);}
        if(schoolTile){if(geometry==null||!MaterialsReady(geometry.materials))return false;}
        bool source = geometry != null;
        bool specialShield=!source&&stack.Definition != null && stack.Definition.shield;
        if (source) {
            // Instantiate copies the geometry mesh, so the vertex rewrite below does not touch the
            // cached geometry.
            mesh = UnityEngine.Object.Instantiate(geometry.mesh);
            materials = geometry.materials;
        } else {
            string modelId = entry != null ? entry.model : stack.Definition?.modelId;
            Texture texture = specialShield ? MinecraftItemTintTextures.ShieldTexture(stack) : MinecraftItemTintTextures.Texture(stack, modelId);
            if (texture == null && entry != null && !string.IsNullOrEmpty(entry.texture))
                texture = Resources.Load<Texture2D>("MinecraftItems/" + entry.texture);
            if (texture == null) texture = MinecraftItemRegistry.WorldSprite(stack);
            if (texture == null) return false;
            mesh = specialShield?UnityEngine.Object.Instantiate(MinecraftSpecialItemModels.ShieldMesh):MinecraftHeldItemView.BuildMesh(texture as Texture2D);
            ownMaterial = new Material(Resources.Load<Shader>("MinecraftHeldItem") ?? Shader.Find("Sprites/Default")) { mainTexture = texture };
            materials = new[] { ownMaterial };
        }
        mesh.name = "Minecraft ground item " + stack.id;
        float[] ground = entry?.ground;
        // Arrays missing or not exactly nine long fall back to defaults: blocks at quarter scale
        // lifted 3/16, sprites at half scale lifted 1/8.
        if (ground == null || ground.Length != 9)
            ground = source ? new[] { 0f, 0, 0, 0, 3f/16f, 0, .25f, .25f, .25f }
                            : new[] { 0f, 0, 0, 0, .125f, 0, .5f, .5f, .5f };
        // The matrix is applied right to left: scale first, then X, Y, Z rotation, then
        // translation.
        Matrix4x4 adjustment = Matrix4x4.Translate(new Vector3(ground[3], ground[4], ground[5])) *
            Matrix4x4.Rotate(Quaternion.AngleAxis(ground[0], Vector3.right) *
                             Quaternion.AngleAxis(ground[1], Vector3.up) *
                             Quaternion.AngleAxis(ground[2], Vector3.forward)) *
            Matrix4x4.Scale(new Vector3(ground[6], ground[7], ground[8]));
        // Block models are centered before the ground adjustment.
        if (source) adjustment *= Matrix4x4.Translate(-Vector3.one * 0.5f);
        Vector3[] vertices = mesh.vertices;
        for (int i = 0; i < vertices.Length; i++)
            vertices[i] = adjustment.MultiplyPoint3x4(vertices[i]);
        mesh.vertices = vertices;
        if (source) MinecraftBlockModels.ConvertSourceItemToWorld(mesh);
        else {
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }
        modelBounds = mesh.bounds;
        SetCount(stack.count);
        return true;
    }
    static Entry Get(string id) {
        if (entries == null) {
            entries = new Dictionary<string, Entry>();
            // Missing asset leaves the dictionary empty, so every lookup returns null and defaults
            // are used; later duplicate ids overwrite earlier ones.
            TextAsset asset = Resources.Load<TextAsset>("MinecraftData/dropped_items26_3");
            if (asset != null)
                foreach (Entry entry in JsonUtility.FromJson<Catalog>(asset.text).entries) entries[entry.id] = entry;
        }
        return entries.TryGetValue(id, out Entry value) ? value : null;
    }
    public void SetActive(bool active) {
        if (root != null && root.gameObject.activeSelf != active) root.gameObject.SetActive(active);
    }
    public void Present(int count, float age, float bobOffset)
    {
        // If a school tile's material loses its texture, all copies and the mesh are torn down and
        // nextRetry is reset so a rebuild is tried this frame.
        if(schoolTile&&mesh!=null&&!MaterialsReady(materials)){
            root.gameObject.SetActive(false);foreach(GameObject copy in copies) UnityEngine.Object.Destroy(copy);copies.Clear();visibleCount=-1;
            UnityEngine.Object.Destroy(mesh);mesh=null;materials=null;nextRetry=0f;
        }
        if(mesh==null){
            // Rebuilds are throttled to once every 0.25 seconds of unscaled time.
            if(Time.unscaledTime<nextRetry)return;nextRetry=Time.unscaledTime+0.25f;
            if(!Build(sourceStack)){root.gameObject.SetActive(false);return;}
            root.gameObject.SetActive(true);
        }
        SetCount(count);
        // Subtracting modelBounds.min.y keeps the lowest vertex above the origin; the sine bobs
        // between 0 and 0.2 plus a 1/16 margin, all times the root scale.
        root.localPosition = Vector3.up *
            (Mathf.Sin(age / 10f + bobOffset) * 0.1f + 0.1f - modelBounds.min.y + 0.0625f) *
            root.localScale.x;
        // The angle grows by age/20 radians, converted to degrees for Euler.
        root.localRotation = Quaternion.Euler(0f, (age / 20f + bobOffset) * Mathf.Rad2Deg, 0f);
    }
    static bool MaterialsReady(Material[] source){if(source==null||source.Length==0)return false;foreach(Material material in source)if(material==null||material.mainTexture==null)return false;return true;}
    void SetCount(int count)
    {
        // Stack counts map to visible copies, e.g. 20 items gives 3 copies and 49 or more gives 5.
        int visible = count <= 1 ? 1 : count <= 16 ? 2 : count <= 32 ? 3 : count <= 48 ? 4 : 5;
        if (visible == visibleCount) return;
        visibleCount = visible;
        // Copies only accumulate; extras beyond the visible count are deactivated below, not
        // destroyed.
        while (copies.Count < visible) {
            GameObject copy = new GameObject("Stack copy", typeof(MeshFilter), typeof(MeshRenderer));
            copy.transform.SetParent(root, false);
            copy.GetComponent<MeshFilter>().sharedMesh = mesh;
            copy.GetComponent<MeshRenderer>().sharedMaterials = materials;
            copies.Add(copy);
        }
        // Reseeding on every layout gives the same jitter for the same seed each time the count
        // changes.
        JavaRandom random = new JavaRandom(seed);
        float itemDepth = modelBounds.size.z;
        float spacing = itemDepth * 1.5f;
        // Flat meshes no thicker than 1/16 are fanned along Z; e.g. depth 0.0625 gives spacing
        // 0.09375, so 3 copies sit at z -0.09375, 0, 0.09375.
        bool spriteItem = itemDepth <= 0.0625f; // layered sprites.
        for (int i = 0; i < copies.Count; i++) {
            copies[i].SetActive(i < visible);
            if (i >= visible) continue;
            Vector3 offset = Vector3.zero;
            if (spriteItem) {
                offset.z = -(spacing * (visible - 1) / 2f) + spacing * i;
                if (i > 0) {
                    offset.x = (random.NextFloat() * 2f - 1f) * 0.075f;
                    offset.y = (random.NextFloat() * 2f - 1f) * 0.075f;
                }
            } else if (i > 0) {
                // Non-flat models get random offsets of up to 0.15 on each axis, with the first
                // copy left at the origin.
                offset = new Vector3((random.NextFloat()*2f-1f)*0.15f, (random.NextFloat()*2f-1f)*0.15f, (random.NextFloat()*2f-1f)*0.15f);
            }
            copies[i].transform.localPosition = offset;
        }
    }
    sealed class JavaRandom {
        long value;
        /// <summary>
        /// A 48-bit linear congruential generator; the seed is XORed with the multiplier and masked
        /// to 48 bits.
        /// </summary>
        public JavaRandom(int seed) { value = ((long)seed ^ 0x5DEECE66DL) & ((1L << 48) - 1); }
        /// <summary>
        /// The top 24 of the 48 bits divided by 2^24 give a float in [0, 1).
        /// </summary>
        public float NextFloat() { value = (value * 0x5DEECE66DL + 0xBL) & ((1L << 48) - 1); return (value >> 24) / (float)(1 << 24); }
    }
    public void Dispose()
    {
        if (root != null) UnityEngine.Object.Destroy(root.gameObject);
        if (mesh != null) UnityEngine.Object.Destroy(mesh);
        // Only the material this instance created is destroyed; geometry materials belong to their
        // source.
        if (ownMaterial != null) UnityEngine.Object.Destroy(ownMaterial);
    }
}
