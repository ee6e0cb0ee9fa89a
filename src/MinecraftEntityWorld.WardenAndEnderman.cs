/*
 * Runs the per-tick behaviour of two special mobs, the warden and the enderman, inside the entity
 * world. TickWarden counts down the warden's timers and decays suspect anger. It then picks one
 * behaviour per tick in a fixed priority: emerging or digging, roaring, sonic boom, fighting,
 * starting a roar, digging away, sniffing, investigating, wandering. Vibrations arrive through
 * NotifyWardenVibration, which keeps at most one pending vibration per warden, and
 * TickWardenVibration turns it into anger and a disturbance after a delay of one tick per block of
 * distance. TickEnderman handles stare detection, endermite hunting, teleporting, melee, water
 * damage and carrying blocks.
 */
using System;
using SchoolMinecraft;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    #region Warden
    void TickWarden(Actor a)
    {
        a.health.Extinguish();
        // Each countdown below stops at zero and never goes negative, so later checks for 0 mean
        // the timer has expired.
        a.WardenPoseTicks++;
        if (a.WardenAttackTicks > 0) a.WardenAttackTicks--;
        if (a.WardenTendrilTicks > 0) a.WardenTendrilTicks--;
        if (a.WardenHeartTicks > 0) a.WardenHeartTicks--;
        if (a.wardenDigCooldown > 0) a.wardenDigCooldown--;
        if (a.wardenSniffCooldown > 0) a.wardenSniffCooldown--;
        if (a.wardenDisturbanceTicks > 0) a.wardenDisturbanceTicks--;
        if (a.wardenVibrationCooldown > 0) a.wardenVibrationCooldown--;
        if (a.wardenRecentProjectile > 0) a.wardenRecentProjectile--;
        if (a.wardenTouchCooldown > 0) a.wardenTouchCooldown--;
        if (a.wardenSonicCooldown > 0) a.wardenSonicCooldown--;
        // Every 20 ticks each suspect loses one anger, and entries that reach zero or stop being
        // valid targets are dropped; walking the list backwards keeps RemoveAt from skipping the
        // entry after a removed one.
        if (a.age % 20 == 0) for (var i = a.wardenSuspects.Count - 1; i >= 0; i--)
        {
            var entry = a.wardenSuspects[i];
            if (--entry.anger <= 0 || !SpecialTargetValid(a, a.wardenSuspects[i].player, a.wardenSuspects[i].entity))
                a.wardenSuspects.RemoveAt(i);
        }
        var prime = TopWardenSuspect(a);
        // Higher anger means a faster heartbeat: anger 0 gives 40 ticks, anger 40 gives 40 -
        // floor(0.5 * 30) = 25, and anger 80 or more gives 10.
        int heartInterval = 40 - (int)Mathf.Floor(Mathf.Clamp01(a.WardenAnger / 80f) * 30);
        if (a.age % heartInterval == 0) { a.WardenHeartTicks = 10; WardenSound(a, "heartbeat", 5); }
        // Every 120 ticks a player within 20 blocks (400 is 20 squared), outside adventure mode,
        // may be given darkness.
        if (a.age % 120 == 0 && SpecialPlayerValid && !manager.isAdventure &&
            (transform.position - a.health.FeetPosition).sqrMagnitude < 400f * motor.unitsPerBlock * motor.unitsPerBlock)
        {
            var effects = GetComponent<MinecraftPlayerEffects>();
            // With no darkness entry the duration stays 0, so darkness is given; an existing
            // darkness of 200 or more is left as it is rather than cut to 260.
            int seconds = 0;
            if (effects != null)
            {
                foreach (var effect in effects.Entries)
                    if (effect.id is "darkness" or "minecraft:darkness") seconds = effect.duration;
                if (seconds >= 0 && seconds < 200) effects.Give("darkness", 260, 0);
            }
        }
        // Vibrations are processed before any pose branch so a pending one is still cleared while
        // the warden digs or emerges.
        TickWardenVibration(a);
        // While emerging or digging the warden stands still, emits dig particles for the first 90
        // ticks, and at the end of the pose either removes itself (digging) or stands up
        // (emerging).
        if (a.WardenPose is "emerging" or "digging")
        {
            SetGoal(a, a.WardenPose);
            if (a.WardenPoseTicks < 90) GetComponent<MinecraftTerrainParticles>()
                    ?.EmitWardenDigging(a.health.FeetPosition);
            if (a.WardenPoseTicks >= a.wardenPoseDuration)
            { if (a.WardenPose == "digging") { Remove(a.health); return; } SetWardenPose(a, "standing"); }
            MoveSpecialMob(a, Vector3.zero, 0);
            return;
        }
        // Touching is checked at most once per 20 ticks; the player is tested first, and NPCs only
        // if the player is not touching, with only the first overlapping NPC counted.
        if (a.wardenTouchCooldown == 0)
        {
            var body = a.health.BodyBounds;
            if (SpecialPlayerValid && body.Intersects(PlayerBounds()))
            {
                a.wardenTouchCooldown = 20;
                AddWardenAnger(a, true, null, 35, true);
                DisturbWarden(a, transform.position);
            }
            else foreach (var other in MinecraftNpcHealth.All)
                    if (SpecialTargetValid(a, false, other) && body.Intersects(other.BodyBounds))
                    { a.wardenTouchCooldown = 20; AddWardenAnger(a, false, other, 35, true); DisturbWarden(a, other.FeetPosition); break; }
        }
        // A target is dropped once it is lost or anger falls below 80; the dig cooldown is reset
        // to 1200 so losing a target does not make the warden dig away at once.
        if ((a.specialPlayerTarget || a.specialTarget != null) && (!HasSpecialTarget(a) || a.WardenAnger < 80))
        { ClearSpecialTarget(a); a.wardenDigCooldown = 1200; if (a.WardenPose == "sonic_boom") a.wardenSonicCooldown = 40; SetWardenPose(a, "standing"); }
        // The roar pose lasts 84 ticks, matching the duration set when the roar starts; the sound
        // plays at tick 25 and the fight begins at tick 84.
        if (a.WardenPose == "roaring")
        {
            SetGoal(a, "roar");
            if (a.WardenPoseTicks == 25) WardenSound(a, "roar", 3);
            Vector3? look = HasSpecialTarget(a) ? SpecialTargetFeet(a.specialPlayerTarget, a.specialTarget)
                : null;
            if (a.WardenPoseTicks >= 84 && HasSpecialTarget(a))
                StartWardenFight(a, a.specialPlayerTarget, a.specialTarget);
            MoveSpecialMob(a, Vector3.zero, 0, look);
            return;
        }
        // The sonic boom pose lasts 60 ticks, fires its blast at tick 34, and then sets a 40-tick
        // cooldown before the next one.
        if (a.WardenPose == "sonic_boom")
        {
            a.wardenDigCooldown = 1200;
            SetGoal(a, "sonic_boom");
            if (a.WardenPoseTicks == 34) FireWardenSonicBoom(a);
            if (a.WardenPoseTicks >= 60)
            { SetWardenPose(a, "standing"); a.wardenSonicCooldown = 40; }
            MoveSpecialMob(a, Vector3.zero, 0,
                HasSpecialTarget(a) ? SpecialTargetFeet(a.specialPlayerTarget, a.specialTarget)
                : null);
            return;
        }
        // While fighting, the dig cooldown is held at 1200 every tick, and a ready sonic boom
        // takes priority over melee whenever the target passes the 15 and 20 cylinder test.
        if (HasSpecialTarget(a))
        {
            a.wardenDigCooldown = 1200;
            var target = SpecialTargetFeet(a.specialPlayerTarget, a.specialTarget);
            SetGoal(a, "attack");
            if (a.wardenSonicCooldown == 0 && WithinCylinder(a.health.FeetPosition, target,
                15, 20))
            {
                SetWardenPose(a, "sonic_boom", 60);
                a.attackCooldown = 60;
                WardenSound(a, "sonic_charge", 3);
                MoveSpecialMob(a, Vector3.zero, 0, target);
                return;
            }
            if (a.attackCooldown == 0 && SpecialMeleeRange(a) &&
                Visible(a, SpecialTargetEye(a.specialPlayerTarget, a.specialTarget)))
            {
                // A melee hit deals 30 with extra knockback 1.5 and also resets the sonic cooldown
                // to 40, so frequent melee hits keep delaying the sonic boom.
                AttackSpecialTarget(a, 30, 1.5f);
                a.attackCooldown = 18; a.wardenSonicCooldown = 40;
                a.WardenAttackTicks = 10;
                WardenSound(a, "attack_impact", 10);
            }
            // The chase runs at 1.2 times the base speed.
            MoveSpecialMob(a, Direction(a, target), a.definition.speed * 1.2f, target);
            return;
        }
        // A suspect at 80 anger or more becomes the target; it gains another 20 anger and the
        // warden roars for 84 ticks before the fight starts.
        var suspect = TopWardenSuspect(a);
        if (suspect != null && suspect.anger >= 80)
        {
            SelectSpecialTarget(a, suspect.player, suspect.entity);
            AddWardenAnger(a, suspect.player, suspect.entity, 20, false);
            SetWardenPose(a, "roaring", 84);
            SetGoal(a, "roar");
            MoveSpecialMob(a, Vector3.zero, 0, SpecialTargetFeet(suspect.player, suspect.entity));
            return;
        }
        // When the dig cooldown expires, a grounded warden digs down over 100 ticks and is removed
        // at the end, while one in fluid and off the ground is removed at once.
        if (a.wardenDigCooldown == 0)
        {
            if (a.grounded || a.FluidKind != null)
            {
                if (!a.grounded) { WardenSound(a, "agitated", 5); Remove(a.health); return; }
                SetWardenPose(a, "digging", 100);
                WardenSound(a, "dig", 5);
                MoveSpecialMob(a, Vector3.zero, 0, null); return;
            }
        }
        // Sniffing lasts 84 ticks; at the end the nearest target gains 35 anger if it passes the 6
        // and 20 cylinder test, and its position becomes a disturbance only if none is active.
        if (a.WardenPose == "sniffing")
        {
            SetGoal(a, "sniff");
            if (a.WardenPoseTicks >= 84)
            {
                SetWardenPose(a, "standing");
                if (NearestWardenTarget(a, out bool player, out MinecraftNpcHealth entity))
                {
                    var feet = SpecialTargetFeet(player, entity);
                    if (WithinCylinder(a.health.FeetPosition, feet, 6, 20))
                        AddWardenAnger(a, player, entity, 35, true);
                    if (a.wardenDisturbanceTicks == 0) DisturbWarden(a, feet);
                }
            }
            MoveSpecialMob(a, Vector3.zero, 0, null);
            return;
        }
        // Wandering runs at half the base speed and investigating at 0.7; the warden stops walking
        // once it is within 2 blocks of the disturbance (4 is 2 squared).
        var destination = Vector3.zero;
        float speed = a.definition.speed * 0.5f;
        if (a.wardenDisturbanceTicks > 0)
        {
            SetGoal(a, "investigate");
            speed = a.definition.speed * 0.7f;
            if ((a.wardenDisturbance - a.health.FeetPosition).sqrMagnitude >
                4f * motor.unitsPerBlock * motor.unitsPerBlock)
                destination = Direction(a, a.wardenDisturbance);
        }
        else if (a.wardenSniffCooldown == 0 && NearestWardenTarget(a, out bool _, out MinecraftNpcHealth _))
        {
            SetWardenPose(a, "sniffing", 84);
            // The int overload of Random.Range excludes its upper bound, so the sniff cooldown is
            // 100 to 200 ticks.
            a.wardenSniffCooldown = UnityEngine.Random.Range(100, 201);
            SetGoal(a, "sniff"); WardenSound(a, "sniff", 5);
        }
        else
        {
            // Once the warden is within half a block of its wander point (0.25 is 0.5 squared) and
            // the delay has expired, it waits 30 to 60 ticks and, with a 2 in 3 chance, picks a
            // new point.
            if (a.wardenWanderDelay > 0) a.wardenWanderDelay--;
            if ((a.wander - a.health.FeetPosition).sqrMagnitude < 0.25f * motor.unitsPerBlock * motor.unitsPerBlock && a.wardenWanderDelay == 0)
            {
                a.wardenWanderDelay = UnityEngine.Random.Range(30, 61);
                if (UnityEngine.Random.Range(0, 3) < 2) a.wander = RandomDestination(a, 10);
            }
            if ((a.wander - a.health.FeetPosition).sqrMagnitude > 0.25f * motor.unitsPerBlock * motor.unitsPerBlock)
            { SetGoal(a, "wander"); destination = Direction(a, a.wander); }
            else SetGoal(a, "idle");
        }
        // While investigating, the warden faces the disturbance.
        MoveSpecialMob(a, destination, speed, a.wardenDisturbanceTicks > 0 ? a.wardenDisturbance : null);
        // Every 80 ticks there is a 50% chance of a sound picked by anger: angry at 80 or more,
        // agitated at 40 or more, otherwise ambient.
        if (a.age % 80 == 0 && UnityEngine.Random.value < 0.5f)
            WardenSound(a, a.WardenAnger >= 80 ? "angry"
                : a.WardenAnger >= 40 ? "agitated" : "ambient", 4);
    }
    /// <summary>
    /// Player targets use the shared melee check. For NPCs, Bounds.Expand grows the total size, so
    /// passing twice the reach widens each horizontal side by sqrt(2.04) - 0.6, about 0.83 blocks.
    /// A null target is never in range.
    /// </summary>
    bool SpecialMeleeRange(Actor a)
    {
        if (a.specialPlayerTarget) return WithinMeleeRange(a);
        if (a.specialTarget == null) return false;
        var bounds = a.health.BodyBounds;
        float horizontal = (Mathf.Sqrt(2.04f) - 0.6f)
            * motor.unitsPerBlock;
        bounds.Expand(new Vector3(horizontal * 2, 0, horizontal * 2));
        return bounds.Intersects(a.specialTarget.BodyBounds);
    }
    /// <summary>
    /// Each strength level adds 3 and each weakness level removes 4, and the result is clamped at
    /// zero: with strength amplifier 1 and weakness amplifier 0, 30 becomes 30 + 6 - 4 = 32.
    /// </summary>
    void AttackSpecialTarget(Actor a, float damage, float extraKnockback = 0)
    {
        damage = Mathf.Max(0, damage + 3 * (a.health.Amplifier("strength") + 1)
            - 4 * (a.health.Amplifier("weakness") + 1));
        // The push direction is flattened to the horizontal plane and normalised; half of
        // extraKnockback is passed on, with negated x and z for the player.
        var direction = SpecialTargetFeet(a.specialPlayerTarget, a.specialTarget) - a.health.FeetPosition;
        direction.y = 0; direction.Normalize();
        if (a.specialPlayerTarget)
        {
            if (combat.ReceiveNpcAttack(a.health, damage) && extraKnockback > 0
                && motor.Simulation != null)
                motor.Simulation.Knockback(extraKnockback * 0.5, -direction.x, -direction.z);
        }
        else if (a.specialTarget.DamageByType(damage, a.health.transform.position, "mob_attack", false,
            a.health) && extraKnockback > 0) a.specialTarget.Knockback(extraKnockback * 0.5, direction);
    }
    /// <summary>
    /// The target is checked again when the blast fires, because it may have moved out of the 15
    /// and 20 cylinder since the pose began.
    /// </summary>
    void FireWardenSonicBoom(Actor a)
    {
        if (!HasSpecialTarget(a) || !WithinCylinder(a.health.FeetPosition,
            SpecialTargetFeet(a.specialPlayerTarget, a.specialTarget),
            15, 20)) return;
        var from = a.health.FeetPosition + Vector3.up * 1.6f
            * motor.unitsPerBlock;
        var toward = SpecialTargetEye(a.specialPlayerTarget, a.specialTarget) - from;
        var direction = toward.normalized;
        // Particles are placed one block apart, starting one block out and running six blocks past
        // the target: at 10.4 blocks steps is 17, giving particles at 1 through 16 blocks.
        int steps = Mathf.FloorToInt(toward.magnitude / motor.unitsPerBlock) + 7;
        var effects = GetComponent<MinecraftVisualEffects>();
        for (int i = 1; i < steps; i++)
            effects?.Emit(from + direction * i * motor.unitsPerBlock, "sonic_boom", 1);
        WardenSound(a, "sonic_boom", 3);
        if (a.specialPlayerTarget)
        {
            // The death message context is recorded before the damage so a fatal blast is
            // attributed to the warden.
            MinecraftDeathMessageContext.Record("sonic_boom", a.health.DisplayName, null, null);
            bool damaged = stats.DamageByType(10f, "sonic_boom",
                a.health.transform.position, true, 0);
            // Knockback is scaled by one minus resistance, 2.5 horizontally and 0.5 vertically, so
            // full resistance cancels it; the player is pushed only when a simulation exists.
            float resistance = motor.Simulation != null ? motor.Simulation.attributes.knockbackResistance
                : inventory.KnockbackResistance;
            if (damaged && motor.Simulation != null) motor.Simulation.velocity +=
                new DVec(direction.x * 2.5 * (1 - resistance), direction.y * 0.5 * (1 - resistance),
                    direction.z * 2.5 * (1 - resistance));
        }
        else
        {
            bool damaged = a.specialTarget.DamageByType(10f, a.health.transform.position,
                "sonic_boom", false, a.health);
            float resistance = a.specialTarget.knockbackResistance;
            if (damaged) a.specialTarget.Push(new DVec(direction.x * 2.5 * (1 - resistance),
                direction.y * 0.5 * (1 - resistance), direction.z * 2.5 * (1 - resistance)));
        }
    }
    /// <summary>
    /// Accepts frequencies 1 to 15, and sneaking hides frequencies of 3 and below. Each warden that
    /// can hear hears at 0.85 of its height, ignores sources more than 16 blocks away or occluded,
    /// and keeps its pending vibration unless the new one comes from the same tick and is closer;
    /// an older pending vibration is never replaced.
    /// </summary>
    public void NotifyWardenVibration(int frequency, Vector3 position, bool player,
        bool sneaking = false, MinecraftNpcHealth source = null, bool projectile = false)
    {
        if (!active || manager == null || !manager.isMinecraftMode || manager.WorldPaused || frequency < 1
            || frequency > 15 || (sneaking && frequency <= 3)) return;
        foreach (var a in actors)
        {
            if (!IsWarden(a) || a.health == null || !a.health.IsAvailable || a.wardenVibrationCooldown > 0
                || a.WardenPose == "digging" || a.WardenPose == "emerging"
                || ((player || source != null) && !SpecialTargetValid(a, player, source))) continue;
            var feet = a.health.FeetPosition + Vector3.up * a.Height * 0.85f * motor.unitsPerBlock;
            float distance = Vector3.Distance(position, feet) / motor.unitsPerBlock;
            if (distance > 16 || WardenVibrationOccluded(position, feet)) continue;
            if (a.wardenVibration == null || (a.wardenVibration.emitted == a.age
                && a.wardenVibration.distance > distance))
                a.wardenVibration = new WardenVibration
                {
                    position = position, entity = source, player = player, projectile = projectile,
                    distance = distance, emitted = a.age, remaining = Mathf.FloorToInt(distance)
                };
        }
    }
    /// <summary>
    /// The travel particle is drawn one tick after emission. The vibration is delivered once the
    /// post-decrement of remaining reads zero, so remaining 5 is delivered six ticks after
    /// emission.
    /// </summary>
    void TickWardenVibration(Actor a)
    {
        var vibration = a.wardenVibration;
        if (vibration == null) return;
        if (vibration.emitted == a.age - 1)
            MinecraftVisualEffects.Vibration(vibration.position,
                a.health.FeetPosition + Vector3.up * a.Height * 0.85f * motor.unitsPerBlock,
                Mathf.Max(1, vibration.remaining));
        if (vibration.emitted >= a.age || vibration.remaining-- > 0) return;
        a.wardenVibration = null;
        // The vibration is consumed even during digging or emerging, but it has no effect there.
        if (a.WardenPose == "digging" || a.WardenPose == "emerging") return;
        a.wardenVibrationCooldown = 40;
        a.WardenTendrilTicks = 10; WardenSound(a, "tendril_clicks", 5);
        var angerOrigin = vibration.position;
        // A projectile vibration from a valid source within 30 blocks adds 35 anger, aimed at the
        // shooter's feet, if another projectile arrived in the last 100 ticks, and 10 otherwise;
        // the 100-tick window restarts either way.
        if (vibration.projectile)
        {
            if (SpecialTargetValid(a, vibration.player, vibration.entity)
                && (SpecialTargetFeet(vibration.player, vibration.entity) - a.health.FeetPosition)
                    .sqrMagnitude < 30 * 30
                    * motor.unitsPerBlock * motor.unitsPerBlock)
            {
                if (a.wardenRecentProjectile > 0)
                    angerOrigin = SpecialTargetFeet(vibration.player, vibration.entity);
                AddWardenAnger(a, vibration.player, vibration.entity,
                    a.wardenRecentProjectile > 0 ? 35
                        : 10, true);
            }
            a.wardenRecentProjectile = 100;
        }
        else AddWardenAnger(a, vibration.player, vibration.entity,
            35, true);
        var prime = TopWardenSuspect(a);
        // Below 80 anger the warden investigates a projectile vibration, any vibration when it has
        // no suspect, or one from its top suspect.
        if (a.WardenAnger < 80 && (vibration.projectile || prime == null
            || (prime.player == vibration.player && (prime.player
                || prime.entity == vibration.entity)))) DisturbWarden(a, angerOrigin);
    }
    /// <summary>
    /// Both ends are snapped to block centres, and the vibration counts as occluded only if all six
    /// rays, nudged slightly along plus and minus x, y and z, are blocked; one clear ray lets it
    /// through.
    /// </summary>
    bool WardenVibrationOccluded(Vector3 from, Vector3 to)
    {
        from = MinecraftBlockWorld.CellOrigin(MinecraftBlockWorld.WorldCell(from))
            + Vector3.one * motor.unitsPerBlock * 0.5f;
        to = MinecraftBlockWorld.CellOrigin(MinecraftBlockWorld.WorldCell(to))
            + Vector3.one * motor.unitsPerBlock * 0.5f;
        const float jitter = 1e-5f;
        return WardenWoolRay(from + Vector3.right * motor.unitsPerBlock * jitter, to)
            && WardenWoolRay(from - Vector3.right * motor.unitsPerBlock * jitter, to)
            && WardenWoolRay(from + Vector3.up * motor.unitsPerBlock * jitter, to)
            && WardenWoolRay(from - Vector3.up * motor.unitsPerBlock * jitter, to)
            && WardenWoolRay(from + Vector3.forward * motor.unitsPerBlock * jitter, to)
            && WardenWoolRay(from - Vector3.forward * motor.unitsPerBlock * jitter, to);
    }
    /// <summary>
    /// Walks the grid cell by cell from start to end: nextX, nextY and nextZ hold the ray fraction
    /// at which the next cell boundary is crossed on each axis. The start and end cells are tested
    /// too, and the walk gives up as clear after 128 cells.
    /// </summary>
    bool WardenWoolRay(Vector3 from, Vector3 to)
    {
        var blocks = GetComponent<MinecraftBlockWorld>();
        float unit = motor.unitsPerBlock;
        var start = from / unit; var delta = (to - from) / unit;
        var cell = Vector3Int.FloorToInt(start);
        var end = Vector3Int.FloorToInt(to / unit);
        int stepX = Math.Sign(delta.x), stepY = Math.Sign(delta.y), stepZ = Math.Sign(delta.z);
        float nextX = stepX == 0 ? float.PositiveInfinity : ((stepX > 0 ? cell.x + 1 : cell.x) - start.x) / delta.x;
        float nextY = stepY == 0 ? float.PositiveInfinity : ((stepY > 0 ? cell.y + 1 : cell.y) - start.y) / delta.y;
        float nextZ = stepZ == 0 ? float.PositiveInfinity : ((stepZ > 0 ? cell.z + 1 : cell.z) - start.z) / delta.z;
        for (int i = 0; i < 128; i++)
        {
            var block = blocks.BlockAt(cell);
            if (block != null && MinecraftBlockCatalog.HasTag(block.blockId, "occludes_vibration_signals"))
                return true;
            if (cell == end) return false;
            if (nextX <= nextY && nextX <= nextZ) { cell.x += stepX; nextX += Mathf.Abs(1 / delta.x); }
            else if (nextY <= nextZ) { cell.y += stepY; nextY += Mathf.Abs(1 / delta.y); }
            else { cell.z += stepZ; nextZ += Mathf.Abs(1 / delta.z); }
        }
        return false;
    }
    #endregion
    #region Enderman
    /// <summary>
    /// Portal particles appear every tick at a random height along the enderman's body.
    /// </summary>
    void TickEnderman(Actor a)
    {
        GetComponent<MinecraftVisualEffects>()?.Emit(a.health.FeetPosition
            + Vector3.up * UnityEngine.Random.Range(0f, a.Height) * motor.unitsPerBlock, "portal", 2);
        bool hostile = HasSpecialTarget(a);
        if (a.endermanAngerTicks > 0)
        {
            // The anger timer runs down only without a player target, so a player target is held
            // until it becomes invalid.
            if (!hostile || !a.specialPlayerTarget) a.endermanAngerTicks--;
        }
        if (!hostile || a.endermanAngerTicks == 0)
        {
            ClearSpecialTarget(a); a.EndermanCreepy = false; a.EndermanStaredAt = false;
            a.endermanTeleportTicks = 0;
        }
        // Behaviour checks run on age 1 and on every even age.
        bool behaviorTick = a.age == 1 || a.age % 2 == 0;
        bool lookingAt = IsPlayerStaringAtEnderman(a);
        float distance = Vector3.Distance(transform.position, a.health.FeetPosition) / motor.unitsPerBlock;
        if (!a.specialPlayerTarget)
        {
            // A player looking at it within 64 blocks has a 1 in 5 chance per behaviour tick to
            // start a stare of 3 behaviour ticks, after which the player becomes the target with
            // 400 to 780 ticks of anger.
            if (lookingAt && distance <= 64 && SpecialPlayerValid)
            {
                if (a.endermanPendingStare == 0 && behaviorTick && UnityEngine.Random.Range(0, 5) == 0)
                { ClearSpecialTarget(a); a.endermanPendingStare = 3; a.EndermanStaredAt = true; }
                if (a.endermanPendingStare > 0 && behaviorTick && --a.endermanPendingStare == 0)
                {
                    SelectSpecialTarget(a, true);
                    a.endermanAngerTicks = UnityEngine.Random.Range(20, 40) * 20;
                    a.EndermanCreepy = true; a.endermanTargetChanged = a.age;
                    // The stare sound plays at most once every 400 ticks.
                    if (a.age - a.endermanStareSoundAt >= 400)
                    {
                        MinecraftAudio.PlayAt("entity.enderman.stare", a.health.FeetPosition, 2.5f);
                        a.endermanStareSoundAt = a.age;
                    }
                }
            }
            else { a.endermanPendingStare = 0; a.EndermanStaredAt = false; }
            if (a.endermanPendingStare > 0) a.EndermanStaredAt = true;
        }
        // Without a target, there is a 1 in 5 chance per behaviour tick to hunt the nearest
        // visible endermite within 64 blocks, compared by squared distance.
        if (!HasSpecialTarget(a) && a.endermanPendingStare == 0 && behaviorTick
            && UnityEngine.Random.Range(0, 5) == 0)
        {
            MinecraftNpcHealth found = null; float best = 64 * 64 * motor.unitsPerBlock * motor.unitsPerBlock;
            foreach (var other in MinecraftNpcHealth.All)
            {
                if (other == null || other.EntityId != "minecraft:endermite" || !other.IsAvailable) continue;
                float score = (other.FeetPosition - a.health.FeetPosition).sqrMagnitude;
                if (score < best && Visible(a, other.HitBounds.center))
                { best = score; found = other; }
            }
            if (found != null)
            {
                SelectSpecialTarget(a, false, found);
                a.endermanAngerTicks = UnityEngine.Random.Range(20, 40) * 20;
                a.EndermanCreepy = true; a.endermanTargetChanged = a.age;
            }
        }
        Vector3 destination = Vector3.zero; float speed = 0.3f;
        Vector3? look = null;
        if (HasSpecialTarget(a))
        {
            var target = SpecialTargetFeet(a.specialPlayerTarget, a.specialTarget); look = target;
            speed = 0.45f;
            float targetDistance = Vector3.Distance(target, a.health.FeetPosition) / motor.unitsPerBlock;
            // A staring player target resets the teleport counter, and the enderman teleports away
            // when that player comes within 4 blocks.
            bool provoking = a.specialPlayerTarget && lookingAt;
            if (provoking)
            {
                a.endermanTeleportTicks = 0;
                if (behaviorTick && targetDistance < 4) TeleportEnderman(a, null);
            }
            else if (a.specialPlayerTarget && behaviorTick && targetDistance > 16
                && a.endermanTeleportTicks++ >= 15 && TeleportEnderman(a, target)) a.endermanTeleportTicks = 0;
            // While stared at within 16 blocks it stands still; otherwise it chases and hits for 7
            // with a 20-tick cooldown.
            if (provoking && targetDistance <= 16) SetGoal(a, "stared_at");
            else
            {
                SetGoal(a, "attack"); destination = Direction(a, target);
                if (a.attackCooldown == 0 && SpecialMeleeRange(a)
                    && Visible(a, SpecialTargetEye(a.specialPlayerTarget, a.specialTarget)))
                {
                    AttackSpecialTarget(a, 7f);
                    a.attackCooldown = 20;
                }
            }
            if (!Visible(a, SpecialTargetEye(a.specialPlayerTarget, a.specialTarget))) a.unseenTicks++;
            else a.unseenTicks = 0;
            // NPC targets are dropped after more than 60 ticks out of sight or beyond 64 blocks;
            // player targets are not dropped here.
            if (!a.specialPlayerTarget && (a.unseenTicks > 60 || targetDistance > 64))
            { ClearSpecialTarget(a); a.EndermanCreepy = false; }
        }
        else if (a.endermanPendingStare > 0) { SetGoal(a, "staring"); look = transform.position; }
        else
        {
            // On even ticks, once it has arrived at its wander point, the enderman picks a new one
            // with a 1 in 60 chance; it faces a player within 8 blocks unless that player is a
            // spectator.
            if (a.age % 2 == 0 && (a.wander - a.health.FeetPosition).sqrMagnitude <= 0.25f
                * motor.unitsPerBlock * motor.unitsPerBlock
                && UnityEngine.Random.Range(0, 60) == 0) a.wander = RandomDestination(a, 10);
            if ((a.wander - a.health.FeetPosition).sqrMagnitude > 0.25f * motor.unitsPerBlock
                * motor.unitsPerBlock)
            { SetGoal(a, "wander"); destination = Direction(a, a.wander); }
            else SetGoal(a, "idle");
            if (!manager.isSpectator && distance < 8) look = transform.position;
        }
        MoveSpecialMob(a, destination, speed, look);
        if (a.FluidKind == "water") DamageWetEnderman(a);
        // With mob griefing on, every even tick gives a 1 in 10 chance to take a block when
        // empty-handed and a 1 in 1000 chance to place the carried one.
        if (a.age % 2 == 0 && MinecraftCommandRules.GetBool("mob_griefing"))
        {
            if (a.EndermanCarriedBlock == null)
            { if (UnityEngine.Random.Range(0, 10) == 0) TakeEndermanBlock(a); }
            else if (UnityEngine.Random.Range(0, 1000) == 0) PlaceEndermanBlock(a);
        }
        if (a.age % 80 == 0 && UnityEngine.Random.value < 0.5f)
            Sound(a, a.EndermanCreepy ? "scream" : "ambient");
    }
    /// <summary>
    /// A carved pumpkin in slot 39 stops the stare. The check aims at a point 2.55 blocks above the
    /// feet, and the required dot product tightens with distance: above 0.975 at 1 block and above
    /// 0.9975 at 10 blocks.
    /// </summary>
    bool IsPlayerStaringAtEnderman(Actor a)
    {
        if (!SpecialPlayerValid || inventory.GetSlot(39)?.id == "minecraft:carved_pumpkin") return false;
        Vector3 start = transform.position + Vector3.up * motor.EyeHeight * motor.unitsPerBlock;
        Vector3 target = a.health.FeetPosition + Vector3.up * 2.55f * motor.unitsPerBlock;
        Vector3 toEnderman = target - start;
        float distance = toEnderman.magnitude / motor.unitsPerBlock;
        if (distance < 1e-5f) return true;
        var camera = manager.minecraftCamera != null ? manager.minecraftCamera.GetComponent<MinecraftCamera>() : null;
        // Pitch comes from the camera and yaw from the player transform, with zero pitch when no
        // camera is found.
        var look = Quaternion.Euler(camera != null ? camera.xRotation : 0, transform.eulerAngles.y, 0)
            * Vector3.forward;
        return Vector3.Dot(look.normalized, toEnderman.normalized) > 1 - 0.025f / distance
            && SpecialLineClear(start, target, a.health);
    }
    /// <summary>
    /// Any hit that is not the player's own collider and not part of an NPC blocks the line. When
    /// the hit buffer comes back full, it is doubled and the cast repeated so no hit is dropped;
    /// all layers are tested and triggers are ignored.
    /// </summary>
    bool SpecialLineClear(Vector3 from, Vector3 to, MinecraftNpcHealth ignored = null)
    {
        var delta = to - from;
        int count;
        while ((count = Physics.RaycastNonAlloc(from, delta.normalized, sightHits, delta.magnitude,
            -1, QueryTriggerInteraction.Ignore)) == sightHits.Length)
            Array.Resize(ref sightHits, sightHits.Length * 2);
        for (int i = 0; i < count; i++)
        {
            var collider = sightHits[i].collider;
            if (!motor.IsSelf(collider) && collider.GetComponentInParent<MinecraftNpcHealth>() == null)
                return false;
        }
        return true;
    }
    #endregion
}
