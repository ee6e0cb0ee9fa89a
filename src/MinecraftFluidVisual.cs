/*
 * Builds and maintains the visible surface and trigger volume of one fluid block in Unity. Build
 * attaches a child object with a trigger BoxCollider, an environment marker and mesh components,
 * then calls Refresh. Refresh reads the fluid's level and neighbours from MinecraftFluids and the
 * block world, sizes the collider, works out four sloped corner heights, picks the faces to show,
 * and rebuilds a two-submesh quad mesh only when that shape differs from the cached one. Materials
 * are cached statically by texture name and shared by every fluid visual, and Animate steps each
 * one through its vertical strip of frames.
 */
using System;
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;
public sealed class MinecraftFluidVolume : MonoBehaviour { }
public sealed class MinecraftFluidVisual : MonoBehaviour
{
    /// <summary>
    /// Set only by Build; Refresh returns false while this is null.
    /// </summary>
    private MinecraftPlacedBlock block;
    private BoxCollider volume;
    private MeshFilter filter;
    private Mesh mesh;
    private MeshRenderer meshRenderer;
    /// <summary>
    /// Scratch buffers reused by every mesh rebuild; capacity 24 vertices covers six quads, and
    /// each triangle list holds submesh 0 (still texture) or submesh 1 (flow texture).
    /// </summary>
    private readonly List<Vector3> vertices = new List<Vector3>(24);
    private readonly List<Vector2> uv = new List<Vector2>(24);
    private readonly List<Color> colors = new List<Color>(24);
    private readonly List<int>[] triangles = { new List<int>(36), new List<int>(36) };
    private readonly Material[] sharedMaterials = new Material[2];
    /// <summary>
    /// Snapshot of the last built shape: prefix, face mask, the four corner heights and the flow
    /// x/z, compared in Refresh to skip rebuilds.
    /// </summary>
    private bool hasShape;
    private int previousFaces;
    private string previousPrefix;
    private readonly float[] previousShape = new float[6];
    /// <summary>
    /// Running counters of refresh calls, mesh rebuilds and collider writes.
    /// </summary>
    public static int RefreshCount { get; private set; }
    public static int MeshUpdateCount { get; private set; }
    public static int ColliderUpdateCount { get; private set; }
    /// <summary>
    /// Creates the child visual under the placed block and builds its first shape at once, so the
    /// collider and mesh exist before any neighbour change triggers another Refresh.
    /// </summary>
    public static void Build(MinecraftPlacedBlock block, MinecraftFluids fluids, bool regularFluid)
    {
        GameObject visual = new GameObject("Minecraft fluid");
        visual.transform.SetParent(block.transform, false);
        MinecraftFluidVisual behaviour = visual.AddComponent<MinecraftFluidVisual>();
        behaviour.block = block;
        behaviour.volume = visual.AddComponent<BoxCollider>();
        behaviour.volume.isTrigger = true;
        visual.AddComponent<MinecraftFluidVolume>();
        // The environment kind is lava only for the exact id "minecraft:lava"; every other fluid
        // counts as water.
        visual.AddComponent<MinecraftEnvironmentVolume>().kind = block.blockId == "minecraft:lava" ? MinecraftEnvironmentVolume.Kind.Lava : MinecraftEnvironmentVolume.Kind.Water;
        behaviour.filter = visual.AddComponent<MeshFilter>();
        behaviour.meshRenderer = visual.AddComponent<MeshRenderer>();
        behaviour.Refresh(fluids);
    }
    /// <summary>
    /// Shared by all fluid visuals; keys are texture names such as "water_still" or "lava_flow".
    /// </summary>
    private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
    public static bool TexturesReady => Resources.Load<Texture2D>("MinecraftBlocks/Textures/block/water_flow") != null
        && Resources.Load<Texture2D>("MinecraftBlocks/Textures/block/lava_flow") != null;

    private static Material Material(string key)
    {
        // The Unity null check also rejects a cached material that has since been destroyed, which
        // is then rebuilt and overwritten.
        if (materials.TryGetValue(key, out Material cached) && cached != null) return cached;
        string path = "MinecraftBlocks/Textures/block/" + key;
        Texture2D texture = Resources.Load<Texture2D>(path);
        // Water keys get the translucent shader and lava the plain block shader, with a built-in
        // transparent shader as the fallback when the resource is missing.
        Shader shader = Resources.Load<Shader>(key.StartsWith("water", StringComparison.Ordinal)
            ? "MinecraftBlockTranslucent" : "MinecraftBlock");
        if (shader == null) shader = Shader.Find("Unlit/Transparent");
        cached = new Material(shader) { name = "Source fluid " + key, mainTexture = texture };
        if (cached.HasProperty("_Cull")) cached.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
        if (texture != null) { texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp; }
        materials[key] = cached;
        // Starts a new material on the first animation frame so it is never drawn with the full
        // strip stretched over a quad.
        SetFrame(key, cached, 0);
        return cached;
    }
    /// <summary>
    /// Updates every cached material, so all fluids sharing a texture animate in step.
    /// </summary>
    public static void Animate(int tick)
    {
        foreach (KeyValuePair<string, Material> entry in materials)
            if (entry.Value != null) SetFrame(entry.Key, entry.Value, tick);
    }
    private static void SetFrame(string key, Material material, int tick)
    {
        Texture current = material.mainTexture;
        if (current == null) return;
        // Frames are stacked vertically as squares, so a 16x512 texture gives 32 frames; a texture
        // no taller than wide counts as one frame.
        int count = Math.Max(1, current.height / current.width);
        int frame;
        // Lava still ping-pongs: pace 0..37 from every second tick maps to frames 0..19 and back
        // down to 1. Water still advances every 2 ticks, lava flow every 3, anything else every
        // tick.
        if (key == "lava_still") { int pace = tick / 2 % 38; frame = pace <= 19 ? pace : 38 - pace; }
        else frame = tick / (key == "water_still" ? 2 : key == "lava_flow" ? 3 : 1);
        frame %= count;
        float height = 1f / count;
        // Frame 0 is the top slice: with 32 frames the scale is 0.03125 and the offset 0.96875.
        float vertical = 1f - ((frame + 1) * height);
        material.mainTextureScale = new Vector2(1f, height);
        material.mainTextureOffset = new Vector2(0f, vertical);
    }
    /// <summary>
    /// Returns one corner's height from this cell, its two side neighbours and the diagonal; a
    /// negative input marks a solid blocker and is left out.
    /// </summary>
    public static float AverageHeight(float self, float a, float b, float diagonal)
    {
        // A full side neighbour, or a full diagonal reachable through a non-solid side, raises the
        // corner to the full height.
        if (a >= 1f || b >= 1f || ((a > 0f || b > 0f) && diagonal >= 1f)) return 1f;
        float sum = 0f, weight = 0f;
        // The diagonal counts only when at least one side neighbour holds fluid, so fluid cannot
        // leak round a solid corner.
        if (a > 0f || b > 0f) AddHeight(diagonal, ref sum, ref weight);
        AddHeight(self, ref sum, ref weight);
        AddHeight(a, ref sum, ref weight);
        AddHeight(b, ref sum, ref weight);
        return weight > 0f ? sum / weight : 0f;
    }
    private static void AddHeight(float height, ref float sum, ref float weight)
    {
        if (height < 0f) return;
        // Heights of 0.8 or more weigh 10 times as much. Example: self 0.5, a 0.9, b 0, diagonal
        // -1 gives (0.5 + 9 + 0) / 12 ≈ 0.79.
        float wight = height >= 0.8f ? 10f : 1f;
        sum += height * wight;
        weight += wight;
    }
    /// <summary>
    /// Same-kind fluid yields its level; an empty or non-colliding cell yields 0, and a solid block
    /// yields -1, which AddHeight ignores.
    /// </summary>
    private float Height(MinecraftFluids fluids, Vector3Int cell, string kind)
    {
        if (fluids.At(cell).kind == kind) return fluids.Height(cell);
        MinecraftPlacedBlock occupant = MinecraftIntegrationManager.Instance.GetComponent<MinecraftBlockWorld>().BlockAt(cell);
        return occupant == null || MinecraftBlockCatalog.Get(occupant.blockId).noCollision ? 0f : -1f;
    }
    /// <summary>
    /// A face is hidden toward the same fluid, or toward a block whose opposite face is solid and
    /// occluding; otherwise it shows unless this block's own face in that direction is solid.
    /// </summary>
    private bool Face(MinecraftFluids fluids, Vector3Int direction, string kind)
    {
        if (fluids.At(block.cell + direction).kind == kind) return false;
        MinecraftBlockWorld world = MinecraftIntegrationManager.Instance.GetComponent<MinecraftBlockWorld>();
        MinecraftPlacedBlock occupant = world.BlockAt(block.cell + direction);
        if (occupant != null && !MinecraftBlockCatalog.Get(occupant.blockId).noOcclusion
            && MinecraftBlockConnections.IsFaceSolid(occupant.blockId, occupant.state, -direction)) return false;
        return MinecraftBlockCatalog.Get(block.blockId).noOcclusion
            || !MinecraftBlockConnections.IsFaceSolid(block.blockId, block.state, direction);
    }
    /// <summary>
    /// Scans the 3x3 cells above; true if any of them is not this fluid and is empty, lacks a
    /// definition, does not occlude, or has any non-solid face, in which case the top is made
    /// double-sided.
    /// </summary>
    private bool BackwardTop(MinecraftFluids fluids, string kind)
    {
        MinecraftBlockWorld world = MinecraftIntegrationManager.Instance.GetComponent<MinecraftBlockWorld>();
        for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
        {
            Vector3Int neighbour = block.cell + new Vector3Int(dx, 1, dz);
            if (fluids.At(neighbour).kind == kind) continue;
            MinecraftPlacedBlock occupant = world.BlockAt(neighbour);
            MinecraftBlockDefinition definition = occupant != null ? MinecraftBlockCatalog.Get(occupant.blockId) : null;
            if (definition == null || definition.noOcclusion) return true;
            foreach (Vector3Int direction in directions)
                if (!MinecraftBlockConnections.IsFaceSolid(occupant.blockId, occupant.state, direction)) return true;
        }
        return false;
    }
    /// <summary>
    /// Order fixes the face bits: back 1, forward 2, left 4, right 8, up 16, down 32; Refresh adds
    /// 64 for a double-sided top.
    /// </summary>
    private static readonly Vector3Int[] directions = { Vector3Int.back, Vector3Int.forward, Vector3Int.left, Vector3Int.right, Vector3Int.up, Vector3Int.down };

    /// <summary>Rebuilds the trigger volume and render shape after placement
    /// or neighbour mutation. The fluid block itself remains a static trigger
    /// and is physically non-blocking.</summary>
    public bool Refresh(MinecraftFluids fluids, bool syncPhysics = true)
    {
        if (block == null) return false;
        MinecraftFluids.Cell source = fluids.At(block.cell);
        if (source.Empty) return false;
        RefreshCount++;
        // One block cell spans 2.5 world units; every mesh vertex and collider value is scaled by
        // it.
        const float size = 2.5f;
        float height = fluids.Height(block.cell);
        Vector3 center = new Vector3(0.5f, height * 0.5f, 0.5f) * size;
        Vector3 fullSize = new Vector3(1f, height, 1f) * size;
        // BoxCollider's transform accessors copy data through the native Unity
        // object and immediately rebuild PhysX every time they are assigned.
        // Unchanged colliders are therefore left untouched on the main thread.
        bool colliderChanged = volume.center != center || volume.size != fullSize;
        if (colliderChanged) { volume.center = center; volume.size = fullSize; ColliderUpdateCount++; }
        string prefix = source.kind == "minecraft:lava" ? "lava" : "water";
        // Corner heights average the neighbouring levels of the same fluid and
        // weight nearly full source/falling blocks far more heavily than a
        // decaying flow.
        float h00 = Height(fluids, block.cell + Vector3Int.back, source.kind);
        float h01 = Height(fluids, block.cell + Vector3Int.forward, source.kind);
        float h10 = Height(fluids, block.cell + Vector3Int.right, source.kind);
        float h11 = Height(fluids, block.cell + Vector3Int.left, source.kind);
        // A full cell keeps all four corners flat at 1 and skips the neighbour averaging.
        float c00 = height >= 1f ? 1f : AverageHeight(height, h00, h11,
            Height(fluids, block.cell + Vector3Int.back + Vector3Int.left, source.kind));
        float c01 = height >= 1f ? 1f : AverageHeight(height, h00, h10,
            Height(fluids, block.cell + Vector3Int.back + Vector3Int.right, source.kind));
        float c11 = height >= 1f ? 1f : AverageHeight(height, h01, h11,
            Height(fluids, block.cell + Vector3Int.forward + Vector3Int.left, source.kind));
        float c10 = height >= 1f ? 1f : AverageHeight(height, h01, h10,
            Height(fluids, block.cell + Vector3Int.forward + Vector3Int.right, source.kind));
        int faceMask = 0;
        for (int i = 0; i < directions.Length; i++) if (Face(fluids, directions[i], source.kind)) faceMask |= 1 << i;
        if ((faceMask & 16) != 0 && BackwardTop(fluids, source.kind)) faceMask |= 64;
        // Flow is read only when the top face is drawn, since it only steers the top texture.
        Vector3 flow = (faceMask & 16) != 0 ? fluids.Flow(block.cell) : Vector3.zero;
        // An unchanged shape skips the mesh rebuild.
        bool shapeChanged = !hasShape || previousPrefix != prefix || previousFaces != faceMask
            || !previousShape[0].Equals(c00) || !previousShape[1].Equals(c01)
            || !previousShape[2].Equals(c11) || !previousShape[3].Equals(c10)
            || !previousShape[4].Equals(flow.x) || !previousShape[5].Equals(flow.z);
        // Even with no rebuild, a moved collider is pushed to physics here unless the caller
        // defers the sync.
        if (!shapeChanged) { if (colliderChanged && syncPhysics) Physics.SyncTransforms(); return colliderChanged; }
        vertices.Clear(); uv.Clear(); colors.Clear();
        triangles[0].Clear(); triangles[1].Clear();
        Color tint = prefix == "water" ? new Color(0.24705882f, 0.4627451f, 0.89411765f, 1f) : Color.white;
        // Appends one quad in local block units: v is flipped, and the colour is the tint darkened
        // by shade with alpha kept.
        Action<Vector3[], Vector2[], int, float, bool> add = (v, u, material, shade, backFace) =>
        {
            int start = vertices.Count;
            for (int i = 0; i < 4; i++) { vertices.Add(v[i] * size); uv.Add(new Vector2(u[i].x, 1f - u[i].y)); colors.Add(new Color(tint.r * shade, tint.g * shade, tint.b * shade, tint.a)); }
            triangles[material].AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            // Faces seen from both sides also get the reversed winding.
            if (backFace) triangles[material].AddRange(new[] { start, start + 3, start + 2, start, start + 2, start + 1 });
        };
        // A flowing top samples the flow texture rotated toward the flow
        // direction while the quad itself remains unrotated.
        if ((faceMask & 16) != 0)
        {
            Vector2[] topUv = { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
            int topMaterial = 0;
            if (flow.x != 0f || flow.z != 0f)
            {
                // The angle turns the texture so its flow runs along the flow vector; sin and cos
                // are scaled by 0.25 so the quad samples the middle half of the flow texture.
                float angle = Mathf.Atan2(flow.z, flow.x) - Mathf.PI * 0.5f;
                float sin = Mathf.Sin(angle) * 0.25f, cos = Mathf.Cos(angle) * 0.25f;
                // Example: flow (0,0,1) gives angle 0, sin 0, cos 0.25, so the UVs run
                // (0.25,0.25), (0.25,0.75), (0.75,0.75), (0.75,0.25) unrotated.
                topUv = new[] { new Vector2(0.5f - cos - sin, 0.5f - cos + sin), new Vector2(0.5f - cos + sin, 0.5f + cos + sin), new Vector2(0.5f + cos + sin, 0.5f + cos - sin), new Vector2(0.5f + cos - sin, 0.5f - cos - sin) };
                topMaterial = 1;
            }
            // Corners sit 0.001 below their heights, and the vertex order matches the
            // c00/c11/c10/c01 corner positions on x and z.
            add(new[] { new Vector3(0f, c00 - 0.001f, 0f), new Vector3(0f, c11 - 0.001f, 1f), new Vector3(1f, c10 - 0.001f, 1f), new Vector3(1f, c01 - 0.001f, 0f) }, topUv, topMaterial, 1f, (faceMask & 64) != 0);
        }
        // The bottom uses the still texture at half brightness and is single-sided.
        if ((faceMask & 32) != 0) add(new[] { new Vector3(0f, 0.001f, 0f), new Vector3(1f, 0.001f, 0f), new Vector3(1f, 0.001f, 1f), new Vector3(0f, 0.001f, 1f) }, new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up }, 0, 0.5f, false);
        // Each side runs from corner height h0 at p0 to h1 at p1 down to just above the floor,
        // using the flow texture and always drawn double-sided.
        Action<int, float, float, Vector2, Vector2, float> side = (face, h0, h1, p0, p1, shade) =>
        {
            if ((faceMask & 1 << face) == 0) return;
            add(new[] { new Vector3(p0.x, h0, p0.y), new Vector3(p1.x, h1, p1.y), new Vector3(p1.x, 0.001f, p1.y), new Vector3(p0.x, 0.001f, p0.y) },
                new[] { new Vector2(0f, (1f - h0) * 0.5f), new Vector2(0.5f, (1f - h1) * 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 0.5f) }, 1, shade, true);
        };
        // Faces along z are shaded 0.8 and faces along x 0.6; each side is inset 0.001 from its
        // cell boundary.
        side(0, c00, c01, new Vector2(0f, 0.001f), new Vector2(1f, 0.001f), 0.8f);
        side(1, c10, c11, new Vector2(1f, 0.999f), new Vector2(0f, 0.999f), 0.8f);
        side(2, c11, c00, new Vector2(0.001f, 1f), new Vector2(0.001f, 0f), 0.6f);
        side(3, c01, c10, new Vector2(0.999f, 0f), new Vector2(0.999f, 1f), 0.6f);
        // The mesh is created once per visual and then cleared and refilled on later rebuilds.
        if (mesh == null) { mesh = new Mesh { name = "26.3 " + prefix + " fluid surface" }; mesh.MarkDynamic(); filter.sharedMesh = mesh; }
        else mesh.Clear();
        mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetColors(colors); mesh.subMeshCount = 2;
        mesh.SetTriangles(triangles[0], 0); mesh.SetTriangles(triangles[1], 1);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        MeshUpdateCount++;
        // Also true on the first build, because previousPrefix starts null.
        if (previousPrefix != prefix)
        {
            sharedMaterials[0] = Material(prefix + "_still");
            sharedMaterials[1] = Material(prefix + "_flow");
            meshRenderer.sharedMaterials = sharedMaterials;
        }
        // Stored only after a full rebuild, so a skipped rebuild keeps comparing against the last
        // mesh actually built.
        hasShape = true; previousPrefix = prefix; previousFaces = faceMask;
        previousShape[0] = c00; previousShape[1] = c01; previousShape[2] = c11; previousShape[3] = c10;
        previousShape[4] = flow.x; previousShape[5] = flow.z;
        if (colliderChanged && syncPhysics) Physics.SyncTransforms();
        return colliderChanged;
    }
    /// <summary>
    /// Each visual owns its mesh, so it is destroyed with the component; shared materials stay
    /// cached.
    /// </summary>
    private void OnDestroy() { if (mesh != null) Destroy(mesh); }
}
