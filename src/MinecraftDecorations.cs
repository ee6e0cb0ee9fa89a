/*
 * Keeps track of decoration blocks such as bells, torches, levers, buttons, ladders, pressure
 * plates, carpets, cakes and nether vines in the block world, breaks them when they lose support
 * and rings and animates bells. Each world change goes to Changed, which updates the decoration
 * index and marks the cell and its six neighbours dirty. Tick then checks support for the dirty
 * cells, advances bell shake timers, applies redstone power to bells and ticks torch visuals.
 * EnterMode must run first, because Tick, Ring and TryUse do nothing while active is false.
 * Support is judged from the neighbouring placed block, or from physics raycasts when there is
 * none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

public sealed class MinecraftDecorations : MonoBehaviour
{
    /// <summary>
    /// While shaking is set, ticks counts Tick calls since the bell was rung and is reset after 50;
    /// direction is handed to the bell visual.
    /// </summary>
    public sealed class RingState { public int ticks; public Vector3Int direction; public bool shaking; }
    /// <summary>
    /// Raised with the bell's centre point, which is the block position plus half of the 2.5-unit
    /// block size on each axis.
    /// </summary>
    public event Action<Vector3> BellRung;
    /// <summary>
    /// A change can remove the support of any face-adjacent decoration, so these offsets are used
    /// to mark the neighbours dirty too.
    /// </summary>
    static readonly Vector3Int[] six = { Vector3Int.up, Vector3Int.down, Vector3Int.left, Vector3Int.right, Vector3Int.back, Vector3Int.forward };
    readonly Dictionary<Vector3Int, RingState> bells = new Dictionary<Vector3Int, RingState>();
    /// <summary>
    /// A set, so a cell marked by several changes in one tick is checked only once.
    /// </summary>
    readonly HashSet<Vector3Int> dirty = new HashSet<Vector3Int>();
    readonly Dictionary<Vector3Int, MinecraftPlacedBlock> decorations = new Dictionary<Vector3Int, MinecraftPlacedBlock>();
    /// <summary>
    /// Cached copy of the decoration values so Tick does not allocate each frame; it is rebuilt
    /// only when indexChanged is set.
    /// </summary>
    MinecraftPlacedBlock[] decorated = new MinecraftPlacedBlock[0];
    bool indexChanged;
    /// <summary>
    /// ticks counts active, unpaused Tick calls and is passed to torch visuals.
    /// </summary>
    MinecraftIntegrationManager manager; MinecraftBlockWorld world; bool active, subscribed; int ticks;

    /// <summary>
    /// Looks up sibling components lazily and subscribes to world changes at most once, so public
    /// entry points work even if they are called before Awake.
    /// </summary>
    void Resolve()
    {
        if (manager == null) manager = GetComponent<MinecraftIntegrationManager>();
        if (world == null) world = GetComponent<MinecraftBlockWorld>();
        if (world != null && !subscribed) { world.Changed += Changed; subscribed = true; }
    }
    void Awake() { Resolve(); }
    void OnDestroy() { if (subscribed && world != null) world.Changed -= Changed; }

    /// <summary>
    /// Rebuilds the index by replaying Changed for every placed block, which also marks them all
    /// dirty, so the next Tick rechecks the support of each one.
    /// </summary>
    public void EnterMode() { Resolve(); active = true; decorations.Clear(); indexChanged = true; foreach (MinecraftPlacedBlock block in world.PlacedBlocks) Changed(block.cell); }
    public void ExitMode() { active = false; }
    /// <summary>
    /// An entry is replaced only when a different block object sits at the cell, so indexChanged
    /// stays false for repeated changes to the same block.
    /// </summary>
    void Changed(Vector3Int cell)
    {
        MinecraftPlacedBlock block = world.BlockAt(cell);
        if (block != null && IsDecoration(block.blockId)) { if (!decorations.TryGetValue(cell, out MinecraftPlacedBlock old) || old != block) { decorations[cell] = block; indexChanged = true; } }
        else if (decorations.Remove(cell)) indexChanged = true;
        // The cell is marked even when it is not a decoration, because its neighbours may have
        // relied on it.
        dirty.Add(cell);
        foreach (Vector3Int d in six) dirty.Add(cell + d);
    }

    public static bool IsTorch(string id) => id == "minecraft:torch" || id == "minecraft:wall_torch" || id == "minecraft:soul_torch" || id == "minecraft:soul_wall_torch" || id == "minecraft:copper_torch" || id == "minecraft:copper_wall_torch" || id == "minecraft:redstone_torch" || id == "minecraft:redstone_wall_torch";
    public static bool IsDecoration(string id) => id != null && (id == "minecraft:bell" || IsTorch(id) || id == "minecraft:lever" || id == "minecraft:ladder" || id.EndsWith("_button", StringComparison.Ordinal) || id.EndsWith("_pressure_plate", StringComparison.Ordinal) || id.EndsWith("_carpet", StringComparison.Ordinal) || id == "minecraft:cake" || id.EndsWith("_candle_cake", StringComparison.Ordinal) || id == "minecraft:candle_cake" || MinecraftBlockWorld.IsNetherVine(id));
    static string Value(Dictionary<string, string> state, string key, string fallback) => MinecraftBlockConnections.Value(state, key, fallback);
    /// <summary>
    /// Checks the axes in the order x, z, y; for example (1,0,0) gives "east", (0,0,-1) gives
    /// "north", and the zero vector falls through to "down".
    /// </summary>
    static string Name(Vector3Int d) => d.x > 0 ? "east" : d.x < 0 ? "west" : d.z > 0 ? "south" : d.z < 0 ? "north" : d.y > 0 ? "up" : "down";

    /// <summary>
    /// Returns whether the face of cell toward the given direction can hold an attachment. With
    /// center true, only a small central area is needed instead of the whole face.
    /// </summary>
    public static bool Support(MinecraftBlockWorld world, Vector3Int cell, Vector3Int toward, bool center = false)
    {
        // faceFromBlock is the face of the neighbour that touches this cell.
        MinecraftPlacedBlock block = world.BlockAt(cell + toward); Vector3Int faceFromBlock = -toward;
        // A tagged block cannot centre-support something hanging from its bottom face. Soul sand
        // always counts as support.
        if (block != null) { if (center && faceFromBlock == Vector3Int.down && MinecraftBlockCatalog.HasTag(block.blockId, "unstable_bottom_center")) return false; if (block.blockId == "minecraft:soul_sand") return true; return center ? MinecraftBlockConnections.IsCenterSupported(block.blockId, block.state, faceFromBlock) : MinecraftBlockConnections.IsFaceSolid(block.blockId, block.state, faceFromBlock); }
        // origin is the centre of the shared face. For toward = down it is the cell origin plus
        // (1.25, 0, 1.25).
        const float half = 0.0625f, blockSize = 2.5f; Vector3 direction = toward; Vector3 origin = MinecraftBlockWorld.CellOrigin(cell) + ((Vector3.one * 0.5f + direction * 0.5f) * blockSize);
        // Two axes that span the face plane: forward and up for x faces, right and forward for y
        // faces, and right and up for z faces.
        Vector3 horizontal = toward.x != 0 ? Vector3.forward : Vector3.right; Vector3 vertical = toward.y == 0 ? Vector3.up : Vector3.forward;
        // Back faces are enabled only for this probe, so mesh collider faces count whichever way
        // they point; the finally block restores the global setting on return or exception.
        bool hitBackfaces = Physics.queriesHitBackfaces;
        try { Physics.queriesHitBackfaces = true;
        // Nine sample points must all hit. They are spaced 1/16 block from the centre in centre
        // mode and 0.49 block (near the edges) otherwise. Each ray starts 0.03 before the face and
        // runs 0.06, so only geometry in that thin slab counts.
        for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++)
        {
            bool foundFace = false;
            foreach (RaycastHit hit in Physics.RaycastAll(origin + ((horizontal * x + vertical * y) * (center ? half : .49f) * blockSize) - (direction * .03f), direction, .06f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                // Colliders of placed blocks, NPCs, the player and body proxies are ignored, so
                // only other scene geometry can act as support.
                if (hit.collider.GetComponentInParent<MinecraftPlacedBlock>() != null || hit.collider.GetComponentInParent<MinecraftNpcHealth>() != null || hit.collider.GetComponentInParent<PlayerScript>() != null || hit.collider.GetComponentInParent<MinecraftBodyProxy>() != null) continue;
                foundFace = true; break;
            }
            if (!foundFace) return false;
        }
        return true; } finally { Physics.queriesHitBackfaces = hitBackfaces; }
    }
    public static bool CanSurvive(MinecraftBlockWorld world, Vector3Int cell, string id, Dictionary<string, string> state)
    {
        // Non-decorations always survive. A missing facing is read as north.
        if (!IsDecoration(id)) return true; Vector3Int facing = MinecraftBlockConnections.Facing(Value(state, "facing", "north"));
        // Wall torches hang on the block behind them, opposite their facing. Standing torches need
        // centre support from below.
        if (IsTorch(id)) return Support(world, cell, id.EndsWith("wall_torch", StringComparison.Ordinal) ? -facing : Vector3Int.down, !id.EndsWith("wall_torch", StringComparison.Ordinal));
        if (id == "minecraft:lever" || id.EndsWith("_button", StringComparison.Ordinal)) { string face = Value(state, "face", "wall"); return Support(world, cell, face == "floor" ? Vector3Int.down : face == "ceiling" ? Vector3Int.up : -facing, false); }
        if (id == "minecraft:ladder") return Support(world, cell, -facing, false);
        // Ids starting with twisting look for their base below, and the other vines look above. A
        // vine survives if that neighbour is the same vine, ignoring any _plant suffix, or if it
        // offers a solid face.
        if (MinecraftBlockWorld.IsNetherVine(id)) { Vector3Int innerTowardBase = id.StartsWith("minecraft:twisting", StringComparison.Ordinal) ? Vector3Int.down : Vector3Int.up; MinecraftPlacedBlock above = world.BlockAt(cell + innerTowardBase); return above != null && above.blockId.Replace("_plant", "") == id.Replace("_plant", "") || Support(world, cell, innerTowardBase, false); }
        // Remaining non-bell decorations rest on the block below. Pressure plates only need centre
        // support there.
        if (id != "minecraft:bell") return Support(world, cell, Vector3Int.down, id.EndsWith("_pressure_plate", StringComparison.Ordinal));
        // A double-wall bell survives on either side. Single-wall bells need the block on their
        // facing side, and ceiling bells need centre support above.
        string attachment = Value(state, "attachment", "floor"); if (attachment == "double_wall") return Support(world, cell, facing, false) || Support(world, cell, -facing, false);
        return Support(world, cell, attachment == "floor" ? Vector3Int.down : attachment == "ceiling" ? Vector3Int.up : facing, attachment == "ceiling");
    }
    /// <summary>
    /// Snaps the hit normal to its dominant axis, checking y first, then x, then z. A downward
    /// normal means the underside of a block was clicked, so the bell becomes a ceiling bell. For a
    /// side click the bell faces into the clicked block and becomes double_wall if both sides
    /// support it. If wall mounting fails, it tries floor and then ceiling, and returns null when
    /// nothing survives.
    /// </summary>
    public static Dictionary<string, string> ResolveBellPlacement(MinecraftBlockWorld world, Vector3Int cell, Vector3 hitNormal, string horizontalFacing)
    {
        Vector3Int outward = Mathf.Abs(hitNormal.y) > .5f ? (hitNormal.y > 0 ? Vector3Int.up : Vector3Int.down) : Mathf.Abs(hitNormal.x) > .5f ? (hitNormal.x > 0 ? Vector3Int.right : Vector3Int.left) : (hitNormal.z > 0 ? Vector3Int.forward : Vector3Int.back);
        var state = MinecraftBlockCatalog.State("minecraft:bell", null); state["facing"] = horizontalFacing;
        if (outward.y != 0) { state["attachment"] = outward.y < 0 ? "ceiling" : "floor"; return CanSurvive(world, cell, "minecraft:bell", state) ? state : null; }
        state["facing"] = Name(-outward); state["attachment"] = Support(world, cell, outward, false) && Support(world, cell, -outward, false) ? "double_wall" : "single_wall";
        if (CanSurvive(world, cell, "minecraft:bell", state)) return state; state["attachment"] = Support(world, cell, Vector3Int.down, false) ? "floor" : "ceiling";
        return CanSurvive(world, cell, "minecraft:bell", state) ? state : null;
    }
    /// <summary>
    /// height is the hit height as a fraction of the block. Top and bottom hits and hits above
    /// 0.8124 are rejected. Ceiling bells accept any side. A floor bell facing east accepts east or
    /// west hits, but not north, and wall bells accept only the sides perpendicular to their facing
    /// axis.
    /// </summary>
    public static bool ProperBellHit(Dictionary<string, string> state, Vector3 normal, double height)
    {
        if (Math.Abs(normal.y) > .5f || height > .8124f) return false;
        bool xNormal = Math.Abs(normal.x) > .5f, xFacing = Math.Abs(MinecraftBlockConnections.Facing(Value(state, "facing", "north")).x) > 0;
        string attachment = Value(state, "attachment", "floor"); return attachment == "ceiling" || attachment == "floor" ? attachment == "ceiling" || xNormal == xFacing : xNormal != xFacing;
    }
    public bool TryUse()
    {
        // Returns true only when a bell actually rang; the swing animation is triggered only then.
        Resolve(); if (!active || manager.InputBlocked || manager.isSpectator) return false;
        MinecraftInventory inventory = GetComponent<MinecraftInventory>(); if (manager.minecraftController.isSneaking && (!inventory.Held.IsEmpty || !inventory.Offhand.IsEmpty)) return false;
        MinecraftBlockWorld.Target target = world.FindTarget(); if (target == null || target.placed == null || target.placed.blockId != "minecraft:bell" || !ProjectileHit(target.placed, target.point, target.normal)) return false;
        manager.minecraftController.TriggerSwing(); return true;
    }
    public bool ProjectileHit(MinecraftPlacedBlock block, Vector3 point, Vector3 normal)
    {
        // For example, cell.y 4 and point.y 11.5 give 11.5/2.5 - 4 = 0.6, which is low enough to
        // ring.
        if (block == null || block.blockId != "minecraft:bell" || !ProperBellHit(block.state, normal, point.y / 2.5f - block.cell.y)) return false;
        // Vertical normals are already rejected, so the ring direction is snapped to x or z.
        Vector3Int face = Mathf.Abs(normal.x) > .5f ? (normal.x > 0 ? Vector3Int.right : Vector3Int.left) : (normal.z > 0 ? Vector3Int.forward : Vector3Int.back);
        return Ring(block, face);
    }
    public bool Ring(MinecraftPlacedBlock block, Vector3Int? direction = null)
    {
        // The block must still be the current block at its cell, which rejects stale references.
        Resolve(); if (!active || !manager.isMinecraftMode || block == null || block.blockId != "minecraft:bell" || world.BlockAt(block.cell) != block) return false;
        if (!bells.TryGetValue(block.cell, out RingState state)) bells[block.cell] = state = new RingState();
        // Ringing again restarts an ongoing shake from tick 0. Without a direction, the bell's
        // facing is used.
        state.direction = direction ?? MinecraftBlockConnections.Facing(Value(block.state, "facing", "north")); state.ticks = 0; state.shaking = true;
        MinecraftAudio.PlayAt("block.bell.use", block.transform.position, 2, 1);
        BellRung?.Invoke(block.transform.position + Vector3.one * 2.5f / 2);
        RenderBell(block, state); return true;
    }
    public RingState GetRing(Vector3Int cell) => bells.TryGetValue(cell, out RingState state) ? state : null;
    public void ApplyPower(MinecraftPlacedBlock block, bool powered)
    {
        // Acts only when the powered state flips. A rising edge rings the bell, and the new flag
        // is written into a copy of the state.
        if (block == null || block.blockId != "minecraft:bell" || (Value(block.state, "powered", "false") == "true") == powered) return;
        if (powered) Ring(block); var state = new Dictionary<string, string>(block.state); state["powered"] = powered ? "true" : "false"; world.UpdatePlacedState(block, state, true);
    }
    public void Tick()
    {
        Resolve(); if (!active || !manager.isMinecraftMode || manager.WorldPaused) return; ticks++;
        // A snapshot is used so that cells marked while this batch is being processed wait for the
        // next Tick.
        Vector3Int[] pending = dirty.ToArray(); dirty.Clear();
        foreach (Vector3Int cell in pending) UpdateSupport(cell);
        // The dictionary is iterated through a copy because stale bells are removed inside the
        // loop.
        foreach (KeyValuePair<Vector3Int, RingState> pair in bells.ToArray())
        {
            MinecraftPlacedBlock block = world.BlockAt(pair.Key);
            if (block == null || block.blockId != "minecraft:bell") { bells.Remove(pair.Key); continue; }
            if (pair.Value.shaking && ++pair.Value.ticks >= 50) { pair.Value.shaking = false; pair.Value.ticks = 0; }
            RenderBell(block, pair.Value);
        }
        // The array is rebuilt here, after support checks may have changed the index during this
        // tick.
        if (indexChanged) { decorated = decorations.Values.ToArray(); indexChanged = false; }
        MinecraftRedstoneWorld redstone = GetComponent<MinecraftRedstoneWorld>();
        foreach (MinecraftPlacedBlock block in decorated)
        {
            // Skips entries whose block was removed or replaced at that cell.
            if (block == null || world.BlockAt(block.cell) != block) continue;
            if (block.blockId == "minecraft:bell" && redstone != null) ApplyPower(block, redstone.GetSignal(block.cell) > 0);
            if (IsTorch(block.blockId)) block.GetComponentInChildren<MinecraftTorchVisual>()?.Tick(ticks);
        }
    }
    /// <summary>
    /// Wall bells are repaired first. With both sides supported they become double_wall. A
    /// double_wall bell that keeps only one side becomes single_wall facing that side, so losing
    /// the front of a north-facing one gives single_wall facing south. Any bell still held is kept
    /// and not checked again.
    /// </summary>
    void UpdateSupport(Vector3Int cell)
    {
        MinecraftPlacedBlock block = world.BlockAt(cell); if (block == null || !IsDecoration(block.blockId)) return;
        if (block.blockId == "minecraft:bell")
        {
            string attachment = Value(block.state, "attachment", "floor"); Vector3Int facing = MinecraftBlockConnections.Facing(Value(block.state, "facing", "north"));
            if (attachment == "double_wall" || attachment == "single_wall")
            {
                bool front = Support(world, cell, facing, false), back = Support(world, cell, -facing, false); var repaired = new Dictionary<string, string>(block.state);
                if (front && back) repaired["attachment"] = "double_wall"; else if (attachment == "double_wall" && front != back) { repaired["attachment"] = "single_wall"; repaired["facing"] = Name(front ? facing : -facing); }
                if (front || attachment == "double_wall" && back) { world.UpdatePlacedState(block, repaired, true); return; }
            }
        }
        // Surviving decorations are passed to RefreshNetherVine.
        if (CanSurvive(world, cell, block.blockId, block.state)) { world.RefreshNetherVine(block); return; }
        // Drops are computed with an empty tool stack before removal. They spawn at the block
        // centre only when the block_drops rule is on.
        var drops = MinecraftBlockCatalog.GetDrops(block.blockId, new MinecraftItemStack(), block.state); Vector3 point = block.transform.position + Vector3.one * 2.5f / 2;
        world.RemoveForPriming(block, true, true); if (MinecraftCommandRules.GetBool("block_drops")) foreach (MinecraftItemStack stack in drops) MinecraftDroppedItem.SpawnAt(GetComponent<MinecraftInventory>(), stack, point, 10);
    }
    static void RenderBell(MinecraftPlacedBlock block, RingState state)
    {
        // A bell that is not shaking is drawn with tick 0 and a zero direction.
        MinecraftBellVisual visual = block.GetComponentInChildren<MinecraftBellVisual>(); if (visual != null) visual.SetRing(state.shaking ? state.ticks : 0, state.shaking ? state.direction : Vector3Int.zero);
    }
    public static void BuildVisual(MinecraftPlacedBlock block)
    {
        if (block.blockId == "minecraft:bell") MinecraftBellVisual.Create(block); else if (IsTorch(block.blockId)) MinecraftTorchVisual.Create(block);
    }
    /// <summary>
    /// Takes the min and max corners in sixteenths of a block and returns Bounds in block units.
    /// For example, Box(4,4,4,12,6,12) has centre (0.5, 0.3125, 0.5) and size (0.5, 0.125, 0.5).
    /// </summary>
    static Bounds Box(float x, float y, float z, float X, float Y, float Z) => new Bounds(new Vector3((x + X) / 32, (y + Y) / 32, (z + Z) / 32), new Vector3((X - x) / 16, (Y - y) / 16, (Z - z) / 16));
    public static List<Bounds> BellCollision(Dictionary<string, string> state)
    {
        string attachment = Value(state, "attachment", "floor"); Vector3Int facing = MinecraftBlockConnections.Facing(Value(state, "facing", "north"));
        // A floor bell is one full-height slab, 8/16 thick across its facing axis.
        if (attachment == "floor") return new List<Bounds> { facing.x == 0 ? Box(0, 0, 4, 16, 16, 12) : Box(4, 0, 0, 12, 16, 16) };
        // Non-floor bells get a body, a lip below it and one beam chosen by attachment. A
        // single-wall beam reaches the wall on the facing side; facing west, for example, it spans
        // x 0 to 13.
        List<Bounds> parts = new List<Bounds> { Box(5, 6, 5, 11, 13, 11), Box(4, 4, 4, 12, 6, 12) };
        if (attachment == "ceiling") parts.Add(Box(7, 13, 7, 9, 16, 9));
        else if (attachment == "double_wall") parts.Add(facing.x == 0 ? Box(7, 13, 0, 9, 15, 16) : Box(0, 13, 7, 16, 15, 9));
        else parts.Add(facing.x < 0 ? Box(0, 13, 7, 13, 15, 9) : facing.x > 0 ? Box(3, 13, 7, 16, 15, 9) : facing.z < 0 ? Box(7, 13, 0, 9, 15, 13) : Box(7, 13, 3, 9, 15, 16));
        return parts;
    }
}
