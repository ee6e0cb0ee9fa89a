/*
 * Simulates redstone signals each tick over the placed blocks of a sibling block world component.
 * Awake subscribes NotifyChanged to the world's Changed event, which keeps an index of cells
 * holding ticking components and flags wires for recomputation. EnterMode rebuilds that index and
 * sets the active flag, without which Tick does nothing. Each Tick first applies scheduled state
 * changes that have come due, then polls pressure plates, recomputes wire shape and power when
 * flagged, and finally evaluates each indexed component, queuing delayed changes in the shared
 * pending map. Signal queries go through three layers: Output for one block and face, SignalFrom
 * for a cell including strong power relayed through a conductor, and NeighborSignal for the
 * maximum over all six neighbours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

/// Business redstone semantics over the sparse block world: conductor-transparent
/// directional sources, wire network propagation, diode timing, contact state and
/// comparator measurement/output.
public sealed class MinecraftRedstoneWorld : MonoBehaviour
{
    /// <summary>
    /// Both components are read from the same GameObject in Awake.
    /// </summary>
    MinecraftIntegrationManager manager;
    MinecraftBlockWorld world;
    /// <summary>
    /// At most one scheduled state change per cell. Schedule ignores a new request while one for
    /// the same block id is waiting, so the first request wins.
    /// </summary>
    readonly Dictionary<Vector3Int, Pending> pending = new Dictionary<Vector3Int, Pending>();
    /// <summary>
    /// Cleared and refilled at the start of each Tick with the pending entries that have come due.
    /// </summary>
    readonly List<DueWork> dueWork = new List<DueWork>();
    /// <summary>
    /// Orders due work by due tick, then by the order the entries were collected, so ties keep a
    /// stable order.
    /// </summary>
    static readonly Comparison<DueWork> DueOrder = static (a, b) =>
        a.task.due != b.task.due ? a.task.due.CompareTo(b.task.due) : a.order.CompareTo(b.order);
    /// <summary>
    /// For each torch cell, the ticks at which it turned off. Entries older than 60 ticks are
    /// dropped, and 8 remaining entries burn the torch out.
    /// </summary>
    readonly Dictionary<Vector3Int, Queue<int>> torchToggles = new Dictionary<Vector3Int, Queue<int>>();
    /// <summary>
    /// Tick until which a burnt-out torch is kept unlit.
    /// </summary>
    readonly Dictionary<Vector3Int, int> burntUntil = new Dictionary<Vector3Int, int>();
    /// <summary>
    /// Wire power from the last RecomputeWires. Output prefers it over the stored "power" state.
    /// </summary>
    readonly Dictionary<Vector3Int, int> wirePower = new Dictionary<Vector3Int, int>();
    /// <summary>
    /// Tick before which a powered pressure plate is not polled again.
    /// </summary>
    readonly Dictionary<Vector3Int, int> plateChecks = new Dictionary<Vector3Int, int>();
    readonly Dictionary<Vector3Int, MinecraftPlacedBlock> components = new Dictionary<Vector3Int, MinecraftPlacedBlock>();
    bool componentsChanged;
    /// <summary>
    /// Tick iterates this array rather than the dictionary, so index changes made during evaluation
    /// do not disturb the loop.
    /// </summary>
    MinecraftPlacedBlock[] componentSnapshot = new MinecraftPlacedBlock[0];
    /// <summary>
    /// sides[i] pairs with names[i], which is the wire state key for that side.
    /// </summary>
    static readonly Vector3Int[] sides = { Vector3Int.back, Vector3Int.right, Vector3Int.forward, Vector3Int.left },
        all = { Vector3Int.up, Vector3Int.down, Vector3Int.back, Vector3Int.right, Vector3Int.forward, Vector3Int.left };
    static readonly string[] names = { "north", "east", "south", "west" };
    /// <summary>
    /// dirty requests a wire shape and power recomputation on the next Tick.
    /// </summary>
    bool active, dirty;
    public int ActiveComponentCount => components.Count;
    /// <summary>
    /// Length of the snapshot evaluated by the last Tick.
    /// </summary>
    public int LastEvaluatedBlocks { get; private set; }
    int ticks;
    public int TickCount => ticks;
    /// <summary>
    /// Handles "up" and "down" here and passes every other facing value to MinecraftPairedBlocks.
    /// </summary>
    public static Vector3Int Direction(string facing) =>
        facing == "up" ? Vector3Int.up : facing == "down" ? Vector3Int.down : MinecraftPairedBlocks.Direction(facing);
    /// <summary>
    /// Returns the fallback when the block is null or the key is absent.
    /// </summary>
    static string Value(MinecraftPlacedBlock b, string key, string fallback = "false") =>
        b != null && b.state.TryGetValue(key, out var value) ? value : fallback;
    static bool Flag(MinecraftPlacedBlock b, string key) => Value(b, key) == "true";
    /// <summary>
    /// Reads with an empty-string fallback, so a missing or unparsable value yields the integer
    /// fallback.
    /// </summary>
    static int Number(MinecraftPlacedBlock b, string key, int fallback = 0) =>
        int.TryParse(Value(b, key, ""), out var v) ? v : fallback;

    void Awake()
    {
        manager = GetComponent<MinecraftIntegrationManager>();
        world = GetComponent<MinecraftBlockWorld>();
        // Every world change re-indexes the changed cell and wakes observers facing it.
        world.Changed += NotifyChanged;
    }
    /// <summary>
    /// Unsubscribes so a destroyed component is not called back by the world.
    /// </summary>
    void OnDestroy() { if (world != null) world.Changed -= NotifyChanged; }
    /// <summary>
    /// Rebuilds the whole index and marks wires dirty so the first Tick recomputes them.
    /// </summary>
    public void EnterMode() { active = true; Reindex(); dirty = true; }
    public void ExitMode() { active = false; }
    /// <summary>
    /// Updates the index for one cell. An adjacent observer whose facing points back at this cell
    /// (facing equals -offset) is scheduled to power on 2 ticks later unless it is already powered;
    /// Tick then schedules it off 2 ticks after that, producing a short pulse.
    /// </summary>
    public void NotifyChanged(Vector3Int cell)
    {
        IndexCell(cell); dirty = true;
        foreach (var offset in all)
        {
            var neighbor = world.BlockAt(cell + offset);
            if (neighbor != null && neighbor.blockId == "minecraft:observer" &&
                Direction(Value(neighbor, "facing", "south")) == -offset && !Flag(neighbor, "powered"))
                Schedule(neighbor, "powered", "true", 2);
        }
    }
    /// <summary>
    /// Used when the change is not tied to a single cell, so the index is rebuilt from scratch.
    /// </summary>
    public void NotifyChanged() { Reindex(); dirty = true; }
    /// <summary>
    /// Only analog readings changed, so the index stays as it is and only recomputation is
    /// requested.
    /// </summary>
    public void NotifyAnalogChanged() => dirty = true;
    /// <summary>
    /// Blocks that Tick evaluates. Blocks not matched here are never indexed; they are only read as
    /// sources when a neighbour is evaluated.
    /// </summary>
    static bool TickingComponent(MinecraftPlacedBlock b) => b != null &&
        (Wire(b) || Torch(b) || Diode(b) || b.blockId.EndsWith("pressure_plate", StringComparison.Ordinal) ||
         b.blockId == "minecraft:redstone_lamp" || b.blockId == "minecraft:tnt" || b.blockId == "minecraft:piston" ||
         b.blockId == "minecraft:sticky_piston" || b.blockId == "minecraft:note_block" ||
         MinecraftMobHeads.Supports(b.blockId) || MinecraftPairedBlocks.IsInteractive(b.blockId));
    void IndexCell(Vector3Int cell)
    {
        var block = world.BlockAt(cell);
        if (TickingComponent(block))
        {
            // A reference comparison, so a different block object placed in the same cell replaces
            // the entry and forces a new snapshot.
            if (!components.TryGetValue(cell, out var existing) || existing != block)
            {
                components[cell] = block; componentsChanged = true;
            }
        }
        else if (components.Remove(cell)) componentsChanged = true;
    }
    void Reindex()
    {
        components.Clear();
        foreach (var block in world.PlacedBlocks)
            if (TickingComponent(block)) components[block.cell] = block;
        componentsChanged = true;
    }
    static bool Wire(MinecraftPlacedBlock b) => b != null && b.blockId == "minecraft:redstone_wire";
    static bool Torch(MinecraftPlacedBlock b) => b != null &&
        (b.blockId == "minecraft:redstone_torch" || b.blockId == "minecraft:redstone_wall_torch");
    static bool Diode(MinecraftPlacedBlock b) => b != null &&
        (b.blockId == "minecraft:repeater" || b.blockId == "minecraft:comparator");
    /// <summary>
    /// A conductor relays strong power. Blocks with no occlusion or no collision never conduct;
    /// otherwise the block must have a full collision kind or a collision box covering the whole
    /// unit cell.
    /// </summary>
    public static bool Conductor(MinecraftPlacedBlock b)
    {
        if (b == null) return false;
        var definition = MinecraftBlockCatalog.Get(b.blockId);
        if (definition == null || definition.noOcclusion || definition.noCollision) return false;
        return definition.collisionKind == "full" || MinecraftBlockCatalog.GetCollisionBoxes(
            b.blockId, b.state).Any(box => box.min.x <= 0 && box.min.y <= 0 && box.min.z <= 0 &&
                                            box.max.x >= 1 && box.max.y >= 1 && box.max.z >= 1);
    }
    /// <summary>
    /// Direction from the block to the block it is attached to: up for ceiling mounts, opposite the
    /// facing for wall mounts and wall torches, and down otherwise.
    /// </summary>
    Vector3Int Attached(MinecraftPlacedBlock b)
    {
        var face = Value(b, "face", "floor");
        return face == "ceiling" ? Vector3Int.up :
            face == "wall" || b.blockId.EndsWith("wall_torch", StringComparison.Ordinal)
                ? -Direction(Value(b, "facing", "north")) : Vector3Int.down;
    }
    /// Power emitted from one cell through one face. Weak torch/diode output is
    /// not passed through adjacent conductors; strong output is.
    int Output(MinecraftPlacedBlock b, Vector3Int toward, bool strong, bool includeWire)
    {
        if (b == null) return 0; string id = b.blockId;
        // A redstone block powers neighbours weakly at 15 but never strongly, so a conductor
        // beside it does not relay.
        if (id == "minecraft:redstone_block") return strong ? 0 : 15;
        if (MinecraftSculk.IsSensor(id))
            return strong && toward != Vector3Int.down ? 0 : Number(b, "power", 0);
        if (id == "minecraft:trapped_chest")
            return strong && toward != Vector3Int.down ? 0 :
                GetComponent<MinecraftContainers>()?.DirectSignal(b) ?? 0;
        if (id == "minecraft:jukebox")
            return strong ? 0 : GetComponent<MinecraftContainers>()?.DirectSignal(b) ?? 0;
        if (Wire(b))
        {
            // A wire never outputs upward, always outputs downward, and outputs sideways only
            // through a side whose state is not "none". For example, a wire at power 9 with "east"
            // set gives 9 toward Vector3Int.right.
            if (!includeWire || toward == Vector3Int.up) return 0;
            int power = wirePower.TryGetValue(b.cell, out var computed) ? computed : Number(b, "power", 0);
            if (toward == Vector3Int.down) return power;
            int index = Array.IndexOf(sides, toward);
            return index >= 0 && Value(b, names[index], "none") != "none" ? power : 0;
        }
        // A lit torch gives 15 through every face except its attachment face, and strong power
        // only upward into the block above.
        if (Torch(b)) return Flag(b, "lit") && toward != Attached(b) && (!strong || toward == Vector3Int.up) ? 15 : 0;
        // Repeaters, comparators and observers output only out of the face opposite their facing.
        // Comparators give their stored output value and the others give 15.
        if (Diode(b) || id == "minecraft:observer")
            return Flag(b, "powered") && toward == -Direction(Value(b, "facing", "north")) ? id == "minecraft:comparator" ? Number(b, "output", 0) : 15 : 0;
        // A lever or button powers every face weakly, but strongly only the block it is attached
        // to.
        if (id == "minecraft:lever" || id.EndsWith("_button", StringComparison.Ordinal))
            return Flag(b, "powered") && (!strong || toward == Attached(b)) ? 15 : 0;
        // Plates and detector rails give strong power only downward. A "powered" flag means 15;
        // otherwise the numeric power is used, as for weighted plates.
        if (id.EndsWith("pressure_plate", StringComparison.Ordinal) || id == "minecraft:detector_rail")
            return strong && toward != Vector3Int.down ? 0 : Flag(b, "powered") ? 15 : Number(b, "power", 0);
        // These give weak power only, read from "power", which defaults to 15 when the block is
        // flagged powered.
        if (id == "minecraft:daylight_detector" || id == "minecraft:target" || id == "minecraft:lightning_rod")
            return strong ? 0 : Number(b, "power", Flag(b, "powered") ? 15 : 0);
        return 0;
    }
    /// <summary>
    /// The signal a cell sends toward a face: its own weak output, raised, if the cell is a
    /// conductor, to the strongest strong output any of its six neighbours sends into it. For
    /// example, stone holding a powered lever returns 15 in every direction, because the lever's
    /// toward equals its Attached direction.
    /// </summary>
    int SignalFrom(Vector3Int cell, Vector3Int toward, bool includeWire = true)
    {
        var source = world.BlockAt(cell); int signal = Output(source, toward, false, includeWire);
        if (Conductor(source))
            foreach (var direction in all)
                signal = Mathf.Max(signal, Output(world.BlockAt(cell + direction), -direction, true, includeWire));
        return signal;
    }
    public int GetSignal(Vector3Int cell) => NeighborSignal(cell, true);
    public int GetDirectionalSignal(Vector3Int source, Vector3Int toward) =>
        SignalFrom(source, toward);
    /// <summary>
    /// A piston is powered from any neighbour except its front, from its own cell, or from any
    /// neighbour of the cell above it other than the piston itself.
    /// </summary>
    public bool HasPistonSignal(MinecraftPlacedBlock piston)
    {
        var facing = Direction(Value(piston, "facing", "north"));
        foreach (var direction in all)
            if (direction != facing && SignalFrom(piston.cell + direction, -direction) > 0) return true;
        if (SignalFrom(piston.cell, Vector3Int.up) > 0) return true;
        foreach (var direction in all)
            if (direction != Vector3Int.down && SignalFrom(piston.cell + Vector3Int.up + direction, -direction) > 0)
                return true;
        return false;
    }
    /// <summary>
    /// Maximum signal entering a cell from all six neighbours.
    /// </summary>
    int NeighborSignal(Vector3Int cell, bool includeWire)
    {
        int signal = 0;
        foreach (var direction in all) signal = Mathf.Max(signal, SignalFrom(cell + direction, -direction, includeWire));
        return signal;
    }
    /// <summary>
    /// Does nothing when the value is unchanged. Otherwise it copies the state dictionary, changes
    /// one key and hands the copy to the world.
    /// </summary>
    void Set(MinecraftPlacedBlock b, string key, string value, bool player = false)
    {
        if (b == null || Value(b, key, "") == value) return;
        if ((key == "powered" || key == "power") && (b.blockId == "minecraft:lever" ||
            b.blockId.EndsWith("_button", StringComparison.Ordinal) || b.blockId.EndsWith("pressure_plate", StringComparison.Ordinal)))
        {
            // Levers, buttons and plates notify sculk with 10 when turning on and 9 otherwise, at
            // the cell position offset by 1.25 on each axis, half the 2.5 cell span also used in
            // Plate.
            MinecraftSculk.Emit(value == "true" || (int.TryParse(value, out int power) && power > 0) ? 10 : 9,
                b.transform.position + Vector3.one * 2.5f / 2f, player);
        }
        var state = new Dictionary<string, string>(b.state); state[key] = value;
        world.UpdatePlacedState(b, state);
    }
    /// <summary>
    /// delay is in ticks after the current tick count. A waiting entry for the same block id is
    /// kept and the new request is discarded.
    /// </summary>
    void Schedule(MinecraftPlacedBlock b, string key, string value, int delay)
    {
        if (b == null || (pending.TryGetValue(b.cell, out var existing) && existing.id == b.blockId)) return;
        pending[b.cell] = new Pending { id = b.blockId, key = key, value = value, due = ticks + delay };
    }
    /// <summary>
    /// Returns true when the click was handled, false for blocks this class does not interact with,
    /// or when inactive or spectating.
    /// </summary>
    public bool TryInteract(MinecraftPlacedBlock block)
    {
        if (!active || block == null || manager.isSpectator) return false;
        string id = block.blockId;
        if (id == "minecraft:lever")
        {
            bool on = !Flag(block, "powered"); Set(block, "powered", on ? "true" : "false", true);
            MinecraftAudio.PlayAt("block.lever.click", block.transform.position, .3f, on ? 0.6f : 0.5f); return true;
        }
        if (id.EndsWith("_button", StringComparison.Ordinal))
        {
            // A pressed button ignores further clicks. Stone buttons release after 20 ticks and
            // others after 30.
            if (Flag(block, "powered")) return true; Set(block, "powered", "true", true);
            bool stone = id == "minecraft:stone_button" || id == "minecraft:polished_blackstone_button";
            Schedule(block, "powered", "false", stone ? 20 : 30);
            MinecraftAudio.PlayAt(stone ? "block.stone_button.click_on" : "block.wooden_button.click_on", block.transform.position, .3f, 1f); return true;
        }
        // Cycles the delay 1→2→3→4→1; for example 4 % 4 + 1 gives 1.
        if (id == "minecraft:repeater") { Set(block, "delay", ((Number(block, "delay", 1) % 4) + 1).ToString()); return true; }
        if (id == "minecraft:comparator") { Set(block, "mode", Value(block, "mode", "compare") == "compare" ? "subtract" : "compare"); return true; }
        if (id == "minecraft:daylight_detector") { Set(block, "inverted", Flag(block, "inverted") ? "false" : "true"); return true; }
        // A dot (all four sides "none") becomes a full cross with manual_dot cleared. Any other
        // shape becomes a dot with manual_dot set, which UpdateWireShape then keeps.
        if (Wire(block))
        {
            bool hub = sides.Select((d, i) => Value(block, names[i], "none")).All(s => s == "none");
            var state = new Dictionary<string, string>(block.state); for (int i = 0; i < 4; i++) state[names[i]] = hub ? "side" : "none";
            state["manual_dot"] = hub ? "false" : "true"; world.UpdatePlacedState(block, state); return true;
        }
        return false;
    }
    /// <summary>
    /// Whether a wire should point toward b, where direction runs from the wire to b. Diodes
    /// connect only along their facing axis; observers connect only when their output face points
    /// back at the wire.
    /// </summary>
    bool Connects(MinecraftPlacedBlock b, Vector3Int direction)
    {
        if (b == null) return false;
        if (Wire(b)) return true;
        if (Diode(b)) return Direction(Value(b, "facing", "north")) == direction || Direction(Value(b, "facing", "north")) == -direction;
        if (b.blockId == "minecraft:observer") return Direction(Value(b, "facing", "south")) == direction;
        return MinecraftSculk.IsSensor(b.blockId) ||
            b.blockId == "minecraft:trapped_chest" || Torch(b) || b.blockId == "minecraft:redstone_block" ||
            b.blockId == "minecraft:lever" || b.blockId.EndsWith("_button", StringComparison.Ordinal) ||
            b.blockId.EndsWith("pressure_plate", StringComparison.Ordinal) ||
            b.blockId == "minecraft:detector_rail" || b.blockId == "minecraft:daylight_detector" || b.blockId == "minecraft:target";
    }
    /// <summary>
    /// Wires this wire feeds. These are same-level wires, one step up when the side block is a
    /// conductor and the block above this wire is not, and one step down when the side block is not
    /// a conductor.
    /// </summary>
    IEnumerable<Vector3Int> ConnectedWires(Vector3Int cell)
    {
        foreach (var direction in sides)
        {
            var at = cell + direction; var atBlock = world.BlockAt(at);
            if (Wire(atBlock)) yield return at;
            if (Conductor(atBlock) && !Conductor(world.BlockAt(cell + Vector3Int.up)) &&
                Wire(world.BlockAt(at + Vector3Int.up))) yield return at + Vector3Int.up;
            if (!Conductor(atBlock) && Wire(world.BlockAt(at + Vector3Int.down))) yield return at + Vector3Int.down;
        }
    }
    /// <summary>
    /// Recomputes the four side values: "side" for a connecting neighbour or a wire below a
    /// non-conductor, and "up" for a wire climbing a conductor.
    /// </summary>
    void UpdateWireShape(MinecraftPlacedBlock b)
    {
        var state = new Dictionary<string, string>(b.state); bool connected = false;
        var sideConnected = new bool[4]; bool hasSide = false;
        for (int i = 0; i < 4; i++)
        {
            var at = b.cell + sides[i]; var neighbor = world.BlockAt(at);
            string value = "none";
            if (Connects(neighbor, sides[i])) value = "side";
            else if (Conductor(neighbor) && !Conductor(world.BlockAt(b.cell + Vector3Int.up)) && Wire(world.BlockAt(at + Vector3Int.up))) value = "up";
            else if (!Conductor(neighbor) && Wire(world.BlockAt(at + Vector3Int.down))) value = "side";
            sideConnected[i] = value != "none"; hasSide |= sideConnected[i]; state[names[i]] = value;
        }
        // An axis without connections lets the wire run along the other axis;
        // an unconnected wire the player turned into a dot stays a dot.
        if (hasSide || !Flag(b, "manual_dot"))
        {
            // For example, with only north connected, the north–south axis is completed by setting
            // south to "side", so the wire runs straight.
            if (!sideConnected[0] && !sideConnected[2]) { if (!sideConnected[1]) state["east"] = "side"; if (!sideConnected[3]) state["west"] = "side"; }
            if (!sideConnected[1] && !sideConnected[3]) { if (!sideConnected[0]) state["north"] = "side"; if (!sideConnected[2]) state["south"] = "side"; }
        }
        world.UpdatePlacedState(b, state);
    }
    /// <summary>
    /// Shapes every wire in the snapshot, then seeds each wire with the strongest non-wire signal
    /// around it and spreads power breadth-first, losing 1 per step and only raising values. A seed
    /// of 15 reaches 14 on the next wire and 13 on the one after. Only wires in the snapshot
    /// receive power.
    /// </summary>
    void RecomputeWires(MinecraftPlacedBlock[] blocks)
    {
        var wires = blocks.Where(Wire).ToArray();
        foreach (var wire in wires) UpdateWireShape(wire);
        wirePower.Clear();
        var queue = new Queue<Vector3Int>();
        foreach (var wire in wires)
        {
            int signal = NeighborSignal(wire.cell, false); wirePower[wire.cell] = signal;
            if (signal > 0) queue.Enqueue(wire.cell);
        }
        while (queue.Count > 0)
        {
            var cell = queue.Dequeue(); int strength = wirePower[cell] - 1;
            if (strength <= 0) continue;
            foreach (var next in ConnectedWires(cell))
                if (wirePower.TryGetValue(next, out int current) && strength > current) { wirePower[next] = strength; queue.Enqueue(next); }
        }
        // Writes the result to the "power" state so other readers see it after wirePower is
        // cleared.
        foreach (var wire in wires) Set(wire, "power", wirePower[wire.cell].ToString());
    }
    /// Strongest output entering either side. Repeaters lock while a diode
    /// powers a side; comparators compare or subtract it.
    int SideInput(MinecraftPlacedBlock b, bool diodesOnly)
    {
        var facing = Direction(Value(b, "facing", "north"));
        var sides = new[] { new Vector3Int(facing.z, 0, -facing.x), new Vector3Int(-facing.z, 0, facing.x) };
        int power = 0;
        foreach (var side in sides)
        {
            var source = world.BlockAt(b.cell + side);
            if (diodesOnly && !Diode(source)) continue;
            power = Mathf.Max(power, Output(source, -side, false, true));
        }
        return power;
    }
    /// <summary>
    /// The rear input is read from the cell the facing points to. For comparators, a block reading
    /// from Analog takes priority. If that cell is a conductor and the plain signal is below 15, a
    /// readable block or item frame two cells away supplies the value instead.
    /// </summary>
    int Input(MinecraftPlacedBlock b)
    {
        var facing = Direction(Value(b, "facing", "north")); var front = world.BlockAt(b.cell + facing);
        int signal = SignalFrom(b.cell + facing, -facing);
        if (b.blockId == "minecraft:comparator")
        {
            int analog = Analog(front, -facing);
            if (analog >= 0) return analog;
            if (signal < 15 && Conductor(front))
            {
                analog = Analog(world.BlockAt(b.cell + facing * 2), -facing);
                int frame = GetComponent<MinecraftItemFrames>()?.AnalogSignal(
                    b.cell + facing * 2, facing) ?? 0;
                if (analog >= 0 || frame > 0)
                    return Mathf.Max(analog, frame);
            }
        }
        return signal;
    }
    /// <summary>
    /// Returns -1 when the block has no comparator reading. Cake gives (7 - bites) * 2, so 0 bites
    /// gives 14 and 6 bites gives 2. Copper statues give pose index + 1, so 1 to 4, or 0 for an
    /// unlisted pose.
    /// </summary>
    int Analog(MinecraftPlacedBlock block, Vector3Int? towards = null)
    {
        if (block == null) return -1; string id = block.blockId;
        if (id == "minecraft:cake") return (7 - Number(block, "bites")) * 2;
        if (id == "minecraft:candle_cake" || id.EndsWith("_candle_cake", StringComparison.Ordinal)) return 14;
        if (id == "minecraft:creaking_heart") return GetComponent<MinecraftEntityWorld>()?.CreakingHeartOutput(block) ?? 0;
        if (MinecraftCopperStatueModels.Supports(id))
        {
            string[] poses = { "standing", "sitting", "running", "star" };
            return Array.IndexOf(poses, Value(block, "copper_golem_pose", "standing")) + 1;
        }
        if (MinecraftCommandBlockEntities.IsCommandBlock(id))
            return GetComponent<MinecraftCommandBlockEntities>()?.ComparatorOutput(block) ?? 0;
        if (MinecraftSculk.IsSensor(id)) return GetComponent<MinecraftSculk>()?.ComparatorOutput(block) ?? 0;
        if (block.state.ContainsKey("analog_output")) return Number(block, "analog_output");
        // Non-containers and ender chests return -1; other containers delegate, returning -1 if
        // the component is absent.
        return MinecraftContainers.GetKind(id) switch
        {
            MinecraftContainers.Kind.None or MinecraftContainers.Kind.EnderChest => -1,
            _ => GetComponent<MinecraftContainers>()?.ComparatorOutput(block, towards) ?? -1,
        };
    }
    /// <summary>
    /// The output is 0 when the side input exceeds the rear input. Otherwise compare mode passes
    /// the rear input and subtract mode gives rear minus side: rear 10 and side 4 give 10 or 6,
    /// while side 12 gives 0.
    /// </summary>
    int ComparatorOutput(MinecraftPlacedBlock b)
    {
        int rear = Input(b), side = SideInput(b, false);
        return rear >= side ? Value(b, "mode", "compare") == "subtract" ? rear - side : rear : 0;
    }
    /// <summary>
    /// Counts the player, available NPCs and, except on stone and polished blackstone plates,
    /// dropped items inside the plate's box. Heavy plates give ceil(min(count,150)/10), so 1 gives
    /// 1 and 11 gives 2; light plates give min(15, count); the rest are on or off.
    /// </summary>
    void Plate(MinecraftPlacedBlock b)
    {
        // A powered plate waits until its recheck tick before it is polled again.
        if (plateChecks.TryGetValue(b.cell, out int nextCheck) && nextCheck > ticks) return;
        int oldPower = Flag(b, "powered") ? 15 : Number(b, "power");
        float span = 2.5f; var bounds = new Bounds(b.transform.position + new Vector3(.5f, .125f, .5f) * span, new Vector3(.875f, .25f, .875f) * span);
        int count = 0; var player = manager.minecraftController;
        if (!manager.isSpectator && player.Simulation != null)
        {
            // Converts the player's simulation box to world space before testing overlap.
            var box = player.Simulation.Bounds; var playerBounds = new Bounds(player.ToWorld((box.min + box.max) * .5), player.ToWorld(box.max - box.min));
            if (bounds.Intersects(playerBounds)) count++;
        }
        foreach (var npc in MinecraftNpcHealth.All)
            if (npc != null && npc.IsAvailable && npc.BodyBounds.Intersects(bounds)) count++;
        if (b.blockId != "minecraft:stone_pressure_plate" && b.blockId != "minecraft:polished_blackstone_pressure_plate")
            foreach (var item in MinecraftDroppedItem.All)
                if (item != null && item.gameObject.activeInHierarchy && bounds.Contains(item.transform.position)) count++;
        if (b.blockId == "minecraft:heavy_weighted_pressure_plate")
            Set(b, "power", Mathf.CeilToInt(Mathf.Min(count, 150) / 10f).ToString());
        else if (b.blockId == "minecraft:light_weighted_pressure_plate")
            Set(b, "power", Mathf.Min(15, count).ToString());
        else Set(b, "powered", count > 0 ? "true" : "false");
        int newPower = Flag(b, "powered") ? 15 : Number(b, "power");
        // While powered, the plate is rechecked after 10 ticks if weighted and 20 ticks otherwise.
        // An unpowered plate is polled every tick.
        if (newPower > 0) plateChecks[b.cell] = ticks + (b.blockId.Contains("weighted") ? 10 : 20);
        else plateChecks.Remove(b.cell);
        bool stone = b.blockId == "minecraft:stone_pressure_plate" || b.blockId == "minecraft:polished_blackstone_pressure_plate";
        // A click sounds only when power crosses between zero and non-zero.
        if ((oldPower == 0) != (newPower == 0))
            MinecraftAudio.PlayAt(stone ? "block.stone_pressure_plate.click_" + (newPower > 0 ? "on" : "off") :
                b.blockId.Contains("weighted") ? "block.metal_pressure_plate.click_" + (newPower > 0 ? "on" : "off") :
                "block.wooden_pressure_plate.click_" + (newPower > 0 ? "on" : "off"), b.transform.position, .3f, newPower > 0 ? 0.6f : 0.5f);
    }
    /// <summary>
    /// Called once per simulation step from outside this class.
    /// </summary>
    public void Tick()
    {
        // The tick counter advances only while active, unpaused and in mode, so schedules freeze
        // otherwise.
        if (!active || manager.WorldPaused || !manager.isMinecraftMode) return; ticks++;
        dueWork.Clear();
        if (pending.Count > 0)
        {
            foreach (var item in pending)
                if (item.Value.due <= ticks)
                    dueWork.Add(new DueWork
                    {
                        cell = item.Key, task = item.Value, order = dueWork.Count
                    });
            if (dueWork.Count > 1) dueWork.Sort(DueOrder);
        }
        foreach (var due in dueWork)
        {
            // Removed before applying, so handlers below can schedule a new entry for the same
            // cell, as the observer's off step does.
            pending.Remove(due.cell);
            var block = world.BlockAt(due.cell); var task = due.task;
            // A change is dropped if its block was removed or replaced by a different id.
            if (block == null || block.blockId != task.id) continue;
            // A locked repeater discards its due change.
            if (block.blockId == "minecraft:repeater" && SideInput(block, true) > 0) continue;
            if (Torch(block))
            {
                // Torches ignore the task value and recompute: lit only when the attached block
                // sends no signal and no burnout is active.
                bool lit = SignalFrom(block.cell + Attached(block), -Attached(block)) == 0 &&
                    (!burntUntil.TryGetValue(block.cell, out int until) || ticks >= until);
                if (!lit && Flag(block, "lit"))
                {
                    if (!torchToggles.TryGetValue(block.cell, out var toggles))
                        torchToggles[block.cell] = toggles = new Queue<int>();
                    toggles.Enqueue(ticks);
                    while (toggles.Count > 0 && ticks - toggles.Peek() > 60) toggles.Dequeue();
                    // Eight turn-offs within 60 ticks keep the torch unlit for 160 ticks.
                    if (toggles.Count >= 8) burntUntil[block.cell] = ticks + 160;
                }
                Set(block, "lit", lit ? "true" : "false");
                continue;
            }
            if (block.blockId == "minecraft:comparator")
            {
                // Comparators recompute their output when due, so the output is current rather
                // than whatever was scheduled.
                int output = ComparatorOutput(block); Set(block, "output", output.ToString()); Set(block, "powered", output > 0 ? "true" : "false"); continue;
            }
            Set(block, task.key, task.value);
            // Completes the observer pulse by turning it off 2 ticks later.
            if (block.blockId == "minecraft:observer" && task.value == "true") Schedule(block, "powered", "false", 2);
            // A repeater that turns on after its input has already gone schedules its own
            // turn-off, stretching short pulses to its delay.
            if (block.blockId == "minecraft:repeater" && task.value == "true" && Input(block) == 0)
                Schedule(block, "powered", "false", Number(block, "delay", 1) * 2);
        }
        if (componentsChanged)
        {
            // The snapshot is rebuilt only after the index changed.
            componentSnapshot = components.Values.ToArray();
            componentsChanged = false;
        }
        var evaluation = componentSnapshot; LastEvaluatedBlocks = evaluation.Length;
        foreach (var block in evaluation)
            if (block != null && world.BlockAt(block.cell) == block && block.blockId.EndsWith("pressure_plate", StringComparison.Ordinal)) Plate(block);
        // Wire shape and power are recomputed only when something marked them dirty.
        if (dirty) { dirty = false; RecomputeWires(evaluation); }
        foreach (var block in evaluation)
        {
            // Skips snapshot entries whose block has since been removed or replaced.
            if (block == null || world.BlockAt(block.cell) != block) continue;
            string id = block.blockId;
            if (Torch(block))
            {
                bool lit = SignalFrom(block.cell + Attached(block), -Attached(block)) == 0 &&
                    (!burntUntil.TryGetValue(block.cell, out int until) || ticks >= until);
                // Torches change 2 ticks after their input changes.
                if (lit != Flag(block, "lit")) Schedule(block, "lit", lit ? "true" : "false", 2);
            }
            else if (id == "minecraft:repeater")
            {
                // Locks while another diode powers a side. The delay setting of 1–4 becomes 2–8
                // ticks.
                bool locked = SideInput(block, true) > 0; Set(block, "locked", locked ? "true" : "false");
                bool input = Input(block) > 0; if (!locked && input != Flag(block, "powered")) Schedule(block, "powered", input ? "true" : "false", Number(block, "delay", 1) * 2);
            }
            else if (id == "minecraft:comparator")
            {
                // Schedules a recompute only when the stored output or powered flag is out of
                // date.
                int output = ComparatorOutput(block); if (output != Number(block, "output") || Flag(block, "powered") != output > 0) Schedule(block, "output", output.ToString(), 2);
            }
            else if (id == "minecraft:redstone_lamp")
            {
                // A lamp lights immediately and cancels any pending turn-off. It goes dark 4 ticks
                // after losing power.
                if (GetSignal(block.cell) > 0) { pending.Remove(block.cell); Set(block, "lit", "true"); }
                else if (Flag(block, "lit")) Schedule(block, "lit", "false", 4);
            }
            else if (id == "minecraft:tnt" && GetSignal(block.cell) > 0) MinecraftExplosives.PrimeBlock(block, 80, true);
            else if (id == "minecraft:piston" || id == "minecraft:sticky_piston")
                GetComponent<MinecraftPistons>()?.ApplyPower(block, HasPistonSignal(block));
            else if (id == "minecraft:note_block" || MinecraftMobHeads.Supports(id))
            {
                // Note blocks play only on a rising edge.
                bool on = GetSignal(block.cell) > 0;
                if (on != Flag(block, "powered"))
                {
                    if (on && id == "minecraft:note_block") MinecraftMobHeads.PlayNote(block, false);
                    Set(block, "powered", on ? "true" : "false");
                }
            }
            else if (MinecraftPairedBlocks.IsInteractive(id))
            {
                // Doors combine power on both halves, so either half opens the pair.
                bool on = GetSignal(block.cell) > 0;
                var pairs = GetComponent<MinecraftPairedBlocks>();
                var other = MinecraftPairedBlocks.IsDoor(id) ? pairs.OtherHalf(block) : null;
                if (other != null) on |= GetSignal(other.cell) > 0;
                pairs.ApplyPower(block, on);
            }
        }
    }
    /// <summary>
    /// One scheduled state write, valid only while the cell still holds a block with this id.
    /// </summary>
    sealed class Pending { public string id, key, value; public int due; }
    /// <summary>
    /// order is the position in collection order and breaks ties between equal due ticks.
    /// </summary>
    struct DueWork { public Vector3Int cell; public Pending task; public int order; }
}
