/*
 * Manages cushions as world seats: placing one from a held cushion item onto an upward-facing
 * block surface, mounting and dismounting the player, and breaking seats by attack, explosion,
 * command damage or loss of support. Spawn builds a Seat record, gives it the shared cached mesh
 * and a per-colour material, registers it as a command entity and adds it to the seats list that
 * Target, Break, Explode and Update all read. The riding field is the only ride state, and
 * LateUpdate re-pins the player to it each frame. Every 100 world ticks, seats with nothing under
 * them or with fire or lava in their cell are broken.
 */
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

/// <summary>
/// Cushions: portable seats. Right-click a cushion to sit, sneak or break it to stand;
/// the seat is placed ON the clicked block top.
/// </summary>
public sealed class MinecraftCushions : MonoBehaviour
{
    /// <summary>
    /// Item ids are built as "minecraft:&lt;colour&gt;_cushion"; Material later strips the
    /// ten-character "minecraft:" prefix to find the texture.
    /// </summary>
    static readonly string[] Colors = { "white", "orange", "magenta", "light_blue", "yellow", "lime", "pink", "gray", "light_gray", "cyan", "purple", "blue", "brown", "green", "red", "black" };
    public static IEnumerable<string> SupportedIds { get { return Colors.Select(c => "minecraft:" + c + "_cushion"); } }
    /// <summary>
    /// Null returns false; otherwise the id is normalized and compared against all 16 built ids.
    /// </summary>
    public static bool IsCushion(string id) { return id != null && SupportedIds.Contains(MinecraftItemRegistry.NormalizeId(id)); }
    public sealed class Seat
    {
        /// <summary>
        /// feet is the world-space bottom centre; bounds is the one-block-wide, quarter-block-tall
        /// box above it, used for ray picking, overlap and support checks.
        /// </summary>
        public string id; public GameObject root; public Vector3 feet; public Bounds bounds; public MinecraftItemStack item; public float yaw;
    }
    readonly List<Seat> seats = new List<Seat>();
    /// <summary>
    /// Scratch list reused by Supported, TryUse and Dismount; each query clears it first.
    /// </summary>
    readonly List<DBox> shapes = new List<DBox>();
    static Mesh mesh;
    static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
    MinecraftIntegrationManager manager;
    MinecraftPlayerController motor;
    MinecraftInventory inventory;
    MinecraftBlockWorld world;
    MinecraftCombat combat;
    GameObject root;
    Seat riding;
    /// <summary>
    /// Starting at -100 makes the support check run on the first Update once the tick count is zero
    /// or more.
    /// </summary>
    int checkedTick = -100;

    public bool IsRiding { get { return manager != null && manager.isMinecraftMode && riding != null && riding.root != null; } }
    /// <summary>
    /// Stops only once a manager is found, so a missing manager makes every call retry the lookups.
    /// </summary>
    void Resolve() { if (manager != null) return; manager = GetComponent<MinecraftIntegrationManager>(); motor = GetComponent<MinecraftPlayerController>(); inventory = GetComponent<MinecraftInventory>(); world = GetComponent<MinecraftBlockWorld>(); combat = GetComponent<MinecraftCombat>(); }
    void Awake() { Resolve(); }

    static Mesh CushionMesh()
    {
        if (mesh != null) return mesh;
        var model = new MinecraftEntityModels.Model { id = "cushion", width = 64, height = 64 };
        // One cube, 16 by 4 by 16 model units spanning y -4 to 0, slightly deflated by the
        // negative inflate.
        var part = new MinecraftEntityModels.Part { name = "cushion", cubes = new[] { new MinecraftEntityModels.Cube { min = new float[] { -8, -4, -8 }, size = new float[] { 16, 4, 16 }, uv = new float[2], inflate = -0.005f } } };
        mesh = MinecraftEntityModels.Build(model, part);
        return mesh;
    }
    static Material Material(string id)
    {
        if (materials.TryGetValue(id, out Material material)) return material;
        // Only reached from Spawn, which has already normalized and validated the id, so the
        // prefix is present.
        material = new Material(Resources.Load<Shader>("MinecraftEntity")) { name = id, mainTexture = Resources.Load<Texture2D>("MinecraftCushions/" + id.Substring(10)) };
        materials[id] = material; return material;
    }
    // yaw snapped to multiples of 90 degrees; the same centered box is both visual and collider.
    public Seat Spawn(string id, Vector3 feet, float yaw = 0, MinecraftItemStack item = null)
    {
        Resolve(); id = MinecraftItemRegistry.NormalizeId(id);
        if (!IsCushion(id)) throw new MinecraftCommandException("Unknown cushion '" + id + "'", -1);
        if (root == null) root = new GameObject("Minecraft cushions");
        // The item is cloned so forcing count to 1 leaves the caller's stack untouched; yaw 100
        // rounds to 90.
        var seat = new Seat { id = id, feet = feet, yaw = Mathf.Round(yaw / 90f) * 90f, item = item != null ? item.Clone() : new MinecraftItemStack(id) };
        seat.item.count = 1;
        // Centre 0.125 block up with height 0.25 puts the box bottom exactly at feet.
        seat.bounds = new Bounds(feet + Vector3.up * (0.125f * motor.unitsPerBlock), new Vector3(1, 0.25f, 1) * motor.unitsPerBlock);
        seat.root = new GameObject(id);
        seat.root.transform.SetParent(root.transform, false);
        seat.root.transform.SetPositionAndRotation(feet, Quaternion.Euler(0, seat.yaw, 0));
        seat.root.transform.localScale = Vector3.one * motor.unitsPerBlock;
        seat.root.AddComponent<MeshFilter>().sharedMesh = CushionMesh();
        seat.root.AddComponent<MeshRenderer>().sharedMaterial = Material(id);
        seats.Add(seat);
        // The setter moves feet, bounds and transform together; kill breaks with drops, and damage
        // of zero or less is ignored.
        MinecraftCommandEntity.Register(seat.root, "minecraft:cushion", MinecraftItemRegistry.Get(id)?.displayName ?? "Cushion",
            0.25f, () => seat.feet,
            p => { seat.feet = p; seat.bounds.center = p + Vector3.up * .125f * motor.unitsPerBlock; seat.root.transform.position = p; },
            () => Break(seat, false),
            (amount, type, source, creative) => { if (amount <= 0) return false; Break(seat, creative); return true; });
        return seat;
    }
    bool Supported(Bounds bounds)
    {
        if (motor.World == null) return false;
        DBox box = new DBox(motor.ToBlocks(bounds.min), motor.ToBlocks(bounds.max));
        // A slab from 2/128 block below the seat bottom to just above it; any block shape touching
        // it counts as support.
        var anchor = new DBox(new DVec(box.min.x, box.min.y - 2 / 128d, box.min.z), new DVec(box.max.x, box.min.y + .00001, box.max.z));
        shapes.Clear(); motor.World.GetBlockShapes(anchor, shapes);
        return shapes.Any(s => s.Intersects(anchor));
    }
    Seat Target()
    {
        if (manager == null || !manager.isMinecraftMode || manager.InputBlocked || manager.isSpectator) return null;
        Ray ray = manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay();
        float reach = (combat.BaseAttackRange + (manager.isCreative ? 2 : 0)) * motor.unitsPerBlock;
        // Reach is cut to the nearest solid block and any NPC hit first, so cushions behind them
        // cannot be picked.
        if (MinecraftLargeFireball.RaycastSolid(motor, ray, reach, out var solid)) reach = solid.distance;
        foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All) if (npc != null && npc.IsAvailable && npc.IntersectAttackRay(ray, 0, out float d)) reach = Mathf.Min(reach, d);
        Seat selected = null;
        // Shrinking reach to each hit distance leaves the nearest seat selected.
        foreach (Seat s in seats) if (s.root != null && s.bounds.IntersectRay(ray, out float d) && d <= reach) { reach = d; selected = s; }
        return selected;
    }
    public bool HasAttackTarget() { Resolve(); return Target() != null; }

    public bool TryUse(int slot)
    {
        Resolve(); if (manager == null || !manager.isMinecraftMode || manager.InputBlocked || manager.isSpectator) return false;
        bool sneak = MinecraftOptions.GetKey("sneak");
        Seat target = Target();
        // Clicking the seat already ridden falls through to placement instead of remounting.
        if (target != null && !sneak && riding != target) { Mount(target); return true; }
        MinecraftItemStack held = inventory.GetSlot(slot);
        // Non-cushion items return false so other handlers can use the click; adventure mode
        // consumes it without placing.
        if (!IsCushion(held.id)) return false;
        if (manager.isAdventure) return true;
        MinecraftBlockWorld.Target top = world.FindTarget();
        if (top == null || top.normal.y < .5f) return true;
        // Nudging along the normal selects the cell above the surface; a hit on top of a block at
        // y 64 gives feet at the cell's x and z centre with y 64.
        Vector3Int cell = MinecraftBlockWorld.WorldCell(top.point + top.normal * (.0001f * motor.unitsPerBlock));
        Vector3 feet = new Vector3(cell.x + .5f, top.point.y / motor.unitsPerBlock, cell.z + .5f) * motor.unitsPerBlock;
        Bounds bounds = new Bounds(feet + Vector3.up * (.125f * motor.unitsPerBlock), new Vector3(1, .25f, 1) * motor.unitsPerBlock);
        // Rejected placements still return true so the click is consumed.
        if (!Supported(bounds) || seats.Any(s => s.root != null && s.bounds.Intersects(bounds))) return true;
        // Shrinking the top by 0.234375 of the 0.25 height leaves a slab 1/64 block thick at the
        // cushion's base.
        DBox slice = new DBox(motor.ToBlocks(bounds.min) + new DVec(.00001, .00001, .00001), motor.ToBlocks(bounds.max) - new DVec(.00001, .234375, .00001));
        shapes.Clear(); motor.World.GetBlockShapes(slice, shapes);
        // Placement is refused when a single block shape fully encloses that base slab.
        if (shapes.Any(s => s.min.x <= slice.min.x && s.max.x >= slice.max.x && s.min.z <= slice.min.z && s.max.z >= slice.max.z && s.min.y <= slice.min.y && s.max.y >= slice.max.y)) return true;
        // The seat faces the player's current yaw, snapped by Spawn.
        Spawn(held.id, feet, transform.eulerAngles.y, held);
        if (!manager.isCreative) inventory.Remove(slot, 1);
        motor.TriggerSwing(); MinecraftAudio.PlayAt("entity.cushion.place", feet, .75f, .8f, null);
        MinecraftSculk.Emit(14, feet); return true;
    }

    public bool MountEntity(GameObject entity)
    {
        // Seats are matched by their root GameObject; anything else returns false.
        Resolve(); Seat target = seats.FirstOrDefault(s => s.root == entity);
        if (target == null || manager.isSpectator || GetComponent<MinecraftPlayerStats>().IsDead) return false;
        Mount(target); return true;
    }
    void Mount(Seat seat)
    {
        // Every other ride is left first so the player rides at most one thing.
        if (IsRiding) Dismount();
        GetComponent<MinecraftBoats>()?.Dismount();
        GetComponent<MinecraftRails>()?.Dismount();
        var animals = GetComponent<MinecraftEntityWorld>();
        animals?.DismountAnimal(); animals?.DismountLlama();
        animals?.DismountHappyGhast();
        riding = seat;
        UpdateRiderPosition();
        MinecraftAudio.PlayAt("entity.cushion.sit", seat.feet, 1f, 1f, null);
        motor.TriggerSwing();
    }
    /// <summary>
    /// The rider is placed 0.4125 block below the seat's feet.
    /// </summary>
    public void UpdateRiderPosition() { if (IsRiding) motor.SetRidingPosition(riding.feet + Vector3.up * (-0.4125f * motor.unitsPerBlock)); }
    public void Dismount()
    {
        if (riding == null) return;
        // riding is cleared before moving so IsRiding is false and LateUpdate stops re-pinning the
        // player.
        Seat seat = riding; riding = null;
        Vector3[] sides = { Vector3.right, Vector3.left, Vector3.forward, Vector3.back, Vector3.zero };
        foreach (Vector3 side in sides)
        {
            // Tries four sides 0.9 block out, then straight up, each starting one block above the
            // seat and dropping a 1.8-tall box up to 3 blocks.
            DVec feet = motor.ToBlocks(seat.feet) + new DVec(side.x * .9, 1, side.z * .9);
            DBox box = MinecraftPhysics.BoxAt(feet, 1.8);
            DVec drop = new DVec(0, -3, 0);
            shapes.Clear(); motor.World.GetShapes(box.Expand(drop), shapes);
            var moved = MinecraftPhysics.Resolve(box, drop, shapes);
            // A side is accepted only if the box lands before falling the full 3 blocks and does
            // not overlap any shape there.
            if (moved.y > -3 && !shapes.Any(s => s.Intersects(box.Move(moved).Deflate(.00001)))) { motor.SetRidingPosition(motor.ToWorld(feet + moved)); MinecraftAudio.PlayAt("entity.cushion.get_up", seat.feet, 1f, 1f, null); return; }
        }
        // Fallback puts the player on top of the cushion, a quarter block above its feet.
        motor.SetRidingPosition(seat.feet + Vector3.up * (.25f * motor.unitsPerBlock));
    }
    /// <summary>Attack: breaks the targeted cushion; outside creative it drops its item.</summary>
    public bool TryAttack()
    {
        Resolve(); Seat target = Target(); if (target == null || manager.isAdventure) return false;
        // Keeps the same held attack from going on to mine the block behind the cushion.
        world.SuppressMiningUntilAttackReleased();
        Break(target, manager.isCreative); motor.TriggerSwing(); return true;
    }
    void Break(Seat seat, bool creative)
    {
        // Remove failing makes repeated breaks, such as a kill after damage, do nothing.
        if (seat == null || !seats.Remove(seat)) return;
        if (riding == seat) Dismount();
        MinecraftAudio.PlayAt("entity.cushion.break", seat.feet, 1f, 1f, null);
        MinecraftSculk.Emit(15, seat.feet, true);
        // Particles use the matching wool, so "minecraft:red_cushion" crumbles as
        // "minecraft:red_wool".
        GetComponent<MinecraftTerrainParticles>()?.EmitCrumble(seat.id.Replace("_cushion", "_wool"), seat.bounds);
        if (!creative && MinecraftCommandRules.GetBool("entity_drops")) MinecraftDroppedItem.SpawnAt(inventory, seat.item, seat.feet);
        // Hiding first removes it at once, since Destroy is deferred to the end of the frame.
        if (seat.root != null) { seat.root.SetActive(false); Destroy(seat.root); }
    }
    public void Explode(Vector3 position, float radius)
    {
        // Iterates a copy because Break removes from seats; SqrDistance is zero for a point inside
        // the box.
        foreach (Seat seat in seats.ToArray()) if (seat.bounds.SqrDistance(position) <= radius * radius) Break(seat, false);
    }
    void Update()
    {
        Resolve(); if (manager == null) return;
        if (root != null) root.SetActive(manager.isMinecraftMode);
        // Leaving Minecraft mode hides every seat and stands the player up.
        if (!manager.isMinecraftMode) { Dismount(); return; }
        if (manager.WorldPaused) return;
        if (IsRiding && ((!manager.InputBlocked && MinecraftOptions.GetKeyDown("sneak")) || manager.isSpectator || GetComponent<MinecraftPlayerStats>().IsDead)) Dismount();
        if (motor.WorldTickCount - checkedTick >= 100)
        {
            checkedTick = motor.WorldTickCount;
            foreach (Seat seat in seats.ToArray())
            {
                // The block in the cushion's own cell, just above its feet.
                string below = world.BlockAt(MinecraftBlockWorld.WorldCell(seat.feet + Vector3.up * .01f))?.blockId;
                if (!Supported(seat.bounds) || below == "minecraft:fire" || below == "minecraft:soul_fire" || below == "minecraft:lava") Break(seat, false);
            }
        }
        // Pick block: select a matching hotbar stack, or in creative put a copy in the selected slot.
        if (!manager.ActionInputBlocked && MinecraftOptions.GetKeyDown("pick"))
        {
            Seat target = Target();
            if (target != null)
            {
                // Takes the first non-empty hotbar slot among the nine whose stack matches the
                // seat's item.
                for (int i = 0; i < 9; i++) if (inventory.GetSlot(i).CanStackWith(target.item) && !inventory.GetSlot(i).IsEmpty) { inventory.selected = i; return; }
                if (manager.isCreative) inventory.SetSlotFromCommand(inventory.selected, target.item.Clone());
            }
        }
    }
    /// <summary>
    /// Runs after all Update calls, so the rider position overrides movement applied there.
    /// </summary>
    void LateUpdate() { if (IsRiding && !manager.WorldPaused) UpdateRiderPosition(); }
    /// <summary>
    /// Destroying the shared container also removes every seat object parented under it.
    /// </summary>
    void OnDestroy() { if (root != null) Destroy(root); }
}
