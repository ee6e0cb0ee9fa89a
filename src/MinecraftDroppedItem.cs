/*
 * Simulates a thrown or spilled item stack as a world entity, advancing it at 20 ticks per second
 * from Update and drawing it between the last two tick positions. Each tick applies fluid currents
 * and gravity, resolves movement against nearby block shapes, then handles hazards, merging,
 * ageing and pickup, in that order. Every live item registers itself in a shared static set, which
 * merging scans to find nearby matching stacks. Removal always goes through Discard, which zeroes
 * the stack and sets a flag that each stage checks before going on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SchoolMinecraft;

// Dropped item entity. Position, gravity and collisions run in block units at a fixed
// 20 ticks per second; nearby matching stacks merge and the player picks it up when close.
public sealed class MinecraftDroppedItem : MonoBehaviour
{
    /// <summary>
    /// Registry of enabled items, maintained by OnEnable and OnDisable; merging scans it to find
    /// candidates.
    /// </summary>
    public static readonly HashSet<MinecraftDroppedItem> All = new();
    private readonly List<DBox> shapes = new();
    private readonly List<MinecraftDroppedItem> neighbours = new();
    public MinecraftItemStack stack;
    private MinecraftInventory inventory;
    private MinecraftPlayerController motor;
    private MinecraftPlayerStats stats;
    private MinecraftIntegrationManager manager;
    private MinecraftBlockWorld world;
    private MinecraftFluids fluids;
    private MinecraftDroppedItemVisuals visuals;
    private DVec position, previousPosition;
    private DVec velocity;
    private double accumulator;
    /// <summary>
    /// Tick counts: pickupDelay starts at 40 ticks (two seconds at 20 per second), and health is an
    /// integer that DamageByType truncates toward.
    /// </summary>
    private int age, ticks, pickupDelay = 40, fireTicks, health = 5;
    private float bobOffset;
    private bool ground, removed;

    public int PickupDelayTicks => pickupDelay;
    /// <summary>
    /// Splits off up to count items for an external taker, returning an empty stack while removed,
    /// empty or still under pickup delay. Asking for 10 from a stack of 4 yields 4 and discards the
    /// entity; otherwise the remainder is redrawn.
    /// </summary>
    public MinecraftItemStack Take(int count)
    {
        if (removed || stack == null || stack.IsEmpty || count <= 0 || pickupDelay > 0) return new MinecraftItemStack();
        MinecraftItemStack taken = stack.Clone();
        taken.count = Math.Min(count, stack.count);
        stack.count -= taken.count;
        if (stack.IsEmpty) Discard();
        else visuals?.Present(stack.count, age, bobOffset);
        return taken;
    }
    public bool IsBurning => fireTicks > 0 && !Resists("minecraft:in_fire");

    /// <summary>
    /// World-space box of the item: the centre is lifted an eighth of a block, and the size falls
    /// back to 2.5 units per block when no player controller is attached.
    /// </summary>
    public Bounds BodyBounds => new(motor != null ? motor.ToWorld(position + new DVec(0, .125, 0)) : transform.position, Vector3.one * .25f * (motor != null ? motor.unitsPerBlock : 2.5f));
    /// <summary>
    /// Block-space collision box: 0.25 blocks wide and tall, with position at the bottom centre.
    /// </summary>
    DBox Bounds => new(position - new DVec(.125, 0, .125), position + new DVec(.125, .25, .125));

    private void OnEnable() { All.Add(this); }
    private void OnDisable() { All.Remove(this); }

    // Shared construction of the runtime item entity.
    private static MinecraftDroppedItem Create(MinecraftInventory owner, MinecraftItemStack item)
    {
        if (owner == null || item == null || item.IsEmpty) return null;
        GameObject go = new("Minecraft dropped " + item.id);
        MinecraftDroppedItem dropped = go.AddComponent<MinecraftDroppedItem>();
        dropped.inventory = owner; dropped.motor = owner.GetComponent<MinecraftPlayerController>();
        dropped.manager = owner.GetComponent<MinecraftIntegrationManager>(); dropped.stats = owner.GetComponent<MinecraftPlayerStats>();
        dropped.world = owner.GetComponent<MinecraftBlockWorld>();
        dropped.fluids = owner.GetComponent<MinecraftFluids>();
        dropped.stack = item.Clone(); dropped.bobOffset = UnityEngine.Random.value * MathF.PI * 2f;
        dropped.visuals = new MinecraftDroppedItemVisuals(go.transform, dropped.stack, dropped.motor.unitsPerBlock);
        return dropped;
    }

    /// <summary>
    /// Throws the item from the player's eyes: it starts 0.3 below eye height and moves 0.3 blocks
    /// per tick along the camera's interaction ray. A random horizontal nudge of up to 0.02 and an
    /// upward 0.1 ± 0.1 are added.
    /// </summary>
    public static MinecraftDroppedItem Spawn(MinecraftInventory owner, MinecraftItemStack item)
    {
        MinecraftDroppedItem dropped = Create(owner, item);
        if (dropped == null) return null;
        MinecraftPlayerController movement = dropped.motor; MinecraftIntegrationManager runtime = dropped.manager;
        dropped.position = movement.Simulation != null ? movement.Simulation.position : movement.ToBlocks(movement.transform.position);
        dropped.position.y += movement.EyeHeight - .3f;
        Ray ray = runtime.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay(); Vector3 fw = ray.direction;
        float spread = UnityEngine.Random.value * MathF.PI * 2f; float mag = .02f * UnityEngine.Random.value;
        dropped.velocity = new DVec(fw.x * .3f + Math.Cos(spread) * mag, fw.y * .3f + .1f + (UnityEngine.Random.value - UnityEngine.Random.value) * .1f, fw.z * .3f + Math.Sin(spread) * mag);
        dropped.Snap(); return dropped;
    }

    /// <summary>
    /// Pops an item out at a world position with up to 0.1 random horizontal speed and 0.2 upward;
    /// the default delay of 10 ticks is half a second.
    /// </summary>
    public static MinecraftDroppedItem SpawnAt(MinecraftInventory owner, MinecraftItemStack item, Vector3 worldPosition, int delay = 10)
    {
        MinecraftDroppedItem dropped = Create(owner, item);
        if (dropped == null) return null;
        dropped.position = dropped.motor.ToBlocks(worldPosition);
        dropped.velocity = new DVec(UnityEngine.Random.Range(-.1f, .1f), .2, UnityEngine.Random.Range(-.1f, .1f));
        dropped.pickupDelay = delay; dropped.Snap(); return dropped;
    }

    /// <summary>
    /// Sets both tick positions equal so the first interpolated frame does not slide from the
    /// origin.
    /// </summary>
    private void Snap() { previousPosition = position; transform.position = motor.ToWorld(position); visuals.Present(stack.count, age, bobOffset); }

    public void SetVelocity(DVec value) { velocity = value; }

    /// <summary>
    /// Fixed-step driver: with 0.12 s accumulated, two 0.05 s ticks run, 0.02 s remains, and alpha
    /// 0.4 places the item 40% of the way from the previous to the current tick position.
    /// </summary>
    private void Update()
    {
        // Entities built without their owner's components cannot simulate and are destroyed.
        if (manager == null || motor == null || stack == null) { Destroy(gameObject); return; }
        bool active = manager.isMinecraftMode; visuals?.SetActive(active);
        if (!active || manager.WorldPaused || motor.World == null || removed) return;
        accumulator += Time.deltaTime;
        // previousPosition is saved before each tick so the interpolation below always spans the
        // latest step; the loop stops as soon as a tick removes the item.
        while (accumulator >= .05) { accumulator -= .05; previousPosition = position; Tick(); if (removed) return; }
        float alpha = (float)(accumulator * 20.0);
        transform.position = Vector3.Lerp(motor.ToWorld(previousPosition), motor.ToWorld(position), alpha);
        visuals?.Present(stack.count, age + alpha, bobOffset);
    }

    private void Tick()
    {
        if (stack.IsEmpty) { Discard(); return; }
        // A delay of 32767 is never counted down.
        ticks++; if (pickupDelay > 0 && pickupDelay != 32767) pickupDelay--;
        SampleFluids(out double water, out double lava, out DVec fluidCurrent);
        velocity += fluidCurrent;
        // In fluid, motion is damped instead of gravity being applied (water keeps 99%, lava 95%).
        if (water > .1) FluidMovement(.99f);
        else if (lava > .1) FluidMovement(.95f);
        else velocity.y -= .04;
        DVec previous = position;
        DBox box = Bounds;
        // A slightly shrunken box tests for overlap, so merely touching a block face does not
        // count as trapped.
        bool trapped = Collides(box.Deflate(1e-7));
        // A trapped item skips collision resolution and moves freely by the escape velocity.
        if (trapped) EscapeSolid();

        // Settled items only redo shape work every fourth tick.
        bool resting = !trapped && ground && velocity.HorizontalSquared <= 1e-5f;
        // Instance IDs stagger the skipped ticks, so resting items don't all do shape work on the
        // same tick.
        if (!(resting && (ticks + GetInstanceID()) % 4 != 0))
        {
            DVec accepted;
            if (trapped) accepted = velocity;
            else
            {
                shapes.Clear(); motor.World.GetShapes(box.Expand(velocity), shapes);
                accepted = MinecraftPhysics.Resolve(box, velocity, shapes);
            }
            position += accepted;
            // Ground contact means the resolver cut short a downward move.
            ground = !trapped && accepted.y != velocity.y && velocity.y < 0;
            if (accepted.x != velocity.x) velocity.x = 0;
            if (accepted.z != velocity.z) velocity.z = 0;
            if (accepted.y != velocity.y)
            {
                // Only a fall faster than 0.04 per tick onto a bouncy block bounces; with zero
                // bounce the formula below sets vertical speed to 0.
                double bounce = ground && -velocity.y > .04 ? GroundBounce() : 0;
                double fraction = bounce > 0 && velocity.y != 0 ? accepted.y / velocity.y : 0;
                velocity.y = (fraction * .04 - velocity.y) * (bounce > 0 ? 1 + fraction * (.98f - 1) : 1) * bounce;
            }
            var below = world != null ? world.BlockAt(Cell(position)) : null;
            var def = below != null ? MinecraftBlockCatalog.Get(below.blockId) : null;
            float speedFactor = def != null ? def.speedFactor : 1;
            // The block at the item's own cell is used first; the supporting block below is only
            // checked when that one has no effect and the item is out of fluid.
            if (speedFactor == 1 && water <= 0 && lava <= 0)
            {
                var support = world != null ? world.BlockAt(Cell(position - new DVec(0, .9999989867210388, 0))) : null;
                var supportDef = support != null ? MinecraftBlockCatalog.Get(support.blockId) : null;
                speedFactor = supportDef != null ? supportDef.speedFactor : 1;
            }
            velocity.x *= speedFactor; velocity.z *= speedFactor;
            float airDrag = .98f;
            // Horizontal speed loses 2% drag each tick, and on ground is also scaled by the
            // supporting block's friction (0.6 when unknown); vertical speed keeps the plain drag.
            float multiplier = ground ? airDrag * GroundFriction() : airDrag;
            velocity = velocity.Multiply(multiplier, airDrag, multiplier);
            if (ground && velocity.y < 0) velocity.y *= -.5;
        }
        SampleHazards(); if (removed) return;
        // Merge discovery is deferred by spatial cell changes; already-mergeable
        // entities still check occasionally for items that arrive afterwards.
        bool movedCell = Math.Floor(previous.x) != Math.Floor(position.x) || Math.Floor(previous.y) != Math.Floor(position.y) || Math.Floor(previous.z) != Math.Floor(position.z);
        // Items that changed cell look for merges every 2 ticks, otherwise every 40.
        if (ticks % (movedCell ? 2 : 40) == 0 && Mergeable) MergeNeighbours();
        if (removed) return;
        if (age != short.MinValue) age++;
        // 6000 ticks is five minutes at 20 per second; items falling below y −128 are also
        // removed.
        if (age >= 6000 || position.y < -128) { Discard(); return; }
        // Fluids are sampled again after the move so the current also reflects the new position.
        SampleFluids(out water, out lava, out fluidCurrent);
        velocity += fluidCurrent;
        if (pickupDelay == 0 && !manager.isSpectator && stats != null && !stats.IsDead && motor.Simulation != null)
        {
            DBox target = motor.Simulation.Bounds;
            // Pickup reach is the player's box grown by one block horizontally and half a block
            // vertically.
            DBox pickup = new(target.min - new DVec(1, .5, 1), target.max + new DVec(1, .5, 1));
            if (pickup.Intersects(Bounds))
            {
                // The inventory's return value is taken as what is left over, so a partial pickup
                // leaves the rest on the ground and a sound plays only if something was taken.
                int old = stack.count; stack.count = inventory.Add(stack);
                if (stack.count < old) MinecraftAudio.PlayAt("entity.item.pickup", motor.ToWorld(position), .2f, (UnityEngine.Random.value - UnityEngine.Random.value) * .7f + 1f);
                if (stack.IsEmpty) Discard();
            }
        }
    }

    private void FluidMovement(double multiplier)
    {
        velocity = velocity.Multiply(multiplier, 1, multiplier);
        // A small lift of 0.0005 per tick while rising slower than 0.06 makes items slowly float
        // up.
        if (velocity.y < .06f) velocity.y += .0005f;
    }

    /// <summary>
    /// Reuses the shared shapes list, so it must not run while another caller is iterating that
    /// list.
    /// </summary>
    private bool Collides(DBox box)
    {
        shapes.Clear(); motor.World.GetShapes(box, shapes);
        foreach (var shape in shapes) if (box.Intersects(shape)) return true;
        return false;
    }

    /// <summary>
    /// Only the four horizontal neighbours and the one above are tried; with none open, the item is
    /// pushed up. For example, at local x 0.2 the left cell is 0.2 away and the right 0.8, so an
    /// open left cell wins.
    /// </summary>
    private void EscapeSolid()
    {
        // Push a trapped item toward the nearest open neighbouring cell.
        DVec occupantFeet = position + new DVec(0.0, .125, 0.0);
        Vector3Int occupied = Cell(occupantFeet);
        DVec occupiedLocal = occupantFeet - new DVec(occupied.x, occupied.y, occupied.z);
        Vector3Int[] offsets = { Vector3Int.back, Vector3Int.forward, Vector3Int.left, Vector3Int.right, Vector3Int.up };
        Vector3Int chosen = Vector3Int.up; double nearest = double.MaxValue;
        foreach (Vector3Int offset in offsets)
        {
            Vector3Int neighbour = occupied + offset;
            DBox box = new DBox(new DVec(neighbour.x, neighbour.y, neighbour.z), new DVec(neighbour.x + 1, neighbour.y + 1, neighbour.z + 1)).Deflate(1e-5);
            if (Collides(box)) continue;
            int axis = offset.x != 0 ? 0 : offset.y != 0 ? 1 : 2;
            double distance = offset.x + offset.y + offset.z > 0 ? 1 - occupiedLocal.Get(axis) : occupiedLocal.Get(axis);
            if (distance < nearest) { nearest = distance; chosen = offset; }
        }
        velocity *= .75;
        int chosenAxis = chosen.x != 0 ? 0 : chosen.y != 0 ? 1 : 2;
        // Other axes keep 75% of their speed, while the chosen axis is set outright to 0.1–0.3 in
        // the offset's direction.
        velocity.Set(chosenAxis, (chosen.x + chosen.y + chosen.z) * (UnityEngine.Random.value * .2f + .1f));
    }

    private float GroundFriction()
    {
        var below = world != null ? world.BlockAt(Cell(position - new DVec(0, 0.9999989867210388, 0))) : null;
        var def = below != null ? MinecraftBlockCatalog.Get(below.blockId) : null;
        return def == null ? .6f : def.friction;
    }

    /// <summary>
    /// Slime blocks bounce with 0.8 and beds or shelf mushrooms with 0.6; tagged or other blocks
    /// give none.
    /// </summary>
    private double GroundBounce()
    {
        var below = world != null ? world.BlockAt(Cell(position - new DVec(0, .2, 0))) : null;
        if (below == null || MinecraftBlockCatalog.HasTag(below.blockId, "suppresses_bounce")) return 0;
        if (below.blockId == "minecraft:slime_block") return 0.8f;
        if (below.blockId.EndsWith("_bed", StringComparison.Ordinal) || below.blockId == "minecraft:shelf_mushroom") return 0.6f;
        return 0;
    }

    private static Vector3Int Cell(DVec p) { return new((int)Math.Floor(p.x), (int)Math.Floor(p.y), (int)Math.Floor(p.z)); }
    /// <summary>
    /// Depth is how far the fluid surface rises above the box bottom, the largest over all
    /// overlapped cells; flow pushes from each cell are summed per fluid.
    /// </summary>
    private void SampleFluids(out double waterDepth, out double lavaDepth, out DVec current)
    {
        waterDepth = lavaDepth = 0; current = default;
        if (fluids == null) return;
        DVec water = default, lava = default; int waterCells = 0, lavaCells = 0;
        DBox b = Bounds.Deflate(.001);
        for (int x = (int)Math.Floor(b.min.x); x < Math.Ceiling(b.max.x); x++)
            for (int y = (int)Math.Floor(b.min.y); y < Math.Ceiling(b.max.y); y++)
                for (int z = (int)Math.Floor(b.min.z); z < Math.Ceiling(b.max.z); z++)
                {
                    Vector3Int cell = new Vector3Int(x, y, z); var fluid = fluids.At(cell); if (fluid.Empty) continue;
                    double surface = y + fluids.Height(cell) - b.min.y; if (surface < 0) continue;
                    // In fluid shallower than 0.4 the push is scaled by depth.
                    DVec push = fluids.FlowVector(cell); if (surface < .4) push *= surface;
                    if (fluid.kind == "minecraft:water") { waterDepth = Math.Max(waterDepth, surface); water += push; waterCells++; }
                    else { lavaDepth = Math.Max(lavaDepth, surface); lava += push; lavaCells++; }
                }
        // Lava drags at a sixth of water's strength.
        current = FluidCurrent(water, waterCells, .014) + FluidCurrent(lava, lavaCells, .014 / 6);
    }

    /// <summary>
    /// Averages the summed flow over the cells and scales it; when the item is nearly still
    /// horizontally, a weak but non-zero current is raised to 0.0045 so it still starts moving.
    /// </summary>
    private DVec FluidCurrent(DVec total, int count, double push)
    {
        if (count == 0 || total.LengthSquared < 1e-5f) return default;
        DVec result = total * (push / count), old = velocity; double speed = Math.Sqrt(result.LengthSquared);
        if (Math.Abs(old.x) < .003 && Math.Abs(old.z) < .003 && speed < .003 * 1.5 && speed > 0) result *= .003 * 1.5 / speed;
        return result;
    }

    /// <summary>
    /// Checks overlapped cells for fluids, bubble columns, fire and cactus, then updates burning.
    /// In lava an item takes 4 damage per tick, so 5 health lasts two ticks (5, 1, −3).
    /// </summary>
    private void SampleHazards()
    {
        if (world == null) return;
        DBox b = Bounds.Deflate(.001); bool water = false, lava = false, campfire = false; float campfirePower = 1;
        for (int x = (int)Math.Floor(b.min.x); x < Math.Ceiling(b.max.x); x++)
            for (int y = (int)Math.Floor(b.min.y); y < Math.Ceiling(b.max.y); y++)
                for (int z = (int)Math.Floor(b.min.z); z < Math.Ceiling(b.max.z); z++)
                {
                    var cell = new Vector3Int(x, y, z); var block = world.BlockAt(cell); if (block == null) continue;
                    var fluid = fluids != null ? fluids.At(cell) : default;
                    if (!fluid.Empty && y + fluids.Height(cell) >= b.min.y)
                    { water |= fluid.kind == "minecraft:water"; lava |= fluid.kind == "minecraft:lava"; }
                    if (block.blockId == "minecraft:bubble_column" && fluids != null)
                        velocity.y = MinecraftFluids.BubbleVelocity(velocity.y, MinecraftBlockConnections.Value(block.state,"drag","true")=="true", fluids.At(cell + Vector3Int.up).Empty);
                    if (MinecraftFire.IsFire(block.blockId)) { campfire = true; campfirePower = Math.Max(campfirePower, block.blockId == "minecraft:soul_fire" ? 2 : 1); }
                    // Cactus damage can remove the item, which ends the scan.
                    if (block.blockId == "minecraft:cactus") DamageByType(1, "minecraft:cactus"); if (removed) return;
                }
        // Water cancels fire entirely. Otherwise a burning item outside lava takes on_fire damage every second.
        if (water) fireTicks = 0;
        if (Resists("minecraft:in_fire")) { fireTicks = 0; return; }
        if (fireTicks > 0) { if (fireTicks % 20 == 0 && !lava) DamageByType(1, "minecraft:on_fire"); fireTicks--; }
        if (lava) { fireTicks = 300; DamageByType(4, "minecraft:lava"); if (ticks % 10 == 0 || removed) MinecraftAudio.PlayAt("entity.generic.burn", motor.ToWorld(position), .4f, 2 + UnityEngine.Random.value * .4f); }
        else if (campfire) { fireTicks++; if (fireTicks >= 0) fireTicks = 160; DamageByType(campfirePower, "minecraft:in_fire"); }
        else if (fireTicks <= 0) fireTicks = 0;
    }

    /// <summary>
    /// Resistance comes from the stack's damage-resistant component when it has one: a list of type
    /// ids, a single id, or a tag prefixed with "#". Any parse error means no resistance. Without
    /// the component, the item definition's tag is used with its namespace prefix removed.
    /// </summary>
    public bool Resists(string damageType)
    {
        if (stack == null || stack.IsEmpty) return false;
        var type = MinecraftDamageTypes.Get(damageType); if (type == null) return false;
        if (stack.components != null && stack.components.TryGetValue("minecraft:damage_resistant", out var value))
        {
            try
            {
                if (!MinecraftCommandDispatcher.ComponentMap(value).TryGetValue("types", out value)) return false;
                value = value.Trim();
                if (value.StartsWith("["))
                {
                    foreach (var part in MinecraftCommandReader.SplitTopLevel(value.Substring(1, value.Length - 2), ','))
                        if (MinecraftItemRegistry.NormalizeId(MinecraftCommandDispatcher.SnbtString(part)) == type.id) return true;
                    return false;
                }
                string text = MinecraftCommandDispatcher.SnbtString(value);
                return text.StartsWith("#") ? type.Has(MinecraftItemRegistry.NormalizeId(text.Substring(1)).Substring(10)) : MinecraftItemRegistry.NormalizeId(text) == type.id;
            } catch (MinecraftCommandException) { return false; }
        }
        string fallback = stack.Definition?.damageResistantTag;
        return !string.IsNullOrEmpty(fallback) && type.Has(fallback.Substring(fallback.IndexOf(':') + 1));
    }

    // Items have 5 health; cactus, fire and lava wear it down. A destroyed container item spills its contents.
    public bool DamageByType(float amount, string damageType)
    {
        // Returns false without effect for removed, empty or resistant items and non-positive
        // amounts; otherwise reports the damage as applied.
        if (removed || stack == null || stack.IsEmpty || amount <= 0 || Resists(damageType)) return false;
        health = (int)(health - amount);
        if (health <= 0)
        {
            // The container component is removed before its children are spawned at the item's
            // position with no pickup delay.
            if (stack.components != null && stack.components.TryGetValue("minecraft:container", out string contents))
            {
                stack.components.Remove("minecraft:container");
                foreach (var child in MinecraftContainerContents.Parse(contents, 256, 0))
                    if (!child.IsEmpty) SpawnAt(inventory, child, motor.ToWorld(position), 0);
            }
            Discard();
        }
        return true;
    }

    /// <summary>
    /// Items that are removed, full, aged out, or carry either sentinel value take no part in
    /// merging.
    /// </summary>
    private bool Mergeable => !removed && stack != null && !stack.IsEmpty && pickupDelay != 32767 && age != short.MinValue && age < 6000 && stack.count < stack.MaxStack;

    /// <summary>
    /// Works on a snapshot of the registry so changes to the set during merging don't disturb the
    /// loop. Candidates must share this item's integration manager, lie within half a block
    /// horizontally, and fit in one stack. The larger stack absorbs the smaller, and on a tie the
    /// other item does: this 10 and other 30 moves 10 into the other. The merged item keeps the
    /// longer pickup delay and the younger age.
    /// </summary>
    private void MergeNeighbours()
    {
        neighbours.Clear(); neighbours.AddRange(All); DBox source = Bounds; DBox area = new(source.min - new DVec(.5, 0, .5), source.max + new DVec(.5, 0, .5));
        foreach (var other in neighbours)
        {
            if (other == null || other == this || other.manager != manager || !other.Mergeable || !area.Intersects(other.Bounds) || !stack.CanStackWith(other.stack) || stack.count + other.stack.count > stack.MaxStack) continue;
            MinecraftDroppedItem target = other.stack.count < stack.count ? this : other, source2 = target == this ? other : this;
            int moved = Math.Min(Math.Min(target.stack.MaxStack, 64) - target.stack.count, source2.stack.count);
            if (moved <= 0) continue;
            target.stack.count += moved; source2.stack.count -= moved;
            target.pickupDelay = Math.Max(target.pickupDelay, source2.pickupDelay);
            target.age = Math.Min(target.age, source2.age);
            if (source2.stack.IsEmpty) source2.Discard();
            if (removed) return;
        }
    }

    /// <summary>
    /// Runs at most once; zeroing the count makes any caller still holding the stack see it as
    /// empty.
    /// </summary>
    private void Discard()
    {
        if (removed) return;
        removed = true; if (stack != null) stack.count = 0;
        visuals?.SetActive(false);
        Destroy(gameObject);
    }

    private void OnDestroy() { visuals?.Dispose(); }
}
