/*
 * Splits qualifying rectangular floor, wall and ceiling colliders into a grid of CellSize sections
 * that can be broken and restored one at a time. EnterMode registers every MeshCollider found,
 * including inactive ones, and Register keeps only flat four-vertex quads, recording their
 * corners, UVs, colours and grid size. The first break on a surface builds one child object per
 * section and hides the original renderer and collider. Removal state lives in each Surface's
 * removed set, so ExitMode can put back the original enabled flags and a later EnterMode can
 * reapply the cutouts. Each break or restore also applies to matching sections on overlapping
 * surfaces in the same plane, and the render batch component is told about every change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;

/// <summary>
/// Removes 2.5 metre sections from the original school's own planar wall, floor, and ceiling
/// collider meshes. Vertices, UVs, vertex colours, renderers, and colliders of each section
/// come from the original meshes.
/// </summary>
public class MinecraftSchoolTiles : MonoBehaviour
{
    /// <summary>
    /// Side length in metres of a grid section. A length that is not a multiple gets a narrower
    /// last column or row: a 6 m wall has ceil(2.4) = 3 columns, and the last is 1 m wide.
    /// </summary>
    public const float CellSize = 2.5f;

    /// <summary>
    /// Describes one grid cell for callers. The internal surface, column and row fields link it
    /// back to its Surface, and cellID is surface.id * 65536 plus the row-major cell index.
    /// </summary>
    public sealed class SectionTarget
    {
        public int cellID;
        /// <summary>
        /// World-space axis-aligned box around the cell's four corners, so it has no thickness on
        /// axis-aligned planes.
        /// </summary>
        public Bounds cellWorldBounds;
        public Vector3 normal;
        public string sourceKind;
        public string itemId;
        public Material material;
        public Vector2 worldSize;
        /// <summary>
        /// Minimum u, minimum v, maximum u, maximum v of the cell's range on the original mesh's
        /// first UV channel; BreakTarget writes it into the dropped item.
        /// </summary>
        public Vector4 uvRect;
        public bool isDoorwayFiller;
        internal Surface surface;
        internal int column;
        internal int row;
    }

    /// <summary>
    /// Per-collider record of one registered quad, its grid layout and its removal state.
    /// </summary>
    internal sealed class Surface
    {
        public int id;
        /// <summary>
        /// axisU and axisV are the two local mesh axes that span the plane; the third, thin axis is
        /// left out.
        /// </summary>
        public int columns, rows, axisU, axisV;
        public Transform transform;
        public MeshCollider collider;
        public MeshRenderer renderer;
        public Mesh source;
        /// <summary>
        /// min and max are the mesh's local bounds; normal is in world space and points the way the
        /// mesh's triangles face.
        /// </summary>
        public Vector3 min, max, normal;
        /// <summary>
        /// Indexed by two bits: bit 0 is set when a vertex lies above the bounds centre on axisU,
        /// bit 1 when above it on axisV, so 0 is the low corner and 3 the opposite one.
        /// </summary>
        public Vector3[] corners;
        public Vector2[] uv;
        public Vector2[] uv2;
        public Color[] colors;
        public float worldWidth, worldHeight, stepU, stepV;
        public bool forwardWinding;
        /// <summary>
        /// Both enabled flags are captured at registration and again on each EnterMode, and
        /// ExitMode puts them back.
        /// </summary>
        public bool originalRendererEnabled;
        public bool originalColliderEnabled;
        /// <summary>
        /// Set once the sections have been generated and never cleared, so the sections are built
        /// only once per surface.
        /// </summary>
        public bool altered;
        public bool isDoorwayFiller;
        /// <summary>
        /// Section objects keyed by row-major cell index.
        /// </summary>
        public readonly Dictionary<int, GameObject> cells = new Dictionary<int, GameObject>();
        public readonly HashSet<int> removed = new HashSet<int>();
        public string kind;
        public string itemId;
        public string planeKey;
        /// <summary>
        /// Parent of all section objects, created under the original transform.
        /// </summary>
        public GameObject generated;
    }

    /// <summary>
    /// Tolerance in metres, used for the plane-distance test in pairing and for the doorway size
    /// test.
    /// </summary>
    private const float PairTolerance = 0.01f;
    /// <summary>
    /// Registered surfaces keyed by the original collider's instance ID.
    /// </summary>
    private readonly Dictionary<int, Surface> sources = new Dictionary<int, Surface>();
    /// <summary>
    /// Keyed by each generated section collider's instance ID; the stored target dates from
    /// generation, so TryGetTarget builds a fresh one from it.
    /// </summary>
    private readonly Dictionary<int, SectionTarget> generatedColliders = new Dictionary<int, SectionTarget>();
    /// <summary>
    /// Grouped by PlaneKey, which encodes only the normal's direction, so PairedTargets still
    /// checks the distance between planes.
    /// </summary>
    private readonly Dictionary<string, List<Surface>> planes = new Dictionary<string, List<Surface>>();
    /// <summary>
    /// Every mesh built for a section, destroyed in OnDestroy.
    /// </summary>
    private readonly List<Mesh> generatedMeshes = new List<Mesh>();
    private MinecraftSchoolRenderBatches renderBatches;
    private bool active;
    /// <summary>
    /// Pre-incremented in Register, so surface IDs start at 1.
    /// </summary>
    private int nextSurfaceId;

    /// <summary>
    /// All registered surfaces, altered or not.
    /// </summary>
    internal IEnumerable<Surface> RenderSurfaces => sources.Values;
    public int AlteredSurfaceCount
    {
        get { int count = 0; foreach (Surface source in sources.Values) if (source.altered) count++; return count; }
    }

    /// <summary>
    /// Returns at once while already active. Colliders already registered come back from the cache,
    /// and any new qualifying ones are added on each entry.
    /// </summary>
    public void EnterMode()
    {
        if (active) return;
        active = true;
        foreach (MeshCollider collider in FindObjectsOfType<MeshCollider>(true)) Register(collider);
        foreach (Surface source in sources.Values)
        {
            if (source.collider == null || source.renderer == null) continue;
            // ExitMode put the original flags back, so reading them here gives the scene's current
            // state before ApplyAltered turns them off again.
            source.originalColliderEnabled = source.collider.enabled;
            source.originalRendererEnabled = source.renderer.enabled;
            if (source.altered) ApplyAltered(source);
        }
        // Reuses a batch component on this object or adds one, and initialises it after
        // registration so it sees every surface.
        if (renderBatches == null) renderBatches = GetComponent<MinecraftSchoolRenderBatches>();
        if (renderBatches == null) renderBatches = gameObject.AddComponent<MinecraftSchoolRenderBatches>();
        renderBatches.Initialize(this);
    }

    /// <summary>
    /// Leaves the removed sets untouched, so the cutouts return on the next EnterMode.
    /// </summary>
    public void ExitMode()
    {
        if (!active) return;
        active = false;
        if (renderBatches != null) renderBatches.Shutdown();
        foreach (Surface source in sources.Values)
        {
            if (!source.altered) continue;
            if (source.generated != null) source.generated.SetActive(false);
            if (source.renderer != null) source.renderer.enabled = source.originalRendererEnabled;
            if (source.collider != null) source.collider.enabled = source.originalColliderEnabled;
        }
    }

    /// <summary>
    /// A hit on a generated section resolves through generatedColliders. A hit on an original
    /// collider registers it on demand and maps the hit point to a cell, clamping to the edge cell.
    /// Either path returns false when the cell has been removed.
    /// </summary>
    public bool TryGetTarget(RaycastHit hit, out SectionTarget target)
    {
        target = null; if (!active || hit.collider == null) return false;
        if (generatedColliders.TryGetValue(hit.collider.GetInstanceID(), out target))
        {
            if (target.surface == null || target.surface.removed.Contains(Index(target.surface, target.column, target.row))) return false;
            target = MakeTarget(target.surface, target.column, target.row);
            return true;
        }
        // Only mesh colliders can be school surfaces, so any other collider type returns false
        // here.
        MeshCollider collider = hit.collider as MeshCollider; if (collider == null) return false;
        Surface surface = Register(collider); if (surface == null) return false;
        target = TargetAt(surface, hit.point);
        return target != null && !surface.removed.Contains(Index(surface, target.column, target.row));
    }

    /// <summary>
    /// Returns false if the cell was already removed. Paired cells are removed too, but their
    /// results are ignored. The drop is one item of the surface's catalog ID.
    /// </summary>
    public bool BreakTarget(SectionTarget target, out MinecraftItemStack drop)
    {
        drop = null; if (!active || target == null || target.surface == null || target.surface.collider == null) return false;
        Surface surface = target.surface; if (!RemoveCell(surface, target.column, target.row)) return false;
        foreach (SectionTarget pair in PairedTargets(target)) RemoveCell(pair.surface, pair.column, pair.row);
        drop = new MinecraftItemStack(target.itemId, 1);
        // Round-trip "R" format with the invariant culture writes a period as the decimal mark, so
        // the commas only ever separate the four values.
        drop.components["school:tile_uv"] = string.Join(",", new[] {
            target.uvRect.x.ToString("R", CultureInfo.InvariantCulture), target.uvRect.y.ToString("R", CultureInfo.InvariantCulture),
            target.uvRect.z.ToString("R", CultureInfo.InvariantCulture), target.uvRect.w.ToString("R", CultureInfo.InvariantCulture) });
        MinecraftBlockCatalog.NormalizeSchoolTile(drop);
        return true;
    }

    /// <summary>
    /// Lazily yields every cell that is still present, row by row, on surfaces whose object is
    /// active in the hierarchy. Because this is an iterator, the active test runs when enumeration
    /// starts, not when the method is called.
    /// </summary>
    public IEnumerable<SectionTarget> CommandTargets()
    {
        if (!active) yield break;
        foreach (Surface surface in sources.Values)
        {
            if (surface.collider == null || surface.renderer == null || !surface.transform.gameObject.activeInHierarchy) continue;
            for (int row = 0; row < surface.rows; row++)
                for (int column = 0; column < surface.columns; column++)
                    if (!surface.removed.Contains(Index(surface, column, row))) yield return MakeTarget(surface, column, row);
        }
    }

    /// <summary>
    /// Only checks that the cell has not been removed; it does not check whether the mode is
    /// active.
    /// </summary>
    public static bool CommandTargetPresent(SectionTarget target) =>
        target != null && target.surface != null && target.surface.collider != null &&
        !target.surface.removed.Contains(Index(target.surface, target.column, target.row));

    // Removed cells have no active collider, so a normal raycast passes through them. This test
    // intersects the ray with the original planes to find the nearest removed section that lies
    // in front of every other hit.
    public bool TryGetRemovedTarget(Ray ray, float maxDistance, out SectionTarget target)
    {
        // Both the first maxDistance clamp, against any non-trigger collider on all layers, and
        // the NPC hit-box clamp shrink the search, so a removed section counts only if nothing
        // nearer blocks the ray.
        target = null; if (!active) return false;
        // Hits on the local player's own colliders are skipped so they do not block the ray.
        MinecraftPlayerController localPlayer = GetComponent<MinecraftPlayerController>();
        foreach (RaycastHit hit in Physics.RaycastAll(ray, maxDistance, ~0, QueryTriggerInteraction.Ignore))
            if (localPlayer == null || !localPlayer.IsSelf(hit.collider)) maxDistance = Mathf.Min(maxDistance, hit.distance);
        foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All)
            if (npc != null && npc.IsAvailable && npc.HitBounds.IntersectRay(ray, out float npcDistance)) maxDistance = Mathf.Min(maxDistance, npcDistance);
        float bestDistance = maxDistance;
        foreach (Surface surface in sources.Values)
        {
            if (surface.removed.Count == 0 || surface.collider == null || !surface.transform.gameObject.activeInHierarchy) continue;
            // A negative denominator means the ray runs against the normal. Example: direction
            // (0,0,1), normal (0,0,-1), corner at z = 5, origin at z = 0 gives distance (5 × -1) /
            // -1 = 5.
            float denominator = Vector3.Dot(ray.direction, surface.normal);
            if (denominator >= -0.00001f) continue; // parallel or entering from behind
            float distance = Vector3.Dot(surface.transform.TransformPoint(surface.corners[0]) - ray.origin, surface.normal) / denominator;
            if (distance < 0f || distance > bestDistance) continue;
            // requireInside rejects points beyond the quad's edge instead of clamping them to an
            // edge cell.
            SectionTarget candidate = TargetAt(surface, ray.GetPoint(distance), true);
            if (candidate == null || !surface.removed.Contains(Index(surface, candidate.column, candidate.row))) continue;
            // bestDistance shrinks with each match, so the nearest removed section across all
            // surfaces wins.
            target = candidate; bestDistance = distance;
        }
        return target != null;
    }

    /// <summary>
    /// Undoes BreakTarget for the cell and its paired cells. Returns false when the cell was not
    /// removed. No item is taken back here.
    /// </summary>
    public bool RestoreTarget(SectionTarget target)
    {
        if (!active || target == null || target.surface == null || target.surface.collider == null) return false;
        Surface surface = target.surface; if (!RestoreCell(surface, target.column, target.row)) return false;
        foreach (SectionTarget pair in PairedTargets(target)) RestoreCell(pair.surface, pair.column, pair.row);
        return true;
    }

    // Coplanar surfaces can overlap. When a section is removed or restored, the matching section
    // of each other surface on the same plane follows it.
    private IEnumerable<SectionTarget> PairedTargets(SectionTarget target)
    {
        Surface source = target.surface; if (!planes.TryGetValue(source.planeKey, out List<Surface> matches)) yield break;
        foreach (Surface other in matches)
        {
            // Normals must be parallel, with |dot| of at least 0.999 (about 2.6 degrees) and
            // either sign. The other surface's plane must also lie within PairTolerance of the
            // cell centre.
            if (other == source || other.collider == null || Mathf.Abs(Vector3.Dot(source.normal, other.normal)) < 0.999f ||
                Mathf.Abs(Vector3.Dot(other.transform.TransformPoint(other.corners[0]) - target.cellWorldBounds.center, source.normal)) > PairTolerance) continue;
            SectionTarget candidate = TargetAt(other, target.cellWorldBounds.center, true);
            // Only a section with the same centre and the same size is paired.
            if (candidate != null && (candidate.cellWorldBounds.center - target.cellWorldBounds.center).sqrMagnitude < 0.0001f &&
                (candidate.cellWorldBounds.size - target.cellWorldBounds.size).sqrMagnitude < 0.0001f) yield return candidate;
        }
    }

    /// <summary>
    /// Returns false when the cell was not in the removed set. A removed cell always went through
    /// RemoveCell, so its section object normally exists.
    /// </summary>
    private bool RestoreCell(Surface surface, int column, int row)
    {
        int index = Index(surface, column, row); if (!surface.removed.Remove(index)) return false;
        if (surface.cells.TryGetValue(index, out GameObject piece) && piece != null) piece.SetActive(true);
        renderBatches?.Invalidate(surface);
        return true;
    }

    /// <summary>
    /// Matches the object's name case-insensitively; "wallentrance" counts as a wall, and any other
    /// name returns null, so that collider is never registered.
    /// </summary>
    public static string SurfaceKind(GameObject surface)
    {
        if (surface == null) return null;
        string name = surface.name.ToLowerInvariant();
        if (name == "wallentrance") name = "wall";
        return name == "floor" || name == "wall" || name == "ceiling" ? name : null;
    }

    /// <summary>
    /// Rejected colliders return null without being cached, so they are checked again on each call.
    /// An accepted surface must be a single-submesh, four-vertex quad that the collider and the
    /// mesh filter share, with four UVs and a material.
    /// </summary>
    private Surface Register(MeshCollider collider)
    {
        if (collider == null || collider.isTrigger) return null;
        int key = collider.GetInstanceID(); if (sources.TryGetValue(key, out Surface surface)) return surface;
        string kind = SurfaceKind(collider.gameObject); if (kind == null) return null;
        MeshRenderer renderer = collider.GetComponent<MeshRenderer>(); MeshFilter filter = collider.GetComponent<MeshFilter>();
        Mesh mesh = collider.sharedMesh;
        if (renderer == null || filter == null || mesh == null || filter.sharedMesh != mesh || mesh.vertexCount != 4 || mesh.subMeshCount != 1 || renderer.sharedMaterial == null) return null;
        Vector3[] vertices = mesh.vertices; Vector2[] uv = mesh.uv; if (uv.Length != 4) return null;
        Bounds bounds = mesh.bounds; Vector3 size = bounds.size;
        // Picks the axis with the smallest bounds extent; on ties x wins over y, and y over z.
        int thinAxis = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
        if (size[thinAxis] > 0.0001f) return null; // Only perfectly planar original surface meshes.
        // The remaining two axes, in order: thin x gives (y, z), thin y gives (x, z), thin z gives
        // (x, y).
        int axisU = thinAxis == 0 ? 1 : 0; int axisV = thinAxis == 2 ? 1 : 2;
        surface = new Surface { id = ++nextSurfaceId, collider = collider, renderer = renderer, source = mesh, transform = collider.transform,
            axisU = axisU, axisV = axisV, min = bounds.min, max = bounds.max, kind = kind, originalColliderEnabled = collider.enabled, originalRendererEnabled = renderer.enabled,
            corners = new Vector3[4], uv = new Vector2[4], uv2 = new Vector2[4], colors = new Color[4] };
        Vector2[] uv2 = mesh.uv2; Color[] colors = mesh.colors; var seen = new HashSet<int>();
        for (int i = 0; i < 4; i++)
        {
            // Example: a vertex above the centre on axisU but below it on axisV gets index 1.
            int index = (vertices[i][axisU] > bounds.center[axisU] ? 1 : 0) + (vertices[i][axisV] > bounds.center[axisV] ? 2 : 0);
            if (!seen.Add(index)) return null; // zero-area triangles are not a usable grid
            surface.corners[index] = vertices[i]; surface.uv[index] = uv[i];
            // The second UV channel falls back to the first, and missing vertex colours fall back
            // to white.
            surface.uv2[index] = uv2.Length == 4 ? uv2[i] : uv[i];
            surface.colors[index] = colors.Length == 4 ? colors[i] : Color.white;
        }
        // World edge vectors include the transform's scale. The test below rejects quads that are
        // degenerate or not right-angled.
        Vector3 uWorld = surface.transform.TransformVector(surface.corners[1] - surface.corners[0]);
        Vector3 vWorld = surface.transform.TransformVector(surface.corners[2] - surface.corners[0]);
        if (uWorld.magnitude < 0.001f || vWorld.magnitude < 0.001f || Mathf.Abs(Vector3.Dot(uWorld.normalized, vWorld.normalized)) > 0.001f) return null;
        surface.worldWidth = uWorld.magnitude; surface.worldHeight = vWorld.magnitude; surface.stepU = surface.stepV = CellSize;
        // These extents feed only the doorway test. On floors and ceilings neither edge is
        // vertical, so verticalExtent is 0.
        bool widthVertical = Mathf.Abs(Vector3.Dot(uWorld.normalized, Vector3.up)) > 0.999f;
        bool heightVertical = Mathf.Abs(Vector3.Dot(vWorld.normalized, Vector3.up)) > 0.999f;
        float verticalExtent = widthVertical ? surface.worldWidth : heightVertical ? surface.worldHeight : 0f;
        float groundExtent = widthVertical ? surface.worldHeight : surface.worldWidth;
        // A five-metre-wide, ten-metre-high wall under a door object fills a doorway.
        surface.isDoorwayFiller = kind == "wall" && surface.transform.parent != null && surface.transform.parent.name.IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0 &&
            Mathf.Abs(groundExtent - 5f) < PairTolerance && Mathf.Abs(verticalExtent - 10f) < PairTolerance;
        // Subtracting 0.0001 keeps exact multiples from gaining a column through float error: 5.0
        // m gives ceil(1.9999) = 2, while 5.3 m gives ceil(2.1199) = 3.
        surface.columns = Mathf.Max(1, Mathf.CeilToInt(surface.worldWidth / surface.stepU - 0.0001f));
        surface.rows = Mathf.Max(1, Mathf.CeilToInt(surface.worldHeight / surface.stepV - 0.0001f));
        // Exactly two triangles are required.
        int[] triangles = mesh.triangles; if (triangles.Length != 6) return null;
        Vector3 quadWindingNormal = Vector3.Cross(vertices[triangles[1]] - vertices[triangles[0]], vertices[triangles[2]] - vertices[triangles[0]]).normalized;
        // Compares the first triangle's face normal with the corner grid's U × V direction, so
        // generated sections can copy the original facing.
        surface.forwardWinding = Vector3.Dot(quadWindingNormal, Vector3.Cross(surface.corners[1] - surface.corners[0], surface.corners[2] - surface.corners[0])) > 0f;
        surface.normal = Vector3.Cross(uWorld, vWorld).normalized * (surface.forwardWinding ? 1 : -1);
        surface.planeKey = PlaneKey(surface.normal);
        // The item ID is registered from the surface kind, the material and the cell size.
        surface.itemId = MinecraftBlockCatalog.RegisterSchoolTile(kind, renderer.sharedMaterial, CellSize);
        sources.Add(key, surface);
        if (!planes.TryGetValue(surface.planeKey, out List<Surface> coplanar)) planes.Add(surface.planeKey, coplanar = new List<Surface>());
        coplanar.Add(surface);
        // Before the first EnterMode there is no batch component, hence the null-conditional call.
        renderBatches?.Invalidate(surface);
        return surface;
    }

    /// <summary>
    /// Row-major: row 1, column 2 on a 3-column surface gives 5.
    /// </summary>
    private static int Index(Surface surface, int column, int row) => row * surface.columns + column;

    /// <summary>
    /// Normalises the point over the local bounds, converts it to metres and divides by the step.
    /// Example: width 7.5 m and u = 0.5 give 3.75 / 2.5 = 1.5, so column 1.
    /// </summary>
    private SectionTarget TargetAt(Surface surface, Vector3 world, bool requireInside = false)
    {
        Vector3 local = surface.transform.InverseTransformPoint(world);
        float u = (local[surface.axisU] - surface.min[surface.axisU]) / (surface.max[surface.axisU] - surface.min[surface.axisU]);
        float v = (local[surface.axisV] - surface.min[surface.axisV]) / (surface.max[surface.axisV] - surface.min[surface.axisV]);
        if (requireInside && (u < -0.0001f || u > 1.0001f || v < -0.0001f || v > 1.0001f)) return null;
        int column = Mathf.Clamp(Mathf.FloorToInt(u * surface.worldWidth / surface.stepU), 0, surface.columns - 1);
        int row = Mathf.Clamp(Mathf.FloorToInt(v * surface.worldHeight / surface.stepV), 0, surface.rows - 1);
        return MakeTarget(surface, column, row);
    }

    /// <summary>
    /// The end fractions are capped at 1, so edge cells shrink: on a 6 m width, column 2 spans u
    /// from 5/6 to 1, so worldSize.x is 1 m. The UV rect takes the min and max of the four
    /// interpolated corners, so flipped UVs still give min below max.
    /// </summary>
    private SectionTarget MakeTarget(Surface surface, int column, int row)
    {
        float u0 = column * surface.stepU / surface.worldWidth, u1 = Mathf.Min(1f, (column + 1) * surface.stepU / surface.worldWidth);
        float v0 = row * surface.stepV / surface.worldHeight, v1 = Mathf.Min(1f, (row + 1) * surface.stepV / surface.worldHeight);
        Bounds bounds = new Bounds(surface.transform.TransformPoint(Point(surface, u0,v0)), Vector3.zero);
        bounds.Encapsulate(surface.transform.TransformPoint(Point(surface, u1,v0))); bounds.Encapsulate(surface.transform.TransformPoint(Point(surface, u0,v1))); bounds.Encapsulate(surface.transform.TransformPoint(Point(surface, u1,v1)));
        Vector2 uv0 = UV(surface.uv,u0,v0), uv1 = uv0; foreach (Vector2 p in new[]{UV(surface.uv,u1,v0),UV(surface.uv,u0,v1),UV(surface.uv,u1,v1)}) { uv0 = Vector2.Min(uv0,p); uv1 = Vector2.Max(uv1,p); }
        return new SectionTarget { surface = surface, column = column, row = row, cellID = surface.id * 65536 + Index(surface, column, row),
            cellWorldBounds = bounds, normal = surface.normal, sourceKind = surface.kind, itemId = surface.itemId, material = surface.renderer.sharedMaterial,
            uvRect = new Vector4(uv0.x, uv0.y, uv1.x, uv1.y), isDoorwayFiller = surface.isDoorwayFiller,
            worldSize = new Vector2((u1 - u0) * surface.worldWidth, (v1 - v0) * surface.worldHeight) };
    }

    /// <summary>
    /// EnsureGenerated must run before the cells lookup, because the section objects exist only
    /// after generation.
    /// </summary>
    private bool RemoveCell(Surface surface, int column, int row)
    {
        int index = Index(surface, column, row); if (surface.removed.Contains(index)) return false;
        EnsureGenerated(surface); surface.removed.Add(index);
        surface.cells[index].SetActive(false); // also retires that generated cell's physics collider
        renderBatches?.Invalidate(surface);
        return true;
    }

    /// <summary>
    /// Runs once per surface. Each piece is built in the original's local space under its transform
    /// and copies its layer, materials, shadow, probe, lightmap and sorting settings, plus its
    /// collider's physics material, so it matches the original's look and collision.
    /// </summary>
    private void EnsureGenerated(Surface surface)
    {
        if (surface.altered) return;
        surface.generated = new GameObject("Minecraft school sections");
        surface.generated.transform.SetParent(surface.transform, false);
        for (int row = 0; row < surface.rows; row++)
        for (int column = 0; column < surface.columns; column++)
        {
            SectionTarget target = MakeTarget(surface, column, row);
            GameObject piece = new GameObject("Section " + column + "," + row); piece.layer = surface.collider.gameObject.layer; piece.transform.SetParent(surface.generated.transform, false);
            float u0 = column * surface.stepU / surface.worldWidth;
            float u1 = Mathf.Min(1f, (column + 1) * surface.stepU / surface.worldWidth);
            float v0 = row * surface.stepV / surface.worldHeight;
            float v1 = Mathf.Min(1f, (row + 1) * surface.stepV / surface.worldHeight);
            Mesh mesh = new Mesh { name = surface.kind + " section " + column + "," + row };
            mesh.vertices = new[] { Point(surface,u0,v0), Point(surface,u1,v0), Point(surface,u0,v1), Point(surface,u1,v1) };
            mesh.uv = new[] { UV(surface.uv,u0,v0), UV(surface.uv,u1,v0), UV(surface.uv,u0,v1), UV(surface.uv,u1,v1) };
            mesh.uv2 = new[] { UV(surface.uv2,u0,v0), UV(surface.uv2,u1,v0), UV(surface.uv2,u0,v1), UV(surface.uv2,u1,v1) };
            mesh.colors = new[] { ColorAt(surface.colors,u0,v0), ColorAt(surface.colors,u1,v0), ColorAt(surface.colors,u0,v1), ColorAt(surface.colors,u1,v1) };
            // Forward winding keeps the corner order 0, 1, 2; otherwise the order is reversed, so
            // each piece faces the same way as the original.
            mesh.triangles = surface.forwardWinding ? new[] { 0,1,2, 2,1,3 } : new[] { 0,2,1, 2,3,1 };
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); mesh.RecalculateTangents(); generatedMeshes.Add(mesh);
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = piece.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = surface.renderer.sharedMaterials;
            renderer.shadowCastingMode = surface.renderer.shadowCastingMode;
            renderer.receiveShadows = surface.renderer.receiveShadows;
            renderer.lightProbeUsage = surface.renderer.lightProbeUsage;
            renderer.reflectionProbeUsage = surface.renderer.reflectionProbeUsage;
            renderer.lightmapIndex = surface.renderer.lightmapIndex;
            renderer.lightmapScaleOffset = surface.renderer.lightmapScaleOffset;
            renderer.renderingLayerMask = surface.renderer.renderingLayerMask;
            renderer.sortingLayerID = surface.renderer.sortingLayerID;
            renderer.sortingOrder = surface.renderer.sortingOrder;
            // Pieces follow the captured enabled flags, so a disabled original yields disabled
            // pieces.
            renderer.enabled = surface.originalRendererEnabled;
            MeshCollider pieceCollider = piece.AddComponent<MeshCollider>(); pieceCollider.sharedMesh = mesh; pieceCollider.sharedMaterial = surface.collider.sharedMaterial; pieceCollider.enabled = surface.originalColliderEnabled;
            // Registering the collider lets raycast hits on this piece resolve to its cell.
            generatedColliders[pieceCollider.GetInstanceID()] = target; surface.cells[Index(surface, column, row)] = piece;
        }
        surface.altered = true; ApplyAltered(surface);
    }

    /// <summary>
    /// Hides the original and shows every piece except removed ones; called after generation and
    /// again on each EnterMode.
    /// </summary>
    private void ApplyAltered(Surface surface)
    {
        surface.renderer.enabled = false; surface.collider.enabled = false;
        if (surface.generated != null) surface.generated.SetActive(true);
        foreach (KeyValuePair<int, GameObject> pair in surface.cells)
        {
            if (pair.Value == null) continue; pair.Value.SetActive(!surface.removed.Contains(pair.Key));
            pair.Value.GetComponent<Renderer>().enabled = surface.originalRendererEnabled;
            pair.Value.GetComponent<Collider>().enabled = surface.originalColliderEnabled;
        }
    }

    /// <summary>
    /// Bilinear blend: edge 0 to 1 at low v, edge 2 to 3 at high v, then v between them; u = v =
    /// 0.5 gives the quad's centre.
    /// </summary>
    private static Vector3 Point(Surface surface, float u, float v) => Vector3.LerpUnclamped(Vector3.LerpUnclamped(surface.corners[0],surface.corners[1],u), Vector3.LerpUnclamped(surface.corners[2],surface.corners[3],u), v);
    private static Vector2 UV(Vector2[] corners, float u, float v) => Vector2.LerpUnclamped(Vector2.LerpUnclamped(corners[0],corners[1],u), Vector2.LerpUnclamped(corners[2],corners[3],u), v);
    private static Color ColorAt(Color[] corners, float u, float v) => Color.LerpUnclamped(Color.LerpUnclamped(corners[0],corners[1],u), Color.LerpUnclamped(corners[2],corners[3],u), v);
    /// <summary>
    /// Encodes only the direction, rounded to thousandths. Example: (0, 0, -1) has major axis z and
    /// a negative sign, so it flips to (0, 0, 1) and gives "0:0:1000".
    /// </summary>
    private static string PlaneKey(Vector3 normal)
    {
        int major = Mathf.Abs(normal.x) > Mathf.Abs(normal.y) ? (Mathf.Abs(normal.x) > Mathf.Abs(normal.z) ? 0 : 2) : (Mathf.Abs(normal.y) > Mathf.Abs(normal.z) ? 1 : 2);
        if (normal[major] < 0f) normal = -normal; // opposite windings share one cutout plane
        return Mathf.RoundToInt(normal.x * 1000).ToString() + ":" + Mathf.RoundToInt(normal.y * 1000) + ":" + Mathf.RoundToInt(normal.z * 1000);
    }

    /// <summary>
    /// ExitMode runs first so the originals regain their flags before the generated objects and
    /// meshes are destroyed.
    /// </summary>
    private void OnDestroy()
    {
        ExitMode();
        foreach (Surface source in sources.Values) if (source.generated != null) Destroy(source.generated);
        foreach (Mesh mesh in generatedMeshes) if (mesh != null) Destroy(mesh);
    }
}
