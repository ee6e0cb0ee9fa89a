/*
 * Runs one step of behaviour for a non-player mob. TickActor first handles actors that skip normal
 * AI, then offers the actor to a chain of specialised Tick handlers, and the first one that
 * returns true owns the tick. Otherwise it picks a player target, a mob target or a passive goal,
 * turns that into a desired direction, and applies movement, facing, step vibrations and the
 * creeper fuse. Direction and SetGoal share the path cache stored on Actor (pathAge, corners,
 * pathCorner, waypoint), so changing goals or destinations forces a new NavMesh path.
 * OnMobRetaliation is a separate entry point that hands a damage source to the victim and to
 * nearby allies of the same kind as a target.
 */
using System;
using SchoolMinecraft;
using UnityEngine;
using UnityEngine.AI;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    void TickActor(Actor a)
    {
        // Any non-zero parrotShoulder skips the whole tick, including ageing and cooldowns.
        if (a.parrotShoulder != 0)
            return;
        // No-AI actors still age and drop every target, so they do not resume a stale chase when
        // AI is re-enabled; unmounted ones are still passed through Move with zero input so they
        // can settle.
        if (a.CommandNoAI)
        {
            a.age++;
            a.Goal = "no_ai";
            a.HasPlayerTarget = false;
            a.mobTarget = null;
            if (a.NativeClone != null)
            {
                a.NativeClone.SimulateTick();
            }
            else if (!a.health.IsMounted)
            {
                Move(a, Vector3.zero, 0f, false);
            }
            return;
        }
        // Native-clone actors run their own simulation; age and cooldowns are not advanced here,
        // and mounted clones are not simulated at all.
        if (a.NativeClone != null)
        {
            if (!a.health.IsMounted)
                a.NativeClone.SimulateTick();
            a.Goal = a.health.IsMounted ? "riding" : "native_school_ai";
            return;
        }
        // Powder-snow conversion is checked before ageing, so a tick spent converting does not
        // count toward age or cooldowns.
        if (TickPowderSnowConversion(a))
            return;
        a.age++;
        if (a.attackCooldown > 0) a.attackCooldown--;
        if (a.eatTicks > 0) a.eatTicks--;
        TickAge(a);
        TickAnimalLove(a);
        a.previousHealth = a.health.Health;
        // The order of this chain is a priority list: the first handler that returns true ends the
        // tick, so a mob matched by an earlier handler never reaches a later one or the generic AI
        // below.
        if (TickVillager(a) || TickCreaking(a) || TickUtilityMob(a)
            || TickAmphibian(a) || TickNautilus(a) || TickAquaticMob(a) || TickBreeze(a) || TickShulker(a) || TickPiglin(a) || TickDrowned(a) || TickPhantom(a)
            || TickRaidMob(a) || TickSchoolWildlife(a) || TickSniffer(a) || TickRideable(a) || TickWildPassive(a) || TickHoglin(a) || TickCompanion(a) || TickPassiveMob(a) || TickElementalMob(a) || TickSimpleMob(a)) return;
        if (TickEndermite(a)) return;
        if (TickHappyGhast(a)) return;
        // Mounted actors that no handler claimed simply report riding and do not steer.
        if (a.health.IsMounted) { a.Goal = "riding"; return; }
        a.body.rotation = Quaternion.identity;
        if (TickWardenEnderman(a) || TickGolem(a) || TickBoss(a)) return;
        if (a.definition.id == "minecraft:ghast") { TickGhast(a); return; }
        if (AvoidCompanionPredator(a)) return;
        float upb = motor.unitsPerBlock;
        Vector3 feet = a.health.FeetPosition;
        // The vector runs from the mob's feet to this component's transform, which the rest of the
        // method treats as the player; the distance is then converted to blocks, e.g. 20 units
        // with unitsPerBlock 2 gives 10 blocks.
        Vector3 toPlayer = transform.position - feet;
        float distance = toPlayer.magnitude / upb;
        float trackRange = IsZombieFamily(a.definition.id) ? 35f : 16f;

        // The player can only be targeted by hostile definitions, outside creative and spectator,
        // while alive and within track range (35 blocks for the zombie family, 16 otherwise).
        bool targetable = a.definition.hostile && !manager.isCreative && !manager.isSpectator && !stats.IsDead && distance <= trackRange;
        bool sees = targetable && Visible(a, transform.position + Vector3.up * motor.EyeHeight * upb);
        // Target selection runs on the first tick and then on every even age, so the unseen
        // counters below count selector ticks, not frames.
        bool selectorTick = a.age == 1 || a.age % 2 == 0;
        if (!targetable)
        {
            a.HasPlayerTarget = false;
            a.unseenTicks = 0;
        }
        else if (selectorTick)
        {
            if (a.HasPlayerTarget)
            {
                // A held target survives while visible; after more than 30 unseen selector ticks
                // (about 60 ticks) it is dropped.
                if (sees) a.unseenTicks = 0;
                else if (++a.unseenTicks > 30) a.HasPlayerTarget = false;
            }
            else if (UnityEngine.Random.Range(0, 5) == 0 && sees)
            {
                a.HasPlayerTarget = true;
                a.unseenTicks = 0;
                a.pathAge = 0;
            }
        }
        // Runs after player selection so it can clear or override mobTarget depending on whether a
        // player target now exists.
        UpdateVillagerTarget(a, selectorTick);

        Vector3 desired = Vector3.zero;
        float speedScale = 1f;
        bool strafing = false, lookAtPlayer = a.HasPlayerTarget;
        if (a.HasPlayerTarget)
        {
            SetGoal(a, "attack");
            if (IsSkeletonFamily(a.definition.id))
            {
                SkeletonGoal(a, sees, distance, toPlayer, out desired, out strafing);
            }
            else
            {
                // A creeper with a lit fuse keeps desired at zero and stands still.
                if (a.definition.id != "minecraft:creeper" || a.fuseTicks == 0) desired = Direction(a, transform.position);
                if (a.definition.id != "minecraft:creeper" && sees && WithinMeleeRange(a) && a.attackCooldown == 0)
                {
                    // Each strength level adds 3 and each weakness level subtracts 4, with
                    // amplifier + 1 as the level, clamped at 0; e.g. base 2, strength amplifier 0
                    // and weakness amplifier 1 gives 2 + 3 - 8 = -3, so 0 damage.
                    if (combat.ReceiveNpcAttack(a.health, Mathf.Max(0f, a.definition.damage + 3f * (a.health.Amplifier("strength") + 1) - 4f * (a.health.Amplifier("weakness") + 1))))
                        AfterSimpleMobMelee(a, null);
                    // The cooldown is set even when ReceiveNpcAttack returns false, so a blocked
                    // hit still costs 20 ticks.
                    a.attackCooldown = 20;
                }
                if (a.definition.id == "minecraft:creeper") speedScale = 1f;
            }
        }
        else if (a.mobTarget != null)
        {
            desired = AttackMobTarget(a, out strafing);
        }
        else
        {
            // Leaving combat clears bow and strafe state so the next fight starts from the
            // beginning of SkeletonGoal's cycle.
            a.usingBow = false;
            a.seeTime = a.bowTicks = 0;
            a.strafeTime = -1;
            desired = PassiveGoals(a, selectorTick, distance, out speedScale, out lookAtPlayer);
        }
        // eatGoalTicks only accumulates across consecutive eat_grass ticks.
        if (a.Goal != "eat_grass") a.eatGoalTicks = 0;

        if (a.definition.id == "minecraft:creeper")
        {
            // The fuse has hysteresis: it starts below 3 blocks but keeps burning out to 7 blocks
            // once lit.
            bool fuseNow = a.HasPlayerTarget && sees && (a.fuseTicks > 0 ? distance <= 7f : distance < 3f);
            if (fuseNow && a.fuseTicks == 0)
                MinecraftAudio.PlayAt("entity.creeper.primed", feet, 1f, 1f);
            // The fuse counts up while burning and back down otherwise, clamped to 0..30, so it
            // explodes after a net 30 burning ticks.
            a.fuseTicks = Mathf.Clamp(a.fuseTicks + (fuseNow ? 1 : -1), 0, 30);
            if (a.fuseTicks >= 30)
            {
                a.exploded = true;
                // The mob_griefing rule is passed to the explosion, then the creeper is killed and
                // nothing else runs this tick.
                MinecraftExplosives.Explode(feet, 3f, a.health.gameObject, MinecraftCommandRules.GetBool("mob_griefing"));
                a.health.Kill();
                return;
            }
        }
        desired.y = 0f;
        // Only vectors longer than 1 are normalised, so the shorter strafe vector (about 0.71)
        // keeps its length.
        if (desired.sqrMagnitude > 1f) desired.Normalize();
        // When physics owns the body, AI input and stored velocities are zeroed so they do not
        // fight the physics.
        if (a.health.PhysicsOwnsMotion)
        {
            desired = Vector3.zero;
            a.vertical = a.vx = a.vz = 0f;
        }
        // Strafing replaces speedScale with 0.25, and baby zombies move 1.5 times as fast.
        float speed = a.definition.speed * (a.zombieBaby ? 1.5f : 1f) * (strafing ? 0.25f : speedScale);
        // Speed levels add 20% and slowness levels remove 15%, clamped at 0; e.g. speed amplifier
        // 0 alone gives 1.2 times.
        speed *= Mathf.Max(0f, 1f + 0.2f * (a.health.Amplifier("speed") + 1) - 0.15f * (a.health.Amplifier("slowness") + 1));
        Vector3 movement = Move(a, desired, speed, strafing);
        // While strafing the mob faces its target instead of its sideways motion.
        Vector3 facing = strafing ? (a.HasPlayerTarget ? toPlayer : a.mobTarget != null ? a.mobTarget.health.FeetPosition - feet : toPlayer) : desired;
        if (a.grounded && a.FluidKind == null)
        {
            // Horizontal travel on dry ground accumulates 0.6 per block, so a step fires about
            // every 1.67 blocks walked.
            a.stepDistance += new Vector2(movement.x, movement.z).magnitude / motor.unitsPerBlock * 0.6f;
            if (a.stepDistance >= 1f)
            {
                // The remainder is kept so step spacing does not drift.
                a.stepDistance %= 1f;
                Vector3 stepFeet = a.health.FeetPosition;
                if (a.definition.id == "minecraft:endermite")
                    MinecraftAudio.PlayAt("entity.endermite.step", stepFeet, 0.15f, 1f);
                // The probe sits just below the feet so it reads the block being stood on rather
                // than the cell the feet are in.
                MinecraftPlacedBlock ground = GetComponent<MinecraftBlockWorld>().BlockAt(MinecraftBlockWorld.WorldCell(stepFeet - Vector3.up * 0.001f));
                if (ground == null || !MinecraftBlockCatalog.HasTag(ground.blockId, "dampens_vibrations"))
                    MinecraftSculk.Emit(1, stepFeet, false, false, a.health);
            }
        }
        facing.y = 0f;
        // The body turns at most 90 degrees per tick; near-zero facing leaves the rotation alone.
        if (facing.sqrMagnitude > 1e-8f) a.health.transform.rotation = Quaternion.RotateTowards(a.health.transform.rotation, Quaternion.LookRotation(facing), 90f);
        a.body.rotation = Quaternion.identity;
        // Head yaw is relative to the body, clamped to ±75 degrees and eased by at most 30 degrees
        // per tick.
        float headYaw = lookAtPlayer ? Mathf.Clamp(Mathf.DeltaAngle(a.health.transform.eulerAngles.y, Mathf.Atan2(toPlayer.x, toPlayer.z) * Mathf.Rad2Deg), -75f, 75f) : 0f;
        a.headYaw = Mathf.MoveTowardsAngle(a.headYaw, headYaw, 30f);
        if (a.definition.id == "minecraft:chicken") TickChicken(a);
        // Every 160 ticks there is a 50% chance of an ambient sound.
        if (a.age % 160 == 0 && UnityEngine.Random.value < 0.5f) Sound(a, "ambient");
    }

    /// <summary>
    /// seeTime counts consecutive seen ticks as positive and unseen ticks as negative; strafeTime
    /// is -1 when not strafing.
    /// </summary>
    void SkeletonGoal(Actor a, bool sees, float distance, Vector3 toPlayer, out Vector3 desired, out bool strafe)
    {
        // The counter restarts from zero whenever visibility flips sign.
        if (sees != a.seeTime > 0) a.seeTime = 0;
        a.seeTime += sees ? 1 : -1;
        // Strafing starts after 20 seen ticks within 15 blocks, and any break resets it to -1.
        if (distance <= 15f && a.seeTime >= 20) a.strafeTime++;
        else a.strafeTime = -1;
        // Every 20 strafing ticks each direction flag has an independent 30% chance to flip.
        if (a.strafeTime >= 20)
        {
            if (UnityEngine.Random.value < 0.3f) a.strafingClockwise = !a.strafingClockwise;
            if (UnityEngine.Random.value < 0.3f) a.strafingBackwards = !a.strafingBackwards;
            a.strafeTime = 0;
        }
        strafe = a.strafeTime >= 0;
        if (strafe)
        {
            // Squared bounds keep the skeleton between about 7.5 and 13 blocks: beyond 15·√0.75 it
            // closes in, below 7.5 it backs off.
            if (distance * distance > 15f * 15f * 0.75f) a.strafingBackwards = false;
            else if (distance * distance < 15f * 15f * 0.25f) a.strafingBackwards = true;
            Vector3 forward = new Vector3(toPlayer.x, 0f, toPlayer.z).normalized;
            // side is forward rotated 90 degrees in the horizontal plane, so the sum below always
            // has length about 0.71.
            Vector3 side = new Vector3(forward.z, 0f, -forward.x);
            desired = forward * (a.strafingBackwards ? -0.5f : 0.5f) + side * (a.strafingClockwise ? 0.5f : -0.5f);
        }
        else
        {
            desired = Direction(a, transform.position);
        }
        // Drawing takes 20 ticks and fires only if the target is seen; after more than 60 unseen
        // ticks the draw is abandoned.
        if (a.usingBow)
        {
            a.bowTicks++;
            if (!sees && a.seeTime < -60)
            {
                a.usingBow = false;
                a.bowTicks = 0;
            }
            else if (sees && a.bowTicks >= 20)
            {
                Shoot(a);
                a.usingBow = false;
                a.bowTicks = 0;
                // The interval base is 20 ticks on Hard and 40 otherwise, shaped by
                // SchoolWildlifeBowInterval.
                a.attackCooldown = SchoolWildlifeBowInterval(a, stats.difficulty == MinecraftPlayerStats.Difficulty.Hard ? 20 : 40);
            }
        }
        else if (a.attackCooldown <= 0 && a.seeTime >= -60)
        {
            a.usingBow = true;
            a.bowTicks = 0;
        }
    }

    /// <summary>
    /// Path state is reset only when the goal actually changes, so calling this every tick keeps
    /// the cached path.
    /// </summary>
    static void SetGoal(Actor a, string goal)
    {
        if (a.Goal == goal) return;
        a.Goal = goal;
        a.pathAge = 0;
        a.corners = null;
        a.pathCorner = 0;
    }

    public static bool IsTemptingFood(string entityId, string itemId)
    {
        if (itemId == null) return false;
        // Unprefixed ids are normalised, e.g. "wheat" becomes "minecraft:wheat".
        if (!itemId.StartsWith("minecraft:", StringComparison.Ordinal)) itemId = "minecraft:" + itemId;
        // Specialised food tables are checked before the plain farm animals in the switch.
        if (IsWildPassive(entityId) || entityId == "minecraft:sniffer") return WildFood(entityId, itemId);
        if (IsCompanion(entityId)) return MinecraftCompanionData.IsFood(entityId, itemId);
        if (entityId == "minecraft:hoglin") return itemId == "minecraft:crimson_fungus";
        switch (entityId)
        {
            case "minecraft:cow":
            case "minecraft:sheep":
            case "minecraft:mooshroom":
            case "minecraft:goat": return itemId == "minecraft:wheat";
            case "minecraft:pig": return itemId == "minecraft:carrot" || itemId == "minecraft:potato" || itemId == "minecraft:beetroot" || itemId == "minecraft:carrot_on_a_stick";
            case "minecraft:chicken": return itemId == "minecraft:wheat_seeds" || itemId == "minecraft:melon_seeds" || itemId == "minecraft:pumpkin_seeds" || itemId == "minecraft:beetroot_seeds" || itemId == "minecraft:torchflower_seeds" || itemId == "minecraft:pitcher_pod";
            default: return false;
        }
    }
    public static float PanicSpeed(string id) { return id == "minecraft:cow" ? 2f : (id == "minecraft:chicken" ? 1.4f : 1.25f); }
    public static float TemptSpeed(string id) { return id == "minecraft:cow" ? 1.25f : (id == "minecraft:pig" ? 1.2f : (id == "minecraft:sheep" ? 1.1f : 1f)); }
    /// <summary>
    /// Food in either the main hand or offhand counts.
    /// </summary>
    bool HoldsFood(Actor a) { return IsTemptingFood(a.definition.id, inventory.Held?.id) || IsTemptingFood(a.definition.id, inventory.Offhand?.id); }

    /// <summary>
    /// Goals are tried in priority order: start panic, continue panic, breeding, temptation,
    /// following a parent, villager retreat, sheep eating, wandering and finally idling.
    /// </summary>
    Vector3 PassiveGoals(Actor a, bool selectorTick, float playerDistance, out float speed, out bool lookAtPlayer)
    {
        speed = 1f;
        lookAtPlayer = false;
        float upb = motor.unitsPerBlock;
        Vector3 feet = a.health.FeetPosition;
        bool isAnimal = IsBreedingAnimal(a.definition.id);
        // Panic starts only for breeding animals hit within the last 40 ticks by a damage type
        // tagged panic_causes; a null damage type is treated as generic.
        if (isAnimal && !a.panicking && selectorTick && a.health.LastDamageAge <= 40)
        {
            var damageType = MinecraftDamageTypes.Get(a.health.LastDamageType ?? "generic");
            if (damageType != null && damageType.Has("panic_causes"))
            {
                a.panicking = true;
                a.wander = PanicDestination(a);
                SetGoal(a, "panic");
                speed = PanicSpeed(a.definition.id);
                return Direction(a, a.wander);
            }
        }
        if (a.panicking)
        {
            // Panic continues until the mob is within half a block of its panic destination.
            if ((a.wander - feet).sqrMagnitude > upb * upb * 0.25f)
            {
                SetGoal(a, "panic");
                speed = PanicSpeed(a.definition.id);
                return Direction(a, a.wander);
            }
            a.panicking = false;
        }
        Vector3 breedDirection;
        if (isAnimal && AnimalBreedGoal(a, out breedDirection))
        {
            speed = 1f;
            return breedDirection;
        }
        // The cooldown falls only on selector ticks, so 50 lasts about 100 ticks.
        if (selectorTick && a.temptCooldown > 0) a.temptCooldown--;
        bool tempted = isAnimal && !manager.isSpectator && !stats.IsDead && playerDistance <= 10f && HoldsFood(a);
        // Losing temptation starts a cooldown before the mob can be tempted again.
        if (a.tempting && !tempted)
        {
            a.tempting = false;
            a.temptCooldown = 50;
        }
        if (tempted && a.temptCooldown == 0) a.tempting = true;
        if (a.tempting)
        {
            SetGoal(a, "tempt");
            speed = TemptSpeed(a.definition.id);
            lookAtPlayer = true;
            // A tempted mob stops within 2.5 blocks but keeps looking at the player.
            return playerDistance < 2.5f ? Vector3.zero : Direction(a, transform.position);
        }
        if (isAnimal && a.IsBaby)
        {
            // A parent is dropped when dead, itself a baby, or outside 3 to 16 blocks, so the baby
            // only follows from a middle distance.
            if (a.parent != null && (a.parent.health == null || a.parent.health.IsDead || a.parent.IsBaby
                || Vector3.Distance(feet, a.parent.health.FeetPosition) < 3f * upb || Vector3.Distance(feet, a.parent.health.FeetPosition) > 16f * upb)) a.parent = null;
            if (a.parent == null && selectorTick)
            {
                float best = float.MaxValue;
                foreach (Actor sibling in actors)
                {
                    if (sibling == a || sibling.definition.id != a.definition.id || sibling.IsBaby || sibling.health == null || sibling.health.IsDead) continue;
                    Vector3 delta = sibling.health.FeetPosition - feet;
                    float distance = delta.sqrMagnitude;
                    // Candidates must be adults of the same id within ±8 blocks horizontally and
                    // ±4 vertically; the nearest wins.
                    if (Mathf.Abs(delta.x) > 8f * upb || Mathf.Abs(delta.z) > 8f * upb || Mathf.Abs(delta.y) > 4f * upb || distance >= best) continue;
                    best = distance;
                    a.parent = sibling;
                }
                // If the nearest adult is already within 3 blocks (squared 9), the baby does not
                // follow anyone.
                if (best < 9f * upb * upb) a.parent = null;
            }
            if (a.parent != null)
            {
                SetGoal(a, "follow_parent");
                speed = a.definition.id == "minecraft:cow" ? 1.25f : 1.1f;
                return Direction(a, a.parent.health.FeetPosition);
            }
        }
        else a.parent = null;
        Vector3 villagerRetreat;
        if (VillagerPanic(a, out villagerRetreat))
        {
            speed = 0.75f;
            return villagerRetreat;
        }
        if (SheepEat(a, selectorTick)) return Vector3.zero;   // the eat-grass pose is the action
        // Coming from any other goal resets the wander point to the feet, so an old destination is
        // not resumed.
        if (a.Goal != "wander" && a.Goal != "idle") a.wander = feet;
        // Once at its wander point, a mob picks a new one with a 1 in 60 chance per selector tick.
        if (selectorTick && (a.wander - feet).sqrMagnitude <= upb * upb * 0.25f && UnityEngine.Random.Range(0, 60) == 0)
            a.wander = RandomDestination(a, 10);
        if ((a.wander - feet).sqrMagnitude > upb * upb * 0.25f)
        {
            SetGoal(a, "wander");
            speed = a.definition.id == "minecraft:creeper" ? 0.8f : a.definition.id == "minecraft:villager" ? 0.5f : 1f;
            return Direction(a, a.wander);
        }
        SetGoal(a, "idle");
        // An idle mob looks at the player within 6 blocks unless spectating.
        lookAtPlayer = !manager.isSpectator && playerDistance < 6f;
        return Vector3.zero;
    }

    /// <summary>
    /// Tries up to ten random whole-block offsets, snapping each to the NavMesh within 2 blocks
    /// when possible; returning the feet means no safe point was found, which PassiveGoals treats
    /// as being at the destination.
    /// </summary>
    Vector3 RandomDestination(Actor a, int range = 10)
    {
        Vector3 feet = a.health.FeetPosition;
        float upb = motor.unitsPerBlock;
        for (int trial = 0; trial < 10; trial++)
        {
            Vector3 point = feet + new Vector3(UnityEngine.Random.Range(-range, range + 1), 0f, UnityEngine.Random.Range(-range, range + 1)) * upb;
            if (NavMesh.SamplePosition(point, out NavMeshHit hit, 2f * upb, NavMesh.AllAreas)) point = hit.position;
            if (SafeDestination(a, point)) return point;
        }
        return feet;
    }

    /// <summary>
    /// Returns a horizontal unit vector toward the next path corner, or zero when already there.
    /// </summary>
    Vector3 Direction(Actor a, Vector3 destination)
    {
        float upb = motor.unitsPerBlock;
        // A new path is computed every 10 calls or when the destination moves by more than one
        // block.
        if (--a.pathAge <= 0 || (destination - a.pathDestination).sqrMagnitude > upb * upb)
        {
            a.pathAge = 10;
            a.pathDestination = destination;
            // If sampling or path calculation fails, corners stays null and the mob heads straight
            // for the destination.
            a.waypoint = destination;
            a.corners = null;
            a.pathCorner = 1;   // corner 0 is our current cell.
            if (NavMesh.SamplePosition(a.health.FeetPosition, out NavMeshHit from, upb * 2f, NavMesh.AllAreas)
                && NavMesh.SamplePosition(destination, out NavMeshHit to, upb * 2f, NavMesh.AllAreas)
                && NavMesh.CalculatePath(from.position, to.position, NavMesh.AllAreas, a.path))
                a.corners = a.path.corners;
        }
        if (a.corners != null && a.corners.Length > 1)
        {
            // Corners within half a block are skipped, but the last corner is never passed.
            while (a.pathCorner < a.corners.Length - 1
                && (a.corners[a.pathCorner] - a.health.FeetPosition).sqrMagnitude < upb * upb * 0.25f) a.pathCorner++;
            a.waypoint = a.corners[Mathf.Min(a.pathCorner, a.corners.Length - 1)];
        }
        Vector3 delta = a.waypoint - a.health.FeetPosition;
        delta.y = 0f;
        // Within 0.1 units the mob stops, avoiding jitter around the waypoint.
        return delta.sqrMagnitude > 0.01f ? delta.normalized : Vector3.zero;
    }

    /// <summary>
    /// Only the zombie and skeleton families, spiders, witches and endermites react; others ignore
    /// the hit.
    /// </summary>
    public void OnMobRetaliation(MinecraftNpcHealth victim, Vector3? source, bool player,
                                 MinecraftNpcHealth attacker = null)
    {
        Actor retaliant = FindActor(victim);
        if (retaliant == null || retaliant.health.IsDead || (!IsZombieFamily(retaliant.definition.id)
            && !IsSkeletonFamily(retaliant.definition.id) && !IsSpider(retaliant.definition.id)
            && retaliant.definition.id != "minecraft:witch" && retaliant.definition.id != "minecraft:endermite")) return;
        // Without a known attacker, a living entity standing within 0.1 units of the damage source
        // is taken as the attacker.
        if (attacker == null && !player && source.HasValue)
        {
            foreach (var candidate in MinecraftNpcHealth.All)
                if (candidate != null && candidate != victim && candidate.IsAvailable
                    && (candidate.FeetPosition - source.Value).sqrMagnitude < 0.01f)
                { attacker = candidate; break; }
        }
        if (!player && (attacker == null || attacker == victim || !attacker.IsAvailable)) return;
        Actor enemy = null;
        if (!player)
        {
            enemy = FindActor(attacker);
            if (enemy == null)
            {
                // An attacker with no Actor is wrapped in a temporary Actor whose definition is
                // sized from its body bounds, so targeting code can treat it like any mob.
                Bounds b = attacker.BodyBounds;
                float upb = motor.unitsPerBlock;
                enemy = new Actor
                {
                    health = attacker,
                    definition = new Definition("native_target", attacker.DisplayName,
                        b.size.x / upb, b.size.y / upb, attacker.MaxHealth, 0f, 0f, 0f, 0, false, false) { id = attacker.EntityId, model = null }
                };
            }
        }
        SetRetaliationTarget(retaliant, enemy, player);
        // Skeletons, spiders and witches retaliate alone; the rest call allies of the same id.
        if (IsSkeletonFamily(retaliant.definition.id) || IsSpider(retaliant.definition.id) || retaliant.definition.id == "minecraft:witch") return;
        float helpRange = (IsZombieFamily(retaliant.definition.id) ? 35f : 16f) * motor.unitsPerBlock;
        foreach (Actor ally in actors)
        {
            // Only allies without any current target join, within helpRange horizontally and 10
            // blocks vertically of the victim.
            if (ally == retaliant || ally.definition.id != retaliant.definition.id || ally.health == null
                || !ally.health.IsAvailable || ally.HasPlayerTarget || ally.mobTarget != null) continue;
            Vector3 delta = ally.health.FeetPosition - victim.FeetPosition;
            if (Mathf.Abs(delta.x) > helpRange || Mathf.Abs(delta.z) > helpRange
                || Mathf.Abs(delta.y) > 10f * motor.unitsPerBlock) continue;
            SetRetaliationTarget(ally, enemy, player);
        }
    }

    /// <summary>
    /// For a player attacker enemy is null and HasPlayerTarget carries the target; mobRetaliating
    /// marks mob targets that outrank normal selection.
    /// </summary>
    static void SetRetaliationTarget(Actor a, Actor enemy, bool player)
    {
        a.mobTarget = enemy;
        a.HasPlayerTarget = player;
        a.mobRetaliating = !player;
        a.mobTargetUnseen = 0;
        a.pathAge = 0;
    }

    /// <summary>
    /// A point is accepted only if the body box there is clear, a one-block slab under it touches
    /// some collision shape, the cell and the one below hold no hazard, and the body is not in
    /// fluid.
    /// </summary>
    bool SafeDestination(Actor a, Vector3 feet)
    {
        if (motor.World == null) return false;
        float upb = motor.unitsPerBlock;
        float half = a.health.BodyBounds.extents.x;
        // The 0.002 lift keeps the floor the body stands on from counting as a collision.
        var body = new SchoolMinecraft.DBox(
            motor.ToBlocks(feet + new Vector3(-half, 0.002f, -half)),
            motor.ToBlocks(feet + new Vector3(half, a.Height * upb, half)));
        shapes.Clear();
        motor.World.GetShapes(body, shapes);
        foreach (var shape in shapes) if (body.Intersects(shape)) return false;
        var floor = new SchoolMinecraft.DBox(body.min - new SchoolMinecraft.DVec(0, 1, 0), new SchoolMinecraft.DVec(body.max.x, body.min.y, body.max.z));
        shapes.Clear();
        motor.World.GetShapes(floor, shapes);
        bool hasFloor = false;
        foreach (var shape in shapes) if (floor.Intersects(shape)) { hasFloor = true; break; }
        if (!hasFloor) return false;
        var world = GetComponent<MinecraftBlockWorld>();
        Vector3Int cell = MinecraftBlockWorld.WorldCell(feet);
        foreach (Vector3Int probe in new[] { cell, cell + Vector3Int.down })
        {
            MinecraftPlacedBlock block = world.BlockAt(probe);
            if (block == null) continue;
            string id = block.blockId;
            // The && binds tighter than the ||, so only campfires need lit to be true; the other
            // blocks always reject.
            if (id == "minecraft:lava" || id == "minecraft:fire" || id == "minecraft:soul_fire" || id == "minecraft:cactus" || id == "minecraft:magma_block"
                || id.EndsWith("campfire", StringComparison.Ordinal)
                && MinecraftBlockConnections.Value(block.state, "lit", "") == "true") return false;
        }
        return SampleMobFluid(new Bounds(feet + Vector3.up * a.Height * upb / 2f, new Vector3(half * 2f, a.Height * upb, half * 2f))).kind == null;
    }

    /// <summary>
    /// A burning mob searches for water in rings of growing Manhattan distance within ±5
    /// horizontally and ±1 vertically, so the first hit is the nearest by that measure; otherwise
    /// it picks a random point within 5 blocks.
    /// </summary>
    Vector3 PanicDestination(Actor a)
    {
        if (a.health.IsBurning)
        {
            MinecraftFluids fluids = GetComponent<MinecraftFluids>();
            Vector3Int origin = MinecraftBlockWorld.WorldCell(a.health.FeetPosition);
            if (fluids != null)
                for (int d = 0; d <= 11; d++)
                    for (int y = -1; y <= 1; y++)
                        for (int x = -5; x <= 5; x++)
                            for (int z = -5; z <= 5; z++)
                                if (Math.Abs(x) + Math.Abs(y) + Math.Abs(z) == d && fluids.At(origin + new Vector3Int(x, y, z)).kind == "minecraft:water")
                                    return MinecraftBlockWorld.CellOrigin(origin + new Vector3Int(x, y, z));
        }
        return RandomDestination(a, 5);
    }

    /// <summary>
    /// Only the zombie and skeleton families, spiders and witches keep mob targets; all other mobs
    /// have theirs cleared here.
    /// </summary>
    void UpdateVillagerTarget(Actor a, bool selectorTick)
    {
        bool zombie = IsZombieFamily(a.definition.id);
        bool skeleton = IsSkeletonFamily(a.definition.id), spider = IsSpider(a.definition.id), witch = a.definition.id == "minecraft:witch";
        if (!zombie && !skeleton && !spider && !witch) { a.mobTarget = null; return; }
        float range = (zombie ? 35f : 16f) * motor.unitsPerBlock;
        // A target that is dead, unavailable or beyond tracking range is dropped, which also ends
        // retaliation.
        if (a.mobTarget != null && ((a.mobTarget.health == null || a.mobTarget.health.IsDead || !a.mobTarget.health.IsAvailable)
            || (a.mobTarget.health.FeetPosition - a.health.FeetPosition).sqrMagnitude > range * range)) { a.mobTarget = null; a.mobRetaliating = false; }
        // Retaliation overrides the player target and lasts until more than 150 unseen selector
        // ticks.
        if (a.mobRetaliating && a.mobTarget != null)
        {
            a.HasPlayerTarget = false;
            if (selectorTick)
            {
                if (Visible(a, a.mobTarget.health.BodyBounds.center)) a.mobTargetUnseen = 0;
                else if (++a.mobTargetUnseen > 150) { a.mobTarget = null; a.mobRetaliating = false; }
            }
            return;
        }
        // A player target clears any non-retaliation mob target.
        if (a.HasPlayerTarget) { a.mobTarget = null; return; }
        if (a.mobTarget != null && a.mobTarget.definition.id == "minecraft:iron_golem" && selectorTick)
        {
            if (Visible(a, a.mobTarget.health.BodyBounds.center)) a.mobTargetUnseen = 0;
            else if (++a.mobTargetUnseen > 30) a.mobTarget = null;
        }
        // A new search needs a selector tick, no current target, a non-witch, and for spiders
        // brightness below 0.5; it then runs with a 1 in 5 chance.
        if (a.mobTarget != null || witch || !selectorTick || (spider && SpiderBrightness(a) >= 0.5f) || UnityEngine.Random.Range(0, 5) != 0) return;
        // Zombies search villagers first and iron golems only if none is found; the other kinds
        // search only golems, which must also be visible.
        for (int group = zombie ? 0 : 1; group <= 1 && a.mobTarget == null; group++)
        {
            float best = range * range;
            Bounds candidateBounds = a.health.BodyBounds;
            // Expand grows the size, so the box reaches range further on each horizontal side and
            // 4 blocks further up and down.
            candidateBounds.Expand(new Vector3(range * 2f, 8f * motor.unitsPerBlock, range * 2f));
            foreach (Actor candidate in actors)
            {
                if (candidate.definition.id != (group == 0 ? "minecraft:villager" : "minecraft:iron_golem") || candidate.health == null
                    || !candidate.health.IsAvailable || !candidateBounds.Intersects(candidate.health.BodyBounds)) continue;
                if (group == 1 && !Visible(a, candidate.health.BodyBounds.center)) continue;
                Vector3 delta = candidate.health.FeetPosition - a.health.FeetPosition;
                float distance = delta.sqrMagnitude;
                if (distance >= best) continue;
                best = distance;
                a.mobTarget = candidate;
                a.pathAge = 0;
                a.mobTargetUnseen = 0;
            }
        }
    }

    Vector3 AttackMobTarget(Actor a, out bool strafing)
    {
        strafing = false;
        SetGoal(a, "attack_mob");
        MinecraftNpcHealth target = a.mobTarget.health;
        Vector3 targetFeet = target.FeetPosition;
        if (IsSkeletonFamily(a.definition.id))
        {
            return SkeletonMobTarget(a, target, out strafing);
        }
        Bounds reach = a.health.BodyBounds;
        // The reach box grows by about 0.83 blocks (√2.04 − 0.6) on each horizontal side of the
        // attacker's body.
        float melee = (Mathf.Sqrt(2.04f) - 0.6f) * motor.unitsPerBlock;
        reach.Expand(new Vector3(melee * 2f, 0f, melee * 2f));
        // Line of sight is tested to 85% of the target's height.
        if (a.attackCooldown == 0 && reach.Intersects(target.BodyBounds) && Visible(a, targetFeet + Vector3.up * a.mobTarget.Height * 0.85f * motor.unitsPerBlock))
        {
            float damage = Mathf.Max(0f, a.definition.damage + 3f * (a.health.Amplifier("strength") + 1) - 4f * (a.health.Amplifier("weakness") + 1));
            // Follow-up effects run only when the damage is applied; the cooldown is set either
            // way.
            if (target.DamageByType(damage, a.health.FeetPosition, "mob_attack", false, a.health, 0f))
                AfterSimpleMobMelee(a, target);
            a.attackCooldown = 20;
        }
        return Direction(a, targetFeet);
    }
}
