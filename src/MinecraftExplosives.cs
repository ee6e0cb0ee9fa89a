/*
 * Manages primed TNT and resolves explosions in Minecraft mode. Prime creates primed TNT entities,
 * either directly or through PrimeBlock after a placed TNT block is removed. Each entity joins the
 * primed list of the MinecraftExplosives component on the integration manager, and Tick advances
 * and prunes that list on each call. Explode works out who caused a blast from its source object,
 * applies gamerule-gated effects to paintings, frames and cushions, and damages and pushes the
 * player and nearby NPCs using Damage and the ray-sampled Exposure. It then runs DestroyBlocks,
 * which marches rays through the world to break blocks and optionally light fires.
 */
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

public sealed class MinecraftExplosives : MonoBehaviour
{
    /// <summary>
    /// Holds entities created by Prime; entries can become Unity-null once their object is
    /// destroyed, so every loop here checks for null.
    /// </summary>
    private readonly List<MinecraftPrimedTnt> primed = new();
    private MinecraftIntegrationManager manager;
    /// <summary>
    /// Counts only live TNT that is still fusing, so destroyed or expired entries awaiting the next
    /// Tick prune are left out.
    /// </summary>
    public int PrimedCount => primed.Count(t => t != null && t.FuseTicks > 0);

    private void Awake() { manager = GetComponent<MinecraftIntegrationManager>(); }

    /// <summary>
    /// Shows the kept entities again; ExitMode only hides them, so their fuse counts survive a mode
    /// switch.
    /// </summary>
    public void EnterMode()
    {
        foreach (var tnt in primed) if (tnt != null) tnt.gameObject.SetActive(true);
    }

    public void ExitMode()
    {
        foreach (var tnt in primed) if (tnt != null) tnt.gameObject.SetActive(false);
    }

    public void Tick()
    {
        if (manager == null || !manager.isMinecraftMode || manager.WorldPaused) return;
        // Iterates a snapshot so the list may change during the loop; if a tick leads to Prime,
        // the new entry is not ticked until the next call.
        foreach (var tnt in primed.ToArray()) if (tnt != null) tnt.SimulateTick();
        // Drops destroyed entries and those whose fuse ran out, which includes TNT killed by
        // command, since the kill handler zeroes the fuse.
        primed.RemoveAll(t => t == null || t.FuseTicks <= 0);
    }

    public bool TryIgnite(int slot)
    {
        // Ignition is refused outside Minecraft mode, while input is blocked, and in spectator or
        // adventure mode.
        if (manager == null || !manager.isMinecraftMode || manager.InputBlocked || manager.isSpectator || manager.isAdventure) return false;
        var inventory = GetComponent<MinecraftInventory>();
        var stack = inventory.GetSlot(slot);
        // Only flint and steel or a fire charge in the given slot can light TNT.
        if (stack.id != "minecraft:flint_and_steel" && stack.id != "minecraft:fire_charge") return false;
        var target = GetComponent<MinecraftBlockWorld>().FindTarget();
        if (target == null || target.placed == null || target.placed.blockId != "minecraft:tnt") return false;
        // Uses an 80-tick fuse; PrimeBlock returns null if the block cannot be removed, and in
        // that case nothing is consumed.
        var tnt = PrimeBlock(target.placed, 80, true);
        if (tnt == null) return false;
        // This name is later reported as the blast cause in death messages.
        tnt.GetComponent<MinecraftPrimedTnt>().OwnerName = MinecraftChatSystem.Instance != null ? MinecraftChatSystem.Instance.playerName : "Player";
        if (!manager.isCreative)
        {
            // Creative players keep the item; otherwise a fire charge is used up and flint and
            // steel is damaged by 1.
            if (stack.id == "minecraft:fire_charge") inventory.Remove(slot, 1);
            else inventory.DamageSlot(slot, 1);
        }
        GetComponent<MinecraftPlayerController>().TriggerSwing();
        MinecraftAudio.PlayAt("item.flintandsteel.use", target.point);
        return true;
    }

    /// <summary>
    /// Turns a placed TNT block into a primed entity at the horizontal center of its cell floor;
    /// 2.5 is the block size in world units, so the offset is 1.25 on x and z.
    /// </summary>
    public static GameObject PrimeBlock(MinecraftPlacedBlock block, int fuseTicks = 80, bool refresh = true)
    {
        var manager = MinecraftIntegrationManager.Instance; if (manager == null || block == null || block.blockId != "minecraft:tnt") return null;
        Vector3 center = MinecraftBlockWorld.CellOrigin(block.cell) + new Vector3(.5f, 0f, .5f) * 2.5f;
        // The block must be removed first; if removal fails, no entity is created.
        if (!manager.GetComponent<MinecraftBlockWorld>().RemoveForPriming(block, true, true)) return null;
        var tnt = Prime(center, fuseTicks);
        // Pushes transform changes to the physics scene so that raycasts made right after this
        // call see the block gone and the new entity present.
        if (refresh) Physics.SyncTransforms();
        return tnt;
    }

    /// <summary>
    /// The entity joins the list of the component on the manager, which is added here if it is
    /// absent, rather than the list of the instance the call came through.
    /// </summary>
    public static GameObject Prime(Vector3 position, int fuseTicks = 80)
    {
        var manager = MinecraftIntegrationManager.Instance;
        if (manager == null || !manager.isMinecraftMode) return null;
        var explosions = manager.GetComponent<MinecraftExplosives>();
        if (explosions == null) explosions = manager.gameObject.AddComponent<MinecraftExplosives>();
        var go = new GameObject("Primed TNT");
        var tnt = go.AddComponent<MinecraftPrimedTnt>();
        tnt.Initialize(manager, position, fuseTicks);
        explosions.primed.Add(tnt);
        MinecraftAudio.PlayAt("entity.tnt.primed", position);
        MinecraftSculk.Emit(10, position);
        return go;
    }

    public static void Explode(Vector3 center, float radius = 4f, GameObject source = null, bool destroyBlocks = true, bool createFire = false)
    {
        var manager = MinecraftIntegrationManager.Instance;
        if (manager == null || !manager.isMinecraftMode || radius <= 0f) return;
        // Caps the radius at 16. Size is twice the radius and is the reach in blocks for damage
        // and push, so radius 4 gives 8.
        radius = Mathf.Min(radius, 16f);
        var motor = manager.minecraftController;
        float unit = motor.unitsPerBlock;
        var stats = manager.GetComponent<MinecraftPlayerStats>();
        float size = radius * 2f;
        var fireball = source != null ? source.GetComponent<MinecraftLargeFireball>() : null;
        var boss = source != null ? source.GetComponent<MinecraftBossProjectile>() : null;
        var crystalSource = source != null ? source.GetComponent<MinecraftCrystalExplosionSource>() : null;
        // The owner NPC comes from the first present of crystal, fireball or boss projectile;
        // failing those, it is the source itself if that is an NPC.
        var owner = crystalSource != null ? crystalSource.OwnerNpc : fireball != null ? fireball.OwnerNpc : boss != null ? boss.OwnerNpc : source != null ? source.GetComponent<MinecraftNpcHealth>() : null;
        var tnt = source != null ? source.GetComponent<MinecraftPrimedTnt>() : null;
        string playerCause = crystalSource != null && crystalSource.PlayerOwned ? MinecraftChatSystem.Instance?.playerName : fireball != null ? fireball.OwnerName : owner != null ? owner.DisplayName : tnt != null ? tnt.OwnerName : null;
        // Any primed TNT counts as a player explosion whoever lit it; a source that is none of
        // these types counts as not player-caused.
        bool playerExplosion = crystalSource != null ? crystalSource.PlayerOwned : fireball != null ? fireball.PlayerOwned : tnt != null;

        var fluids = manager.GetComponent<MinecraftFluids>();
        var blastPoint = motor.ToBlocks(center);
        // A 0.01-block box around the blast point, in block units, used only to test whether the
        // explosion is in water.
        var blastBounds = new SchoolMinecraft.DBox(blastPoint - new SchoolMinecraft.DVec(.01, .01, .01), blastPoint + new SchoolMinecraft.DVec(.01, .01, .01));

        // Paintings and item frames are spared when a mob-owned blast runs with mob_griefing off,
        // or when a sourced blast touches water; blasts with no source skip the water test.
        if (destroyBlocks && (owner == null || playerExplosion || MinecraftCommandRules.GetBool("mob_griefing")) && (source == null || fluids == null || !fluids.TouchingWater(blastBounds)))
            manager.GetComponent<MinecraftPaintings>()?.Explode(center, size);
        if (destroyBlocks && (owner == null || playerExplosion || MinecraftCommandRules.GetBool("mob_griefing")) && (source == null || fluids == null || !fluids.TouchingWater(blastBounds)))
            manager.GetComponent<MinecraftItemFrames>()?.Explode(center, size);
        // Cushions get the mob_griefing check but not the water check, and receive size scaled to
        // world units.
        if (destroyBlocks && (owner == null || playerExplosion || MinecraftCommandRules.GetBool("mob_griefing")))
            manager.GetComponent<MinecraftCushions>()?.Explode(center, size * unit);
        MinecraftSculk.Emit(15, center, playerExplosion, false, owner, fireball != null || boss != null);

        // Fireball and boss-projectile blasts leave creative players untouched; other explosions
        // still reach them.
        if (!manager.isSpectator && motor.Simulation != null && ((fireball == null && boss == null) || !manager.isCreative))
        {
            var playerBox = motor.Simulation.Bounds;
            var bounds = new Bounds(motor.ToWorld((playerBox.min + playerBox.max) * .5), motor.ToWorld(playerBox.max - playerBox.min));
            // Distance is in blocks from the manager's transform, so normalized runs from 0 at the
            // center to 1 at twice the radius.
            float dist = Vector3.Distance(manager.transform.position, center) / unit;
            float normalized = dist / size;
            if (normalized <= 1f)
            {
                float exposure = Exposure(center, bounds, motor);
                // Sets the knockback strength: 2 blocks from a radius-4 blast with full exposure
                // gives normalized .25 and impact .75.
                float impact = (1f - normalized) * exposure;
                // A non-empty cause name switches the damage to the player variant.
                string type = string.IsNullOrEmpty(playerCause) ? "minecraft:explosion" : "minecraft:player_explosion";
                MinecraftDeathMessageContext.Record(type, playerCause, tnt != null ? "Primed TNT" : fireball != null ? "Fireball" : playerCause);
                stats.DamageByType(Damage(radius, normalized, exposure), type, center, owner != null);
                // Flying creative players receive no push.
                if (!manager.isCreative || !motor.Simulation.flying)
                {
                    var direction = ((manager.transform.position + Vector3.up * motor.EyeHeight * unit) - center).normalized;
                    // Each unit of blast_protection removes 15% of the push, up to all of it; a
                    // value of 4 gives .6, which leaves 40%.
                    float protection = Mathf.Clamp01(manager.GetComponent<MinecraftInventory>().GetArmorEnchantment("blast_protection") * .15f);
                    motor.Simulation.velocity += new SchoolMinecraft.DVec(direction.x, direction.y, direction.z) * (impact * (1f - protection));
                }
            }
        }

        foreach (var health in MinecraftNpcHealth.All.ToArray())
        {
            // Skips the source so an exploding NPC or projectile entity does not hit itself.
            if (health == null || !health.IsAvailable || health.gameObject == source) continue;
            float dist = Vector3.Distance(health.FeetPosition, center) / unit;
            float normalized = dist / size;
            if (normalized > 1f) continue;
            float exposure = Exposure(center, health.HitBounds, motor);
            float impact = (1f - normalized) * exposure;
            // An attacker position is set only for fireball, boss and crystal blasts: the player's
            // position if player-owned, else the owner's feet, else the blast center.
            Vector3? attacker = fireball == null && boss == null && crystalSource == null ? (Vector3?)null : playerExplosion ? manager.transform.position : owner != null ? owner.FeetPosition : center;
            // TNT and sourceless blasts count as player hits; boss blasts never do, fireballs only
            // when player-owned, and crystals according to their ownership.
            bool playerHit = crystalSource != null ? playerExplosion : boss == null && (fireball == null || playerExplosion);
            bool awarded = health.DamageByType(Damage(radius, normalized, exposure), attacker, "minecraft:explosion", playerHit, owner, 0f);
            // Combat is notified only when damage was awarded and the blast is player-caused.
            if (awarded && playerExplosion) manager.GetComponent<MinecraftCombat>().NotifyPlayerAttack(health);
            var direction = (health.HitBounds.center - center).normalized;
            // The push applies whether or not damage was awarded.
            health.Push(new SchoolMinecraft.DVec(direction.x, direction.y, direction.z) * impact);
        }

        manager.GetComponent<MinecraftEndCrystals>()?.Explode(center, size, owner, playerExplosion);

        if (destroyBlocks) DestroyBlocks(center, radius, manager, source, createFire);
        // Pitch is .7 times a value between .8 and 1.2, so it falls between .56 and .84.
        MinecraftAudio.PlayAt("entity.generic.explode", center, 4f, (1f + (UnityEngine.Random.value - UnityEngine.Random.value) * .2f) * .7f);
        MinecraftBlastVisual.Spawn(center, radius * unit);
    }

    /// <summary>
    /// Damage grows with the square of impact: impact .75 at radius 4 gives (.5625 + .75) / 2 * 7 *
    /// 8 + 1 = 37.75, and zero impact still deals 1.
    /// </summary>
    public static float Damage(float radius, float normalizedDistance, float exposure)
    {
        double impact = (1f - normalizedDistance) * exposure;
        return (float)((impact * impact + impact) / 2d * 7d * size(radius) + 1d);
        float size(float value) => value * 2f;
    }

    /// <summary>
    /// Returns the fraction, from 0 to 1, of grid points on box from which a straight ray reaches
    /// center unblocked.
    /// </summary>
    public static float Exposure(Vector3 center, Bounds box, MinecraftPlayerController motor)
    {
        float unit = motor.unitsPerBlock;
        // Each step is one over twice the box size in blocks plus one, so a 0.6-block-wide box
        // gives 1/2.2, about .455, and samples x at 0, .455 and .909.
        double stepX = 1d / (box.size.x / unit * 2f + 1d);
        double stepY = 1d / (box.size.y / unit * 2f + 1d);
        double stepZ = 1d / (box.size.z / unit * 2f + 1d);
        // These offsets center the grid horizontally; in that example (1 - 2 * .455) / 2, about
        // .045 blocks, is added on x, and y gets no offset.
        double offsetX = (1d - System.Math.Floor(1d / stepX) * stepX) / 2d;
        double offsetZ = (1d - System.Math.Floor(1d / stepZ) * stepZ) / 2d;
        int visible = 0;
        int samples = 0;
        for (double x = 0; x <= 1; x += stepX)
        for (double y = 0; y <= 1; y += stepY)
        for (double z = 0; z <= 1; z += stepZ)
        {
            var start = new Vector3((float)(box.min.x + box.size.x * x + offsetX * unit), (float)(box.min.y + box.size.y * y), (float)(box.min.z + box.size.z * z + offsetZ * unit));
            var delta = center - start;
            bool blocked = false;
            // The player, NPCs, primed TNT and projectiles do not block a ray; any other
            // non-trigger collider does.
            foreach (var hit in Physics.RaycastAll(start, delta.normalized, delta.magnitude, ~0, QueryTriggerInteraction.Ignore))
            {
                if (!motor.IsSelf(hit.collider) && hit.collider.GetComponentInParent<MinecraftNpcHealth>() == null
                    && hit.collider.GetComponentInParent<MinecraftPrimedTnt>() == null && hit.collider.GetComponentInParent<MinecraftProjectile>() == null)
                { blocked = true; break; }
            }
            samples++;
            if (!blocked) visible++;
        }
        // An empty sample set counts as fully hidden.
        return samples == 0 ? 0f : (float)visible / samples;
    }

    /// <summary>
    /// Casts rays from center toward the surface of a cube, spending strength on each block passed,
    /// and collects each block a ray still has strength left after; all collected blocks are broken
    /// together once every ray is done.
    /// </summary>
    private static void DestroyBlocks(Vector3 center, float radius, MinecraftIntegrationManager manager, GameObject source, bool createFire = false)
    {
        var world = manager.GetComponent<MinecraftBlockWorld>();
        // Block size in world units, fixed here rather than read from the controller.
        float unit = 2.5f;
        // A dangerous boss projectile caps the resistance of every block without the wither_immune
        // tag at .8.
        bool witherShock = source != null && source.GetComponent<MinecraftBossProjectile>()?.Dangerous == true;
        var targets = new Dictionary<string, MinecraftBlockWorld.Target>();
        var firePositions = createFire ? new HashSet<Vector3Int>() : null;

        for (int sx = 0; sx < 16; sx++)
        for (int sy = 0; sy < 16; sy++)
        for (int sz = 0; sz < 16; sz++)
        {
            // Only the 1352 grid points on the outer shell of the cube serve as ray directions.
            bool edge = sx is 0 or 15 || sy is 0 or 15 || sz is 0 or 15;
            if (!edge) continue;
            var direction = new Vector3(sx / 15f * 2f - 1f, sy / 15f * 2f - 1f, sz / 15f * 2f - 1f).normalized;
            // Each ray gets a random strength between .7 and 1.3 times the radius.
            float strength = radius * (0.7f + Random.value * 0.6f);
            // Ray length is how far the march could reach with no resistance, since strength drops
            // by .225 per .3-block step; RaycastAll results are unordered, hence the sort.
            var hits = Physics.RaycastAll(center, direction, strength / .225f * 0.3f * unit, ~0, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            int index = 0;
            // At full strength, radius 4 lasts about 17.8 steps, roughly 5.3 blocks, in open air.
            for (float distance = 0; strength > 0; distance += 0.3f * unit, strength -= .225f)
            {
                while (index < hits.Length && hits[index].distance <= distance + 0.3f * unit)
                {
                    var hit = hits[index++];
                    // Placed-block colliders are skipped because their cells are costed by the
                    // grid lookup below; the player and NPCs absorb nothing.
                    if (hit.collider.GetComponentInParent<MinecraftPlacedBlock>() != null || manager.minecraftController.IsSelf(hit.collider) || hit.collider.GetComponentInParent<MinecraftNpcHealth>() != null) continue;
                    if (world.TryGetBlastTarget(hit, out var target))
                    {
                        var definition = MinecraftBlockCatalog.Get(target.itemId);
                        // Unknown items resist like 6; each hit costs (resistance + .3) * .3,
                        // which is 1.89 for a resistance of 6.
                        float resistance = definition != null ? definition.blastResistance : 6f;
                        if (witherShock && !MinecraftBlockCatalog.HasTag(target.itemId, "wither_immune")) resistance = Mathf.Min(.8f, resistance);
                        strength -= (resistance + 0.3f) * 0.3f;
                        // Targets are keyed so that a block reached by many rays is broken only
                        // once.
                        if (strength > 0) targets[target.Key] = target;
                    }
                    else if (hit.collider.GetComponentInParent<MinecraftPrimedTnt>() == null && hit.collider.GetComponentInParent<MinecraftProjectile>() == null)
                        strength = 0;
                }

                // The cell under the current point is costed at every step that lands in it, so
                // one ray can charge the same block more than once.
                var cell = MinecraftBlockWorld.WorldCell(center + direction * distance);
                var chunkBlock = world.BlockAt(cell);
                if (chunkBlock == null)
                {
                    // Empty cells the ray still reaches become fire candidates.
                    if (strength > 0) firePositions?.Add(cell);
                    continue;
                }
                var definition2 = MinecraftBlockCatalog.Get(chunkBlock.blockId);
                float resistance2 = definition2 != null ? definition2.blastResistance : 6f;
                if (witherShock && !MinecraftBlockCatalog.HasTag(chunkBlock.blockId, "wither_immune")) resistance2 = Mathf.Min(.8f, resistance2);
                strength -= (resistance2 + 0.3f) * 0.3f;
                if (strength > 0)
                {
                    var target = new MinecraftBlockWorld.Target { placed = chunkBlock, itemId = chunkBlock.blockId, bounds = new Bounds(MinecraftBlockWorld.CellOrigin(cell) + Vector3.one * unit / 2f, Vector3.one * unit) };
                    targets[target.Key] = target;
                }
                if (strength > 0) firePositions?.Add(cell);
            }
        }
        // Chooses the drop rule by source: TNT, a mob-made blast (NPC, fireball or boss
        // projectile), or everything else.
        string rule = source != null && source.GetComponent<MinecraftPrimedTnt>() != null ? "tnt_explosion_drop_decay" : source != null && (source.GetComponent<MinecraftNpcHealth>() != null || source.GetComponent<MinecraftLargeFireball>() != null || source.GetComponent<MinecraftBossProjectile>() != null) ? "mob_explosion_drop_decay" : "block_explosion_drop_decay";
        bool dropLoot = MinecraftCommandRules.GetBool(rule);
        // When the rule is on, the radius is passed to breaking; otherwise 1 is passed.
        foreach (var target in targets.Values) world.BreakByExplosion(target, dropLoot ? radius : 1f);
        // Syncing and refreshing after breaking lets the fire ground checks and player movement
        // see the removed blocks.
        Physics.SyncTransforms();
        manager.minecraftController.RefreshWorld();
        if (firePositions != null)
        {
            var fire = manager.GetComponent<MinecraftFire>();
            if (fire != null) foreach (var position in firePositions)
            {
                // Each candidate has a one-in-three chance, and its cell must still be empty after
                // breaking.
                if (Random.Range(0, 3) != 0 || world.BlockAt(position) != null) continue;
                var below = world.BlockAt(position + Vector3Int.down);
                bool grounded = false;
                if (below != null)
                {
                    var material = MinecraftBlockCatalog.Get(below.blockId);
                    // A block below counts as ground only if it occludes and all six of its faces
                    // are solid.
                    grounded = material != null && !material.noOcclusion;
                    foreach (var d in new[] { Vector3Int.up, Vector3Int.down, Vector3Int.left, Vector3Int.right, Vector3Int.forward, Vector3Int.back })
                        if (!MinecraftBlockConnections.IsFaceSolid(below.blockId, below.state, d))
                        {
                            grounded = false;
                            break;
                        }
                }
                else
                {
                    // With no block below, a short downward ray from just above the cell floor
                    // looks for another solid collider to hold the fire.
                    foreach (var hit in Physics.RaycastAll(MinecraftBlockWorld.CellOrigin(position) + new Vector3(.5f, .01f, .5f) * unit, Vector3.down, .03f * unit, ~0, QueryTriggerInteraction.Ignore))
                        if (!manager.minecraftController.IsSelf(hit.collider) && hit.collider.GetComponentInParent<MinecraftNpcHealth>() == null && hit.collider.GetComponentInParent<MinecraftPlacedBlock>() == null) { grounded = true; break; }
                }
                if (grounded) fire.Ignite(position, 0);
            }
        }
    }

    /// <summary>
    /// Primed TNT entities are separate GameObjects, so they are destroyed along with this
    /// component.
    /// </summary>
    private void OnDestroy() { foreach (var tnt in primed) if (tnt != null) Destroy(tnt.gameObject); }
}
