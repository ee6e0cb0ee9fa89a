/*
 * Indexes the scene's colliders as boxes in block units, converting world coordinates by dividing
 * by scale, and buckets each box into 8-block grid cells so collision queries only look at nearby
 * entries. Refresh rebuilds the whole index and the constructor runs it once; UpdateCollider,
 * UpdateHierarchy and RemoveCollider keep it current one collider at a time. A query gathers
 * entries from the covered cells, dedupes them through a shared set, adds every oversized entry,
 * and checks enabled state, active state and layers at query time. GetShapes then appends boat,
 * entity and NPC shapes to the block shapes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using SchoolMinecraft;

// Indexed view over the school's current collision hierarchy. The shapes are
// read from the live colliders, while a spatial grid limits each query to the
// occupied cells instead of scanning the entire school hierarchy. Entries too
// large for the grid are checked on every query.
public sealed class MinecraftCollisionWorld : IMinecraftCollisionWorld, IMinecraftFallResetWorld
{
    /// <summary>
    /// Root whose GetComponent lookups supply the helper components; colliders under it are never
    /// indexed.
    /// </summary>
    private readonly Transform owner;
    /// <summary>
    /// These three components are read once in the constructor and may be null, so every use goes
    /// through a null check.
    /// </summary>
    private readonly MinecraftBoats boats;
    private readonly MinecraftEntityWorld entities;
    private readonly MinecraftSchoolDoors schoolDoors;
    /// <summary>
    /// World units per block: ToBlocks divides by it and entity bounds are multiplied back by it.
    /// </summary>
    private readonly float scale;

    // Grid cell edge in blocks.
    private const int CellSize = 8;

    public int ShapeCount { get; private set; }
    public int NonAxisAlignedCount { get; private set; }

    /// <summary>
    /// One indexed collider: box is in block units, lo and hi are the inclusive cell range it
    /// covers, and oversized entries live only in the separate list.
    /// </summary>
    private sealed class Shape
    {
        public Collider collider;
        public DBox box;
        public Vector3Int lo, hi;
        public bool oversized;
        public bool nonAxis;
    }

    /// <summary>
    /// Only occupied cells have a list; RemoveCollider deletes a cell's key once its list empties.
    /// </summary>
    private readonly Dictionary<Vector3Int, List<Shape>> grid = new Dictionary<Vector3Int, List<Shape>>();
    /// <summary>
    /// Scratch set reused by every block query and cleared at its start, so an entry spanning
    /// several cells is reported once.
    /// </summary>
    private readonly HashSet<Shape> found = new HashSet<Shape>();
    private readonly List<Shape> oversized = new List<Shape>();
    /// <summary>
    /// Lets RemoveCollider find an entry's cells without scanning the grid; a collider has at most
    /// one entry.
    /// </summary>
    private readonly Dictionary<Collider, Shape> indexed = new Dictionary<Collider, Shape>();

    public MinecraftCollisionWorld(Transform owner, float scale)
    {
        this.owner = owner;
        this.scale = scale;
        boats = owner.GetComponent<MinecraftBoats>();
        entities = owner.GetComponent<MinecraftEntityWorld>();
        schoolDoors = owner.GetComponent<MinecraftSchoolDoors>();
        Refresh();
    }

    // Checks the movement, clamped to at most eight blocks, against water
    // and powder snow.
    public bool ResetsFallDistance(DVec start, DVec movement)
    {
        // Example: a movement of length 20 is scaled by 8/20 = 0.4 down to length 8, while length
        // 5 keeps factor 1.
        double movementLength = Math.Sqrt(movement.LengthSquared);
        // A zero movement returns before the division by its length.
        if (movementLength <= 0d) return false;
        movement *= Math.Min(1d, 8d / movementLength);
        // Both helpers are looked up on each call; if either is missing, its test counts as false.
        var fluids = owner.GetComponent<MinecraftFluids>();
        if (fluids != null && fluids.IntersectsWaterSegment(start, movement)) return true;
        return owner.GetComponent<MinecraftBlockWorld>()?.PowderSnowOnSegment(start, movement) ?? false;
    }

    public int FullRefreshCount { get; private set; }
    public int IncrementalUpdateCount { get; private set; }
    public double LastRefreshMilliseconds { get; private set; }

    public void Refresh()
    {
        var clock = Stopwatch.StartNew();
        // The counters and timing are only updated here and in UpdateCollider.
        FullRefreshCount++;
        grid.Clear();
        oversized.Clear();
        indexed.Clear();
        NonAxisAlignedCount = ShapeCount = 0;
        // Flush pending transform changes before the collider bounds are read.
        Physics.SyncTransforms();
        // Inactive objects are included here but then skipped by IndexCollider; disabled colliders
        // are indexed and filtered later by Add.
        var all = UnityEngine.Object.FindObjectsOfType<Collider>(true);
        for (int i = 0; i < all.Length; i++)
        {
            var c = all[i];
            IndexCollider(c);
        }
        LastRefreshMilliseconds = clock.Elapsed.TotalMilliseconds;
    }

    public void UpdateCollider(Collider collider)
    {
        IncrementalUpdateCount++;
        // Removing first means an enabled collider is re-indexed with its new bounds, and a
        // disabled or destroyed one just leaves the index.
        RemoveCollider(collider);
        if (collider != null && collider.enabled) IndexCollider(collider);
    }

    // Re-index every collider under a root whose whole transform chain
    // changed (a sailing boat's wrapper).
    public void UpdateHierarchy(Transform movedRoot)
    {
        if (movedRoot == null) return;
        // Syncs once for the whole hierarchy before each child is re-read.
        Physics.SyncTransforms();
        foreach (var collider in movedRoot.GetComponentsInChildren<Collider>(true))
        {
            UpdateCollider(collider);
        }
    }

    public void RemoveCollider(Collider collider)
    {
        Shape entry;
        // The object cast keeps a destroyed collider, which Unity reports as equal to null, able
        // to find and drop its entry.
        if ((object)collider == null || !indexed.TryGetValue(collider, out entry)) return;
        indexed.Remove(collider);
        ShapeCount--;
        if (entry.nonAxis) NonAxisAlignedCount--;
        // Oversized entries were never placed in cells, so list removal is enough.
        if (entry.oversized) { oversized.Remove(entry); return; }
        for (int x = entry.lo.x; x <= entry.hi.x; x++)
        for (int y = entry.lo.y; y <= entry.hi.y; y++)
        for (int z = entry.lo.z; z <= entry.hi.z; z++)
        {
            var key = new Vector3Int(x, y, z);
            List<Shape> cell;
            if (grid.TryGetValue(key, out cell))
            {
                cell.Remove(entry);
                if (cell.Count == 0) grid.Remove(key);
            }
        }
    }

    private void IndexCollider(Collider c)
    {
        if (c == null) return;
        // Backface colliders are not part of the collision world.
        if (c.GetComponentInParent<MinecraftSchoolBackface>() != null) return;
        bool nonAxis = false;
        // Trigger volumes, the CharacterController, the owner's own
        // colliders, body proxies and NPCs are not world boundaries.
        if (c.isTrigger || c is CharacterController
            || c.transform.IsChildOf(owner)
            || c.GetComponent<MinecraftBodyProxy>() != null
            || c.GetComponentInParent<MinecraftNpcHealth>() != null) return;
        // Inactive objects are not indexed.
        if (!c.gameObject.activeInHierarchy) return;
        // Zero-size bounds mean there is no volume to collide with, so nothing is indexed.
        Bounds ib = GeometryBounds(c);
        if (ib.size == Vector3.zero) return;
        // A single-quad mesh collider facing along an axis becomes a thin
        // plane; any other facing is marked non-axis-aligned.
        var region = new DBox(ToBlocks(ib.min), ToBlocks(ib.max));
        var mc = c as MeshCollider;
        if (mc != null && mc.sharedMesh != null && mc.sharedMesh.vertexCount == 4)
        {
            // The facing comes from the first vertex normal turned into world space; the 0.9999
            // threshold accepts only nearly exact axis normals.
            Vector3 n = c.transform.TransformDirection(mc.sharedMesh.normals[0]).normalized;
            int axis = Mathf.Abs(n.x) > 0.9999f ? 0 : Mathf.Abs(n.y) > 0.9999f ? 1 : Mathf.Abs(n.z) > 0.9999f ? 2 : -1;
            if (axis >= 0)
            {
                double plane = (region.min.Get(axis) + region.max.Get(axis)) * 0.5;
                // Snaps float noise: with scale 1, a plane at 3.0000004 rounds to 3.0000, differs
                // by less than 1e-5 and becomes 3.
                double localPlane = System.Math.Round(plane * scale, 4) / scale;
                if (System.Math.Abs(localPlane - plane) < 1e-5) plane = localPlane;
                // The face becomes a 0.001-block slab behind it, opposite the normal: an upward
                // face at y=2 spans 1.999 to 2.
                region.min.Set(axis, plane - (n[axis] > 0 ? 1e-3 : 0));
                region.max.Set(axis, plane + (n[axis] < 0 ? 1e-3 : 0));
            }
            else nonAxis = true;
        }
        else
        {
            // A collider turned off the 90-degree grid: a box collider gets
            // an oriented shape in its own frame.
            var euler = c.transform.eulerAngles;
            // Each Euler angle must lie within 0.01 degrees of a multiple of 90; other collider
            // types that fail this keep their axis-aligned box and only get the flag.
            if (Mathf.Abs(Mathf.DeltaAngle(euler.x, Mathf.Round(euler.x / 90f) * 90f)) > 0.01f
                || Mathf.Abs(Mathf.DeltaAngle(euler.y, Mathf.Round(euler.y / 90f) * 90f)) > 0.01f
                || Mathf.Abs(Mathf.DeltaAngle(euler.z, Mathf.Round(euler.z / 90f) * 90f)) > 0.01f)
            {
                nonAxis = true;
                var box = c as BoxCollider;
                if (box != null)
                {
                    Vector3 right = c.transform.TransformVector(Vector3.right);
                    Vector3 up = c.transform.TransformVector(Vector3.up);
                    Vector3 forward = c.transform.TransformVector(Vector3.forward);
                    // Half extents in blocks come from the local size times each transformed axis
                    // length: size x 2 under a 3x x scale with scale 1 gives half.x 3.
                    Vector3 half = Vector3.Scale(box.size * 0.5f / scale, new Vector3(right.magnitude, up.magnitude, forward.magnitude));
                    right.Normalize();
                    up.Normalize();
                    forward.Normalize();
                    // The axis-aligned region still serves as the outer bounds for cell placement
                    // and overlap tests.
                    region.detail = new MinecraftOrientedShape(
                        ToBlocks(c.transform.TransformPoint(box.center)),
                        new DVec(half.x, half.y, half.z),
                        new DVec(right.x, right.y, right.z),
                        new DVec(up.x, up.y, up.z),
                        new DVec(forward.x, forward.y, forward.z));
                }
            }
        }
        Shape entry = new Shape { collider = c, box = region, nonAxis = nonAxis, lo = Cell(region.min), hi = Cell(region.max) };
        indexed[c] = entry;
        ShapeCount++;
        if (nonAxis) NonAxisAlignedCount++;
        // The product is taken in long so that huge spans cannot overflow int before the
        // comparison.
        long cells = (long)(entry.hi.x - entry.lo.x + 1) * (entry.hi.y - entry.lo.y + 1) * (entry.hi.z - entry.lo.z + 1);
        // A 16x16x16 cell span (4096) still goes into the grid; one more cell along any axis moves
        // the entry to the oversized list.
        if (cells > 4096)
        {
            entry.oversized = true;
            oversized.Add(entry);
            return;
        }
        for (int x = entry.lo.x; x <= entry.hi.x; x++)
        for (int y = entry.lo.y; y <= entry.hi.y; y++)
        for (int z = entry.lo.z; z <= entry.hi.z; z++)
        {
            var key = new Vector3Int(x, y, z);
            List<Shape> cell;
            // Cell lists are created on first use, so the grid holds only occupied cells.
            if (!grid.TryGetValue(key, out cell)) { cell = new List<Shape>(); grid.Add(key, cell); }
            cell.Add(entry);
        }
    }

    // The collider's world bounds for box and mesh colliders, recomputed by
    // transforming the eight corners of the local bounds; other colliders
    // use their own bounds.
    private static Bounds GeometryBounds(Collider c)
    {
        Bounds local;
        if (c is BoxCollider)
        {
            var box = (BoxCollider)c;
            local = new Bounds(box.center, box.size);
        }
        else if (c is MeshCollider && ((MeshCollider)c).sharedMesh != null)
        {
            local = ((MeshCollider)c).sharedMesh.bounds;
        }
        else
        {
            return c.bounds;
        }
        // Starting from the transformed center with zero size, the box grows around each
        // transformed corner, so rotation and scale are accounted for.
        var b = new Bounds(c.transform.TransformPoint(local.center), Vector3.zero);
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i choose the x, y and z signs: i=5 gives (+, -, +).
            Vector3 corner = (local.center
                + Vector3.Scale(local.extents, new Vector3(i % 2 == 0 ? -1 : 1, (i / 2) % 2 == 0 ? -1 : 1, (i / 4) % 2 == 0 ? -1 : 1)));
            b.Encapsulate(c.transform.TransformPoint(corner));
        }
        return b;
    }

    // Block shapes plus boats, happy ghasts, shulkers and blocking NPC clones.
    public void GetShapes(DBox region, List<DBox> shapes) { GetBlockShapes(region, shapes); boats?.AppendCollisionShapes(region, shapes); entities?.AppendHappyGhastCollision(region, shapes); entities?.AppendShulkerCollision(region, shapes); MinecraftNativeNpcClone.AppendBlockingShapes(region, shapes);
    }

    // Through the interface, powder snow collides as well.
    void IMinecraftCollisionWorld.GetShapes(DBox region, List<DBox> shapes)
    {
        // Powder snow is added only on this interface path and in GetEntityShapes, not by the
        // public GetShapes.
        GetShapes(region, shapes);
        owner.GetComponent<MinecraftBlockWorld>()?.AppendPowderSnowCollision(region, shapes);
    }

    public void GetEntityShapes(DBox region, List<DBox> shapes, MinecraftNpcHealth entity, float fallDistance = 0f)
    {
        if (entity != null && schoolDoors != null)
        {
            // The block-unit region is converted back to world units for the door check, which
            // runs before any shapes are gathered.
            DVec center = (region.min + region.max) * 0.5, size = region.max - region.min;
            schoolDoors.TouchMob(entity, new Bounds(new Vector3((float)center.x, (float)center.y, (float)center.z) * scale, new Vector3((float)size.x, (float)size.y, (float)size.z) * scale));
        }
        GetShapes(region, shapes);
        // Without an entity there is no door touch and no powder snow, only the plain shapes.
        if (entity == null) return;
        owner.GetComponent<MinecraftBlockWorld>()?.AppendPowderSnowCollision(region, shapes, entity.CanWalkOnPowderSnow, entity.FeetPosition.y / scale, fallDistance);
    }

    /// <summary>
    /// ~0 sets every bit, so no layer is excluded.
    /// </summary>
    public void GetBlockShapes(DBox region, List<DBox> shapes) { GatherBlockShapes(region, shapes, ~0); }
    // Block shapes restricted to the given layer mask.
    public void GetCameraShapes(DBox region, List<DBox> shapes, int layerMask) { GatherBlockShapes(region, shapes, layerMask); }

    private void GatherBlockShapes(DBox region, List<DBox> shapes, int layerMask)
    {
        found.Clear();
        // Query a small inflation so shapes touching the region on a cell
        // border are still found.
        var lo = Cell(region.min - new DVec(1e-5, 1e-5, 1e-5));
        var hi = Cell(region.max + new DVec(1e-5, 1e-5, 1e-5));
        for (int x = lo.x; x <= hi.x; x++)
        for (int y = lo.y; y <= hi.y; y++)
        for (int z = lo.z; z <= hi.z; z++)
        {
            List<Shape> cell;
            if (!grid.TryGetValue(new Vector3Int(x, y, z), out cell)) continue;
            foreach (var entry in cell)
            {
                if (!found.Add(entry)) continue;
                Add(entry, region, shapes, layerMask);
            }
        }
        // Oversized entries are never in the grid or in found, so each is checked exactly once per
        // query.
        foreach (var entry in oversized) Add(entry, region, shapes, layerMask);
    }

    private void Add(Shape entry, DBox region, List<DBox> shapes, int layerMask)
    {
        var c = entry.collider;
        // Checked per query because a collider may be destroyed, disabled or deactivated after it
        // was indexed.
        if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) return;
        int layerBit = 1 << c.gameObject.layer;
        // Layers are tested against both the requested mask and Unity's collision matrix for the
        // owner's layer.
        if ((layerMask & layerBit) == 0 || Physics.GetIgnoreLayerCollision(owner.gameObject.layer, c.gameObject.layer)) return;
        var b = entry.box;
        // Boxes within 1e-5 of the region count as touching, and the whole box is appended without
        // clipping.
        if (region.max.x >= b.min.x - 1e-5 && region.min.x <= b.max.x + 1e-5
            && region.max.y >= b.min.y - 1e-5 && region.min.y <= b.max.y + 1e-5
            && region.max.z >= b.min.z - 1e-5 && region.min.z <= b.max.z + 1e-5)
        {
            shapes.Add(b);
        }
    }

    private static Vector3Int Cell(DVec p)
    {
        // Floor keeps negative coordinates in the right cell: -0.5 maps to cell -1 where an int
        // cast would give 0, and 17 maps to cell 2.
        return new Vector3Int((int)Math.Floor(p.x / CellSize), (int)Math.Floor(p.y / CellSize), (int)Math.Floor(p.z / CellSize));
    }

    private DVec ToBlocks(Vector3 p) { return new DVec((double)p.x / scale, (double)p.y / scale, (double)p.z / scale); }
}
