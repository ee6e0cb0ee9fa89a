/*
 * Runs two mob behaviours on this partial MonoBehaviour world: ghast hovering, targeting and
 * fireball attacks with the shared fireball list, and goat ramming and long jumps. TickGhast
 * updates the ghast's target from distance and line of sight, counts a charge that fires through
 * SpawnFireball, picks random destinations checked by GhastCanReach, and moves through MoveGhast's
 * collision resolution. Each fireball sits in the fireballs list: TickFireballs prunes and
 * simulates it, RenderFireballs draws it, and the Find and Deflect methods pick the nearest one
 * along a ray, letting a nearer wind charge or obstacle take precedence. TickGoatSpecial advances
 * cooldowns and then runs the first matching phase: airborne jump, jump search or prepare, active
 * ram, ram preparation, target search, or jump start. TryGoatJump solves and simulates a launch
 * vector, LaunchGoatJump applies it and shrinks the collider, and RestoreGoatJumpDimensions resets
 * the collider on landing.
 */
using System;
using System.Linq;
using UnityEngine;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    // Minecraft 26.2 Ghast.tick/MoveControl: the player is tracked within 100
    // blocks and acquired with a one-in-five chance, fireballs are shot within
    // 64 blocks, destinations are random and facing is horizontal.
    private void TickGhast(Actor a)
    {
        float u = motor.unitsPerBlock;
        Vector3 feet = a.health.FeetPosition, delta = transform.position - feet;
        // Squared distance in blocks: the world-space square is divided by u squared, so 10000
        // below means 100 blocks.
        float distanceSq = delta.sqrMagnitude / (u * u);
        bool canWorld = !manager.isCreative && !manager.isSpectator && !stats.IsDead
            && distanceSq <= 10000f;
        // The raycast is skipped when canWorld is false; the target point is the player's eye
        // height above the world's transform.
        bool visible = canWorld && GhastSees(a, transform.position + Vector3.up * motor.EyeHeight * u);
        // Target state updates on tick 1 and every even tick, so more than 30 unseen updates means
        // losing the target after roughly 62 ticks without sight.
        bool timerTick = a.age == 1 || a.age % 2 == 0;
        // Captured before the update so the charge counter resets both when the target is lost and
        // on the tick it is first acquired.
        bool hadTarget = a.HasPlayerTarget;
        if (!canWorld) { a.HasPlayerTarget = false; a.unseenTicks = 0; }
        else if (timerTick)
        {
            // Acquisition needs the player within 4 blocks vertically, a 1-in-5 roll (integer
            // Range excludes 5) and clear sight.
            if (a.HasPlayerTarget)
            {
                if (visible) a.unseenTicks = 0;
                else if (++a.unseenTicks > 30) a.HasPlayerTarget = false;
            }
            else if (Mathf.Abs(delta.y) <= 4f * u && UnityEngine.Random.Range(0, 5) == 0 && visible)
            { a.HasPlayerTarget = true; a.unseenTicks = 0; }
        }
        if (!a.HasPlayerTarget || !hadTarget) a.ghastChargeTime = 0;
        // Faces the player only while targeted within 64 blocks, otherwise along current velocity;
        // y is zeroed so facing is yaw only, and near-zero vectors are skipped because
        // LookRotation needs a direction.
        Vector3 face = a.HasPlayerTarget && distanceSq < 64f * 64f ? delta : a.specialVelocity;
        face.y = 0f;
        if (face.sqrMagnitude > 0.0000000001f)
        {
            a.health.transform.rotation = Quaternion.LookRotation(face);
        }
        // Head and body are reset each tick so all facing lives on the root transform.
        a.headYaw = 0f;
        a.body.rotation = Quaternion.identity;
        if (a.HasPlayerTarget)
        {
            a.Goal = "ghast_fireball";
            // While visible in range the charge climbs: warning at 10, shot at 20, then -40, so
            // the next shot needs 60 more visible ticks; out of sight only positive values count
            // down, so the post-shot wait is held.
            if (distanceSq < 64f * 64f && visible)
            {
                a.ghastChargeTime++;
                if (a.ghastChargeTime == 10) GhastSound(a, "warn", 10f);
                if (a.ghastChargeTime == 20)
                {
                    // The fireball spawns four blocks along the view vector at
                    // mid-body height and flies toward the player's centre.
                    Vector3 view = a.health.transform.forward;
                    // Example: Height 4 gives 4 * 0.5 + 0.5 = 2.5 blocks up plus 4 blocks along
                    // the facing direction.
                    Vector3 spawn = feet + (view * 4f + Vector3.up * (a.Height * 0.5f + 0.5f)) * u;
                    Vector3 target = PlayerBounds().center;
                    MinecraftLargeFireball fireball = SpawnFireball(spawn,
                        (target - spawn).normalized, a.health);
                    // The same mid-body height as the spawn point, but without the forward offset.
                    Vector3 attacker = feet + Vector3.up * (a.Height * 0.5f + 0.5f) * u;
                    fireball.CheckLaunchPath(attacker, spawn);
                    GhastSound(a, "shoot", 10f);
                    a.ghastChargeTime = -40;
                }
            }
            else if (a.ghastChargeTime > 0) a.ghastChargeTime--;
        }
        else a.Goal = "ghast_float";
        Vector3 toward = a.ghastDestination - feet;
        // A destination is replaced when absent, within 1 block, or beyond 60 blocks; the new one
        // lies in a cube reaching 16 blocks along each axis from the feet.
        if (!a.ghastHasDestination || toward.sqrMagnitude < u * u || toward.sqrMagnitude > 60f * 60f * u * u)
        {
            a.ghastDestination = feet + new Vector3(UnityEngine.Random.value * 2f - 1f,
                UnityEngine.Random.value * 2f - 1f, UnityEngine.Random.value * 2f - 1f) * 16f * u;
            a.ghastHasDestination = true;
        }
        // Post-decrement: a duration of 0 passes the test, becomes -1, then gains 2 to 6 ticks,
        // giving 1 to 5 ticks until the next impulse.
        if (a.ghastHasDestination && a.ghastFloatDuration-- <= 0)
        {
            a.ghastFloatDuration += UnityEngine.Random.Range(0, 5) + 2;
            toward = a.ghastDestination - feet;
            // Each impulse adds 0.1 per tick toward the destination; an unreachable one is dropped
            // and re-rolled next tick.
            if (GhastCanReach(a, toward / u)) a.specialVelocity += toward.normalized * 0.1f;
            else a.ghastHasDestination = false;
        }
        MoveGhast(a);
        // The counter rises each tick, so the chance out of 1000 grows until a sound plays;
        // resetting to -80 guarantees at least 80 silent ticks.
        if (UnityEngine.Random.Range(0, 1000) < a.ghastAmbientTime++)
        {
            a.ghastAmbientTime = -80;
            GhastSound(a, "ambient", 5f);
        }
    }

    /// <summary>
    /// Sight is measured from a fixed 2.6 blocks above the feet; true when no solid block lies on
    /// the segment to target.
    /// </summary>
    private bool GhastSees(Actor a, Vector3 target)
    {
        Vector3 eye = a.health.FeetPosition + Vector3.up * 2.6f * motor.unitsPerBlock;
        Vector3 delta = target - eye;
        return !MinecraftLargeFireball.RaycastSolid(motor, new Ray(eye, delta.normalized), delta.magnitude, out _);
    }

    private void GhastSound(Actor a, string sound, float volume)
    {
        // Pitch varies by up to 0.2 either side of 1, from the difference of two uniform values.
        MinecraftAudio.PlayAt("entity.ghast." + sound, a.health.FeetPosition, volume,
            1f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f);
    }

    /// <summary>
    /// Sweeps the actor's motion box along movement, given in blocks: each world shape is grown by
    /// the box size and tested against a ray from the box centre, so a hit before the end of travel
    /// means blocked.
    /// </summary>
    private bool GhastCanReach(Actor a, Vector3 movement)
    {
        // No world means nothing is reachable; zero-length movement counts as reachable.
        if (motor.World == null) return false;
        PrepareMotion(a);
        var delta = new SchoolMinecraft.DVec(movement.x, movement.y, movement.z);
        SchoolMinecraft.DBox box = a.motionBox;
        // ghastShapes is reused between calls, so it is cleared before each query.
        ghastShapes.Clear();
        motor.World.GetShapes(box.Expand(delta), ghastShapes);
        Vector3 center = motor.ToWorld((box.min + box.max) * 0.5);
        Vector3 extents = motor.ToWorld((box.max - box.min) * 0.5);
        Vector3 travel = movement * motor.unitsPerBlock;
        float distance = travel.magnitude;
        if (distance < 0.00000001f) return true;
        var ray = new Ray(center, travel / distance);
        foreach (SchoolMinecraft.DBox shape in ghastShapes)
        {
            // Shapes already overlapping the slightly shrunk box are ignored, so a ghast touching
            // a block is not treated as stuck.
            if (box.Deflate(0.0000001).Intersects(shape)) continue;
            var bounds = new Bounds(motor.ToWorld((shape.min + shape.max) * 0.5),
                motor.ToWorld(shape.max - shape.min) + extents * 2f);
            // The small tolerance lets a move end exactly at a surface.
            if (bounds.IntersectRay(ray, out float blocked) && blocked < distance - 0.00001f) return false;
        }
        return true;
    }

    private void MoveGhast(Actor a)
    {
        // Nothing moves while the physics system owns the actor's motion.
        if (motor.World == null || a.health.PhysicsOwnsMotion) return;
        PrepareMotion(a);
        MobFluid fluid = SampleMobFluid(a.health.BodyBounds);
        a.FluidKind = fluid.kind;
        a.FluidDepth = (float)fluid.depth;
        // Fluid flow is added to the stored velocity before collision, so currents carry over
        // through drag.
        a.specialVelocity += new Vector3((float)fluid.flow.x, (float)fluid.flow.y, (float)fluid.flow.z);
        var movement = new SchoolMinecraft.DVec(a.specialVelocity.x, a.specialVelocity.y, a.specialVelocity.z);
        PowderSnowMotion(a, ref movement);
        ghastShapes.Clear();
        motor.World.GetEntityShapes(a.motionBox.Expand(movement), ghastShapes, a.health, a.fallDistance);
        SchoolMinecraft.DVec actual = SchoolMinecraft.MinecraftPhysics.Resolve(a.motionBox, movement, ghastShapes);
        // Any axis the collision resolver shortened loses its velocity component.
        if (actual.x != movement.x) a.specialVelocity.x = 0f;
        if (actual.y != movement.y) a.specialVelocity.y = 0f;
        if (actual.z != movement.z) a.specialVelocity.z = 0f;
        // Grounded only when moving down and the vertical move was cut.
        a.grounded = movement.y < 0 && actual.y != movement.y;
        // Fall distance is cleared every tick, so flight never accumulates it.
        a.fallDistance = 0f;
        a.motionPosition += actual; a.motionBox = a.motionBox.Move(actual);
        a.health.transform.position = a.lastMotionPosition = motor.ToWorld(a.motionPosition);
        // Drag per tick: 0.8 in water, 0.5 in lava, else 0.91; a 0.1 impulse in air falls below
        // the 0.003 cutoff after about 38 ticks and is then zeroed.
        a.specialVelocity *= fluid.kind == "water" ? 0.8f : fluid.kind == "lava" ? 0.5f : 0.91f;
        if (Mathf.Abs(a.specialVelocity.x) < 0.003f) a.specialVelocity.x = 0f;
        if (Mathf.Abs(a.specialVelocity.y) < 0.003f) a.specialVelocity.y = 0f;
        if (Mathf.Abs(a.specialVelocity.z) < 0.003f) a.specialVelocity.z = 0f;
    }

    /// <summary>
    /// Throws when the world is inactive, has no manager, or the manager's mode flag is off;
    /// otherwise builds the fireball under root and registers it so ticking, rendering and lookups
    /// see it.
    /// </summary>
    public MinecraftLargeFireball SpawnFireball(Vector3 feet, Vector3 direction,
        MinecraftNpcHealth owner = null, int power = 1)
    {
        Resolve();
        if (!active || manager == null || !manager.isMinecraftMode)
            throw new MinecraftCommandException("Fireballs are available only in Minecraft mode", -1);
        GameObject body = new("Minecraft fireball");
        body.transform.SetParent(root.transform, false);
        var fireball = body.AddComponent<MinecraftLargeFireball>();
        fireball.Initialize(this, manager, feet, direction, owner, power);
        fireballs.Add(fireball);
        // Calls MinecraftSculk.Emit at the spawn point with the owner.
        MinecraftSculk.Emit(3, feet, false, false, owner, true);
        return fireball;
    }

    private void TickFireballs()
    {
        // Runs backward so RemoveAt does not skip entries; destroyed or discarded fireballs are
        // pruned here rather than when they end.
        for (int i = fireballs.Count - 1; i >= 0; i--)
        {
            MinecraftLargeFireball fireball = fireballs[i];
            if (fireball == null || fireball.Discarded) fireballs.RemoveAt(i);
            else fireball.SimulateTick();
        }
    }

    private void RenderFireballs()
    {
        foreach (MinecraftLargeFireball fireball in fireballs)
            if (fireball != null && !fireball.Discarded)
                fireball.Render(motor.RenderAlpha);
    }

    private void ClearFireballs()
    {
        // Each live fireball is discarded before the list is emptied.
        foreach (MinecraftLargeFireball fireball in fireballs)
            if (fireball != null) fireball.Discard();
        fireballs.Clear();
    }

    /// <summary>
    /// True if a fireball is reachable under the melee rules or a wind charge target exists along
    /// the ray.
    /// </summary>
    public bool HasFireballTarget(Ray ray, float rangeBlocks,
        float minimumBlocks = 0, float marginBlocks = 0)
        => FindMeleeFireball(ray, rangeBlocks, minimumBlocks, marginBlocks) != null
            || MinecraftProjectile.HasWindChargeTarget(ray, rangeBlocks,
                minimumBlocks, marginBlocks);

    public bool TryDeflectFireball(Ray ray, float rangeBlocks,
        float minimumBlocks = 0, float marginBlocks = 0)
    {
        MinecraftLargeFireball fireball = FindMeleeFireball(ray, rangeBlocks,
            minimumBlocks, marginBlocks);
        // With no fireball in reach, the wind-charge deflection result is returned instead.
        if (fireball == null)
            return MinecraftProjectile.TryDeflectWindCharge(ray, rangeBlocks,
                minimumBlocks, marginBlocks);
        // A melee deflection follows the ray direction, with player credit and no owner.
        fireball.Deflect(ray.direction, true, null);
        return true;
    }

    private MinecraftLargeFireball FindMeleeFireball(Ray ray, float rangeBlocks,
        float minimumBlocks, float marginBlocks)
    {
        // Spectators, dead players and inactive worlds find nothing.
        if (!active || manager == null || manager.isSpectator || stats.IsDead) return null;
        float u = motor.unitsPerBlock;
        // Reach shrinks in turn to the first solid block, the nearest NPC past the minimum, and
        // the nearest wind charge. Example with u = 1: range 3, wall at 2.5, NPC at 1.8 gives 1.8,
        // so a fireball at 2.0 is missed.
        float maxWorld = rangeBlocks * u;
        if (MinecraftLargeFireball.RaycastSolid(motor, ray, maxWorld, out RaycastHit hit))
            maxWorld = hit.distance;
        foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All)
        {
            if (npc == null || !npc.IsAvailable) continue;
            Bounds bounds = npc.HitBounds;
            // Bounds.Expand grows total size, so doubling the margin pads each side by one margin.
            bounds.Expand(marginBlocks * 2f * u);
            if (bounds.IntersectRay(ray, out float npcDistance)
                && npcDistance >= minimumBlocks * u && npcDistance < maxWorld)
                maxWorld = npcDistance;
        }
        if (MinecraftProjectile.NearestWindCharge(ray, maxWorld,
            minimumBlocks * u, marginBlocks * u, out float charge) != null)
            maxWorld = charge;
        return FindFireball(ray, maxWorld,
            minimumBlocks * u, marginBlocks * u, out _);
    }

    /// <summary>
    /// Returns the nearest fireball whose padded bounds the ray enters within the minimum and
    /// maximum, or null; distance stays at the maximum when none is found.
    /// </summary>
    public MinecraftLargeFireball FindFireball(Ray ray,
        float maximumWorldDistance, float minimumWorldDistance,
        float marginWorld, out float distance)
    {
        distance = maximumWorldDistance;
        MinecraftLargeFireball best = null;
        foreach (MinecraftLargeFireball fireball in fireballs)
        {
            if (fireball == null || fireball.Discarded) continue;
            Bounds bounds = fireball.HitBounds;
            bounds.Expand(marginWorld * 2f);
            // A ray starting inside counts as distance 0; a miss becomes infinity and is skipped.
            float candidate = bounds.Contains(ray.origin) ? 0
                : bounds.IntersectRay(ray, out float entryDistance)
                    ? entryDistance : float.PositiveInfinity;
            // Equal distances pass, so later fireballs win ties.
            if (candidate < minimumWorldDistance || candidate > distance) continue;
            distance = candidate;
            best = fireball;
        }
        return best;
    }

    public bool TryDeflectFireballByProjectile(Ray ray, float maximumWorldDistance,
        Vector3 deflectorAim, bool playerCredit, MinecraftNpcHealth owner,
        out float distance, bool ignoreWind = false)
    {
        // Projectile hits use a fixed 0.3-block padding.
        MinecraftLargeFireball fireball = FindFireball(ray, maximumWorldDistance,
            0, 0.3f * motor.unitsPerBlock, out distance);
        if (!ignoreWind)
        {
            // Wind charges are searched only up to the fireball's distance, so a nearer charge is
            // deflected instead and distance reports it.
            MinecraftProjectile charge = MinecraftProjectile.NearestWindCharge(ray,
                distance, 0, 0.3f * motor.unitsPerBlock, out float chargeDistance);
            if (charge != null)
            {
                distance = chargeDistance;
                return charge.DeflectWindCharge(deflectorAim, playerCredit);
            }
        }
        if (fireball == null) return false;
        fireball.Deflect(deflectorAim, playerCredit, owner);
        return true;
    }

    // --- Goat ramming and long-jumping -------------------------------------

    // Goat.finishRam clears the charge and adds 600-6000 ticks of cooldown;
    // screaming goats use 100-300 ticks instead.
    private void FinishGoatRam(Actor a)
    {
        // Clearing the counters and target lets the next tick fall through to target search once
        // the cooldown reaches zero.
        a.goatPrepare = a.goatRamTicks = 0;
        a.goatEnemy = null; a.goatEnemyPlayer = false;
        a.goatRamCooldown = a.goatScreaming
            ? UnityEngine.Random.Range(100, 301) : UnityEngine.Random.Range(600, 6001);
    }

    // Goat.tick checks its horns before passive breeding and ground control:
    // a colliding Ram damages the struck living creature and stops immediately.
    private bool TickGoatSpecial(Actor a)
    {
        if (a.goatRamCooldown > 0) a.goatRamCooldown--;
        if (a.goatJumpCooldown > 0) a.goatJumpCooldown--;
        // Eases head lowering at 0.05 per tick, reaching full in 20 ticks while preparing or
        // ramming.
        a.goatHeadLower = Mathf.MoveTowards(a.goatHeadLower,
            a.goatPrepare > 0 || a.goatRamTicks > 0 ? 1f : 0f, 0.05f);
        // Cancels any jump search and returns true so no other goat logic moves the body.
        if (a.health.PhysicsOwnsMotion) { a.goatJumpPrepare = a.goatJumpSearch = 0; return true; }
        float u = motor.unitsPerBlock; Vector3 feet = a.health.FeetPosition;
        // Airborne: the stored horizontal velocity is reapplied each tick until landing or 100 air
        // ticks; then cooldown is 600 to 1200 ticks, horizontal speed drops to 10% and the
        // collider is restored.
        if (a.goatAirTicks > 0)
        {
            a.vx = a.goatJumpX; a.vz = a.goatJumpZ;
            Move(a, Vector3.zero, 0f, false);
            if (a.grounded || ++a.goatAirTicks > 100)
            {
                a.goatAirTicks = 0; a.goatJumpCooldown = UnityEngine.Random.Range(600, 1201);
                a.fallDistance = 0; a.vx *= 0.1f; a.vz *= 0.1f;
                MinecraftAudio.PlayAt("entity.goat.step", feet, 2f);
                RestoreGoatJumpDimensions(a);
            }
            return true;
        }
        // Any abort sets a 300 to 600 tick cooldown; moving more than 0.01 blocks from the
        // recorded start counts as moving.
        if (a.goatJumpSearch > 0 || a.goatJumpPrepare > 0)
        {
            // Leaving the ground, recent damage, moving or breeding aborts the jump.
            if (!a.grounded || a.health.LastDamageAge < 20
                || (feet - a.goatJumpStart).sqrMagnitude > 0.0001f * u * u
                || a.animalLoveTicks > 0)
            {
                a.goatJumpPrepare = a.goatJumpSearch = 0;
                a.goatJumpCooldown = UnityEngine.Random.Range(300, 601);
                return false;
            }
            // Holds the goat still during search and prepare.
            PassiveMove(a, Vector3.zero, 0f);
            // Prepare turns at most 30 degrees per tick toward the landing point and launches when
            // the 40-tick count set by TryGoatJump reaches zero.
            if (a.goatJumpPrepare > 0)
            {
                Vector3 toward = a.goatJumpTarget - feet;
                toward.y = 0;
                if (toward.sqrMagnitude > 0.001f)
                a.health.transform.rotation = Quaternion.RotateTowards(
                    a.health.transform.rotation, Quaternion.LookRotation(toward), 30f);
                if (--a.goatJumpPrepare == 0) LaunchGoatJump(a);
                return true;
            }
            // Search makes one jump attempt per tick for up to 20 ticks; if all fail, the cooldown
            // is set.
            a.goatJumpSearch--;
            if (TryGoatJump(a)) a.goatJumpSearch = 0;
            else if (a.goatJumpSearch == 0) a.goatJumpCooldown = UnityEngine.Random.Range(300, 601);
            return true;
        }
        if (a.goatRamTicks > 0)
        {
            Vector3 toward = a.goatRamTarget - feet; toward.y = 0;
            // A direct ram knocks the struck victim back once, with the
            // ram-derived amount along the attacker's horizontal displacement.
            bool hit = false;
            // Bounds.Expand grows total size, so each side gains 0.075 blocks.
            Bounds body = a.health.BodyBounds; body.Expand(0.15f * u);
            // Iterates a snapshot copy, not the live collection, while damage is applied; only the
            // first other non-goat NPC touched is hit.
            foreach (MinecraftNpcHealth other in MinecraftNpcHealth.All.ToArray())
            {
                if (other == null || other == a.health || !other.IsAvailable
                    || other.EntityId == "minecraft:goat" || !body.Intersects(other.BodyBounds)) continue;
                other.DamageByType(a.IsBaby ? 1 : 2, feet, "no_aggro_mob_attack", false, a.health, 0f);
                // Strength is 1 for babies or 2.5 for adults, times speed * 4.95 clamped to 0.2 to
                // 3; speed 0.2 gives 2.5 * 0.99 = 2.475.
                other.Knockback((a.IsBaby ? 1d : 2.5)
                    * Mathf.Clamp(a.definition.speed * 3f * 1.65f, 0.2f, 3f), toward);
                hit = true; break;
            }
            // The player can be struck in the same tick as an NPC; player knockback uses the
            // reversed horizontal direction.
            if (!manager.isCreative && !manager.isSpectator && !stats.IsDead && body.Intersects(PlayerBounds()))
            {
                MinecraftDeathMessageContext.Record("minecraft:no_aggro_mob_attack",
                    a.health.DisplayName, null, null);
                stats.DamageByType(a.IsBaby ? 1 : 2, "no_aggro_mob_attack", feet, true, 0f, true, false);
                motor.Simulation.Knockback((a.IsBaby ? 1d : 2.5)
                    * Mathf.Clamp(a.definition.speed * 3f * 1.65f, 0.2f, 3f), -toward.x, -toward.z);
                hit = true;
            }
            if (hit)
            {
                MinecraftAudio.PlayAt("entity." + PassiveVoiceId(a) + ".ram_impact", feet);
                FinishGoatRam(a); return true;
            }
            Vector3 oldFeet = feet;
            // The ram moves at speed 3, then checks the cell one block ahead and the one above it
            // for the snaps_goat_horn tag.
            PassiveMove(a, toward.normalized, 3f);
            MinecraftBlockWorld blockWorld = GetComponent<MinecraftBlockWorld>();
            var cell = MinecraftBlockWorld.WorldCell(feet + toward.normalized * u);
            bool snapped = MinecraftBlockCatalog.HasTag(blockWorld.BlockAt(cell)?.blockId ?? "air", "snaps_goat_horn")
                || MinecraftBlockCatalog.HasTag(blockWorld.BlockAt(cell + Vector3Int.up)?.blockId ?? "air", "snaps_goat_horn");
            // Minecraft 26.2 snaps a Ram only when movement is blocked, a past
            // tick is essentially stationary and the remaining ram ticks are
            // not yet exhausted; it does not snap merely because a wall is in
            // the travel path.
            // A baby Goat cannot wear/shed a horn; Goat.tick snaps the ram and
            // performs no hornBreak spawn, sound, or item creation.
            if (snapped && (a.health.FeetPosition - oldFeet).sqrMagnitude < 0.01f * u * u)
            {
                if (!a.IsBaby && (a.goatLeftHorn || a.goatRightHorn))
                {
                    // With both horns, each side has an even chance; with one, that one is
                    // removed.
                    bool left = a.goatLeftHorn && (!a.goatRightHorn || UnityEngine.Random.value < 0.5f);
                    if (left) a.goatLeftHorn = false; else a.goatRightHorn = false;
                    string[] names = a.goatScreaming
                        ? new[] { "admire", "call", "yearn", "dream" }
                        : new[] { "ponder", "sing", "seek", "feel" };
                    var item = new MinecraftItemStack("goat_horn", 1);
                    item.components["minecraft:instrument"] = "\"minecraft:"
                        + names[GoatHornIndex(a)] + "_goat_horn\"";
                    // The horn item drops one block above the feet; the ram ends either way, and
                    // without a snap it also ends when ticks run out or within 0.25 blocks of the
                    // target.
                    MinecraftDroppedItem.SpawnAt(inventory, item, feet + Vector3.up * u, 10);
                    MinecraftAudio.PlayAt("entity.goat.horn_break", feet);
                }
                FinishGoatRam(a);
            }
            else if (--a.goatRamTicks <= 0 || toward.sqrMagnitude < u * u * 0.0625f) FinishGoatRam(a);
            return true;
        }
        // Preparation continues only while the remembered target is valid; the player counts only
        // outside creative, spectator and death.
        if (a.goatEnemyPlayer ? !manager.isCreative && !manager.isSpectator && !stats.IsDead
            : a.goatEnemy != null && a.goatEnemy.IsAvailable)
        {
            Vector3 target = a.goatEnemyPlayer ? transform.position : a.goatEnemy.FeetPosition;
            // A target that moved more than half a block from its recorded point abandons the ram
            // with a 20-tick retry delay.
            if ((target - a.goatRamTarget).sqrMagnitude > u * u * 0.25f) { FinishGoatRam(a); a.goatRamCooldown = 20; return false; }
            // The goat first walks at 1.25 speed to within half a block of its run-up start.
            if ((a.goatRamStart - feet).sqrMagnitude > u * u * 0.25f)
            {
                PassiveMove(a, Direction(a, a.goatRamStart), 1.25f);
                return true;
            }
            PassiveMove(a, Vector3.zero, 0f);
            a.health.transform.rotation = Quaternion.LookRotation(new Vector3(target.x - feet.x, 0, target.z - feet.z));
            // Minecraft 26.2 plays the prepared-ram sound on the first
            // prepare tick, after the Goat's line-of-sight/reachability
            // target checks already passed.
            if (a.goatPrepare++ == 0)
                MinecraftAudio.PlayAt("entity." + PassiveVoiceId(a) + ".prepare_ram", feet);
            // After 20 prepare ticks the ram runs up to 200 ticks toward a point one block past
            // the target.
            if (a.goatPrepare >= 20)
            { a.goatRamTicks = 200; a.goatRamTarget = target + (target - feet).normalized * u; SetGoal(a, "ram"); }
            return true;
        }
        // Searches every 10 ticks when grounded, off cooldown and not in love.
        if (a.goatRamCooldown == 0 && a.grounded && a.animalLoveTicks <= 0 && a.age % 10 == 0)
        {
            MinecraftNpcHealth enemy = null; bool player = false; Vector3 targetPoint = Vector3.zero;
            // 256 is 16 blocks squared; the player is checked first and any strictly closer
            // visible non-goat NPC replaces it.
            float best = 256f * u * u;
            if (!manager.isCreative && !manager.isSpectator && !stats.IsDead
                && (transform.position - feet).sqrMagnitude < best && Visible(a, PlayerBounds().center))
            { player = true; best = (transform.position - feet).sqrMagnitude; targetPoint = transform.position; }
            foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All)
            {
                if (npc == null || npc == a.health || !npc.IsAvailable || npc.EntityId == "minecraft:goat"
                    || (npc.FeetPosition - feet).sqrMagnitude >= best || !Visible(a, npc.BodyBounds.center)) continue;
                enemy = npc; player = false; targetPoint = npc.FeetPosition;
                best = (targetPoint - feet).sqrMagnitude;
            }
            if (player || enemy != null)
            {
                float bestSearch = float.PositiveInfinity; Vector3 start = feet;
                // Run-up spots lie 4 to 7 blocks from the target along four axes; each must be a
                // safe destination with no solid block between it and the target, and the one
                // nearest the goat wins.
                foreach (Vector3 axis in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                    for (int d = 4; d <= 7; d++)
                    {
                        Vector3 candidate = targetPoint + axis * d * u;
                        if (!SafeDestination(a, candidate)
                            || MinecraftLargeFireball.RaycastSolid(motor,
                                new Ray(candidate + Vector3.up * 0.5f * u, targetPoint - candidate),
                                (targetPoint - candidate).magnitude, out _)) continue;
                        float score = (candidate - feet).sqrMagnitude;
                        if (score < bestSearch) { bestSearch = score; start = candidate; }
                    }
                if (!float.IsPositiveInfinity(bestSearch))
                {
                    a.goatEnemy = enemy; a.goatEnemyPlayer = player; a.goatRamTarget = targetPoint;
                    a.goatRamStart = start; a.goatPrepare = 0;
                    return true;
                }
            }
            // With no target or no valid run-up spot, the search retries in 20 ticks.
            a.goatRamCooldown = 20;
        }
        // A player within 10 blocks holding a tempting item in either hand suppresses jumping.
        bool food = (transform.position - feet).sqrMagnitude < 100f * u * u
            && (IsTemptingFood(a.definition.id, inventory.Held.id)
                || IsTemptingFood(a.definition.id, inventory.Offhand.id));
        if (a.goatJumpCooldown == 0 && a.grounded && a.animalLoveTicks <= 0
            && a.age % 10 == 0 && !food && a.health.LastDamageAge >= 20)
        {
            // Horizontal velocity is zeroed and the start position is recorded for the abort
            // check.
            a.vx = a.vz = 0; a.goatJumpSearch = 20; a.goatJumpStart = feet;
            SetGoal(a, "prepare_long_jump");
            return true;
        }
        return false;
    }

    // Minecraft 26.2 GoatLongJumpSearchGoal: find a surface up to three blocks
    // below a random point two to five blocks away horizontally and compute
    // the launch velocity directly.
    private bool TryGoatJump(Actor a)
    {
        float u = motor.unitsPerBlock; Vector3 feet = a.health.FeetPosition;
        // Integer Range excludes its upper bound: offsets run -5 to 5 horizontally and -2 to 5
        // vertically.
        Vector3 candidate = feet + new Vector3(UnityEngine.Random.Range(-5, 6),
            UnityEngine.Random.Range(-2, 6), UnityEngine.Random.Range(-5, 6)) * u;
        // Ground is looked for from one block above the candidate down 3 blocks, and the landing
        // point sits just above the hit.
        if (!MinecraftLargeFireball.RaycastSolid(motor, new Ray(candidate + Vector3.up * u,
            Vector3.down), 3f * u, out RaycastHit ground)) return false;
        candidate = ground.point + Vector3.up * 0.002f;
        Vector3 to = (candidate - feet) / u;
        float distance = new Vector2(to.x, to.z).magnitude;
        // Only landings 2 to 5 blocks away horizontally and within 5 blocks vertically qualify.
        if (distance < 2f || distance > 5f || Mathf.Abs(to.y) > 5f
            || !SafeDestination(a, candidate)) return false;
        to -= new Vector3(to.x, 0f, to.z).normalized * 0.5f;
        distance -= 0.5f;
        // Launch angle is 65, 70, 75 or 80 degrees.
        float angle = (65 + 5 * UnityEngine.Random.Range(0, 4)) * Mathf.Deg2Rad;
        // 26.2 Goat.calculateOptimalJumpVector: the horizontal distance is first
        // shortened by half a block, then the launch speed is solved for the angle.
        float denominator = 2f * Mathf.Cos(angle) * Mathf.Cos(angle)
            * (distance * Mathf.Tan(angle) - to.y);
        // Solves v squared = 0.08 d squared / (2 cos squared (d tan - h)); a non-positive
        // denominator means the landing is too high for this angle.
        if (denominator <= 0f) return false;
        // Example: d = 3, h = 0, 65 degrees gives denominator 2.298, speed 0.560, then 0.532 after
        // the 0.95 scale: 0.225 horizontal and 0.482 vertical.
        float speed = Mathf.Sqrt(0.08f * distance * distance / denominator);
        if (speed > 1.5f) return false;
        speed *= 0.95f;
        Vector3 horizontal = new Vector3(to.x, 0f, to.z).normalized;
        float solvedX = horizontal.x * speed * Mathf.Cos(angle);
        float solvedZ = horizontal.z * speed * Mathf.Cos(angle);
        float solvedY = speed * Mathf.Sin(angle);
        // Simulate the jump path and reject it if it collides on the way.
        var start = motor.ToBlocks(feet);
        // The test box is 70% of width and height, matching the collider shrink at launch.
        float baby = a.IsBaby ? 0.45f : a.definition.width;
        var box = new SchoolMinecraft.DBox(start - new SchoolMinecraft.DVec(baby * 0.35, 0, baby * 0.35),
            start + new SchoolMinecraft.DVec(baby * 0.35, a.Height * 0.7, baby * 0.35));
        bool crashed = false;
        float simulatedY = solvedY;
        // Simulates up to 60 ticks with gravity 0.08 and no drag; the jump fails if horizontal
        // motion is cut or rising motion is blocked, and it ends once falling at or below landing
        // height plus 0.05.
        for (int tick = 0; tick < 60; tick++)
        {
            var movement = new SchoolMinecraft.DVec(solvedX, simulatedY, solvedZ);
            shapes.Clear();
            motor.World.GetShapes(box.Expand(movement), shapes);
            SchoolMinecraft.DVec actual = SchoolMinecraft.MinecraftPhysics.Resolve(box, movement, shapes);
            if (actual.x != movement.x || actual.z != movement.z || simulatedY > 0 && actual.y != movement.y)
            {
                crashed = true; break;
            }
            box = box.Move(actual);
            start += actual;
            simulatedY -= 0.08f;
            if (simulatedY < 0 && start.y <= candidate.y / u + 0.05f) break;
        }
        if (crashed) return false;
        // Stores the solved velocity and target and starts a 40-tick prepare countdown.
        a.goatJumpX = solvedX; a.goatJumpZ = solvedZ; a.goatJumpY = solvedY;
        a.goatJumpTarget = candidate; a.goatJumpPrepare = 40;
        return true;
    }

    // Minecraft 26.2 Goat.jumpUpwards adds the jump-boost bonus once to the
    // precalculated optimal vector, then shrinks the hitbox and leaves the ground.
    private void LaunchGoatJump(Actor a)
    {
        float precise = new Vector3(a.goatJumpX, a.goatJumpY, a.goatJumpZ).magnitude;
        // Adds 0.1 per jump-boost level above -1 to the speed by scaling all components; at
        // amplifier 0 a speed of 0.6 becomes 0.7.
        float digger = Mathf.Max(0, a.health.Amplifier("jump_boost") + 1) * 0.1f;
        if (precise > 0)
        {
            float scale = (precise + digger) / precise;
            a.goatJumpX *= scale; a.goatJumpZ *= scale; a.goatJumpY *= scale;
        }
        // Only vertical speed is set here; the airborne phase reapplies the stored horizontal
        // components each tick.
        a.vertical = a.goatJumpY;
        // goatAirTicks = 1 sends the next tick into the airborne phase.
        a.grounded = false; a.goatAirTicks = 1;
        a.goatJumpCooldown = UnityEngine.Random.Range(600, 1201);
        var body = a.body.GetComponent<BoxCollider>();
        // Collider size and centre shrink to 70% for the flight, and body dimensions are
        // refreshed.
        body.size *= 0.7f; body.center *= 0.7f;
        a.motionReady = false; a.health.RefreshBodyDimensions();
        MinecraftAudio.PlayAt("entity." + PassiveVoiceId(a) + ".long_jump", a.health.FeetPosition);
        SetGoal(a, "long_jump");
    }

    private void RestoreGoatJumpDimensions(Actor a)
    {
        var body = a.body.GetComponent<BoxCollider>();
        // Sets fixed dimensions instead of reversing the 0.7 scale: 0.9 by 1.3 blocks for adults,
        // 0.45 by 0.65 for babies, centred at half height.
        float width = a.IsBaby ? 0.45f : 0.9f, height = a.IsBaby ? 0.65f : 1.3f;
        body.size = new Vector3(width, height, width) * motor.unitsPerBlock;
        body.center = Vector3.up * height * motor.unitsPerBlock * 0.5f;
        a.motionReady = false; a.health.RefreshBodyDimensions();
    }
}
