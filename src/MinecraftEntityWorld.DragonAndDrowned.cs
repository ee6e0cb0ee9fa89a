/*
 * Flies and lays out the ender dragon, then handles its damage, body contacts and death, runs
 * drowned spawning, AI, voice and loot, and hatches frogspawn and turtle eggs. Each Actor's
 * dragonParts array holds eight boxes that UpdateDragonParts rebuilds; DragonBounds,
 * RaycastDragon, DragonContacts and DragonWingContact only read them. RaycastDragon records the
 * nearest part and the tick it was hit, and FilterDragonDamage reads that pair on the same tick to
 * choose between full and reduced damage. TrackAnimalEggs subscribes once to block changes and
 * registers eggs in animalEggs, which TickAnimalEggs then advances each tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SchoolMinecraft;

public sealed partial class MinecraftEntityWorld : MonoBehaviour {
    /// <summary>
    /// Steering works in block units: the offset to dragonDestination is divided by unitsPerBlock,
    /// and the final position change is scaled back by it.
    /// </summary>
    private void FlyDragon(Actor a) {
        Vector3 destination = (a.dragonDestination - a.health.transform.position) / motor.unitsPerBlock;
        float horizontalDistance = new Vector2(destination.x, destination.z).magnitude;
        // The climb slope may reach 3 in phase 8 and only 0.6 otherwise.
        float altitude = a.DragonPhase == 8 ? 3f : 0.6f;
        // The slope is vertical over horizontal distance. A target 10 blocks away and 5 up gives
        // 0.5, which is within both limits, so vertical velocity grows by 0.005. With no
        // horizontal distance the raw vertical offset is used.
        float climb = horizontalDistance > 0f ? Mathf.Clamp(destination.y / horizontalDistance, -altitude, altitude) : destination.y;
        a.specialVelocity.y += climb * 0.01f;
        Vector3 motion = new Vector3(a.health.transform.forward.x, a.specialVelocity.y, a.health.transform.forward.z).normalized;
        // This maps the dot product from -1..1 onto thrust weighting: facing the target gives 1, a
        // dot of -0.5 or less gives 0.
        float closeness = Mathf.Max((Vector3.Dot(motion, destination.normalized) + .5f) / 1.5f, 0f);
        // Turning is skipped when the target is almost straight above or below, where Atan2 would
        // give an arbitrary heading.
        if (horizontalDistance > 1E-5f) {
            float targetYaw = Mathf.Atan2(destination.x, destination.z) * Mathf.Rad2Deg;
            float yawChange = Mathf.Clamp(Mathf.DeltaAngle(a.health.transform.eulerAngles.y, targetYaw), -50f, 50f);
            float motionLength = new Vector2(a.specialVelocity.x, a.specialVelocity.z).magnitude + 1f;
            // The turn rate keeps 80% of its previous value and adds the clamped yaw error, scaled
            // down as horizontal speed grows. At rest (motionLength 1) a 50 degree error adds 35.
            a.dragonTurn = a.dragonTurn * .8f + yawChange * (.7f / Mathf.Min(motionLength, 40f) / motionLength);
            a.health.transform.rotation = Quaternion.Euler(0f, a.health.transform.eulerAngles.y + a.dragonTurn * .1f, 0f);
        }
        // The curve is 2 at the target, 1 at one block and near 0 far away. Far off, thrust is a
        // flat 0.06; close in, it depends on closeness and can turn negative when facing away.
        float distanceCurve = 2f / (destination.sqrMagnitude + 1f);
        a.specialVelocity += a.health.transform.forward * (.06f * (closeness * distanceCurve + 1f - distanceCurve));
        a.health.transform.position += a.specialVelocity * (a.dragonBlocked ? .8f : 1f) * motor.unitsPerBlock;
        // Horizontal drag runs from 0.8 when velocity opposes the heading to 0.95 when aligned;
        // vertical drag is a fixed 0.91.
        float drag = .8f + .15f * (Vector3.Dot(a.specialVelocity.normalized, motion) + 1f) * .5f;
        a.specialVelocity = Vector3.Scale(a.specialVelocity, new Vector3(drag, .91f, drag));
        // Cleared on every flight tick, so no fall distance builds up while flying.
        a.fallDistance = 0f;
    }

    /// <summary>
    /// Slot order is head 0, neck 1, body 2, tail segments 3-5 and wings 6-7; offsets and sizes are
    /// given in blocks.
    /// </summary>
    private void UpdateDragonParts(Actor a) {
        float s = motor.unitsPerBlock;
        Vector3 body = a.health.transform.position;
        Vector3 forward = a.health.transform.forward;
        Vector3 right = a.health.transform.right;
        // Sitting lowers the head and neck by one block. Otherwise they shift by the difference of
        // DragonHistoricalY at 5 and at 0.
        float bowing = a.DragonSitting ? -1f : a.DragonHistoricalY(5) - a.DragonHistoricalY(0);
        Vector3 head = body + forward * 6.5f * s + Vector3.up * bowing * s;
        Vector3 neck = body + forward * 5.5f * s + Vector3.up * bowing * s;
        SetDragonPart(a, 0, head, 1f, 1f);
        SetDragonPart(a, 1, neck, 3f, 3f);
        SetDragonPart(a, 2, body + forward * .5f * s, 5f, 3f);
        for (int i = 0; i < 3; i++) {
            // Each tail segment uses a later historical yaw (12, 14, 16) and sits 2, 4 and 6
            // blocks along that direction, behind and 1.5 blocks above the body.
            float yaw = a.DragonHistoricalYaw(12 + i * 2) * Mathf.Deg2Rad;
            Vector3 direction = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            SetDragonPart(a, 3 + i, body - (forward * 1.5f + direction * ((i + 1) * 2)) * s + Vector3.up * 1.5f * s, 2f, 2f);
        }
        SetDragonPart(a, 6, body + right * 4.5f * s + Vector3.up * 2f * s, 4f, 2f);
        SetDragonPart(a, 7, body - right * 4.5f * s + Vector3.up * 2f * s, 4f, 2f);
    }

    /// <summary>
    /// feet is the bottom centre, so the box centre is raised by half the height; width is used for
    /// both x and z.
    /// </summary>
    private void SetDragonPart(Actor a, int index, Vector3 feet, float width, float height) {
        a.dragonParts[index] = new Bounds(feet + Vector3.up * height * .5f * motor.unitsPerBlock,
            new Vector3(width, height, width) * motor.unitsPerBlock);
    }

    /// <summary>
    /// An unknown npc yields a zero-size box at its own position; otherwise the union of all eight
    /// parts.
    /// </summary>
    public Bounds DragonBounds(MinecraftNpcHealth npc) {
        Actor a = FindActor(npc);
        if (a == null) return new Bounds(npc.transform.position, Vector3.zero);
        Bounds result = a.dragonParts[0];
        for (int i = 1; i < 8; i++) result.Encapsulate(a.dragonParts[i]);
        return result;
    }

    /// <summary>
    /// Bounds.Expand takes total size, so margin*2 widens each part by margin on every side. A ray
    /// starting inside a part counts as distance 0. The nearest part and the current tick are
    /// stored for FilterDragonDamage.
    /// </summary>
    public bool RaycastDragon(MinecraftNpcHealth npc, Ray ray, float margin, out float distance) {
        Actor a = FindActor(npc);
        distance = float.PositiveInfinity;
        if (a == null) return false;
        int hit = -1;
        for (int i = 0; i < 8; i++) {
            Bounds bounds = a.dragonParts[i];
            bounds.Expand(margin * 2f);
            float partDistance;
            if (bounds.Contains(ray.origin)) partDistance = 0f;
            else partDistance = bounds.IntersectRay(ray, out float entry) ? entry : float.PositiveInfinity;
            if (partDistance < distance) { distance = partDistance; hit = i; }
        }
        if (hit >= 0) {
            a.dragonPendingPart = hit;
            a.dragonPendingPartTick = motor.Simulation.ticks;
            return true;
        }
        return false;
    }

    private bool FilterDragonDamage(Actor a, ref float amount, string type, Vector3? source, bool player, MinecraftNpcHealth attacker) {
        // Returning false rejects the damage entirely; phase 9 takes none.
        if (a.DragonPhase == 9) return false;
        var info = MinecraftDamageTypes.Get(type);
        if (a.DragonSitting && type == "minecraft:arrow") return false;
        // Non-player damage only passes when its damage type carries the
        // always_hurts_ender_dragons tag.
        if (!player && info?.Has("always_hurts_ender_dragons") != true) return false;
        bool directHit = (type == "minecraft:player_attack" || type == "minecraft:arrow" || type == "minecraft:trident" || type == "minecraft:fireball" || type == "minecraft:thrown")
            && a.dragonPendingPartTick == motor.Simulation.ticks;
        // Without crystal damage, anything other than a same-tick projectile or melee hit on the
        // head or neck becomes amount/4 plus min(amount, 1): 12 becomes 4, 0.5 becomes 0.625.
        if (!a.dragonCrystalDamage && (!directHit || a.dragonPendingPart > 1)) amount = amount / 4f + Mathf.Min(amount, 1f);
        // The pending part is reset to the body and the tick invalidated, so a raycast can be used
        // by only one damage event.
        a.dragonPendingPart = 2;
        a.dragonPendingPartTick = -1;
        a.dragonHealthBefore = a.health.Health;
        // Lethal damage while not sitting leaves one health and switches to phase 9, unless the
        // type bypasses invulnerability. With 5 health, 8 damage becomes 4.
        if (!a.DragonSitting && amount >= a.health.Health && info?.Has("bypasses_invulnerability") != true) {
            amount = Mathf.Max(0f, a.health.Health - 1f);
            SetDragonPhase(a, 9);
        }
        // Amounts below 0.01 are dropped.
        return amount >= .01f;
    }

    private void DragonContacts(Actor a) {
        // Iterates a snapshot of MinecraftNpcHealth.All, so changes to that collection during
        // damage or pushes do not affect the loop.
        foreach (var npc in MinecraftNpcHealth.All.ToArray()) {
            if (npc == null || npc == a.health || !npc.IsAvailable) continue;
            // Head and neck boxes grow by two blocks in total, one per side, for contact checks.
            bool directHit = Expanded(a.dragonParts[0], Vector3.one * 2f * motor.unitsPerBlock).Intersects(npc.BodyBounds)
                || Expanded(a.dragonParts[1], Vector3.one * 2f * motor.unitsPerBlock).Intersects(npc.BodyBounds);
            bool wingHit = DragonWingContact(a, npc.BodyBounds);
            if (wingHit) {
                Vector3 push = (npc.FeetPosition - a.dragonParts[2].center) / motor.unitsPerBlock;
                // Dividing by the squared horizontal distance makes the push weaken with range: 2
                // blocks away gives 2, 4 blocks away gives 1, always with 0.2 upward.
                float length = Mathf.Max(.1f, push.x * push.x + push.z * push.z);
                npc.Push(new DVec(push.x / length * 4f, .2, push.z / length * 4f));
            }
            // Head or neck contact deals 10 even while sitting; wing contact deals 5 only when not
            // sitting.
            if (directHit || wingHit && !a.DragonSitting)
                npc.DamageByType(directHit ? 10f : 5f, a.health.transform.position, "minecraft:mob_attack", false, a.health);
        }
        if (!BossPlayerAvailable) return;
        var player = PlayerBounds();
        bool hitPlayer = Expanded(a.dragonParts[0], Vector3.one * 2f * motor.unitsPerBlock).Intersects(player)
            || Expanded(a.dragonParts[1], Vector3.one * 2f * motor.unitsPerBlock).Intersects(player);
        bool wing = DragonWingContact(a, player);
        if (wing) {
            // This component's own transform position stands for the player when computing the
            // push.
            Vector3 push = (transform.position - a.dragonParts[2].center) / motor.unitsPerBlock;
            float length = Mathf.Max(.1f, push.x * push.x + push.z * push.z);
            motor.Simulation.velocity += new DVec(push.x / length * 4f, .2, push.z / length * 4f);
        }
        if (hitPlayer || wing && !a.DragonSitting) {
            MinecraftDeathMessageContext.Record("minecraft:mob_attack", a.health.DisplayName);
            stats.DamageByType(hitPlayer ? 10f : 5f, "minecraft:mob_attack", a.health.transform.position, true);
        }
    }

    private static Bounds Expanded(Bounds b, Vector3 amount) { b.Expand(amount); return b; }

    /// <summary>
    /// Each wing grows by 4 blocks per side horizontally and 2 vertically, then drops 2 blocks, so
    /// the zone runs from 4 blocks below the wing's base to 2 above it.
    /// </summary>
    private bool DragonWingContact(Actor a, Bounds target) {
        for (int i = 6; i < 8; i++) {
            Bounds wing = Expanded(a.dragonParts[i], new Vector3(8f, 4f, 8f) * motor.unitsPerBlock);
            wing.center -= Vector3.up * 2f * motor.unitsPerBlock;
            if (wing.Intersects(target)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false for anything but the ender dragon, so other entities keep their usual death
    /// handling. The dragon rises 0.1 block per tick with explosion particles until tick 200, when
    /// it is removed.
    /// </summary>
    public bool TickBossDeath(Actor a) {
        if (a.definition.id != "minecraft:ender_dragon") return false;
        BeginRenderTick(a);
        a.age++;
        a.deathAge++;
        a.Goal = "dragon_death";
        a.HasPlayerTarget = false;
        // Cleanup and the death sound run only on the first death tick.
        if (a.deathAge == 1) {
            a.health.ExperienceConsumed = true;
            a.specialVelocity = Vector3.zero;
            if (a.dragonCloud != null) { Destroy(a.dragonCloud.gameObject); a.dragonCloud = null; }
            a.nearestCrystal = null;
            a.crystalBeam?.SetActive(false);
            a.dragonFlapOld = a.dragonFlap;
            MinecraftAudio.PlayAt("entity.ender_dragon.death", a.health.transform.position, 10f);
        }
        float s = motor.unitsPerBlock;
        // Particles land within ±4 blocks horizontally and 0 to 4 blocks above the body.
        Vector3 eye = a.health.transform.position + new Vector3((UnityEngine.Random.value - .5f) * 8f, 2f + (UnityEngine.Random.value - .5f) * 4f, (UnityEngine.Random.value - .5f) * 8f) * s;
        MinecraftVisualEffects.SourceParticle("explosion", eye);
        if (a.deathAge >= 180 && a.deathAge <= 200) {
            Vector3 burst = a.health.transform.position + new Vector3((UnityEngine.Random.value - .5f) * 8f, 2f + (UnityEngine.Random.value - .5f) * 4f, (UnityEngine.Random.value - .5f) * 8f) * s;
            MinecraftDragonDeathEmitter.Spawn(manager, burst);
        }
        a.health.transform.position += Vector3.up * .1f * s;
        // Parts are rebuilt so the hitboxes follow the rising body.
        UpdateDragonParts(a);
        EndRenderTick(a);
        // Fires on ticks 155, 160 ... 200, ten drops of 40. With the final 100 that totals 500,
        // and only while mob_drops is on.
        if (a.deathAge > 150 && a.deathAge % 5 == 0 && MinecraftCommandRules.GetBool("mob_drops"))
            combat.SpawnExperience(a.health.transform.position, 40);
        if (a.deathAge >= 200) {
            if (MinecraftCommandRules.GetBool("mob_drops")) combat.SpawnExperience(a.health.transform.position, 100);
            Remove(a.health);
        }
        return true;
    }

    /// <summary>
    /// One in ten drowned gets a weapon; Range(0,16) &lt; 10 makes 10 of 16 of those tridents and
    /// the rest fishing rods. 3% carry a shell, and armed ones give 1 to 3 more experience.
    /// </summary>
    private void InitializeDrowned(Actor a) {
        if (a.definition.id != "minecraft:drowned") return;
        if (UnityEngine.Random.value > .9f)
            a.WildlifeWeapon = new MinecraftItemStack(UnityEngine.Random.Range(0, 16) < 10 ? "trident" : "fishing_rod", 1);
        a.drownedShell = UnityEngine.Random.value < .03f;
        if (a.WildlifeWeapon != null) a.health.experienceReward += UnityEngine.Random.Range(1, 4);
    }

    /// <summary>
    /// Returns true whenever the actor is a drowned, even while mounted, which skips all AI that
    /// tick.
    /// </summary>
    private bool TickDrowned(Actor a) {
        if (a.definition.id != "minecraft:drowned") return false;
        if (a.health.IsMounted) return true;
        float s = motor.unitsPerBlock;
        Vector3 feet = a.health.FeetPosition;
        // This is a mode and range test only (35 blocks); line of sight is checked separately
        // below.
        bool canSeePlayer = !manager.isCreative && !manager.isSpectator && !stats.IsDead
            && (transform.position - feet).sqrMagnitude <= 35f * 35f * s * s;
        if (!canSeePlayer) a.HasPlayerTarget = false;
        if (a.mobTarget != null && (a.mobTarget.health == null || !a.mobTarget.health.IsAvailable
            || (a.mobTarget.health.FeetPosition - feet).sqrMagnitude > 35f * 35f * s * s)) a.mobTarget = null;
        // Acquisition runs only without a target, on the first tick or even ticks, with a 1 in 5
        // chance. A visible player wins; otherwise the nearest valid mob within 35 blocks and
        // under 4 blocks of height difference is chosen.
        if (!RaidHasTarget(a) && (a.age == 1 || a.age % 2 == 0) && UnityEngine.Random.Range(0, 5) == 0) {
            if (canSeePlayer && Visible(a, PlayerBounds().center)) a.HasPlayerTarget = true;
            else {
                Actor best = null;
                float bestDistance = 35f * 35f * s * s;
                foreach (Actor candidate in actors) {
                    if (candidate == a || candidate.health == null || !candidate.health.IsAvailable) continue;
                    string otherKind = candidate.definition.id;
                    // Villagers and wandering traders, flagged as hostile here, skip the
                    // line-of-sight test; iron golems, axolotls and grounded baby turtles need it.
                    bool hostile = otherKind == "minecraft:villager" || otherKind == "minecraft:wandering_trader";
                    if (!hostile && otherKind != "minecraft:iron_golem" && otherKind != "minecraft:axolotl"
                        && !(otherKind == "minecraft:turtle" && candidate.IsBaby && candidate.grounded)) continue;
                    if (!hostile && !Visible(a, candidate.health.BodyBounds.center)) continue;
                    float distance = (candidate.health.FeetPosition - feet).sqrMagnitude;
                    if (distance < bestDistance && Mathf.Abs(candidate.health.FeetPosition.y - feet.y) < 4f * s) {
                        bestDistance = distance;
                        a.mobTarget = candidate;
                    }
                }
            }
        }
        bool hasTarget = RaidHasTarget(a);
        bool seesTarget = hasTarget && Visible(a, RaidTargetEye(a));
        if (hasTarget) {
            if (seesTarget) a.unseenTicks = 0;
            else if (++a.unseenTicks > 300) { a.HasPlayerTarget = false; a.mobTarget = null; hasTarget = false; }
        }
        MobFluid fluid = SampleMobFluid(a.health.BodyBounds);
        a.FluidKind = fluid.kind;
        a.FluidDepth = (float)fluid.depth;
        bool currentlyInWater = fluid.kind == "water";
        // The player's water state comes from the simulation environment; a mob target's state is
        // sampled from its body bounds.
        bool targetInWater = hasTarget && (a.HasPlayerTarget ? motor.Simulation.environment.fluid == FluidKind.Water : SampleMobFluid(a.mobTarget.health.BodyBounds).kind == "water");
        // Swimming requires body, eyes and target all in water; otherwise the walking branch runs.
        a.DrownedSwimming = currentlyInWater && EyeInWater(a) && targetInWater;
        Vector3 request = Vector3.zero;
        // Only a trident enables the ranged path; fishing-rod holders fight in melee.
        bool rangedTrident = a.WildlifeWeapon != null && !a.WildlifeWeapon.IsEmpty && a.WildlifeWeapon.id == "minecraft:trident";
        a.DrownedThrowing = hasTarget && rangedTrident;
        if (hasTarget) {
            Vector3 tf = RaidTargetFeet(a);
            float distanceBlocks = Vector3.Distance(feet, tf) / s;
            if (rangedTrident) {
                a.drownedSeen = seesTarget ? a.drownedSeen + 1 : 0;
                // Keeps approaching while farther than 10 blocks or until the target has been seen
                // for 5 consecutive ticks.
                if (distanceBlocks > 10f || a.drownedSeen < 5) request = Direction(a, tf);
                // drownedRanged is -1 without a target, so the first tick with one reaches -2 and
                // is reset to 40. If the target is unseen when the count hits 0, the next tick
                // goes below zero and restarts the 40-tick wait.
                if (--a.drownedRanged == 0) {
                    if (seesTarget) {
                        Vector3 origin = feet + Vector3.up * (SimpleMobEyeHeight(a) - .1f) * s;
                        float targetHeight = a.HasPlayerTarget ? (float)motor.Simulation.Height : a.mobTarget.Height;
                        Vector3 toward = tf + Vector3.up * targetHeight * s / 3f - origin;
                        // Aims a third of the target's height above its feet, lifted by 20% of the
                        // horizontal distance to arc the throw. Spread is 14 minus 4 per
                        // difficulty level: difficulty 2 gives 6.
                        toward.y += new Vector2(toward.x, toward.z).magnitude * 0.2f;
                        combat.LaunchMobPotion(a.health, a.WildlifeWeapon, new Ray(origin, toward.normalized), 1.6f, 14 - (int)stats.difficulty * 4);
                        MinecraftAudio.PlayAt("entity.drowned.shoot", feet, pitch: 1f / (UnityEngine.Random.value * .4f + .8f));
                        a.WildlifeSwingTicks = 6;
                        a.drownedRanged = 40;
                    }
                } else if (a.drownedRanged < 0) a.drownedRanged = 40;
            } else {
                request = Direction(a, tf);
                // Melee reach widens the body box by 0.6 block per side horizontally only; a hit
                // starts a 20-tick cooldown.
                Bounds meleeSpace = a.health.BodyBounds; meleeSpace.Expand(new Vector3(1.2f, 0f, 1.2f) * s);
                if (a.attackCooldown <= 0 && seesTarget && meleeSpace.Intersects(a.HasPlayerTarget ? PlayerBounds() : a.mobTarget.health.BodyBounds)) {
                    a.attackCooldown = 20;
                    a.WildlifeSwingTicks = 6;
                    if (a.HasPlayerTarget) { if (combat.ReceiveNpcAttack(a.health, 3f)) AfterSimpleMobMelee(a); }
                    else {
                        var victim = a.mobTarget.health;
                        if (victim.DamageByType(3f, feet, "minecraft:mob_attack", false, a.health)) AfterSimpleMobMelee(a, victim);
                    }
                }
            }
            a.Goal = rangedTrident ? "drowned_trident" : "drowned_attack";
        } else {
            // Without a target, ranged state resets, a new wander point is picked every 120 ticks,
            // and movement stops within one block of it.
            a.drownedRanged = -1; a.drownedSeen = 0;
            if (a.age % 120 == 0) a.wander = RandomDestination(a);
            if ((a.wander - feet).sqrMagnitude > s * s) request = Direction(a, a.wander);
            a.Goal = "drowned_wander";
        }
        if (a.WildlifeSwingTicks > 0) --a.WildlifeSwingTicks;
        if (a.DrownedSwimming && !a.health.PhysicsOwnsMotion) {
            Vector3 vector = (RaidTargetFeet(a) - feet) / s;
            float vectorLength = vector.magnitude;
            // A target above adds a small upward nudge each tick.
            if (vector.y > 0f) a.specialVelocity.y += .002f;
            if (request.sqrMagnitude > 0f && vectorLength > 1E-6f) {
                // Swim speed eases 12.5% toward its goal per tick: from 0 toward 0.23 it is
                // 0.02875 after one tick.
                a.drownedSwimSpeed = Mathf.Lerp(a.drownedSwimSpeed, .23f * (a.IsBaby ? 1.5f : 1f) * EffectSpeed(a), .125f);
                a.specialVelocity += new Vector3(vector.x * .005f, vector.y / vectorLength * .1f, vector.z * .005f) * a.drownedSwimSpeed;
                FaceSimpleMob(a, vector); a.specialVelocity += a.health.transform.forward * .01f * a.drownedSwimSpeed;
            } else a.drownedSwimSpeed = 0f;
            MoveGhast(a);
            // After MoveGhast the velocity is scaled by 1.125 and copied into the walking fields,
            // so leaving water keeps momentum.
            a.specialVelocity *= 1.125f;
            a.vx = a.specialVelocity.x; a.vz = a.specialVelocity.z; a.vertical = a.specialVelocity.y;
        } else {
            // Airborne drowned lose 0.008 vertical speed per tick; babies walk and swim 1.5 times
            // faster.
            if (!a.grounded) a.vertical -= .008f;
            Move(a, request, .23f * (a.IsBaby ? 1.5f : 1f) * EffectSpeed(a), false);
            FaceSimpleMob(a, request);
            a.specialVelocity = new Vector3(a.vx, a.vertical, a.vz);
        }
        WildlifeAmbient(a);
        return true;
    }

    private bool PlayDrownedVoice(Actor a, string action) {
        if (a.definition.id != "minecraft:drowned") return false;
        // The "_water" suffix picks the underwater variant; pitch centres on 1.5 for babies and 1
        // otherwise, varying by up to ±0.2.
        return MinecraftAudio.PlayAt("entity.drowned." + action + (SampleMobFluid(a.health.BodyBounds).kind == "water" ? "_water" : ""), a.health.FeetPosition,
            pitch: (a.IsBaby ? 1.5f : 1f) + (UnityEngine.Random.value - UnityEngine.Random.value) * .2f);
    }

    private bool DropDrownedLoot(Actor a) {
        if (a.definition.id != "minecraft:drowned") return false;
        // Looting counts only when a player hit recently, and is read from the held item.
        int looting = a.health.RecentlyHitByPlayer ? inventory.Held.GetEnchantment("looting") : 0;
        // Rotten flesh is 0 to 2 plus floor(random*looting + 0.5); with looting 3 the bonus is 0
        // to 3.
        Drop(a, "rotten_flesh", UnityEngine.Random.Range(0, 3) + Mathf.FloorToInt(UnityEngine.Random.value * looting + .5f));
        if (a.health.RecentlyHitByPlayer && UnityEngine.Random.value < .11f + .02f * looting) Drop(a, "copper_ingot", 1);
        if (a.drownedShell) Drop(a, "nautilus_shell", 1);
        // Weapon drop needs a player hit: 8.5% plus 1% per looting level, with random wear below
        // the item's maximum damage.
        if (a.WildlifeWeapon != null && a.health.RecentlyHitByPlayer && UnityEngine.Random.value < .085f + .01f * looting) {
            var weapon = a.WildlifeWeapon.Clone();
            weapon.damage = UnityEngine.Random.Range(0, Mathf.Max(1, weapon.MaxDamage));
            MinecraftDroppedItem.SpawnAt(inventory, weapon, a.health.FeetPosition, 10);
        }
        return true;
    }

    private void TrackAnimalEggs() {
        // eggListener makes repeated calls harmless; the first call subscribes and registers eggs
        // already placed.
        if (eggListener) return;
        eggListener = true;
        var world = GetComponent<MinecraftBlockWorld>();
        world.Changed += AnimalEggChanged;
        foreach (var block in world.PlacedBlocks) AnimalEggChanged(block.cell);
    }

    private void AnimalEggChanged(Vector3Int cell) {
        var block = GetComponent<MinecraftBlockWorld>().BlockAt(cell);
        // Frogspawn gets a 3600 to 11999 tick countdown, turtle eggs 0. Existing entries are kept,
        // so repeated change events do not reset a countdown.
        if (block != null && (block.blockId == "minecraft:frogspawn" || block.blockId == "minecraft:turtle_egg") && !animalEggs.ContainsKey(block))
            animalEggs[block] = block.blockId == "minecraft:frogspawn" ? UnityEngine.Random.Range(3600, 12000) : 0;
    }

    private void TickAnimalEggs() {
        if (animalEggs.Count == 0) return;
        MinecraftBlockWorld world = GetComponent<MinecraftBlockWorld>();
        var fluids = GetComponent<MinecraftFluids>();
        // Keys are copied into eggScratch so entries can be removed from animalEggs during the
        // loop.
        eggScratch.Clear();
        eggScratch.AddRange(animalEggs.Keys);
        foreach (var block in eggScratch) {
            if (block == null) { animalEggs.Remove(block); continue; }
            Vector3Int cell = block.cell;
            // A cell now holding a different block drops the stale entry.
            if (world.BlockAt(cell) != block) { animalEggs.Remove(block); continue; }
            if (block.blockId == "minecraft:frogspawn") {
                // Frogspawn needs water directly below and no fluid in its own cell, or it is
                // removed from the world.
                if (fluids.At(cell + Vector3Int.down).kind != "minecraft:water" || fluids.At(cell).kind != null) { animalEggs.Remove(block); world.RemoveForPriming(block); continue; }
                if (--animalEggs[block] <= 0) {
                    // Above 250 living actors the hatch is deferred, and is retried on each later
                    // tick.
                    if (actors.Count(x => x.health != null && !x.health.IsDead) > 250) continue;
                    world.RemoveForPriming(block); animalEggs.Remove(block);
                    MinecraftAudio.PlayAt("block.frogspawn.hatch", MinecraftBlockWorld.CellOrigin(cell));
                    int count = UnityEngine.Random.Range(2, 6);
                    // Spawns 2 to 5 persistent tadpoles, offset 0.2 to 0.8 within the cell and
                    // half a block below its origin.
                    for (int i = 0; i < count; i++) Summon("tadpole", MinecraftBlockWorld.CellOrigin(cell) + new Vector3(Mathf.Clamp(UnityEngine.Random.value, .2f, .8f), -.5f, Mathf.Clamp(UnityEngine.Random.value, .2f, .8f)) * motor.unitsPerBlock).GetComponent<MinecraftNpcHealth>().PersistenceRequired = true;
                }
                continue;
            }
            if (TrampleTurtleEgg(block)) continue;
            string support = world.BlockAt(cell + Vector3Int.down)?.blockId;
            bool sand = support == "minecraft:sand" || support == "minecraft:red_sand";
            // Both rolls must pass on sand: random_tick_speed 3 gives about 0.00073 per tick, and
            // warmth is 1 only between times 21600 and 22560, 0.002 otherwise.
            double fraction = MinecraftCommandRules.GetInt("random_tick_speed") / 4096.0;
            long time = TimeOfDayForEggs();
            float warmth = time > 21600 && time < 22560 ? 1f : .002f;
            if (!sand || UnityEngine.Random.value >= fraction || UnityEngine.Random.value >= warmth) continue;
            // Missing values parse as 0; eggs are clamped to 1-4. Hatch stages 0 and 1 crack
            // further, and stage 2 hatches.
            int.TryParse(MinecraftBlockConnections.Value(block.state, "hatch", ""), out int hatch);
            int.TryParse(MinecraftBlockConnections.Value(block.state, "eggs", ""), out int eggs);
            eggs = Mathf.Clamp(eggs, 1, 4);
            if (hatch < 2) {
                var next = new Dictionary<string, string>(block.state); next["hatch"] = (hatch + 1).ToString();
                world.UpdatePlacedState(block, next);
                MinecraftAudio.PlayAt("block.turtle_egg.crack", block.transform.position, .7f, .9f + UnityEngine.Random.value * .2f);
            } else {
                // Hatching waits while more than 252 living actors exist.
                if (actors.Count(x => x.health != null && !x.health.IsDead) > 252) continue;
                world.RemoveForPriming(block); animalEggs.Remove(block);
                MinecraftAudio.PlayAt("block.turtle_egg.hatch", MinecraftBlockWorld.CellOrigin(cell), .7f, .9f + UnityEngine.Random.value * .2f);
                for (int i = 0; i < eggs; i++) {
                    // Babies are spaced 0.2 block apart along x, and each records the egg cell as
                    // its home.
                    var turtle = Summon("turtle", MinecraftBlockWorld.CellOrigin(cell) + new Vector3(.3f + i * .2f, 0f, .3f) * motor.unitsPerBlock);
                    var actor = FindActor(turtle.GetComponent<MinecraftNpcHealth>());
                    SetBaby(actor, true); actor.turtleHome = MinecraftBlockWorld.CellOrigin(cell);
                }
            }
        }
        // Runs after every egg is processed, but not when animalEggs was empty at the top.
        foreach (var actor in actors) actor.eggWasGrounded = actor.grounded;
    }

    /// <summary>
    /// Adds one egg up to four; missing state counts as one. The enlarged collision boxes must pass
    /// CanPlace, ignoring the egg itself, before the state is updated.
    /// </summary>
    public bool StackTurtleEgg(MinecraftPlacedBlock egg) {
        if (egg == null || egg.blockId != "minecraft:turtle_egg") return false;
        int.TryParse(MinecraftBlockConnections.Value(egg.state, "eggs", ""), out int eggs);
        eggs = Mathf.Clamp(eggs, 1, 4);
        if (eggs >= 4) return false;
        var next = new Dictionary<string, string>(egg.state);
        next["eggs"] = (eggs + 1).ToString();
        var world = GetComponent<MinecraftBlockWorld>();
        if (!world.CanPlace(egg.cell, MinecraftBlockCatalog.GetCollisionBoxes(egg.blockId, next), false, egg)) return false;
        return world.UpdatePlacedState(egg, next);
    }
}
