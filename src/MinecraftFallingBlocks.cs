/*
 * Simulates blocks that fall, harden or break when they lose support, driven by a tick counter
 * rather than frame time. Block changes reported by the world schedule checks for the changed cell
 * and its six neighbours; each Tick runs the checks that are due and then moves every falling
 * body. A check either leaves the block in place, updates its state, converts it, drops it as an
 * item, or removes it and turns it into a Body. Each Body falls under gravity with collision until
 * it lands or times out, then is placed back, dropped, or discarded. All of this only runs between
 * EnterMode and ExitMode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;
using UnityEngine.UI;

public sealed class MinecraftFallingBlocks : MonoBehaviour
{
    [Serializable] public sealed class Rule { public string id, kind, blockClass; public int delay; }
    [Serializable] private sealed class Catalog { public Rule[] blocks; }
    /// <summary>
    /// Rules keyed by block id, shared by every instance and loaded on first use.
    /// </summary>
    private static Dictionary<string, Rule> rules;
    private MinecraftIntegrationManager manager; private MinecraftPlayerController motor;
    private MinecraftBlockWorld world; private MinecraftInventory inventory;
    private MinecraftPlayerStats stats;
    private readonly List<Body> bodies = new List<Body>();
    /// <summary>
    /// Checks waiting to run, keyed by cell, so each cell has at most one pending check.
    /// </summary>
    private readonly Dictionary<Vector3Int, Scheduled> pending = new Dictionary<Vector3Int, Scheduled>();
    /// <summary>
    /// Reusable buffer for collision shapes, cleared before each query.
    /// </summary>
    private readonly List<DBox> shapes = new List<DBox>();
    private GameObject root; private bool active, subscribed; private int ticks;
    /// <summary>
    /// Includes zero so the changed cell itself is checked along with its six face neighbours.
    /// </summary>
    private static readonly Vector3Int[] neighbors = { Vector3Int.zero, Vector3Int.up, Vector3Int.down,
        Vector3Int.left, Vector3Int.right, Vector3Int.back, Vector3Int.forward };

    public sealed class Body
    {
        public string blockId; public Dictionary<string, string> state; public Rule rule;
        public GameObject visual; public DVec position, velocity;
        public int age; public double fallDistance; public float damagePerDistance;
        public bool cancelDrop; public Vector3Int startCell;
    }
    private sealed class Scheduled { public string id; public int due; }
    public IReadOnlyList<Body> Bodies { get { return bodies; } }
    public int PendingCount { get { return pending.Count; } }
    public static IEnumerable<Rule> Rules { get { Load(); return rules.Values; } }

    /// <summary>
    /// Loads once per process. A missing asset leaves an empty, non-null dictionary, so there is no
    /// retry and no block gets gravity. Duplicate ids in the catalog keep the last entry.
    /// </summary>
    private static void Load()
    {
        if (rules != null) return;
        rules = new Dictionary<string, Rule>();
        TextAsset asset = Resources.Load<TextAsset>("MinecraftData/gravity26_3");
        if (asset == null) return;
        foreach (Rule rule in JsonUtility.FromJson<Catalog>(asset.text).blocks) rules[rule.id] = rule;
    }
    public static Rule GetRule(string id) { Load(); Rule r; return rules.TryGetValue(MinecraftItemRegistry.NormalizeId(id), out r) ? r : null; }
    public static bool HasGravity(string id) { return GetRule(id) != null; }
    void Awake() { Resolve(); }
    void Resolve()
    {
        manager = GetComponent<MinecraftIntegrationManager>(); motor = GetComponent<MinecraftPlayerController>();
        world = GetComponent<MinecraftBlockWorld>(); inventory = GetComponent<MinecraftInventory>();
        stats = GetComponent<MinecraftPlayerStats>();
        // The subscribed flag stops Resolve, which EnterMode and NotifyChanged call again, from
        // adding the handler twice.
        if (world != null && !subscribed) { world.Changed += OnChanged; subscribed = true; }
    }
    private void OnChanged(Vector3Int cell)
    {
        if (!active || world == null) return;
        foreach (Vector3Int delta in neighbors) Schedule(world.BlockAt(cell + delta));
    }
    /// <summary>
    /// A pending check for the same block id is left alone, so repeated changes don't push its due
    /// tick later. A different id at that cell replaces it. Example: ticks 10 and delay 2 give due
    /// 12.
    /// </summary>
    private void Schedule(MinecraftPlacedBlock block)
    {
        if (block == null) return; Rule rule = GetRule(block.blockId); if (rule == null) return;
        Scheduled existing; if (pending.TryGetValue(block.cell, out existing) && existing.id == block.blockId) return;
        pending[block.cell] = new Scheduled { id = block.blockId, due = ticks + rule.delay };
    }
    /// <summary>
    /// Rescans every placed block so blocks that were already unsupported before the mode began get
    /// checked.
    /// </summary>
    public void EnterMode()
    {
        Resolve(); active = true;
        if (root == null) root = new GameObject("Minecraft falling blocks");
        root.SetActive(true); NotifyChanged();
    }
    /// <summary>
    /// Bodies are not cleared here. Tick returns early while inactive, so they stay frozen in place
    /// with their visuals hidden.
    /// </summary>
    public void ExitMode()
    {
        active = false;
        if (root != null) root.SetActive(false);
    }
    public void ClearFallingEntities()
    {
        foreach (Body body in bodies) if (body.visual != null) Destroy(body.visual);
        bodies.Clear(); pending.Clear();
    }
    void OnDestroy() { if (world != null && subscribed) world.Changed -= OnChanged; if (root != null) Destroy(root); }
    public void NotifyChanged()
    {
        if (world == null) Resolve(); if (!active || world == null) return;
        foreach (MinecraftPlacedBlock block in world.PlacedBlocks) Schedule(block);
    }
    public void Tick()
    {
        // The ticks counter only advances while this guard passes, so scheduled delays count
        // simulated ticks, not frames.
        if (!active || manager == null || !manager.isMinecraftMode || manager.WorldPaused) return;
        ticks++;
        // Runs due checks from the lowest y upward over a snapshot array, because CheckBlock
        // changes the world and may add new entries to pending.
        foreach (var entry in pending.Where(p => p.Value.due <= ticks).OrderBy(p => p.Key.y).ToArray())
        {
            pending.Remove(entry.Key);
            MinecraftPlacedBlock block = world.BlockAt(entry.Key);
            // Skips the check if the cell was emptied or now holds a different block since it was
            // scheduled.
            if (block == null || block.blockId != entry.Value.id) continue;
            CheckBlock(block, GetRule(block.blockId));
        }
        // Iterates backwards so RemoveAt doesn't skip the next body.
        for (int i = bodies.Count - 1; i >= 0; i--) if (TickBody(bodies[i])) { Destroy(bodies[i].visual); bodies.RemoveAt(i); }
    }
    private void CheckBlock(MinecraftPlacedBlock block, Rule rule)
    {
        if (rule == null) return;
        MinecraftPistons pistons = GetComponent<MinecraftPistons>();
        // A block a piston is moving is rechecked on the next tick instead of being judged
        // mid-move.
        if (pistons != null && pistons.IsMoving(block)) { pending[block.cell] = new Scheduled { id = block.blockId, due = ticks + 1 }; return; }
        if (rule.kind == "concrete" && TouchesWater(block.cell))
        {
            // The hardened id is the powder id with "_powder" removed. It is placed with an empty
            // state.
            Vector3Int cell = block.cell; string hardened = block.blockId.Replace("_powder", "");
            world.RemoveForPriming(block, true, true);
            world.PlaceFromFalling(cell, hardened, new Dictionary<string, string>());
            return;
        }
        if (rule.kind == "scaffolding")
        {
            int distance = ScaffoldDistance(block.cell); int current = StateInt(block.state, "distance", 7);
            // 7 means no support path. A block already marked 7 falls; otherwise it breaks and may
            // drop as an item.
            if (distance == 7)
            {
                if (current == 7) BeginFall(block); else
                {
                    Vector3 p = block.transform.position + Vector3.one * 2.5f / 2f; string id = block.blockId;
                    world.RemoveForPriming(block, true, true);
                    if (MinecraftCommandRules.GetBool("block_drops")) Drop(id, p);
                }
            }
            else
            {
                Dictionary<string, string> next = MinecraftBlockCatalog.State(block.blockId, block.state);
                next["distance"] = distance.ToString();
                MinecraftPlacedBlock below = world.BlockAt(block.cell + Vector3Int.down);
                // bottom is true only when the block is not grounded (distance above 0) and the
                // cell below is not the same scaffolding.
                next["bottom"] = distance > 0 && (below == null || below.blockId != block.blockId) ? "true" : "false";
                // Writes the state only when it changes. A null current state counts as changed.
                if (!StatesEqual(block.state, next)) world.UpdateBlockState(block.cell, next, true);
            }
            return;
        }
        if (rule.kind == "speleothem")
        {
            Dictionary<string, string> state = MinecraftBlockCatalog.State(block.blockId, block.state);
            // Down-pointing pieces hang from the cell above, and up-pointing ones rest on the cell
            // below.
            bool down = Value(state, "vertical_direction", "up") == "down";
            Vector3Int anchor = block.cell + (down ? Vector3Int.up : Vector3Int.down);
            MinecraftPlacedBlock off = world.BlockAt(anchor);
            // A piece is held by a neighbouring speleothem only if that neighbour points the same
            // way.
            bool anchored = off != null && GetRule(off.blockId)?.kind == "speleothem" &&
                Value(MinecraftBlockCatalog.State(off.blockId, off.state), "vertical_direction", "up") ==
                Value(state, "vertical_direction", "up");
            if (anchored || NativeOrPlacedFaceSupport(block.cell, down)) return;
            // An unsupported up-pointing piece breaks in place rather than falling.
            if (!down)
            {
                Vector3 p = block.transform.position + Vector3.one * 2.5f / 2f; string id = block.blockId;
                world.RemoveForPriming(block, true, true);
                if (MinecraftCommandRules.GetBool("block_drops")) Drop(id, p);
                return;
            }
            // Walks downward through the hanging column, starting a fall for each down-pointing
            // piece, until it reaches a tip or leaves the column.
            Vector3Int searchCell = block.cell;
            int dripDistance = 0;
            while (true)
            {
                MinecraftPlacedBlock part = world.BlockAt(searchCell);
                if (part == null || GetRule(part.blockId)?.kind != "speleothem") break;
                Dictionary<string, string> partState = MinecraftBlockCatalog.State(part.blockId, part.state);
                if (Value(partState, "vertical_direction", "up") != "down") break;
                string thickness = Value(partState, "thickness", "tip");
                Body body = BeginFall(part); dripDistance++;
                if (body != null && (thickness == "tip" || thickness == "tip_merge"))
                {
                    // Example: with three pieces, Mathf.Max(3, 6) gives 6 damage per distance for
                    // the tip's body.
                    body.damagePerDistance = Mathf.Max(dripDistance, 6);
                    return;
                }
                searchCell += Vector3Int.down;
            }
            return;
        }
        if (!HasSupport(block.cell)) BeginFall(block);
    }
    /// <summary>
    /// Returns null if the mode is inactive, the block has no rule, or the world refuses the
    /// removal. In that last case no visual or body is created.
    /// </summary>
    public Body BeginFall(MinecraftPlacedBlock block)
    {
        if (!active || block == null) return null;
        Rule rule = GetRule(block.blockId); if (rule == null) return null;
        Body body = new Body { blockId = block.blockId, rule = rule,
            state = MinecraftBlockCatalog.State(block.blockId, block.state), startCell = block.cell,
            position = new DVec(block.cell.x + .5, block.cell.y, block.cell.z + .5), cancelDrop = rule.kind == "brushable",
            damagePerDistance = rule.kind == "anvil" ? 2 : 0 };
        if (body.state.ContainsKey("waterlogged")) body.state["waterlogged"] = "false";
        if (!world.RemoveForPriming(block, true, true)) return null;
        body.visual = new GameObject("Falling " + body.blockId); body.visual.transform.SetParent(root.transform, false);
        GameObject model = MinecraftBlockModels.Create(body.visual.transform, body.blockId, body.state, 2.5f, 0, true);
        // Shifts the model by half a cell in block units (times 2.5) so the model's corner-based
        // origin sits centred on the body's position.
        model.transform.localPosition = new Vector3(-.5f, 0, -.5f) * 2.5f;
        body.visual.transform.position = motor.ToWorld(body.position); bodies.Add(body);
        // Command teleport resets vertical speed and fall distance so a moved body doesn't carry
        // damage from its old path. Command kill removes the body from the list directly.
        MinecraftCommandEntity.Register(body.visual, "minecraft:falling_block", "Falling " + MinecraftBlockCatalog.Get(body.blockId).displayName,
            .98f, () => motor.ToWorld(body.position), p => { body.position = motor.ToBlocks(p); body.velocity.y = 0; body.fallDistance = 0; body.visual.transform.position = p; },
            () => { bodies.Remove(body); body.visual.SetActive(false); Destroy(body.visual); });
        return body;
    }
    /// <summary>
    /// A placed block below gives support unless it is free. With no placed block, any native shape
    /// touching the plane counts, so a full face is not needed.
    /// </summary>
    public bool HasSupport(Vector3Int cell)
    {
        var below = world.BlockAt(cell + Vector3Int.down);
        return below != null ? !IsFree(below) : NativePlaneSupport(cell, false, false);
    }
    private static bool IsFree(MinecraftPlacedBlock block)
    {
        if (block == null) return true;
        var definition = MinecraftBlockCatalog.Get(block.blockId);
        // Air, fluids, fire and any catalog-replaceable block don't hold a block up.
        return block.blockId == "minecraft:air" || block.blockId == "minecraft:water" ||
            block.blockId == "minecraft:lava" || block.blockId == "minecraft:fire" ||
            block.blockId == "minecraft:soul_fire" || (definition != null && definition.replaceable);
    }
    private bool NativeOrPlacedFaceSupport(Vector3Int cell, bool above)
    {
        MinecraftPlacedBlock block = world.BlockAt(cell + (above ? Vector3Int.up : Vector3Int.down));
        if (block != null)
        {
            // Collision boxes are in 0 to 1 cell units. The face counts only if one box covers the
            // whole touching face, within 0.001.
            foreach (Bounds b in MinecraftBlockCatalog.GetCollisionBoxes(block.blockId, block.state))
                if ((above ? b.min.y <= .001f : b.max.y >= .999f) && b.min.x <= .001f && b.max.x >= .999f &&
                    b.min.z <= .001f && b.max.z >= .999f) return true;
            return false;
        }
        return NativePlaneSupport(cell, above, true);
    }
    /// <summary>
    /// Probes a thin slab on the cell's bottom face, or its top face when above is true, inset 0.01
    /// from the edges.
    /// </summary>
    private bool NativePlaneSupport(Vector3Int cell, bool above, bool fullFace)
    {
        if (motor.World == null) return false;
        double y = cell.y + (above ? 1 : 0);
        DBox region = new DBox(new DVec(cell.x + .01, y - .002, cell.z + .01),
            new DVec(cell.x + .99, y + .002, cell.z + .99));
        shapes.Clear(); motor.World.GetShapes(region, shapes);
        // Drops shapes that reach into the cell past the plane, so only surfaces lying on the
        // plane can support.
        shapes.RemoveAll(b => above ? b.min.y < y - .003 : b.max.y > y + .003);
        if (!fullFace) return shapes.Any(b => b.Intersects(region));
        // Full-face support needs a shape under each of the four near-corner probes and the
        // centre.
        foreach (DVec probe in new[] { new DVec(.05,0,.05), new DVec(.95,0,.05), new DVec(.05,0,.95), new DVec(.95,0,.95), new DVec(.5,0,.5) })
        {
            DBox at = new DBox(new DVec(cell.x + probe.x - .001, y - .002, cell.z + probe.z - .001),
                new DVec(cell.x + probe.x + .001, y + .002, cell.z + probe.z + .001));
            if (!shapes.Any(b => b.Intersects(at))) return false;
        }
        return true;
    }
    /// <summary>
    /// Scaffolding directly below passes its distance through unchanged, while a solid face below
    /// gives 0. Side scaffolding gives its distance plus 1. Example: nothing below and a side
    /// neighbour at 2 gives 3.
    /// </summary>
    public int ScaffoldDistance(Vector3Int origin)
    {
        MinecraftPlacedBlock below = world.BlockAt(origin + Vector3Int.down);
        int distance = 7;
        if (below != null && below.blockId == "minecraft:scaffolding") distance = StateInt(below.state, "distance", 7);
        else if (NativeOrPlacedFaceSupport(origin, false)) return 0;
        foreach (Vector3Int side in new[] { Vector3Int.left, Vector3Int.right, Vector3Int.forward, Vector3Int.back })
        {
            MinecraftPlacedBlock block = world.BlockAt(origin + side);
            if (block != null && block.blockId == "minecraft:scaffolding") distance = Mathf.Min(distance, StateInt(block.state, "distance", 7) + 1);
            // Stops at 1, the lowest value a side neighbour can give.
            if (distance == 1) break;
        }
        return distance;
    }
    private bool TickBody(Body body)
    {
        body.age++;
        // Constant downward acceleration of 0.04 per tick, applied before the collision resolve.
        body.velocity.y -= 0.04;
        DBox box = Bounds(body.position); shapes.Clear(); motor.World.GetShapes(box.Expand(body.velocity), shapes);
        DVec actual = MinecraftPhysics.Resolve(box, body.velocity, shapes);
        body.position += actual;
        if (actual.y < 0) body.fallDistance -= actual.y;
        // Landing means the body was moving down and collision shortened its vertical move.
        bool landed = body.velocity.y < 0 && !(actual.y == body.velocity.y);
        Vector3 point = motor.ToWorld(body.position);
        body.visual.transform.position = point;
        // Checks the whole step for water, not just the end point, so fast powder can't pass
        // through a thin water volume.
        bool concreteWater = body.rule.kind == "concrete" && WaterAlong(motor.ToWorld(body.position - actual), point);
        if (landed || concreteWater)
        {
            if (landed) ApplyFallDamage(body);
            Vector3Int cell = new Vector3Int((int)Math.Floor(body.position.x),
                (int)Math.Floor(body.position.y + 1e-6), (int)Math.Floor(body.position.z));
            string id = concreteWater ? body.blockId.Replace("_powder", "") : body.blockId;
            bool canPlace = concreteWater || HasSupport(cell);
            // Scaffolding ignores plain support and needs a distance below 7 at the landing cell.
            // Speleothems never place and only drop.
            if (body.rule.kind == "scaffolding") canPlace = ScaffoldDistance(cell) < 7;
            if (body.rule.kind == "speleothem") canPlace = false;
            bool placed = !body.cancelDrop && canPlace && world.PlaceFromFalling(cell, id, body.state);
            if (!placed && !body.cancelDrop && MinecraftCommandRules.GetBool("entity_drops")) Drop(body.blockId, point);
            if (body.rule.kind == "anvil") MinecraftAudio.PlayAt(placed ? "block.anvil.land" : "block.anvil.destroy", point);
            else if (body.rule.kind == "speleothem") MinecraftAudio.PlayAt("block." + body.blockId.Substring(10) + ".land", point);
            return true;
        }
        // Bodies expire after 600 ticks, or after 100 ticks once outside y -64 to 320, and may
        // drop as items.
        if (body.age > 600 || (body.age > 100 && (body.position.y <= -64 || body.position.y > 320)))
        {
            if (MinecraftCommandRules.GetBool("entity_drops")) Drop(body.blockId, point);
            return true;
        }
        body.velocity = body.velocity * 0.9800000190734863;
        return false;
    }
    public static DBox Bounds(DVec feet) { const double r = .49000000953674316; return new DBox(feet + new DVec(-r, 0, -r), feet + new DVec(r, .9800000190734863, r)); }
    // Damage: max(0, ceil(distance - 1)) times the falling block's
    // damagePerDistance, floored and capped at 40 HP.
    public static float FallDamage(double distance, float perDistance)
    { return Mathf.Min(40, Mathf.Floor(Mathf.Max(0, (float)Math.Ceiling(distance - 1)) * perDistance)); }
    /// <summary>
    /// Example: an anvil falling 5.3 blocks deals ceil(4.3)=5 times 2 = 10. Falling 22 blocks gives
    /// 42, capped at 40.
    /// </summary>
    private void ApplyFallDamage(Body body)
    {
        float ordinary = FallDamage(body.fallDistance, body.damagePerDistance);
        if (ordinary <= 0) return;
        string type = body.rule.kind == "anvil" ? "minecraft:falling_anvil" : "minecraft:falling_stalactite";
        DBox bounds = Bounds(body.position);
        // The player is hit only when not creative or spectator, alive, and overlapping the
        // block's box.
        if (!manager.isCreative && !manager.isSpectator && !stats.IsDead && motor.Simulation != null &&
            bounds.Intersects(motor.Simulation.Bounds))
        {
            MinecraftDeathMessageContext.Record(type); stats.DamageByType(ordinary, type, motor.ToWorld(body.position));
        }
        // Iterates a snapshot array, so changes to All during damage don't disturb the loop.
        foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All.ToArray())
        {
            if (npc == null || !npc.IsAvailable) continue;
            Bounds world = npc.BodyBounds;
            DBox target = new DBox(motor.ToBlocks(world.min), motor.ToBlocks(world.max));
            if (bounds.Intersects(target)) npc.DamageByType(ordinary, motor.ToWorld(body.position), type);
        }
        // Wear chance grows with distance: falling 4 blocks gives .05 + 3×.05 = .20. A worn anvil
        // steps to chipped, then damaged, and a damaged one is destroyed without placing or
        // dropping.
        if (body.rule.kind == "anvil" && UnityEngine.Random.value < .05f + (float)Math.Ceiling(body.fallDistance - 1) * .05f)
        {
            if (body.blockId == "minecraft:anvil") body.blockId = "minecraft:chipped_anvil";
            else if (body.blockId == "minecraft:chipped_anvil") body.blockId = "minecraft:damaged_anvil";
            else body.cancelDrop = true;
        }
    }
    private bool TouchesWater(Vector3Int cell)
    {
        // Checks the cell, above and the four sides, but not below. Water counts if it is a water
        // block, a waterlogged state, or a water volume containing the cell centre.
        foreach (Vector3Int delta in new[] { Vector3Int.zero, Vector3Int.up, Vector3Int.left, Vector3Int.right, Vector3Int.forward, Vector3Int.back })
        {
            MinecraftPlacedBlock block = world.BlockAt(cell + delta);
            if (block != null && (block.blockId == "minecraft:water" || Value(block.state, "waterlogged", "false") == "true")) return true;
            Vector3 center = MinecraftBlockWorld.CellOrigin(cell + delta) + Vector3.one * 2.5f / 2f;
            foreach (MinecraftEnvironmentVolume v in MinecraftEnvironmentVolume.Active)
                if (v != null && v.kind == MinecraftEnvironmentVolume.Kind.Water && v.Volume.bounds.Contains(center)) return true;
        }
        return false;
    }
    private static bool WaterAlong(Vector3 start, Vector3 end)
    {
        Vector3 delta = end - start;
        foreach (MinecraftEnvironmentVolume volume in MinecraftEnvironmentVolume.Active)
        {
            if (volume == null || volume.kind != MinecraftEnvironmentVolume.Kind.Water) continue;
            Bounds bounds = volume.Volume.bounds;
            if (bounds.Contains(end)) return true;
            // The ray test counts only hits within the step's length, and is skipped for a
            // zero-length step.
            if (delta.sqrMagnitude > 0 && bounds.IntersectRay(new Ray(start, delta.normalized), out float distance) && distance <= delta.magnitude)
                return true;
        }
        return false;
    }
    /// <summary>
    /// Spawns a single item of the block's id.
    /// </summary>
    private void Drop(string id, Vector3 position) { MinecraftDroppedItem.SpawnAt(inventory, new MinecraftItemStack(id, 1), position, 10); }
    private static string Value(Dictionary<string, string> state, string key, string fallback) { string v; return state != null && state.TryGetValue(key, out v) ? v : fallback; }
    /// <summary>
    /// Missing or non-numeric values give the fallback.
    /// </summary>
    private static int StateInt(Dictionary<string, string> state, string key, int fallback)
    { int value; return int.TryParse(Value(state, key, ""), out value) ? value : fallback; }
    /// <summary>
    /// b must be non-null. A null a always counts as different, which forces a state update.
    /// </summary>
    private static bool StatesEqual(Dictionary<string, string> a, Dictionary<string, string> b)
    { return a != null && a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out string v) && v == p.Value); }
}
