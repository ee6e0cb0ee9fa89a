/*
 * Recomputes the connection state of fences, iron bars, walls and stairs when blocks near them
 * change. The world's Changed event marks the changed cell and its six neighbors in a dirty set.
 * Tick drains that set, runs Calculate on each placed block and writes the result back through
 * UpdatePlacedState. Calculate first applies class and tag rules, then checks whether the
 * neighbor's facing face is solid: through Covered over catalog collision boxes, or through
 * NativeFaceSolid raycasts when the cell has no placed block. Tick does nothing until EnterMode
 * has run, and EnterMode queues every existing block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

public sealed class MinecraftBlockConnections : MonoBehaviour
{
    /// <summary>
    /// Side names in the same order as Directions, so index i names the state key for the offset
    /// Directions[i]: north is -z, east +x, south +z, west -x.
    /// </summary>
    public static readonly string[] Horizontal = new string[] { "north", "east", "south", "west" };
    public static readonly Vector3Int[] Directions = new Vector3Int[]
        { new Vector3Int(0, 0, -1), Vector3Int.right, new Vector3Int(0, 0, 1), Vector3Int.left };

    MinecraftBlockWorld world;
    MinecraftIntegrationManager manager;
    /// <summary>
    /// Cells waiting for re-evaluation; because this is a set, a cell marked by several changes is
    /// processed only once per tick.
    /// </summary>
    readonly HashSet<Vector3Int> dirty = new HashSet<Vector3Int>();
    /// <summary>
    /// Keeps the Changed handler from being added twice, since Resolve runs from Awake, EnterMode
    /// and every Calculate call.
    /// </summary>
    bool subscribed;
    bool active;
    void Awake()
    {
        Resolve();
    }

    /// <summary>
    /// Finds the sibling components lazily and subscribes once; after both are found and
    /// subscribed, further calls change nothing.
    /// </summary>
    void Resolve()
    {
        if (world == null) world = GetComponent<MinecraftBlockWorld>();
        if (manager == null) manager = GetComponent<MinecraftIntegrationManager>();
        if (!subscribed && world != null)
        {
            world.Changed += Changed;
            subscribed = true;
        }
    }

    void OnDestroy()
    {
        if (subscribed && world != null) world.Changed -= Changed;
    }

    public void EnterMode()
    {
        Resolve();
        active = true;
        // Entering the mode queues every already-placed block for evaluation.
        foreach (MinecraftPlacedBlock block in world.PlacedBlocks) dirty.Add(block.cell);
    }

    public void ExitMode()
    {
        active = false;
    }

    /// <summary>
    /// A change can alter the shape of the block itself and of every block touching it, so the
    /// cell, the cells above and below it, and its four horizontal neighbors are all queued.
    /// </summary>
    void Changed(Vector3Int cell)
    {
        dirty.Add(cell);
        dirty.Add(cell + Vector3Int.down);
        dirty.Add(cell + Vector3Int.up);
        for (int i = 0; i < Directions.Length; i++) dirty.Add(cell + Directions[i]);
    }

    public void Tick()
    {
        // Dirty cells keep accumulating while this returns early, and they are processed once the
        // mode is active, the manager is in Minecraft mode and the world is not paused.
        if (!active || !manager.isMinecraftMode || manager.WorldPaused || dirty.Count == 0) return;
        // The set is copied and then cleared before processing, so cells added during the loop,
        // such as requeued piston blocks, wait for a later tick.
        Vector3Int[] batch = dirty.ToArray();
        dirty.Clear();
        MinecraftPistons pistons = GetComponent<MinecraftPistons>();
        foreach (Vector3Int cell in batch)
        {
            MinecraftPlacedBlock block = world.BlockAt(cell);
            if (block == null) continue;
            // Blocks moved by a piston are re-evaluated on a later tick.
            if (pistons != null && pistons.IsMoving(block)) { dirty.Add(cell); continue; }
            Dictionary<string, string> evaluated = Calculate(block);
            // A null result means the block has no connection properties, so its stored state is
            // left as it is.
            if (evaluated != null) world.UpdatePlacedState(block, evaluated, true);
        }
    }

    /// <summary>
    /// Returns a full state dictionary with recomputed connection keys, or null for unknown blocks
    /// and for any class other than fence, iron bars, wall and stair. Stairs get only a new shape;
    /// the other classes get one entry per horizontal side, and walls also get up.
    /// </summary>
    public Dictionary<string, string> Calculate(MinecraftPlacedBlock block)
    {
        Resolve();
        MinecraftBlockDefinition definition = MinecraftBlockCatalog.Get(block.blockId);
        if (definition == null) return null;
        string type = definition.blockClass;
        if (type != "FenceBlock" && type != "IronBarsBlock" && type != "WallBlock" && type != "StairBlock") return null;

        Dictionary<string, string> updated = MinecraftBlockCatalog.State(block.blockId, block.state);
        if (type == "StairBlock")
        {
            updated["shape"] = StairShape(block, updated);
            return updated;
        }

        // Walls look at the block directly above. Its collision boxes decide which sides are tall
        // and whether there is a post; when no placed block is there, a solid scene face on its
        // underside counts as full support.
        MinecraftPlacedBlock above = type == "WallBlock" ? world.BlockAt(block.cell + Vector3Int.up) : null;
        List<Bounds> support = type == "WallBlock" && above != null
            ? MinecraftBlockCatalog.GetCollisionBoxes(above.blockId, above.state)
            : null;
        bool nativeSupport = type == "WallBlock" && above == null
            && NativeFaceSolid(block.cell + Vector3Int.up, Vector3Int.down);
        for (int i = 0; i < 4; i++)
        {
            MinecraftPlacedBlock neighbor = world.BlockAt(block.cell + Directions[i]);
            // The first pass ignores face solidity and tests only class and tag rules. Only when
            // it fails is the neighbor's facing face checked, and Connects is asked again with
            // sturdy set.
            bool connects = neighbor != null && Connects(block.blockId, neighbor.blockId, neighbor.state, false, Directions[i]);
            if (!connects)
            {
                // The face tested is the one pointing back toward this block; an empty cell falls
                // back to raycasts against scene geometry.
                bool sturdy = neighbor != null
                    ? IsFaceSolid(neighbor.blockId, neighbor.state, -Directions[i])
                    : NativeFaceSolid(block.cell + Directions[i], -Directions[i]);
                connects = Connects(block.blockId, neighbor != null ? neighbor.blockId : null,
                    neighbor != null ? neighbor.state : null, sturdy, Directions[i]);
            }
            // Walls map each side to none, tall or low, and tall needs the support above to cover
            // that side's WallTest strip. Fences and bars map to true or false. Example: with a
            // full cube above, every strip is covered, so each connected side is tall.
            updated[Horizontal[i]] = type == "WallBlock"
                ? !connects ? "none"
                : nativeSupport || Covered(support, Vector3Int.down, WallTest(i)) ? "tall" : "low"
                : connects ? "true" : "false";
        }

        if (type == "WallBlock")
        {
            bool noneNorth = updated["north"] == "none";
            bool noneEast = updated["east"] == "none";
            bool noneSouth = updated["south"] == "none";
            bool noneWest = updated["west"] == "none";
            // A post is needed when no side connects, or when the connected sides do not form a
            // straight line, e.g. north connected and south none.
            bool postMismatch = noneNorth && noneEast && noneSouth && noneWest
                || noneNorth != noneSouth || noneEast != noneWest;
            // A straight pair of tall sides removes the post only in the last case below; a
            // post-carrying wall above or a non-straight layout still forces it.
            bool tallConnection = updated["north"] == "tall" && updated["south"] == "tall"
                || updated["east"] == "tall" && updated["west"] == "tall";
            bool wallAbove = above != null && Class(above.blockId) == "WallBlock"
                && Value(above.state, "up", "true") == "true";
            bool postOverride = above != null
                && MinecraftBlockCatalog.HasTag(above.blockId, "wall_post_override");
            // Otherwise the post appears under a block tagged wall_post_override, under a solid
            // scene face, or when the block above covers the center square from 0.4375 to 0.5625
            // on its bottom face.
            updated["up"] = (wallAbove || postMismatch
                || (!tallConnection && (postOverride || nativeSupport
                    || Covered(support, Vector3Int.down, new Rect(0.4375f, 0.4375f, 0.125f, 0.125f))))) ? "true" : "false";
        }
        return updated;
    }

    /// <summary>
    /// Area on the underside of the block above, in x and z from 0 to 1, that must be covered for
    /// side i to be tall. It is a strip 0.125 wide through the center, running from that side's
    /// edge to 0.5625 across; north covers z from 0 to 0.5625 because north is -z.
    /// </summary>
    static Rect WallTest(int direction)
    {
        switch (direction)
        {
            case 0: return new Rect(0.4375f, 0f, 0.125f, 0.5625f);
            case 1: return new Rect(0.4375f, 0.4375f, 0.5625f, 0.125f);
            case 2: return new Rect(0.4375f, 0.4375f, 0.125f, 0.5625f);
            default: return new Rect(0f, 0.4375f, 0.5625f, 0.125f);
        }
    }

    /// <summary>
    /// Sturdy lets the block connect to any neighbor not listed in ConnectionException. Fences join
    /// fences when both or neither are wooden fences, walls join walls and iron bars, and both also
    /// join gates lying across the direction. Iron bars join iron bars and walls. Any other class
    /// gives false.
    /// </summary>
    public static bool Connects(string self, string neighbor, Dictionary<string, string> neighborState,
        bool sturdy, Vector3Int direction)
    {
        string selfType = Class(self), neighborType = Class(neighbor);
        bool exception = sturdy && !ConnectionException(neighbor);
        if (selfType == "FenceBlock")
        {
            bool same = neighbor != null && MinecraftBlockCatalog.HasTag(neighbor, "fences")
                && MinecraftBlockCatalog.HasTag(self, "wooden_fences") == MinecraftBlockCatalog.HasTag(neighbor, "wooden_fences");
            return exception || same || (neighborType == "FenceGateBlock" && GateConnects(neighborState, direction));
        }
        if (selfType == "WallBlock")
        {
            if (exception || (neighbor != null && MinecraftBlockCatalog.HasTag(neighbor, "walls"))) return true;
            return neighborType == "IronBarsBlock" || (neighborType == "FenceGateBlock" && GateConnects(neighborState, direction));
        }
        return selfType == "IronBarsBlock" && (exception || neighborType == "IronBarsBlock"
            || (neighbor != null && MinecraftBlockCatalog.HasTag(neighbor, "walls")));
    }

    /// <summary>
    /// Blocks that never count as attachment points, even with a solid face: leaves, shulker boxes
    /// and a few named blocks; null means there is no neighbor.
    /// </summary>
    static bool ConnectionException(string id)
    {
        if (id == null) return false;
        return MinecraftBlockCatalog.HasTag(id, "leaves") || MinecraftBlockCatalog.HasTag(id, "shulker_boxes")
            || id == "minecraft:barrier" || id == "minecraft:carved_pumpkin" || id == "minecraft:jack_o_lantern"
            || id == "minecraft:melon" || id == "minecraft:pumpkin";
    }

    static bool GateConnects(Dictionary<string, string> state, Vector3Int direction)
    {
        // A gate facing north or south has facing.x of 0 and so matches east or west directions,
        // whose z is 0; the gate then lies across the connection.
        return (Facing(Value(state, "facing", "north")).x == 0) == (direction.z == 0);
    }

    /// <summary>
    /// A missing key or a null state yields fallback, so callers treat an absent facing as north
    /// and an absent half as bottom.
    /// </summary>
    public static string Value(Dictionary<string, string> state, string key, string fallback = "")
    {
        string value;
        return state != null && state.TryGetValue(key, out value) ? value : fallback;
    }

    /// <summary>
    /// Any unrecognized value, north included, maps to -z, which matches Directions[0].
    /// </summary>
    public static Vector3Int Facing(string value)
    {
        switch (value)
        {
            case "east": return Vector3Int.right;
            case "west": return Vector3Int.left;
            case "south": return new Vector3Int(0, 0, 1);
            case "up": return Vector3Int.up;
            case "down": return Vector3Int.down;
            default: return new Vector3Int(0, 0, -1);
        }
    }

    static string Class(string id)
    {
        // Null or uncatalogued ids give an empty string, so class comparisons just fail.
        return id == null ? "" : MinecraftBlockCatalog.Get(id)?.blockClass ?? "";
    }

    /// <summary>
    /// Looks in front of the stair for an outer corner, then behind it for an inner corner; each
    /// needs a same-half stair turned 90 degrees. Left applies when the other facing equals
    /// (facing.z, 0, -facing.x): a north-facing stair (0,0,-1) gives (-1,0,0), so a west-facing
    /// stair in front yields outer_left.
    /// </summary>
    string StairShape(MinecraftPlacedBlock block, Dictionary<string, string> state)
    {
        Vector3Int facing = Facing(Value(state, "facing", "north"));
        MinecraftPlacedBlock front = world.BlockAt(block.cell + facing);
        if (SameHalf(front, state))
        {
            Vector3Int other = Facing(Value(front.state, "facing", "north"));
            // The corner is refused when the cell on the opposite side holds a same-half stair
            // facing the same way, which keeps this stair straight.
            if ((other.x == 0) != (facing.x == 0) && CanTakeShape(block.cell - other, state))
                return other == new Vector3Int(facing.z, 0, -facing.x) ? "outer_left" : "outer_right";
        }
        MinecraftPlacedBlock back = world.BlockAt(block.cell - facing);
        if (SameHalf(back, state))
        {
            Vector3Int other = Facing(Value(back.state, "facing", "north"));
            if ((other.x == 0) != (facing.x == 0) && CanTakeShape(block.cell + other, state))
                return other == new Vector3Int(facing.z, 0, -facing.x) ? "inner_left" : "inner_right";
        }
        return "straight";
    }

    bool CanTakeShape(Vector3Int cell, Dictionary<string, string> state)
    {
        MinecraftPlacedBlock candidate = world.BlockAt(cell);
        // A non-stair or a stair of the other half never blocks; when SameHalf returns true,
        // candidate is not null before its state is read.
        return !SameHalf(candidate, state) || Value(candidate.state, "facing", "north") != Value(state, "facing", "north");
    }

    static bool SameHalf(MinecraftPlacedBlock block, Dictionary<string, string> state)
    {
        return block != null && Class(block.blockId) == "StairBlock"
            && Value(block.state, "half", "bottom") == Value(state, "half", "bottom");
    }

    public static bool IsFaceSolid(string id, Dictionary<string, string> state, Vector3Int direction)
    {
        // True when the collision boxes fully cover the whole unit face on the given side.
        return Covered(MinecraftBlockCatalog.GetCollisionBoxes(id, state), direction, new Rect(0f, 0f, 1f, 1f));
    }

    public static bool IsCenterSupported(string id, Dictionary<string, string> state, Vector3Int direction)
    {
        // The same test, limited to the 0.125 square at the face center.
        return Covered(MinecraftBlockCatalog.GetCollisionBoxes(id, state), direction, new Rect(0.4375f, 0.4375f, 0.125f, 0.125f));
    }

    /// <summary>
    /// Checks whether source, together with target shifted one cell along direction, covers the
    /// full face on that side; the shift places the target's near face on the shared plane.
    /// </summary>
    public static bool MergedFaceOccludes(MinecraftPlacedBlock source, MinecraftPlacedBlock target, Vector3Int direction)
    {
        List<Bounds> combined = source != null
            ? MinecraftBlockCatalog.GetCollisionBoxes(source.blockId, source.state)
            : new List<Bounds>();
        if (target != null)
        {
            foreach (Bounds box in MinecraftBlockCatalog.GetCollisionBoxes(target.blockId, target.state))
                combined.Add(new Bounds(box.center + (Vector3)direction, box.size));
        }
        return Covered(combined, direction, new Rect(0f, 0f, 1f, 1f));
    }

    /// <summary>
    /// Decides whether the boxes touching the face plane together cover area completely. Boxes are
    /// in unit block space; only those reaching the plane within 0.00001 count, clipped to area.
    /// All clipped edges split the area into a grid, and the center of every nonzero grid cell must
    /// lie in some rectangle. Example: a slab from y 0 to 0.5 with direction down covers a
    /// full-face area.
    /// </summary>
    static bool Covered(List<Bounds> boxes, Vector3Int direction, Rect area)
    {
        if (boxes == null || boxes.Count == 0) return false;
        int axis = direction.x != 0 ? 0 : direction.y != 0 ? 1 : 2;
        // a and b are the face's in-plane axes, z and y for an x face, x and z for a y face, x and
        // y for a z face; area's x maps to a and its y to b.
        int a = axis == 0 ? 2 : 0, b = axis == 1 ? 2 : 1;
        float plane = direction[axis] > 0 ? 1f : 0f;
        List<Rect> occupied = new List<Rect>(); List<float> xs = new List<float> { area.xMin, area.xMax }, ys = new List<float> { area.yMin, area.yMax };
        foreach (Bounds box in boxes)
        {
            if (box.min[axis] > plane + .00001f || box.max[axis] < plane - .00001f) continue;
            Rect r = Rect.MinMaxRect(Mathf.Max(area.xMin, box.min[a]), Mathf.Max(area.yMin, box.min[b]),
                Mathf.Min(area.xMax, box.max[a]), Mathf.Min(area.yMax, box.max[b]));
            if (r.width <= 0f || r.height <= 0f) continue;
            occupied.Add(r); xs.Add(r.xMin); xs.Add(r.xMax); ys.Add(r.yMin); ys.Add(r.yMax);
        }
        xs.Sort(); ys.Sort();
        for (int i = 1; i < xs.Count; i++) for (int j = 1; j < ys.Count; j++)
        {
            if (xs[i] - xs[i - 1] < .000001f || ys[j] - ys[j - 1] < .000001f) continue;
            Vector2 point = new Vector2((xs[i] + xs[i - 1]) * .5f, (ys[j] + ys[j - 1]) * .5f);
            bool hit = false; foreach (Rect r in occupied) if (r.Contains(point)) { hit = true; break; }
            if (!hit) return false;
        }
        // If area has no width or height, the loop checks nothing and no rectangle is kept, so the
        // result is false.
        return occupied.Count > 0;
    }

    bool NativeFaceSolid(Vector3Int cell, Vector3Int direction)
    {
        Vector3 normal = direction;
        // Center of the cell's face on the direction side; offsets from CellOrigin are scaled by
        // 2.5 per block unit.
        Vector3 center = MinecraftBlockWorld.CellOrigin(cell) + (Vector3.one * .5f + normal * .5f) * 2.5f;
        Vector3 u = direction.x != 0 ? Vector3.forward : Vector3.right;
        Vector3 v = direction.y == 0 ? Vector3.up : Vector3.forward;
        // Sample nine points across the shared cell face.
        for (int a = -1; a <= 1; a++) for (int b = -1; b <= 1; b++)
        {
            // Nine points spread by -1.225, 0 and 1.225 along the two in-plane axes. Each ray
            // starts 0.02 outside the face and runs 0.04 inward, and every ray must hit a
            // non-trigger collider that belongs to no placed block, no NPC and not the controller
            // itself.
            Vector3 origin = center + (u * a + v * b) * 1.225f;
            bool hit = false;
            RaycastHit[] rays = Physics.RaycastAll(origin + normal * .02f, -normal,
                .04f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < rays.Length; i++)
            {
                if (rays[i].collider.GetComponentInParent<MinecraftPlacedBlock>() != null
                    || rays[i].collider.GetComponentInParent<MinecraftNpcHealth>() != null
                    || manager.minecraftController.IsSelf(rays[i].collider)) continue;
                hit = true; break;
            }
            if (!hit) return false;
        }
        return true;
    }
}
