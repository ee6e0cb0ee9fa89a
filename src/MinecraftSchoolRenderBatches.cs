/*
 * Merges qualifying four-vertex school surface quads into shared meshes, grouped by a 40-unit
 * world-space cube and by identical renderer settings, and hides the original renderers while the
 * merged mesh draws them. Initialize registers the surfaces of a MinecraftSchoolTiles, and Track
 * and Attach assign each one to a Batch and mark that batch dirty. Flush runs from LateUpdate and
 * before each camera culls. It rechecks sources, releases any that moved or stopped qualifying,
 * and rebuilds dirty batches into the shared scratch lists. Any exception leads to Shutdown, which
 * restores the hidden renderers and destroys the generated objects. AnalyzeScene only reports the
 * grouping it would produce.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
[DefaultExecutionOrder(1200)]
public sealed class MinecraftSchoolRenderBatches : MonoBehaviour
{
    /// <summary>
    /// Edge length of the cubic grid cells. A quad centred at x = 85 falls in chunk floor(85 / 40)
    /// = 2, whose origin is at x = 80.
    /// </summary>
    private const float ChunkSize = 40f;

    /// <summary>
    /// Flush can run several times per frame, from LateUpdate and from each camera. Only the first
    /// run in a frame scans every source; later runs visit only sources flagged with checkState.
    /// </summary>
    private int lastScanFrame = -1;
    private GameObject root;
    /// <summary>
    /// active gates Invalidate and Flush. flushing stops Flush from re-entering itself while a pass
    /// is in progress.
    /// </summary>
    private bool active;
    private bool flushing;
    private readonly List<Source> sources = new List<Source>();
    /// <summary>
    /// Maps each surface to its Source, so Track skips surfaces it already has and Invalidate can
    /// find the entry.
    /// </summary>
    private readonly Dictionary<MinecraftSchoolTiles.Surface, Source> indexed = new Dictionary<MinecraftSchoolTiles.Surface, Source>();
    private readonly Dictionary<Key, Batch> batches = new Dictionary<Key, Batch>();
    /// <summary>
    /// Kept as a set so a batch touched by many sources in one pass is rebuilt once.
    /// </summary>
    private readonly HashSet<Batch> dirty = new HashSet<Batch>();
    private readonly List<Batch> rebuild = new List<Batch>();
    /// <summary>
    /// Scratch buffers shared by every Rebuild. They are cleared at its start, so their contents
    /// only hold the batch currently being built.
    /// </summary>
    private readonly List<Vector3> vertices = new List<Vector3>();
    private readonly List<Vector3> normals = new List<Vector3>();
    private readonly List<Vector2> uv = new List<Vector2>();
    private readonly List<Vector2> uv2 = new List<Vector2>();
    private readonly List<Color> colors = new List<Color>();
    private readonly List<int> triangles = new List<int>();

    /// <summary>
    /// Released sources stay in the list until Shutdown, so they are counted out here rather than
    /// removed.
    /// </summary>
    public int SourceCount
    {
        get
        {
            int count = 0;
            foreach (Source source in sources) if (!source.released) count++;
            return count;
        }
    }
    /// <summary>
    /// A batch whose mesh came out empty keeps its object but has its renderer disabled, so it does
    /// not count here.
    /// </summary>
    public int BatchCount
    {
        get
        {
            int count = 0;
            foreach (Batch batch in batches.Values) if (batch.renderer != null && batch.renderer.enabled) count++;
            return count;
        }
    }
    /// <summary>
    /// Updated only by a Flush that rebuilt at least one batch; passes with nothing dirty leave the
    /// previous number.
    /// </summary>
    public int LastRebuiltBatchCount { get; private set; }

    /// <summary>
    /// Rebuilds surface descriptions from scene renderers without touching them. A renderer
    /// qualifies only if it is in the active scene, has a recognised SurfaceKind, and has a
    /// non-trigger MeshCollider whose mesh matches the filter, with four vertices and one submesh.
    /// Eligible then splits these into batchable and independent surfaces. Batchable ones get the
    /// same chunk-and-state key Attach uses, so spatialBatches is the number of batches Initialize
    /// would create.
    /// </summary>
    public static string AnalyzeScene()
    {
        Analysis result = new Analysis { scene = SceneManager.GetActiveScene().path };
        HashSet<Key> keys = new HashSet<Key>();
        // The true argument includes inactive objects in the count.
        MeshRenderer[] renderers = FindObjectsOfType<MeshRenderer>(true);
        foreach (MeshRenderer renderer in renderers)
        {
            if (renderer.gameObject.scene != SceneManager.GetActiveScene()) continue;
            if (MinecraftSchoolTiles.SurfaceKind(renderer.gameObject) == null) continue;
            MeshCollider collider = renderer.GetComponent<MeshCollider>();
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (collider == null || collider.isTrigger || filter == null || collider.sharedMesh == null || filter.sharedMesh != collider.sharedMesh) continue;
            if (collider.sharedMesh.vertexCount != 4 || collider.sharedMesh.subMeshCount != 1) continue;
            result.schoolSurfaces++;
            MinecraftSchoolTiles.Surface surface = new MinecraftSchoolTiles.Surface { transform = renderer.transform, renderer = renderer, source = collider.sharedMesh };
            if (!Eligible(surface)) { result.independentSurfaces++; continue; }
            result.batchableSurfaces++;
            // Uses the world-space centre of the mesh bounds, as Attach does, so both place a quad
            // in the same chunk.
            Vector3 center = renderer.transform.TransformPoint(collider.sharedMesh.bounds.center);
            keys.Add(new Key
            {
                state = Capture(renderer),
                chunk = new Vector3Int(Mathf.FloorToInt(center.x / ChunkSize), Mathf.FloorToInt(center.y / ChunkSize), Mathf.FloorToInt(center.z / ChunkSize))
            });
        }
        result.spatialBatches = keys.Count;
        return JsonUtility.ToJson(result, true);
    }

    /// <summary>
    /// Starts with Shutdown so a second call discards the previous batches and restores their
    /// renderers. A null tiles argument leaves the component inactive. root must exist before
    /// Flush, because Rebuild parents new batch objects under it.
    /// </summary>
    public void Initialize(MinecraftSchoolTiles tiles)
    {
        Shutdown();
        if (tiles == null) return;
        active = true;
        try
        {
            root = new GameObject("Minecraft school render batches");
            // Puts the batch objects in the same scene as the tiles instead of whichever scene is
            // active.
            if (tiles.gameObject.scene.IsValid()) SceneManager.MoveGameObjectToScene(root, tiles.gameObject.scene);
            foreach (MinecraftSchoolTiles.Surface surface in tiles.RenderSurfaces) Track(surface);
            Camera.onPreCull += BeforeCamera;
            Flush();
        }
        catch (Exception error)
        {
            // Shutdown here restores any renderer already hidden and destroys partial batches, so
            // the scene draws as before.
            Shutdown();
            Debug.LogWarning("School mesh batching kept the original renderers: " + error.Message, this);
        }
    }

    /// <summary>
    /// A surface not seen before is tracked if it qualifies. A tracked, unreleased one is flagged
    /// so the next Flush recaptures its state even on a non-scan pass, and its batch is rebuilt. A
    /// released surface stays in indexed, so it is neither re-tracked nor rebuilt.
    /// </summary>
    internal void Invalidate(MinecraftSchoolTiles.Surface surface)
    {
        if (!active || surface == null) return;
        if (!indexed.TryGetValue(surface, out Source source)) Track(surface);
        else if (!source.released && source.batch != null)
        {
            source.checkState = true;
            dirty.Add(source.batch);
        }
    }

    /// <summary>
    /// Records the world matrix and renderer state at this moment; Flush later releases the source
    /// if the matrix drifts. A negative determinant marks a mirrored transform, which AddQuad uses
    /// to flip winding. checkState forces a state check on the first Flush.
    /// </summary>
    private void Track(MinecraftSchoolTiles.Surface surface)
    {
        if (surface == null || indexed.ContainsKey(surface) || !Eligible(surface)) return;
        Matrix4x4 matrix = surface.transform.localToWorldMatrix;
        Source source = new Source
        {
            surface = surface,
            matrix = matrix,
            mirrored = matrix.determinant < 0f,
            state = Capture(surface.renderer),
            checkState = true
        };
        indexed.Add(surface, source);
        sources.Add(source);
        Attach(source);
    }

    /// <summary>
    /// Rejects surfaces that lack a transform, renderer or four-vertex mesh, or that have a
    /// near-zero determinant or additional vertex streams. It also rejects surfaces under an
    /// EntranceScript, Animator or Rigidbody, and backfaces whose source is under an
    /// EntranceScript. Surfaces with no material, a render queue of 2500 or above, rendering
    /// already forced off, or a realtime lightmap are rejected too.
    /// </summary>
    private static bool Eligible(MinecraftSchoolTiles.Surface surface)
    {
        if (surface.transform == null || surface.renderer == null || surface.source == null || surface.source.vertexCount != 4) return false;
        // A determinant this close to zero means at least one axis is scaled to nothing, so the
        // quad has no area to merge.
        if (Mathf.Abs(surface.transform.localToWorldMatrix.determinant) < 0.00000001f) return false;
        if (surface.renderer.additionalVertexStreams != null) return false;

        if (surface.transform.GetComponentInParent<EntranceScript>() != null) return false;
        if (surface.transform.GetComponentInParent<Animator>() != null) return false;
        if (surface.transform.GetComponentInParent<Rigidbody>() != null) return false;
        MinecraftSchoolBackface backface = surface.transform.GetComponent<MinecraftSchoolBackface>();
        if (backface != null && backface.source != null && backface.source.GetComponentInParent<EntranceScript>() != null) return false;

        Material material = surface.renderer.sharedMaterial;
        if (material == null || material.renderQueue >= 2500 || surface.renderer.forceRenderingOff) return false;
        return !HasRealtimeLightmap(surface.renderer);
    }

    /// <summary>
    /// Only indices 0 through 65533 count as an assigned realtime lightmap; negative values and
    /// 65534 or above do not.
    /// </summary>
    private static bool HasRealtimeLightmap(Renderer renderer)
    {
        int index = renderer.realtimeLightmapIndex;
        return index >= 0 && index < 65534;
    }

    /// <summary>
    /// Copies every renderer setting that must match for quads to share one renderer. Rebuild
    /// writes these values onto the batch renderer.
    /// </summary>
    private static State Capture(MeshRenderer renderer)
    {
        return new State
        {
            material = renderer.sharedMaterial,
            layer = renderer.gameObject.layer,
            lightmap = renderer.lightmapIndex,
            realtimeLightmap = renderer.realtimeLightmapIndex,
            lightmapST = renderer.lightmapScaleOffset,
            realtimeST = renderer.realtimeLightmapScaleOffset,
            shadows = renderer.shadowCastingMode,
            receiveShadows = renderer.receiveShadows,
            probes = renderer.lightProbeUsage,
            reflections = renderer.reflectionProbeUsage,
            probeAnchor = renderer.probeAnchor,
            proxy = renderer.lightProbeProxyVolumeOverride,
            dynamicOcclusion = renderer.allowOcclusionWhenDynamic,
            motion = renderer.motionVectorGenerationMode,
            renderingLayer = renderer.renderingLayerMask,
            sortingLayer = renderer.sortingLayerID,
            sortingOrder = renderer.sortingOrder
        };
    }

    /// <summary>
    /// Picks the batch from the chunk of the world-space bounds centre plus the state, creating the
    /// batch if needed. For example, a centre at (85, -3, 12) gives chunk (2, -1, 0). It does not
    /// remove the source from a previous batch, so a caller moving a source must do that first, as
    /// Flush does.
    /// </summary>
    private void Attach(Source source)
    {
        Vector3 center = source.surface.transform.TransformPoint(source.surface.source.bounds.center);
        Key key = new Key
        {
            chunk = new Vector3Int(Mathf.FloorToInt(center.x / ChunkSize), Mathf.FloorToInt(center.y / ChunkSize), Mathf.FloorToInt(center.z / ChunkSize)),
            state = source.state
        };
        if (!batches.TryGetValue(key, out Batch batch))
        {
            batch = new Batch { key = key };
            batches.Add(key, batch);
        }
        source.batch = batch;
        batch.sources.Add(source);
        dirty.Add(batch);
    }

    /// <summary>
    /// An unaltered surface is visible when its own renderer is enabled. An altered one needs its
    /// generated object active and at least one active cell with an enabled renderer.
    /// </summary>
    private static bool Visible(MinecraftSchoolTiles.Surface surface)
    {
        if (surface.transform == null || surface.renderer == null || !surface.transform.gameObject.activeInHierarchy) return false;
        if (!surface.altered) return surface.renderer.enabled;
        if (surface.generated == null || !surface.generated.activeInHierarchy) return false;
        foreach (KeyValuePair<int, GameObject> pair in surface.cells)
        {
            if (pair.Value != null && pair.Value.activeInHierarchy && pair.Value.TryGetComponent(out Renderer cell) && cell.enabled) return true;
        }
        return false;
    }

    /// <summary>
    /// Flushing before each camera culls means changes made after LateUpdate still reach that
    /// camera's image.
    /// </summary>
    private void BeforeCamera(Camera camera)
    {
        if (active) Flush();
    }

    private void LateUpdate()
    {
        if (active) Flush();
    }

    /// <summary>
    /// Each checked source is released if its transform, renderer or mesh is gone, or if its matrix
    /// changed. Its state is recaptured when flagged, or periodically. A changed state moves the
    /// source to another batch, and a change in visibility dirties its batch. All dirty batches are
    /// rebuilt at the end.
    /// </summary>
    public void Flush()
    {
        if (!active || flushing) return;
        flushing = true;
        try
        {
            bool scan = lastScanFrame != Time.frameCount;
            lastScanFrame = Time.frameCount;
            foreach (Source source in sources)
            {
                if (source.released) continue;
                if (!scan && !source.checkState) continue;
                MinecraftSchoolTiles.Surface surface = source.surface;
                if (surface.transform == null || surface.renderer == null || surface.source == null || !SameMatrix(source.matrix, surface.transform.localToWorldMatrix)) { Release(source); continue; }
                // Staggers state checks to one frame in 16 per surface. For example, id 5 is
                // checked on frames 11, 27, 43 and so on, which spreads the Capture cost across
                // frames.
                if (source.checkState || ((Time.frameCount + surface.id) & 15) == 0)
                {
                    State current = Capture(surface.renderer);
                    // Applies the same material, queue and realtime-lightmap rules as Eligible to
                    // the current renderer.
                    if (current.material == null || current.material.renderQueue >= 2500 || HasRealtimeLightmap(surface.renderer)) { Release(source); continue; }
                    if (!source.state.Equals(current))
                    {
                        // Leaves the old batch and dirties it so its mesh drops this quad; Attach
                        // dirties the new batch.
                        if (source.batch != null) { source.batch.sources.Remove(source); dirty.Add(source.batch); }
                        source.state = current;
                        Attach(source);
                    }
                }
                source.checkState = false;
                bool visible = Visible(surface);
                if (source.visible != visible) { source.visible = visible; dirty.Add(source.batch); }
            }
            rebuild.Clear();
            // Copied out and cleared before rebuilding, so dirty starts empty for the next pass.
            foreach (Batch batch in dirty) rebuild.Add(batch);
            dirty.Clear();
            if (rebuild.Count > 0) LastRebuiltBatchCount = rebuild.Count;
            foreach (Batch batch in rebuild) Rebuild(batch);
        }
        catch (Exception error)
        {
            // An exception here restores the original renderers; finally still clears flushing.
            Shutdown();
            Debug.LogWarning("School mesh batching kept the original renderers: " + error.Message, this);
        }
        finally
        {
            flushing = false;
        }
    }

    /// <summary>
    /// Compares all 16 elements with a 0.00001 tolerance, so any movement, rotation or scale change
    /// beyond that releases the source.
    /// </summary>
    private static bool SameMatrix(Matrix4x4 a, Matrix4x4 b)
    {
        for (int i = 0; i < 16; i++) if (Mathf.Abs(a[i] - b[i]) > 0.00001f) return false;
        return true;
    }

    /// <summary>
    /// Puts back the saved forceRenderingOff values so the surface draws itself again, and dirties
    /// its batch so the quads leave the merged mesh.
    /// </summary>
    private void Release(Source source)
    {
        source.released = true;
        Restore(source);
        if (source.batch != null) { source.batch.sources.Remove(source); dirty.Add(source.batch); }
    }

    /// <summary>
    /// Regenerates the whole mesh from its member sources. Every unreleased member's renderer and
    /// cell renderers are hidden even when the member is invisible, so the originals stay off while
    /// merged. An unaltered surface adds one quad over the full 0 to 1 range; an altered one adds a
    /// sub-quad per surviving cell.
    /// </summary>
    private void Rebuild(Batch batch)
    {
        vertices.Clear();
        normals.Clear();
        uv.Clear();
        uv2.Clear();
        colors.Clear();
        triangles.Clear();
        // Vertices are stored relative to the chunk corner, and the batch object is placed there.
        // Chunk (2, 0, -1) gives origin (80, 0, -40).
        Vector3 origin = (Vector3)batch.key.chunk * ChunkSize;
        foreach (Source source in batch.sources)
        {
            if (source.released) continue;
            Hide(source, source.surface.renderer);
            foreach (GameObject cell in source.surface.cells.Values)
            {
                if (cell != null && cell.TryGetComponent(out Renderer renderer)) Hide(source, renderer);
            }
            if (!source.visible) continue;
            MinecraftSchoolTiles.Surface surface = source.surface;
            if (!surface.altered) AddQuad(source, origin, 0f, 0f, 1f, 1f);
            else
            {
                for (int row = 0; row < surface.rows; row++)
                {
                    for (int column = 0; column < surface.columns; column++)
                    {
                        int index = row * surface.columns + column;
                        if (surface.removed.Contains(index) || !surface.cells.TryGetValue(index, out GameObject cell) || cell == null)
                            continue;
                        if (!cell.activeInHierarchy || !cell.TryGetComponent(out Renderer renderer) || !renderer.enabled) continue;
                        // Maps the cell to a fraction of the quad. With stepU 1 and worldWidth
                        // 2.5, column 2 gives u0 = 0.8 and u1 = min(1, 1.2) = 1, so the last cell
                        // is clipped to the edge.
                        float u0 = column * surface.stepU / surface.worldWidth;
                        float u1 = Mathf.Min(1f, (column + 1) * surface.stepU / surface.worldWidth);
                        float v0 = row * surface.stepV / surface.worldHeight;
                        float v1 = Mathf.Min(1f, (row + 1) * surface.stepV / surface.worldHeight);
                        AddQuad(source, origin, u0, v0, u1, v1);
                    }
                }
            }
        }
        // An empty batch only disables its renderer, keeping the object and mesh for a later
        // rebuild.
        if (vertices.Count == 0)
        {
            if (batch.renderer != null) batch.renderer.enabled = false;
            return;
        }
        if (batch.gameObject == null)
        {
            batch.gameObject = new GameObject("School mesh " + batch.key.chunk, typeof(MeshFilter), typeof(MeshRenderer));
            batch.gameObject.transform.SetParent(root.transform, false);
            batch.gameObject.transform.position = origin;
            batch.renderer = batch.gameObject.GetComponent<MeshRenderer>();
            batch.mesh = new Mesh { name = batch.gameObject.name };
            batch.mesh.MarkDynamic();
            batch.gameObject.GetComponent<MeshFilter>().sharedMesh = batch.mesh;
        }
        Mesh mesh = batch.mesh;
        mesh.Clear();
        // 16-bit indices address at most 65535 vertices. For example, 16385 quads make 65540
        // vertices and switch the mesh to 32-bit.
        mesh.indexFormat = vertices.Count > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uv);
        mesh.SetUVs(1, uv2);
        mesh.SetColors(colors);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        // Tangents are computed after the normals and UVs are set, since they are derived from
        // both.
        mesh.RecalculateTangents();
        State state = batch.key.state;
        Renderer result = batch.renderer;
        batch.gameObject.layer = state.layer;
        result.sharedMaterial = state.material;
        result.lightmapIndex = state.lightmap;
        // The identity scale-offset is used because AddVertex has already baked each source's own
        // lightmapST into uv2, letting sources from different atlas regions share one renderer.
        result.lightmapScaleOffset = new Vector4(1f, 1f, 0f, 0f);
        result.realtimeLightmapIndex = state.realtimeLightmap;
        result.realtimeLightmapScaleOffset = new Vector4(1f, 1f, 0f, 0f);
        result.shadowCastingMode = state.shadows;
        result.receiveShadows = state.receiveShadows;
        result.lightProbeUsage = state.probes;
        result.reflectionProbeUsage = state.reflections;
        result.probeAnchor = state.probeAnchor;
        result.lightProbeProxyVolumeOverride = state.proxy;
        result.allowOcclusionWhenDynamic = state.dynamicOcclusion;
        result.motionVectorGenerationMode = state.motion;
        result.renderingLayerMask = state.renderingLayer;
        result.sortingLayerID = state.sortingLayer;
        result.sortingOrder = state.sortingOrder;
        result.enabled = true;
    }

    /// <summary>
    /// Adds corners in the order (u0,v0), (u1,v0), (u0,v1), (u1,v1). A mirrored matrix reverses
    /// apparent winding, so forward is forwardWinding XOR mirrored. The flat normal comes from the
    /// cross product of the first two edges and is negated for the reversed order, so it faces the
    /// visible side.
    /// </summary>
    private void AddQuad(Source source, Vector3 origin, float u0, float v0, float u1, float v1)
    {
        MinecraftSchoolTiles.Surface surface = source.surface;
        int first = vertices.Count;
        AddVertex(source, origin, u0, v0);
        AddVertex(source, origin, u1, v0);
        AddVertex(source, origin, u0, v1);
        AddVertex(source, origin, u1, v1);
        bool forward = surface.forwardWinding != source.mirrored;
        Vector3 normal = Vector3.Cross(vertices[first + 1] - vertices[first], vertices[first + 2] - vertices[first]).normalized;
        if (!forward) normal = -normal;
        for (int i = 0; i < 4; i++) normals.Add(normal);
        if (forward) { triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2); triangles.Add(first + 2); triangles.Add(first + 1); triangles.Add(first + 3); }
        else { triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 1); triangles.Add(first + 2); triangles.Add(first + 3); triangles.Add(first + 1); }
    }

    /// <summary>
    /// Bilinearly interpolates the four local corners, then transforms by the stored matrix and
    /// subtracts the chunk origin. The lightmap UV is scaled and offset by the source's lightmapST:
    /// (0.5, 0.5) with ST (0.25, 0.25, 0.5, 0) becomes (0.625, 0.125).
    /// </summary>
    private void AddVertex(Source source, Vector3 origin, float u, float v)
    {
        MinecraftSchoolTiles.Surface surface = source.surface;
        Vector3 local = Vector3.LerpUnclamped(Vector3.LerpUnclamped(surface.corners[0], surface.corners[1], u), Vector3.LerpUnclamped(surface.corners[2], surface.corners[3], u), v);
        vertices.Add(source.matrix.MultiplyPoint3x4(local) - origin);
        uv.Add(Interpolate(surface.uv, u, v));
        Vector2 lightmap = Interpolate(surface.uv2, u, v);
        Vector4 ST = source.state.lightmapST;
        uv2.Add(new Vector2(lightmap.x * ST.x + ST.z, lightmap.y * ST.y + ST.w));
        colors.Add(Color.LerpUnclamped(Color.LerpUnclamped(surface.colors[0], surface.colors[1], u), Color.LerpUnclamped(surface.colors[2], surface.colors[3], u), v));
    }

    /// <summary>
    /// Points 0 and 1 span u at v = 0, and points 2 and 3 span u at v = 1. The array must hold at
    /// least four entries.
    /// </summary>
    private static Vector2 Interpolate(Vector2[] points, float u, float v)
    {
        return Vector2.LerpUnclamped(Vector2.LerpUnclamped(points[0], points[1], u), Vector2.LerpUnclamped(points[2], points[3], u), v);
    }

    /// <summary>
    /// Saves a renderer's forceRenderingOff value only the first time it is hidden, so repeated
    /// rebuilds never record true as the value to restore.
    /// </summary>
    private static void Hide(Source source, Renderer renderer)
    {
        if (renderer == null) return;
        if (!source.hidden.ContainsKey(renderer)) source.hidden.Add(renderer, renderer.forceRenderingOff);
        renderer.forceRenderingOff = true;
    }

    private static void Restore(Source source)
    {
        foreach (KeyValuePair<Renderer, bool> pair in source.hidden)
            if (pair.Key != null) pair.Key.forceRenderingOff = pair.Value;
        source.hidden.Clear();
    }

    /// <summary>
    /// Deactivating root first stops the batch meshes from drawing at once, before the deferred
    /// Destroy calls take effect. Restore runs for every source, including released ones whose
    /// saved values were already cleared. The method can run repeatedly: removing an unsubscribed
    /// handler does nothing, and root is null after the first call.
    /// </summary>
    public void Shutdown()
    {
        active = false;
        Camera.onPreCull -= BeforeCamera;
        if (root != null) root.SetActive(false);
        foreach (Source source in sources) Restore(source);
        foreach (Batch batch in batches.Values) if (batch.mesh != null) Destroy(batch.mesh);
        if (root != null) Destroy(root);
        root = null;
        sources.Clear();
        indexed.Clear();
        batches.Clear();
        dirty.Clear();
        rebuild.Clear();
        LastRebuiltBatchCount = 0;
        lastScanFrame = -1;
    }

    /// <summary>
    /// Disabling or destroying the component hands rendering back to the original renderers.
    /// </summary>
    private void OnDisable() { Shutdown(); }
    private void OnDestroy() { Shutdown(); }

    /// <summary>
    /// Per-surface record. hidden maps each renderer this class turned off to its previous
    /// forceRenderingOff value.
    /// </summary>
    private sealed class Source
    {
        public MinecraftSchoolTiles.Surface surface;
        public Matrix4x4 matrix;
        public State state;
        public Batch batch;
        public bool released;
        public bool visible;
        public bool checkState;
        public bool mirrored;
        public readonly Dictionary<Renderer, bool> hidden = new Dictionary<Renderer, bool>();
    }

    /// <summary>
    /// Equals compares the Unity object fields with ==, which includes both scale-offset vectors.
    /// </summary>
    private struct State : IEquatable<State>
    {
        public Material material;
        public int layer, lightmap, realtimeLightmap, sortingLayer, sortingOrder;
        public uint renderingLayer;
        public ShadowCastingMode shadows;
        public LightProbeUsage probes;
        public ReflectionProbeUsage reflections;
        public MotionVectorGenerationMode motion;
        public bool receiveShadows, dynamicOcclusion;
        public Transform probeAnchor;
        public GameObject proxy;
        public Vector4 lightmapST, realtimeST;
        public bool Equals(State b)
        {
            return material == b.material && layer == b.layer && lightmap == b.lightmap && realtimeLightmap == b.realtimeLightmap &&
                sortingLayer == b.sortingLayer && sortingOrder == b.sortingOrder && renderingLayer == b.renderingLayer &&
                shadows == b.shadows && probes == b.probes && reflections == b.reflections && motion == b.motion && receiveShadows == b.receiveShadows &&
                dynamicOcclusion == b.dynamicOcclusion && probeAnchor == b.probeAnchor && proxy == b.proxy && lightmapST == b.lightmapST && realtimeST == b.realtimeST;
        }
    }

    /// <summary>
    /// Key equality blanks both scale-offset vectors before comparing, and the hash leaves them
    /// out. This keeps the two consistent, so quads in different regions of the same lightmap still
    /// share a batch.
    /// </summary>
    private struct Key : IEquatable<Key>
    {
        public Vector3Int chunk;
        public State state;
        public bool Equals(Key other)
        {
            State a = state, b = other.state;
            a.lightmapST = b.lightmapST = a.realtimeST = b.realtimeST = default;
            return chunk == other.chunk && a.Equals(b);
        }
        public override bool Equals(object value) { return value is Key && Equals((Key)value); }
        public override int GetHashCode()
        {
            // Combines the fields with multiply-by-397 and XOR. Object references contribute their
            // instance IDs, or 0 when null.
            return ((((((((((((((chunk.GetHashCode() * 397 ^ (state.material != null ? state.material.GetInstanceID() : 0)) * 397 ^ state.layer) * 397 ^ state.lightmap) * 397
                ^ state.realtimeLightmap) * 397 ^ state.sortingLayer) * 397 ^ state.sortingOrder) * 397 ^ (int)state.renderingLayer) * 397
                ^ (int)state.shadows) * 397 ^ (int)state.probes) * 397 ^ (int)state.reflections) * 397 ^ (int)state.motion) * 397 ^ (state.receiveShadows ? 1 : 0)) * 397
                ^ (state.dynamicOcclusion ? 1 : 0)) * 397 ^ (state.probeAnchor != null ? state.probeAnchor.GetInstanceID() : 0)) * 397
                ^ (state.proxy != null ? state.proxy.GetInstanceID() : 0);
        }
    }

    /// <summary>
    /// The object, renderer and mesh are created on the batch's first non-empty rebuild. Batches
    /// stay in the dictionary until Shutdown, even when empty.
    /// </summary>
    private sealed class Batch
    {
        public Key key;
        public GameObject gameObject;
        public MeshRenderer renderer;
        public Mesh mesh;
        public readonly List<Source> sources = new List<Source>();
    }

    /// <summary>
    /// Serialized by JsonUtility in AnalyzeScene, which writes these public fields as the report.
    /// </summary>
    [Serializable]
    private sealed class Analysis
    {
        public string scene;
        public int schoolSurfaces;
        public int batchableSurfaces;
        public int independentSurfaces;
        public int spatialBatches;
    }
}
