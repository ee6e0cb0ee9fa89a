/*
 * Drives the per-tick behaviour of the wildlife kinds this class handles: bats, silverfish,
 * vindicators and pillagers, while bogged and parched are handed back early. TickSchoolWildlife is
 * the entry point. It sends bats to TickBat and refreshes targets through
 * SelectSchoolWildlifeTarget, then melees, runs the pillager CrossbowGoal state machine, or
 * wanders via PassiveGoals before moving, stepping and voicing. Target state lives on each Actor
 * in HasPlayerTarget, mobTarget, wildlifeRetaliating and unseenTicks. OnSchoolWildlifeDamaged also
 * writes that state outside the tick and spreads retaliation to nearby mates of the same kind.
 * Silverfish tie into the block world: damage starts a wake countdown that breaks or reverts
 * nearby infested blocks, idle silverfish may merge into a host block, and breaking an infested
 * block summons a silverfish.
 */
using System;
using System.Collections.Generic;
using SchoolMinecraft;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    /// <summary>
    /// Returns false for ids this path does not drive, including bogged and parched, so other logic
    /// handles them; returns true once the actor has been ticked here, even when it only rode or
    /// merged away.
    /// </summary>
    bool TickSchoolWildlife(Actor a)
    {
        string id = a.definition.id;
        if (!IsSchoolWildlife(id)) return false;
        // The swing counter runs down before any early return, so a swing started before mounting
        // still finishes.
        if (a.WildlifeSwingTicks > 0) a.WildlifeSwingTicks--;
        if (a.health.IsMounted) { a.Goal = "riding"; return true; }
        // Bogged and parched still get the swing countdown and mount handling above, then leave
        // this path.
        if (id == "minecraft:bogged" || id == "minecraft:parched") return false;
        a.body.rotation = Quaternion.identity;
        if (id == "minecraft:bat") { TickBat(a); return true; }
        // The countdown is armed by OnSchoolWildlifeDamaged; on the tick it reaches zero the
        // neighbourhood is woken exactly once.
        if (id == "minecraft:silverfish" && a.silverfishWakeTicks > 0) if (--a.silverfishWakeTicks == 0) WakeSilverfishFriends(a);
        if (id == "minecraft:vindicator" && a.health.CustomName == "Johnny") a.Johnny = true;
        SelectSchoolWildlifeTarget(a);
        // A pillager whose weapon is missing or empty counts as not attacking and wanders even
        // while it has a target.
        bool attacking = (a.HasPlayerTarget || a.mobTarget != null) && (id != "minecraft:pillager" || a.WildlifeWeapon != null && !a.WildlifeWeapon.IsEmpty);
        // With no target, eyeTarget falls back to the actor's own feet.
        Vector3 feetTarget = a.health.FeetPosition, eyeTarget = a.HasPlayerTarget ? transform.position : a.mobTarget != null ? a.mobTarget.health.FeetPosition : feetTarget;
        Vector3 wish = Vector3.zero;
        float speedBoost = 1f;

        if (attacking)
        {
            // Sight is tested against the player's eye height or the mob's body centre, not the
            // feet used for steering.
            bool sees = Visible(a, a.HasPlayerTarget ? transform.position + Vector3.up * motor.EyeHeight * motor.unitsPerBlock : a.mobTarget.health.BodyBounds.center);
            if (id == "minecraft:pillager") CrossbowGoal(a, eyeTarget, sees, out wish, out speedBoost);
            else
            {
                SetGoal(a, "melee_attack");
                wish = Direction(a, eyeTarget);
                Bounds reach = a.health.BodyBounds;
                // sqrt(2.04) is about 1.428, so reach is about 0.828 blocks; Expand adds to the
                // total size, so doubling it grows each side by the full reach.
                float meleeRange = (Mathf.Sqrt(2.04f) - 0.6f) * motor.unitsPerBlock;
                reach.Expand(new Vector3(meleeRange * 2f, 0f, meleeRange * 2f));
                if (a.attackCooldown == 0 && sees && reach.Intersects(a.HasPlayerTarget ? PlayerBounds() : a.mobTarget.health.BodyBounds))
                {
                    // Example: base damage 3 with strength amplifier 0 and weakness amplifier 1
                    // gives 3 + 3 - 8 = -2, clamped to 0.
                    float damage = Mathf.Max(0f, a.definition.damage + 3 * (a.health.Amplifier("strength") + 1) - 4 * (a.health.Amplifier("weakness") + 1));
                    a.attackCooldown = 20;
                    a.WildlifeSwingTicks = 6;
                    if (a.HasPlayerTarget) combat.ReceiveNpcAttack(a.health, damage);
                    else a.mobTarget.health.DamageByType(damage, feetTarget, "minecraft:mob_attack", false, a.health);
                }
            }
        }
        else
        {
            // Losing the target drops a half-charged crossbow back to approach, but states 2 and 3
            // stay loaded for the next target; only states 0 and 1 have their attack delay
            // cleared.
            if (a.CrossbowState == 1) { a.CrossbowState = 0; a.CrossbowUseTicks = 0; }
            if (a.CrossbowState <= 1) a.crossbowAttackDelay = 0;
            a.seeTime = 0;
            // Squared distance against 0.25 u² means within half a block of the wander point.
            bool atWander = (a.wander - feetTarget).sqrMagnitude <= motor.unitsPerBlock * motor.unitsPerBlock * 0.25f;
            // Merging removes the actor, so the tick must end at once instead of moving a removed
            // body.
            if (id == "minecraft:silverfish" && atWander && a.age % 2 == 0 && UnityEngine.Random.Range(0, 5) == 0 && TryMergeSilverfish(a)) return true;
            bool idle;
            wish = PassiveGoals(a, a.age % 2 == 0, Vector3.Distance(feetTarget, transform.position) / motor.unitsPerBlock, out speedBoost, out idle);
            // Overrides whatever factor PassiveGoals returned: wandering silverfish keep full
            // speed, the others move at 60%.
            speedBoost = id == "minecraft:silverfish" ? 1f : 0.6f;
        }

        // With both amplifiers at 0 the factor is 1 + 0.2 - 0.15 = 1.05; slowness amplifier 6
        // gives 1.2 - 1.05 = 0.15, and the clamp keeps heavy slowness from reversing movement.
        float speed = a.definition.speed * speedBoost * Mathf.Max(0f, 1f + 0.2f * (a.health.Amplifier("speed") + 1) - 0.15f * (a.health.Amplifier("slowness") + 1));
        Vector3 travelled = Move(a, wish, speed);
        // Attackers face their target; wanderers face where they are moving.
        FaceSimpleMob(a, attacking ? eyeTarget - feetTarget : wish);
        if (id == "minecraft:silverfish" && a.grounded && a.FluidKind == null)
        {
            // Each block walked adds 0.6; moving 2 blocks from 0 reaches 1.2, plays one step and
            // keeps 0.2.
            a.stepDistance += travelled.magnitude / motor.unitsPerBlock * 0.6f;
            if (a.stepDistance >= 1f)
            {
                a.stepDistance %= 1f;
                MinecraftAudio.PlayAt("entity.silverfish.step", a.health.FeetPosition, 0.15f);
                MinecraftSculk.Emit(1, a.health.FeetPosition, false, source: a.health);
            }
        }
        WildlifeAmbient(a);
        return true;
    }
    void WildlifeAmbient(Actor a)
    {
        // The timer grows by one each call, so a sound plays with chance timer/1000; at 200 that
        // is 20%.
        if (UnityEngine.Random.Range(0, 1000) >= a.wildlifeAmbientTime++) return;
        // Restarting at -80 gives about 80 calls with no chance of another sound.
        a.wildlifeAmbientTime = -80;
        // The timer is already reset, so a resting bat's skipped sound (3 times in 4) still starts
        // a new quiet gap.
        if (a.definition.id == "minecraft:bat" && a.BatResting && UnityEngine.Random.Range(0, 4) != 0) return;
        Sound(a, "ambient");
    }
    /// <summary>
    /// Only bats use this voice; volume is 0.1 and pitch spans 0.76 to 1.14 around 0.95.
    /// </summary>
    bool PlaySchoolWildlifeVoice(Actor a, string action)
    {
        if (a.definition.id != "minecraft:bat") return false;
        return MinecraftAudio.PlayAt("entity.bat." + action, a.health.FeetPosition,
            0.1f, (1f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f) * 0.95f);
    }
    /// <summary>
    /// Changing state records the age so the roost or takeoff animation can be timed from it; a
    /// repeated call with the same state does nothing.
    /// </summary>
    void BatRest(Actor a, bool resting)
    {
        if (a.BatResting == resting) return;
        a.BatResting = resting;
        a.BatAnimationStart = a.age;
        if (!resting) MinecraftAudio.PlayAt("entity.bat.takeoff", a.health.FeetPosition, 0.05f,
            (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f + 1f);
    }
    /// <summary>
    /// Reports whether a downward-facing solid surface lies just above the bat's head and, if so,
    /// the height of that surface in bottom.
    /// </summary>
    bool BatCeiling(Actor a, out float bottom)
    {
        float u = motor.unitsPerBlock;
        Vector3 center = a.health.FeetPosition + Vector3.up * a.Height * u;
        bottom = 0f;
        // The ray starts 0.002 blocks below the top of the body so a ceiling touching the head is
        // still hit, reaches 0.65 blocks up, and requires a face normal pointing mostly downward.
        if (MinecraftLargeFireball.RaycastSolid(motor, new Ray(center - Vector3.up * .002f * u, Vector3.up), u * .65f, out RaycastHit hit) &&
            hit.normal.y <= -.5f)
        {
            // Leaves and fluids cannot hold a roosting bat.
            MinecraftPlacedBlock block = hit.collider.GetComponentInParent<MinecraftPlacedBlock>();
            if (block && (MinecraftBlockCatalog.HasTag(block.blockId, "leaves") || MinecraftFluids.IsFluid(block.blockId)))
                return false;
            // The hit height is the surface the bat hangs from.
            bottom = hit.point.y; return true;
        }
        return false;
    }
    void TickBat(Actor a)
    {
        float u = motor.unitsPerBlock; Vector3 feet = a.health.FeetPosition;
        // A bat that takes off falls through to the flying code on the same tick.
        if (a.BatResting)
        {
            // Any non-spectator player within 4 blocks disturbs a roost.
            if (!BatCeiling(a, out float top) || !manager.isSpectator && !stats.IsDead && Vector3.Distance(feet, transform.position) < 4f * u)
                BatRest(a, false);
            else
            {
                // Velocities and fall distance are zeroed and the body is pinned so its top sits
                // 0.001 blocks under the ceiling; motionReady is cleared while hanging.
                a.vx = a.vertical = a.vz = 0f; a.fallDistance = 0f;
                a.health.transform.position = new Vector3(feet.x, top - a.Height * u - .001f * u, feet.z);
                a.motionReady = false;
                if (UnityEngine.Random.Range(0, 200) == 0) a.headYaw = UnityEngine.Random.Range(0, 360);
                a.Goal = "bat_resting"; WildlifeAmbient(a); return;
            }
        }
        // While physics drives the bat, its own velocity is zeroed and steering is skipped.
        if (a.health.PhysicsOwnsMotion) { a.vx = a.vertical = a.vz = 0f; return; }
        MinecraftBlockWorld blocks = GetComponent<MinecraftBlockWorld>();
        // A destination cell that has become solid is dropped so a new one is picked below.
        if (a.batDestination != null && blocks.BlockAt(a.batDestination.Value) != null) a.batDestination = null;
        // A new destination is chosen when none exists, at random 1 time in 30, or once the bat is
        // within 2 blocks of the cell centre.
        if (a.batDestination == null || UnityEngine.Random.Range(0, 30) == 0 ||
            Vector3.Distance(feet, MinecraftBlockWorld.CellOrigin(a.batDestination.Value) + Vector3.one * u * .5f) < 2f * u)
        {
            // Horizontal offsets are Range(0,7) minus Range(0,7), so -6 to 6 blocks; the vertical
            // offset is Range(0,6) - 2, so -2 to 3.
            var b = motor.ToBlocks(feet);
            a.batDestination = new Vector3Int(
                (int)Math.Floor(b.x + UnityEngine.Random.Range(0,7) - UnityEngine.Random.Range(0,7)),
                (int)Math.Floor(b.y + UnityEngine.Random.Range(0,6) - 2d),
                (int)Math.Floor(b.z + UnityEngine.Random.Range(0,7) - UnityEngine.Random.Range(0,7)));
        }
        // The aim point is the cell's horizontal centre, 0.1 blocks above its floor.
        Vector3 toDestination = MinecraftBlockWorld.CellOrigin(a.batDestination.Value) + new Vector3(.5f, .1f, .5f) * u - feet;
        // Each axis eases 10% per tick toward a fixed speed in the destination's direction; from 0
        // toward +0.5, vx becomes 0.05, then 0.095.
        a.vx += (Math.Sign(toDestination.x) * .5f - a.vx) * .1f;
        a.vertical += (Math.Sign(toDestination.y) * .7f - a.vertical) * .1f;
        a.vz += (Math.Sign(toDestination.z) * .5f - a.vz) * .1f;
        Vector3 dir = new Vector3(a.vx, 0f, a.vz).normalized;
        // Only the horizontal direction goes through Move, and a grounded bat gets zero speed;
        // vertical velocity is damped separately afterwards.
        Move(a, dir, a.grounded ? 0f : .5f, false);
        a.vertical *= .6f; a.fallDistance = 0f; FaceSimpleMob(a, dir); a.Goal = "bat_flying";
        if (a.age % 10 == 0) MinecraftSculk.Emit(1, a.health.FeetPosition, false, source: a.health);
        // Each flying tick has a 1 in 100 chance to roost if a valid ceiling is overhead.
        if (UnityEngine.Random.Range(0, 100) == 0 && BatCeiling(a, out _)) BatRest(a, true);
        WildlifeAmbient(a);
    }
    /// <summary>
    /// Returns the Actor already tracking this health; otherwise wraps it in a new Actor whose size
    /// comes from its bounds in blocks and whose id is the entity id, so mob targeting works on
    /// entities this world does not tick.
    /// </summary>
    Actor WildlifeTarget(MinecraftNpcHealth health) { Actor a = FindActor(health); if (a != null) return a;
        Bounds b = health.BodyBounds; float u = motor.unitsPerBlock; return new Actor
        { health = health, definition = new Definition("native_target", health.DisplayName, b.size.x / u, b.size.y / u, health.MaxHealth, 0, 0, 0, 0, false, false) { id = health.EntityId, model = null } };
    }
    /// <summary>
    /// Keeps or drops the current target, then on scan ticks tries to acquire a new one; every
    /// early return leaves the existing target in place.
    /// </summary>
    void SelectSchoolWildlifeTarget(Actor a)
    {
        string id = a.definition.id;
        // Follow range in blocks: 32 for pillagers, 12 for vindicators, 16 otherwise.
        float followRange = id == "minecraft:pillager" ? 32f : id == "minecraft:vindicator" ? 12f : 16f;
        // Sight checks and acquisition run only on scan ticks, age 1 and every even age, so unseen
        // counts are in scans, not ticks.
        float u = motor.unitsPerBlock; bool scan = a.age == 1 || a.age % 2 == 0;
        bool playerAvailable = !manager.isCreative && !manager.isSpectator && !stats.IsDead &&
            Vector3.Distance(a.health.FeetPosition, transform.position) <= followRange * u;
        if (!playerAvailable) a.HasPlayerTarget = false;
        // A mob target is dropped once it is gone, unavailable or beyond follow range from this
        // actor.
        if (a.mobTarget != null && (a.mobTarget.health == null || !a.mobTarget.health.IsAvailable ||
            Vector3.Distance(a.mobTarget.health.FeetPosition, a.health.FeetPosition) > followRange * u)) a.mobTarget = null;
        // A retaliating actor holds its target until 150 scans in a row without sight, about 300
        // ticks, and skips all acquisition while retaliating.
        if (a.wildlifeRetaliating && (a.HasPlayerTarget || a.mobTarget != null))
        { if (scan) { if (Visible(a, a.HasPlayerTarget ? transform.position + Vector3.up * motor.EyeHeight * u : a.mobTarget.health.BodyBounds.center)) a.unseenTicks = 0; else if (++a.unseenTicks > 150) { a.HasPlayerTarget = false; a.mobTarget = null; a.wildlifeRetaliating = false; } } if (a.wildlifeRetaliating) return; }
        a.wildlifeRetaliating = false;
        // An ordinary target is lost after 30 unseen scans; pillagers never lose a villager or
        // wandering trader for lack of sight.
        if (a.HasPlayerTarget || a.mobTarget != null) { if (scan) { if (id == "minecraft:pillager" && a.mobTarget != null && (a.mobTarget.definition.id == "minecraft:villager" || a.mobTarget.definition.id == "minecraft:wandering_trader") || Visible(a, a.HasPlayerTarget ? transform.position + Vector3.up * motor.EyeHeight * u : a.mobTarget.health.BodyBounds.center)) a.unseenTicks = 0; else if (++a.unseenTicks > 30) { a.HasPlayerTarget = false; a.mobTarget = null; } } if (a.HasPlayerTarget || a.mobTarget != null) return; }
        if (!scan) return;
        // Only 1 scan in 5 tries to acquire; a visible available player wins over any mob.
        if (UnityEngine.Random.Range(0, 5) == 0)
        {
            if (playerAvailable && Visible(a, transform.position + Vector3.up * motor.EyeHeight * u)) { a.HasPlayerTarget = true; a.pathAge = 0; a.unseenTicks = 0; return; }
            // Non-silverfish pick the nearest villager, wandering trader or iron golem inside
            // follow range and within 4 blocks vertically; pillagers skip the sight check for the
            // villager kinds.
            if (id != "minecraft:silverfish") { float best = followRange * followRange * u * u;
                foreach (Actor mate in actors) { if (mate == a || mate.health == null || !mate.health.IsAvailable) continue; string kind = mate.definition.id;
                    bool isVillager = kind == "minecraft:villager" || kind == "minecraft:wandering_trader";
                    if (!isVillager && kind != "minecraft:iron_golem") continue;
                    if ((id != "minecraft:pillager" || !isVillager) && !Visible(a, mate.health.BodyBounds.center)) continue;
                    float dist = (mate.health.FeetPosition - a.health.FeetPosition).sqrMagnitude;
                    if (Mathf.Abs(mate.health.FeetPosition.y - a.health.FeetPosition.y) > 4f * u || dist >= best) continue;
                    best = dist; a.mobTarget = mate; a.pathAge = 0; a.unseenTicks = 0; }
                if (a.mobTarget != null) return; }
        }
        // A vindicator flagged Johnny scans on every scan tick, not only on the 1-in-5 roll.
        if (id != "minecraft:vindicator" || !a.Johnny) return;
        float nearest = followRange * followRange * u * u;
        // The player is taken first if visible; any nearer visible entity that is not an illager
        // ally then replaces it.
        if (playerAvailable && Visible(a, transform.position + Vector3.up * motor.EyeHeight * u))
        { a.HasPlayerTarget = true; nearest = (transform.position - a.health.FeetPosition).sqrMagnitude; a.pathAge = 0; a.unseenTicks = 0; }
        foreach (MinecraftNpcHealth other in MinecraftNpcHealth.All)
        {
            if (other == null || other == a.health || !other.IsAvailable || IsIllagerAlly(other.EntityId) || !Visible(a, other.BodyBounds.center)) continue;
            float dist = (other.FeetPosition - a.health.FeetPosition).sqrMagnitude;
            if (Mathf.Abs(other.FeetPosition.y - a.health.FeetPosition.y) > 4f * u || dist >= nearest) continue;
            nearest = dist; a.HasPlayerTarget = false; a.mobTarget = WildlifeTarget(other); a.pathAge = 0; a.unseenTicks = 0;
        }
    }
    /// <summary>
    /// Reacts to damage on a tracked wildlife actor by setting retaliation targets; player damage
    /// targets the player, other damage targets the attacker.
    /// </summary>
    public void OnSchoolWildlifeDamaged(MinecraftNpcHealth victim, string type, bool playerSource, MinecraftNpcHealth attacker)
    {
        Actor actor = FindActor(victim);
        if (actor == null || victim.IsDead || !IsSchoolWildlife(actor.definition.id)) return;
        if (actor.definition.id == "minecraft:bat") { BatRest(actor, false); return; }
        if (actor.definition.id == "minecraft:bogged" || actor.definition.id == "minecraft:parched") return;
        // A damaged silverfish arms a 20-tick wake countdown; a countdown already running is not
        // restarted.
        if (actor.definition.id == "minecraft:silverfish" && (playerSource || attacker != null || type == "minecraft:magic"))
        { if (actor.silverfishWakeTicks == 0) actor.silverfishWakeTicks = 20; }
        if (!playerSource)
        {
            // Damage without a usable attacker, self-damage, and hits between two illager allies
            // cause no retaliation.
            if (attacker == null || attacker == victim || !attacker.IsAvailable || IsIllagerAlly(victim.EntityId) && IsIllagerAlly(attacker.EntityId)) return;
        }
        Actor chosen = playerSource ? null : WildlifeTarget(attacker);
        actor.mobTarget = chosen; actor.HasPlayerTarget = playerSource; actor.wildlifeRetaliating = true; actor.pathAge = 0;
        float range = (actor.definition.id == "minecraft:pillager" ? 32f : actor.definition.id == "minecraft:vindicator" ? 12f : 16f) * motor.unitsPerBlock;
        // Alerts untargeted mates of the same kind within follow range on x and z and 10 blocks on
        // y of the victim, giving them the same target.
        foreach (Actor mate in actors) { if (mate == actor || mate.definition.id != actor.definition.id || mate.health == null || !mate.health.IsAvailable || mate.HasPlayerTarget || mate.mobTarget != null) continue; Vector3 delta = mate.health.FeetPosition - victim.FeetPosition; if (Mathf.Abs(delta.x) > range || Mathf.Abs(delta.z) > range || Mathf.Abs(delta.y) > 10f * motor.unitsPerBlock) continue; mate.mobTarget = chosen; mate.HasPlayerTarget = playerSource; mate.wildlifeRetaliating = true; mate.pathAge = 0; }
    }
    /// <summary>
    /// Moves the silverfish into one random neighbouring block listed in silverfishHosts, replacing
    /// that block with its mapped id, then removes the silverfish.
    /// </summary>
    bool TryMergeSilverfish(Actor a)
    {
        if (!MinecraftCommandRules.GetBool("mob_griefing")) return false;
        MinecraftBlockWorld blocks = GetComponent<MinecraftBlockWorld>();
        // The neighbour is taken around the cell half a block above the feet, in one of six random
        // directions.
        Vector3Int cell = MinecraftBlockWorld.WorldCell(a.health.FeetPosition + Vector3.up * .5f * motor.unitsPerBlock) + wildlifeDirections[UnityEngine.Random.Range(0,6)];
        MinecraftPlacedBlock block = blocks.BlockAt(cell);
        if (!block || !silverfishHosts.TryGetValue(block.blockId, out string visible)) return false;
        // The state is copied before removal so it can be reapplied to the replacement.
        var state = new Dictionary<string, string>(block.state);
        if (!blocks.RemoveForPriming(block, dropContents: false, notifyPiston: false)) return false;
        // If the replacement cannot be placed, the original block is put back and the silverfish
        // stays.
        if (!blocks.PlaceFromFalling(cell, visible, state))
        {
            blocks.PlaceFromFalling(cell, block.blockId, state);
            return false;
        }
        SpawnWildlifePoof(a.health.FeetPosition);
        // Loot and experience are flagged as consumed before Remove.
        a.lootDropped = true;
        a.health.ExperienceConsumed = true;
        Remove(a.health);
        return true;
    }
    /// <summary>
    /// Visits cells up to 5 blocks above and below and 10 blocks sideways, turning infested blocks
    /// back into their plain blocks.
    /// </summary>
    void WakeSilverfishFriends(Actor a)
    {
        MinecraftBlockWorld blocks = GetComponent<MinecraftBlockWorld>();
        Vector3Int center = MinecraftBlockWorld.WorldCell(a.health.FeetPosition);
        // The update walks each axis outward from the centre: 0, 1, -1, 2, -2, and so on, stopping
        // once the value passes ±5 (or ±10 for x and z).
        for (int dy = 0; dy <= 5 && dy >= -5; dy = (dy > 0 ? 0 : 1) - dy)
        for (int dx = 0; dx <= 10 && dx >= -10; dx = (dx > 0 ? 0 : 1) - dx)
        for (int dz = 0; dz <= 10 && dz >= -10; dz = (dz > 0 ? 0 : 1) - dz)
        {
            MinecraftPlacedBlock block = blocks.BlockAt(center + new Vector3Int(dx, dy, dz));
            if (block == null || !IsInfestedBlock(block.blockId)) continue;
            var state = new Dictionary<string, string>(block.state);
            string visible = block.blockId.Replace("minecraft:infested_", "minecraft:");
            if (MinecraftCommandRules.GetBool("mob_griefing"))
            {
                blocks.RemoveForPriming(block, false, true);
                MinecraftAudio.PlayBlock(block.blockId, "break", MinecraftBlockWorld.CellOrigin(center + new Vector3Int(dx, dy, dz)));
                OnSchoolWildlifeBlockBroken(block, false);
            }
            else { blocks.RemoveForPriming(block, false, true); blocks.PlaceFromFalling(center + new Vector3Int(dx, dy, dz), visible, state); }
            // After each infested block there is a 50% chance the whole search stops, so nearer
            // blocks are the likeliest to wake.
            if (UnityEngine.Random.Range(0, 2) == 0) return;
        }
    }
    /// <summary>
    /// The prefix test is ordinal, so only exact lowercase ids match.
    /// </summary>
    public static bool IsInfestedBlock(string id) => id != null && id.StartsWith("minecraft:infested_", StringComparison.Ordinal);
    public void OnSchoolWildlifeBlockBroken(MinecraftPlacedBlock block, bool silkTouch)
    {
        // No silverfish comes out under silk touch, with block drops off, or on Peaceful.
        if (block == null || !IsInfestedBlock(block.blockId) || silkTouch || !MinecraftCommandRules.GetBool("block_drops") || stats.difficulty == MinecraftPlayerStats.Difficulty.Peaceful) return;
        Vector3 feet = MinecraftBlockWorld.CellOrigin(block.cell) + new Vector3(.5f,0,.5f)*motor.unitsPerBlock;
        // The silverfish is summoned at the bottom centre of the broken cell; a summon that fails
        // is ignored so the block break still completes.
        try { Summon("minecraft:silverfish", feet, false, "temperate"); SpawnWildlifePoof(feet); }
        catch (MinecraftCommandException) {}
    }
    void SpawnWildlifePoof(Vector3 feet)
    {
        // Twenty particles spread ±0.2 blocks sideways and up to 0.3 blocks up, each with small
        // Gaussian velocity.
        for (int i = 0; i < 20; i++) MinecraftVisualEffects.SourceParticle("poof", feet + new Vector3((UnityEngine.Random.value - .5f) * .4f, UnityEngine.Random.value * .3f, (UnityEngine.Random.value - .5f) * .4f) * motor.unitsPerBlock, new Vector3(SimpleGaussian(), SimpleGaussian(), SimpleGaussian()) * .02f * motor.unitsPerBlock);
    }
    /// <summary>
    /// Pillager crossbow cycle: state 0 approaches, 1 charges, 2 waits, 3 fires when the target is
    /// visible, then the cycle returns to 0.
    /// </summary>
    void CrossbowGoal(Actor a, Vector3 destination, bool sees, out Vector3 desired, out float modifier)
    {
        // seeTime counts consecutive visible ticks upward and unseen ticks downward, resetting
        // whenever sight changes.
        if (sees != a.seeTime > 0) a.seeTime = 0;
        a.seeTime += sees ? 1 : -1;
        // The pillager keeps moving unless it is within 8 blocks (64 squared) and has seen the
        // target for 5 ticks; a pending attack delay also stops movement.
        bool repath = !(((destination - a.health.FeetPosition).sqrMagnitude <= 64f * motor.unitsPerBlock * motor.unitsPerBlock) && a.seeTime >= 5) && a.crossbowAttackDelay == 0;
        desired = Vector3.zero;
        // Movement is halved once charging starts.
        modifier = a.CrossbowState == 0 ? 1f : .5f;
        if (repath)
        {
            // The path is refreshed every 20 to 40 ticks while approaching.
            if (--a.crossbowPathDelay <= 0) { a.pathAge = 0; a.crossbowPathDelay = UnityEngine.Random.Range(20, 41); }
            desired = Direction(a, destination);
        }
        else a.crossbowPathDelay = 0;
        SetGoal(a, a.CrossbowState == 1 ? "crossbow_charging" : a.CrossbowState >= 2 ? "crossbow_aiming" : "crossbow_approach");
        if (a.CrossbowState == 0)
        { if (!repath) { a.CrossbowState = 1; a.CrossbowUseTicks = 0; a.CrossbowChargeDuration = Mathf.Max(1, 25 - 5 * (a.WildlifeWeapon?.GetEnchantment("quick_charge") ?? 0)); } }
        else if (a.CrossbowState == 1)
        {
            a.CrossbowUseTicks++;
            // Sounds fire on the tick progress crosses 20% and 50%; with 25 ticks that is tick 5
            // (0.2) and tick 13 (0.52).
            float now = (float)a.CrossbowUseTicks / a.CrossbowChargeDuration, before = (float)(a.CrossbowUseTicks - 1) / a.CrossbowChargeDuration;
            if (now >= .2f && before < .2f) MinecraftAudio.PlayAt("item.crossbow.loading_start", a.health.FeetPosition, .5f);
            if (now >= .5f && before < .5f) MinecraftAudio.PlayAt("item.crossbow.loading_middle", a.health.FeetPosition, .5f);
            if (a.CrossbowUseTicks >= a.CrossbowChargeDuration)
            { a.CrossbowState = 2; a.crossbowAttackDelay = UnityEngine.Random.Range(20, 40); MinecraftAudio.PlayAt("item.crossbow.loading_end", a.health.FeetPosition, 1f, 1f / (UnityEngine.Random.value * .5f + 1f) + .2f); }
        }
        else if (a.CrossbowState == 2) { if (--a.crossbowAttackDelay <= 0) { a.crossbowAttackDelay = 0; a.CrossbowState = 3; } }
        else if (sees) { ShootPillager(a, destination); a.CrossbowState = 0; a.CrossbowUseTicks = 0; }
    }
    /// <summary>
    /// Fires one crossbow arrow at the target. Each shot adds one damage to the crossbow; when
    /// damage reaches MaxDamage the stack count becomes 0 with a break sound.
    /// </summary>
    void ShootPillager(Actor a, Vector3 destination)
    {
        float u = motor.unitsPerBlock;
        Vector3 spawn = a.health.FeetPosition + Vector3.up * (a.Height * .85f - .1f) * u;
        float targetY = a.HasPlayerTarget ? PlayerBounds().size.y : a.mobTarget.health.BodyBounds.size.y;
        // The aim point is a third of the target's height; 20% of the horizontal distance is added
        // upward to allow for arrow drop.
        Vector3 toTarget = destination + Vector3.up * targetY / 3f - spawn; toTarget.y += new Vector2(toTarget.x, toTarget.z).magnitude * .2f;
        // Each difficulty step lowers spread by 4, so harder settings aim tighter.
        float spread = 14 - 4 * (int)stats.difficulty;
        Vector3 dir = toTarget.normalized + new Vector3(Triangle(), Triangle(), Triangle()) * .0172275f * spread;
        GameObject visual = CreateArrow(); visual.transform.SetParent(root.transform, false); visual.transform.position = spawn;
        arrows.Add(new Arrow { visual = visual, owner = a.health, position = spawn, velocity = dir * 1.6f * u, damage = 2f, piercing = a.WildlifeWeapon.GetEnchantment("piercing"), crossbow = true });
        MinecraftAudio.PlayAt("item.crossbow.shoot", spawn, 1f, 1f / (UnityEngine.Random.value * .5f + 1f) + .2f);
        MinecraftSculk.Emit(3, spawn, false, source: a.health, projectile: true);
        { var s = a.WildlifeWeapon; s.damage++; if (s.damage >= a.WildlifeWeapon.MaxDamage) { s.count = 0; MinecraftAudio.PlayAt("entity.item.break", a.health.FeetPosition); } }
    }
}
