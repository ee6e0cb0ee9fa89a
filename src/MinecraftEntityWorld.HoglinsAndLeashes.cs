/*
 * Runs per-tick behaviour for the mobs IsHoglin accepts: conversion to minecraft:zoglin, repellent
 * avoidance, targeting, melee with a knockback throw, and their loot. It also connects leashes to
 * this world's actors, sending velocity reads and impulses either to the actor's own velocity
 * fields or to the health component's leash motion. NPCs taken off a happy ghast by a leash go
 * into leashDetachedPassengers, and TickLeashPassengers later restores and removes them. Natural
 * spawning rebuilds the school floor and ceiling bounds through CaptureNaturalSchoolVolume before
 * NaturalSchoolColumn and TryNaturalSchoolFeet read naturalSchoolFloors and naturalSchoolCeilings.
 * Throughout, transform.position serves as the player's position.
 */
using System;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    /// <summary>
    /// Returns false only when IsHoglin rejects the id, so the caller can try another handler.
    /// Every other path returns true, including mounted and converting mobs.
    /// </summary>
    private bool TickHoglin(Actor a)
    {
        if (!IsHoglin(a.definition.id)) return false;
        // Zoglins skip conversion, the repellent scan, breeding and following a parent.
        bool zoglin = a.definition.id == "minecraft:zoglin";
        if (a.hoglinAttackTicks > 0) a.hoglinAttackTicks--;
        HoglinAgeState(a);
        if (!zoglin)
        {
            // The counter persists on the actor, and immunity resets it to zero. Without immunity,
            // the pre-increment and the > 300 test make conversion happen on the 301st consecutive
            // non-immune tick.
            if (a.hoglinImmune) a.hoglinConversionTicks = 0;
            else if (++a.hoglinConversionTicks > 300)
            {
                // With 256 or more living mobs the conversion is held back.
                if (actors.Count(n => n.health != null && !n.health.IsDead) >= 256)
                    return HoglinMoveOnly(a);
                // Conversion consumes the tick even when ConvertSimpleMob returns null, so no
                // further behaviour runs for this actor.
                Actor converted = ConvertSimpleMob(a, "minecraft:zoglin");
                if (converted != null)
                {
                    converted.health.GiveEffect("nausea", 200, 0);
                    MinecraftAudio.PlayAt("entity.hoglin.converted_to_zombified",
                        converted.health.FeetPosition);
                }
                return true;
            }
        }
        // The attack and conversion counters have already advanced, so a ridden hoglin can still
        // convert. Targeting and movement stop while it is mounted.
        if (a.health.IsMounted) { a.Goal = "riding"; return true; }
        float unit = motor.unitsPerBlock;
        Vector3 feet = a.health.FeetPosition;
        // This distance to the player is in blocks, not world units, and is used for the 32-block
        // target drop and the 16-block acquisition range.
        float distanceBlocks = Vector3.Distance(feet, transform.position) / unit;
        if (a.hoglinPacified > 0) a.hoglinPacified--;
        // The sensor runs once every 20 ticks. Clearing hoglinRepellent first means a removed
        // repellent stops affecting the mob at the next scan.
        if (--a.hoglinSensorTicks <= 0)
        {
            a.hoglinSensorTicks = 20;
            a.hoglinRepellent = null;
            if (!zoglin)
            {
                // The nearest 'hoglin_repellents' block within 8 blocks on X/Z
                // and 4 on Y pacifies the hoglin.
                MinecraftBlockWorld blockWorld = GetComponent<MinecraftBlockWorld>();
                // This holds a squared distance in world units. Because the test below uses >=,
                // the first block found wins a tie.
                float nearest = float.MaxValue;
                foreach (MinecraftPlacedBlock b in blockWorld.PlacedBlocks)
                {
                    if (b == null ||
                        !MinecraftBlockCatalog.HasTag(b.blockId, "hoglin_repellents")) continue;
                    Vector3 center = MinecraftBlockWorld.CellOrigin(b.cell) +
                        Vector3.one * 0.5f * unit;
                    Vector3 delta = center - feet;
                    // The box limits are checked before distance. For example, a block 6 blocks
                    // away on X but 5 above fails the 4-block Y limit even though it is the
                    // closest.
                    if (Mathf.Abs(delta.x) > 8f * unit || Mathf.Abs(delta.z) > 8f * unit ||
                        Mathf.Abs(delta.y) > 4f * unit || delta.sqrMagnitude >= nearest) continue;
                    nearest = delta.sqrMagnitude;
                    a.hoglinRepellent = center;
                }
                if (a.hoglinRepellent.HasValue)
                {
                    a.hoglinPacified = 200;
                    ClearCompanionTarget(a);
                }
            }
        }
        // hoglinTargetTicks is set to 200 when a target is acquired. On the tick it reaches zero,
        // the companion target is cleared.
        if (a.hoglinTargetTicks > 0 && --a.hoglinTargetTicks == 0) ClearCompanionTarget(a);
        // A goal-held target does not outlive the player's reason to be one.
        if (a.HasPlayerTarget && (manager.isCreative || manager.isSpectator ||
                stats.IsDead || distanceBlocks > 32f))
            a.HasPlayerTarget = false;
        // 1024 is 32 blocks squared, the same cutoff the player target uses above.
        if (a.mobTarget != null && (a.mobTarget.health == null || !a.mobTarget.health.IsAvailable ||
            (a.mobTarget.health.FeetPosition - feet).sqrMagnitude > 1024f * unit * unit))
            a.mobTarget = null;
        // The branches run in priority order: breeding, repellent avoidance, timed retreat, then
        // attack or wander. Paths that set no direction leave the mob standing at speed 0.4.
        Vector3 direction = Vector3.zero;
        float speedMultiplier = .4f;
        bool runBlocked = false;
        if (!zoglin && AnimalBreedGoal(a, out direction))
        {
            speedMultiplier = .6f;
            ClearCompanionTarget(a);
        }
        else if (a.hoglinRepellent != null && (a.hoglinRepellent.Value - feet).sqrMagnitude
            < 64f * unit * unit)
        {
            // Avoidance only happens within 8 blocks of the repellent (64 = 8²), even though the
            // scan can find blocks further away on the X/Z limits.
            direction = CompanionAvoid(a, a.hoglinRepellent.Value);
            speedMultiplier = 1f;
        }
        else if (a.hoglinRetreatTicks > 0)
        {
            a.hoglinRetreatTicks--;
            // The threat is the player when hoglinRetreatPlayer is set, otherwise the retreat
            // target's feet while it is available, otherwise null.
            Vector3? threat = a.hoglinRetreatPlayer ? transform.position :
                a.hoglinRetreatTarget != null && a.hoglinRetreatTarget.IsAvailable ?
                a.hoglinRetreatTarget.FeetPosition : (Vector3?)null;
            // Avoidance only happens within 15 blocks of the threat (225 = 15²). Outside that
            // range the retreat ticks still run down while the mob stands still.
            if (threat.HasValue && (threat.Value - feet).sqrMagnitude < 225f * unit * unit)
            {
                direction = CompanionAvoid(a, threat.Value);
                speedMultiplier = 1.3f;
            }
        }
        else
        {
            // A new target is searched for only every 20 ticks of age, and only when there is no
            // current target, no pacification and no love timer.
            if (a.mobTarget == null && !a.HasPlayerTarget && a.hoglinPacified <= 0 &&
                a.animalLoveTicks <= 0 && a.age % 20 == 0)
            {
                // best starts at 16 blocks squared in world units, so nothing further away can be
                // chosen.
                float best = 16f * 16f * unit * unit;
                if (!manager.isCreative && !manager.isSpectator && !stats.IsDead &&
                    distanceBlocks < 16f && Visible(a, transform.position +
                    Vector3.up * motor.EyeHeight * unit))
                {
                    // The player sets best to their own squared distance, so a mob must be
                    // strictly closer to take the target. For example, with the player at 10
                    // blocks, best is 100 block², and a visible mob at 6 blocks (36) replaces the
                    // player target.
                    a.HasPlayerTarget = true; best = distanceBlocks * distanceBlocks * unit * unit;
                }
                // Only zoglins consider other mobs. They never pick another zoglin or a creeper,
                // and picking a mob drops the player target.
                if (zoglin) foreach (MinecraftNpcHealth other in MinecraftNpcHealth.All)
                {
                    if (other == null || other == a.health || !other.IsAvailable ||
                        other.EntityId == "minecraft:zoglin" || other.EntityId == "minecraft:creeper") continue;
                    float distance = (other.FeetPosition - feet).sqrMagnitude;
                    if (distance >= best || !Visible(a, other.BodyBounds.center)) continue;
                    best = distance; a.mobTarget = CompanionTarget(other); a.HasPlayerTarget = false;
                }
                if (a.HasPlayerTarget || a.mobTarget != null)
                {
                    a.hoglinTargetTicks = 200; Sound(a, "angry");
                }
            }
            if (a.HasPlayerTarget || a.mobTarget != null)
            {
                SetGoal(a, "attack");
                speedMultiplier = 1f;
                Vector3 targetPosition = a.HasPlayerTarget ? transform.position : a.mobTarget.health.FeetPosition;
                direction = Direction(a, targetPosition);
                // Once in range the mob stops moving, but it only strikes after the cooldown has
                // expired and the target is visible.
                bool inRange = a.HasPlayerTarget ? WithinMeleeRange(a) :
                    WithinCompanionMelee(a, a.mobTarget.health);
                if (inRange) direction = Vector3.zero;
                if (inRange && a.attackCooldown == 0 &&
                    Visible(a, a.HasPlayerTarget ? transform.position +
                    Vector3.up * motor.EyeHeight * unit : a.mobTarget.health.BodyBounds.center))
                {
                    a.hoglinAttackTicks = 10;
                    // hoglinAttackTicks counts down at the top of each tick. attackCooldown is 15
                    // for babies and 40 for adults.
                    a.attackCooldown = a.IsBaby ? 15 : 40;
                    Sound(a, "attack");
                    // Base 6 (baby 0.5), +3 per strength level, -4 per weakness
                    // level, never below 0.
                    float baseDamage = Mathf.Max(0f, (a.IsBaby ? 0.5f : 6f) +
                        3 * (a.health.Amplifier("strength") + 1) - 4 *
                        (a.health.Amplifier("weakness") + 1));
                    // Babies and bases below 1 use baseDamage unchanged. Otherwise Random.Range
                    // with ints excludes the maximum, so a base of 6 gives 3 plus 0 to 5, which is
                    // 3 to 8.
                    float damage = a.IsBaby || baseDamage < 1f ? baseDamage :
                        baseDamage * 0.5f + UnityEngine.Random.Range(0, (int)baseDamage);
                    // A blocked player hit still throws the player even when ReceiveNpcAttack
                    // reports no hurt. Babies never throw.
                    bool blocked = a.HasPlayerTarget && combat.IsBlocking;
                    bool hurt = a.HasPlayerTarget ?
                        combat.ReceiveNpcAttack(a.health, damage) :
                        a.mobTarget.health.DamageByType(damage, feet, "mob_attack", false, a.health);
                    if (!a.IsBaby && (hurt || blocked))
                        HoglinThrow(a, a.HasPlayerTarget ? null : a.mobTarget.health);
                }
            }
            else if (!zoglin && a.IsBaby)
            {
                // The nearest available adult minecraft:hoglin by squared distance. If there is
                // none, parent is null and parentDistance stays 0, which fails the range test.
                Actor parent = actors.Where(n => n.definition.id == "minecraft:hoglin" && !n.IsBaby &&
                    n.health != null && n.health.IsAvailable).OrderBy(n =>
                    (n.health.FeetPosition - feet).sqrMagnitude).FirstOrDefault();
                float parentDistance = parent == null ? 0f :
                    Vector3.Distance(parent.health.FeetPosition, feet) / unit;
                // Follow the nearest adult from 5 to 16 blocks away; otherwise wander.
                if (parent != null && parentDistance >= 5f && parentDistance <= 16f)
                {
                    SetGoal(a, "follow_parent"); direction = Direction(a, parent.health.FeetPosition);
                    speedMultiplier = .6f;
                }
                else direction = CompanionWander(a, a.age % 2 == 0, out runBlocked);
            }
            else direction = CompanionWander(a, a.age % 2 == 0, out runBlocked);
        }
        // Every branch reaches this single move call. runBlocked is set only by the wander
        // branches.
        CompanionMove(a, direction, speedMultiplier, runBlocked);
        // The sound group is angry while targeting, retreat while a repellent is known or a
        // non-zoglin's conversion counter is running, and ambient otherwise.
        TickCompanionAmbient(a, a.HasPlayerTarget || a.mobTarget != null ? "angry" :
            a.hoglinRepellent != null || (!zoglin && a.hoglinConversionTicks > 0) ? "retreat" : "ambient");
        return true;
    }

    /// <summary>
    /// Keeps the mob under CompanionMove with zero direction and speed while conversion is held
    /// back, and reports the tick as handled.
    /// </summary>
    private bool HoglinMoveOnly(Actor a)
    {
        CompanionMove(a, Vector3.zero, 0f, false);
        return true;
    }
    /// <summary>
    /// A null victim means the player. Knockback scales with 1 - resistance, and a resistance of 1
    /// or more cancels the throw.
    /// </summary>
    private void HoglinThrow(Actor a, MinecraftNpcHealth victim)
    {
        float resistance = victim != null ? victim.knockbackResistance : motor.attributes.knockbackResistance;
        float c = 1f - resistance;
        if (c <= 0f) return;
        Vector3 d = (victim != null ? victim.FeetPosition : transform.position) - a.health.FeetPosition;
        // The offset is flattened before normalising, so the throw is horizontal away from the
        // hoglin. Unity's Normalize leaves a near-zero vector at zero, so an overlapping target
        // gets no horizontal push.
        d.y = 0f; d.Normalize();
        // The horizontal strength is between 0.2c and 0.7c.
        float f = c * (UnityEngine.Random.value * 0.5f + 0.2f);
        d = Quaternion.AngleAxis(UnityEngine.Random.Range(-10, 11) * Mathf.Rad2Deg, Vector3.up) * d * f;
        // The vertical component is between 0 and 0.5c. The player receives the impulse through
        // the motor simulation's velocity, and only when a simulation exists.
        SchoolMinecraft.DVec impulse = new SchoolMinecraft.DVec(d.x, c * UnityEngine.Random.value * .5f, d.z);
        if (victim != null) victim.Push(impulse);
        else if (motor.Simulation != null) motor.Simulation.velocity += impulse;
    }
    /// <summary>
    /// Returns false only for non-hoglin ids. A baby hoglin drops nothing but still returns true,
    /// so the caller treats the loot as handled.
    /// </summary>
    private bool DropHoglinLoot(Actor a)
    {
        if (!IsHoglin(a.definition.id)) return false;
        // Looting counts only when the player hit the mob recently.
        int looting = a.health.RecentlyHitByPlayer ?
            inventory.Held?.GetEnchantment("looting") ?? 0 : 0;
        if (a.definition.id == "minecraft:zoglin")
        {
            // The ranges are 1 to 3 rotten flesh. The looting bonus round(random × level) adds 0
            // to the looting level; with looting 3, that is 0 to 3 more.
            Drop(a, "rotten_flesh", UnityEngine.Random.Range(1, 4) +
                Mathf.RoundToInt(UnityEngine.Random.value * looting));
        }
        else if (!a.IsBaby)
        {
            // && binds tighter than ||, so burning alone cooks the drop. The fire aspect only
            // counts when the player hit the mob recently.
            bool cooked = a.health.IsBurning || a.health.RecentlyHitByPlayer &&
                (inventory.Held?.GetEnchantment("fire_aspect") ?? 0) > 0;
            // Porkchop is 2 to 4 and leather 0 to 1, each with its own looting roll.
            Drop(a, cooked ? "cooked_porkchop" : "porkchop", UnityEngine.Random.Range(2, 5) +
                Mathf.RoundToInt(UnityEngine.Random.value * looting));
            Drop(a, "leather", UnityEngine.Random.Range(0, 2) +
                Mathf.RoundToInt(UnityEngine.Random.value * looting));
        }
        return true;
    }
    /// <summary>
    /// Takes the NPC off boats and the happy ghast. Each matching detached entry is removed,
    /// unmounted, given its stored velocity as a leash pull, and handed to leashDetachedPassengers
    /// for TickLeashPassengers to restore. The loop runs backwards so RemoveAt does not skip
    /// entries.
    /// </summary>
    public void DismountForLeash(MinecraftNpcHealth health)
    {
        if (health == null) return;
        GetComponent<MinecraftBoats>()?.DismountNpc(health);
        DismountHappyGhastNpc(health);
        for (int i = happyDetachedNpcs.Count - 1; i >= 0; i--)
            if (happyDetachedNpcs[i].passenger.npc == health)
            {
                HappyDetachedNpc detached = happyDetachedNpcs[i]; happyDetachedNpcs.RemoveAt(i);
                health.IsMounted = false;
                health.ApplyLeashPull(detached.velocity);
                leashDetachedPassengers.Add(detached.passenger);
            }
    }
    public void TickLeashPassengers()
    {
        // The loop runs backwards because entries are removed in place.
        for (int i = leashDetachedPassengers.Count - 1; i >= 0; i--)
        {
            HappyPassenger passenger = leashDetachedPassengers[i];
            MinecraftNpcHealth npc = passenger.npc;
            // A destroyed, dead or inactive NPC is restored at once without waiting for ground.
            if (npc == null || npc.IsDead || !npc.gameObject.activeInHierarchy)
            {
                RestoreHappyNpc(passenger); leashDetachedPassengers.RemoveAt(i); continue;
            }
            // Entries wait while physics owns the NPC's motion. The check runs again on the next
            // tick.
            if (npc.PhysicsOwnsMotion) continue;
            if (passenger.agent != null && passenger.agentEnabled)
            {
                UnityEngine.AI.NavMeshQueryFilter queryFilter =
                    new UnityEngine.AI.NavMeshQueryFilter
                    {
                        agentTypeID = passenger.agent.agentTypeID,
                        areaMask = passenger.agent.areaMask
                    };
                // An NPC with an enabled agent is only restored once the NavMesh has a point
                // within half a block of its feet, and that point lies within 0.12 blocks of the
                // feet in height. Otherwise the entry waits.
                if (!UnityEngine.AI.NavMesh.SamplePosition(npc.FeetPosition,
                        out UnityEngine.AI.NavMeshHit probe, motor.unitsPerBlock * .5f, queryFilter) ||
                    Mathf.Abs(probe.position.y - npc.FeetPosition.y) > motor.unitsPerBlock * .12f)
                    continue;
            }
            RestoreHappyNpc(passenger);
            npc.ReleaseLeashMotion();
            leashDetachedPassengers.RemoveAt(i);
        }
    }
    public void ClearLeashPassengers()
    {
        // Restores every entry unconditionally. RestoreHappyNpc is called even when the NPC is
        // null, and only ReleaseLeashMotion is guarded.
        foreach (HappyPassenger passenger in leashDetachedPassengers)
        {
            RestoreHappyNpc(passenger);
            if (passenger.npc != null) passenger.npc.ReleaseLeashMotion();
        }
        leashDetachedPassengers.Clear();
    }
    public SchoolMinecraft.DVec LeashVelocity(MinecraftNpcHealth health)
    {
        Actor a = FindActor(health);
        // Actors not simulated here, meaning unknown ones, native clones or those whose physics
        // owns motion, report the health component's leash velocity. ApplyLeashImpulse routes
        // writes the same way, so reads and writes use the same store.
        if (a == null || a.NativeClone != null || health.PhysicsOwnsMotion) return health.LeashMotionVelocity;
        // Flyers keep their velocity in specialVelocity. Ground actors split it into vx, vertical
        // and vz.
        return IsFlyingMob(a.definition.id)
            ? new SchoolMinecraft.DVec(a.specialVelocity.x, a.specialVelocity.y, a.specialVelocity.z)
            : new SchoolMinecraft.DVec(a.vx, a.vertical, a.vz);
    }
    public void ApplyLeashImpulse(MinecraftNpcHealth health, SchoolMinecraft.DVec impulse)
    {
        Actor a = FindActor(health);
        if (a == null || a.NativeClone != null || health.PhysicsOwnsMotion)
        {
            health.ApplyLeashPull(impulse);
            return;
        }
        // The leash pull resets the accumulated fall distance.
        a.fallDistance = 0f;
        if (IsFlyingMob(a.definition.id))
        {
            a.specialVelocity += new Vector3((float)impulse.x, (float)impulse.y, (float)impulse.z);
            // A pulled happy ghast has happyWanted cleared.
            if (a.definition.id == "minecraft:happy_ghast") a.happyWanted = false;
        }
        else { a.vx += (float)impulse.x; a.vertical += (float)impulse.y; a.vz += (float)impulse.z; }
    }
    /// <summary>
    /// The ref arguments stay unchanged whenever this returns early, so the caller's own direction
    /// and speed apply.
    /// </summary>
    private void TryLeashFollow(Actor a, ref Vector3 direction, ref float speed)
    {
        // Leashed ground mobs walk toward their holder; native clones, panicking
        // or sitting mobs, cube mobs, flyers and blazes are left alone.
        if (a == null || a.NativeClone != null || a.panicking || a.petSitting ||
            IsCubeMob(a.definition.id) || IsFlyingMob(a.definition.id) ||
            a.definition.id == "minecraft:blaze") return;
        MinecraftLeads leads = GetComponent<MinecraftLeads>();
        if (leads == null || !leads.FollowTarget(a.health, out Vector3 leashTarget,
                out bool atRest))
            return;
        // At rest, the mob stops completely rather than keeping the caller's movement.
        if (atRest)
        {
            direction = Vector3.zero;
            speed = 0f;
            return;
        }
        // Within 0.1 block of the leash target (0.01 block²), the direction is zero but the speed
        // is still set.
        direction = (leashTarget - a.health.FeetPosition).sqrMagnitude >
            .01f * motor.unitsPerBlock * motor.unitsPerBlock ?
            Direction(a, leashTarget) : Vector3.zero;
        // Speed is the definition's base speed scaled by EffectSpeed, and replaces any caller
        // multiplier.
        speed = a.definition.speed * EffectSpeed(a);
        a.Goal = "leash_follow";
    }
    public float LeashEyeHeight(MinecraftNpcHealth health)
    {
        Actor a = FindActor(health);
        // The fallback is 85% of the body bounds height, converted to blocks.
        return a != null && a.NativeClone == null
            ? SimpleMobEyeHeight(a) : health.BodyBounds.size.y / motor.unitsPerBlock * .85f;
    }
    public Vector3 LeashRenderFeet(MinecraftNpcHealth health, float alpha)
    {
        Actor a = FindActor(health);
        // Uses the visual root's position when the actor is simulated here and has one, otherwise
        // the health feet position.
        return a != null && a.NativeClone == null && a.VisualRoot != null
            ? a.VisualRoot.position : health.FeetPosition;
    }
    public float LeashRenderYaw(MinecraftNpcHealth health)
    {
        Actor a = FindActor(health);
        // Same fallback rule as LeashRenderFeet, but for yaw in degrees.
        return a != null && a.NativeClone == null && a.VisualRoot != null
            ? a.VisualRoot.eulerAngles.y : health.transform.eulerAngles.y;
    }
    public bool LeashGrounded(MinecraftNpcHealth health)
    {
        Actor a = FindActor(health);
        // Unknown actors and native clones are always reported as grounded.
        return a == null || a.NativeClone != null || a.grounded;
    }

    /// <summary>
    /// Incremented once a spawn cycle passes every cap and chance check, before a mob type and
    /// position are chosen.
    /// </summary>
    public int NaturalSpawnAttempts { get; private set; }
    /// <summary>
    /// Incremented only after TryNaturalSchoolFeet found a position and Summon was called.
    /// </summary>
    public int NaturalSpawnCount { get; private set; }

    private void TickSchoolNaturalSpawns()
    {
        GameControllerScript game = manager.GameController;
        bool hard = stats.difficulty == MinecraftPlayerStats.Difficulty.Hard;
        // Spawning needs Normal or Hard difficulty, spoopMode, an active and unpaused game, a
        // living non-spectator player and the spawn_mobs rule.
        if ((!hard && stats.difficulty != MinecraftPlayerStats.Difficulty.Normal) ||
            game == null || !game.spoopMode || game.IsLearningActive || game.IsGamePaused ||
            manager.isSpectator || stats.IsDead || !MinecraftCommandRules.GetBool("spawn_mobs"))
        {
            // Zeroing the countdown makes the next enabled tick restart the full delay rather than
            // resume the old one.
            naturalSpawnCountdown = 0; return;
        }

        // One spawn cycle every 240 ticks on Hard, 400 ticks on Normal.
        int delay = hard ? 240 : 400;
        if (naturalSpawnCountdown == 0 || naturalSpawnDifficulty != stats.difficulty)
        {
            // The timer restarts when it is unset or the difficulty changes.
            naturalSpawnDifficulty = stats.difficulty;
            naturalSpawnCountdown = delay;
            // The restart tick returns, so the first cycle after enabling or a difficulty change
            // waits the full delay.
            return;
        }
        if (--naturalSpawnCountdown > 0) return;
        // The timer is rearmed before the checks, so a failed cycle still waits a full delay.
        naturalSpawnCountdown = delay;
        int chasers = 0, living = 0;
        foreach (Actor candidate in actors)
        {
            if (candidate.health == null || candidate.health.IsDead) continue;
            living++;
            // Only available hostile actors simulated here count toward the chaser cap. Every
            // living actor counts toward the 256 cap.
            if (candidate.NativeClone == null && candidate.definition.hostile &&
                candidate.health.IsAvailable) chasers++;
        }
        // The caps are 256 living actors and 16 (Hard) or 8 (Normal) chasers. A cycle then
        // proceeds with chance 0.6 or 0.25, and only while the player is inside the school.
        if (living >= 256 || chasers >= (hard ? 16 : 8) ||
            UnityEngine.Random.value >= (hard ? .6f : .25f) ||
            motor.World == null || !NaturalPlayerInsideSchool()) return;

        NaturalSpawnAttempts++;
        // Weighted pick of Zombie, Husk, Spider, CaveSpider or Slime.
        int roll = UnityEngine.Random.Range(0, 100), kind = 0;
        while (kind < NaturalSchoolWeights.Length - 1 && roll >= NaturalSchoolWeights[kind]) roll -= NaturalSchoolWeights[kind++];
        MinecraftEntityWorld.Definition mobDefinition = GetDefinition(NaturalSchoolMobs[kind]);
        if (mobDefinition == null || !TryNaturalSchoolFeet(mobDefinition, out Vector3 spawn)) return;
        Summon(mobDefinition.id, spawn, true, "temperate");
        NaturalSpawnCount++;
    }

    // True when the player's body fits between a school floor and ceiling.
    private bool NaturalPlayerInsideSchool()
    {
        // Refreshes the floor and ceiling lists that this test and TryNaturalSchoolFeet read
        // afterwards.
        CaptureNaturalSchoolVolume();
        float unit = motor.unitsPerBlock;
        // The player's footprint is treated as 0.3 blocks to each side and 1.8 blocks tall.
        if (!NaturalSchoolColumn(transform.position, .3f * unit, 1.8f * unit,
                out float floor, out float ceiling)) return false;
        // The feet must rest on or above the floor and the head must fit under the ceiling, each
        // within a 0.01 tolerance.
        return transform.position.y >= floor - .01f &&
            transform.position.y + 1.8f * unit <= ceiling + .01f;
    }

    /// <summary>
    /// Fails at once when no floors were captured. Otherwise it tries twelve random positions and
    /// returns the first that passes every check.
    /// </summary>
    private bool TryNaturalSchoolFeet(Definition definition, out Vector3 feet)
    {
        feet = default;
        if (naturalSchoolFloors.Count == 0) return false;
        float unit = motor.unitsPerBlock;
        // half is half the mob's width in world units, and is used as its footprint extent on X
        // and Z.
        float half = definition.width * unit * .5f;
        float height = definition.height * unit;
        // Up to twelve random positions on the captured school floors.
        for (int attempt = 0; attempt < 12; attempt++)
        {
            // Each attempt picks a floor uniformly, regardless of its size.
            Bounds floor = naturalSchoolFloors[UnityEngine.Random.Range(0, naturalSchoolFloors.Count)];
            // Skip floors narrower than the mob's footprint.
            if (floor.size.x < half * 2 + .02f || floor.size.z < half * 2 + .02f) continue;
            // The 0.01 margin keeps the footprint just inside the floor's edges. Y starts at the
            // floor's centre so the column search looks at floors at or below it.
            var candidate = new Vector3(
                UnityEngine.Random.Range(floor.min.x + half + .01f, floor.max.x - half - .01f),
                floor.center.y,
                UnityEngine.Random.Range(floor.min.z + half + .01f, floor.max.z - half - .01f));
            Vector3 delta = candidate - transform.position; delta.y = 0;
            // This is a squared distance in blocks. 576 is 24² and 4096 is 64².
            float distanceSquared = delta.sqrMagnitude / (unit * unit);
            // Between 24 and 64 blocks from the player horizontally.
            if (distanceSquared < 576 || distanceSquared > 4096 ||
                !NaturalSchoolColumn(candidate, half, height, out float support, out float tunnel)) continue;
            // Stand just above the supporting floor.
            candidate.y = support + .001f;
            // Rejects the spot when the mob's top would pass the lowest covering ceiling.
            if (candidate.y + height > tunnel + .001f) continue;
            // The body must be clear and hidden from the player's view.
            if (!NaturalSchoolBodyClear(candidate, half, height) ||
                SpecialLineClear(transform.position + Vector3.up * motor.EyeHeight * unit,
                    candidate + Vector3.up * height * .8f, null)) continue;
            // Spawn points must not be in view: a clear line from the player's eye to 80% of the
            // mob's height rejects the position.
            feet = candidate; return true;
        }
        return false;
    }

    // Samples the footprint's center and quadrant centers; each needs a floor
    // below and a ceiling above, and the tightest gap must fit the height.
    private bool NaturalSchoolColumn(Vector3 candidate, float half, float height, out float floor, out float ceiling)
    {
        // Starts unbounded and is tightened by every sample, so the result is the highest support
        // and the lowest ceiling across the footprint.
        floor = float.NegativeInfinity; ceiling = float.PositiveInfinity;
        foreach (Vector2 sample in EndermanInteriorSamples)
        {
            // Sample coordinates in 0..1 map to -half..+half around the candidate. For example,
            // 0.25 becomes -0.5 × half.
            var point = candidate + new Vector3((sample.x - .5f) * 2 * half, 0, (sample.y - .5f) * 2 * half);
            float support = float.NegativeInfinity, coveringFloor = float.PositiveInfinity;
            // The support is the highest floor whose centre lies at or below the candidate's y
            // (0.01 tolerance) and whose edges contain the point (0.001 tolerance).
            foreach (Bounds floorBounds in naturalSchoolFloors) if (floorBounds.center.y <=
                candidate.y + .01f && point.x >= floorBounds.min.x - .001f &&
                point.x <= floorBounds.max.x + .001f &&
                point.z >= floorBounds.min.z - .001f &&
                point.z <= floorBounds.max.z + .001f) support = Mathf.Max(support, floorBounds.center.y);
            if (float.IsNegativeInfinity(support)) return false;
            // The ceiling is the lowest one strictly above this sample's own support that covers
            // the point.
            foreach (Bounds ceilingBounds in naturalSchoolCeilings) if (ceilingBounds.center.y > support &&
                point.x >= ceilingBounds.min.x - .001f &&
                point.x <= ceilingBounds.max.x + .001f &&
                point.z >= ceilingBounds.min.z - .001f &&
                point.z <= ceilingBounds.max.z + .001f) coveringFloor = Mathf.Min(coveringFloor, ceilingBounds.center.y);
            if (float.IsPositiveInfinity(coveringFloor)) return false;
            floor = Mathf.Max(floor, support);
            ceiling = Mathf.Min(ceiling, coveringFloor);
        }
        // For example, supports of 0 and 0.5 and ceilings of 3 and 2.8 give 2.8 − 0.5 = 2.3, which
        // fits a height of 1.8.
        return ceiling - floor >= height;
    }

    // Collects the school's flat floor and ceiling quads once, leaving out
    // placed blocks, entrances and backfaces, then rebuilds their world
    // bounds on every call.
    /// <summary>
    /// A school floor or ceiling quad: its collider, its mesh bounds and "floor" or "ceiling".
    /// </summary>
    private sealed class NaturalSchoolSurface
    {
        public MeshCollider collider;
        /// <summary>
        /// Kept in mesh space so that each capture call can rebuild world bounds from the
        /// collider's current transform.
        /// </summary>
        public Bounds local;
        public string kind;
    }
    private void CaptureNaturalSchoolVolume()
    {
        // The scan happens once. Surfaces created after the first call are never added, but moved
        // or reactivated ones are picked up by the rebuild below.
        if (!naturalSchoolBoundsCaptured)
        {
            naturalSchoolBoundsCaptured = true;
            // Including inactive objects lets surfaces that start disabled be used once they
            // become active.
            foreach (MeshCollider collider in UnityEngine.Object.FindObjectsOfType<MeshCollider>(true))
            {
                string kind = MinecraftSchoolTiles.SurfaceKind(collider.gameObject);
                // Only non-trigger floor or ceiling colliders in this scene count, with a
                // four-vertex mesh and no placed block, entrance or backface ancestor.
                if (collider.gameObject.scene == gameObject.scene && (kind == "floor" || kind == "ceiling") &&
                    !collider.isTrigger && collider.sharedMesh != null && collider.sharedMesh.vertexCount == 4 &&
                    collider.GetComponentInParent<MinecraftPlacedBlock>(true) == null &&
                    collider.GetComponentInParent<EntranceScript>(true) == null &&
                    collider.GetComponentInParent<MinecraftSchoolBackface>(true) == null)
                    naturalSchoolSurfaces.Add(new NaturalSchoolSurface { collider = collider, local = collider.sharedMesh.bounds, kind = kind });
            }
        }
        // Both lists are rebuilt on every call. Inactive or destroyed surfaces are skipped for
        // this call but kept for later calls.
        naturalSchoolFloors.Clear(); naturalSchoolCeilings.Clear();
        foreach (NaturalSchoolSurface surface in naturalSchoolSurfaces)
        {
            if (surface.collider == null || !surface.collider.gameObject.activeInHierarchy) continue;
            Transform tform = surface.collider.transform;
            Vector3 extents = surface.local.extents;
            // Each local extent axis is carried into world space. Summing the absolute components
            // gives the axis-aligned world box of the rotated mesh bounds.
            Vector3 xAxis = tform.TransformVector(new Vector3(extents.x, 0, 0));
            Vector3 yAxis = tform.TransformVector(new Vector3(0, extents.y, 0));
            Vector3 zAxis = tform.TransformVector(new Vector3(0, 0, extents.z));
            var world = new Bounds(tform.TransformPoint(surface.local.center),
                new Vector3(Mathf.Abs(xAxis.x) + Mathf.Abs(yAxis.x) + Mathf.Abs(zAxis.x),
                    Mathf.Abs(xAxis.y) + Mathf.Abs(yAxis.y) + Mathf.Abs(zAxis.y),
                    Mathf.Abs(xAxis.z) + Mathf.Abs(yAxis.z) + Mathf.Abs(zAxis.z)) * 2);
            // Keeps only horizontal surfaces with nonzero area. A tilted quad gains Y size above
            // 0.01 and is dropped.
            if (world.size.y > .01f || world.size.x < .01f || world.size.z < .01f) continue;
            if (surface.kind == "floor") naturalSchoolFloors.Add(world);
            else naturalSchoolCeilings.Add(world);
        }
    }
}
