/*
 * Simulates water and lava over the placed-block world. The world's Changed event queues cells
 * into the flow and bubble-column schedules. Each Tick drains the due entries, recomputes each
 * level with NewLiquid, spreads the fluid through Spread, SpreadSides and Slope, and writes the
 * results through Set, which also turns lava and water contact into solid blocks. Scene geometry
 * that is not a placed block is probed with physics overlap and ray queries, and those results are
 * cached only while a Tick runs. The same cell readers serve bucket use, player and NPC fluid
 * sampling, ray tests and random lava fire ticks, all of which do nothing until EnterMode sets the
 * active flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

public sealed class MinecraftFluids : MonoBehaviour
{
    /// <summary>
    /// Number of random cells tried in each indexed lava section per Tick; zero or less turns
    /// RandomTicks off.
    /// </summary>
    public int RandomTickSpeed = 3;
    /// <summary>
    /// Horizontal distance from the player simulation beyond which RandomTickLava does nothing; a
    /// negative value skips the distance check.
    /// </summary>
    public int FireSpreadRadius = 128;

    /// <summary>
    /// Per-block flags read from JSON: forceSolidOn and forceSolidOff override IsSourceSolid's
    /// shape test, dynamicShape counts as solid, and ignitedByLava marks blocks that lava can set
    /// on fire.
    /// </summary>
    [Serializable] public sealed class Properties
    {
        public string id;
        public bool forceSolidOn;
        public bool forceSolidOff;
        public bool ignitedByLava;
        public bool dynamicShape;
    }
    /// <summary>
    /// JsonUtility needs an object at the root, so the array is wrapped in this holder.
    /// </summary>
    [Serializable] private sealed class PropertyFile { public Properties[] blocks; }

    /// <summary>
    /// Filled lazily by Property and static, so every instance shares one loaded table.
    /// </summary>
    private static Dictionary<string, Properties> properties;
    private static readonly Vector3Int[] horizontal = { Vector3Int.back, Vector3Int.right, Vector3Int.forward, Vector3Int.left };
    private static readonly Vector3Int[] six = { Vector3Int.up, Vector3Int.down, Vector3Int.back, Vector3Int.right, Vector3Int.forward, Vector3Int.left };
    private MinecraftIntegrationManager manager;
    private MinecraftBlockWorld world;
    private MinecraftPlayerController motor;
    private MinecraftPistons pistons;
    /// <summary>
    /// Cell to the tick number when its flow update is due; Schedule keeps only the earliest due
    /// tick per cell.
    /// </summary>
    private readonly Dictionary<Vector3Int, int> scheduled = new Dictionary<Vector3Int, int>();
    /// <summary>
    /// Cell to the due tick for a bubble column rebuild, with the same earliest-wins rule, filled
    /// by ScheduleColumn.
    /// </summary>
    private readonly Dictionary<Vector3Int, int> columns = new Dictionary<Vector3Int, int>();
    /// <summary>
    /// Cells whose fluid mesh must be refreshed on the next Tick, filled by Changed.
    /// </summary>
    private readonly HashSet<Vector3Int> visuals = new HashSet<Vector3Int>();
    /// <summary>
    /// Remaining air per NPC; an NPC with no entry starts at 300.
    /// </summary>
    private readonly Dictionary<MinecraftNpcHealth, int> npcAir = new Dictionary<MinecraftNpcHealth, int>();
    /// <summary>
    /// These three caches hold native physics answers only while cachingNative is true, and Tick
    /// clears them before each use, so a result is never reused across ticks.
    /// </summary>
    private readonly Dictionary<Vector3Int, bool> nativeEmpty = new Dictionary<Vector3Int, bool>();
    private readonly Dictionary<FaceQuery, bool> nativeFaces = new Dictionary<FaceQuery, bool>();
    private readonly Dictionary<Collider, bool> nativeColliderKinds = new Dictionary<Collider, bool>();
    /// <summary>
    /// Cells holding a lava block, with per-section counts in lavaSections; UpdateLavaIndex keeps
    /// the two in step so RandomTicks only visits sections that contain lava.
    /// </summary>
    private readonly HashSet<Vector3Int> lavaCells = new HashSet<Vector3Int>();
    private readonly Dictionary<Vector3Int, int> lavaSections = new Dictionary<Vector3Int, int>();
    /// <summary>
    /// Reusable work lists: Tick copies due keys into them before acting, because acting changes
    /// the world, fires Changed and edits the source collections.
    /// </summary>
    private readonly List<Vector3Int> visualWork = new List<Vector3Int>();
    private readonly List<Vector3Int> columnWork = new List<Vector3Int>();
    private readonly List<Vector3Int> scheduledWork = new List<Vector3Int>();
    private readonly List<MinecraftNpcHealth> npcWork = new List<MinecraftNpcHealth>();
    /// <summary>
    /// Non-alloc query buffers; they are doubled whenever a query fills them completely.
    /// </summary>
    private Collider[] overlapBuffer = new Collider[32];
    private RaycastHit[] rayBuffer = new RaycastHit[32];
    private bool cachingNative;
    private int ticks;
    private bool active;
    private bool subscribed;

    /// <summary>
    /// A null kind means no fluid. Level 0 is a source, 1 to 7 are flowing, and 8 or more is
    /// falling. Sources and falling fluid count as amount 8, otherwise amount is 8 - level, so
    /// level 3 gives amount 5 and OwnHeight 5/9.
    /// </summary>
    public struct Cell
    {
        public string kind;
        public int level;
        public bool Empty => kind == null;
        public bool Source => !Empty && level == 0;
        public bool Falling => level >= 8;
        public int Amount => Empty ? 0 : Source || Falling ? 8 : 8 - level;
        public float OwnHeight => Amount / 9f;
    }

    public static bool IsFluid(string id) => id == "minecraft:water" || id == "minecraft:lava" || id == "minecraft:bubble_column";
    /// <summary>
    /// Ticks between flow updates: 30 for lava, 5 for anything else.
    /// </summary>
    public static int TickDelay(string kind) => kind == "minecraft:lava" ? 30 : 5;
    /// <summary>
    /// Amount lost per horizontal step. Water from a source goes 8, 7, 6 … 1 (levels 1 to 7); lava
    /// goes 8, 6, 4, 2 (levels 2, 4, 6) and then stops.
    /// </summary>
    public static int DropOff(string kind) => kind == "minecraft:lava" ? 2 : 1;
    /// <summary>
    /// Deepest recursion Slope may use when searching for a drop: 2 steps for lava, 4 for others.
    /// </summary>
    public static int SlopeDistance(string kind) => kind == "minecraft:lava" ? 2 : 4;
    /// <summary>
    /// Loads the table on first call; a missing resource leaves it empty. An unknown id gets a new
    /// all-false Properties each call, and that object is not stored.
    /// </summary>
    public static Properties Property(string id)
    {
        if (properties == null)
        {
            properties = new Dictionary<string, Properties>();
            TextAsset json = Resources.Load<TextAsset>("MinecraftData/fluids26_3");
            if (json != null) foreach (Properties value in JsonUtility.FromJson<PropertyFile>(json.text).blocks) properties[value.id] = value;
        }
        return properties.TryGetValue(id, out Properties result) ? result : new Properties { id = id };
    }
    /// <summary>
    /// Decides whether the block under a cell can support source conversion in NewLiquid. Property
    /// overrides win in order, then the merged collision bounds decide.
    /// </summary>
    public static bool IsSourceSolid(string id, Dictionary<string, string> state = null)
    {
        Properties p = Property(id);
        if (p.forceSolidOn) return true;
        if (p.forceSolidOff) return false;
        if (p.dynamicShape) return true;
        var boxes = MinecraftBlockCatalog.GetCollisionBoxes(id, state);
        if (boxes.Count == 0) return false;
        // Merges all collision boxes into one bounds. It is solid if the average edge is at least
        // 0.7291666… or it is full height, so a size of (1, 0.5, 1) averages 0.833 and counts as
        // solid.
        Bounds bounds = boxes[0];
        for (int i = 1; i < boxes.Count; i++) bounds.Encapsulate(boxes[i]);
        double average = ((double)bounds.size.x + bounds.size.y + bounds.size.z) / 3d;
        return average >= 0.7291666666666666 || bounds.size.y >= 1f;
    }
    public bool EyesInBubbleColumn { get; private set; }
    /// <summary>
    /// Running count of physics casts; the LastTick values below are per-Tick differences set in
    /// Tick's finally block.
    /// </summary>
    public int NativePhysicsQueries { get; private set; }
    public int LastTickNativePhysicsQueries { get; private set; }
    public int NativeQueryCacheHits { get; private set; }
    public int LastTickNativeQueryCacheHits { get; private set; }
    public double LastTickMilliseconds { get; private set; }
    public int LavaSectionCount => lavaSections.Count;

    /// <summary>
    /// Resolve can be called repeatedly: it fills only missing references and subscribes to
    /// world.Changed at most once.
    /// </summary>
    private void Awake() => Resolve();
    private void Resolve()
    {
        if (manager == null) manager = GetComponent<MinecraftIntegrationManager>();
        if (world == null) world = GetComponent<MinecraftBlockWorld>();
        if (motor == null) motor = GetComponent<MinecraftPlayerController>();
        if (pistons == null) pistons = GetComponent<MinecraftPistons>();
        if (world != null && !subscribed) { world.Changed += Changed; subscribed = true; }
    }
    private void OnDestroy() { if (subscribed && world != null) world.Changed -= Changed; }
    /// <summary>
    /// Rebuilds the lava index from scratch and replays Changed for every block that reads as
    /// fluid, which schedules those cells and their neighbours.
    /// </summary>
    public void EnterMode()
    {
        Resolve();
        active = true;
        lavaCells.Clear();
        lavaSections.Clear();
        // Changed re-adds each lava cell to the index that was just cleared.
        foreach (MinecraftPlacedBlock block in world.PlacedBlocks) if (!At(block.cell).Empty) Changed(block.cell);
    }
    public void ExitMode() { active = false; EyesInBubbleColumn = false; }
    public int FluidCount => world == null ? 0 : world.PlacedBlocks.Count(b => !At(b.cell).Empty);

    /// <summary>
    /// Reads the fluid in a cell. A block moved by a piston reads as empty. Bubble columns and
    /// waterlogged blocks read as water sources (level 0). A fluid block's level comes from its
    /// "level" state, where an unparseable value becomes 0 and the result is clamped to 0..15.
    /// </summary>
    public Cell At(Vector3Int cell)
    {
        MinecraftPlacedBlock block = world != null ? world.BlockAt(cell) : null;
        if (block == null) return default;
        if (pistons != null && pistons.IsMoving(block)) return default;
        if (block.blockId == "minecraft:bubble_column") return new Cell { kind = "minecraft:water" };
        if (IsFluid(block.blockId)) return new Cell { kind = block.blockId, level = Mathf.Clamp(int.TryParse(MinecraftBlockConnections.Value(block.state, "level", "0"), out int value) ? value : 0, 0, 15) };
        if (MinecraftBlockConnections.Value(block.state, "waterlogged", "") == "true") return new Cell { kind = "minecraft:water" };
        return default;
    }
    /// <summary>
    /// Fluid with the same kind directly above fills its cell completely. For example, level 2
    /// water under more water returns 1, and on its own it returns 6/9.
    /// </summary>
    public float Height(Vector3Int cell)
    {
        Cell fluid = At(cell);
        return fluid.Empty || At(cell + Vector3Int.up).kind != fluid.kind ? fluid.OwnHeight : 1f;
    }
    /// <summary>
    /// Reacts to any block change. It updates the lava index, schedules the cell and its six
    /// neighbours with their kind's default delay (Schedule skips cells without fluid), queues
    /// bubble column checks, and marks the 3×3 area at this layer and the layer below, plus the
    /// cell above, for visual refresh.
    /// </summary>
    private void Changed(Vector3Int cell)
    {
        UpdateLavaIndex(cell);
        Schedule(cell, -1);
        foreach (Vector3Int d in six) Schedule(cell + d, -1);
        ScheduleColumn(cell);
        foreach (Vector3Int d in six) ScheduleColumn(cell + d);
        for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++) { visuals.Add(cell + new Vector3Int(x, 0, z)); visuals.Add(cell + new Vector3Int(x, -1, z)); }
        visuals.Add(cell + Vector3Int.up);
    }
    private void UpdateLavaIndex(Vector3Int cell)
    {
        bool lava = world.BlockAt(cell)?.blockId == "minecraft:lava";
        // An arithmetic shift floors negative coordinates, so x = -1 goes to section -1, which
        // covers -16..-1.
        Vector3Int section = new Vector3Int(cell.x >> 4, cell.y >> 4, cell.z >> 4);
        // Add and Remove return false when the index already matches, so repeated Changed calls
        // never count a cell twice.
        if (lava && lavaCells.Add(cell))
        {
            lavaSections.TryGetValue(section, out int count);
            lavaSections[section] = count + 1;
        }
        else if (!lava && lavaCells.Remove(cell))
        {
            int remaining = lavaSections[section] - 1;
            // An empty section is dropped so RandomTicks stops picking cells in it.
            if (remaining == 0) lavaSections.Remove(section);
            else lavaSections[section] = remaining;
        }
    }
    /// <summary>
    /// A negative delay uses the kind's TickDelay. If a cell is already due at tick 40 and a new
    /// request says 35, the entry becomes 35; a request for 45 is ignored.
    /// </summary>
    private void Schedule(Vector3Int cell, int delay = -1)
    {
        Cell fluid = At(cell);
        if (fluid.Empty) return;
        int due = ticks + (delay < 0 ? TickDelay(fluid.kind) : delay);
        if (!scheduled.TryGetValue(cell, out int current) || due < current) scheduled[cell] = due;
    }
    private bool InWorld(Vector3Int cell) => cell.y >= -64 && cell.y < 320 && cell.x >= -30000000 && cell.x < 30000000 && cell.z >= -30000000 && cell.z < 30000000;
    /// <summary>
    /// Whether fluid may enter a cell. With no placed block it depends on native geometry. A
    /// waterloggable block accepts only water, and only if it is not already waterlogged and is not
    /// a double slab-type state. Any other block must be tagged washed_away_by_fluids.
    /// </summary>
    private bool CanHold(Vector3Int cell, string kind)
    {
        if (!InWorld(cell)) return false;
        MinecraftPlacedBlock block = world.BlockAt(cell);
        if (block == null) return NativeCellEmpty(cell);
        if (block.state.ContainsKey("waterlogged")) return kind == "minecraft:water" && MinecraftBlockConnections.Value(block.state, "waterlogged", "") != "true" && MinecraftBlockConnections.Value(block.state, "type", "") != "double";
        return MinecraftBlockCatalog.HasTag(block.blockId, "washed_away_by_fluids");
    }
    /// <summary>
    /// A move into a same-kind source is refused when rejectSource is set. A cell that cannot hold
    /// the fluid is still allowed if it already contains flowing fluid of the same kind, so levels
    /// can be updated in place. The wall test comes last.
    /// </summary>
    private bool Pass(Vector3Int from, Vector3Int to, string kind, bool rejectSource = true)
    {
        Cell target = At(to);
        if (rejectSource && target.kind == kind && target.Source) return false;
        if (!CanHold(to, kind) && (target.kind != kind || target.Source)) return false;
        return WallPass(from, to);
    }
    /// <summary>
    /// First checks merged face occlusion between the two placed blocks, then casts a ray for
    /// native colliders between the cell centres.
    /// </summary>
    private bool WallPass(Vector3Int from, Vector3Int to)
    {
        Vector3Int direction = to - from;
        if (MinecraftBlockConnections.MergedFaceOccludes(world.BlockAt(from), world.BlockAt(to), direction)) return false;
        FaceQuery query = new FaceQuery { from = from, to = to };
        if (cachingNative && nativeFaces.TryGetValue(query, out bool cached))
        {
            NativeQueryCacheHits++;
            return cached;
        }
        // The origin is the centre of the 2.5-unit cell at from, and 2.5 units of length reach the
        // centre of a neighbouring cell.
        Vector3 origin = MinecraftBlockWorld.CellOrigin(from) + Vector3.one * 1.25f;
        int hits;
        while (true)
        {
            NativePhysicsQueries++;
            hits = Physics.RaycastNonAlloc(origin, direction, rayBuffer, 2.5f, ~0, QueryTriggerInteraction.Ignore);
            // A full buffer may mean hits were cut off, so the buffer is doubled and the cast
            // repeated.
            if (hits < rayBuffer.Length) break;
            Array.Resize(ref rayBuffer, rayBuffer.Length * 2);
        }
        bool passes = true;
        for (int i = 0; i < hits; i++)
        {
            if (IsNative(rayBuffer[i].collider)) { passes = false; break; }
        }
        // The key is the ordered pair, so from→to and to→from are cached separately.
        if (cachingNative) nativeFaces[query] = passes;
        return passes;
    }
    /// <summary>
    /// A collider counts as native when it belongs to no placed block, no NPC and not the player.
    /// Hits on this cache are not added to NativeQueryCacheHits.
    /// </summary>
    private bool IsNative(Collider collider)
    {
        if (cachingNative && nativeColliderKinds.TryGetValue(collider, out bool cached)) return cached;
        bool native = collider.GetComponentInParent<MinecraftPlacedBlock>() == null && collider.GetComponentInParent<MinecraftNpcHealth>() == null && !motor.IsSelf(collider);
        if (cachingNative) nativeColliderKinds[collider] = native;
        return native;
    }
    /// <summary>
    /// Tests whether a cell is free of native colliders using a box centred in the cell. Its
    /// half-extent is 2.5 × 0.499, so it is 2.495 wide, and colliders that only touch a shared face
    /// of a neighbouring cell are not caught.
    /// </summary>
    private bool NativeCellEmpty(Vector3Int cell)
    {
        if (cachingNative && nativeEmpty.TryGetValue(cell, out bool cached))
        {
            NativeQueryCacheHits++;
            return cached;
        }
        const float size = 2.5f;
        int count;
        while (true)
        {
            NativePhysicsQueries++;
            count = Physics.OverlapBoxNonAlloc(MinecraftBlockWorld.CellOrigin(cell) + Vector3.one * (size * 0.5f), Vector3.one * (size * 0.499f), overlapBuffer, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            if (count < overlapBuffer.Length) break;
            Array.Resize(ref overlapBuffer, overlapBuffer.Length * 2);
        }
        bool empty = true;
        for (int i = 0; i < count; i++) if (IsNative(overlapBuffer[i])) { empty = false; break; }
        if (cachingNative) nativeEmpty[cell] = empty;
        return empty;
    }
    /// <summary>
    /// A cell has a hole under it when the wall test downward passes and the cell below already
    /// holds the same kind or could hold it.
    /// </summary>
    private bool Hole(Vector3Int cell, string kind)
    {
        Vector3Int below = cell + Vector3Int.down;
        return WallPass(cell, below) && (At(below).kind == kind || CanHold(below, kind));
    }
    private int Sources(Vector3Int cell, string kind) => horizontal.Count(d => { Cell c = At(cell + d); return c.kind == kind && c.Source; });

    /// <summary>
    /// Computes what a cell should hold from its surroundings. It takes the largest amount among
    /// same-kind horizontal neighbours reachable through walls, so neighbours with amounts 6 and 4
    /// give amount 5 for water (level 3). Lava next to only amount 2 gets 0 and the result is
    /// empty.
    /// </summary>
    private Cell NewLiquid(Vector3Int cell, string kind)
    {
        int best = 0; int sources = 0;
        foreach (Vector3Int d in horizontal)
        {
            Cell neighbour = At(cell + d);
            if (neighbour.kind == kind && WallPass(cell, cell + d)) { best = Math.Max(best, neighbour.Amount); if (neighbour.Source) sources++; }
        }
        // Source forming is controlled by a separate game rule for each kind.
        bool convert = MinecraftCommandRules.GetBool(kind == "minecraft:water" ? "water_source_conversion" : "lava_source_conversion");
        if (sources >= 2 && convert)
        {
            MinecraftPlacedBlock below = world.BlockAt(cell + Vector3Int.down);
            Cell belowFluid = At(cell + Vector3Int.down);
            // Support below: a placed block is judged by IsSourceSolid. With no placed block,
            // native geometry or a wall blocking the way down counts. Otherwise a same-kind source
            // below is needed.
            if ((below != null ? IsSourceSolid(below.blockId, below.state) : !NativeCellEmpty(cell + Vector3Int.down) || !WallPass(cell, cell + Vector3Int.down)) || (belowFluid.kind == kind && belowFluid.Source)) return new Cell { kind = kind, level = 0 };
        }
        // Same-kind fluid above makes this cell falling (level 8), ahead of any horizontal result;
        // its amount of 8 then feeds sideways neighbours as 7 for water.
        if (At(cell + Vector3Int.up).kind == kind && WallPass(cell, cell + Vector3Int.up)) return new Cell { kind = kind, level = 8 };
        int amount = best - DropOff(kind);
        return amount > 0 ? new Cell { kind = kind, level = 8 - amount } : default;
    }
    /// <summary>
    /// Returns without advancing the tick counter when inactive, out of mode or paused. The order
    /// is: bubble columns, flow updates, visuals, animation, NPCs, then random lava ticks. The
    /// finally block turns caching off and records statistics even if a step throws.
    /// </summary>
    public void Tick()
    {
        if (!active || !manager.isMinecraftMode || manager.WorldPaused) return;
        ticks++;
        long measureStarted = Stopwatch.GetTimestamp();
        int queryBase = NativePhysicsQueries, cacheBase = NativeQueryCacheHits;
        nativeEmpty.Clear();
        nativeFaces.Clear();
        nativeColliderKinds.Clear();
        cachingNative = true;
        try
        {
            columnWork.Clear();
            // Due keys are collected first because UpdateColumn edits the world, which fires
            // Changed and writes into columns during the loop.
            if (columns.Count > 0) foreach (KeyValuePair<Vector3Int, int> entry in columns) if (entry.Value <= ticks) columnWork.Add(entry.Key);
            foreach (Vector3Int cell in columnWork) { columns.Remove(cell); UpdateColumn(cell); }
            scheduledWork.Clear();
            if (scheduled.Count > 0) foreach (KeyValuePair<Vector3Int, int> entry in scheduled)
            {
                if (entry.Value > ticks) continue;
                scheduledWork.Add(entry.Key);
                // At most 65536 cells run per Tick; any beyond that stay in scheduled for a later
                // tick.
                if (scheduledWork.Count >= 65536) break;
            }
            foreach (Vector3Int cell in scheduledWork)
            {
                // The entry is removed before work starts, so changes made while processing this
                // cell can schedule it again.
                scheduled.Remove(cell);
                Vector3Int position = cell;
                Cell fluid = At(position);
                // MixLava may have turned the lava into a solid block, which ends this cell's
                // update.
                if (fluid.Empty || MixLava(position)) continue;
                if (!fluid.Source)
                {
                    Cell next = NewLiquid(position, fluid.kind);
                    // With nothing feeding it, the flowing fluid block is removed.
                    if (next.Empty)
                    {
                        MinecraftPlacedBlock old = world.BlockAt(position);
                        if (old != null && IsFluid(old.blockId)) world.RemoveForPriming(old, true, true);
                        continue;
                    }
                    if (next.level != fluid.level)
                    {
                        int delay = TickDelay(fluid.kind);
                        // When lava rises in height while neither old nor new state is falling,
                        // Range(0, 4) returns a nonzero value three times in four, and the delay
                        // becomes 4 × 30 = 120 ticks.
                        if (fluid.kind == "minecraft:lava" && !fluid.Falling && !next.Falling && next.OwnHeight > fluid.OwnHeight && UnityEngine.Random.Range(0, 4) != 0) delay *= 4;
                        Set(position, next, false);
                        // Plain assignment rather than Schedule, so this delay replaces the
                        // shorter default entry that Set's Changed event just added.
                        scheduled[position] = ticks + delay;
                        fluid = next;
                    }
                }
                Spread(position, fluid);
            }
            visualWork.Clear();
            // The set is copied and cleared first, so cells marked during refresh are kept for the
            // next Tick.
            foreach (Vector3Int cell in visuals) visualWork.Add(cell);
            visuals.Clear();
            bool transformsChanged = false;
            foreach (Vector3Int cell in visualWork)
            {
                MinecraftPlacedBlock owner = world.BlockAt(cell);
                if (owner == null || At(cell).Empty) continue;
                MinecraftFluidVisual visual = owner.GetComponentInChildren<MinecraftFluidVisual>();
                if (visual != null) transformsChanged |= visual.Refresh(this, false);
            }
            // Lets the physics queries that follow see colliders moved by visual refreshes.
            if (transformsChanged) Physics.SyncTransforms();
            MinecraftFluidVisual.Animate(ticks);
            TickNpcs();
            RandomTicks();
        }
        finally
        {
            cachingNative = false;
            LastTickNativePhysicsQueries = NativePhysicsQueries - queryBase;
            LastTickNativeQueryCacheHits = NativeQueryCacheHits - cacheBase;
            LastTickMilliseconds = (Stopwatch.GetTimestamp() - measureStarted) * 1000d / Stopwatch.Frequency;
        }
    }
    /// <summary>
    /// Falling takes priority. When fluid moves down, it spreads sideways only if it has three or
    /// more horizontal source neighbours. Flowing fluid above a hole does not spread sideways at
    /// all; sources still do.
    /// </summary>
    private void Spread(Vector3Int cell, Cell fluid)
    {
        Vector3Int below = cell + Vector3Int.down;
        if (Pass(cell, below, fluid.kind) && CanReplace(At(below), fluid.kind, Vector3Int.down))
        {
            Cell falling = NewLiquid(below, fluid.kind);
            if (!falling.Empty && Set(below, falling, false)) { if (Sources(cell, fluid.kind) >= 3) SpreadSides(cell, fluid); return; }
        }
        if (!fluid.Source && Hole(cell, fluid.kind)) return;
        SpreadSides(cell, fluid);
    }
    /// <summary>
    /// Whether an incoming fluid may overwrite what a cell holds. Water can only be entered from
    /// above. Other fluids yield only to water, and only when their height is at least 4/9: lava at
    /// level 2 (amount 6) qualifies, lava at level 6 (amount 2) does not. Set then turns the
    /// contact into a block.
    /// </summary>
    private static bool CanReplace(Cell existing, string kind, Vector3Int direction)
    {
        if (existing.Empty) return true;
        if (existing.kind == kind) return !existing.Source;
        if (existing.kind == "minecraft:water") return direction == Vector3Int.down;
        return kind == "minecraft:water" && existing.OwnHeight >= 4f / 9f;
    }
    /// <summary>
    /// Stops when the next amount would be zero or less, for example water at level 7. Otherwise it
    /// measures each open side's distance to the nearest drop (0 if directly under it, else Slope)
    /// and flows only toward the nearest, with all ties taking fluid.
    /// </summary>
    private void SpreadSides(Vector3Int cell, Cell fluid)
    {
        if (!fluid.Falling && fluid.Amount - DropOff(fluid.kind) <= 0) return;
        int best = 1000; var paths = new List<KeyValuePair<Vector3Int, Cell>>();
        foreach (Vector3Int d in horizontal)
        {
            Vector3Int into = cell + d;
            if (!Pass(cell, into, fluid.kind)) continue;
            Cell next = NewLiquid(into, fluid.kind);
            if (next.Empty) continue;
            int distance = Hole(into, fluid.kind) ? 0 : Slope(into, fluid.kind, 1, -d);
            // A shorter distance discards earlier candidates: distances 3, 1, 1, 1000 leave the
            // two sides at distance 1.
            if (distance < best) paths.Clear();
            if (distance <= best)
            {
                if (CanReplace(At(into), fluid.kind, d)) paths.Add(new KeyValuePair<Vector3Int, Cell>(into, next));
                // best is updated even when CanReplace rejects the side, so a blocked nearer drop
                // still suppresses farther paths.
                best = distance;
            }
        }
        foreach (var path in paths) Set(path.Key, path.Value, false);
    }
    /// <summary>
    /// Depth-first search over horizontal moves that never steps straight back. It returns the step
    /// count at which a drop is found, or 1000 if none appears within SlopeDistance steps.
    /// </summary>
    private int Slope(Vector3Int cell, string kind, int pass, Vector3Int from)
    {
        int best = 1000;
        foreach (Vector3Int d in horizontal)
        {
            if (d == from || !Pass(cell, cell + d, kind)) continue;
            // A drop next to this depth is the smallest value this branch can give, so the search
            // returns at once.
            if (Hole(cell + d, kind)) return pass;
            if (pass < SlopeDistance(kind)) best = Math.Min(best, Slope(cell + d, kind, pass + 1, -d));
        }
        return best;
    }
    /// <summary>
    /// Writes a fluid into a cell and reports whether the world now matches. A bucket may replace
    /// blocks that CanHold rejects. Contact reactions come first, then waterlogging, then level
    /// edits of the same fluid block, then replacement and placement.
    /// </summary>
    private bool Set(Vector3Int cell, Cell fluid, bool bucket)
    {
        MinecraftPlacedBlock old = world.BlockAt(cell);
        Cell current = At(cell);
        // current comes from At, so a waterlogged block counts as water here and lava meeting it
        // becomes stone in its place.
        if (fluid.kind == "minecraft:lava" && current.kind == "minecraft:water") return Solidify(cell, "minecraft:stone");
        if (fluid.kind == "minecraft:water" && current.kind == "minecraft:lava") return Solidify(cell, current.Source ? "minecraft:obsidian" : "minecraft:cobblestone");
        if (old != null && old.state.ContainsKey("waterlogged") && !IsFluid(old.blockId))
        {
            if (fluid.kind != "minecraft:water" || MinecraftBlockConnections.Value(old.state, "type", "") == "double") return false;
            Dictionary<string, string> state = new Dictionary<string, string>(old.state);
            state["waterlogged"] = "true";
            // A block that gets waterlogged is also switched off through its "lit" state.
            if (state.ContainsKey("lit")) state["lit"] = "false";
            return world.UpdatePlacedState(old, state, true);
        }
        // An unchanged level returns true without touching the world.
        if (old != null && old.blockId == fluid.kind)
        {
            if (current.level == fluid.level) return true;
            Dictionary<string, string> state = new Dictionary<string, string>(old.state);
            state["level"] = fluid.level.ToString();
            return world.UpdatePlacedState(old, state, true);
        }
        if (old != null)
        {
            if (!CanHold(cell, fluid.kind) && !bucket) return false;
            // Displaced non-fluid blocks drop items only when the block_drops rule is on, and only
            // for water or buckets.
            if (!IsFluid(old.blockId) && MinecraftCommandRules.GetBool("block_drops") && (fluid.kind == "minecraft:water" || bucket))
                foreach (MinecraftItemStack stack in MinecraftBlockCatalog.GetDrops(old.blockId, new MinecraftItemStack(), old.state))
                    MinecraftDroppedItem.SpawnAt(GetComponent<MinecraftInventory>(), stack, old.transform.position, 10);
            world.RemoveForPriming(old, true, true);
        }
        bool changed = world.PlaceFromFalling(cell, fluid.kind, new Dictionary<string, string> { ["level"] = fluid.level.ToString() });
        // A newly placed fluid may now touch its opposite, so this cell and all six neighbours are
        // checked for mixing.
        if (changed) MixAround(cell);
        return changed;
    }
    private bool Solidify(Vector3Int cell, string block)
    {
        MinecraftPlacedBlock old = world.BlockAt(cell);
        if (old != null) world.RemoveForPriming(old, true, true);
        bool placed = world.PlaceFromFalling(cell, block);
        if (placed) MinecraftAudio.PlayAt("block.lava.extinguish", MinecraftBlockWorld.CellOrigin(cell));
        return placed;
    }
    /// <summary>
    /// Lava touching water on a side or from above solidifies (obsidian from a source, else
    /// cobblestone); water below does not count. Lava standing on soul soil beside blue ice becomes
    /// basalt.
    /// </summary>
    private bool MixLava(Vector3Int cell)
    {
        Cell fluid = At(cell); if (fluid.kind != "minecraft:lava") return false;
        foreach (Vector3Int d in horizontal.Concat(new[] { Vector3Int.up }))
        {
            if (At(cell + d).kind == "minecraft:water") return Solidify(cell, fluid.Source ? "minecraft:obsidian" : "minecraft:cobblestone");
            if (world.BlockAt(cell + Vector3Int.down)?.blockId == "minecraft:soul_soil" && world.BlockAt(cell + d)?.blockId == "minecraft:blue_ice") return Solidify(cell, "minecraft:basalt");
        }
        return false;
    }
    private void MixAround(Vector3Int cell) { MixLava(cell); foreach (Vector3Int d in six) MixLava(cell + d); }
    /// <summary>
    /// Places a source as a bucket would. A solid, non-replaceable block that is neither fluid nor
    /// waterloggable refuses it, and an empty cell must also be free of native geometry.
    /// </summary>
    public bool PlaceSource(Vector3Int cell, string kind)
    {
        Resolve();
        if (!active || !manager.isMinecraftMode || !IsFluid(kind) || !InWorld(cell)) return false;
        MinecraftPlacedBlock old = world.BlockAt(cell);
        if (old != null && !IsFluid(old.blockId) && !old.state.ContainsKey("waterlogged") && !MinecraftBlockCatalog.Get(old.blockId).replaceable) return false;
        if (old == null && !NativeCellEmpty(cell)) return false;
        return Set(cell, new Cell { kind = kind, level = 0 }, true);
    }
    /// <summary>
    /// Removes a source: a fluid block is deleted and a waterlogged block is set back to not
    /// waterlogged. Bubble columns report water as their kind.
    /// </summary>
    public bool ScoopSource(Vector3Int cell, out string kind)
    {
        Resolve(); kind = null; Cell fluid = At(cell);
        if (!active || !fluid.Source) return false;
        MinecraftPlacedBlock old = world.BlockAt(cell);
        if (old == null) return false;
        kind = fluid.kind;
        if (IsFluid(old.blockId)) world.RemoveForPriming(old, true, true);
        else { var state = new Dictionary<string, string>(old.state); state["waterlogged"] = "false"; world.UpdatePlacedState(old, state, true); }
        return true;
    }
    /// <summary>
    /// Walks the ray's hits nearest first, skipping the player, NPCs and triggers not owned by a
    /// placed block. An empty bucket takes the first fluid source hit; if the first non-fluid hit
    /// is not a waterlogged block, it gives up. A filled bucket passes over fluids and fluid
    /// volumes and places at the first solid hit.
    /// </summary>
    public bool TryUseBucket(int slot)
    {
        Resolve();
        if (!active || manager.InputBlocked || manager.isSpectator || manager.isAdventure) return false;
        MinecraftInventory inventory = GetComponent<MinecraftInventory>();
        string held = inventory.GetSlot(slot).id;
        if (GetComponent<MinecraftBlockWorld>().TryPowderSnowBucket(slot)) return true;
        bool empty = held == "minecraft:bucket";
        string kind = held == "minecraft:water_bucket" ? "minecraft:water" : held == "minecraft:lava_bucket" ? "minecraft:lava" : null;
        if (!empty && kind == null) return false;
        Ray ray = manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay();
        float range = GetComponent<MinecraftBlockWorld>().EffectiveInteractionRange * 2.5f;
        foreach (RaycastHit hit in Physics.RaycastAll(ray, range, ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
        {
            if (motor.IsSelf(hit.collider) || hit.collider.GetComponentInParent<MinecraftNpcHealth>() != null) continue;
            MinecraftPlacedBlock owner = hit.collider.GetComponentInParent<MinecraftPlacedBlock>();
            if (hit.collider.isTrigger && owner == null) continue;
            if (owner != null && IsFluid(owner.blockId))
            {
                if (!empty) continue;
                Cell fluid = At(owner.cell);
                if (!fluid.Source) continue;
                if (!ScoopSource(owner.cell, out kind)) return false;
                FinishBucket(inventory, slot, kind == "minecraft:water" ? "minecraft:water_bucket" : "minecraft:lava_bucket", true);
                MinecraftSculk.Emit(12, hit.point);
                MinecraftAudio.PlayAt(kind == "minecraft:water" ? "item.bucket.fill" : "item.bucket.fill_lava", hit.point);
                return true;
            }
            // Only waterlogged blocks can be scooped here, so the result is always a water bucket.
            if (empty)
            {
                if (owner != null && ScoopSource(owner.cell, out kind))
                {
                    FinishBucket(inventory, slot, "minecraft:water_bucket", true);
                    MinecraftSculk.Emit(12, hit.point);
                    MinecraftAudio.PlayAt("item.bucket.fill", hit.point);
                    return true;
                }
                return false;
            }
            if (hit.collider.GetComponent<MinecraftFluidVolume>() != null) continue;
            // Water goes into the hit block itself only if it is waterloggable, not yet
            // waterlogged and the sneak key is up; otherwise it goes into the neighbouring cell.
            bool waterlogged = owner != null && kind == "minecraft:water" && owner.state.ContainsKey("waterlogged") && MinecraftBlockConnections.Value(owner.state, "waterlogged", "") != "true" && !MinecraftOptions.GetKey("sneak");
            Vector3 normal = MinecraftBlockWorld.FacingNormal(hit.normal, ray);
            Vector3Int target = waterlogged ? owner.cell : owner != null ? owner.cell + Dominant(normal) : MinecraftBlockWorld.WorldCell(hit.point + normal * 0.01f);
            // If waterlogging fails, the cell in front of the hit face is tried as a fallback.
            if (!PlaceSource(target, kind) && (!waterlogged || !PlaceSource(owner.cell + Dominant(normal), kind))) return false;
            FinishBucket(inventory, slot, "minecraft:bucket", false);
            MinecraftSculk.Emit(13, hit.point);
            MinecraftAudio.PlayAt(kind == "minecraft:water" ? "item.bucket.empty" : "item.bucket.empty_lava", hit.point);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Chooses the face axis in fixed priority y, x, z with a 0.5 threshold: a normal of (0.6, 0.3,
    /// 0.74) gives right, even though z is larger.
    /// </summary>
    private static Vector3Int Dominant(Vector3 normal) => Mathf.Abs(normal.y) > 0.5f ? (normal.y > 0 ? Vector3Int.up : Vector3Int.down) : Mathf.Abs(normal.x) > 0.5f ? (normal.x > 0 ? Vector3Int.right : Vector3Int.left) : (normal.z > 0 ? Vector3Int.forward : Vector3Int.back);
    /// <summary>
    /// In creative mode the held item stays, and a filled bucket is added only when the inventory
    /// holds none. Otherwise one item is used up, and the result takes the slot if it emptied, else
    /// goes to the inventory and is dropped if Add reports a leftover.
    /// </summary>
    private void FinishBucket(MinecraftInventory inventory, int slot, string result, bool pickup)
    {
        if (manager.isCreative)
        {
            if (pickup && !inventory.slots.Any(s => s.id == result && !s.IsEmpty)) inventory.Add(new MinecraftItemStack(result, 1));
        }
        else
        {
            inventory.Remove(slot, 1);
            if (inventory.GetSlot(slot).IsEmpty) inventory.SetSlot(slot, new MinecraftItemStack(result, 1));
            else { var leftover = new MinecraftItemStack(result, 1); if (inventory.Add(leftover) > 0) inventory.Drop(leftover); }
        }
        motor.TriggerSwing();
    }
    public Vector3 Flow(Vector3Int cell)
    {
        var vector = FlowVector(cell);
        return new Vector3((float)vector.x, (float)vector.y, (float)vector.z);
    }
    /// <summary>
    /// Sums height differences toward horizontal neighbours that are empty or of the same kind.
    /// With its own height 6/9 and a neighbour at 3/9, that axis gains +3/9 toward the neighbour.
    /// Neighbours of another kind add nothing.
    /// </summary>
    public DVec FlowVector(Vector3Int cell)
    {
        Cell fluid = At(cell); if (fluid.Empty) return default;
        DVec vector = default;
        foreach (Vector3Int d in horizontal)
        {
            Cell next = At(cell + d);
            if (next.Empty || next.kind == fluid.kind)
            {
                float difference;
                // For an empty neighbour, the same-kind fluid one cell lower decides. With own
                // height 4/9 and a source below the neighbour (8/9), the difference is 4/9 - 0 =
                // 4/9. Blocks tagged blocks_fluid_flow give 0.
                if (next.OwnHeight == 0f)
                {
                    MinecraftPlacedBlock nextBlock = world.BlockAt(cell + d);
                    Cell lowerNext = At(cell + d + Vector3Int.down);
                    difference = nextBlock != null && MinecraftBlockCatalog.HasTag(nextBlock.blockId, "blocks_fluid_flow")
                        ? 0f
                        : ((lowerNext.Empty || lowerNext.kind == fluid.kind) && lowerNext.OwnHeight > 0f ? fluid.OwnHeight - (lowerNext.OwnHeight - 8f / 9f) : 0f);
                }
                else difference = fluid.OwnHeight - next.OwnHeight;
                vector.x += d.x * difference; vector.z += d.z * difference;
            }
        }
        // Falling fluid beside a solid face becomes mostly downward: a normalised (1, 0, 0) plus
        // (0, -6, 0) normalises to about (0.164, -0.986, 0).
        if (fluid.Falling) foreach (Vector3Int d in horizontal)
                if (SolidSide(cell + d, d, fluid.kind) || SolidSide(cell + d + Vector3Int.up, d, fluid.kind)) { vector = Normalize(vector) + new DVec(0, -6, 0); break; }
        return Normalize(vector);
    }
    /// <summary>
    /// Vectors shorter than 0.00001 become zero instead of being divided.
    /// </summary>
    private static DVec Normalize(DVec v)
    {
        double length = Math.Sqrt(v.LengthSquared);
        return length < 0.00001f ? new DVec() : new DVec(v.x / length, v.y / length, v.z / length);
    }
    /// <summary>
    /// Same-kind fluid never counts as a solid side, an empty cell falls back to native geometry,
    /// and ice and frosted ice never count.
    /// </summary>
    private bool SolidSide(Vector3Int cell, Vector3Int direction, string kind)
    {
        if (At(cell).kind == kind) return false;
        MinecraftPlacedBlock block = world.BlockAt(cell);
        return block == null
            ? !NativeCellEmpty(cell)
            : block.blockId != "minecraft:ice" && block.blockId != "minecraft:frosted_ice" &&
              MinecraftBlockConnections.IsFaceSolid(block.blockId, block.state, direction);
    }
    /// <summary>
    /// Visits every cell the bounds overlap. Water counts only if its surface is more than 0.001
    /// above the box bottom: a box at min.y 10.5 over level 4 water in cell 10 (surface 10.444)
    /// does not touch it.
    /// </summary>
    public bool TouchingWater(DBox bounds)
    {
        if (!active) return false;
        for (int x = (int)Math.Floor(bounds.min.x); x < Math.Ceiling(bounds.max.x); x++)
            for (int y = (int)Math.Floor(bounds.min.y); y < Math.Ceiling(bounds.max.y); y++)
                for (int z = (int)Math.Floor(bounds.min.z); z < Math.Ceiling(bounds.max.z); z++)
                {
                    Vector3Int cell = new Vector3Int(x, y, z);
                    if (At(cell).kind == "minecraft:water" && y + Height(cell) > bounds.min.y + 0.001) return true;
                }
        return false;
    }
    /// <summary>
    /// Slab test of the segment, with parameter range 0 to 1, against each water cell's box cut to
    /// its fluid height, over every cell in the segment's bounding box.
    /// </summary>
    public bool IntersectsWaterSegment(DVec start, DVec delta)
    {
        if (!active) return false;
        DVec end = start + delta;
        for (int x = (int)Math.Floor(Math.Min(start.x, end.x)); x <= Math.Floor(Math.Max(start.x, end.x)); x++)
            for (int y = (int)Math.Floor(Math.Min(start.y, end.y)); y <= Math.Floor(Math.Max(start.y, end.y)); y++)
                for (int z = (int)Math.Floor(Math.Min(start.z, end.z)); z <= Math.Floor(Math.Max(start.z, end.z)); z++)
                {
                    Vector3Int position = new Vector3Int(x, y, z);
                    if (At(position).kind != "minecraft:water") continue;
                    DVec min = new DVec(x, y, z), max = new DVec(x + 1, y + Height(position), z + 1);
                    double enter = 0, exit = 1;
                    for (int i = 0; i < 3 && enter <= exit; i++)
                    {
                        double direction = delta.Get(i), origin = start.Get(i);
                        // For a near-zero axis the segment is parallel to it; a start outside that
                        // slab sets enter to 2, which is past any exit and rejects the cell.
                        if (Math.Abs(direction) < .000000000001) { if (origin < min.Get(i) || origin > max.Get(i)) enter = 2; continue; }
                        double a = (min.Get(i) - origin) / direction, b = (max.Get(i) - origin) / direction;
                        enter = Math.Max(enter, Math.Min(a, b)); exit = Math.Min(exit, Math.Max(a, b));
                    }
                    if (enter <= exit) return true;
                }
        return false;
    }
    /// <summary>
    /// Scans fluid cells overlapped by the slightly shrunk player box. It accumulates weighted flow
    /// and the deepest depth per kind, tests the eyes only in the player's own column, and applies
    /// bubble column velocity directly to the body.
    /// </summary>
    public void SamplePlayerEnvironment(MinecraftEnvironment environment)
    {
        EyesInBubbleColumn = false;
        if (!active || motor.Simulation == null) return;
        MinecraftPhysics body = motor.Simulation;
        DBox box = body.Bounds.Deflate(.001);
        DVec water = default, lava = default; int waterCells = 0, lavaCells = 0;
        double waterDepth = 0, lavaDepth = 0; bool eyes = false;
        double eyeY = body.position.y + body.EyeHeight;
        for (int x = (int)Math.Floor(box.min.x); x < Math.Ceiling(box.max.x); x++)
            for (int y = (int)Math.Floor(box.min.y); y < Math.Ceiling(box.max.y); y++)
                for (int z = (int)Math.Floor(box.min.z); z < Math.Ceiling(box.max.z); z++)
                {
                    Vector3Int cell = new Vector3Int(x, y, z);
                    Cell fluid = At(cell);
                    if (fluid.Empty) continue;
                    double top = y + Height(cell);
                    if (top < box.min.y) continue;
                    DVec flow = FlowVector(cell);
                    double depth = Math.Max(0, top - body.position.y);
                    if (fluid.kind == "minecraft:water")
                    {
                        waterDepth = Math.Max(waterDepth, depth);
                        // The weight uses the running maximum depth: below 0.4 it equals that
                        // depth, otherwise 1, so cells visited early may get less weight than
                        // later ones.
                        water += flow * (waterDepth < .4 ? waterDepth : 1); waterCells++;
                        MinecraftPlacedBlock flowing = world.BlockAt(cell + Vector3Int.up);
                        // A source capped by a block whose bottom face is solid counts as filled
                        // to the top of the cell for the eye test.
                        double waterSurface = fluid.Source && flowing != null && MinecraftBlockConnections.IsFaceSolid(flowing.blockId, flowing.state, Vector3Int.down) ? y + 1 : top;
                        if (x == Math.Floor(body.position.x) && z == Math.Floor(body.position.z) && eyeY >= y && eyeY <= waterSurface)
                        {
                            eyes = true;
                            if (world.BlockAt(cell)?.blockId == "minecraft:bubble_column") EyesInBubbleColumn = true;
                        }
                        MinecraftPlacedBlock block = world.BlockAt(cell);
                        if (block != null && block.blockId == "minecraft:bubble_column" && !manager.isSpectator)
                        {
                            bool surface = BubbleSurface(cell);
                            body.velocity.y = BubbleVelocity(body.velocity.y, MinecraftBlockConnections.Value(block.state, "drag", "true") == "true", surface);
                            // Fall distance is reset only inside a column below its surface.
                            if (!surface) body.fallDistance = 0;
                        }
                    }
                    else
                    {
                        lavaDepth = Math.Max(lavaDepth, depth);
                        lava += flow * (lavaDepth < .4 ? lavaDepth : 1); lavaCells++;
                    }
                }
        // With no fluid touched, the environment keeps its previous values.
        if (waterCells == 0 && lavaCells == 0) return;
        // Lava's current is scaled to one sixth of water's.
        environment.flow = Current(water, waterCells, .014, body.velocity) + Current(lava, lavaCells, .014 / 6, body.velocity);
        // Any lava overlap makes lava the reported fluid and depth.
        environment.fluid = lavaCells > 0 ? FluidKind.Lava : FluidKind.Water;
        environment.fluidDepth = lavaCells > 0 ? lavaDepth : waterDepth;
        environment.eyesInWater = eyes;
        // Swim checks use the cell 0.9 above the feet and need the water surface to be above that
        // point.
        Vector3Int swim = new Vector3Int((int)Math.Floor(body.position.x), (int)Math.Floor(body.position.y + .9), (int)Math.Floor(body.position.z));
        environment.waterAtSwimHeight = At(swim).kind == "minecraft:water" && swim.y + Height(swim) > body.position.y + .9;
    }
    /// <summary>
    /// Averages the summed flow and scales it. When the body's horizontal speed is under 0.003 on
    /// both axes, a nonzero current weaker than 0.0045 is raised to exactly 0.0045 in the same
    /// direction.
    /// </summary>
    private static DVec Current(DVec sum, int count, double scale, DVec velocity)
    {
        if (count == 0 || sum.LengthSquared < .00001f) return new DVec();
        DVec result = sum * (1.0 / count) * scale;
        double speed = Math.Sqrt(result.LengthSquared);
        if (Math.Abs(velocity.x) < .003 && Math.Abs(velocity.z) < .003 && speed < 0.0045000000000000005 && speed > 0) result = Normalize(result) * 0.0045000000000000005;
        return result;
    }
    private static bool ColumnSupport(MinecraftPlacedBlock block) => block != null && (block.blockId == "minecraft:bubble_column" || MinecraftBlockCatalog.HasTag(block.blockId, "enables_bubble_column_push_up") || MinecraftBlockCatalog.HasTag(block.blockId, "enables_bubble_column_drag_down"));
    /// <summary>
    /// An existing bubble column is rechecked after 5 ticks. A water source above a
    /// column-supporting block is checked after 20 ticks, or 5 if that support is itself a column;
    /// all other cells are ignored.
    /// </summary>
    private void ScheduleColumn(Vector3Int cell)
    {
        MinecraftPlacedBlock block = world.BlockAt(cell); if (block == null) return;
        int delay;
        if (block.blockId == "minecraft:bubble_column") delay = 5;
        else if (block.blockId == "minecraft:water" && At(cell).Source && ColumnSupport(world.BlockAt(cell + Vector3Int.down))) delay = world.BlockAt(cell + Vector3Int.down).blockId == "minecraft:bubble_column" ? 5 : 20;
        else return;
        int due = ticks + delay;
        if (!columns.TryGetValue(cell, out int current) || due < current) columns[cell] = due;
    }
    /// <summary>
    /// Walks upward from a column or water source while cells stay columns or water sources. Each
    /// becomes a column carrying the support's drag when supported, otherwise a plain water source.
    /// Every replacement fires Changed, which schedules the cells above again.
    /// </summary>
    private void UpdateColumn(Vector3Int cell)
    {
        MinecraftPlacedBlock existing = world.BlockAt(cell);
        if (existing == null || (existing.blockId != "minecraft:bubble_column" && (existing.blockId != "minecraft:water" || !At(cell).Source))) return;
        MinecraftPlacedBlock source = world.BlockAt(cell + Vector3Int.down);
        bool support = ColumnSupport(source);
        // Drag is copied from a column below, or otherwise comes from the support block's
        // drag-down tag.
        bool drag = source != null && (source.blockId == "minecraft:bubble_column" ? MinecraftBlockConnections.Value(source.state, "drag", "true") == "true" : MinecraftBlockCatalog.HasTag(source.blockId, "enables_bubble_column_drag_down"));
        for (Vector3Int at = cell; InWorld(at); at += Vector3Int.up)
        {
            MinecraftPlacedBlock block = world.BlockAt(at);
            if (block == null || (block.blockId != "minecraft:bubble_column" && (block.blockId != "minecraft:water" || !At(at).Source))) break;
            string desired = support ? "minecraft:bubble_column" : "minecraft:water";
            if (block.blockId == desired)
            {
                if (support && MinecraftBlockConnections.Value(block.state, "drag", "true") != (drag ? "true" : "false")) world.UpdatePlacedState(block, new Dictionary<string, string> { ["drag"] = drag ? "true" : "false" }, true);
                continue;
            }
            world.RemoveForPriming(block, true, true);
            world.PlaceFromFalling(at, desired, support ? new Dictionary<string, string> { ["drag"] = drag ? "true" : "false" } : new Dictionary<string, string> { ["level"] = "0" });
        }
    }
    /// <summary>
    /// The top of a column is where the cell above holds no fluid and has no collision boxes.
    /// </summary>
    private bool BubbleSurface(Vector3Int cell) { MinecraftPlacedBlock above = world.BlockAt(cell + Vector3Int.up); return At(cell + Vector3Int.up).Empty && (above == null || MinecraftBlockCatalog.GetCollisionBoxes(above.blockId, above.state).Count == 0); }
    /// <summary>
    /// Push-up adds 0.06 per call up to 0.7, or 0.1 up to 1.8 at the surface. Drag subtracts 0.03
    /// down to -0.3, or -0.9 at the surface. From 0.65 going up below the surface: min(0.7, 0.71) =
    /// 0.7.
    /// </summary>
    public static double BubbleVelocity(double velocity, bool down, bool surface)
    {
        if (!down) return Math.Min(surface ? 1.8 : .7, velocity + (surface ? .1 : .06));
        return Math.Max(surface ? -.9 : -.3, velocity - .03);
    }
    private void RandomTicks()
    {
        if (RandomTickSpeed <= 0) return;
        foreach (Vector3Int section in lavaSections.Keys) for (int i = 0; i < RandomTickSpeed; i++)
        {
            // Range with int arguments excludes the maximum, so the offsets run 0..15 and stay
            // inside the section.
            Vector3Int cell = section * 16 + new Vector3Int(UnityEngine.Random.Range(0, 16), UnityEngine.Random.Range(0, 16), UnityEngine.Random.Range(0, 16));
            if (world.BlockAt(cell)?.blockId == "minecraft:lava") RandomTickLava(cell);
        }
    }
    /// <summary>
    /// The random source can be injected through nextInt, and the return value reports whether fire
    /// was placed. A first roll of 1 or 2 walks that many steps, each going up one and shifting x
    /// and z by -1..1. The walk ignites the first empty cell beside a lava-ignitable block and
    /// stops at a block tagged blocks_lava_fire_spread. A roll of 0 instead tries three random
    /// cells at lava height and ignites the air above any ignitable one.
    /// </summary>
    public bool RandomTickLava(Vector3Int cell, Func<int, int> nextInt = null)
    {
        if (!active || !manager.isMinecraftMode || At(cell).kind != "minecraft:lava") return false;
        if (FireSpreadRadius >= 0 && motor.Simulation != null)
        {
            double x = cell.x + .5 - motor.Simulation.position.x, z = cell.z + .5 - motor.Simulation.position.z;
            // Squared distances are compared, so no square root is needed.
            if (x * x + z * z > (double)FireSpreadRadius * FireSpreadRadius) return false;
        }
        if (nextInt == null) nextInt = max => UnityEngine.Random.Range(0, max);
        int firstSteps = nextInt(3);
        if (firstSteps > 0)
        {
            Vector3Int source = cell;
            for (int i = 0; i < firstSteps; i++)
            {
                source += new Vector3Int(nextInt(3) - 1, 1, nextInt(3) - 1);
                if (!InWorld(source)) return false;
                MinecraftPlacedBlock block = world.BlockAt(source);
                if (block == null) { if (NativeCellEmpty(source) && six.Any(d => LavaIgnites(source + d))) return IgniteFromLava(source); }
                else if (MinecraftBlockCatalog.HasTag(block.blockId, "blocks_lava_fire_spread")) return false;
            }
            return false;
        }
        bool changed = false;
        for (int i = 0; i < 3; i++)
        {
            Vector3Int source = cell + new Vector3Int(nextInt(3) - 1, 0, nextInt(3) - 1);
            Vector3Int target = source + Vector3Int.up;
            if (!InWorld(target) || world.BlockAt(target) != null || !NativeCellEmpty(target) || !LavaIgnites(source)) continue;
            changed |= IgniteFromLava(target);
        }
        return changed;
    }
    private bool LavaIgnites(Vector3Int cell) { MinecraftPlacedBlock b = world.BlockAt(cell); return b != null && Property(b.blockId).ignitedByLava; }
    /// <summary>
    /// Soul fire is placed over blocks tagged soul_fire_base_blocks, plain fire elsewhere.
    /// </summary>
    private bool IgniteFromLava(Vector3Int cell)
    {
        MinecraftPlacedBlock support = world.BlockAt(cell + Vector3Int.down);
        string fire = support != null && MinecraftBlockCatalog.HasTag(support.blockId, "soul_fire_base_blocks") ? "minecraft:soul_fire" : "minecraft:fire";
        return world.PlaceFromFalling(cell, fire);
    }
    /// <summary>
    /// Applies fluid effects to each available NPC from the cell at its body centre. Water puts
    /// fire out; lava sets it on fire for 300 and deals 4 damage every Tick.
    /// </summary>
    private void TickNpcs()
    {
        npcWork.Clear();
        var npcs = MinecraftNpcHealth.All;
        // Copied so the loop walks a fixed snapshot even if All changes while NPCs are damaged.
        for (int i = 0; i < npcs.Count; i++) npcWork.Add(npcs[i]);
        foreach (var npc in npcWork)
        {
            if (npc == null || !npc.IsAvailable) continue;
            Bounds bounds = npc.BodyBounds;
            Vector3Int center = MinecraftBlockWorld.WorldCell(bounds.center), head = MinecraftBlockWorld.WorldCell(new Vector3(bounds.center.x, bounds.max.y - .1f, bounds.center.z));
            Cell body = At(center);
            if (body.kind == "minecraft:water") npc.Extinguish();
            if (body.kind == "minecraft:lava") { npc.Ignite(300); npc.DamageByType(4, null, "minecraft:lava"); }
            // The head counts as under water when the water surface in the head cell, scaled to
            // 2.5 world units per cell, reaches 0.1 below the top of the body.
            bool eyes = At(head).kind == "minecraft:water" && MinecraftBlockWorld.CellOrigin(head).y + Height(head) * 2.5f >= bounds.max.y - .1f;
            int air = npcAir.TryGetValue(npc, out int recorded) ? recorded : 300;
            if (eyes && world.BlockAt(head)?.blockId != "minecraft:bubble_column" && !npc.aquatic && npc.Amplifier("water_breathing") < 0)
            {
                // Air drops by 1 each Tick under water. At -20 it resets to 0 and deals 2 drowning
                // damage, so from full air the first hit comes after 320 ticks and further hits
                // every 20. Out of water it recovers 4 per Tick up to 300.
                if (--air <= -20) { air = 0; npc.DamageByType(2, null, "minecraft:drown"); }
            }
            else air = Math.Min(300, air + 4);
            npcAir[npc] = air;
            MinecraftPlacedBlock column = world.BlockAt(center);
            if (column != null && column.blockId == "minecraft:bubble_column") npc.ApplyBubbleColumn(MinecraftBlockConnections.Value(column.state, "drag", "true") == "true", BubbleSurface(center));
        }
    }
    /// <summary>
    /// Static entry points reach the instance through the integration manager's component and do
    /// nothing when none exists.
    /// </summary>
    public static void BuildVisual(MinecraftPlacedBlock block)
    {
        MinecraftFluids manager = MinecraftIntegrationManager.Instance != null ? MinecraftIntegrationManager.Instance.GetComponent<MinecraftFluids>() : null;
        if (manager == null) return;
        manager.Resolve();
        MinecraftFluidVisual.Build(block, manager, regularFluid: true);
    }
    public static void AttachWaterloggedVolume(MinecraftPlacedBlock block)
    {
        if (MinecraftBlockConnections.Value(block.state, "waterlogged", "") != "true") return;
        MinecraftFluids manager = MinecraftIntegrationManager.Instance?.GetComponent<MinecraftFluids>();
        if (manager != null) MinecraftFluidVisual.Build(block, manager, regularFluid: false);
    }
    /// <summary>
    /// Uses the last fluid visual found, including inactive ones, and shows or hides it to match
    /// the waterlogged state. A waterlogged block with no visual gets one built.
    /// </summary>
    public static void RefreshWaterloggedVolume(MinecraftPlacedBlock block)
    {
        MinecraftFluids manager = MinecraftIntegrationManager.Instance?.GetComponent<MinecraftFluids>();
        if (manager == null || block == null) return;
        MinecraftFluidVisual[] visuals = block.GetComponentsInChildren<MinecraftFluidVisual>(true);
        MinecraftFluidVisual visual = visuals.Length != 0 ? visuals[visuals.Length - 1] : null;
        bool logged = MinecraftBlockConnections.Value(block.state, "waterlogged", "") == "true";
        if (visual == null)
        {
            if (logged) MinecraftFluidVisual.Build(block, manager, regularFluid: false);
            return;
        }
        bool activeChanged = visual.gameObject.activeSelf != logged;
        if (activeChanged) visual.gameObject.SetActive(logged);
        bool transformsChanged = logged && visual.Refresh(manager, false);
        if (activeChanged || transformsChanged) Physics.SyncTransforms();
    }
    /// <summary>
    /// Refreshes an existing visual, or builds one when the block has none.
    /// </summary>
    public static void RefreshVisual(MinecraftPlacedBlock block)
    {
        MinecraftFluids manager = MinecraftIntegrationManager.Instance?.GetComponent<MinecraftFluids>();
        if (manager == null) return;
        MinecraftFluidVisual visual = block.GetComponentInChildren<MinecraftFluidVisual>();
        if (visual != null) visual.Refresh(manager, true);
        else BuildVisual(block);
    }

    /// <summary>
    /// Dictionary key for WallPass results. from and to are ordered, and the hash mixes both with
    /// 397.
    /// </summary>
    private struct FaceQuery : IEquatable<FaceQuery>
    {
        public Vector3Int from;
        public Vector3Int to;
        public bool Equals(FaceQuery other) => from == other.from && to == other.to;
        public override bool Equals(object other) => other is FaceQuery && Equals((FaceQuery)other);
        public override int GetHashCode() => from.GetHashCode() * 397 ^ to.GetHashCode();
    }
}
