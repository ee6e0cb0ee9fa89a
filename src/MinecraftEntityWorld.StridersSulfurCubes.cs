/*
 * Runs the per-tick behaviour and player interactions for three kinds of mob: sniffer eggs count
 * down through crack stages until they hatch a baby sniffer, striders walk on lava and seek it
 * out, and sulfur cubes swallow a block item, can be primed to explode and are carried in buckets.
 * Sniffer eggs are kept in a dictionary of remaining ticks. Striders and sulfur cubes are Actor
 * records that the tick methods read and write. Strider floors come from half-block collision
 * boxes added over uncovered lava. Sulfur cube content always goes through SetSulfurContent, which
 * keeps the cached profile and knockback resistance matched to the held item. A sulfur cube's fuse
 * is at or above zero only while it is primed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SchoolMinecraft;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public sealed partial class MinecraftEntityWorld : MonoBehaviour {
    /// <summary>
    /// Counts every tracked egg down by one tick. Stages 0 and 1 advance the hatch state and
    /// restart the timer. Stage 2 hatches, but only while fewer than 256 actors exist; otherwise
    /// the counter keeps going below zero and hatching is retried each tick.
    /// </summary>
    void TickSnifferEggs() {
        if (snifferEggTicks.Count == 0) return;
        var world = GetComponent<MinecraftBlockWorld>();
        // The loop writes and removes dictionary entries, so it walks a copy of the keys.
        snifferEggScratch.Clear();
        snifferEggScratch.AddRange(snifferEggTicks.Keys);
        foreach (var egg in snifferEggScratch) {
            // An entry is dropped once the egg object is destroyed or its cell no longer holds
            // that egg.
            if (!egg || world.BlockAt(egg.cell) != egg) { snifferEggTicks.Remove(egg); continue; }
            int ticksLeft = snifferEggTicks[egg] - 1;
            snifferEggTicks[egg] = ticksLeft; if (ticksLeft > 0) continue;
            // A missing or unparsable hatch value leaves stage at 0.
            int.TryParse(MinecraftBlockConnections.Value(egg.state, "hatch"), out int stage);
            if (stage < 2) {
                // Visual-only hatch=0/1/2, extending the single age timer.
                var isolated = new Dictionary<string, string>(egg.state);
                isolated["hatch"] = (stage + 1).ToString();
                world.UpdatePlacedState(egg, isolated, notifyNeighbors: true);
                snifferEggTicks[egg] = SnifferHatchDelay(egg);
                MinecraftAudio.PlayAt("block.sniffer_egg.crack", egg.transform.position, 0.7f, 0.9f + Random.value * 0.2f);
            } else if (actors.Count < 256) {
                // Centre of the egg's cell in world units.
                var spawnPosition = MinecraftBlockWorld.CellOrigin(egg.cell) + Vector3.one * 0.5f * motor.unitsPerBlock;
                world.RemoveForPriming(egg, false);
                snifferEggTicks.Remove(egg);
                var summon = Summon("sniffer", spawnPosition);
                // The summoned object is mapped back to its Actor record so it can be made a baby
                // and given a random facing.
                var actor = FindActor(summon.GetComponent<MinecraftNpcHealth>());
                SetBaby(actor, true);
                actor.health.transform.rotation = Quaternion.Euler(0, Random.Range(-180f, 180f), 0);
                MinecraftAudio.PlayAt("block.sniffer_egg.hatch", spawnPosition, 0.7f, 0.9f + Random.value * 0.2f);
            }
        }
    }
    // Strider: walks on/in lava, needs warped-fungus-on-a-stick, takes damage in water.
    void TickStrider(Actor a) {
        // Kept so RideableStep later receives this tick's actual displacement.
        var previous = a.health.FeetPosition;
        var fluid = SampleMobFluid(a.health.BodyBounds);
        var fluids = GetComponent<MinecraftFluids>();
        var feetCell = MinecraftBlockWorld.WorldCell(a.health.FeetPosition);
        // Cold means the body is not in lava and neither the feet cell nor the cell below holds
        // lava. Without a MinecraftFluids component, only the body sample counts.
        a.striderCold = fluid.kind != "lava" && (!fluids || (fluids.At(feetCell).kind != "minecraft:lava" && fluids.At(feetCell + Vector3Int.down).kind != "minecraft:lava"));
        // Standing in water costs one point of drown damage every tick.
        if(fluid.kind == "water") a.health.DamageByType(1, null, "minecraft:drown");
        float targetSpeed = a.mountSpeed * (a.striderCold ? 0.66f : 1);
        Vector3 direction = Vector3.zero;
        float speedMultiplier = 1;
        // Rider steering applies only while the player controls the mount and holds a warped
        // fungus on a stick in either hand.
        if (AnimalPlayerControls(a) && (inventory.Held.id == "minecraft:warped_fungus_on_a_stick" || inventory.Offhand.id == "minecraft:warped_fungus_on_a_stick")) {
            SetGoal(a, "ridden");
            a.health.transform.rotation = Quaternion.Euler(0, animalRiderInput.yaw, 0);
            // The post-increment advances the boost clock each ridden tick. Once it passes the
            // duration, both values reset to zero and the boost ends.
            if (a.striderBoostDuration > 0 && a.striderBoostTicks++ > a.striderBoostDuration)
                a.striderBoostDuration = a.striderBoostTicks = 0;
            // The boost follows a half sine over the duration. For example, with duration 20 at
            // tick 10 it is 1 + 1.15 × sin(π/2) = 2.15; at the start and end it is 1.
            float boost = a.striderBoostDuration > 0 ? 1 + 1.15f * Mathf.Sin(a.striderBoostTicks / (float)a.striderBoostDuration * Mathf.PI) : 1;
            direction = a.health.transform.forward;
            // Ridden speed is 0.55 of mount speed when warm. When cold it is 0.35 of the already
            // reduced 0.66, which gives about 0.23.
            Move(a, direction, targetSpeed * (a.striderCold ? 0.35f : 0.55f) * boost, true);
        } else {
            // Taking damage within the last 40 ticks makes it panic: it wanders within 5 blocks at
            // 1.65× speed.
            if (a.health.LastDamageAge < 40) {
                SetGoal(a, "panic"); direction = MountWander(a, 5, true); speedMultiplier = 1.65f; a.panicking = true;
            } else if (AnimalBreedGoal(a, out direction)) a.panicking = false;
            else {
                a.panicking = false;
                // Distance to the player, converted to blocks.
                float playerDistance = Vector3.Distance(a.health.FeetPosition, transform.position) / motor.unitsPerBlock;
                a.tempting = playerDistance < 10 && (MountTemptFood(a.definition.id, inventory.Held.id) || MountTemptFood(a.definition.id, inventory.Offhand.id));
                // A tempted strider follows within 10 blocks and stops once it is closer than 2.5
                // blocks.
                if (a.tempting) { SetGoal(a, "tempt"); direction = playerDistance < 2.5f ? Vector3.zero : Direction(a, transform.position); speedMultiplier = 1.4f; }
                else if (!a.IsBaby || !FollowParent(a, out direction)) {
                    // Every 20 ticks, a strider not already in lava looks for the nearest lava
                    // block. The candidate must be within 8 blocks (the squared limit is 64
                    // blocks²) and within 2 blocks vertically.
                    if (a.age % 20 == 0 && fluid.kind != "lava") {
                        Vector3? lava = null; float best = 64 * motor.unitsPerBlock * motor.unitsPerBlock;
                        foreach (var block in GetComponent<MinecraftBlockWorld>().PlacedBlocks) {
                            if (!block || block.blockId != "minecraft:lava") continue;
                            Vector3 point = MinecraftBlockWorld.CellOrigin(block.cell) + Vector3.one * .5f * motor.unitsPerBlock;
                            Vector3 offset = point - a.health.FeetPosition;
                            if (Mathf.Abs(offset.y) > 2 * motor.unitsPerBlock || offset.sqrMagnitude >= best) continue;
                            // Skip lava with another lava cell above it.
                            if (fluids.At(block.cell + Vector3Int.up).kind == "minecraft:lava") continue;
                            // Each accepted candidate tightens the limit, so the last one kept is
                            // the closest.
                            lava = point; best = offset.sqrMagnitude;
                        }
                        // Resetting pathAge makes the wander goal steer toward the lava that was
                        // found.
                        if (lava.HasValue) { a.wander = lava.Value; a.pathAge = 0; }
                    }
                    direction = MountWander(a, 6, false);
                }
            }
            Move(a, direction, targetSpeed * speedMultiplier, false);
            // Turns toward the movement direction at no more than 30 degrees per tick.
            if (direction.sqrMagnitude > .001f) a.health.transform.rotation = Quaternion.RotateTowards(a.health.transform.rotation, Quaternion.LookRotation(direction), 30);
        }
        if (fluid.kind == "lava") {
            // Lava cancels accumulated fall distance, so landing from inside it does no fall
            // damage.
            a.fallDistance = 0;
            // Reaching the top half of an uncovered lava cell counts as landing.
            var cell = MinecraftBlockWorld.WorldCell(a.health.FeetPosition);
            float localY = a.health.FeetPosition.y / motor.unitsPerBlock;
            // If the feet are in the top half of an uncovered lava cell, the strider counts as
            // standing on the surface.
            if (localY >= cell.y + 0.5f - .001f && fluids.At(cell + Vector3Int.up).kind != "minecraft:lava") a.grounded = true;
            else { a.vx *= .5f; a.vz *= .5f; a.vertical = a.vertical * .5f + .05f; }
        }
        // The body rotation is reset after the step so only the root transform carries the yaw.
        RideableStep(a, a.health.FeetPosition - previous); a.body.rotation = Quaternion.identity;
        if (a.tempting && Random.Range(0, 140) == 0) Sound(a, "happy");
        else if (a.panicking && Random.Range(0, 60) == 0) Sound(a, "retreat");
        else if (!a.panicking && !a.tempting && Random.Range(0, 1000) < a.mountAmbientTicks++) { a.mountAmbientTicks = -120; Sound(a, "ambient"); }
    }
    /// <summary>
    /// Adds collision boxes in block units to shapes, so a strider can stand on lava. The boxes
    /// cover the layer just under the box bottom, across the box's horizontal span swept by the
    /// movement delta.
    /// </summary>
    void AddStriderLiquidShapes(Actor a, DBox box, DVec delta) {
        if (a.definition.id != "minecraft:strider") return;
        var fluids = GetComponent<MinecraftFluids>(); if (!fluids) return;
        // The small offset picks the layer below when the box rests exactly on a boundary. For
        // example, min.y 4.5 gives y = 4.
        var area = box.Expand(delta); int y = (int)Math.Floor(box.min.y - .001);
        for (int x = (int)Math.Floor(area.min.x); x < Math.Ceiling(area.max.x); x++) for (int z = (int)Math.Floor(area.min.z); z < Math.Ceiling(area.max.z); z++) {
            var cell = new Vector3Int(x, y, z);
            // Lava with no lava above gives a half-block floor once the box is at or above it.
            if (fluids.At(cell).kind != "minecraft:lava" || fluids.At(cell + Vector3Int.up).kind == "minecraft:lava" || box.min.y < y + .5 - .00001) continue;
            shapes.Add(new DBox(new DVec(x, y, z), new DVec(x + 1, y + .5, z + 1)));
        }
    }
    /// <summary>
    /// Acts only when baby/adult status changes, using sulfurAgeSize as the cached size. A baby is
    /// size 1 with 4 max health; an adult is size 2 with 8. The mob is healed by that same amount.
    /// </summary>
    void RefreshSulfurAge(Actor a) {
        if (a.definition.id != "minecraft:sulfur_cube") return;
        int size = a.IsBaby ? 1 : 2;
        if (size == a.sulfurAgeSize) return;
        a.sulfurAgeSize = size; a.CubeSize = size; a.health.SetMaxHealth(4 * size); a.health.Heal(4 * size);
        // Adults give 1 or 2 experience, because the integer Random.Range excludes its upper
        // bound. Babies give none.
        a.health.experienceReward = a.IsBaby ? 0 : UnityEngine.Random.Range(1, 3);
        // A cube that turns into a baby drops any swallowed item and is emptied.
        if (a.IsBaby && !a.sulfurBlock.IsEmpty) {
            MinecraftDroppedItem.SpawnAt(inventory, a.sulfurBlock, a.health.FeetPosition, 10);
            SetSulfurContent(a, new MinecraftItemStack());
        }
    }
    /// <summary>
    /// Each null argument leaves the matching field as it was. The pickup timer is clamped at zero,
    /// and a fuse sets both the current and the maximum fuse.
    /// </summary>
    public void SetSulfurCubeData(Actor a, MinecraftItemStack content = null, int? pickupTimer = null, bool? fromBucket = null, int? fuse = null) {
        if (a == null || a.definition.id != "minecraft:sulfur_cube") return;
        if (content != null) SetSulfurContent(a, content);
        if (pickupTimer.HasValue) a.sulfurPickupTimer = Mathf.Max(0, pickupTimer.Value);
        if (fromBucket.HasValue) a.sulfurFromBucket = fromBucket.Value;
        if (fuse.HasValue) { a.sulfurFuse = fuse.Value; a.sulfurMaxFuse = fuse.Value; }
    }
    void SetSulfurContent(Actor a, MinecraftItemStack item) {
        // The stack is cloned and reduced to a single item, so the caller's stack is never shared.
        a.sulfurBlock = item.Clone();
        if (!a.sulfurBlock.IsEmpty) a.sulfurBlock.count = 1;
        // The profile is cached here because priming, damage and explosions read it. Those readers
        // look it up again only when this cache is null.
        a.sulfurProfile = MinecraftSulfurCubeData.For(item.id);
        a.health.knockbackResistance = a.sulfurProfile.resistance;
    }
    public bool PrimeSulfurCube(Actor a, bool imminent = false) {
        // Priming is refused when the cube is dead or empty, when it is already counting down
        // (fuse ≥ 0), or when the tnt_explodes rule is off.
        if (a == null || a.health.IsDead || a.sulfurBlock.IsEmpty || a.sulfurFuse >= 0
            || !MinecraftCommandRules.GetBool("tnt_explodes")) return false;
        var profile = a.sulfurProfile ?? MinecraftSulfurCubeData.For(a.sulfurBlock.id);
        // Items whose profile has no explosion cannot be primed.
        if (profile.explosion == null) return false;
        int fuse = profile.explosion.fuse;
        // An imminent fuse is shorter and random. For example, a fuse of 80 gives Random.Range(0,
        // 20) + 10, which is 10 to 29 ticks.
        a.sulfurMaxFuse = imminent ? Random.Range(0, Math.Max(1, fuse / 4)) + fuse / 8 : fuse;
        a.sulfurFuse = a.sulfurMaxFuse;
        MinecraftAudio.PlayAt("entity.tnt.primed", a.health.FeetPosition);
        MinecraftSculk.Emit(11, a.health.FeetPosition, false, false, a.health);
        return true;
    }
    /// <summary>
    /// Returns true when the cube is already primed or the damage type is one the cube is immune
    /// to. Immune hits that have a source and allow knockback push the cube with the content's
    /// knockback profile. Empty cubes and non-cubes return false right away.
    /// </summary>
    public bool HandleSulfurDamage(MinecraftNpcHealth npc, float damage, Vector3? source, string type, bool playerSource, MinecraftNpcHealth attacker) {
        var a = FindActor(npc);
        if (a == null || a.definition.id != "minecraft:sulfur_cube" || a.sulfurBlock.IsEmpty) return false;
        if (a.sulfurFuse >= 0) return true;
        var damageType = MinecraftDamageTypes.Get(type);
        // Fire or explosion damage primes the cube first. Explosion damage uses the shorter
        // imminent fuse.
        if (damageType?.Has("is_fire") == true || damageType?.Has("is_explosion") == true)
            PrimeSulfurCube(a, damageType.Has("is_explosion"));
        if (!MinecraftSulfurCubeData.Immune(type)) return false;
        if (!source.HasValue || damageType?.Has("no_knockback") == true) return true;
        var profile = a.sulfurProfile ?? MinecraftSulfurCubeData.For(a.sulfurBlock.id);
        // An attacking mob takes priority. Otherwise a player hit measures from the player's eye
        // along the camera. Any other source uses the source point and the line toward the cube.
        Vector3 hitSource = attacker != null ? attacker.FeetPosition : source.Value;
        Vector3 hitOrigin = attacker != null ? attacker.BodyBounds.center
            : playerSource ? transform.position + Vector3.up * motor.EyeHeight * motor.unitsPerBlock : hitSource;
        Vector3 hitDirection = attacker != null ? attacker.transform.forward
            : playerSource ? manager.minecraftCamera.transform.forward : (npc.BodyBounds.center - hitOrigin).normalized;
        Vector3 toCube = (npc.BodyBounds.center - hitOrigin).normalized;
        var k = npc.FeetPosition - hitSource;
        Vector2 horizontal = new Vector2(k.x, k.z).normalized;
        // Signed horizontal angle between the hit direction and the line to the cube, amplified by
        // 1.6. Off-centre hits swing the push sideways by that angle.
        float yaw = Mathf.Atan2(hitDirection.x*toCube.z - hitDirection.z*toCube.x, hitDirection.x*toCube.x+hitDirection.z*toCube.z)*1.6f;
        horizontal = new Vector2(horizontal.x*Mathf.Cos(yaw)-horizontal.y*Mathf.Sin(yaw), horizontal.x*Mathf.Sin(yaw)+horizontal.y*Mathf.Cos(yaw));
        Vector3 top = (npc.BodyBounds.center + Vector3.up*npc.BodyBounds.extents.y - hitOrigin).normalized;
        Vector3 bottom = (npc.BodyBounds.center - Vector3.up*npc.BodyBounds.extents.y - hitOrigin).normalized;
        // Where the hit aims on the cube's height, from -1 at the top edge to +1 at the bottom
        // edge. A top hit gives 1.5× horizontal and 0.5× vertical power, and a bottom hit the
        // reverse.
        float axis = Mathf.Abs(top.y-bottom.y)<1e-6f ? 0 : Mathf.Clamp01((hitDirection.y-top.y)/(bottom.y-top.y))*2-1;
        float horizontalPower = profile.knockback.horizontal_power, verticalPower = profile.knockback.vertical_power;
        float adjustedHorizontal = horizontalPower*(1-axis*.5f), adjustedVertical = verticalPower*(1+axis*.5f);
        // The power vector is tilted by 0.8 of the elevation angle between the source and the
        // cube's feet.
        float pitch = Mathf.Atan2(-k.y, new Vector2(k.x, k.z).magnitude)*-.8f;
        float horizontalMove = adjustedHorizontal*Mathf.Cos(pitch)-adjustedVertical*Mathf.Sin(pitch);
        float verticalMove = adjustedHorizontal*Mathf.Sin(pitch)+adjustedVertical*Mathf.Cos(pitch);
        float scale = Mathf.Max(horizontalPower>0?Mathf.Abs(horizontalMove)/horizontalPower:0,verticalPower>0?Mathf.Abs(verticalMove)/verticalPower:0);
        // Shrinks both components together so neither exceeds its base power in magnitude.
        if(scale>1){horizontalMove/=scale;verticalMove/=scale;}
        const float scaleOfAPlayer = 0.4f;
        // Knockback grows with the square root of damage and shrinks with the content's
        // resistance. For example, damage 4 with resistance 0.5 gives 2 × 0.5 = 1.
        float damageMultiplier = Mathf.Sqrt(Mathf.Max(0, damage))*(1-profile.resistance);
        // If the source is directly above or below the feet, the horizontal vector normalises to
        // zero and only vertical knockback applies.
        a.vx += horizontal.x*Mathf.Clamp(horizontalMove*damageMultiplier*scaleOfAPlayer,-128,128);
        a.vz += horizontal.y*Mathf.Clamp(horizontalMove*damageMultiplier*scaleOfAPlayer,-128,128);
        a.vertical += Mathf.Clamp(verticalMove*damageMultiplier,-128,128) * 1.2f; // Mobs take bigger knockback (1.2x multiplier)
        MinecraftAudio.PlayAt(profile.sounds.hit_sound, npc.FeetPosition);
        return true;
    }
    bool TryUseSulfurCube(Actor a, int slot) {
        var item = inventory.GetSlot(slot);
        // A baby only accepts slime balls, and only while its age is not locked.
        if (a.IsBaby) {
            if (item.id != "minecraft:slime_ball" || a.ageLocked) return false;
            // Advances growth by 10% of the remaining baby time, rounded down to whole 20-tick
            // steps. For example, -24000 becomes -21600. With fewer than 200 ticks remaining the
            // step is 0.
            int delta = Mathf.FloorToInt(-a.growingAge / 20f * .1f) * 20;
            SetAge(a, Mathf.Min(0, a.growingAge + delta));
            if(!manager.isCreative) inventory.Remove(slot, 1);
            MinecraftAudio.PlayAt("entity.small_sulfur_cube.eat", a.health.FeetPosition); motor.TriggerSwing(); return true;
        }
        // A primed cube ignores every item.
        if (a.sulfurFuse >= 0) return false;
        if ((item.id == "minecraft:flint_and_steel" || item.id == "minecraft:fire_charge") && PrimeSulfurCube(a)) {
            // In survival, a fire charge is used up, while flint and steel loses durability
            // instead.
            if(!manager.isCreative) { if(item.id == "minecraft:fire_charge") inventory.Remove(slot, 1); else inventory.DamageSlot(slot, 1); }
            motor.TriggerSwing(); return true;
        }
        if (item.id == "minecraft:shears" && !a.sulfurBlock.IsEmpty) {
            MinecraftDroppedItem.SpawnAt(inventory, a.sulfurBlock, a.health.FeetPosition, 10);
            // The 100-tick pickup timer stops the cube from swallowing dropped items again right
            // away, including the one it just ejected.
            SetSulfurContent(a, new MinecraftItemStack()); a.sulfurPickupTimer = 100;
            if(!manager.isCreative) inventory.DamageSlot(slot, 1);
            MinecraftAudio.PlayAt("entity.sulfur_cube.eject", a.health.FeetPosition); motor.TriggerSwing(); return true;
        }
        // Swapping in a different swallowable item drops the old one first. The same item id is
        // ignored.
        if (MinecraftSulfurCubeData.Swallowable(item.id) && item.id != a.sulfurBlock.id) {
            if (!a.sulfurBlock.IsEmpty) MinecraftDroppedItem.SpawnAt(inventory, a.sulfurBlock, a.health.FeetPosition, 10);
            SetSulfurContent(a, item);
            if(!manager.isCreative) inventory.Remove(slot, 1);
            MinecraftAudio.PlayAt("entity.sulfur_cube.absorb", a.health.FeetPosition); motor.TriggerSwing(); return true;
        }
        if (item.id == "minecraft:bucket") {
            var bucket = new MinecraftItemStack("sulfur_cube_bucket", 1);
            if (!a.sulfurBlock.IsEmpty) bucket.components["minecraft:sulfur_cube_content"] = MinecraftContainerContents.EncodeItem(a.sulfurBlock);
            // Age, lock and health are stored as an SNBT-style string, with invariant culture so
            // the decimal point survives parsing in TryPlaceSulfurBucket.
            bucket.components["minecraft:bucket_entity_data"] = "{age:" + a.growingAge + ",age_locked:" + (a.ageLocked ? "true" : "false") + ",Health:" + a.health.Health.ToString(CultureInfo.InvariantCulture) + "f}";
            // Embedded quotes are escaped so the name stays a single quoted string.
            if (!string.IsNullOrEmpty(a.health.CustomName)) bucket.components["minecraft:custom_name"] = "\"" + a.health.CustomName.Replace("\"", "\\\"") + "\"";
            // A lone empty bucket is replaced in place. Otherwise one bucket is taken and the
            // filled one added, and anything that does not fit is dropped at the player.
            if(!manager.isCreative && item.count == 1) inventory.SetSlot(slot, bucket);
            else { if(!manager.isCreative) inventory.Remove(slot,1); if(inventory.Add(bucket) > 0) MinecraftDroppedItem.SpawnAt(inventory,bucket,transform.position); }
            MinecraftAudio.PlayAt("item.bucket.fill_sulfur_cube", a.health.FeetPosition); Remove(a.health); motor.TriggerSwing(); return true;
        }
        return false;
    }
    public bool TryPlaceSulfurBucket(int slot) {
        // Resolve runs before inventory, manager and motor are used.
        Resolve(); var item = inventory.GetSlot(slot);
        if (item.id != "minecraft:sulfur_cube_bucket" || manager.isAdventure || manager.isSpectator) return false;
        var blockWorld = GetComponent<MinecraftBlockWorld>(); var ray = manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay();
        // Hits are walked nearest first, skipping the player and any mob. The first remaining hit
        // decides the spot, so at most one cube is placed.
        foreach (var hit in Physics.RaycastAll(ray, blockWorld.EffectiveInteractionRange * motor.unitsPerBlock, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance)) {
            if (motor.IsSelf(hit.collider) || hit.collider.GetComponentInParent<MinecraftNpcHealth>()) continue;
            var world = hit.collider.GetComponentInParent<MinecraftPlacedBlock>(); var normal = MinecraftBlockWorld.FacingNormal(hit.normal, ray);
            // A block hit places into the cell beside the hit face. Any other collider uses the
            // cell just past the hit point along the face normal.
            var cell = world ? MinecraftBlockWorld.PlacementCell(new() { placed = world, normal = normal, point = hit.point }) : MinecraftBlockWorld.WorldCell(hit.point + normal * .01f);
            var groundGo = Summon("sulfur_cube", MinecraftBlockWorld.CellOrigin(cell) + new Vector3(.5f,0,.5f) * motor.unitsPerBlock);
            var ground = FindActor(groundGo.GetComponent<MinecraftNpcHealth>());
            ground.sulfurFromBucket = true;
            if (item.components.TryGetValue("minecraft:bucket_entity_data", out var entityData)) {
                var data = MinecraftCommandDispatcher.ComponentMap(entityData);
                // Age is restored before content, so IsBaby is already correct when the content
                // check runs.
                if (data.TryGetValue("age", out var age) && MinecraftCommandDispatcher.TrySnbtInt(age, out int parsedAge)) SetAge(ground, parsedAge);
                // The lock flag accepts either the literal true or a nonzero integer.
                if (data.TryGetValue("age_locked", out var locked)) ground.ageLocked = locked == "true" || MinecraftCommandDispatcher.TrySnbtInt(locked, out int lockedFlag) && lockedFlag != 0;
                // A trailing f or F float suffix is trimmed before parsing with invariant culture.
                if (data.TryGetValue("Health", out var health) && float.TryParse(health.TrimEnd('f','F'), NumberStyles.Float, CultureInfo.InvariantCulture, out float entityHealth)) ground.health.SetConvertedHealth(entityHealth);
            }
            // Content is restored only for adults, matching RefreshSulfurAge, which empties
            // babies.
            if (item.components.TryGetValue("minecraft:sulfur_cube_content", out var content) && !ground.IsBaby) SetSulfurContent(ground, MinecraftContainerContents.DecodeItem(content));
            if (item.components.TryGetValue("minecraft:custom_name", out var customName)) ground.health.SetCustomName(MinecraftCommandDispatcher.SnbtString(customName), false);
            // In survival, an emptied slot gets the empty bucket back. Otherwise the bucket is
            // added to the inventory.
            if(!manager.isCreative) { inventory.Remove(slot,1); if(inventory.GetSlot(slot).IsEmpty) inventory.SetSlot(slot, new MinecraftItemStack("bucket",1)); else inventory.Add(new MinecraftItemStack("bucket",1)); }
            MinecraftAudio.PlayAt("item.bucket.empty_sulfur_cube", hit.point); motor.TriggerSwing(); return true;
        }
        return false;
    }
    // Cube timers and movement.
    void TickSulfurCube(Actor a) {
        // Runs first so size and health match the current age before anything else this tick.
        RefreshSulfurAge((a));
        if(a.sulfurPickupTimer > 0) a.sulfurPickupTimer--;
        if (a.sulfurPushCooldown > 0) a.sulfurPushCooldown--;
        if(a.sulfurFuse > 0) a.sulfurFuse--;
        // A fuse of zero means the countdown has ended. The cube is removed even when the
        // tnt_explodes rule stops the blast itself.
        if(a.sulfurFuse == 0) {
            var profile = a.sulfurProfile ?? MinecraftSulfurCubeData.For(a.sulfurBlock.id);
            if (profile.explosion != null) {
                a.exploded = true;
                if (MinecraftCommandRules.GetBool("tnt_explodes"))
                    MinecraftExplosives.Explode(a.health.FeetPosition + Vector3.up * .0625f * motor.unitsPerBlock,
                        profile.explosion.power, a.health.gameObject, MinecraftCommandRules.GetBool("mob_griefing"), profile.explosion.causes_fire);
                Remove(a.health); return;
            }
        }
        // A mounted cube does nothing after its timers.
        if (a.health.IsMounted) return;
        if (!a.sulfurBlock.IsEmpty) {
            var redstone = GetComponent<MinecraftRedstoneWorld>();
            // Any redstone signal at the feet cell primes a filled cube. PrimeSulfurCube ignores
            // one that is already counting down.
            if (redstone && redstone.GetSignal(MinecraftBlockWorld.WorldCell(a.health.FeetPosition)) > 0) PrimeSulfurCube(a);
            TickFilledSulfur(a);
            return;
        }
        float unit = motor.unitsPerBlock; Vector3? edible = null;
        // The player becomes the target within 8 blocks when holding the right item in either
        // hand: slime balls for babies, swallowable items for adults.
        if ((a.IsBaby ? inventory.Held.id == "minecraft:slime_ball" || inventory.Offhand.id == "minecraft:slime_ball" : MinecraftSulfurCubeData.Swallowable(inventory.Held.id) || MinecraftSulfurCubeData.Swallowable(inventory.Offhand.id)) && !manager.isSpectator && !stats.IsDead && Vector3.Distance(transform.position, a.health.FeetPosition) <= 8 * unit) edible = transform.position;
        if (!a.IsBaby && a.sulfurPickupTimer <= 0) {
            // Adults off the pickup timer pick the nearest swallowable drop within 8 blocks whose
            // pickup delay has expired.
            var drop = MinecraftDroppedItem.All.Where(i => i && i.PickupDelayTicks <= 0 && !i.stack.IsEmpty && MinecraftSulfurCubeData.Swallowable(i.stack.id) && Vector3.Distance(i.transform.position, a.health.FeetPosition) < 8 * unit)
                .OrderBy(i => (i.transform.position - a.health.FeetPosition).sqrMagnitude).FirstOrDefault();
            // The body bounds grow 2 blocks in total on x and z, 1 per side. An overlapping drop
            // is swallowed one item at a time and ends the tick. Otherwise the drop becomes the
            // target only if the player is not already one.
            if (drop) { var area = a.health.BodyBounds; area.Expand(new Vector3(2,0,2) * unit); if (area.Intersects(drop.BodyBounds)) { SetSulfurContent(a, drop.Take(1)); MinecraftAudio.PlayAt("entity.sulfur_cube.absorb", a.health.FeetPosition); return; } if (!edible.HasValue) edible = drop.transform.position; }
        }
        var fluid = SampleMobFluid(a.health.BodyBounds);
        // Turns toward the target by at most 10 degrees per tick.
        if (edible.HasValue) { var offset = edible.Value - a.health.FeetPosition; a.cubeYaw = Mathf.MoveTowardsAngle(a.cubeYaw, Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg, 10); }
        else if (a.grounded || fluid.kind != null || a.health.Amplifier("levitation") >= 0) { if (--a.cubeRandomDirection <= 0) { a.cubeRandomDirection = Random.Range(40, 100); a.cubeYaw = Random.Range(0, 360); } }
        a.health.transform.rotation = Quaternion.RotateTowards(a.health.transform.rotation, Quaternion.Euler(0, a.cubeYaw, 0), 90);
        a.body.rotation = Quaternion.identity;
        float speed = a.IsBaby ? .3f : .4f;
        Vector3 facing = a.health.transform.forward;
        if (a.grounded) {
            // Each jump waits 10 to 29 ticks. Jump velocity is 0.42 plus 0.1 per jump boost level.
            // For example, amplifier 1 gives 0.62; with no effect the amplifier is -1 and adds
            // nothing.
            if (a.cubeJumpDelay-- <= 0) { a.cubeJumpDelay = Random.Range(10, 30); a.vertical = .42f + Mathf.Max(0, a.health.Amplifier("jump_boost") + 1) * .1f; PlayUtilityMobVoice(a, "jump"); }
            else { speed = 0; facing = Vector3.zero; }
        }
        // It stops within one block of its target.
        if (edible.HasValue && (edible.Value - a.health.FeetPosition).sqrMagnitude < unit * unit) { speed = 0; facing = Vector3.zero; }
        // In fluid it has an 80% chance each tick of gaining 0.04 upward velocity.
        if (fluid.kind != null && Random.value < .8f) a.vertical += .04f;
        Move(a, facing, speed * EffectSpeed(a));
        SulfurSquish(a);
    }
}
