/*
 * Keeps two-cell doors and beds consistent and handles opening doors, trapdoors and fence gates.
 * World change events mark the changed cell and its neighbours dirty, and Tick later re-checks
 * each dirty block: it removes a pair whose partner is gone or whose lower door half lost support,
 * and refreshes a gate's in_wall flag. Placement builds block-state dictionaries from the player's
 * facing and hit point, and TryPlace writes both halves, undoing the first if the second fails.
 * Interaction and power copy the state, set open, mirror it onto a door's other half, and play a
 * toggle sound with a sculk emission. Resolve lazily fetches sibling components, so public entry
 * points call it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

/// <summary>Shared state, validity and actions for two-part blocks plus trapdoors and fence gates.</summary>
public sealed class MinecraftPairedBlocks : MonoBehaviour
{
    private MinecraftBlockWorld world;
    private MinecraftIntegrationManager manager;
    private MinecraftPlayerController motor;
    private MinecraftInventory inventory;
    /// <summary>
    /// Cells waiting for re-check; the set removes duplicates, so a cell changed several times
    /// between ticks is checked once.
    /// </summary>
    private readonly HashSet<Vector3Int> dirty = new HashSet<Vector3Int>();
    /// <summary>
    /// Resolve runs on nearly every call, so this flag keeps the Changed handler from being added
    /// more than once and tells OnDestroy whether to remove it.
    /// </summary>
    private bool subscribed;

    private void Resolve()
    {
        if (world == null) world = GetComponent<MinecraftBlockWorld>();
        if (manager == null) manager = GetComponent<MinecraftIntegrationManager>();
        if (motor == null) motor = GetComponent<MinecraftPlayerController>();
        if (inventory == null) inventory = GetComponent<MinecraftInventory>();
        if (world != null && !subscribed) { world.Changed += Changed; subscribed = true; }
    }

    private void Awake() { Resolve(); }
    private void OnDestroy() { if (subscribed && world != null) world.Changed -= Changed; }
    private void Changed(Vector3Int cell)
    {
        // Above and below are marked because door halves stack and a lower door half depends on
        // the block beneath it.
        dirty.Add(cell); dirty.Add(cell + Vector3Int.up); dirty.Add(cell + Vector3Int.down);
        // Horizontal neighbours are marked too, so bed partners and gates beside walls get
        // re-checked.
        foreach (Vector3Int direction in MinecraftBlockConnections.Directions) dirty.Add(cell + direction);
    }

    public void Tick()
    {
        Resolve();
        // While not in Minecraft mode or while paused, queued cells stay in the set until a later
        // tick.
        if (dirty.Count == 0 || manager == null || !manager.isMinecraftMode || manager.WorldPaused) return;
        // The set is copied and cleared first because removing a pair raises Changed, which adds
        // new cells; those are handled on the next Tick instead of altering the set during the
        // loop.
        Vector3Int[] cells = dirty.ToArray();
        dirty.Clear();
        foreach (Vector3Int cell in cells) UpdateNeighbor(world.BlockAt(cell));
    }

    /// <summary>
    /// The trapdoor check is needed because "_trapdoor" also ends with "_door".
    /// </summary>
    public static bool IsDoor(string id) => id != null && id.StartsWith("minecraft:", StringComparison.Ordinal) && id.EndsWith("_door", StringComparison.Ordinal) && !id.EndsWith("_trapdoor", StringComparison.Ordinal);
    public static bool IsBed(string id) => id != null && id.StartsWith("minecraft:", StringComparison.Ordinal) && id.EndsWith("_bed", StringComparison.Ordinal);
    public static bool IsTrapdoor(string id) => id != null && id.StartsWith("minecraft:", StringComparison.Ordinal) && id.EndsWith("_trapdoor", StringComparison.Ordinal);
    public static bool IsGate(string id) => id != null && id.StartsWith("minecraft:", StringComparison.Ordinal) && id.EndsWith("_fence_gate", StringComparison.Ordinal);
    public static bool IsPaired(string id) => IsDoor(id) || IsBed(id);
    public static bool IsInteractive(string id) => IsDoor(id) || IsTrapdoor(id) || IsGate(id);

    public static string Facing(Vector3 forward)
    {
        // Angle is 0 for +z and 90 for -x; dividing by 90 and adding .5 before flooring rounds to
        // the nearest quarter turn, and & 3 wraps negatives, e.g. -x gives 1 (west), +x gives -1 &
        // 3 = 3 (east), -z gives 2 (north).
        float degrees = Mathf.Atan2(-forward.x, forward.z) * Mathf.Rad2Deg;
        return (Mathf.FloorToInt(degrees / 90f + 0.5f) & 3) switch { 2 => "north", 1 => "west", 0 => "south", _ => "east" };
    }

    /// <summary>
    /// Any string other than east, west or south maps to north (0,0,-1).
    /// </summary>
    public static Vector3Int Direction(string facing) => facing == "east" ? Vector3Int.right : facing == "west" ? Vector3Int.left : facing == "south" ? new Vector3Int(0, 0, 1) : new Vector3Int(0, 0, -1);
    public static string Opposite(string facing) => facing == "east" ? "west" : facing == "west" ? "east" : facing == "south" ? "north" : "south";
    private static string Value(Dictionary<string, string> state, string name, string fallback) => state != null && state.TryGetValue(name, out string value) ? value : fallback;
    /// <summary>
    /// A missing key reads as false; only the exact text "true" counts as set.
    /// </summary>
    private static bool Flag(Dictionary<string, string> state, string name) => Value(state, name, "false") == "true";

    public Dictionary<string, string> PlacementState(Vector3Int cell, string id, Vector3 forward, Vector3 hitPoint, Vector3 normal)
    {
        Resolve();
        var state = MinecraftBlockCatalog.State(id);
        string facing = Facing(forward);
        if (IsPaired(id) || IsGate(id)) state["facing"] = facing;
        if (IsDoor(id)) { state["half"] = "lower"; state["hinge"] = Hinge(cell, facing, hitPoint); }
        if (IsBed(id)) { state["part"] = "foot"; state["occupied"] = "false"; }
        // A mostly horizontal normal means a side hit: facing follows the normal and half depends
        // on hit height within the 2.5-unit cell, e.g. y 26.5 in cell 10 gives 10.6 - 10 = .6, so
        // top. A hit on a block's top gives bottom and on its underside top, facing opposite the
        // player.
        if (IsTrapdoor(id)) { bool side = Mathf.Abs(normal.y) < .5f; state["facing"] = side ? Facing(normal) : Opposite(facing); state["half"] = side ? hitPoint.y / 2.5f - cell.y > .5f ? "top" : "bottom" : normal.y > 0 ? "bottom" : "top"; state["waterlogged"] = "false"; }
        // The chained assignment clears both open and powered.
        if (IsInteractive(id)) { state["open"] = state["powered"] = "false"; }
        if (IsGate(id)) state["in_wall"] = InWall(cell, facing) ? "true" : "false";
        return state;
    }

    public bool TryPlace(Vector3Int cell, string id, Vector3 playerForward, Vector3 hitPoint)
    {
        Resolve();
        if (!IsPaired(id) || manager == null || !manager.isMinecraftMode || manager.isAdventure || manager.isSpectator) return false;
        // The upward normal only affects trapdoor logic, which paired blocks never take; the upper
        // state starts as a copy of the lower.
        var lower = PlacementState(cell, id, playerForward, hitPoint, Vector3.up); var upper = new Dictionary<string, string>(lower);
        // A door's second cell is directly above; a bed's head is one cell along its facing.
        Vector3Int other = cell + (IsDoor(id) ? Vector3Int.up : Direction(lower["facing"]));
        upper[IsDoor(id) ? "half" : "part"] = IsDoor(id) ? "upper" : "head";
        if (world.BlockAt(cell) != null || world.BlockAt(other) != null || (IsDoor(id) && !Supported(cell))) return false;
        // Geometry and collision for both halves are checked before anything is written, so a
        // failure here leaves the world unchanged.
        if (!MinecraftBlockModels.HasGeometry(id, lower) || !MinecraftBlockModels.HasGeometry(id, upper) || !world.CanPlace(cell, MinecraftBlockCatalog.GetCollisionBoxes(id,lower), false) || !world.CanPlace(other, MinecraftBlockCatalog.GetCollisionBoxes(id,upper), false)) return false;
        if (!world.Place(cell, id, lower)) return false;
        // If the second half fails, the first is removed again and transforms are synced so
        // physics queries see the removal at once.
        if (!world.Place(other, id, upper)) { world.RemoveForPriming(world.BlockAt(cell)); UnityEngine.Physics.SyncTransforms(); return false; }
        return true;
    }

    public MinecraftPlacedBlock OtherHalf(MinecraftPlacedBlock block)
    {
        Resolve();
        if (block == null || !IsPaired(block.blockId)) return null;
        bool door = IsDoor(block.blockId);
        // Lower door looks up, upper looks down; a foot looks along its facing and a head against
        // it, e.g. an east-facing foot at (3,0,3) pairs with (4,0,3).
        Vector3Int offset = door ? (Value(block.state, "half", "lower") == "lower" ? Vector3Int.up : Vector3Int.down) : Direction(Value(block.state, "facing", "north")) * (Value(block.state, "part", "foot") == "foot" ? 1 : -1);
        var other = world.BlockAt(block.cell + offset);
        string key = door ? "half" : "part";
        // The neighbour counts only if it has the same id and a different half or part value.
        return other != null && other.blockId == block.blockId && Value(other.state, key, "") != Value(block.state, key, "") ? other : null;
    }

    public bool RemovePair(MinecraftPlacedBlock block, MinecraftItemStack tool, bool dropItems, bool obeyHarvest, out List<MinecraftItemStack> drops)
    {
        Resolve(); drops = new List<MinecraftItemStack>();
        // The block must still be the one stored at its cell, so a stale reference is refused.
        if (block == null || !IsPaired(block.blockId) || world.BlockAt(block.cell) != block) return false;
        var other = OtherHalf(block);
        // Drops are looked up as the lower half or head whichever half was passed, so the lookup
        // is the same for either half.
        var lookup = new Dictionary<string, string>(block.state); lookup[IsDoor(block.blockId) ? "half" : "part"] = IsDoor(block.blockId) ? "lower" : "head";
        // With obeyHarvest false the tool check is skipped; the tool may be null.
        if (dropItems && (!obeyHarvest || MinecraftBlockCatalog.CanHarvest(tool?.id, block.blockId))) drops.AddRange(MinecraftBlockCatalog.GetDrops(block.blockId, tool, lookup));
        // Only the partner's removal depends on the if; the given block is removed in every case.
        if (other != null) world.RemoveForPriming(other); world.RemoveForPriming(block);
        return true;
    }

    public bool TryInteract(MinecraftPlacedBlock block)
    {
        Resolve(); if (block == null || !IsInteractive(block.blockId) || manager == null || !manager.isMinecraftMode || manager.isSpectator) return false;
        // Iron doors and trapdoors do not toggle by hand; ApplyPower still changes them.
        if (block.blockId == "minecraft:iron_door" || block.blockId == "minecraft:iron_trapdoor") return false;
        var state = new Dictionary<string, string>(block.state); bool open = !Flag(state, "open");
        // When a gate opens, if it faces opposite the player's facing it is turned to the player's
        // facing.
        if (IsGate(block.blockId) && open) { var facing = Facing(transform.forward); if (Value(state,"facing","north")==Opposite(facing)) state["facing"]=facing; }
        state["open"] = open ? "true" : "false"; ChangeState(block, state); PlayToggle(block.blockId, block.cell, open, true); motor.TriggerSwing(); return true;
    }

    private void ChangeState(MinecraftPlacedBlock block, Dictionary<string,string> state)
    {
        // Only doors mirror the state; the partner keeps its own half value so the pair stays
        // lower and upper.
        var other = IsDoor(block.blockId) ? OtherHalf(block) : null; if (other != null){var partner=new Dictionary<string,string>(state);partner["half"]=Value(other.state,"half","upper");world.UpdatePlacedState(other,partner);}
        world.UpdatePlacedState(block,state);
    }

    public bool ApplyPower(MinecraftPlacedBlock block, bool powered)
    {
        // Nothing happens when the powered flag already matches.
        Resolve(); if (block == null || !IsInteractive(block.blockId) || Flag(block.state,"powered")==powered) return false;
        // Power sets open to the same value as powered.
        var state = new Dictionary<string,string>(block.state); bool wasOpen = Flag(state,"open"); state["powered"] = state["open"] = powered ? "true" : "false"; ChangeState(block,state);
        // The sound plays only if open actually changed.
        if (wasOpen != powered) PlayToggle(block.blockId, block.cell, powered); return true;
    }

    /// <summary>
    /// A full sweep checks every placed block, so pending dirty cells are dropped; the array copy
    /// lets removals change the world during the loop.
    /// </summary>
    public void UpdateNeighbors() { Resolve(); dirty.Clear(); foreach (var block in world.PlacedBlocks.ToArray()) UpdateNeighbor(block); }
    private void UpdateNeighbor(MinecraftPlacedBlock block)
    {
        if (block == null || world.BlockAt(block.cell) != block) return;
        if (IsPaired(block.blockId))
        {
            // The block stays if its partner exists and it is not a door, is an upper half, or is
            // a supported lower half; otherwise the pair is broken.
            if (OtherHalf(block) != null && (!IsDoor(block.blockId) || Value(block.state,"half","lower") != "lower" || Supported(block.cell))) return;
            // Cell centre: the cell is 2.5 units wide, so 1.25 is added on each axis.
            Vector3 origin = MinecraftBlockWorld.CellOrigin(block.cell) + Vector3.one * 2.5f / 2f;
            // The pair is removed even when the block_drops rule is off; only spawning of the
            // items depends on it.
            if (RemovePair(block, new MinecraftItemStack(), true, false, out var drops) && MinecraftCommandRules.GetBool("block_drops")) foreach (MinecraftItemStack stack in drops) if (!stack.IsEmpty) MinecraftDroppedItem.SpawnAt(inventory, stack, origin, 10);
            UnityEngine.Physics.SyncTransforms();
        }
        else if (IsGate(block.blockId))
        {
            bool wall = InWall(block.cell, Value(block.state,"facing","north")); if (wall != Flag(block.state,"in_wall")) { var state=new Dictionary<string,string>(block.state); state["in_wall"]=wall?"true":"false"; world.UpdatePlacedState(block,state); }
        }
    }

    private bool InWall(Vector3Int cell, string facing)
    {
        // The two cells beside the gate are checked: ±x for north or south facing, ±z for east or
        // west.
        Vector3Int side = facing == "north" || facing == "south" ? Vector3Int.right : new Vector3Int(0,0,1);
        var one = world.BlockAt(cell + side); var two = world.BlockAt(cell - side);
        return (one != null && MinecraftBlockCatalog.HasTag(one.blockId, "walls")) || (two != null && MinecraftBlockCatalog.HasTag(two.blockId, "walls"));
    }

    public bool Supported(Vector3Int cell)
    {
        // Five points, four corners inset by 5% and the centre, each cast a 0.04-unit ray down
        // from 0.02 above the cell floor; every point needs an upward-facing hit (normal.y > .5)
        // that is neither the player nor an NPC.
        Resolve(); float scale=2.5f; Vector3 origin=MinecraftBlockWorld.CellOrigin(cell);
        var points=new[]{new Vector2(.05f,.05f),new Vector2(.95f,.05f),new Vector2(.05f,.95f),new Vector2(.95f,.95f),new Vector2(.5f,.5f)};
        foreach(Vector2 point in points){bool contact=false;Vector3 start=origin+new Vector3(point.x*scale,.02f,point.y*scale);foreach(var hit in UnityEngine.Physics.RaycastAll(start,Vector3.down,.04f,~0,QueryTriggerInteraction.Ignore)){if(!motor.IsSelf(hit.collider)&&hit.collider.GetComponentInParent<MinecraftNpcHealth>()==null&&hit.normal.y>.5f){contact=true;break;}}if(!contact)return false;}
        return true;
    }

    /// <summary>
    /// Collision boxes are in unit-cell coordinates; a block counts as full when one box covers the
    /// whole 0..1 cube.
    /// </summary>
    private bool FullBlock(Vector3Int cell){var block=world.BlockAt(cell);return block!=null&&MinecraftBlockCatalog.GetCollisionBoxes(block.blockId,block.state).Any(b=>b.min.x<=0&&b.min.y<=0&&b.min.z<=0&&b.max.x>=1&&b.max.y>=1&&b.max.z>=1);}
    private string Hinge(Vector3Int cell, string facing, Vector3 hit)
    {
        // side is forward turned a quarter, e.g. north (0,0,-1) gives side (-1,0,0).
        Vector3Int forward=Direction(facing), side=new Vector3Int(forward.z,0,-forward.x), opposite=-side;
        // Full blocks next to the lower or upper cell on the side lower the score; those on the
        // opposite side raise it.
        int score=(FullBlock(cell+side)?-1:0)+(FullBlock(cell+side+Vector3Int.up)?-1:0)+(FullBlock(cell+opposite)?1:0)+(FullBlock(cell+opposite+Vector3Int.up)?1:0);
        var sideBlock=world.BlockAt(cell+side); var oppositeBlock=world.BlockAt(cell+opposite); bool sideDoor=sideBlock!=null&&IsDoor(sideBlock.blockId)&&Value(sideBlock.state,"half","lower")=="lower", oppositeDoor=oppositeBlock!=null&&IsDoor(oppositeBlock.blockId)&&Value(oppositeBlock.state,"half","lower")=="lower";
        // Right when only the side cell holds a lower door half or the score is positive; then
        // left when only the opposite cell does or the score is negative.
        if(sideDoor&&!oppositeDoor||score>0)return "right";if(oppositeDoor&&!sideDoor||score<0)return "left";
        // On a tie the hit point within the cell decides, e.g. facing north with hit x fraction .7
        // gives right.
        Vector3 point=hit/2.5f-cell; if(forward.x<0&&point.z<.5f||forward.x>0&&point.z>.5f||forward.z<0&&point.x>.5f||forward.z>0&&point.x<.5f)return "right";return "left";
    }

    public static string ToggleSound(string id, bool open)
    {
        // Cherry, bamboo, crimson and warped ids get a wood-type prefix; gates use it directly.
        string prefix=id.Contains("cherry")?"cherry_wood_":id.Contains("bamboo")?"bamboo_wood_":id.Contains("crimson")||id.Contains("warped")?"nether_wood_":"";
        if(IsGate(id))return "block."+prefix+"fence_gate"+(open?".open":".close");
        // Doors and trapdoors without that prefix fall back to copper, iron or wooden, e.g. an oak
        // trapdoor opening gives "block.wooden_trapdoor.open".
        if(prefix.Length==0)prefix=id.Contains("copper")?"copper_":id.Contains("iron")?"iron_":"wooden_";
        return "block."+prefix+(IsTrapdoor(id)?"trapdoor":"door")+(open?".open":".close");
    }
    private static void PlayToggle(string id, Vector3Int cell, bool open, bool player = false)
    {
        Vector3 position=MinecraftBlockWorld.CellOrigin(cell)+Vector3.one*2.5f/2f;
        // Pitch varies between 0.9 and 1.0.
        MinecraftAudio.PlayAt(ToggleSound(id,open), position, 1, .9f+UnityEngine.Random.value*.1f);
        // Emits 10 when opening and 9 when closing, passing whether a player caused it.
        MinecraftSculk.Emit(open?10:9, position, player);
    }
}
