/*
 * Runs happy ghasts and their babies: feeding snowballs to babies, fitting and shearing harnesses,
 * player mounting, and each tick's goals and movement. TickHappyGhast is the per-actor entry
 * point. It handles growth changes and picks one of four modes: standing still, player-steered
 * flight, ghastling goals or adult goals. Each mode writes acceleration or impulses into
 * specialVelocity, and MoveHappyGhast then resolves that against collision shapes. The shared
 * shapes list is refilled by every HappyShapes call, so each caller must finish reading it before
 * the next query. riddenHappyGhast links the player to at most one mount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SchoolMinecraft;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    /// <summary>
    /// Derives a value in 0..3 from the entity's UUID, adding a command-tags component if there is
    /// none. After dashes are removed the UUID needs at least 32 hex digits, and the four 8-digit
    /// chunks are XORed into one seed. One 48-bit linear congruential step follows, and (4 * (value
    /// &gt;&gt; 17)) &gt;&gt; 31 keeps the top two of 33 bits. For example, value &gt;&gt; 17 =
    /// 2^30 gives 2^32 &gt;&gt; 31 = 2.
    /// </summary>
    static int GoatHornIndex(Actor a)
    {
        var tags = a.health.GetComponent<MinecraftEntityCommandTags>();
        if (tags == null) tags = a.health.gameObject.AddComponent<MinecraftEntityCommandTags>();
        string hex = tags.Uuid.Replace("-", "");
        uint random = 0u;
        for (int i = 0; i < 4; i++) random ^= System.Convert.ToUInt32(hex.Substring(i * 8, 8), 16);
        const long a2 = 0x5deece66dL, c = 11L, mask = 0xffffffffffffL;
        long value = (((int)random ^ a2) & mask);
        value = (value * a2 + c) & mask;
        return (int)((4 * (value >> 17)) >> 31);
    }
    /// <summary>
    /// False when this component is inactive, or when the stored mount is missing, has no health or
    /// is dead, even if riddenHappyGhast is still set.
    /// </summary>
    public bool IsRidingHappyGhast => active && riddenHappyGhast != null
                                             && riddenHappyGhast.health != null && !riddenHappyGhast.health.IsDead;
    public Actor RiddenHappyGhast => IsRidingHappyGhast ? riddenHappyGhast : null;
    public static bool IsHappyGhast(Actor actor) => actor != null && actor.definition.id == "minecraft:happy_ghast";

    public static bool IsHarness(string id)
        => id != null && HarnessColors.Any(color => id == "minecraft:" + color + "_harness");

    /// <summary>
    /// Idempotent through happyInitialized. On the first call the current baby state is recorded
    /// for growth detection, and home is anchored at the present feet.
    /// </summary>
    public void InitializeHappyGhast(Actor a)
    {
        if (!IsHappyGhast(a) || a.happyInitialized) return;
        a.happyInitialized = true;
        a.happyWasBaby = a.IsBaby;
        a.happyHome = a.health.FeetPosition;
        a.happyHomeSet = true;
    }

    /// <summary>
    /// First throws if Summon produced no tracked actor. happyWasBaby is set here so the next tick
    /// does not treat the new baby as a growth change.
    /// </summary>
    public GameObject HatchHappyGhast(Vector3 feet, float yaw)
    {
        GameObject gameObject = Summon("minecraft:happy_ghast", feet, false, "temperate");
        Actor a = actors.First(v => v.health.gameObject == gameObject);
        SetBaby(a, true);
        a.health.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        a.happyWasBaby = true;
        ResetInterpolation(a);
        MinecraftAudio.PlayAt("entity.ghastling.spawn", feet);
        return gameObject;
    }

    /// <summary>
    /// Checks run in order: snowball feeding for babies, then harness fitting, then shearing, then
    /// mounting. Apart from the snowball, babies accept nothing.
    /// </summary>
    public bool TryUseHappyGhast(Actor a, int slot)
    {
        if (!IsHappyGhast(a) || a.health == null || !a.health.IsAvailable || manager.isSpectator || manager.InputBlocked) return false;
        InitializeHappyGhast(a);
        MinecraftItemStack held = inventory.GetSlot(slot);
        string id = held == null || held.IsEmpty ? "" : held.id;
        if (a.IsBaby && id == "minecraft:snowball")
        {
            // Skips 10% of the remaining baby time, rounded down to whole seconds of 20 ticks.
            // Integer division comes first, so -24000 becomes 1200, then 120, then 2400, which
            // moves the age to -21600.
            int delta = (int)(-a.growingAge / 20 * 0.1f) * 20;
            a.happyForcedAge += delta;
            int age = Mathf.Min(0, a.growingAge + delta);
            SetAge(a, age);
            // At the moment of growing up, growingAge is replaced by the total forced in
            // happyForcedAge.
            if (age == 0) a.growingAge = a.happyForcedAge;
            // Restarts the 40-tick particle burst only when no burst is already running.
            if (a.happyFeedParticles == 0) a.happyFeedParticles = 40;
            if (!manager.isCreative) inventory.Remove(slot, 1);
            motor.TriggerSwing();
            return true;
        }
        if (a.IsBaby) return false;
        if (IsHarness(id) && a.happyHarness == null)
        {
            if (!EquipHappyGhastHarness(a, held)) return false;
            if (!manager.isCreative) inventory.Remove(slot, 1);
            motor.TriggerSwing();
            return true;
        }
        // Shearing is refused while anyone is aboard, so a harness is never taken from under a
        // rider.
        if (id == "minecraft:shears" && a.happyHarness != null && !a.HappyHasPassengers)
        {
            MinecraftItemStack harness = a.happyHarness;
            a.happyHarness = null;
            RefreshHappyHarness(a);
            // The removed harness drops 4 blocks above the feet.
            MinecraftDroppedItem.SpawnAt(inventory, harness, a.health.FeetPosition + Vector3.up * 4f * motor.unitsPerBlock, 10);
            if (!manager.isCreative) inventory.DamageSlot(slot, 1);
            MinecraftAudio.PlayAt("entity.happy_ghast.unequip", a.health.FeetPosition);
            MinecraftSculk.Emit(6, a.health.FeetPosition);
            motor.TriggerSwing();
            return true;
        }
        // With a harness fitted, sneaking blocks mounting so the player can interact without
        // boarding.
        return a.happyHarness != null && !MinecraftOptions.GetKey("sneak") && MountHappyGhast(a);
    }

    public bool EquipHappyGhastHarness(Actor a, MinecraftItemStack stack)
    {
        if (!IsHappyGhast(a) || a.IsBaby || stack == null || stack.IsEmpty || !IsHarness(stack.id) || a.happyHarness != null) return false;
        // Stores a one-item clone and leaves the given stack untouched; TryUseHappyGhast removes
        // the item from the inventory itself.
        a.happyHarness = stack.Clone();
        a.happyHarness.count = 1;
        RefreshHappyHarness(a);
        MinecraftAudio.PlayAt("entity.happy_ghast.equip", a.health.FeetPosition);
        return true;
    }

    /// <summary>
    /// Always destroys the old harness model and clears the goggles first. It rebuilds only for a
    /// harnessed adult that has a visual root, so this also serves to hide the harness.
    /// </summary>
    void RefreshHappyHarness(Actor a)
    {
        if (a.happyHarnessPose != null) { Destroy(a.happyHarnessPose.gameObject); a.happyHarnessPose = null; a.happyGoggles = null; }
        if (a.happyHarness == null || a.IsBaby || a.VisualRoot == null) return;
        a.happyHarnessPose = MinecraftEntityModels.Create(a.VisualRoot, "happy_ghast_harness", motor.unitsPerBlock);
        foreach (MeshRenderer renderer in a.happyHarnessPose.GetComponentsInChildren<MeshRenderer>())
            renderer.sharedMaterial = MinecraftEntityModels.Material("happy_ghast_harness_" + a.HarnessColor);
        // Keeps only the first child named goggles, together with its rest position. If there is
        // none, happyGoggles stays null.
        foreach (Transform child in a.happyHarnessPose.GetComponentsInChildren<Transform>())
            if (child.name == "goggles") { a.happyGoggles = child; a.happyGogglesPosition = child.localPosition; return; }
    }

    /// <summary>
    /// Returns false for anything that is not a happy ghast; otherwise it runs one tick and returns
    /// true.
    /// </summary>
    bool TickHappyGhast(Actor a)
    {
        if (!IsHappyGhast(a)) return false;
        InitializeHappyGhast(a);
        // On growing up, the forced age total is restored. On turning back into a baby, riders are
        // removed. Either way, path state and the harness model are reset for the new size.
        if (a.happyWasBaby != a.IsBaby)
        {
            if (a.happyWasBaby) a.growingAge = a.happyForcedAge;
            else RemoveHappyGhastPassengers(a);
            a.happyWasBaby = a.IsBaby;
            a.happyBody = null;
            a.happyWanted = false;
            a.happyPath.Clear();
            RefreshHappyHarness(a);
        }
        if (a.happyFeedParticles > 0)
        {
            // Counts down before testing, so a 40-tick burst emits particles 10 times.
            if (--a.happyFeedParticles % 4 == 0)
                GetComponent<MinecraftVisualEffects>()?.Emit(a.health.BodyBounds.center, "happy_villager");
        }
        if (a.age % 600 == 0) a.health.Heal(1f);
        // While this ghast is itself mounted, it does no AI or movement of its own.
        if (a.health.IsMounted) { a.Goal = "riding"; a.specialVelocity = Vector3.zero; return true; }
        if (a.happyStillTicks > 0 && a.age > 60) a.happyStillTicks--;
        if (!a.IsBaby && PlayerAboveHappyGhast(a)) a.happyStillTicks = 10;
        // && binds tighter than ||, so the ride ends on an unblocked sneak, or in spectator mode,
        // or on death, whether or not input is blocked.
        if (riddenHappyGhast == a && (!manager.InputBlocked && MinecraftOptions.GetKey("sneak") || manager.isSpectator || stats.IsDead))
            DismountHappyGhast();
        // Home radius is 32 blocks for babies or harnessed ghasts and 64 otherwise. Home moves to
        // the current feet when it is unset, when the radius changes, or when the ghast drifts 16
        // blocks beyond it (80 for an unharnessed adult), but never with passengers aboard.
        float maxHome = a.IsBaby || a.happyHarness != null ? 32f : 64f;
        if (!a.HappyHasPassengers && (!a.happyHomeSet || a.happyHomeRadius != maxHome
            || Vector3.Distance(a.happyHome, a.health.FeetPosition) > (maxHome + 16f) * motor.unitsPerBlock))
        { a.happyHomeSet = true; a.happyHome = a.health.FeetPosition; a.happyHomeRadius = maxHome; }
        Vector3 acceleration = Vector3.zero;
        if (a.HappyStill)
        {
            a.Goal = "standing_platform"; a.happyWanted = false; a.specialVelocity = Vector3.zero;
            // Snaps yaw to the nearest 90 degrees so the still ghast makes an aligned platform.
            a.health.transform.rotation = Quaternion.Euler(0f, Mathf.Round(a.health.transform.eulerAngles.y / 90f) * 90f, 0f);
        }
        else if (riddenHappyGhast == a && a.happyHarness != null && a.happyPassengers.Count > 0 && a.happyPassengers[0].player)
        {
            a.Goal = "player_controlled_flight"; a.happyWanted = false;
            float player = transform.eulerAngles.y, body = a.health.transform.eulerAngles.y;
            // The body closes 8% of the gap to the player's yaw each tick, which smooths turning.
            body += Mathf.DeltaAngle(body, player) * 0.08f;
            float pitch = manager.minecraftCamera.GetComponent<MinecraftCamera>().xRotation;
            a.health.transform.rotation = Quaternion.Euler(0f, body, 0f);
            if (!manager.InputBlocked)
            {
                float strafe = (MinecraftOptions.GetKey("right") ? 1 : 0) - (MinecraftOptions.GetKey("left") ? 1 : 0);
                float forward = (MinecraftOptions.GetKey("forward") ? 1 : 0) - (MinecraftOptions.GetKey("back") ? 1 : 0);
                float climb = 0f;
                if (forward != 0f)
                {
                    // Forward input follows camera pitch, and reverse runs at half scale. At pitch
                    // 30, forward is 0.866 and climb is -0.5, so the ghast descends.
                    float reverseScale = forward < 0f ? -0.5f : 1f;
                    forward = Mathf.Cos(pitch * Mathf.Deg2Rad) * reverseScale;
                    climb = -Mathf.Sin(pitch * Mathf.Deg2Rad) * reverseScale;
                }
                if (MinecraftOptions.GetKey("jump")) climb += 0.5f; // Space is unconditional mounted ascent; Sneak dismounts.
                // Each input unit becomes 0.195 * 0.05 / 0.6 = 0.01625 of velocity, rotated into
                // the body's yaw.
                acceleration = Quaternion.Euler(0f, body, 0f) * new Vector3(strafe, climb, forward) * 0.195f * 0.05f * (1f / 0.6f);
            }
        }
        else if (a.IsBaby)
        {
            acceleration = GhastlingGoals(a);
        }
        else AdultHappyGhastGoals(a);
        if (!a.HappyStill) MoveHappyGhast(a, acceleration);
        a.body.rotation = Quaternion.identity;
        a.fallDistance = 0f;
        PositionHappyPassengers(a);
        // The chance of an ambient sound grows by one in 1000 per tick. The counter resets to -80,
        // or -480 with passengers, which delays the next roll about 81 or 481 ticks before any
        // chance.
        if (UnityEngine.Random.Range(0, 1000) < a.happyAmbientTicks++)
        {
            a.happyAmbientTicks = a.HappyHasPassengers ? -480 : -80;
            MinecraftAudio.PlayAt("entity." + (a.IsBaby ? "ghastling" : "happy_ghast") + ".ambient", a.health.FeetPosition, a.IsBaby ? 1f : 4f);
        }
        return true;
    }

    /// <summary>
    /// Detects the player standing on the body's top. Feet must be within one block of it
    /// horizontally and between just under the top and half the body height above. Spectators and
    /// riders never count.
    /// </summary>
    bool PlayerAboveHappyGhast(Actor a)
    {
        if (manager.isSpectator || IsRidingHappyGhast) return false;
        Bounds body = a.health.BodyBounds;
        float upb = motor.unitsPerBlock;
        Vector3 feet = transform.position;
        return feet.x >= body.min.x - upb && feet.x <= body.max.x + upb && feet.z >= body.min.z - upb && feet.z <= body.max.z + upb
            && feet.y >= body.max.y - 0.00001f * upb && feet.y <= body.max.y + body.size.y * 0.5f;
    }

    /// <summary>
    /// A snowball tempts a ghast of any age; a harness tempts only an unharnessed adult. The player
    /// must be within 16 blocks.
    /// </summary>
    bool HappyTempted(Actor a)
    {
        bool snowball = inventory.Held?.id == "minecraft:snowball" || inventory.Offhand?.id == "minecraft:snowball";
        return !manager.isSpectator && !stats.IsDead
            && (snowball || !a.IsBaby && a.happyHarness == null
                && (IsHarness(inventory.Held?.id) || IsHarness(inventory.Offhand?.id)))
            && Vector3.Distance(transform.position, a.health.FeetPosition) <= 16f * motor.unitsPerBlock;
    }

    void AdultHappyGhastGoals(Actor a)
    {
        float upb = motor.unitsPerBlock;
        Vector3 feet = a.health.FeetPosition;
        // After temptation ends, a 100-tick cooldown stops the ghast being tempted again at once.
        if (a.temptCooldown > 0) a.temptCooldown--;
        bool tempted = a.temptCooldown == 0 && HappyTempted(a);
        if (a.tempting && !tempted) a.temptCooldown = 100;
        a.tempting = tempted;
        if (tempted)
        {
            a.Goal = "tempt_snowball_or_harness";
            // Inside 7 blocks it stops approaching. Further out it aims at a random point on the
            // line to the player's eyes.
            if (Vector3.Distance(feet, transform.position) < 7f * upb) a.happyWanted = false;
            else { a.happyTarget = Vector3.Lerp(feet, transform.position + Vector3.up * motor.EyeHeight * upb, UnityEngine.Random.value); a.happyWanted = true; }
        }
        else if (!a.happyWanted || (a.happyTarget - feet).sqrMagnitude < upb * upb
            || (a.happyTarget - feet).sqrMagnitude > 3600f * upb * upb)
        {
            a.Goal = "float_near_home";
            a.happyTarget = HappyRandomTarget(a, 16f, true); a.happyWanted = true;
        }
        // Pushes a 1/12-speed impulse toward the target every 2 to 6 ticks. A blocked path drops
        // the target, and a new one is chosen next tick.
        if (a.happyWanted && a.happyFloatTicks-- <= 0)
        {
            a.happyFloatTicks += UnityEngine.Random.Range(2, 7);
            if (HappyClearPath(a, feet, a.happyTarget, true)) a.specialVelocity += (a.happyTarget - feet).normalized * 0.083333336f;
            else a.happyWanted = false;
        }
        if (a.specialVelocity.sqrMagnitude > 0.00001f)
            a.health.transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(a.specialVelocity.x, a.specialVelocity.z) * Mathf.Rad2Deg, 0f);
        MobFluid fluid = SampleMobFluid(a.health.BodyBounds);
        // In fluid deeper than 0.4, there is an 80% chance each tick of an upward push.
        if (fluid.kind != null && fluid.depth > 0.4f && UnityEngine.Random.value < 0.8f) a.specialVelocity.y += 0.04f;
    }

    /// <summary>
    /// Unlike the adult goals, this returns an acceleration and does not add impulses. Priority
    /// runs panic, tempt, follow, then stroll.
    /// </summary>
    Vector3 GhastlingGoals(Actor a)
    {
        float upb = motor.unitsPerBlock;
        Vector3 feet = a.health.FeetPosition, destination = feet;
        float speed = 1f; bool move = false;
        if (a.temptCooldown > 0) a.temptCooldown--;
        // Panic lasts while burning or for 40 ticks after damage. It flees at double speed to
        // targets within 5 blocks.
        if (a.health.IsBurning || a.health.LastDamageAge <= 40)
        {
            if (a.Goal != "ghastling_panic" || !a.happyWanted || Vector3.Distance(feet, a.happyTarget) < upb)
            { a.happyTarget = HappyRandomTarget(a, 5f, false); a.happyWanted = true; }
            destination = a.happyTarget; speed = 2f; move = true; a.Goal = "ghastling_panic";
        }
        else if (a.temptCooldown == 0 && HappyTempted(a))
        {
            a.tempting = true; a.Goal = "ghastling_tempt_snowball"; speed = 1.25f;
            destination = transform.position + Vector3.up * motor.EyeHeight * upb;
            move = Vector3.Distance(feet, transform.position) > 3f * upb;
        }
        else
        {
            if (a.tempting) { a.tempting = false; a.temptCooldown = 100; }
            // A visible player within 16 blocks is followed first. Otherwise the nearest visible
            // available adult within 16 blocks is followed, aiming 2.6 blocks above its feet, and
            // the baby stops within 3 blocks.
            bool player = !manager.isSpectator && !stats.IsDead && Vector3.Distance(feet, transform.position) <= 16f * upb && Visible(a, transform.position + Vector3.up * motor.EyeHeight * upb);
            Actor parent = null; float best = 16f * upb;
            if (!player) foreach (Actor candidate in actors)
            {
                if (!IsHappyGhast(candidate) || candidate.IsBaby || candidate.health == null || !candidate.health.IsAvailable) continue;
                float distance = Vector3.Distance(feet, candidate.health.FeetPosition);
                if (distance < best && Visible(a, candidate.health.BodyBounds.center)) { best = distance; parent = candidate; }
            }
            if (player || parent != null)
            {
                a.Goal = player ? "ghastling_follow_player" : "ghastling_follow_adult";
                Vector3 followed = player ? transform.position : parent.health.FeetPosition;
                destination = followed + Vector3.up * (player ? motor.EyeHeight : 2.6f) * upb;
                speed = 1.1f; move = Vector3.Distance(feet, followed) >= 3f * upb;
            }
            else
            {
                a.Goal = "ghastling_fly_stroll";
                if (!a.happyWanted || Vector3.Distance(feet, a.happyTarget) < upb)
                { a.happyTarget = HappyRandomTarget(a, 10f, false); a.happyWanted = true; }
                destination = a.happyTarget; move = true;
            }
        }
        if (!move) return Vector3.zero;
        destination = GhastlingPathTarget(a, destination);
        Vector3 direction = (destination - feet) / upb;
        // A squared threshold of 2.5e-7 means closer than about 0.0005 blocks counts as arrived.
        if (direction.sqrMagnitude < 2.5e-7f) return Vector3.zero;
        // Turns at most 90 degrees per tick toward the destination.
        float yaw = Mathf.MoveTowardsAngle(a.health.transform.eulerAngles.y, Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, 90f);
        a.health.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        // Thrust is 0.05 * speed forward, plus the same amount up or down by sign only; at panic
        // speed 2 that is 0.1 each, times 1/12.
        Vector3 control2 = Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, direction.y > 0f ? 0.05f * speed : -0.05f * speed, 0.05f * speed);
        MobFluid fluid = SampleMobFluid(a.health.BodyBounds);
        // Unlike adults, any fluid depth gives the 80% upward push.
        if (fluid.kind != null && UnityEngine.Random.value < 0.8f) a.specialVelocity.y += 0.04f;
        return control2 * 0.083333336f;
    }

    /// <summary>
    /// Tries up to 64 random points within ±range blocks that stay inside the home limit. It
    /// returns the first with a clear path, which in careful mode also needs terrain within 16
    /// blocks. Failing that, it takes the last in-limit sample if clear, and otherwise the current
    /// feet.
    /// </summary>
    Vector3 HappyRandomTarget(Actor a, float range, bool careful)
    {
        Vector3 feet = a.health.FeetPosition; float upb = motor.unitsPerBlock;
        float limit = a.IsBaby || a.happyHarness != null ? 32f : 64f;
        Vector3 any = feet;
        for (int sample = 0; sample < 64; sample++)
        {
            Vector3 candidate = feet + new Vector3(UnityEngine.Random.Range(-range, range), UnityEngine.Random.Range(-range, range), UnityEngine.Random.Range(-range, range)) * upb;
            if (a.happyHomeSet && Vector3.Distance(candidate, a.happyHome) > limit * upb) continue;
            any = candidate;
            if (HappyClearPath(a, feet, candidate, careful) && (!careful || HappyNearTerrain(candidate, 16f * upb))) return candidate;
        }
        return HappyClearPath(a, feet, any, careful) ? any : feet;
    }

    /// <summary>
    /// Casts six axis-aligned rays against every layer, ignoring triggers. range is in world units.
    /// </summary>
    bool HappyNearTerrain(Vector3 point, float range)
    {
        foreach (Vector3 direction in new[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back })
            if (Physics.Raycast(point, direction, range, ~0, QueryTriggerInteraction.Ignore)) return true;
        return false;
    }

    /// <summary>
    /// Box in block units: 0.95 for babies and 4 for adults, with the feet at the bottom centre.
    /// </summary>
    DBox HappyBounds(Actor a, Vector3 feet)
    {
        double width = a.IsBaby ? 0.95 : 4, height = a.IsBaby ? 0.95 : 4;
        DVec center = motor.ToBlocks(feet);
        return new DBox(center + new DVec(-width / 2, 0, -width / 2), center + new DVec(width / 2, height, width / 2));
    }

    /// <summary>
    /// Clears and refills the shared shapes list. happyCollisionExcluded holds a during the query
    /// and is restored even if GetShapes throws.
    /// </summary>
    void HappyShapes(Actor a, DBox region)
    {
        shapes.Clear();
        Actor previous = happyCollisionExcluded; happyCollisionExcluded = a;
        try { motor.World.GetShapes(region, shapes); }
        finally { happyCollisionExcluded = previous; }
    }

    /// <summary>
    /// Sweeps the body box as a ray from its centre against each shape grown by the box's
    /// half-size. It is blocked if the ray enters before reaching to. Shapes already overlapping
    /// the start are ignored, so a ghast touching a wall can still move away.
    /// </summary>
    bool HappyClearPath(Actor a, Vector3 from, Vector3 to, bool careful = false)
    {
        if (motor.World == null) return false;
        DBox start = HappyBounds(a, from); DVec move = motor.ToBlocks(to - from);
        HappyShapes(a, start.Expand(move));
        Vector3 centre = motor.ToWorld((start.min + start.max) * 0.5), half = motor.ToWorld((start.max - start.min) * 0.5);
        Vector3 segment = to - from; float length = segment.magnitude;
        Ray ray = new Ray(centre, length > 1e-8 ? segment / length : Vector3.forward);
        foreach (DBox shape in shapes)
        {
            if (start.Deflate(1e-7).Intersects(shape)) continue;
            Bounds expanded = new Bounds(motor.ToWorld((shape.min + shape.max) * 0.5), motor.ToWorld(shape.max - shape.min) + half * 2f);
            // A zero-length move is never blocked here; the forward ray exists only to build a
            // valid Ray.
            if (length > 1e-8 && expanded.IntersectRay(ray, out float entry) && entry < length - 0.00001f) return false;
        }
        // Careful mode also needs the destination box, grown one block on each side, to be free of
        // shapes, happy_ghast_avoids blocks and fluid cells. The second HappyShapes call replaces
        // the shapes list from the sweep.
        if (!careful) return true;
        DBox end = start.Move(move), clearance = new DBox(end.min - new DVec(1, 1, 1), end.max + new DVec(1, 1, 1));
        HappyShapes(a, clearance);
        foreach (DBox shape in shapes) if (shape.Intersects(clearance.Deflate(1e-6))) return false;
        MinecraftBlockWorld blocks = GetComponent<MinecraftBlockWorld>(); MinecraftFluids fluids = GetComponent<MinecraftFluids>();
        Vector3Int lo = new Vector3Int((int)Math.Floor(clearance.min.x), (int)Math.Floor(clearance.min.y), (int)Math.Floor(clearance.min.z));
        Vector3Int hi = new Vector3Int((int)Math.Floor(clearance.max.x), (int)Math.Floor(clearance.max.y), (int)Math.Floor(clearance.max.z));
        for (int x = lo.x; x <= hi.x; x++) for (int y = lo.y; y <= hi.y; y++) for (int z = lo.z; z <= hi.z; z++)
        {
            Vector3Int cell = new Vector3Int(x, y, z);
            MinecraftPlacedBlock block = blocks.BlockAt(cell);
            if (block != null && MinecraftBlockCatalog.HasTag(block.blockId, "happy_ghast_avoids")) return false;
            if (fluids != null && !fluids.At(cell).Empty) return false;
        }
        return true;
    }

    /// <summary>
    /// PrepareMotion must run before motionBox is read. Acceleration and fluid flow are added, the
    /// move is resolved against shapes, and any clipped axis loses its velocity.
    /// </summary>
    void MoveHappyGhast(Actor a, Vector3 acceleration)
    {
        if (motor.World == null) return;
        PrepareMotion(a);
        DBox start = a.motionBox;
        MobFluid fluid = SampleMobFluid(a.health.BodyBounds);
        a.FluidKind = fluid.kind; a.FluidDepth = (float)fluid.depth;
        a.specialVelocity += acceleration;
        Vector3 localFlow = new Vector3((float)fluid.flow.x, (float)fluid.flow.y, (float)fluid.flow.z);
        a.specialVelocity += localFlow;
        DVec desired = new DVec(a.specialVelocity.x, a.specialVelocity.y, a.specialVelocity.z);
        HappyShapes(a, start.Expand(desired));
        DVec resolved = MinecraftPhysics.Resolve(start, desired, shapes);
        if (Math.Abs(resolved.x - desired.x) > 1e-7) a.specialVelocity.x = 0;
        if (Math.Abs(resolved.y - desired.y) > 1e-7) a.specialVelocity.y = 0;
        if (Math.Abs(resolved.z - desired.z) > 1e-7) a.specialVelocity.z = 0;
        // Grounded only when moving downward and the descent was cut short.
        a.grounded = desired.y < 0 && resolved.y != desired.y;
        a.motionPosition += resolved; a.motionBox = start.Move(resolved);
        a.health.transform.position = a.lastMotionPosition = motor.ToWorld(a.motionPosition);
        // Drag is applied after moving: 0.8 in water, 0.5 in lava, 0.91 otherwise. Components
        // below 0.003 are zeroed, so 0.0032 * 0.91 = 0.0029 stops.
        a.specialVelocity *= fluid.kind == "water" ? 0.8f : fluid.kind == "lava" ? 0.5f : 0.91f;
        if (Mathf.Abs(a.specialVelocity.x) < 0.003f) a.specialVelocity.x = 0;
        if (Mathf.Abs(a.specialVelocity.y) < 0.003f) a.specialVelocity.y = 0;
        if (Mathf.Abs(a.specialVelocity.z) < 0.003f) a.specialVelocity.z = 0;
    }

    /// <summary>
    /// Allows four passengers at most. The ghast the player last left cannot be reboarded until its
    /// age passes happyPlayerBoardingUntil.
    /// </summary>
    public bool MountHappyGhast(Actor a)
    {
        if (!active || !IsHappyGhast(a) || a.IsBaby || a.health == null || !a.health.IsAvailable
            || a.happyHarness == null || a.HappyPassengerCount >= 4 || manager.isSpectator || stats.IsDead
            || (a == happyLastDismounted && a.age < happyPlayerBoardingUntil)) return false;
        // Leaves every other mount first, so the player rides only this one.
        if (riddenHappyGhast != null) DismountHappyGhast();
        DismountAnimal(); DismountLlama();
        GetComponent<MinecraftCushions>()?.Dismount(); GetComponent<MinecraftBoats>()?.Dismount(); GetComponent<MinecraftRails>()?.Dismount();
        bool firstPassenger = !a.HappyHasPassengers;
        // Index 0 makes the player the controller that TickHappyGhast checks for steered flight.
        a.happyPassengers.Insert(0, new HappyPassenger { player = true }); riddenHappyGhast = a;
        // If the player was standing on top, stillness is capped at 10 ticks; otherwise it is
        // cleared so the ghast can move at once.
        a.happyStillTicks = PlayerAboveHappyGhast(a) ? Mathf.Min(a.happyStillTicks, 10) : 0;
        if (firstPassenger) MinecraftAudio.PlayAt("entity.happy_ghast.harness_goggles_down", a.health.FeetPosition);
        PositionHappyPassengers(a); return true;
    }
}
