/*
 * Advances piercing arrows one tick at a time in short ray segments, and holds the bow, loot and
 * shearing rules for bogged, parched and vindicator actors, plus the whole shulker life cycle. In
 * each arrow segment, a series of target checks each uses the current nearest distance as its
 * limit, so a closer or later hit replaces the earlier one. The arrow then damages and passes
 * through, bounces back, or lodges in a block. Shulker code shares the shulkerShapes list and the
 * shulkerCollisionExcluded field: ShulkerCanAttach and PushShulkerLid set the excluded actor
 * around World.GetShapes, and AppendShulkerCollision skips that actor. TickShulker keeps the shell
 * attached, picks targets, animates ShulkerOpen, rebuilds the collider from ShulkerBox and pushes
 * entities as the lid opens, while the damage hooks decide when a closed shell ignores projectiles
 * and when a hurt shulker teleports.
 */
using System;
using System.Collections.Generic;
using SchoolMinecraft;
using TMPro;
using UnityEngine;

public sealed partial class MinecraftEntityWorld
{
    /*
     * Arrows are ray tested against world blocks, the player body, NPC bodies, hanging
     * paintings, item frames, and end-crystal hitboxes.
     */
    private bool TickWildlifePiercingArrow(Arrow arrow)
    {
        // All distances here are world units, so a threshold written as 0.05f * units means 0.05
        // blocks.
        float units = motor.unitsPerBlock;
        Vector3 position = arrow.position;
        Vector3 velocity = arrow.velocity;
        // The velocity length is this tick's travel budget, spent across up to 16 segments; each
        // pass-through consumes the distance to its hit.
        float remainingDistance = velocity.magnitude;
        // A practically still arrow returns false at once, with no drag, gravity or visual update.
        if (remainingDistance < 0.00000001f)
        {
            return false;
        }
        Vector3 direction = velocity / remainingDistance;
        bool stopped = false;
        // The step cap bounds the work per tick when an arrow keeps passing through targets; if it
        // runs out, the arrow keeps the position reached so far.
        for (int step = 0; step < 16 && remainingDistance > 0.000001f; step++)
        {
            Ray ray = new Ray(position, direction);
            float targetDistance = remainingDistance;
            bool player = false;
            bool block = false;
            MinecraftNpcHealth npc = null;
            RaycastHit blockHit = default;
            // Blocks are tested first and only shorten the segment; each later check is limited by
            // targetDistance, and a hit there clears the earlier candidate's flags.
            if (MinecraftLargeFireball.RaycastSolid(motor, ray, remainingDistance, out blockHit))
            {
                targetDistance = blockHit.distance;
                block = true;
            }
            // Instance id 0 stands for the player in the pierced set, so one arrow hits the player
            // at most once; creative, spectator and dead players are never hit.
            if (!arrow.pierced.Contains(0) && !manager.isCreative && !manager.isSpectator && !stats.IsDead)
            {
                Bounds playerBounds = PlayerBounds();
                // Bounds.Expand grows the total size by the amount, so the box gains 0.3 blocks on
                // each side.
                playerBounds.Expand(0.6f * units);
                if (playerBounds.IntersectRay(ray, out float playerDistance) &&
                    playerDistance <= targetDistance)
                {
                    targetDistance = playerDistance;
                    player = true;
                    block = false;
                }
            }
            foreach (MinecraftNpcHealth health in MinecraftNpcHealth.All)
            {
                if (health == null || !health.IsAvailable ||
                    arrow.pierced.Contains(health.GetInstanceID()) ||
                    health == arrow.owner && arrow.age <= 5)
                {
                    continue;
                }
                Bounds hitbox = health.HitBounds;
                hitbox.Expand(0.6f * units);
                if (!hitbox.IntersectRay(ray, out float npcDistance) ||
                    npcDistance > targetDistance)
                {
                    continue;
                }
                targetDistance = npcDistance;
                npc = health;
                player = false;
                block = false;
            }
            // Components are looked up for every segment; when one is missing, the
            // null-conditional call leaves its target null. Each finder receives the current limit
            // and the pierced set.
            MinecraftPaintings paintings = GetComponent<MinecraftPaintings>();
            float paintingDistance = targetDistance;
            MinecraftPaintings.Painting painting = paintings?.FindProjectileTarget(
                ray, targetDistance, out paintingDistance, arrow.pierced);
            if (painting != null)
            {
                targetDistance = paintingDistance;
                npc = null;
                player = false;
                block = false;
            }
            MinecraftItemFrames frames = GetComponent<MinecraftItemFrames>();
            float frameDistance = targetDistance;
            MinecraftItemFrames.Frame frame = frames?.FindProjectileTarget(
                ray, targetDistance, out frameDistance, arrow.pierced);
            if (frame != null)
            {
                targetDistance = frameDistance;
                painting = null;
                npc = null;
                player = false;
                block = false;
            }
            MinecraftEndCrystals crystals = GetComponent<MinecraftEndCrystals>();
            float crystalDistance = targetDistance;
            MinecraftEndCrystals.Crystal crystal = crystals?.FindProjectileTarget(
                ray, targetDistance, out crystalDistance, arrow.pierced);
            if (crystal != null)
            {
                targetDistance = crystalDistance;
                frame = null;
                painting = null;
                npc = null;
                player = false;
                block = false;
            }

            Vector3 point = ray.GetPoint(targetDistance);
            // A fireball on the path takes precedence over every target: the arrow is placed 0.05
            // blocks short of the deflection point and sent back at a tenth of its speed. The aim
            // is the shooter's forward direction, or the arrow's own direction when it has no
            // owner.
            if (TryDeflectFireballByProjectile(
                ray, targetDistance, arrow.owner != null ?
                    arrow.owner.transform.forward : direction, false, arrow.owner,
                out float deflected, false))
            {
                arrow.position = ray.GetPoint(deflected) - direction * 0.05f * units;
                arrow.velocity *= -0.1f;
                stopped = true;
                break;
            }
            if (crystal != null)
            {
                // Once pierced holds piercing + 1 entries, the method returns true, the same
                // result as falling out of the world. Example: with piercing 0, the first target
                // is recorded and passed, and the second target ends the arrow without being
                // damaged.
                if (arrow.pierced.Count >= arrow.piercing + 1)
                {
                    return true;
                }
                arrow.pierced.Add(crystal.root.GetInstanceID());
                // When the crystal takes no damage, the arrow bounces: it is set 0.05 blocks back
                // along its path and its velocity is reversed at a tenth.
                bool damaged = crystals.DamageCrystal(crystal, false, arrow.owner, false, false);
                MinecraftSculk.Emit(2, point, false, false, arrow.owner, true);
                if (!damaged)
                {
                    arrow.position = point - direction * 0.05f * units;
                    arrow.velocity *= -0.1f;
                    stopped = true;
                    break;
                }
                // The pitch is 1.2 divided by a value from 0.9 to 1.1, so roughly 1.09 to 1.33.
                MinecraftAudio.PlayAt(arrow.crossbow ? "item.crossbow.hit" : "entity.arrow.hit",
                    point, 1f, 1.2f / (UnityEngine.Random.value * 0.2f + 0.9f));
                // Stepping 0.0001 blocks past the hit starts the next segment beyond the surface,
                // so the next ray does not find the same hit again at distance zero.
                float consumedCrystal = targetDistance + 0.0001f * units;
                position += direction * consumedCrystal;
                remainingDistance -= consumedCrystal;
                continue;
            }
            if (frame != null)
            {
                if (arrow.pierced.Count >= arrow.piercing + 1)
                {
                    return true;
                }
                arrow.pierced.Add(frame.root.GetInstanceID());
                // Frames and paintings follow the same pass-or-bounce rule as crystals; the flag
                // passed tells them whether the arrow has an owner.
                bool damaged = frames.DamageFrame(frame, false, arrow.owner != null);
                MinecraftSculk.Emit(2, point, false, false, arrow.owner, true);
                if (!damaged)
                {
                    arrow.position = point - direction * 0.05f * units;
                    arrow.velocity *= -0.1f;
                    stopped = true;
                    break;
                }
                MinecraftAudio.PlayAt(arrow.crossbow ? "item.crossbow.hit" : "entity.arrow.hit",
                    point, 1f, 1.2f / (UnityEngine.Random.value * 0.2f + 0.9f));
                float consumedFrame = targetDistance + 0.0001f * units;
                position += direction * consumedFrame;
                remainingDistance -= consumedFrame;
                continue;
            }
            if (painting != null)
            {
                if (arrow.pierced.Count >= arrow.piercing + 1)
                {
                    return true;
                }
                arrow.pierced.Add(painting.root.GetInstanceID());
                bool damaged = paintings.DamagePainting(painting, false, arrow.owner != null);
                MinecraftSculk.Emit(2, point, false, false, arrow.owner, true);
                if (!damaged)
                {
                    arrow.position = point - direction * 0.05f * units;
                    arrow.velocity *= -0.1f;
                    stopped = true;
                    break;
                }
                MinecraftAudio.PlayAt(arrow.crossbow ? "item.crossbow.hit" : "entity.arrow.hit",
                    point, 1f, 1.2f / (UnityEngine.Random.value * 0.2f + 0.9f));
                float consumedHanging = targetDistance + 0.0001f * units;
                position += direction * consumedHanging;
                remainingDistance -= consumedHanging;
                continue;
            }
            if (player || npc != null)
            {
                if (npc != null && npc.EntityId == "minecraft:breeze")
                {
                    /*
                     * A Breeze reflects the arrow once; a repeated overlap with the same Breeze
                     * must not reflect it again.
                     */
                    if (arrow.lastDeflectedBy != npc)
                    {
                        arrow.lastDeflectedBy = npc;
                        // The velocity is reversed at half speed. The arrow is nudged 0.01 blocks
                        // along the new velocity and stops for this tick, so no later segment
                        // meets the Breeze again.
                        arrow.velocity *= -0.5f;
                        MinecraftAudio.PlayAt("entity.breeze.deflect", point, 1f, 1f);
                    }
                    arrow.position = point + arrow.velocity.normalized * 0.01f * units;
                    stopped = true;
                    break;
                }
                if (arrow.pierced.Count >= arrow.piercing + 1)
                {
                    return true;
                }
                // The id is recorded before damage is applied, so a target that rejects the hit
                // still counts as pierced.
                arrow.pierced.Add(player ? 0 : npc.GetInstanceID());
                bool damage;
                if (player)
                {
                    // This is recorded before the damage call, with the owner's display name, or
                    // null when there is no owner.
                    MinecraftDeathMessageContext.Record("minecraft:arrow",
                        arrow.owner != null ? arrow.owner.DisplayName : null, "Arrow");
                    // Damage is ceil(speed in blocks per tick × arrow.damage), using the velocity
                    // from the start of the tick. Example: a speed of 2.6 with damage 2 gives
                    // ceil(5.2) = 6.
                    damage = stats.DamageByType(
                        Mathf.Ceil(velocity.magnitude / units * arrow.damage), "minecraft:arrow",
                        position, true, 0f, false, true);
                    if (damage)
                    {
                        // Only a hit that lands calls OnCompanionOwnerHurt, with the shooter,
                        // which may be null.
                        OnCompanionOwnerHurt(arrow.owner);
                    }
                }
                else
                {
                    damage = npc.DamageByType(
                        Mathf.Ceil(velocity.magnitude / units * arrow.damage),
                        position,
                        "minecraft:arrow",
                        false,
                        arrow.owner);
                }
                MinecraftSculk.Emit(2, point, false, false, arrow.owner, true);
                // A rejected hit bounces the arrow. On an Enderman, the arrow instead continues
                // through, and no hit sound plays.
                if (!damage && !(npc != null && npc.EntityId == "minecraft:enderman"))
                {
                    arrow.position = point - direction * 0.05f * units;
                    arrow.velocity *= -0.1f;
                    stopped = true;
                    break;
                }
                if (damage)
                {
                    MinecraftAudio.PlayAt(arrow.crossbow ? "item.crossbow.hit" : "entity.arrow.hit",
                        point, 1f, 1.2f / (UnityEngine.Random.value * 0.2f + 0.9f));
                }
                float consumed = targetDistance + 0.0001f * units;
                position += direction * consumed;
                remainingDistance -= consumed;
                continue;
            }
            if (block)
            {
                MinecraftAudio.PlayAt(arrow.crossbow ? "item.crossbow.hit" : "entity.arrow.hit",
                    point, 1f, 1.2f / (UnityEngine.Random.value * 0.2f + 0.9f));
                // The placed block found in the hit collider's parents, possibly null, is handed
                // to the decoration and pot handlers.
                var decorationHit = blockHit.collider.GetComponentInParent<MinecraftPlacedBlock>();
                GetComponent<MinecraftDecorations>()?.ProjectileHit(
                    decorationHit, blockHit.point, blockHit.normal);
                GetComponent<MinecraftContainers>()?.PotProjectileHit(
                    decorationHit, arrow.owner != null, "minecraft:arrow");
                MinecraftSculk.Emit(2, point, false, false, arrow.owner, true);
                // A block hit lodges the arrow 0.05 blocks short of the surface, marks it stopped
                // and clears piercing. It returns before drag and gravity, so the velocity is left
                // unchanged.
                arrow.position = point - direction * 0.05f * units;
                arrow.stopped = true;
                arrow.piercing = 0;
                arrow.visual.transform.position = arrow.position;
                return false;
            }
            // When nothing was hit, the remaining budget is spent and the loop ends.
            position += direction * remainingDistance;
            remainingDistance = 0f;
        }
        // A bounce has already placed the arrow, so its position is kept; otherwise the arrow
        // moves to where the segments ended.
        if (!stopped)
        {
            arrow.position = position;
        }
        // The water test uses a box 0.5 blocks wide and tall, sitting on the arrow's position.
        bool inWater = GetComponent<MinecraftFluids>()?.TouchingWater(new DBox(
            motor.ToBlocks(arrow.position) - new DVec(0.25, 0, 0.25),
            motor.ToBlocks(arrow.position) + new DVec(0.25, 0.5, 0.25))) == true;
        // Drag keeps 60% of the velocity in water and 99% in air, then gravity removes 0.05 blocks
        // per tick. Example: a level 2 blocks per tick in air becomes 1.98 forward and 0.05 down.
        // This also applies to the reversed velocity after a bounce.
        arrow.velocity = arrow.velocity * (inWater ? 0.6f : 0.99f) - Vector3.up * 0.05f * units;
        arrow.visual.transform.position = arrow.position;
        if (arrow.velocity.sqrMagnitude > 0.0000000001f)
        {
            arrow.visual.transform.rotation = Quaternion.LookRotation(arrow.velocity);
        }
        // The method returns true once the arrow is below y = -128 blocks.
        return arrow.position.y < -128f * units;
    }

    /// <summary>
    /// Bogged and parched shooters use a fixed bow interval of 50 on Hard and 70 on any other
    /// difficulty; every other actor keeps the given value.
    /// </summary>
    private int SchoolWildlifeBowInterval(Actor a, int normal) =>
        a.definition.id == "minecraft:bogged" || a.definition.id == "minecraft:parched"
            ? stats.difficulty == MinecraftPlayerStats.Difficulty.Hard ? 50 : 70
            : normal;

    private void ApplySchoolWildlifeArrowEffect(MinecraftNpcHealth shooter, MinecraftNpcHealth victim = null)
    {
        // Bogged shots give poison for 100 ticks, and parched shots give their effect for 30 × 20
        // = 600 ticks. With no victim, the effect goes to the player.
        if (shooter == null || shooter.EntityId != "minecraft:bogged" &&
            shooter.EntityId != "minecraft:parched") return;
        string effect = shooter.EntityId == "minecraft:bogged"
            ? "minecraft:poison" : "minecraft:weakness";
        int duration = shooter.EntityId == "minecraft:bogged" ? 100 : 30 * 20;
        if (victim == null) GetComponent<MinecraftPlayerEffects>().Give(
            effect, duration, 0, false);
        else victim.GiveEffect(effect, duration, 0, false);
    }

    /* Shearing a Bogged drops two mushrooms. */
    private bool TryUseSchoolWildlife(Actor a, int slot)
    {
        // Only an unsheared bogged with shears in the given slot qualifies; the sheared flag then
        // blocks any repeat.
        if (a.definition.id != "minecraft:bogged" || a.sheared ||
            inventory.GetSlot(slot)?.id != "minecraft:shears") return false;
        a.sheared = true;
        // Each of the two mushrooms is picked independently, red or brown at even odds.
        for (int i = 0; i < 2; i++)
            Drop(a, UnityEngine.Random.Range(0, 2) == 0 ? "red_mushroom" : "brown_mushroom", 1);
        if (!manager.isCreative) inventory.DamageSlot(slot, 1);
        MinecraftAudio.PlayAt("entity.bogged.shear", a.health.FeetPosition);
        MinecraftSculk.Emit(6, a.health.FeetPosition, true);
        motor.TriggerSwing(); return true;
    }

    private bool DropSchoolWildlifeLoot(Actor a)
    {
        // The method returns false for other actors and true for this group, even when the rolls
        // drop nothing.
        if (!IsSchoolWildlife(a.definition.id)) return false;
        bool player = a.health.RecentlyHitByPlayer;
        // Looting counts only when a player recently hit the mob, and it is read from the
        // currently held item.
        int looting = player ? inventory.Held.GetEnchantment("looting") : 0;
        // Each call rolls a fresh bonus of floor(rand × looting + 0.5). Example: looting 3 and
        // rand 0.4 give floor(1.7) = 1; looting 0 always gives 0.
        Func<int> looted = () => Mathf.FloorToInt(UnityEngine.Random.value * looting + 0.5f);
        if (a.definition.id == "minecraft:bogged" ||
            a.definition.id == "minecraft:parched")
        {
            // Bones and arrows each drop 0 to 2, plus their own looting roll.
            Drop(a, "bone", UnityEngine.Random.Range(0, 3) + looted());
            Drop(a, "arrow", UnityEngine.Random.Range(0, 3) + looted());
            // The tipped arrow needs a player kill. The test passes when the 0-or-1 roll plus the
            // looting bonus is above 0: a 1-in-2 chance that any looting bonus of 1 or more makes
            // certain.
            if (player && Mathf.Min(1, UnityEngine.Random.Range(0, 2) + looted()) > 0)
            {
                MinecraftItemStack arrow = new MinecraftItemStack("minecraft:tipped_arrow", 1);
                arrow.components["minecraft:potion_contents"] =
                    "{potion:\"minecraft:" + (a.definition.id == "minecraft:bogged" ?
                        "poison" : "weakness") + "\"}";
                MinecraftDroppedItem.SpawnAt(inventory, arrow,
                    a.health.FeetPosition, 10);
            }
        }
        // Both operands of & are evaluated. A vindicator drops 0 or 1 emerald, plus looting, only
        // after a player hit.
        if (a.definition.id == "minecraft:vindicator" & player)
            Drop(a, "emerald", UnityEngine.Random.Range(0, 2) + looted());
        // The held weapon drops with chance 0.085 plus 0.01 per looting level, and only after a
        // player hit.
        if (player && a.WildlifeWeapon != null && !a.WildlifeWeapon.IsEmpty &&
            UnityEngine.Random.value < 0.085f + looting * 0.01f)
        {
            MinecraftItemStack dropped = a.WildlifeWeapon.Clone();
            // A crossbow state of 2 or more is kept on the dropped copy as one charged arrow.
            if (a.CrossbowState >= 2)
                dropped.components["minecraft:charged_projectiles"] =
                    "[{id:\"minecraft:arrow\",count:1}]";
            int dropMaxDamage = MinecraftItemRegistry.Get(dropped.id)?.maxDamage ?? 0;
            // The durability left is skewed low: the inner Range picks k from 1 up to max(2,
            // maxDamage − 2) − 1, and the outer Range picks 1 to k. Example: maxDamage 100, k = 40
            // and a roll of 10 set damage to 90.
            if (dropMaxDamage > 0)
                dropped.damage = Mathf.Max(0, dropMaxDamage - UnityEngine.Random.Range(1,
                    UnityEngine.Random.Range(1, Mathf.Max(2, dropMaxDamage - 2)) + 1));
            MinecraftDroppedItem.SpawnAt(inventory, dropped,
                a.health.FeetPosition + Vector3.up * 0.5f * motor.unitsPerBlock,
                10);
        }
        return true;
    }

    /* Shulkers: attached lid boxes, peeking, projectiles, teleports, split spawns. */
    private void InitializeShulker(Actor a)
    {
        if (a.definition.id != "minecraft:shulker") return;
        // Full knockback resistance and 20 armor match the closed shell. The body is snapped to
        // the center of its cell's bottom face.
        a.health.knockbackResistance = 1; a.health.armor = 20;
        Vector3Int cell = MinecraftBlockWorld.WorldCell(a.health.transform.position);
        a.health.transform.position = MinecraftBlockWorld.CellOrigin(cell) +
            new Vector3(.5f, 0f, .5f) * motor.unitsPerBlock;
    }

    private DBox ShulkerBox(Actor a, float open, Vector3? at = null)
    {
        // The at parameter lets callers test a spot other than the current one. The base box spans
        // one block up from the feet and half a block to each side.
        DVec position = motor.ToBlocks(at ?? a.health.transform.position);
        Vector3Int attach = shulkerFaces[Mathf.Clamp(a.ShulkerAttachFace, 0, 5)];
        DBox box = new DBox(position - new DVec(.5, 0, .5), position + new DVec(.5, 1, .5));
        // Expand receives the attach axis negated and scaled by open; for example, an axis of (0,
        // -1, 0) with open 0.5 gives (0, 0.5, 0).
        return box.Expand(new DVec(-attach.x * open, -attach.y * open, -attach.z * open));
    }

    public void AppendShulkerCollision(DBox region, List<DBox> output)
    {
        // Mounted, unavailable and excluded shulkers are skipped. Each box uses the same sine
        // curve over ShulkerOpen as TickShulker.
        if (!active) return;
        foreach (Actor a in actors)
            if (a.definition.id == "minecraft:shulker" && a != shulkerCollisionExcluded &&
                a.health != null && a.health.IsAvailable && !a.health.IsMounted)
            {
                // An open fraction o maps to 0.5 − sin((0.5 + o)π) × 0.5, which is 0 at o = 0 and
                // 1 at o = 1; o = 0.3 gives about 0.21.
                DBox box = ShulkerBox(a, .5f - MinecraftPhysics.Sin((.5f + a.ShulkerOpen) *
                    Mathf.PI) * .5f);
                if (region.Intersects(box)) output.Add(box);
            }
    }

    private bool ShulkerCanAttach(Actor a, Vector3Int cell, int face)
    {
        float u = motor.unitsPerBlock;
        // The probe starts half a block above the cell base, at the cell's center.
        Vector3 center = MinecraftBlockWorld.CellOrigin(cell) + new Vector3(.5f, 0, .5f) * u, eye =
            center + Vector3.up * .5f * u, axis = shulkerFaces[face];
        // A face is usable only when a solid surface lies between 0.499 and 0.5001 blocks along
        // its axis, at the cell boundary; a nearer hit means something solid is inside the cell.
        if (!MinecraftLargeFireball.RaycastSolid(motor, new Ray(eye, axis),
            .5001f * u, out RaycastHit hit) || hit.distance < .499f * u)
            return false;
        MinecraftPlacedBlock blockHit = hit.collider.GetComponentInParent<MinecraftPlacedBlock>();
        if (blockHit != null && MinecraftBlockCatalog.HasTag(blockHit.blockId,
            "shulker_does_not_teleport_to")) return false;
        // The attach face is swapped only to build the fully open box at the cell center, and it
        // is restored before the shape query.
        int beforeFace = a.ShulkerAttachFace; a.ShulkerAttachFace = face;
        DBox raw = ShulkerBox(a, 1f, center);
        a.ShulkerAttachFace = beforeFace;
        // Shrinking the box by 0.00001 blocks keeps shapes that only touch its faces from counting
        // as overlaps.
        DBox bounds = new DBox(raw.min + new DVec(.00001, .00001, .00001),
            raw.max - new DVec(.00001, .00001, .00001));
        // The excluded field is cleared in finally, even if GetShapes throws.
        shulkerShapes.Clear(); shulkerCollisionExcluded = a;
        try { motor.World.GetShapes(bounds, shulkerShapes); }
        finally { shulkerCollisionExcluded = null; }
        foreach (DBox shape in shulkerShapes) if (bounds.Intersects(shape)) return false;
        return true;
    }

    private bool TeleportShulker(Actor a)
    {
        Vector3Int start = MinecraftBlockWorld.WorldCell(a.health.transform.position), cell;
        float u = motor.unitsPerBlock;
        // Up to 5 random cells are tried, each within −8 to 8 blocks on every axis because Range's
        // upper bound is exclusive, and each cell with all six faces; the first attachable pair
        // wins.
        for (int i = 0; i < 5; i++)
        {
            cell = start + new Vector3Int(UnityEngine.Random.Range(-8, 9),
                UnityEngine.Random.Range(-8, 9), UnityEngine.Random.Range(-8, 9));
            for (int face = 0; face < 6; face++)
            {
                if (!ShulkerCanAttach(a, cell, face)) continue;
                Vector3 before = a.health.transform.position;
                a.health.transform.position = MinecraftBlockWorld.CellOrigin(cell) +
                    new Vector3(.5f, 0, .5f) * u;
                // A teleport clears mounting, closes the shell, restores 20 armor and drops both
                // targets.
                a.ShulkerAttachFace = face; a.health.IsMounted = false; a.ShulkerPeek = 0;
                a.health.armor = 20; a.HasPlayerTarget = false; a.mobTarget = null;
                a.motionReady = false; ResetInterpolation(a);
                MinecraftAudio.PlayAt("entity.shulker.teleport", a.health.transform.position, 1f, 1f);
                MinecraftThrowableParticles.Portal(before); MinecraftThrowableParticles.Portal(a.health.transform.position);
                MinecraftSculk.Emit(14, before, false, false, a.health); return true;
            }
        }
        // False means no tried cell had a usable face, and the shulker stays where it was.
        return false;
    }

    private void ShulkerPeek(Actor a, int amount)
    {
        // Repeating the current amount does nothing, so sound and sculk fire only on a change; an
        // open shell has 0 armor instead of 20.
        if (a.ShulkerPeek == amount) return;
        a.ShulkerPeek = amount; a.health.armor = amount == 0 ? 20 : 0;
        MinecraftAudio.PlayAt(amount == 0 ? "entity.shulker.close" : "entity.shulker.open",
            a.health.transform.position);
        MinecraftSculk.Emit(amount == 0 ? 10 : 9, a.health.transform.position, false, false, a.health);
    }

    private bool TickShulker(Actor a)
    {
        if (a.definition.id != "minecraft:shulker") return false;
        // Shulkers never rotate, move or build up fall distance.
        a.body.rotation = Quaternion.identity; a.health.transform.rotation = Quaternion.identity;
        a.vx = a.vertical = a.vz = 0; a.fallDistance = 0;
        Vector3Int cell = MinecraftBlockWorld.WorldCell(a.health.transform.position);
        // A mounted shulker keeps its face. Otherwise, a lost surface makes it try faces 0 to 5 in
        // order, and it teleports only if none works.
        if (!a.health.IsMounted && !ShulkerCanAttach(a, cell,
            Mathf.Clamp(a.ShulkerAttachFace, 0, 5)))
        {
            bool found = false;
            for (int i = 0; i < 6; i++)
                if (ShulkerCanAttach(a, cell, i)) { a.ShulkerAttachFace = i; found = true; break; }
            if (!found) TeleportShulker(a);
        }
        bool survivalLike = !manager.isCreative && !manager.isSpectator && !stats.IsDead;
        if (!survivalLike) a.HasPlayerTarget = false;
        if (a.mobTarget != null && (a.mobTarget.health == null || !a.mobTarget.health.IsAvailable))
            a.mobTarget = null;

        bool raidShell = RaidHasTarget(a);
        // Outside raid targeting, a surviving player is checked on tick 1 and on even ticks, each
        // time with a 1-in-5 chance.
        if (!raidShell && survivalLike && (a.age == 1 || a.age % 2 == 0) &&
            UnityEngine.Random.Range(0, 5) == 0)
        {
            // The delta is in blocks. The player must be under 4 blocks away along the attach
            // axis, under 16 on the other two axes, and visible. Example: with a vertical axis, a
            // player 5 blocks above is out of range, but one 10 blocks to the side is in range.
            Vector3 delta = (base.transform.position - a.health.transform.position) / motor.unitsPerBlock;
            Vector3 axis = shulkerFaces[Mathf.Clamp(a.ShulkerAttachFace, 0, 5)];
            if (Mathf.Abs(delta.x) < (axis.x != 0 ? 4 : 16) &&
                Mathf.Abs(delta.y) < (axis.y != 0 ? 4 : 16) &&
                Mathf.Abs(delta.z) < (axis.z != 0 ? 4 : 16) &&
                Visible(a, PlayerBounds().center)) { a.HasPlayerTarget = true; a.shulkerShot = 20; }
        }
        if (raidShell)
        {
            // Within 20 blocks of the raid target the shell opens fully and turns its head toward
            // the target; farther away it drops both targets and closes.
            Vector3 target = RaidTargetFeet(a) - a.health.transform.position;
            float detection = 20f * motor.unitsPerBlock;
            if (target.sqrMagnitude >= detection * detection) { a.HasPlayerTarget = false; a.mobTarget = null; ShulkerPeek(a, 0); }
            else
            {
                ShulkerPeek(a, 100);
                Vector3 look = RaidTargetEye(a) - a.health.transform.position;
                a.headYaw = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
                if (--a.shulkerShot <= 0)
                {
                    // The shot counter restarts at 20 to 110 ticks, in steps of 10.
                    a.shulkerShot = 20 + UnityEngine.Random.Range(0, 10) * 10;
                    SpawnShulkerShot(a);
                }
            }
        }
        else if (a.shulkerIdlePeek > 0)
        {
            // An idle peek counts down and closes the shell at zero.
            if (--a.shulkerIdlePeek == 0) ShulkerPeek(a, 0);
        }
        else if (a.age % 2 == 0 && UnityEngine.Random.Range(0, 20) == 0)
        {
            // Otherwise, on even ticks, there is a 1-in-20 chance to open to 30 for 20, 40 or 60
            // ticks.
            a.shulkerIdlePeek = 20 * UnityEngine.Random.Range(1, 4); ShulkerPeek(a, 30);
        }

        a.ShulkerOpenOld = a.ShulkerOpen;
        // ShulkerOpen moves 0.05 per tick toward ShulkerPeek / 100, so fully opening from closed
        // takes 20 ticks.
        a.ShulkerOpen = Mathf.MoveTowards(a.ShulkerOpen, a.ShulkerPeek * .01f, .05f);
        float distance = .5f - MinecraftPhysics.Sin((.5f + a.ShulkerOpen) *
            Mathf.PI) * .5f,
            oldDistance = .5f - MinecraftPhysics.Sin((.5f + a.ShulkerOpenOld) *
                Mathf.PI) * .5f;
        DBox box = ShulkerBox(a, distance);
        BoxCollider collider = a.body.GetComponent<BoxCollider>();
        // The collider is rebuilt every tick from the lid box, with its center taken relative to
        // the feet.
        collider.size = motor.ToWorld(box.max - box.min);
        collider.center = motor.ToWorld(((box.max + box.min) * .5) -
            motor.ToBlocks(a.health.transform.position));
        a.health.RefreshBodyDimensions();
        // Only an opening lid pushes, and the push equals this tick's growth in lid distance.
        if (distance > oldDistance) PushShulkerLid(a, distance - oldDistance, box);
        a.Goal = RaidHasTarget(a)
            ? "shulker_attack" : a.ShulkerPeek == 0 ? "shulker_closed" : "shulker_peek";
        WildlifeAmbient(a);
        return true;
    }

    private void PushShulkerLid(Actor a, float distance, DBox box)
    {
        // The push vector is the attach axis negated and scaled by the lid's growth.
        Vector3Int face = shulkerFaces[Mathf.Clamp(a.ShulkerAttachFace, 0, 5)];
        DVec t = new DVec(-face.x * distance, -face.y * distance, -face.z * distance);
        // The player is pushed only when overlapping the lid box and not spectating. The move is
        // resolved against world shapes around the body expanded by the push, leaving out this
        // shulker, and then applied by teleport.
        if (!manager.isSpectator)
        {
            Bounds b = PlayerBounds(); DBox body = new DBox(motor.ToBlocks(b.min), motor.ToBlocks(b.max));
            if (body.Intersects(box))
            {
                shulkerShapes.Clear();
                shulkerCollisionExcluded = a;
                try { motor.World.GetShapes(body.Expand(t), shulkerShapes); }
                finally { shulkerCollisionExcluded = null; }
                DVec moved = MinecraftPhysics.Resolve(body, t, shulkerShapes);
                motor.Teleport(motor.ToWorld(motor.Simulation.position + moved));
            }
        }
        // This shulker and all other shulkers are never pushed; any other available NPC
        // overlapping the box gets the same vector.
        foreach (MinecraftNpcHealth health in MinecraftNpcHealth.All)
        {
            if (health == null || health == a.health || !health.IsAvailable ||
                health.EntityId == "minecraft:shulker") continue;
            if (new DBox(motor.ToBlocks(health.BodyBounds.min), motor.ToBlocks(health.BodyBounds.max))
                .Intersects(box)) health.Push(t);
        }
    }

    public bool FilterShulkerDamage(MinecraftNpcHealth health, string type)
    {
        // The method returns false, rejecting the damage, only for a closed shulker hit by an
        // arrow or trident. Unknown actors and shulkers in other states take the damage.
        Actor a = FindActor(health); return a == null || a.definition.id !=
            "minecraft:shulker" || a.ShulkerPeek != 0 ||
            (type != "minecraft:arrow" && type != "minecraft:trident");
    }

    public void OnShulkerDamaged(MinecraftNpcHealth health, bool playerSource, MinecraftNpcHealth attacker)
    {
        Actor a = FindActor(health); if (a == null || a.definition.id != "minecraft:shulker" || health.IsDead) return;
        // A player hit targets the player. A hit from another NPC targets that NPC through
        // WildlifeTarget and clears the player target. Either way, the next shot comes 20 ticks
        // later.
        if (playerSource || attacker != null && attacker != health)
        {
            a.HasPlayerTarget = playerSource; a.mobTarget = playerSource ? null : WildlifeTarget(attacker); a.shulkerShot = 20;
        }
        // Below half health, each hit has a 1-in-4 chance to teleport.
        if (health.Health < health.MaxHealth * .5f && UnityEngine.Random.Range(0, 4) == 0) TeleportShulker(a);
    }

    private void ShulkerReproduce(MinecraftNpcHealth health)
    {
        // Splitting needs an open shell.
        Actor a = FindActor(health); if (a == null || a.definition.id != "minecraft:shulker" || health.IsDead || a.ShulkerPeek == 0) return;
        // The origin is saved before teleporting, so the split spawns at the old spot.
        Vector3 origin = health.transform.position;
        // There is no split when no teleport spot is found.
        if (!TeleportShulker(a)) return;
        int near = 0; float u = motor.unitsPerBlock;
        // Shulkers are counted in a box of 8.5 by 9 by 8.5 blocks around the old spot, including
        // the one that just teleported if it is still inside that box.
        foreach (Actor other in actors) if (other.definition.id == "minecraft:shulker" &&
            other.health != null && other.health.IsAvailable)
        {
            Vector3 d = other.health.transform.position - origin;
            if (Mathf.Abs(d.x) < 8.5f * u && Mathf.Abs(d.y) < 9 * u && Mathf.Abs(d.z) < 8.5f * u) near++;
        }
        // The split is skipped with chance (near − 1) / 5: a count of 1 always spawns, 3 skips 40%
        // of the time, and 6 or more never spawns.
        if (UnityEngine.Random.value < (near - 1) / 5f) return;
        try
        {
            // A failed Summon throws MinecraftCommandException, which is swallowed; a spawned
            // child takes the parent's color.
            GameObject child = Summon("minecraft:shulker", origin, false, "temperate");
            FindActor(child.GetComponent<MinecraftNpcHealth>()).ShulkerColor = a.ShulkerColor;
        }
        catch (MinecraftCommandException) {}
    }

    private bool DropShulkerLoot(Actor a)
    {
        if (a.definition.id != "minecraft:shulker") return false;
        int looting = a.health.RecentlyHitByPlayer ? inventory.Held.GetEnchantment("looting") : 0;
        // A shell drops with chance 0.5 plus 0.0625 per looting level, so looting 3 gives 0.6875.
        if (UnityEngine.Random.value < .5f + looting * .0625f) Drop(a, "shulker_shell", 1);
        return true;
    }
}
