/*
 * Keeps every placed block in a dictionary keyed by integer cell, where one cell is BlockSize
 * world units on a side, and drives how the player targets, mines, uses and places blocks
 * alongside the native school sections, doors and furniture. Each frame, Update ray-casts for a
 * Target, draws its outline and handles pick and creative clicks. The fixed Tick accumulates
 * survival mining progress, grows nether vines and repeats use actions. All placement goes through
 * PlaceInternal, and most removal goes through RemoveForPriming or Break. Every change ends in
 * NotifyChanged, which either records the cell while a command batch is open or queues mesh
 * rebuilds for the cell and its six neighbours and raises Changed. EnterMode must run before
 * blocks can be placed, because it sets the active flag and creates the parent object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The negative order makes Unity run this component's Update before scripts at the default order
/// of zero, so CurrentTarget is already set for them in the same frame.
/// </summary>
[DefaultExecutionOrder(-20)]
public sealed class MinecraftBlockWorld : MonoBehaviour
{
    /// <summary>
    /// World units per cell. WorldCell divides by this value and CellOrigin multiplies by it, so
    /// cell (1,0,-1) has its minimum corner at (2.5,0,-2.5).
    /// </summary>
    public const float BlockSize = 2.5f;
    /// <summary>
    /// Reach measured in cells. EffectiveInteractionRange adds 0.5 in creative and clamps the
    /// result to 0..64, and ray lengths multiply it by BlockSize. For example, 4.5 gives 11.25
    /// world units, or 12.5 in creative.
    /// </summary>
    public float BlockInteractionRange = 4.5f;
    /// <summary>
    /// Final multiplier that ProgressPerTick applies to every mining speed after potion effects.
    /// </summary>
    public float BaseBlockBreakSpeed = 1f;
    /// <summary>
    /// Added to the tool speed only when that speed is above 1, together with the efficiency term,
    /// and clamped to 0..1024.
    /// </summary>
    public float BaseMiningEfficiency;
    /// <summary>
    /// Speed factor used while the player's head is underwater. It is multiplied by 5 when the item
    /// in slot 39 has aqua affinity, and clamped to 0..20.
    /// </summary>
    public float BaseSubmergedMiningSpeed = .2f;
    /// <summary>
    /// These sibling component references are filled lazily by Resolve, so public entry points call
    /// Resolve before using them.
    /// </summary>
    private MinecraftIntegrationManager manager;
    private MinecraftPlayerController motor;
    private MinecraftInventory inventory;
    private MinecraftPlayerStats stats;
    private MinecraftSchoolTiles school;
    private MinecraftSchoolDoors doors;
    private MinecraftSchoolFurniture furniture;
    /// <summary>
    /// Parent of every placed block object. PlaceInternal and SetBlockFromCommand attach new blocks
    /// to it, so EnterMode must have created it first, and ExitMode hides all blocks at once by
    /// deactivating it.
    /// </summary>
    private GameObject root;
    /// <summary>
    /// Holds the outline LineRenderer. EnterMode creates it and UpdateOutline moves its sixteen
    /// points around the target bounds.
    /// </summary>
    private GameObject selection;
    /// <summary>
    /// Crack overlay object. UpdateCracks shows it only while there is mining progress, and
    /// ResetMining hides it.
    /// </summary>
    private GameObject cracks;
    private LineRenderer outline;
    private Material outlineMaterial;
    private Material crackMaterial;
    private Mesh crackMesh;
    /// <summary>
    /// Target found for the current frame by Update. It is null when nothing is targeted, and Break
    /// sets it to null after a successful break.
    /// </summary>
    private Target target;
    /// <summary>
    /// Key of the target being mined. Together with miningTool it decides whether progress carries
    /// over to the next tick.
    /// </summary>
    private string miningKey;
    private string miningTool;
    /// <summary>
    /// Break fraction accumulated by MineTick. The block breaks when it reaches 1, and it resets
    /// whenever the target or tool changes or the attack key is released.
    /// </summary>
    private float progress;
    /// <summary>
    /// Ticks left before mining may break another block. It is set to 5 after a break or
    /// debug-stick use and counts down in Tick.
    /// </summary>
    private int destroyDelay;
    /// <summary>
    /// Ticks left before another use or placement. It is set to 4 after each successful use, and
    /// both TryUseBlock and the repeated-use path in Tick wait for it to reach zero.
    /// </summary>
    private int placeDelay;
    /// <summary>
    /// Counts Tick calls. It drives block model animations, and the mining hit sound plays only on
    /// every fourth tick.
    /// </summary>
    private int worldTicks;
    private bool active;
    /// <summary>
    /// Set by SuppressMiningUntilAttackReleased. Update clears it on the first frame the attack key
    /// is not held, and MineTick does nothing while it is set.
    /// </summary>
    private bool waitForAttackRelease;
    /// <summary>
    /// Loaded once from Resources on the first frame that OnGUI needs it.
    /// </summary>
    private Texture2D frostOverlay;
    /// <summary>
    /// Nesting depth of command batches. Only the outermost BeginCommandBatch resets the batch
    /// state, and only the matching outermost EndCommandBatch flushes it.
    /// </summary>
    private int commandBatchDepth;
    /// <summary>
    /// Set when a command removes a native school section or door, so EndCommandBatch refreshes the
    /// motor's world once.
    /// </summary>
    private bool commandNativeChanged;
    /// <summary>
    /// The single registry of placed blocks. Code treats a block as present only while this
    /// dictionary maps its cell to that same instance, which is why MovePlacedBlock and
    /// UpdatePlacedState compare BlockAt(cell) with the block.
    /// </summary>
    private readonly Dictionary<Vector3Int, MinecraftPlacedBlock> blocks = new();
    /// <summary>
    /// Frame of the last successful use. Along with placeDelay, it stops a second use in the same
    /// frame.
    /// </summary>
    private int lastPlaceFrame = -1;
    /// <summary>
    /// Frame in which attack was pressed while a block was targeted. HandledBlockAttackThisFrame
    /// exposes it to other components.
    /// </summary>
    private int blockAttackFrame = -1;
    /// <summary>
    /// The queue and the set below work as a pair, so each cell waits in the queue at most once
    /// until LateUpdate takes it out.
    /// </summary>
    private readonly Queue<Vector3Int> visualChanges = new();
    private readonly HashSet<Vector3Int> queuedVisuals = new();
    /// <summary>
    /// Cells currently holding any nether vine. TrackSourceInteraction keeps this set in step on
    /// every NotifyChanged, and TickSourceInteractions reads it.
    /// </summary>
    private readonly HashSet<Vector3Int> netherVineCells = new();
    /// <summary>
    /// Reusable snapshot of netherVineCells. Growing a vine places blocks, which calls
    /// NotifyChanged and edits the set, so the loop iterates this copy instead of the live set.
    /// </summary>
    private readonly List<Vector3Int> vineTickCells = new();
    /// <summary>
    /// Native school sections and doors, indexed by cell when a batch opens, so command lookups and
    /// edits at a cell can find them.
    /// </summary>
    private readonly Dictionary<Vector3Int, List<NativeCommandCell>> commandNativeCells = new();
    /// <summary>
    /// The set removes duplicate cells, and the list keeps the order in which each cell first
    /// changed so EndCommandBatch can replay them.
    /// </summary>
    private readonly HashSet<Vector3Int> commandChanges = new();
    private readonly List<Vector3Int> commandChangeOrder = new();
    /// <summary>
    /// The six axis neighbours, ordered down, up, -z, +z, -x, +x. They are used both to queue
    /// neighbour rebuilds and to build hidden-face masks.
    /// </summary>
    private static readonly Vector3Int[] faceDirections =
        { Vector3Int.down, Vector3Int.up, Vector3Int.back, Vector3Int.forward, Vector3Int.left, Vector3Int.right };

    /// <summary>
    /// May be a missing-section Target that previews where a removed school tile or door would be
    /// restored.
    /// </summary>
    public Target CurrentTarget => target;
    /// <summary>
    /// True for any present target, including school sections, doors and furniture, not only placed
    /// blocks.
    /// </summary>
    public bool TargetsBlock => target != null && !target.missing;
    public bool HandledBlockAttackThisFrame => blockAttackFrame == Time.frameCount;
    public float MiningProgress => progress;
    /// <summary>
    /// Counts only entries in the blocks dictionary. Native school geometry is not included.
    /// </summary>
    public int PlacedCount => blocks.Count;
    public IEnumerable<MinecraftPlacedBlock> PlacedBlocks => blocks.Values;

    /// <summary>
    /// Raised once per changed cell, after the visual rebuilds are queued. While a command batch is
    /// open, it waits until EndCommandBatch.
    /// </summary>
    public event Action<Vector3Int> Changed;
    /// <summary>
    /// Vine tracking runs first even inside a batch, so the vine set stays correct. Inside a batch
    /// the cell is only recorded; otherwise the cell and its neighbours are queued for rebuild and
    /// listeners are told.
    /// </summary>
    public void NotifyChanged(Vector3Int cell)
    {
        TrackSourceInteraction(cell);
        if (QueueCommandChange(cell)) return;
        NotifyCommandVisualChanged(cell);
        Changed?.Invoke(cell);
    }
    /// <summary>
    /// Neighbours are queued too, because each neighbour's hidden-face mask depends on what now
    /// occupies this cell.
    /// </summary>
    internal void NotifyCommandVisualChanged(Vector3Int cell)
    {
        QueueVisual(cell);
        foreach (var direction in faceDirections) QueueVisual(cell + direction);
    }
    private void QueueVisual(Vector3Int cell)
    {
        // HashSet.Add returns false for a cell that is already queued, so repeated changes in one
        // frame cause a single rebuild.
        if (queuedVisuals.Add(cell)) visualChanges.Enqueue(cell);
    }
    /// <summary>
    /// Builds a FaceBit mask of faces to cull. A face is hidden when the neighbour is occluding and
    /// solid on the touching side, or when both blocks share a glass-like class and id. The
    /// optional state lets UpdatePlacedState compute the mask for a new state before assigning it.
    /// </summary>
    private int HiddenFaces(MinecraftPlacedBlock block, Dictionary<string, string> state = null)
    {
        int mask = 0;
        MinecraftBlockDefinition definition = MinecraftBlockCatalog.Get(block.blockId);
        // Blocks of these classes cull a face only against the same block id. They never cull
        // against other blocks merely because those are glass too.
        bool glass =
            definition != null && (definition.blockClass == "TransparentBlock"
            || definition.blockClass == "HalfTransparentBlock"
            || definition.blockClass == "StainedGlassBlock"
            || definition.blockClass == "TintedGlassBlock"
            || definition.blockClass == "IceBlock"
            || definition.blockClass == "SlimeBlock"
            || definition.blockClass == "HoneyBlock"
            || definition.blockClass == "IronBarsBlock"
            || definition.blockClass == "StainedGlassPaneBlock");
        foreach (Vector3Int direction in faceDirections)
        {
            // Only entries in the blocks dictionary count as neighbours, so a face next to school
            // geometry or an empty cell stays visible.
            MinecraftPlacedBlock neighbour = BlockAt(block.cell + direction);
            if (neighbour == null) continue;
            MinecraftBlockDefinition ndef = MinecraftBlockCatalog.Get(neighbour.blockId);
            bool hidden = glass && neighbour.blockId == block.blockId;
            // Panes and bars replace the glass rule: they hide a face against the same id or
            // against another block tagged bars.
            if (definition != null && (definition.blockClass == "IronBarsBlock"
                || definition.blockClass == "StainedGlassPaneBlock"))
            {
                hidden = neighbour.blockId == block.blockId
                    || (MinecraftBlockCatalog.HasTag(block.blockId, "bars")
                    && MinecraftBlockCatalog.HasTag(neighbour.blockId, "bars"));
                // For a side neighbour, both ends must connect. For example, with direction
                // (-1,0,0) this block's west and the neighbour's east must both be "true".
                // Vertical neighbours keep the id or tag result.
                if (hidden && direction.y == 0)
                {
                    string edge = direction.x < 0 ? "west" : direction.x > 0 ? "east"
                        : direction.z < 0 ? "north" : "south";
                    string other = direction.x < 0 ? "east" : direction.x > 0 ? "west"
                        : direction.z < 0 ? "south" : "north";
                    hidden = (state ?? block.state).TryGetValue(edge, out string thisConnection)
                        && thisConnection == "true"
                        && neighbour.state.TryGetValue(other, out string otherConnection)
                        && otherConnection == "true";
                }
            }
            // The neighbour is tested on -direction, the face that points back at this block. For
            // example, for the up neighbour its down face is checked.
            if (hidden || (ndef != null && !ndef.noOcclusion
                && MinecraftBlockConnections.IsFaceSolid(neighbour.blockId, neighbour.state, -direction)))
                mask |= MinecraftBlockModels.FaceBit(direction);
        }
        return mask;
    }
    /// <summary>
    /// Rebuilds at most 256 queued cells per frame, and any remainder waits for later frames.
    /// Nothing is rebuilt while the mode is inactive, but the queue is kept.
    /// </summary>
    private void LateUpdate()
    {
        if (!active) return;
        for (int i = 0; i < 256 && visualChanges.Count > 0; i++)
        {
            Vector3Int cell = visualChanges.Dequeue();
            // Removing the cell from the set before rebuilding lets a later change queue it again.
            queuedVisuals.Remove(cell);
            MinecraftPlacedBlock block = BlockAt(cell);
            // These ids are skipped by this rebuild pass, and mob heads take their own refresh
            // path below.
            if (block == null || MinecraftFluids.IsFluid(block.blockId) || MinecraftBanner.IsBanner(block.blockId)
                || block.blockId == "minecraft:bell" || MinecraftContainerModels.Supports(block.blockId))
                continue;
            if (MinecraftMobHeads.Supports(block.blockId))
            {
                MinecraftMobHeads.RefreshVisual(block);
                continue;
            }
            // The model mesh is looked up on the block's children. Blocks without a MeshFilter are
            // skipped.
            MeshFilter filter = block.GetComponentInChildren<MeshFilter>();
            if (filter == null) continue;
            MinecraftBlockModels.Geometry geometry = MinecraftBlockModels.BuildWorld(
                block.blockId, block.state, HiddenFaces(block));
            // The renderer is touched only when BuildWorld returns a different mesh instance from
            // the one already assigned.
            if (filter.sharedMesh != geometry.mesh)
            {
                filter.sharedMesh = geometry.mesh;
                filter.GetComponent<MeshRenderer>().sharedMaterials = geometry.materials;
            }
        }
    }
    /// <summary>
    /// Returns null for empty cells and for anything not in the dictionary, including native school
    /// geometry.
    /// </summary>
    public MinecraftPlacedBlock BlockAt(Vector3Int cell)
        => blocks.TryGetValue(cell, out MinecraftPlacedBlock block) ? block : null;

    /// <summary>
    /// Returns a world-space box used for the outline, the cracks and the drop position. Mob heads
    /// and wall hanging signs use fixed shapes. Other blocks use the union of the enabled colliders
    /// on the block object, falling back to the whole cell.
    /// </summary>
    public static Bounds SelectionBounds(MinecraftPlacedBlock block)
    {
        if (MinecraftMobHeads.Supports(block.blockId))
        {
            Bounds headBounds = MinecraftMobHeads.SelectionBounds(block.blockId, block.state);
            return new Bounds(CellOrigin(block.cell) + headBounds.center * BlockSize,
                headBounds.size * BlockSize);
        }
        if (MinecraftSigns.IsWallHanging(block.blockId)) // Face-aligned selection box.
        {
            // A sign facing east or west is thin along x. For example, the facing east gives size
            // (0.625, 2.5, 2.5) world units, centred in the cell.
            bool east = block.state.TryGetValue("facing", out string d) && (d == "east" || d == "west");
            return new Bounds(CellOrigin(block.cell) + Vector3.one * BlockSize / 2f,
                new Vector3(east ? .25f : 1f, 1f, east ? 1f : .25f) * BlockSize);
        }
        // GetComponents reads only the block object itself, so child trigger volumes such as
        // environment volumes do not widen the box.
        Collider[] colliders = block.GetComponents<Collider>();
        bool found = false;
        Bounds result = new(CellOrigin(block.cell) + Vector3.one * BlockSize / 2f, Vector3.zero);
        foreach (Collider possible in colliders)
        {
            if (!possible.enabled) continue;
            // The first enabled collider seeds the result so that the placeholder centre never
            // leaks into the union.
            if (!found) { result = possible.bounds; found = true; }
            else result.Encapsulate(possible.bounds);
        }
        return found ? result : new Bounds(CellOrigin(block.cell) + Vector3.one * BlockSize / 2f, Vector3.one * BlockSize);
    }

    /// <summary>
    /// For native targets, the hit point is nudged 0.01 units along the normal and floored into a
    /// cell. For placed blocks, the normal snaps to its largest axis, with ties going to y and then
    /// x. For example, normal (0.7,0.1,-0.7) becomes right, giving the cell to +x.
    /// </summary>
    public static Vector3Int PlacementCell(Target selected)
    {
        if (selected.placed == null) return WorldCell(selected.point + selected.normal * .01f);
        Vector3 n = selected.normal;
        Vector3Int direction =
            Mathf.Abs(n.y) >= Mathf.Max(Mathf.Abs(n.x), Mathf.Abs(n.z))
                ? (n.y >= 0 ? Vector3Int.up : Vector3Int.down)
                : Mathf.Abs(n.x) >= Mathf.Abs(n.z)
                    ? (n.x >= 0 ? Vector3Int.right : Vector3Int.left)
                    : (n.z >= 0 ? Vector3Int.forward : Vector3Int.back);
        return selected.placed.cell + direction;
    }

    /// <summary>
    /// Fails when the block is not the registered instance at its cell or when the destination is
    /// occupied, even by a replaceable block. SyncTransforms updates collider bounds before they
    /// are pushed to the motor's world, and both the old and new cells are notified.
    /// </summary>
    public bool MovePlacedBlock(MinecraftPlacedBlock block, Vector3Int destination)
    {
        if (block == null || BlockAt(block.cell) != block || blocks.ContainsKey(destination)) return false;
        Vector3Int source = block.cell;
        blocks.Remove(source);
        block.cell = destination;
        block.transform.position = CellOrigin(destination);
        blocks[destination] = block;
        Physics.SyncTransforms();
        RefreshPlacedCollision(block);
        NotifyChanged(source);
        NotifyChanged(destination);
        return true;
    }

    /// <summary>
    /// Removes a block without break rules: there is no tool wear and no catalog drops, only hive
    /// drops and container removal drops. Container contents are included only when dropContents is
    /// set and the block_drops rule is on. notifyPiston=false skips the piston removal hook.
    /// </summary>
    public bool RemoveForPriming(MinecraftPlacedBlock block, bool dropContents = true,
        bool notifyPiston = true)
    {
        if (block == null || !blocks.ContainsKey(block.cell)) return false;
        List<MinecraftItemStack> drops = new();
        GetComponent<MinecraftEntityWorld>()?.CollectHiveDrops(block, drops, false);
        GetComponent<MinecraftContainers>()?.CollectRemovalDrops(
            block, drops, false, dropContents && MinecraftCommandRules.GetBool("block_drops"));
        foreach (var drop in drops)
            if (!drop.IsEmpty) MinecraftDroppedItem.SpawnAt(inventory, drop,
                block.transform.position + Vector3.one * BlockSize / 2f);
        // The block is unregistered before the piston hook and notification run, so they see an
        // empty cell.
        blocks.Remove(block.cell);
        if (notifyPiston) GetComponent<MinecraftPistons>()?.OnRemoved(block, false);
        foreach (Collider collider in block.GetComponentsInChildren<Collider>(true))
            motor.World?.RemoveCollider(collider);
        // Destroy takes effect at the end of the frame, so deactivating the object first hides it
        // and its colliders immediately.
        block.gameObject.SetActive(false);
        Destroy(block.gameObject);
        // block.cell is still valid here, because only the GameObject was queued for destruction.
        NotifyChanged(block.cell);
        return true;
    }

    /// <summary>
    /// Maps an arbitrary ray hit to a Target, ignoring the player and NPCs. It tries a placed
    /// block, then a door, then furniture, then a school section. Placed blocks get whole-cell
    /// bounds here, not SelectionBounds.
    /// </summary>
    public bool TryGetBlastTarget(RaycastHit hit, out Target selected)
    {
        Resolve();
        selected = null;
        if (hit.collider == null || motor.IsSelf(hit.collider)
            || hit.collider.GetComponentInParent<MinecraftNpcHealth>() != null) return false;
        MinecraftPlacedBlock placed = hit.collider.GetComponentInParent<MinecraftPlacedBlock>();
        if (placed != null)
        {
            selected = new Target
            {
                placed = placed, collider = hit.collider, point = hit.point, normal = hit.normal,
                bounds = new Bounds(CellOrigin(placed.cell) + Vector3.one * BlockSize / 2f,
                    Vector3.one * BlockSize),
                itemId = placed.blockId
            };
            return true;
        }
        if (doors != null && doors.TryGetTarget(hit, out MinecraftSchoolDoors.DoorTarget door))
        {
            selected = new Target { door = door, collider = hit.collider, point = hit.point,
                normal = hit.normal, bounds = door.cellWorldBounds, itemId = door.itemId };
            return true;
        }
        if (furniture != null && furniture.TryGetTarget(hit.collider,
            out MinecraftSchoolFurniture.Piece piece))
        {
            selected = new Target { furniture = piece, collider = hit.collider, point = hit.point,
                normal = hit.normal, bounds = piece.bounds, itemId = piece.itemId };
            return true;
        }
        if (school.TryGetTarget(hit, out MinecraftSchoolTiles.SectionTarget section))
        {
            selected = new Target { school = section, collider = hit.collider, point = hit.point,
                normal = hit.normal, bounds = section.cellWorldBounds, itemId = section.itemId };
            return true;
        }
        return false;
    }
    /// <summary>
    /// Removes the target as an explosion of the given radius would. Unknown and negative-hardness
    /// blocks are refused, and TNT is primed instead of removed. Drops pass a per-item survival
    /// roll, except those in explosionCarriedDrops.
    /// </summary>
    public bool BreakByExplosion(Target selected, float radius)
    {
        Resolve();
        if (!active || selected == null) return false;
        var definition = MinecraftBlockCatalog.Get(selected.itemId);
        if (definition == null || definition.hardness < 0f) return false;
        List<MinecraftItemStack> drops = new(), explosionCarriedDrops = new();
        if (selected.placed != null)
        {
            var placed = selected.placed;
            if (!blocks.ContainsKey(placed.cell)) return false;
            // Random.Range on ints excludes the upper bound, so the fuse is 10 to 29.
            if (placed.blockId == "minecraft:tnt")
                return MinecraftExplosives.PrimeBlock(placed,
                    UnityEngine.Random.Range(10, 30), false) != null;
            // Paired blocks are removed through their pair handler with an empty hand, and a
            // refusal from it stops the explosion break.
            if (MinecraftPairedBlocks.IsPaired(placed.blockId))
            {
                if (!GetComponent<MinecraftPairedBlocks>().RemovePair(placed,
                    new MinecraftItemStack("minecraft:air", 0), true, false, out drops)) return false;
            }
            else
            {
                drops.AddRange(MinecraftBlockCatalog.GetDrops(
                    placed.blockId, new MinecraftItemStack("minecraft:air", 0),
                    placed.state));
                // Shulker and decorated pot contents join the rolled drops. Other containers'
                // contents go to explosionCarriedDrops and always survive.
                GetComponent<MinecraftContainers>()?.CollectRemovalDrops(
                    placed, MinecraftContainers.IsShulker(placed.blockId)
                        || placed.blockId == "minecraft:decorated_pot" ? drops : explosionCarriedDrops,
                    false, MinecraftCommandRules.GetBool("block_drops"));
                RemoveForPriming(placed, false);
            }
        }
        else if (selected.furniture != null)
        {
            if (!furniture.Break(selected.furniture, out MinecraftItemStack drop)) return false;
            drops.Add(drop);
        }
        else if (selected.door != null)
        {
            if (!doors.BreakTarget(selected.door, out MinecraftItemStack drop)) return false;
            drops.Add(drop);
        }
        else if (selected.school != null)
        {
            if (!school.BreakTarget(selected.school, out MinecraftItemStack drop)) return false;
            drops.Add(drop);
        }
        else return false;
        // Does nothing for native targets or for blocks that were not waterlogged.
        RestoreWaterAfterBreak(selected.placed);
        GetComponent<MinecraftEntityWorld>()?.OnSchoolWildlifeBlockBroken(selected.placed, false);
        // Each item in a stack survives with probability 1/max(1,radius). For example, radius 4 on
        // a stack of 8 gives 2 survivors on average, and any radius at or below 1 keeps
        // everything.
        if (MinecraftCommandRules.GetBool("block_drops"))
            foreach (var drop in drops)
            {
                int surviving = 0;
                for (int i = 0; i < drop.count; i++)
                    if (UnityEngine.Random.value <= 1f / Mathf.Max(1f, radius)) surviving++;
                if (surviving <= 0) continue;
                // The stack object from the drop list is changed in place to the surviving count
                // before it spawns.
                drop.count = surviving;
                MinecraftDroppedItem.SpawnAt(inventory, drop, selected.bounds.center);
            }
        if (MinecraftCommandRules.GetBool("block_drops"))
            foreach (var drop in explosionCarriedDrops)
                if (!drop.IsEmpty) MinecraftDroppedItem.SpawnAt(inventory, drop, selected.bounds.center);
        GetComponent<MinecraftTerrainParticles>()?.Emit(selected, true);
        NotifyTargetChanged(selected);
        return true;
    }
    /// <summary>
    /// Creative reach gets an extra half cell. The result is clamped to 0..64 cells before callers
    /// scale it by BlockSize.
    /// </summary>
    public float EffectiveInteractionRange => Mathf.Clamp(BlockInteractionRange
        + (manager != null && manager.isCreative ? .5f : 0f), 0f, 64f);

    /// <summary>
    /// Lazily fills missing references from the same GameObject on every call, so references that
    /// appear later are still picked up.
    /// </summary>
    private void Resolve()
    {
        if (manager == null) manager = GetComponent<MinecraftIntegrationManager>();
        if (motor == null) motor = GetComponent<MinecraftPlayerController>();
        if (inventory == null) inventory = GetComponent<MinecraftInventory>();
        if (stats == null) stats = GetComponent<MinecraftPlayerStats>();
        if (school == null) school = GetComponent<MinecraftSchoolTiles>();
        if (doors == null) doors = GetComponent<MinecraftSchoolDoors>();
        if (furniture == null) furniture = GetComponent<MinecraftSchoolFurniture>();
    }

    /// <summary>
    /// Sets the mode active and creates or reuses the parent, outline and crack objects, so calling
    /// it again reuses existing objects. If a shader resource is missing, no material is assigned,
    /// and crack drawing never starts without crackMaterial.
    /// </summary>
    public void EnterMode()
    {
        Resolve();
        active = true;
        if (root == null) root = new GameObject("Minecraft placed blocks");
        root.SetActive(true);
        school.EnterMode();
        doors?.EnterMode();
        furniture?.Initialize();
        ResetMining();

        if (selection == null) selection = new GameObject("Minecraft targeted block outline", typeof(LineRenderer));
        if (outline == null && !selection.TryGetComponent(out outline)) outline = selection.AddComponent<LineRenderer>();
        outline.useWorldSpace = true;
        // Sixteen points are enough to trace all twelve box edges in one strip, using the path in
        // UpdateOutline.
        outline.positionCount = 16;
        outline.startWidth = outline.endWidth = .015f;
        if (outlineMaterial == null)
        {
            Shader shader = Resources.Load<Shader>("MinecraftOutline");
            if (shader != null) outlineMaterial = new Material(shader) { color = new Color(0, 0, 0, .65f) };
        }
        if (outlineMaterial != null) outline.sharedMaterial = outlineMaterial;
        outline.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        if (cracks == null) cracks = new GameObject("Minecraft block breaking cracks", typeof(MeshFilter), typeof(MeshRenderer));
        if (crackMaterial == null)
        {
            Shader shader = Resources.Load<Shader>("MinecraftBreaking");
            if (shader != null) crackMaterial = new Material(shader);
        }
        if (!cracks.TryGetComponent(out MeshFilter _)) cracks.AddComponent<MeshFilter>();
        if (!cracks.TryGetComponent(out MeshRenderer renderer)) renderer = cracks.AddComponent<MeshRenderer>();
        if (crackMaterial != null) renderer.sharedMaterial = crackMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Both overlays start hidden until Update finds a target and mining begins.
        selection.SetActive(false);
        cracks.SetActive(false);
    }

    /// <summary>
    /// Placed blocks stay registered in the dictionary and are only hidden through root. Mining
    /// state and the current target are cleared.
    /// </summary>
    public void ExitMode()
    {
        active = false;
        ResetMining();
        target = null;
        if (root != null) root.SetActive(false);
        if (selection != null) selection.SetActive(false);
        if (cracks != null) cracks.SetActive(false);
        if (school != null) school.ExitMode();
        if (doors != null) doors.ExitMode();
    }

    /// <summary>
    /// Per-frame work. It picks the target, overrides it with a missing-section preview when the
    /// held item could restore one, updates the outline and handles pick and creative clicks.
    /// Survival mining happens in Tick.
    /// </summary>
    private void Update()
    {
        Resolve();
        // Checked before the active test, so a key release is noticed even while the mode is off.
        if (!MinecraftOptions.GetKey("attack")) waitForAttackRelease = false;
        if (!active || !manager.isMinecraftMode) return;
        target = manager.ActionInputBlocked || manager.isSpectator ? null : FindTarget();
        if (!manager.ActionInputBlocked && !manager.isSpectator)
        {
            Ray interactionRay = manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay();
            // The preview is used only when either hand holds the matching item. The door check
            // runs after the school check, so a door preview wins when both match.
            if (school.TryGetRemovedTarget(interactionRay, EffectiveInteractionRange * BlockSize, out MinecraftSchoolTiles.SectionTarget removedSection)
                && (inventory.Held.id == removedSection.itemId || inventory.Offhand.id == removedSection.itemId))
                target = new Target { school = removedSection, bounds = removedSection.cellWorldBounds,
                    itemId = removedSection.itemId, normal = removedSection.normal,
                    point = removedSection.cellWorldBounds.center, missing = true };
            if (doors != null && doors.TryGetRemovedTarget(interactionRay, EffectiveInteractionRange * BlockSize, out MinecraftSchoolDoors.DoorTarget removedDoor)
                && (inventory.Held.id == removedDoor.itemId || inventory.Offhand.id == removedDoor.itemId))
                target = new Target { door = removedDoor, bounds = removedDoor.cellWorldBounds,
                    itemId = removedDoor.itemId, normal = removedDoor.normal,
                    point = removedDoor.cellWorldBounds.center, missing = true };
        }
        UpdateOutline();
        // Marks the frame so HandledBlockAttackThisFrame tells other components that this press
        // went to a block.
        if (TargetsBlock && MinecraftOptions.GetKeyDown("attack")) blockAttackFrame = Time.frameCount;
        // Progress does not survive releasing attack or losing the target, because any of these
        // conditions resets it.
        if (manager.ActionInputBlocked || manager.isSpectator || target == null || !MinecraftOptions.GetKey("attack")) ResetMining();
        if (target != null && MinecraftOptions.GetKeyDown("pick")) PickBlock();
        // In creative, a new press breaks at once. Holding the key breaks further blocks from
        // Tick, with 5 ticks between breaks.
        if (target != null && MinecraftOptions.GetKeyDown("attack") && manager.isCreative && destroyDelay == 0) MineTick();
    }

    /// <summary>
    /// Returns null when another attack handler already claims the crosshair. Otherwise it walks
    /// the sorted ray hits and lets the first eligible hit decide. When that hit is none of the
    /// known kinds, the result is null and nothing behind it is targeted.
    /// </summary>
    public Target FindTarget()
    {
        Resolve();
        if (manager.minecraftCamera == null) return null;
        if (GetComponent<MinecraftPaintings>()?.HasAttackTarget() ?? false) return null;
        if (GetComponent<MinecraftItemFrames>()?.HasAttackTarget() ?? false) return null;
        if (GetComponent<MinecraftCushions>()?.HasAttackTarget() ?? false) return null;
        if (GetComponent<MinecraftEndCrystals>()?.HasAttackTarget() ?? false) return null;
        if (GetComponent<MinecraftLeads>()?.HasAttackTarget() ?? false) return null;
        if (GetComponent<MinecraftRails>()?.HasAttackTarget() ?? false) return null;
        if (GetComponent<MinecraftBoats>()?.HasAttackTarget() ?? false) return null;
        Ray ray = manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay();
        float length = EffectiveInteractionRange * BlockSize;
        // Triggers are included so that the trigger volumes of non-colliding placed blocks and
        // doors can be selected.
        RaycastHit[] hits = Physics.RaycastAll(ray, length, ~0, QueryTriggerInteraction.Collide);
        // RaycastAll returns hits in no guaranteed order, so they are sorted nearest first.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        for (int i = 0; i < hits.Length; i++)
        {
            RaycastHit hit = hits[i];
            // The player, the rig hierarchy and fluid volumes never stop the ray.
            if (motor.IsSelf(hit.collider) || hit.collider.transform.root.name == "MinecraftRig"
                || hit.collider.GetComponent<MinecraftFluidVolume>() != null) continue;
            MinecraftPlacedBlock placed = hit.collider.GetComponentInParent<MinecraftPlacedBlock>();
            if (placed != null && MinecraftFluids.IsFluid(placed.blockId)) continue;
            MinecraftSchoolDoors.DoorTarget doorTarget = null;
            bool isDoor = doors != null && doors.TryGetTarget(hit, out doorTarget);
            // Other trigger colliders are skipped, so only placed blocks and doors can be selected
            // through triggers.
            if (hit.collider.isTrigger && placed == null && !isDoor) continue;
            // A school wall section within 0.01 units of this hit overrides coincident geometry
            // such as a door frame.
            bool wallPriority = TryPrioritizeSchoolWall(hits, i, out RaycastHit wallHit,
                out MinecraftSchoolTiles.SectionTarget wallSection);
            if (wallPriority) hit = wallHit;
            // An open door yields to a combat target, so the attack goes to the entity.
            if (!wallPriority && isDoor && !doorTarget.blocksPassage
                && GetComponent<MinecraftCombat>().HasAttackTarget()) return null;
            // An NPC whose attack ray hit is closer than the block takes the attack, so no block
            // is targeted.
            foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All)
                if (npc != null && npc.IsAvailable
                    && npc.IntersectAttackRay(ray, 0, out float npcDistance)
                    && npcDistance < hit.distance)
                    return null;
            MinecraftSchoolFurniture.Piece furniturePiece = null;
            if (wallPriority)
                return new Target { school = wallSection, collider = hit.collider, point = hit.point,
                    normal = FacingNormal(hit.normal, ray),
                    bounds = wallSection.cellWorldBounds, itemId = wallSection.itemId };
            if (placed != null)
                return new Target { placed = placed, collider = hit.collider, point = hit.point,
                    normal = hit.normal, bounds = SelectionBounds(placed), itemId = placed.blockId };
            if (isDoor)
                return new Target { door = doorTarget, collider = hit.collider, point = hit.point,
                    normal = FacingNormal(hit.normal, ray), bounds = doorTarget.cellWorldBounds,
                    itemId = doorTarget.itemId };
            if (furniture != null && furniture.TryGetTarget(hit.collider, out furniturePiece))
                return new Target { furniture = furniturePiece, collider = hit.collider, point = hit.point,
                    normal = FacingNormal(hit.normal, ray), bounds = furniturePiece.bounds,
                    itemId = furniturePiece.itemId };
            if (school.TryGetTarget(hit, out MinecraftSchoolTiles.SectionTarget tile))
                return new Target { school = tile, collider = hit.collider, point = hit.point,
                    normal = FacingNormal(hit.normal, ray), bounds = tile.cellWorldBounds,
                    itemId = tile.itemId };
            return null;
        }
        return null;
    }
    private bool TryPrioritizeSchoolWall(RaycastHit[] hits, int firstIndex, out RaycastHit wallHit,
        out MinecraftSchoolTiles.SectionTarget section)
    {
        wallHit = new RaycastHit();
        section = null;
        // Only hits at most 0.01 units beyond the first eligible hit are considered.
        float limit = hits[firstIndex].distance + .01f;
        for (int i = firstIndex; i < hits.Length && hits[i].distance <= limit; i++)
        {
            RaycastHit candidate = hits[i];
            if (candidate.collider == null || candidate.collider.isTrigger || motor.IsSelf(candidate.collider)
                || !school.TryGetTarget(candidate, out MinecraftSchoolTiles.SectionTarget candidateSection)
                || candidateSection.sourceKind != "wall") continue;
            wallHit = candidate;
            section = candidateSection;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Flips a normal that points along the ray. For example, normal (0,0,1) with ray direction
    /// (0,0,1) has a dot product of 1, so it returns (0,0,-1).
    /// </summary>
    public static Vector3 FacingNormal(Vector3 normal, Ray ray)
        => Vector3.Dot(normal, ray.direction) > 0f ? -normal : normal;
    /// <summary>
    /// Fixed game tick. It advances animation and vine growth, counts down the delays, runs
    /// survival mining while attack is held and repeats use while use is held.
    /// </summary>
    public void Tick()
    {
        if (!active || manager == null || !manager.isMinecraftMode) return;
        worldTicks++;
        MinecraftBlockModels.UpdateAnimations(worldTicks);
        TickSourceInteractions();
        if (destroyDelay > 0) destroyDelay--;
        if (placeDelay > 0) placeDelay--;
        // Blocked input or spectator mode clears progress every tick, so mining resumes from zero
        // afterwards.
        if (manager.ActionInputBlocked || manager.isSpectator) { ResetMining(); return; }
        if (MinecraftOptions.GetKey("attack")) MineTick();
        if (MinecraftOptions.GetKey("use") && placeDelay == 0 && !GetComponent<MinecraftCombat>().IsUsing
            && !GetComponent<MinecraftItemUse>().IsConsuming) GetComponent<MinecraftItemUse>().TryUseRepeated();
    }

    /// <summary>
    /// Returns the break fraction gained per tick. Negative hardness gives 0, so the block never
    /// breaks, and zero hardness gives 1. For example, hardness 1.5 with speed 4, a harvestable
    /// block and no effects gives 4/1.5/30 ≈ 0.089, which breaks on the twelfth tick.
    /// </summary>
    public float ProgressPerTick(Target selected)
    {
        MinecraftBlockDefinition block = MinecraftBlockCatalog.Get(selected.itemId);
        if (block == null || block.hardness < 0) return 0;
        if (block.hardness == 0) return 1;
        MinecraftItemStack held = inventory.Held;
        float speed = MinecraftBlockCatalog.MiningSpeed(held.id, selected.itemId);
        // Efficiency applies only to tools faster than a bare hand. Level 2 adds 2*2+1 = 5,
        // turning speed 4 into 9.
        if (speed > 1)
        {
            int efficiency = held.GetEnchantment("efficiency");
            speed += Mathf.Clamp(BaseMiningEfficiency + (efficiency > 0 ? efficiency * efficiency + 1 : 0), 0f, 1024f);
        }
        var effects = GetComponent<MinecraftPlayerEffects>();
        // Amplifier values below zero skip the factor. Amplifier 0 multiplies by 1.2 and amplifier
        // 1 by 1.4.
        int haste = Mathf.Max(effects.Amplifier("haste"), effects.Amplifier("conduit_power"));
        if (haste >= 0) speed *= 1 + .2f * (haste + 1);
        int fatigue = effects.Amplifier("mining_fatigue");
        // Fatigue multiplies by 0.3 per level plus one. For example, amplifier 0 gives ×0.3 and
        // amplifier 1 gives ×0.09.
        if (fatigue >= 0) speed *= Mathf.Pow(.3f, fatigue + 1);
        speed *= BaseBlockBreakSpeed;
        if (motor.HeadUnderwater)
            speed *= Mathf.Clamp(BaseSubmergedMiningSpeed
                * (inventory.GetSlot(39).GetEnchantment("aqua_affinity") > 0 ? 5 : 1), 0f, 20f);
        // Mining while airborne in the physics simulation is five times slower.
        if (motor.Simulation != null && !motor.Simulation.onGround) speed /= 5;
        // A block the held item cannot harvest divides by 100 instead of 30. With a bare hand at
        // hardness 1.5, that is 1/1.5/100 ≈ 0.0067 per tick, about 150 ticks.
        return speed / block.hardness / (MinecraftBlockCatalog.CanHarvest(held.id, selected.itemId) ? 30 : 100);
    }

    /// <summary>
    /// Returns true only when this call broke the target. Otherwise it adds progress, plays
    /// particles and sounds and updates cracks. Creative breaks on the first allowed tick
    /// regardless of hardness.
    /// </summary>
    public bool MineTick()
    {
        if (manager == null || manager.ActionInputBlocked)
        {
            ResetMining();
            return false;
        }
        // Missing previews, adventure and spectator modes, a pending release and the break
        // cooldown all stop mining without resetting progress.
        if (waitForAttackRelease || target == null || target.missing || destroyDelay > 0
            || manager.isAdventure || manager.isSpectator) return false;
        if (MinecraftSessionOptions.IsGameMasterBlock(target.itemId)
            && !MinecraftSessionOptions.CanUseGameMasterBlocks(manager))
        {
            ResetMining();
            return false;
        }
        // The debug stick edits the target instead of mining it, and its 5-tick delay stops rapid
        // repeats.
        if (inventory.Held.id == "minecraft:debug_stick")
        {
            GetComponent<MinecraftDebugStick>()?.Interact(target, inventory.Held,
                false, MinecraftOptions.GetKey("sneak"));
            destroyDelay = 5;
            ResetMining();
            motor.TriggerSwing();
            return false;
        }
        if (GetComponent<MinecraftItemUse>().IsConsuming || GetComponent<MinecraftCombat>().IsUsing
            || (!inventory.Held.IsEmpty && inventory.Held.Definition.spear)) return false;
        // Creative players holding melee weapons cannot break blocks.
        if (manager.isCreative && !inventory.Held.IsEmpty && (inventory.Held.Definition.sword
            || inventory.Held.Definition.trident || inventory.Held.Definition.mace)) return false;
        string tool = inventory.selected + ":" + inventory.Held.id;
        // The tool key is the slot index plus the item id, such as "3:minecraft:iron_pickaxe", so
        // switching slots resets progress even to an identical item.
        if (miningKey != target.Key || miningTool != tool) { miningKey = target.Key; miningTool = tool; progress = 0; }
        motor.TriggerSwing();
        if (manager.isCreative)
        {
            bool instant = Break(target);
            destroyDelay = 5;
            return instant;
        }
        progress += ProgressPerTick(target);
        if (progress >= 1)
        {
            bool broken = Break(target);
            destroyDelay = 5;
            return broken;
        }
        GetComponent<MinecraftTerrainParticles>()?.Emit(target, false);
        // The hit sound plays on every fourth world tick rather than on every mining tick.
        if (worldTicks % 4 == 0) MinecraftAudio.PlayBlock(target.itemId, "hit",
            target.point, target.placed?.state);
        UpdateCracks();
        return false;
    }

    /// <summary>
    /// Performs a full break: it removes the target, computes drops with a copy of the held stack,
    /// wears the tool, adds exhaustion and spawns items and experience. Native targets delegate
    /// removal to their owners. It returns false without side effects when the owner refuses.
    /// </summary>
    public bool Break(Target selected)
    {
        Resolve();
        if (!active || selected == null || selected.missing || manager.isAdventure || manager.isSpectator)
            return false;
        MinecraftBlockDefinition definition = MinecraftBlockCatalog.Get(selected.itemId);
        // Negative hardness blocks break only in creative.
        if (definition == null || (definition.hardness < 0 && !manager.isCreative)) return false;
        // The held stack is cloned so enchantment and drop checks later in this method see the
        // stack before any wear is applied.
        MinecraftItemStack held = inventory.Held.Clone();
        List<MinecraftItemStack> drops = new();
        if (selected.furniture != null)
        {
            if (!furniture.Break(selected.furniture, out MinecraftItemStack drop)) return false;
            drops.Add(drop);
        }
        else if (selected.door != null)
        {
            if (doors == null || !doors.BreakTarget(selected.door, out MinecraftItemStack drop)) return false;
            drops.Add(drop);
        }
        else if (selected.school != null)
        {
            if (!school.BreakTarget(selected.school, out MinecraftItemStack drop)) return false;
            drops.Add(drop);
        }
        else if (selected.placed != null)
        {
            MinecraftPlacedBlock block = selected.placed;
            MinecraftContainers.PreparePotBreak(block, held);
            // When the entity world removes one egg from a cluster, the block stays in place and
            // only silk touch yields an item. Otherwise the egg goes through the normal removal
            // below.
            if (!manager.isCreative && block.blockId == "minecraft:turtle_egg"
                && GetComponent<MinecraftEntityWorld>().BreakOneTurtleEgg(block))
            { if (held.GetEnchantment("silk_touch") > 0) drops.Add(new MinecraftItemStack("turtle_egg", 1)); }
            else if (MinecraftPairedBlocks.IsPaired(block.blockId))
            {
                if (!GetComponent<MinecraftPairedBlocks>().RemovePair(block, held,
                    !manager.isCreative, true, out drops)) return false;
            }
            else
            {
                // Removal fails if the block was already unregistered, so a block cannot be broken
                // twice.
                if (!blocks.Remove(block.cell)) return false;
                GetComponent<MinecraftPistons>()?.OnRemoved(block, manager.isCreative);
                // In creative, only blocks whose ids start with "school:" still produce catalog
                // drops, and only when the held item can harvest them.
                if (!manager.isCreative || block.blockId.StartsWith("school:", StringComparison.Ordinal))
                {
                    bool canHarvest = MinecraftBlockCatalog.CanHarvest(held.id, block.blockId);
                    if (canHarvest)
                        drops.AddRange(MinecraftBlockCatalog.GetDrops(block.blockId, held, block.state));
                }
                // School tiles keep their texture coordinates in the state, and these are copied
                // onto dropped school items so that placing them again restores the same look.
                if (block.state.TryGetValue("school_uv", out string carriedSchoolUv))
                    foreach (var x in drops)
                        if (x.id.StartsWith("school:", StringComparison.Ordinal))
                            x.components["school:tile_uv"] = carriedSchoolUv;
                MinecraftEntityWorld.CopperStatueDrops(block, drops);
                GetComponent<MinecraftEntityWorld>()?.CollectHiveDrops(block, drops,
                    held.GetEnchantment("silk_touch") > 0 && !manager.isCreative);
                GetComponent<MinecraftContainers>()?.CollectRemovalDrops(
                    block, drops, manager.isCreative,
                    MinecraftCommandRules.GetBool("block_drops"));
                // Colliders are removed from the motor's world before the object is destroyed, so
                // movement stops colliding with them.
                ForgetPlacedCollision(block);
                block.gameObject.SetActive(false);
                Destroy(block.gameObject);
            }
        }
        else return false;
        // After the block is unregistered, a waterlogged block leaves a water source behind.
        RestoreWaterAfterBreak(selected.placed);
        if (MinecraftBlockCatalog.HasTag(selected.itemId, "minecraft:guarded_by_piglins"))
            GetComponent<MinecraftEntityWorld>()?.AngerPiglinsAtPlayer(transform.position);
        if (!manager.isCreative)
            GetComponent<MinecraftEntityWorld>()?.OnSchoolWildlifeBlockBroken(
                selected.placed, held.GetEnchantment("silk_touch") > 0);
        if (!manager.isCreative)
        {
            // Wear comes from MiningToolWear and applies to the selected slot, even when the break
            // came from another source.
            int wear = MiningToolWear(held, definition);
            if (wear > 0) inventory.DamageSlot(inventory.selected, wear);
            stats.AddExhaustion(.005f);
        }
        // Drops appear 0.18 cells (0.45 world units) out from the bounds centre along the hit
        // normal, toward the side the player hit.
        if (MinecraftCommandRules.GetBool("block_drops"))
            foreach (MinecraftItemStack drop in drops)
                if (!drop.IsEmpty) MinecraftDroppedItem.SpawnAt(inventory, drop,
                    selected.bounds.center + selected.normal * .18f * BlockSize);
        // Creative destruction does not drop experience.
        if (!manager.isCreative && MinecraftCommandRules.GetBool("block_drops"))
            GetComponent<MinecraftCombat>()?.SpawnExperience(selected.bounds.center,
                MinecraftBlockCatalog.GetExperienceDrop(selected.itemId, held));
        GetComponent<MinecraftTerrainParticles>()?.Emit(selected, true);
        MinecraftAudio.PlayBlock(selected.itemId, "break",
            selected.bounds.center, selected.placed?.state);
        // Blocks with the dampens_vibrations tag do not send this vibration.
        if (!MinecraftBlockCatalog.HasTag(selected.itemId, "dampens_vibrations"))
            MinecraftSculk.Emit(12, selected.bounds.center);
        NotifyTargetChanged(selected);
        ResetMining();
        target = null;
        // Native geometry changed, so the motor rebuilds its view of the world. Placed blocks
        // already updated their own colliders.
        if (selected.placed == null) motor.RefreshWorld();
        Physics.SyncTransforms();
        return true;
    }
    /// <summary>
    /// Runs the use handlers in order and stops at the first success, which sets the 4-tick delay
    /// and the frame guard. Block interactions are skipped while sneaking with an item. After that
    /// come debug stick edits, furniture and door placement, restoring school sections and finally
    /// normal block placement.
    /// </summary>
    public bool TryUseBlock(int requestedSlot = -1)
    {
        Resolve();
        // lastPlaceFrame stops a second use in the same frame even when placeDelay is already
        // zero.
        if (!active || manager.ActionInputBlocked || manager.isSpectator || placeDelay > 0
            || lastPlaceFrame == Time.frameCount) return false;
        Target hit = FindTarget();
        if (hit?.placed != null && !MinecraftInteract.SneakHoldingItem()
            && TrySourceBlockInteraction(hit, requestedSlot))
        { placeDelay = 4; lastPlaceFrame = Time.frameCount; return true; }
        if (hit?.placed != null && !MinecraftInteract.SneakHoldingItem()
            && (GetComponent<MinecraftEntityWorld>()?.TryUseCopperStatue(
                hit.placed, requestedSlot) ?? false))
        { placeDelay = 4; lastPlaceFrame = Time.frameCount; return true; }
        if (hit?.placed != null && !MinecraftInteract.SneakHoldingItem()
            && (GetComponent<MinecraftEntityWorld>()?.TryUseBeeHive(hit.placed, requestedSlot) ?? false))
        { placeDelay = 4; lastPlaceFrame = Time.frameCount; return true; }
        if (hit?.placed != null && !MinecraftInteract.SneakHoldingItem()
            && MinecraftMobHeads.TryUseNote(hit.placed, requestedSlot, hit.normal))
        { placeDelay = 4; lastPlaceFrame = Time.frameCount; return true; }
        if (hit?.placed != null && !MinecraftInteract.SneakHoldingItem()
            && (GetComponent<MinecraftCommandBlockEntities>()?.TryInteract(hit.placed,
                requestedSlot) ?? false))
        { placeDelay = 4; lastPlaceFrame = Time.frameCount; return true; }
        if (hit?.placed != null && !MinecraftInteract.SneakHoldingItem()
            && (GetComponent<MinecraftSigns>()?.TryInteract(hit.placed, requestedSlot) ?? false))
        { placeDelay = 4; lastPlaceFrame = Time.frameCount; return true; }
        if (hit?.placed != null && !MinecraftInteract.SneakHoldingItem()
            && ((GetComponent<MinecraftContainers>()?.TryInteract(hit.placed, requestedSlot) ?? false)
                || (GetComponent<MinecraftBeacons>()?.TryInteract(hit.placed) ?? false)))
        { placeDelay = 4; lastPlaceFrame = Time.frameCount; return true; }
        if (hit?.placed != null && !MinecraftInteract.SneakHoldingItem()
            && (GetComponent<MinecraftWorkstations>()?.TryInteract(hit.placed) ?? false))
        { placeDelay = 4; lastPlaceFrame = Time.frameCount; return true; }
        // Decorations and farming run even without a placed target, since they may act on native
        // surfaces or entities.
        if (!MinecraftInteract.SneakHoldingItem()
            && (GetComponent<MinecraftDecorations>()?.TryUse() ?? false))
        { motor.TriggerSwing(); placeDelay = 4; lastPlaceFrame = Time.frameCount; return true; }
        if (hit?.placed != null && !MinecraftInteract.SneakHoldingItem()
            && (GetComponent<MinecraftPairedBlocks>()?.TryInteract(hit.placed) ?? false))
        { placeDelay = 4; lastPlaceFrame = Time.frameCount; return true; }
        if (hit?.placed != null && !MinecraftInteract.SneakHoldingItem()
            && (GetComponent<MinecraftRedstoneWorld>()?.TryInteract(hit.placed) ?? false))
        { motor.TriggerSwing(); placeDelay = 4; lastPlaceFrame = Time.frameCount; return true; }
        if (GetComponent<MinecraftFarming>()?.TryUse(requestedSlot >= 0 ? requestedSlot : inventory.selected) ?? false)
        { placeDelay = 4; lastPlaceFrame = Time.frameCount; return true; }
        int slotIndex = requestedSlot >= 0 ? requestedSlot : inventory.selected;
        // The debug stick's return value decides both the swing and the result, but the delay
        // applies either way.
        if (inventory.GetSlot(slotIndex).id == "minecraft:debug_stick" && hit != null)
        {
            bool debugUi = GetComponent<MinecraftDebugStick>().Interact(
                hit, inventory.GetSlot(slotIndex), true, MinecraftOptions.GetKey("sneak"));
            placeDelay = 4;
            lastPlaceFrame = Time.frameCount;
            if (debugUi) motor.TriggerSwing();
            return debugUi;
        }
        // Adventure mode may interact with blocks but never places them.
        if (manager.isAdventure) return false;
        // An explicit slot wins. Otherwise the main hand is used if it holds a block item, then
        // the offhand (slot 40). A result of -1 means there is nothing to place.
        int slot = requestedSlot >= 0 ? requestedSlot
            : MinecraftBlockCatalog.ForItem(inventory.Held.id) != null ? inventory.selected
            : MinecraftBlockCatalog.ForItem(inventory.Offhand.id) != null ? 40 : -1;
        if (slot < 0) return false;
        MinecraftItemStack placementStack = inventory.GetSlot(slot);
        MinecraftBlockDefinition def = MinecraftBlockCatalog.ForItem(placementStack.id);
        if (def == null || placementStack.IsEmpty) return false;
        if (MinecraftSessionOptions.IsGameMasterBlock(def.id)
            && !MinecraftSessionOptions.CanUseGameMasterBlocks(manager)) return false;
        Ray ray = manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay();
        // Furniture items place only through the furniture owner and never fall through to block
        // placement.
        if (furniture != null && furniture.IsItem(placementStack.id))
        {
            Target preciseHit = FindTarget();
            if (preciseHit != null && furniture.TryPlace(placementStack.id, preciseHit.point,
                preciseHit.normal, transform.eulerAngles.y))
            {
                FinishPlacement(slot, placementStack);
                return true;
            }
            return false;
        }
        if (doors != null && doors.IsDoorItem(placementStack.id))
        {
            // A door item first tries to refill a removed door of the same item, checking the
            // whole door bounds against bodies.
            if (doors.TryGetRemovedTarget(ray, EffectiveInteractionRange * BlockSize,
                out MinecraftSchoolDoors.DoorTarget restoreDoor) && restoreDoor.itemId == placementStack.id
                && CanRestore(restoreDoor.wholeBounds) && doors.RestoreTarget(restoreDoor))
            {
                FinishPlacement(slot, placementStack);
                Physics.SyncTransforms();
                motor.RefreshWorld();
                return true;
            }
            if (GetComponent<MinecraftItemUse>().TargetHandlesInteraction()) return false;
            Target wallHit = FindTarget();
            // New doors need an upward face with normal.y of at least 0.5, meaning they stand on a
            // floor.
            if (wallHit == null || wallHit.normal.y < .5f
                || !doors.TryGetPlacementSize(placementStack.id, out Vector3 size)) return false;
            // Yaw snaps to the nearest quarter turn, so 130° becomes 90°. x and z snap to the
            // nearest multiple of BlockSize, so 6.1 becomes 5.0, while y stays at the hit height.
            Quaternion rotation = Quaternion.Euler(0, Mathf.Round(transform.eulerAngles.y / 90f) * 90f, 0);
            Vector3 snapped = new(Mathf.Round(wallHit.point.x / BlockSize) * BlockSize, wallHit.point.y,
                Mathf.Round(wallHit.point.z / BlockSize) * BlockSize);
            if (CanPlaceDoor(snapped, rotation, size) && doors.TryPlace(placementStack.id, snapped, rotation))
            {
                FinishPlacement(slot, placementStack);
                Physics.SyncTransforms();
                motor.RefreshWorld();
                return true;
            }
            return false;
        }
        // A school item restores a removed section only when the preview's item matches exactly
        // and the space is empty.
        if (placementStack.id.StartsWith("school:", StringComparison.Ordinal) && school.TryGetRemovedTarget(ray,
            EffectiveInteractionRange * BlockSize, out MinecraftSchoolTiles.SectionTarget section) && section.itemId == placementStack.id
            && CanRestore(section.cellWorldBounds) && school.RestoreTarget(section))
        { FinishPlacement(slot, placementStack); motor.RefreshWorld(); return true; }
        if (GetComponent<MinecraftItemUse>().TargetHandlesInteraction()) return false;
        Target blockHit = FindTarget();
        if (blockHit == null) return false;
        if (!MinecraftInteract.SneakHoldingItem() && def.id == "minecraft:turtle_egg"
            && GetComponent<MinecraftEntityWorld>().StackTurtleEgg(blockHit.placed))
        { FinishPlacement(slot, placementStack); return true; }
        // A matching slab click merges into a double slab instead of placing a new block.
        if (TryMergeSlab(blockHit, def.id)) { FinishPlacement(slot, placementStack); return true; }
        Vector3Int position = PlacementCell(blockHit);
        // The id can change with the clicked face, and nether vines then pick their head or body
        // form from the cell beyond.
        string blockId = MinecraftPlacementStates.ResolveBlockId(def.id, blockHit.normal);
        blockId = ResolveVinePlacement(position, blockId);
        if (MinecraftPairedBlocks.IsPaired(blockId))
        {
            if (GetComponent<MinecraftPairedBlocks>().TryPlace(position, blockId,
                transform.forward, blockHit.point)) { FinishPlacement(slot, placementStack); return true; }
            return false;
        }
        // Floor torches refuse ceilings, and on a side face "torch" becomes "wall_torch". For
        // example, "minecraft:redstone_torch" becomes "minecraft:redstone_wall_torch".
        if (blockId.EndsWith("torch", StringComparison.Ordinal)
            && !blockId.EndsWith("wall_torch", StringComparison.Ordinal))
        {
            if (blockHit.normal.y < -.5f) return false;
            if (Mathf.Abs(blockHit.normal.y) < .5f)
                blockId = blockId[..^5] + "wall_torch";
        }
        // A null state means the placement rules rejected the spot, which is checked just below.
        Dictionary<string, string> state = PlacementState(blockId, blockHit);
        // New vine heads get a random age of 0 to 24, because the upper bound is excluded.
        if (state != null && IsNetherVine(blockId) && !blockId.EndsWith("_plant", StringComparison.Ordinal))
            state["age"] = UnityEngine.Random.Range(0, 25).ToString();
        if (state == null) return false;
        // Carries a school item's texture coordinates into the block state, so Break can copy them
        // back onto drops.
        if (placementStack.components.TryGetValue("school:tile_uv", out string schoolUv))
            state["school_uv"] = schoolUv;
        MinecraftBanner.CopyToState(placementStack, state);
        if (MinecraftCopperStatueModels.Supports(placementStack.id))
        {
            // Only the copper_golem_pose entry is taken from the item's block_state component.
            if (placementStack.components.TryGetValue("minecraft:block_state", out string statue))
                foreach (var entry in MinecraftCommandDispatcher.ComponentMap(statue))
                    if (entry.Key == "copper_golem_pose")
                        state[entry.Key] = MinecraftCommandDispatcher.SnbtString(entry.Value, false);
            if (placementStack.components.TryGetValue("minecraft:custom_name", out string customLabel))
                state["school_custom_name"]
                    = MinecraftCommandDispatcher.SnbtString(customLabel, false);
        }
        // The placement hooks run only after Place succeeds, so BlockAt(position) is the new
        // block.
        if (Place(position, blockId, state))
        {
            GetComponent<MinecraftContainers>()?.OnPlaced(BlockAt(position), placementStack);
            GetComponent<MinecraftEntityWorld>()?.OnBeeHivePlaced(BlockAt(position), placementStack);
            GetComponent<MinecraftSigns>()?.OnPlayerPlaced(BlockAt(position));
            FinishPlacement(slot, placementStack);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Uses PlaceFromFalling so the water returns regardless of game mode or entities in the cell.
    /// Level 0 makes it a source.
    /// </summary>
    private void RestoreWaterAfterBreak(MinecraftPlacedBlock removed)
    {
        if (removed != null && BlockAt(removed.cell) == null
            && removed.state.TryGetValue("waterlogged", out string logged) && logged == "true")
            PlaceFromFalling(removed.cell, "minecraft:water", new() { ["level"] = "0" });
    }
    /// <summary>
    /// Finishes a successful use: it plays sound and vibration at the frame's target point, or at
    /// the player when there is none, and in survival consumes one item. It also sets the same
    /// delays as the other use handlers.
    /// </summary>
    private void FinishPlacement(int slot, MinecraftItemStack stack)
    {
        if (!MinecraftBlockCatalog.HasTag(stack.id, "dampens_vibrations"))
            MinecraftSculk.Emit(13,
                target != null ? target.point : transform.position);
        // This extra notification covers native restorations, which do not go through
        // PlaceInternal's own notify.
        NotifyChanged(WorldCell(target != null ? target.point : transform.position));
        MinecraftAudio.PlayBlock(stack.id, "place",
            target != null ? target.point : transform.position);
        if (!manager.isCreative)
        {
            string placed = stack.id;
            inventory.Remove(slot, 1);
            if (placed == "minecraft:powder_snow_bucket") // Returns the empty-bucket item.
            {
                MinecraftItemStack empty = new("minecraft:bucket");
                // The empty bucket takes the emptied slot. Otherwise it is added to the inventory
                // and dropped when Add reports items left over.
                if (inventory.GetSlot(slot).IsEmpty) inventory.SetSlotFromCommand(slot, empty);
                else if (inventory.Add(empty) > 0) inventory.Drop(empty);
            }
        }
        motor.TriggerSwing();
        placeDelay = 4;
        lastPlaceFrame = Time.frameCount;
    }
    /// <summary>
    /// Checks a possibly rotated door box standing on ground. Its half size is shrunk by 0.005 per
    /// axis so flush neighbours do not count, and no player, NPC, solid collider or other door
    /// collider may overlap it.
    /// </summary>
    private bool CanPlaceDoor(Vector3 ground, Quaternion rotation, Vector3 size)
    {
        Vector3 center = ground + Vector3.up * size.y / 2;
        Vector3 half = Vector3.Max(size / 2 - Vector3.one * .005f, Vector3.one * .001f);
        // Rotating the half size and taking absolute values gives extents for an axis-aligned box
        // that is used in the entity tests.
        Vector3 delta = rotation * half, extents = new(Mathf.Abs(delta.x), Mathf.Abs(delta.y), Mathf.Abs(delta.z));
        Bounds placed = new(center, extents * 2);
        if (motor.Simulation != null && new SchoolMinecraft.DBox(motor.ToBlocks(placed.min), motor.ToBlocks(placed.max))
            .Intersects(motor.Simulation.Bounds)) return false;
        foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All)
            if (npc != null && npc.IsAvailable && placed.Intersects(npc.HitBounds)) return false;
        foreach (Collider collider in Physics.OverlapBox(center, half, rotation, ~0, QueryTriggerInteraction.Collide))
            if (!motor.IsSelf(collider) && (!collider.isTrigger || doors.OwnsCollider(collider))) return false;
        // Both bottom corners, 0.01 inside the width, need ground within 0.1 units below a point
        // 0.05 above the base, so a door cannot hang over an edge.
        foreach (float sideSign in new[] { -.5f, .5f })
            if (!Physics.Raycast(ground + rotation * Vector3.right * (size.x - .02f) * sideSign + Vector3.up * .05f,
                Vector3.down, .1f, ~0, QueryTriggerInteraction.Ignore)) return false;
        return true;
    }
    /// <summary>
    /// Checks whether a removed native section can be restored. It rejects the player's body and
    /// NPCs overlapping the bounds, as well as colliders that overlap more than touching, using
    /// StrictOverlap.
    /// </summary>
    public bool CanRestore(Bounds bounds)
    {
        if (motor.Simulation != null && new SchoolMinecraft.DBox(motor.ToBlocks(bounds.min), motor.ToBlocks(bounds.max))
            .Intersects(motor.Simulation.Bounds)) return false;
        foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All)
            if (npc != null && npc.IsAvailable && StrictOverlap(bounds, npc.HitBounds)) return false;
        foreach (Collider collider in Physics.OverlapBox(bounds.center,
            Vector3.Max(bounds.extents - Vector3.one * .002f, Vector3.one * .002f), Quaternion.identity,
            ~0, QueryTriggerInteraction.Collide))
            if (!motor.IsSelf(collider)
                && (!collider.isTrigger || (doors != null && doors.OwnsCollider(collider)))
                && StrictOverlap(bounds, collider.bounds)) return false;
        return true;
    }
    /// <summary>
    /// Tests real overlap, axis by axis. A flat surface (under 0.01 thick) overlaps only bodies
    /// that straddle its centre plane. For example, a wall at z=5 clashes with a body spanning
    /// 4.5..5.5 but not with one spanning 5..6.
    /// </summary>
    private static bool StrictOverlap(Bounds surface, Bounds body)
    {
        for (int axis = 0; axis < 3; axis++)
            if (surface.size[axis] < .01f
                ? body.min[axis] >= surface.center[axis] - .001f || body.max[axis] <= surface.center[axis] + .001f
                : body.max[axis] <= surface.min[axis] + .001f || body.min[axis] >= surface.max[axis] - .001f)
                return false;
        return true;
    }

    /// <summary>
    /// Returns durability loss for breaking a block. Shears lose 1 except on fire, zero-hardness
    /// blocks cost nothing, weapons lose 2 and axes, pickaxes, shovels and hoes lose 1. Items
    /// without durability lose nothing.
    /// </summary>
    public static int MiningToolWear(MinecraftItemStack tool, MinecraftBlockDefinition block)
    {
        if (tool == null || tool.IsEmpty || tool.MaxDamage <= 0 || block == null) return 0;
        // Shears are checked before the zero-hardness rule, so they still wear on blocks that
        // break instantly.
        if (tool.id == "minecraft:shears")
            return block.id == "minecraft:fire" || block.id == "minecraft:soul_fire" ? 0 : 1;
        if (block.hardness == 0) return 0;
        if (tool.Definition.sword || tool.Definition.trident || tool.Definition.mace) return 2;
        if (tool.Definition.axe || tool.id.EndsWith("_pickaxe", StringComparison.Ordinal)
            || tool.id.EndsWith("_shovel", StringComparison.Ordinal) || tool.id.EndsWith("_hoe", StringComparison.Ordinal))
            return 1;
        return 0;
    }

    /// <summary>
    /// Turns a single slab into a double slab when the same slab is used on it from its open side.
    /// The old block is unregistered and hidden first, so CanPlace does not see its collider. If
    /// placement fails, everything is put back.
    /// </summary>
    public bool TryMergeSlab(Target selected, string blockId)
    {
        if (selected == null || selected.placed == null || selected.placed.blockId != blockId
            || !blockId.EndsWith("_slab", StringComparison.Ordinal)) return false;
        MinecraftPlacedBlock block = selected.placed;
        Dictionary<string, string> state = MinecraftBlockCatalog.State(blockId, block.state);
        if (!state.TryGetValue("type", out string type) || type == "double") return false;
        // Compares the hit height within the cell. For example, cell y 2 with a hit at 6.5 gives
        // 6.5/2.5 - 2 = 0.6, which is the upper half.
        bool upperHalf = selected.point.y / BlockSize - block.cell.y > .5f;
        bool side = Mathf.Abs(selected.normal.y) < .5f;
        // A bottom slab merges when hit from above, or on a side in its upper half. A top slab
        // merges when hit from below, or on a side in its lower half.
        if (type == "bottom" ? selected.normal.y <= .5f && !(upperHalf && side)
            : selected.normal.y >= -.5f && !(!upperHalf && side)) return false;
        state["type"] = "double";
        state["waterlogged"] = "false";
        blocks.Remove(block.cell);
        block.gameObject.SetActive(false);
        // Syncing after deactivation makes the old collider drop out of the physics queries in
        // CanPlace.
        Physics.SyncTransforms();
        if (Place(block.cell, blockId, state))
        {
            ForgetPlacedCollision(block);
            Destroy(block.gameObject);
            return true;
        }
        // When placement fails, the original slab is registered again and its collision is
        // restored.
        blocks[block.cell] = block;
        block.gameObject.SetActive(true);
        Physics.SyncTransforms();
        RefreshPlacedCollision(block);
        return false;
    }

    /// <summary>
    /// Entry point for player and game placement. It refuses spectator and adventure modes and
    /// checks entities in the cell.
    /// </summary>
    public bool Place(Vector3Int cell, string blockId, Dictionary<string, string> state = null)
    {
        Resolve();
        if (!active || manager.isSpectator || manager.isAdventure) return false;
        return PlaceInternal(cell, blockId, state, false);
    }

    /// <summary>
    /// Skips the game mode and entity checks. It is used for placements the world makes itself,
    /// such as water returning, vines growing and cakes changing.
    /// </summary>
    public bool PlaceFromFalling(Vector3Int cell, string blockId, Dictionary<string, string> state = null)
    {
        Resolve();
        if (!active) return false;
        return PlaceInternal(cell, blockId, state, true);
    }

    /// <summary>
    /// Validates and then creates a block. The existing block must be replaceable, and the id must
    /// be known, able to survive at the cell, drawable and free of collisions. A replaced block
    /// goes through RemoveForPriming. The new block is registered before it is built and notified,
    /// so neighbour rebuilds see it.
    /// </summary>
    private bool PlaceInternal(
        Vector3Int cell, string blockId, Dictionary<string, string> state, bool ignoreEntities)
    {
        MinecraftPlacedBlock existing = BlockAt(cell);
        if (existing != null && !MinecraftBlockCatalog.Get(existing.blockId).replaceable) return false;
        if (MinecraftBlockCatalog.Get(blockId) == null) return false;
        // The state is normalised against the catalog so that every later check uses the full
        // property set.
        state = MinecraftBlockCatalog.State(blockId, state);
        if (!MinecraftDecorations.CanSurvive(this, cell, blockId, state)) return false;
        if (!MinecraftSigns.CanSurvive(this, cell, blockId, state)) return false;
        if (!MinecraftFarming.CanSurvive(this, cell, blockId, state)) return false;
        // Replacing a water source with a waterloggable block keeps the water
        // unless the replacement is a double slab.
        if (existing != null && existing.blockId == "minecraft:water"
            && state.ContainsKey("waterlogged")
            && (!state.TryGetValue("type", out string replacementType) || replacementType != "double")
            && existing.state.TryGetValue("level", out string currentLevel) && currentLevel == "0")
            state["waterlogged"] = "true";
        // Non-fluid blocks without a model are refused, so no invisible placed blocks can exist.
        if (!MinecraftFluids.IsFluid(blockId) && !MinecraftBlockModels.HasGeometry(blockId, state)) return false;
        var shapes = MinecraftBlockCatalog.GetCollisionBoxes(blockId, state);
        // End crystal overlap is checked against the whole cell, not the collision shapes.
        if (!ignoreEntities && GetComponent<MinecraftEndCrystals>()?.IntersectsPlacement(
            new Bounds((((Vector3)cell) + Vector3.one * .5f) * BlockSize, Vector3.one * BlockSize)) == true) return false;
        if (!CanPlace(cell, shapes, ignoreEntities, existing)) return false;
        // The old block's hive and container drops spawn, but it gives no catalog drops.
        if (existing != null) RemoveForPriming(existing);
        var go = new GameObject("Block " + blockId + " " + cell);
        go.transform.SetParent(root.transform, false);
        go.transform.position = CellOrigin(cell);
        var placed = go.AddComponent<MinecraftPlacedBlock>();
        placed.cell = cell;
        placed.blockId = blockId;
        placed.state = MinecraftBlockCatalog.State(blockId, state);
        blocks[cell] = placed;
        RebuildPlacedBlock(placed);
        GetComponent<MinecraftContainers>()?.OnPlaced(placed);
        GetComponent<MinecraftBeacons>()?.OnPlaced(placed);
        GetComponent<MinecraftEntityWorld>()?.RegisterCreakingHeart(placed);
        // Transforms are synced so that the new collider bounds are current before they are pushed
        // to the motor's world.
        Physics.SyncTransforms();
        RefreshPlacedCollision(placed);
        NotifyChanged(cell);
        var entityWorld = GetComponent<MinecraftEntityWorld>();
        // A placed head that completes a snow golem is consumed, so the other golem and wither
        // checks run only when the snow golem check did not report true.
        if (entityWorld?.OnSnowGolemHeadPlaced(placed) != true)
        {
            entityWorld?.OnGolemHeadPlaced(placed);
            entityWorld?.OnCopperGolemHeadPlaced(placed);
            entityWorld?.OnWitherHeadPlaced(placed);
        }
        return true;
    }
    public bool UpdateBlockState(Vector3Int cell, Dictionary<string, string> state,
        bool notifyNeighbors = true)
        => UpdatePlacedState(BlockAt(cell), state, notifyNeighbors);
    /// <summary>
    /// Applies a new state to a registered block along the cheapest path. Unchanged states return
    /// true with no work. Fluids only refresh their visual, and mob heads keeping shape and facing
    /// only store the state. Mesh blocks swap their mesh in place, and anything else is fully
    /// rebuilt.
    /// </summary>
    public bool UpdatePlacedState(MinecraftPlacedBlock placed, Dictionary<string, string> state,
        bool notifyNeighbors = true)
    {
        if (placed == null || BlockAt(placed.cell) != placed) return false;
        var updated = MinecraftBlockCatalog.State(placed.blockId, state);
        // A count mismatch marks a change even when every shared key matches.
        bool changed = updated.Count != placed.state.Count;
        foreach (var pair in updated)
            if (!placed.state.TryGetValue(pair.Key, out string old) || pair.Value != old)
            { changed = true; break; }
        if (!changed) return true;
        if (MinecraftFluids.IsFluid(placed.blockId))
        {
            placed.state = updated;
            MinecraftFluids.RefreshVisual(placed);
            if (notifyNeighbors) NotifyChanged(placed.cell);
            return true;
        }
        // Collision shapes are compared by centre and size, in order, to decide whether colliders
        // need updating.
        var oldShapes = MinecraftBlockCatalog.GetCollisionBoxes(placed.blockId, placed.state);
        var newShapes = MinecraftBlockCatalog.GetCollisionBoxes(placed.blockId, updated);
        bool sameShapes = oldShapes.Count == newShapes.Count;
        for (int i = 0; sameShapes && i < oldShapes.Count; i++)
            sameShapes = oldShapes[i].center == newShapes[i].center
                && oldShapes[i].size == newShapes[i].size;
        var filter = placed.GetComponentInChildren<MeshFilter>();
        // Adding or removing the key counts as a change just as a changed value does.
        bool waterloggingChanged =
            placed.state.TryGetValue("waterlogged", out string oldLogged)
                != updated.TryGetValue("waterlogged", out string newLogged)
            || oldLogged != newLogged;
        // Each TryGetValue==TryGetValue comparison checks that both states agree on whether the
        // key exists, and the value comparison then checks the value.
        bool sameMobHeadState =
            MinecraftMobHeads.Supports(placed.blockId) && sameShapes
            && placed.state.TryGetValue("rotation", out string oldR)
                == updated.TryGetValue("rotation", out string newR) && oldR == newR
            && placed.state.TryGetValue("facing", out string oldF)
                == updated.TryGetValue("facing", out string newF) && oldF == newF;
        if (sameMobHeadState)
        {
            placed.state = updated;
            if (notifyNeighbors) NotifyChanged(placed.cell);
            return true;
        }
        // Fast path for plain model blocks. The excluded kinds build extra visuals that only
        // RebuildPlacedBlock handles.
        if (filter != null && !MinecraftMobHeads.Supports(placed.blockId)
            && !MinecraftBanner.IsBanner(placed.blockId) && placed.blockId != "minecraft:bell"
            && !MinecraftContainerModels.Supports(placed.blockId)
            && !MinecraftDecoratedPotModels.Supports(placed.blockId))
        {
            var geometry = MinecraftBlockModels.BuildWorld(placed.blockId, updated,
                HiddenFaces(placed, updated));
            if (geometry.mesh != null)
            {
                placed.state = updated;
                if (filter.sharedMesh != geometry.mesh)
                {
                    filter.sharedMesh = geometry.mesh;
                    filter.GetComponent<MeshRenderer>().sharedMaterials = geometry.materials;
                }
                // Blocks without collision use a trigger sized to the mesh, so their collider must
                // follow each mesh change.
                if (!sameShapes || newShapes.Count == 0)
                    UpdatePlacedColliders(placed, newShapes, geometry.mesh.bounds);
                if (waterloggingChanged) MinecraftFluids.RefreshWaterloggedVolume(placed);
                if (notifyNeighbors) NotifyChanged(placed.cell);
                return true;
            }
        }
        // Full rebuild, used when no mesh was produced or the block kind needs it.
        placed.state = updated;
        RebuildPlacedBlock(placed);
        Physics.SyncTransforms();
        RefreshPlacedCollision(placed);
        if (notifyNeighbors) NotifyChanged(placed.cell);
        return true;
    }

    /// <summary>
    /// Pushes the current bounds of every collider, including inactive children, into the motor's
    /// world.
    /// </summary>
    public void RefreshPlacedCollision(MinecraftPlacedBlock block)
    {
        if (block == null || motor.World == null) return;
        foreach (Collider collider in block.GetComponentsInChildren<Collider>(true))
            motor.World.UpdateCollider(collider);
    }

    private void ForgetPlacedCollision(MinecraftPlacedBlock block)
    {
        if (motor.World == null) return;
        foreach (Collider collider in block.GetComponentsInChildren<Collider>(true))
            motor.World.RemoveCollider(collider);
    }

    /// <summary>
    /// Keeps the block object's BoxColliders in step with the collision shapes, reusing existing
    /// ones in order. At least one collider always exists: with no shapes, a trigger sized to the
    /// visual bounds is kept so that the block stays selectable. Extra colliders are disabled, and
    /// the nav-mesh obstacle follows the union of the shapes.
    /// </summary>
    private void UpdatePlacedColliders(MinecraftPlacedBlock placed,
        List<Bounds> shapes, Bounds visualBounds)
    {
        var colliders = placed.GetComponents<BoxCollider>();
        int expected = Mathf.Max(1, shapes.Count);
        bool moved = false;
        for (int i = 0; i < expected; i++)
        {
            bool created = i >= colliders.Length;
            var collider = created ? placed.gameObject.AddComponent<BoxCollider>() : colliders[i];
            Bounds shape = shapes.Count > 0 ? shapes[i] : visualBounds;
            // Gates in the no-shape case use a thin outline box. For example, facing east and not
            // in a wall gives size (0.625, 2.5, 2.5) world units, while in a wall the height is
            // 0.8125 cells.
            if (shapes.Count == 0 && MinecraftPairedBlocks.IsGate(placed.blockId))
            {
                bool inWall = placed.state.TryGetValue("in_wall", out string wall) && wall == "true";
                float outlineHeight = inWall ? .8125f : 1f;
                string gateFacing = placed.state.TryGetValue("facing", out string facing) ? facing : "north";
                bool eastWest = gateFacing == "east" || gateFacing == "west";
                shape = new Bounds(new Vector3(.5f, outlineHeight / 2f, .5f),
                    new Vector3(eastWest ? .25f : 1f, outlineHeight, eastWest ? 1f : .25f));
            }
            Vector3 center = shape.center * BlockSize;
            // The trigger keeps at least 1/64 of a cell on every axis, so flat models can still be
            // hit by rays.
            Vector3 size = (shapes.Count > 0 ? shape.size : Vector3.Max(shape.size, Vector3.one / 64f))
                * BlockSize;
            bool trigger = shapes.Count == 0;
            if (created || !collider.enabled || collider.center != center || collider.size != size
                || collider.isTrigger != trigger)
            {
                collider.center = center;
                collider.size = size;
                collider.isTrigger = trigger;
                collider.enabled = true;
                moved = true;
                motor.World?.UpdateCollider(collider);
            }
        }
        // Colliders beyond the needed count are disabled rather than destroyed and taken out of
        // the motor's world.
        for (int i = expected; i < colliders.Length; i++)
            if (colliders[i].enabled)
            {
                colliders[i].enabled = false;
                motor.World?.RemoveCollider(colliders[i]);
                moved = true;
            }

        var obstacle = placed.GetComponent<UnityEngine.AI.NavMeshObstacle>();
        if (shapes.Count == 0)
        {
            if (obstacle != null && obstacle.enabled) obstacle.enabled = false;
        }
        else
        {
            Bounds combined = shapes[0];
            for (int i = 1; i < shapes.Count; i++) combined.Encapsulate(shapes[i]);
            if (obstacle == null)
            {
                obstacle = placed.gameObject.AddComponent<UnityEngine.AI.NavMeshObstacle>();
                obstacle.shape = UnityEngine.AI.NavMeshObstacleShape.Box;
                obstacle.carving = true;
            }
            Vector3 center = combined.center * BlockSize;
            Vector3 size = combined.size * BlockSize;
            if (obstacle.center != center) obstacle.center = center;
            if (obstacle.size != size) obstacle.size = size;
            if (!obstacle.enabled) obstacle.enabled = true;
        }

        // Sync happens only when a collider actually changed, so repeated state updates with the
        // same shape cost nothing.
        if (moved) Physics.SyncTransforms();
    }

    /// <summary>
    /// Tears down and recreates everything on the block object: colliders, nav obstacle, child
    /// visuals, surface properties and trigger volumes. Fluids build only their own visual and stop
    /// early, so they get no colliders or surface.
    /// </summary>
    private void RebuildPlacedBlock(MinecraftPlacedBlock placed)
    {
        GameObject go = placed.gameObject;
        string blockId = placed.blockId;
        MinecraftBlockDefinition definition = MinecraftBlockCatalog.Get(blockId);
        var shapes = MinecraftBlockCatalog.GetCollisionBoxes(blockId, placed.state);
        // The motor's world must forget colliders before they are destroyed, or it would keep
        // stale entries.
        ForgetPlacedCollision(placed);
        foreach (Collider collider in go.GetComponents<Collider>())
        {
            // Destroy is deferred to the end of the frame, so disabling first keeps the old
            // colliders out of queries made in the rest of this frame.
            collider.enabled = false;
            Destroy(collider);
        }
        var oldObstacle = go.GetComponent<UnityEngine.AI.NavMeshObstacle>();
        if (oldObstacle != null) oldObstacle.enabled = false;
        // Children are deactivated before destruction so old visuals vanish immediately. The loop
        // runs backwards over the child list.
        for (int i = go.transform.childCount - 1; i >= 0; i--)
        {
            GameObject child = go.transform.GetChild(i).gameObject;
            child.SetActive(false);
            Destroy(child);
        }
        if (MinecraftFluids.IsFluid(blockId))
        {
            MinecraftFluids.BuildVisual(placed);
            return;
        }
        // The model is built with the current hidden-face mask, so faces against existing
        // neighbours start culled.
        MinecraftBlockModels.Create(go.transform, blockId, placed.state, BlockSize,
            HiddenFaces(placed));
        MinecraftDecorations.BuildVisual(placed);
        MinecraftSigns.BuildVisual(placed);
        if (blockId == "minecraft:enchanting_table") MinecraftEnchantingBook.Attach(placed);
        // Surface values come from the catalog entry for this block, with slime bounce and reduced
        // landing damage for hay and honey added on top.
        var surface = go.GetComponent<MinecraftSurface>();
        if (surface == null) surface = go.AddComponent<MinecraftSurface>();
        surface.friction = definition.friction;
        surface.speedFactor = definition.speedFactor;
        surface.jumpFactor = definition.jumpFactor;
        if (blockId == "minecraft:slime_block") surface.bounce = 1f;
        if (blockId == "minecraft:hay_block" || blockId == "minecraft:honey_block")
            surface.landingDamageMultiplier = .2f;
        foreach (Bounds shape in shapes)
        {
            BoxCollider collider = go.AddComponent<BoxCollider>();
            collider.center = shape.center * BlockSize;
            collider.size = shape.size * BlockSize;
        }
        // The dragon head gets an extra trigger matching its selection bounds for raycasts and
        // block use.
        if (blockId == "minecraft:dragon_head")
        {
            Bounds headBounds = MinecraftMobHeads.SelectionBounds(blockId, placed.state);
            BoxCollider headCollider = go.AddComponent<BoxCollider>(); // Raycast/block-use volume.
            headCollider.center = headBounds.center * BlockSize;
            headCollider.size = headBounds.size * BlockSize;
            headCollider.isTrigger = true;
        }
        if (shapes.Count > 0)
        {
            Bounds combined = shapes[0];
            for (int i = 1; i < shapes.Count; i++) combined.Encapsulate(shapes[i]);
            if (oldObstacle == null)
                oldObstacle = go.AddComponent<UnityEngine.AI.NavMeshObstacle>();
            oldObstacle.shape = UnityEngine.AI.NavMeshObstacleShape.Box;
            oldObstacle.center = combined.center * BlockSize;
            oldObstacle.size = combined.size * BlockSize;
            oldObstacle.carving = true;
            oldObstacle.enabled = true;
        }
        // Blocks without collision get a single trigger so that FindTarget can still select them.
        // It is sized to the mesh bounds, then overridden for banners and gates.
        if (shapes.Count == 0)
        {
            BoxCollider collider = go.AddComponent<BoxCollider>();
            collider.center = Vector3.one * BlockSize / 2f;
            collider.size = Vector3.one * BlockSize;
            collider.isTrigger = true;
            var geometry = MinecraftBlockModels.BuildWorld(blockId, placed.state, 0);
            if (geometry.mesh != null)
            {
                Bounds visualBounds = geometry.mesh.bounds;
                collider.center = visualBounds.center * BlockSize;
                collider.size = Vector3.Max(visualBounds.size, Vector3.one / 64) * BlockSize;
            }
            if (MinecraftBanner.IsBanner(blockId))
            {
                Bounds visualBounds = MinecraftBanner.SelectionBounds(blockId, placed.state);
                collider.center = visualBounds.center * BlockSize;
                collider.size = visualBounds.size * BlockSize;
            }
            if (MinecraftPairedBlocks.IsGate(blockId))
            {
                bool inWall = placed.state.TryGetValue("in_wall", out string wall) && wall == "true";
                float outlineHeight = inWall ? .8125f : 1f;
                string gateFacing = placed.state.TryGetValue("facing", out string facing)
                    ? facing : "north";
                bool eastWest = gateFacing == "east" || gateFacing == "west";
                collider.center = new Vector3(.5f, outlineHeight / 2f, .5f) * BlockSize;
                collider.size = new Vector3(eastWest ? .25f : 1f, outlineHeight, eastWest ? 1f : .25f) * BlockSize;
            }
        }
        // These blocks get a whole-cell trigger child that tells movement code how to treat the
        // space. Nether vines count as ladders.
        if (blockId == "minecraft:cobweb" || blockId == "minecraft:ladder"
            || blockId == "minecraft:scaffolding" || IsNetherVine(blockId)
            || blockId == "minecraft:powder_snow" || blockId == "minecraft:fire"
            || blockId == "minecraft:soul_fire")
        {
            GameObject volume = new("Block environment");
            volume.transform.SetParent(go.transform, false);
            BoxCollider collider = volume.AddComponent<BoxCollider>();
            collider.center = Vector3.one * BlockSize / 2f;
            collider.size = Vector3.one * BlockSize;
            collider.isTrigger = true;
            volume.AddComponent<MinecraftEnvironmentVolume>().kind =
                blockId == "minecraft:cobweb" ? MinecraftEnvironmentVolume.Kind.Cobweb
                : blockId == "minecraft:ladder" || IsNetherVine(blockId) ? MinecraftEnvironmentVolume.Kind.Ladder
                : blockId == "minecraft:scaffolding" ? MinecraftEnvironmentVolume.Kind.Scaffolding
                : blockId.EndsWith("fire", StringComparison.Ordinal) ? MinecraftEnvironmentVolume.Kind.Fire
                : MinecraftEnvironmentVolume.Kind.PowderSnow;
        }
        // Runs for every non-fluid block, after its colliders exist.
        MinecraftFluids.AttachWaterloggedVolume(placed);
    }

    /// <summary>
    /// Checks that every collision shape at the cell is free: not overlapping the player's body,
    /// boats or NPCs unless entities are ignored, and not overlapping any solid collider. A block
    /// with no shapes always passes.
    /// </summary>
    public bool CanPlace(Vector3Int cell, List<Bounds> shapes,
        bool ignoreEntities = false, MinecraftPlacedBlock replaced = null)
    {
        Resolve();
        Vector3 origin = CellOrigin(cell);
        foreach (Bounds shape in shapes)
        {
            Bounds bounds = new(origin + shape.center * BlockSize, shape.size * BlockSize);
            // Converts to block units for the physics simulation and boat tests, which do not work
            // in world units.
            SchoolMinecraft.DBox box = new(motor.ToBlocks(bounds.min), motor.ToBlocks(bounds.max));
            if (!ignoreEntities && motor.Simulation != null && box.Intersects(motor.Simulation.Bounds))
                return false;
            if (!ignoreEntities && GetComponent<MinecraftBoats>()?.Intersects(box) == true)
                return false;
            if (!ignoreEntities)
            foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All)
                if (npc != null
                    && npc.IsAvailable
                    && bounds.Intersects(npc.HitBounds))
                    return false;
            // Half-extents are shrunk by 0.005 so colliders that only touch the faces do not block
            // placement.
            Vector3 halfExtents = Vector3.Max(bounds.extents - Vector3.one * .005f, Vector3.one * .001f);
            foreach (Collider collider in Physics.OverlapBox(
                bounds.center, halfExtents, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
            {
                // The replaced block's own colliders are ignored, as are colliders of blocks
                // registered at other cells that reach into this one.
                var placed = collider.GetComponentInParent<MinecraftPlacedBlock>();
                if (placed != null && placed == replaced) continue;
                if (placed != null && placed.cell != cell) continue;
                // Anything else blocks placement unless it belongs to the player or this object's
                // hierarchy, or is an NPC while entities are ignored.
                if (!motor.IsSelf(collider) && !collider.transform.IsChildOf(transform)
                    && (!ignoreEntities
                        || collider.GetComponentInParent<MinecraftNpcHealth>() == null)) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Resolves the placement state from the player's facing, the look direction and the hit, then
    /// lets signs adjust it. Scaffolding also gets its support distance. Null means placement is
    /// refused.
    /// </summary>
    private Dictionary<string, string> PlacementState(string id, Target selected)
    {
        // Without a camera, the player's forward direction stands in for the look ray.
        Ray ray = manager.minecraftCamera != null
            ? manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay()
            : new Ray(transform.position, transform.forward);
        Vector3Int cell = PlacementCell(selected);
        var state = MinecraftPlacementStates.Resolve(id, transform.forward, ray.direction,
            selected.point, selected.normal, cell, this);
        state = MinecraftSigns.ResolvePlacement(id, state, transform.forward, ray.direction,
            selected.normal, cell, this);
        if (state != null && id == "minecraft:scaffolding")
        {
            int distance = GetComponent<MinecraftFallingBlocks>().ScaffoldDistance(cell);
            state["distance"] = distance.ToString();
            // Scaffolding shows its bottom form only when it is unsupported (distance above 0) and
            // the block below is not scaffolding.
            state["bottom"] = distance > 0 && BlockAt(cell + Vector3Int.down)?.blockId != id
                ? "true" : "false";
        }
        return state;
    }
    /// <summary>
    /// Selects a hotbar slot that already holds the targeted block's item. Banners and decorated
    /// pots must also stack with the picked copy, including their contents. In creative, when no
    /// slot matches, the item replaces the selected slot.
    /// </summary>
    public bool PickBlock()
    {
        if (target == null || target.missing || manager.isSpectator) return false;
        if (GetComponent<MinecraftItemUse>().IsConsuming || GetComponent<MinecraftCombat>().IsUsing) return false;
        MinecraftBlockDefinition definition = MinecraftBlockCatalog.Get(target.itemId);
        string itemId = definition != null ? definition.itemId : target.itemId;
        // Wall banners without an item id fall back to the standing banner id.
        if (string.IsNullOrEmpty(itemId) && MinecraftBanner.IsBanner(target.itemId))
            itemId = target.itemId.Replace("_wall_banner", "_banner");
        if (string.IsNullOrEmpty(itemId)) return false;
        MinecraftItemStack picked = new(itemId, 1);
        if (target.placed != null)
        {
            MinecraftBanner.CopyToItem(target.placed.state, picked);
            // Holding Ctrl in creative asks the container hook to copy the block's contents onto
            // the picked item.
            GetComponent<MinecraftContainers>()?.CopyPick(target.placed, picked,
                manager.isCreative && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)));
        }
        // Only the nine hotbar slots are searched, and the first match wins.
        for (int i = 0; i < 9; i++)
            if (MinecraftBanner.IsBanner(itemId) || itemId == "minecraft:decorated_pot"
                ? inventory.GetSlot(i).CanStackWith(picked)
                : inventory.GetSlot(i).id == itemId) { inventory.selected = i; return true; }
        if (!manager.isCreative) return false;
        inventory.SetSlotFromCommand(inventory.selected, picked);
        return true;
    }
    /// <summary>
    /// Floors each axis after dividing by BlockSize, so negative coordinates land in the lower
    /// cell. For example, (-0.1, 2.5, 4.9) maps to (-1, 1, 1).
    /// </summary>
    public static Vector3Int WorldCell(Vector3 point) => new(
        Mathf.FloorToInt(point.x / BlockSize), Mathf.FloorToInt(point.y / BlockSize), Mathf.FloorToInt(point.z / BlockSize));
    public static Vector3 CellOrigin(Vector3Int cell) => new(cell.x * BlockSize, cell.y * BlockSize, cell.z * BlockSize);
    /// <summary>
    /// Clears progress and makes MineTick refuse to run until Update sees the attack key released.
    /// </summary>
    public void SuppressMiningUntilAttackReleased()
    {
        waitForAttackRelease = true;
        ResetMining();
    }
    private void ResetMining() { miningKey = miningTool = null; progress = 0; if (cracks != null) cracks.SetActive(false); }
    /// <summary>
    /// Traces the target bounds, grown slightly so the lines sit outside the faces. Cracks are
    /// hidden when the outline moves to a target other than the one being mined.
    /// </summary>
    private void UpdateOutline()
    {
        if (selection == null) return;
        selection.SetActive(target != null);
        if (target == null) { if (cracks != null) cracks.SetActive(false); return; }
        Bounds b = target.bounds; b.Expand(.01f);
        Vector3 min = b.min, max = b.max;
        Vector3[] h = {
            new(min.x,min.y,min.z),new(max.x,min.y,min.z),new(max.x,min.y,max.z),new(min.x,min.y,max.z),
            new(min.x,max.y,min.z),new(max.x,max.y,min.z),new(max.x,max.y,max.z),new(min.x,max.y,max.z)};
        // Visits bottom corners 0–3 and top corners 4–7 so all twelve edges are drawn, retracing
        // three vertical edges to keep one continuous strip.
        int[] path = {0,1,2,3,0,4,5,1,5,6,2,6,7,3,7,4};
        for (int i = 0; i < path.Length; i++) outline.SetPosition(i, h[path[i]]);
        if (miningKey != target.Key && cracks != null) cracks.SetActive(false);
    }
    private void UpdateCracks()
    {
        // Nothing is drawn before the first progress or when the crack material is missing.
        if (target == null || progress <= 0 || cracks == null || crackMaterial == null) return;
        var vertices = new List<Vector3>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
        Bounds b = target.bounds; b.Expand(.0075f);
        Vector3 min = b.min, max = b.max;
        // Adds one quad as two triangles, with corner UVs running counter-clockwise from (0,0).
        void Add(Vector3 a, Vector3 c, Vector3 d, Vector3 e)
        {
            int start = vertices.Count;
            vertices.AddRange(new[]{a,c,d,e}); uvs.AddRange(new[]{Vector2.zero,Vector2.right,Vector2.one,Vector2.up});
            triangles.AddRange(new[]{start,start+1,start+2,start,start+2,start+3});
        }
        Add(new(min.x,min.y,min.z),new(max.x,min.y,min.z),new(max.x,max.y,min.z),new(min.x,max.y,min.z));
        Add(new(max.x,min.y,max.z),new(min.x,min.y,max.z),new(min.x,max.y,max.z),new(max.x,max.y,max.z));
        Add(new(min.x,min.y,max.z),new(min.x,min.y,min.z),new(min.x,max.y,min.z),new(min.x,max.y,max.z));
        Add(new(max.x,min.y,min.z),new(max.x,min.y,max.z),new(max.x,max.y,max.z),new(max.x,max.y,min.z));
        Add(new(min.x,max.y,min.z),new(max.x,max.y,min.z),new(max.x,max.y,max.z),new(min.x,max.y,max.z));
        Add(new(min.x,min.y,max.z),new(max.x,min.y,max.z),new(max.x,min.y,min.z),new(min.x,min.y,min.z));
        // The mesh is created once and then cleared and refilled on each update.
        if (crackMesh == null)
        {
            crackMesh = new Mesh { name = "Block damage overlay" };
            crackMesh.MarkDynamic();
        }
        else crackMesh.Clear();
        crackMesh.SetVertices(vertices); crackMesh.SetUVs(0, uvs); crackMesh.SetTriangles(triangles, 0);
        crackMesh.RecalculateBounds();
        cracks.GetComponent<MeshFilter>().sharedMesh = crackMesh;
        // Picks one of ten crack stages. For example, progress 0.37 gives floor(3.7) = stage 3,
        // and values at or above 1 clamp to stage 9.
        crackMaterial.mainTexture = Resources.Load<Texture2D>("MinecraftHUD/destroy_stage_"
            + Mathf.Clamp(Mathf.FloorToInt(progress * 10), 0, 9));
        cracks.SetActive(true);
    }

    /// <summary>
    /// Exits the mode and destroys the helper objects and the materials and mesh this component
    /// created.
    /// </summary>
    private void OnDestroy()
    {
        ExitMode();
        if (root != null) Destroy(root);
        if (selection != null) Destroy(selection);
        if (cracks != null) Destroy(cracks);
        if (outlineMaterial != null) Destroy(outlineMaterial);
        if (crackMaterial != null) Destroy(crackMaterial);
        if (crackMesh != null) Destroy(crackMesh);
    }

    private void OnGUI()
    {
        // The frost overlay shows only in first person while the player is frozen and alive, and
        // never while a learning activity is running.
        if (!active || (manager != null && manager.GameController != null && manager.GameController.IsLearningActive)) return;
        if (manager == null || !manager.isMinecraftMode || stats == null || stats.frozenTicks <= 0
            || stats.IsDead || manager.minecraftCamera == null) return;
        MinecraftCamera minecraft = manager.minecraftCamera.GetComponent<MinecraftCamera>();
        if (minecraft == null || minecraft.currentPerspective != MinecraftCamera.CameraPerspective.FirstPerson) return;
        if (frostOverlay == null) frostOverlay =
            Resources.Load<Texture2D>("MinecraftUI/powder_snow_outline");
        if (frostOverlay == null) return;
        Color oldColor = GUI.color;
        int oldDepth = GUI.depth;
        // GUI elements drawn with lower depth values appear on top of this overlay. The previous
        // colour and depth are restored afterwards.
        GUI.depth = 100;
        // Opacity grows with freezing. For example, 70 frozen ticks gives 70/140 = 0.5 alpha, and
        // 140 or more gives full opacity.
        GUI.color = new Color(1, 1, 1, Mathf.Clamp01(stats.frozenTicks / 140f));
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), frostOverlay);
        GUI.color = oldColor;
        GUI.depth = oldDepth;
    }

    /// <summary>
    /// A null id compares unequal to every name, so empty cells return false.
    /// </summary>
    public static bool IsNetherVine(string id)
        => id == "minecraft:twisting_vines" || id == "minecraft:twisting_vines_plant"
        || id == "minecraft:weeping_vines" || id == "minecraft:weeping_vines_plant";
    /// <summary>
    /// Strips "_plant", so "minecraft:weeping_vines_plant" becomes "minecraft:weeping_vines". Head
    /// ids pass through unchanged.
    /// </summary>
    private static string VineHead(string id) => id.Replace("_plant", "");
    /// <summary>
    /// Twisting vines grow upward, and every other vine grows downward.
    /// </summary>
    private static Vector3Int VineGrowth(string id)
        => id.StartsWith("minecraft:twisting", StringComparison.Ordinal) ? Vector3Int.up : Vector3Int.down;
    /// <summary>
    /// Keeps netherVineCells equal to the set of cells whose registered block is a nether vine. It
    /// runs on every NotifyChanged.
    /// </summary>
    private void TrackSourceInteraction(Vector3Int cell)
    {
        if (IsNetherVine(BlockAt(cell)?.blockId)) netherVineCells.Add(cell);
        else netherVineCells.Remove(cell);
    }

    /// <summary>
    /// A vine takes its body ("_plant") form when the next cell in its growth direction holds the
    /// same vine kind, and its head form otherwise. For example, weeping vines placed above weeping
    /// vines become "minecraft:weeping_vines_plant".
    /// </summary>
    private string ResolveVinePlacement(Vector3Int cell, string id)
    {
        if (!IsNetherVine(id)) return id;
        MinecraftPlacedBlock beyond = BlockAt(cell + VineGrowth(id));
        return beyond != null && VineHead(beyond.blockId) == VineHead(id)
            ? VineHead(id) + "_plant" : VineHead(id);
    }

    /// <summary>
    /// Converts a vine to its correct form by removing it and placing it again without drops. A new
    /// head gets a random age of 0 to 24.
    /// </summary>
    public void RefreshNetherVine(MinecraftPlacedBlock block)
    {
        if (block == null || !IsNetherVine(block.blockId)) return;
        string representation = ResolveVinePlacement(block.cell, block.blockId);
        if (representation == block.blockId) return;
        var state = MinecraftBlockCatalog.State(representation);
        if (!representation.EndsWith("_plant", StringComparison.Ordinal))
            state["age"] = UnityEngine.Random.Range(0, 25).ToString();
        Vector3Int cell = block.cell;
        RemoveForPriming(block, false);
        PlaceFromFalling(cell, representation, state);
    }

    /// <summary>
    /// Each head younger than 25 grows one cell with chance 1 - 0.99997556^random_tick_speed per
    /// tick. When the rule is 0, the chance is 0 and nothing is scanned.
    /// </summary>
    private void TickSourceInteractions()
    {
        float chance = 1 - Mathf.Pow(.99997556f,
            MinecraftCommandRules.GetInt("random_tick_speed"));
        if (chance <= 0 || netherVineCells.Count == 0) return;
        vineTickCells.Clear();
        // Iterating a copy is required because GrowVine changes netherVineCells through
        // NotifyChanged.
        vineTickCells.AddRange(netherVineCells);
        foreach (Vector3Int cell in vineTickCells)
        {
            MinecraftPlacedBlock block = BlockAt(cell);
            if (block == null || block.blockId.EndsWith("_plant", StringComparison.Ordinal)
                || VineAge(block) >= 25 || UnityEngine.Random.value >= chance) continue;
            GrowVine(block, 1);
        }
    }

    private static int VineAge(MinecraftPlacedBlock block)
        => block.state.TryGetValue("age", out string age) && int.TryParse(age, out int value)
        ? value : 0;
    /// <summary>
    /// Extends a vine up to count cells from start. It stops at an occupied cell, at a solid
    /// non-NPC collider along the cell-centre ray, or when placement fails. Each new head's age is
    /// one more than the last, capped at 25. It returns whether at least one cell grew.
    /// </summary>
    private bool GrowVine(MinecraftPlacedBlock start, int count)
    {
        string id = VineHead(start.blockId);
        Vector3Int step = VineGrowth(id);
        Vector3Int cell = start.cell;
        int age = VineAge(start);
        bool grew = false;
        for (int i = 0; i < count; i++)
        {
            Vector3Int next = cell + step;
            // Only registered blocks are checked here. Native geometry is caught by the ray test
            // below.
            if (BlockAt(next) != null) break;
            Vector3 from = CellOrigin(cell) + Vector3.one * BlockSize / 2;
            Vector3 to = CellOrigin(next) + Vector3.one * BlockSize / 2;
            bool obstructed = false;
            foreach (RaycastHit hit in Physics.RaycastAll(from, to - from, BlockSize,
                ~0, QueryTriggerInteraction.Ignore))
                if (!motor.IsSelf(hit.collider) && hit.collider.GetComponentInParent<MinecraftNpcHealth>() == null)
                { obstructed = true; break; }
            if (obstructed) break;
            if (!PlaceFromFalling(next, id, new() { ["age"] = Mathf.Min(25, ++age).ToString() })) break;
            // The old head turns into body form once a vine exists beyond it.
            RefreshNetherVine(BlockAt(cell));
            cell = next;
            grew = true;
        }
        return grew;
    }

    /// <summary>
    /// Handles right-clicks on nether vines and cakes. On a vine, shears stop its growth and bone
    /// meal grows it. On a cake, a candle is added, a lit candle is put out or a slice is eaten. It
    /// returns false when none of these apply, so TryUseBlock moves on to the next handler.
    /// </summary>
    private bool TrySourceBlockInteraction(Target hit, int requestedSlot)
    {
        MinecraftPlacedBlock placed = hit.placed;
        int slot = requestedSlot >= 0 ? requestedSlot : inventory.selected;
        MinecraftItemStack held = inventory.GetSlot(slot);
        if (IsNetherVine(placed.blockId))
        {
            MinecraftPlacedBlock head = placed; Vector3Int step = VineGrowth(placed.blockId);
            // Walks along body segments of the same vine kind to its head, with a limit of 256
            // steps.
            for (int i = 0; i < 256 && head.blockId.EndsWith("_plant", StringComparison.Ordinal); i++)
            {
                MinecraftPlacedBlock next = BlockAt(head.cell + step);
                if (next == null || VineHead(next.blockId) != VineHead(head.blockId)) break;
                head = next;
            }
            // Setting the age to 25 stops random growth, because TickSourceInteractions skips
            // heads of that age.
            if (held.id == "minecraft:shears" && VineAge(head) < 25)
            {
                var state = new Dictionary<string, string>(head.state); state["age"] = "25";
                UpdatePlacedState(head, state); if (!manager.isCreative) inventory.DamageSlot(slot, 1);
                MinecraftAudio.PlayAt("block.growing_plant.crop", hit.point); motor.TriggerSwing(); return true;
            }
            // Bone meal needs a free cell beyond the head. Otherwise the click falls through.
            if (held.id != "minecraft:bone_meal" || BlockAt(head.cell + step) != null) return false;
            double chance = 1; int count = 0;
            // The loop counts how many cells to grow. Each pass continues only while a random roll
            // stays below a chance that shrinks by ×0.826 per step, so the first step almost
            // always succeeds. When nothing grows, no bone meal is used.
            for (; count < 256 && UnityEngine.Random.value < chance; count++, chance *= .826) { }
            if (!GrowVine(head, count)) return false;
            if (!manager.isCreative) inventory.Remove(slot, 1);
            MinecraftAudio.PlayAt("item.bone_meal.use", hit.point); motor.TriggerSwing(); return true;
        }
        bool cake = placed.blockId == "minecraft:cake";
        bool candle = placed.blockId.EndsWith("_candle_cake", StringComparison.Ordinal)
            || placed.blockId == "minecraft:candle_cake";
        if (!cake && !candle) return false;
        // A missing or unparsable bites value counts as 0.
        int bites = placed.state.TryGetValue("bites", out string value) && int.TryParse(value, out int parsed) ? parsed : 0;
        // A candle goes only on an uneaten cake. For example, "minecraft:red_candle" produces
        // "minecraft:red_candle_cake".
        if (cake && bites == 0 && (held.id == "minecraft:candle" || held.id.EndsWith("_candle", StringComparison.Ordinal)))
        {
            Vector3Int cell = placed.cell; RemoveForPriming(placed, false);
            if (!PlaceFromFalling(cell, held.id + "_cake")) return false;
            if (!manager.isCreative) inventory.Remove(slot, 1);
            MinecraftAudio.PlayAt("block.cake.add_candle", hit.point); motor.TriggerSwing(); return true;
        }
        // A lit candle is put out with an empty hand, and only when the click lands in the upper
        // half of the cell.
        if (candle && held.IsEmpty && placed.state.TryGetValue("lit", out string lit) && lit == "true"
            && hit.point.y / BlockSize - placed.cell.y > .5f)
        {
            var state = new Dictionary<string, string>(placed.state); state["lit"] = "false";
            UpdatePlacedState(placed, state); MinecraftAudio.PlayAt("block.candle.extinguish", hit.point);
            motor.TriggerSwing(); return true;
        }
        // Survival players must be hungry to eat. In creative, eating always goes ahead.
        if (!manager.isCreative && stats.hunger >= stats.maxHunger) return false;
        stats.AddHunger(2, .4f);
        if (candle)
        {
            // Removing the last five characters ("_cake") gives the candle item, such as
            // "minecraft:candle" from "minecraft:candle_cake".
            Vector3Int cell = placed.cell; string candleId = placed.blockId[..^5];
            RemoveForPriming(placed, false);
            PlaceFromFalling(cell, "minecraft:cake", new() { ["bites"] = "1" });
            if (MinecraftCommandRules.GetBool("block_drops"))
                MinecraftDroppedItem.SpawnAt(inventory, new MinecraftItemStack(candleId, 1), hit.point);
        }
        else if (bites >= 6) RemoveForPriming(placed, false);
        else
        {
            var state = new Dictionary<string, string>(placed.state); state["bites"] = (bites + 1).ToString();
            UpdatePlacedState(placed, state);
        }
        MinecraftSculk.Emit(8, hit.point); motor.TriggerSwing(); return true;
    }

    /// <summary>
    /// Fills an empty bucket from targeted powder snow, or places powder snow from a full bucket in
    /// the placement cell. The resulting bucket goes back into the same slot when it has emptied,
    /// and is otherwise added or dropped.
    /// </summary>
    public bool TryPowderSnowBucket(int slot)
    {
        Resolve();
        if (!active || manager.ActionInputBlocked || manager.isSpectator || manager.isAdventure)
            return false;
        MinecraftItemStack held = inventory.GetSlot(slot);
        bool empty = held.id == "minecraft:bucket";
        if (!empty && held.id != "minecraft:powder_snow_bucket") return false;
        Target hit = FindTarget();
        if (hit == null || (empty && (hit.placed == null || hit.placed.blockId != "minecraft:powder_snow")))
            return false;
        if (empty)
        {
            GetComponent<MinecraftTerrainParticles>()?.Emit(hit, true);
            RemoveForPriming(hit.placed, false);
        }
        else if (!Place(PlacementCell(hit), "minecraft:powder_snow")) return false;
        string result = empty ? "minecraft:powder_snow_bucket" : "minecraft:bucket";
        // In creative, filling a bucket adds one powder snow bucket only if the inventory does not
        // already contain one.
        if (manager.isCreative)
        {
            // Creative use never consumes buckets.
            if (empty && !inventory.slots.Any(x => x.id == result && !x.IsEmpty))
                inventory.Add(new MinecraftItemStack(result, 1));
        }
        else
        {
            inventory.Remove(slot, 1);
            if (inventory.GetSlot(slot).IsEmpty) inventory.SetSlotFromCommand(slot, new MinecraftItemStack(result, 1));
            else
            {
                MinecraftItemStack output = new(result, 1);
                if (inventory.Add(output) > 0) inventory.Drop(output);
            }
        }
        MinecraftAudio.PlayAt(empty ? "item.bucket.fill_powder_snow"
            : "item.bucket.empty_powder_snow", hit.point);
        MinecraftSculk.Emit(empty ? 12 : 13, hit.point);
        motor.TriggerSwing();
        return true;
    }

    /// <summary>
    /// A placed block notifies its own cell. A native target notifies every cell its bounds touch,
    /// grown by 0.001. For example, bounds (0,0,0)–(2.5,5,0.2) cover cells x −1..1, y −1..2 and z
    /// −1..0, which is 24 cells.
    /// </summary>
    private void NotifyTargetChanged(Target selected)
    {
        if (selected.placed != null)
        {
            NotifyChanged(selected.placed.cell);
            return;
        }
        Vector3 eps = Vector3.one * .001f;
        Vector3Int min = WorldCell(selected.bounds.min - eps), max = WorldCell(selected.bounds.max + eps);
        for (int x = min.x; x <= max.x; x++)
            for (int y = min.y; y <= max.y; y++)
                for (int z = min.z; z <= max.z; z++)
                    NotifyChanged(new Vector3Int(x, y, z));
    }

    // Leather boots let a non-sneaking player stand on powder snow.
    public void AppendPowderSnowCollision(SchoolMinecraft.DBox region,
        List<SchoolMinecraft.DBox> shapes)
    {
        if (motor?.Simulation == null) return;
        SchoolMinecraft.MinecraftPhysics player = motor.Simulation;
        // Only leather boots in slot 36 count.
        bool boots = inventory.GetSlot(36).id == "minecraft:leather_boots";
        AppendPowderSnowCollision(region, shapes, boots && !MinecraftOptions.GetKey("sneak"),
            player.position.y, (float)player.fallDistance);
    }

    /// <summary>
    /// Works in block units, so cell indices are the floored coordinates. A fall longer than 2.5
    /// makes every snow cell a 0.9-high box. When walkable, only cells whose top is at or below the
    /// feet become full boxes.
    /// </summary>
    public void AppendPowderSnowCollision(SchoolMinecraft.DBox region,
        List<SchoolMinecraft.DBox> shapes, bool walkable, double feetY, float fallDistance)
    {
        bool fallingOnSnow = fallDistance > 2.5;
        if (!fallingOnSnow && !walkable) return;
        for (int x = (int)Math.Floor(region.min.x); x <= (int)Math.Floor(region.max.x); x++)
            for (int y = (int)Math.Floor(region.min.y); y <= (int)Math.Floor(region.max.y); y++)
                for (int z = (int)Math.Floor(region.min.z); z <= (int)Math.Floor(region.max.z); z++)
                {
                    if (BlockAt(new Vector3Int(x, y, z))?.blockId != "minecraft:powder_snow") continue;
                    // For example, feet at 3.0 over snow at y 2 pass the check, because 3.0 ≥
                    // 2.99999.
                    if (!fallingOnSnow && feetY < y + 1 - 1e-5) continue;
                    shapes.Add(new(new(x, y, z), new(x + 1, y + (fallingOnSnow ? .9f : 1), z + 1)));
                }
    }

    /// <summary>
    /// Returns whether a movement segment, in block units, enters any powder snow cell. Zero-length
    /// movement returns false.
    /// </summary>
    public bool PowderSnowOnSegment(SchoolMinecraft.DVec start, SchoolMinecraft.DVec movement)
    {
        SchoolMinecraft.DVec end = start + movement;
        float length = (float)Math.Sqrt(movement.LengthSquared);
        if (length <= 0) return false;
        // Ray normalises its direction, so hit distances are comparable with the segment length.
        Ray ray = new(new Vector3((float)start.x, (float)start.y, (float)start.z),
            new Vector3((float)movement.x, (float)movement.y, (float)movement.z));
        for (int x = (int)Math.Floor(Math.Min(start.x, end.x));
             x <= (int)Math.Floor(Math.Max(start.x, end.x)); x++)
            for (int y = (int)Math.Floor(Math.Min(start.y, end.y));
                 y <= (int)Math.Floor(Math.Max(start.y, end.y)); y++)
                for (int z = (int)Math.Floor(Math.Min(start.z, end.z));
                     z <= (int)Math.Floor(Math.Max(start.z, end.z)); z++)
                {
                    if (BlockAt(new Vector3Int(x, y, z))?.blockId != "minecraft:powder_snow") continue;
                    Bounds bounds = new(new Vector3(x + .5f, y + .5f, z + .5f), Vector3.one);
                    if (bounds.IntersectRay(ray, out float hit) && hit <= length + 1e-5f) return true;
                }
        return false;
    }

    /// <summary>
    /// Removes every powder snow cell that the block-unit box overlaps, with no drops.
    /// </summary>
    public void MeltPowderSnow(SchoolMinecraft.DBox bounds)
    {
        for (int x = (int)Math.Floor(bounds.min.x); x <= (int)Math.Floor(bounds.max.x); x++)
            for (int y = (int)Math.Floor(bounds.min.y); y <= (int)Math.Floor(bounds.max.y); y++)
                for (int z = (int)Math.Floor(bounds.min.z); z <= (int)Math.Floor(bounds.max.z); z++)
                    if (BlockAt(new Vector3Int(x, y, z))?.blockId == "minecraft:powder_snow")
                        RemoveForPriming(BlockAt(new Vector3Int(x, y, z)), false);
    }

    /// <summary>
    /// Returns true when the change was recorded for later flushing. NotifyChanged then stops and
    /// does no immediate work.
    /// </summary>
    internal bool QueueCommandChange(Vector3Int cell)
    {
        if (commandBatchDepth == 0) return false;
        RememberCommandChange(cell);
        return true;
    }

    private void RememberCommandChange(Vector3Int cell)
    {
        if (commandChanges.Add(cell)) commandChangeOrder.Add(cell);
    }

    /// <summary>
    /// Opens a command batch and throws when the mode is inactive. Only the outermost call clears
    /// earlier state and indexes the native sections and doors that exist at that moment.
    /// </summary>
    public void BeginCommandBatch(bool includeNative = true)
    {
        Resolve();
        if (!active) throw new MinecraftCommandException("The school's block service is inactive");
        if (commandBatchDepth++ != 0) return;
        commandChanges.Clear();
        commandChangeOrder.Clear();
        commandNativeCells.Clear();
        commandNativeChanged = false;
        if (includeNative)
        {
            foreach (var section in school.CommandTargets())
                IndexNativeCommandCell(new NativeCommandCell { section = section });
            if (doors != null)
                foreach (var door in doors.CommandTargets())
                    IndexNativeCommandCell(new NativeCommandCell { door = door });
        }
    }

    /// <summary>
    /// Closes one nesting level, and an unmatched call is ignored. The outermost close syncs
    /// physics, refreshes native collision if needed and replays each changed cell once, in
    /// first-change order. With notify false, the Changed event is skipped but visuals, sculk and
    /// beacons still update. Batch state is cleared even if a listener throws.
    /// </summary>
    public void EndCommandBatch(bool notify = true)
    {
        if (commandBatchDepth == 0 || --commandBatchDepth != 0) return;
        try
        {
            Physics.SyncTransforms();
            if (commandNativeChanged) motor.RefreshWorld();
            foreach (Vector3Int cell in commandChangeOrder)
            {
                if (notify) NotifyChanged(cell);
                else
                {
                    NotifyCommandVisualChanged(cell);
                    GetComponent<MinecraftSculk>()?.OnCellChanged(cell);
                    GetComponent<MinecraftBeacons>()?.OnCellChanged(cell);
                }
            }
        }
        finally
        {
            commandChanges.Clear();
            commandChangeOrder.Clear();
            commandNativeCells.Clear();
            commandNativeChanged = false;
        }
    }

    /// <summary>
    /// Indexes a flat section by nudging its centre 0.001 along its thinnest axis: outward for
    /// ceilings and inward otherwise. This puts a section lying on a cell boundary in exactly one
    /// cell. For example, a wall centred at x=5.0 lands in cell x=1.
    /// </summary>
    private void IndexNativeCommandCell(NativeCommandCell target)
    {
        var bounds = target.Bounds;
        Vector3 point = bounds.center;
        int axis = bounds.size.x <= bounds.size.y && bounds.size.x <= bounds.size.z
            ? 0 : bounds.size.y <= bounds.size.z ? 1 : 2;
        point[axis] += target.section != null && target.section.sourceKind == "ceiling"
            ? .001f : -.001f;
        Vector3Int cell = WorldCell(point);
        if (!commandNativeCells.TryGetValue(cell, out List<NativeCommandCell> list))
            commandNativeCells[cell] = list = new List<NativeCommandCell>();
        list.Add(target);
    }

    /// <summary>
    /// A placed block wins, with its state copied. Otherwise the first present native target at the
    /// cell is reported with the default catalog state, and an empty snapshot is returned when
    /// nothing is found.
    /// </summary>
    public MinecraftCommandBlockSnapshot CommandBlockAt(Vector3Int cell)
    {
        MinecraftPlacedBlock placed = BlockAt(cell);
        if (placed != null)
            return new() { id = placed.blockId, state = new(placed.state) };
        if (commandNativeCells.TryGetValue(cell, out var cells))
        {
            var native = cells.FirstOrDefault(n => n.Present);
            if (native != null) return new() { id = native.Id, state = MinecraftBlockCatalog.State(native.Id) };
        }
        return new();
    }

    /// <summary>
    /// Validates a command block id without changing anything. Air ids, fluids, container models
    /// and ids with geometry are accepted. The reason is null on success.
    /// </summary>
    public bool CanSetBlockFromCommand(string id, Dictionary<string, string> state, out string reason)
    {
        reason = null;
        var definition = MinecraftBlockCatalog.Get(id);
        if (definition == null) { reason = "Unknown block '" + id + "'"; return false; }
        // Doors occupy several native cells, so a single-cell command is not a valid destroy.
        if (definition.blockClass == "SchoolDoor")
        {
            reason = "Native school doors occupy several cells; place their collected item to restore/place the linked door";
            return false;
        }
        if (IsCommandAir(id) || MinecraftFluids.IsFluid(id)
            || MinecraftContainerModels.Supports(id)
            || MinecraftBlockModels.HasGeometry(id, MinecraftBlockCatalog.State(id, state)))
            return true;
        reason = "Block '" + id + "' has no implemented school-world representation";
        return false;
    }

    private static bool IsCommandAir(string id)
        => id == "minecraft:air" || id == "minecraft:cave_air" || id == "minecraft:void_air";
    /// <summary>
    /// Matches only when the id and every key and value agree, with equal key counts.
    /// </summary>
    private static bool SameCommandState(MinecraftPlacedBlock block, string id,
        Dictionary<string, string> state)
    {
        if (block == null || block.blockId != id || block.state.Count != state.Count) return false;
        foreach (var pair in state)
            if (!block.state.TryGetValue(pair.Key, out string old) || old != pair.Value) return false;
        return true;
    }

    /// <summary>
    /// Sets one cell from a command. On its own it opens and closes its own batch, so notifications
    /// are deferred and strict mode flushes without the Changed event. Validation failures throw
    /// inside the try, so the batch still closes. New blocks are built directly, without
    /// PlaceInternal's survival and collision checks.
    /// </summary>
    public bool SetBlockFromCommand(Vector3Int cell, string id,
        Dictionary<string, string> state = null, bool destroy = false, bool strict = false)
    {
        Resolve();
        if (!active) return false;
        bool standalone = commandBatchDepth == 0;
        if (standalone) BeginCommandBatch();
        try
        {
            if (!CanSetBlockFromCommand(id, state, out string reason))
                throw new MinecraftCommandException(reason);
            bool intendsAir = IsCommandAir(id);
            var updatedState = MinecraftBlockCatalog.State(id, state);
            var existing = BlockAt(cell);
            // Without destroy, an identical block changes nothing and returns false.
            if (!destroy && SameCommandState(existing, id, updatedState)) return false;
            // The same id with a different state is updated in place. The single NotifyChanged
            // call is recorded by the open batch.
            if (!destroy && existing != null && existing.blockId == id)
            {
                UpdatePlacedState(existing, updatedState, false);
                NotifyChanged(cell);
                return true;
            }
            bool changed = false;
            if (existing != null)
            {
                // Destroy mode spawns drops as if the block were mined with an empty hand, plus
                // container and copper statue drops.
                if (destroy)
                {
                    bool blockDrops = MinecraftCommandRules.GetBool("block_drops");
                    var carried = blockDrops
                        ? MinecraftBlockCatalog.GetDrops(existing.blockId,
                            new MinecraftItemStack("minecraft:air", 0), existing.state)
                        : new List<MinecraftItemStack>();
                    GetComponent<MinecraftContainers>()?.CollectRemovalDrops(
                        existing, carried, false, blockDrops);
                    MinecraftEntityWorld.CopperStatueDrops(existing, carried);
                    foreach (var drop in carried)
                        MinecraftDroppedItem.SpawnAt(inventory, drop,
                            CellOrigin(cell) + Vector3.one * BlockSize / 2f);
                }
                changed = RemoveForPriming(existing, false);
            }
            // Native targets indexed at this cell are removed too. Removing a door marks every
            // cell indexed for that same door, because it spans several.
            if (commandNativeCells.TryGetValue(cell, out var native))
                foreach (var target in native)
                {
                    if (!target.Present) continue;
                    bool removed = target.section != null ? school.BreakTarget(target.section, out MinecraftItemStack drop)
                        : doors.BreakTarget(target.door, out drop);
                    if (!removed) continue;
                    changed = commandNativeChanged = true;
                    if (destroy && MinecraftCommandRules.GetBool("block_drops") && drop != null && !drop.IsEmpty)
                        MinecraftDroppedItem.SpawnAt(inventory, drop, target.Bounds.center);
                    if (target.door != null)
                        foreach (var t in commandNativeCells)
                            if (t.Value.Any(n => n.door != null && n.door.door == target.door.door))
                                RememberCommandChange(t.Key);
                }
            // Air only clears the cell. Any other id is registered first and then built.
            if (!intendsAir)
            {
                var placed = new GameObject("Block " + id + " " + cell).AddComponent<MinecraftPlacedBlock>();
                placed.transform.SetParent(root.transform, false);
                placed.transform.position = CellOrigin(cell);
                placed.cell = cell;
                placed.blockId = id;
                placed.state = updatedState;
                blocks[cell] = placed;
                RebuildPlacedBlock(placed);
                GetComponent<MinecraftContainers>()?.OnPlaced(placed, null, false);
                GetComponent<MinecraftBeacons>()?.OnPlaced(placed);
                RefreshPlacedCollision(placed);
                changed = true;
            }
            if (changed) NotifyChanged(cell);
            return changed;
        }
        finally
        {
            // Closes the batch opened above, which replays the recorded cells.
            if (standalone) EndCommandBatch(!strict);
        }
    }

    /// <summary>
    /// Describes what the player points at. One of placed, school, door or furniture identifies the
    /// owner. missing marks a removed native section shown only as a restore preview.
    /// </summary>
    public sealed class Target
    {
        public MinecraftPlacedBlock placed;
        public MinecraftSchoolTiles.SectionTarget school;
        public MinecraftSchoolDoors.DoorTarget door;
        public MinecraftSchoolFurniture.Piece furniture;
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
        public Bounds bounds;
        public string itemId;
        public bool missing;

        /// <summary>
        /// Stable identity used to keep mining progress, such as "placed:(3, 1, -2)". A target with
        /// no owner yields an empty key.
        /// </summary>
        public string Key =>
            placed != null ? "placed:" + placed.cell
            : school != null ? "school:" + school.cellID
            : door != null ? "door:" + door.cellID
            : furniture != null ? "furniture:" + furniture.root.GetInstanceID()
            : "";
    }

    /// <summary>
    /// Wraps either a school section or a door for command lookups. When section is null, the door
    /// is used.
    /// </summary>
    private sealed class NativeCommandCell
    {
        public MinecraftSchoolTiles.SectionTarget section;
        public MinecraftSchoolDoors.DoorTarget door;

        public string Id => section != null ? section.itemId : door.itemId;
        public bool Present => section != null
            ? MinecraftSchoolTiles.CommandTargetPresent(section)
            : MinecraftSchoolDoors.CommandTargetPresent(door);
        public Bounds Bounds => section != null ? section.cellWorldBounds : door.cellWorldBounds;
    }
}
