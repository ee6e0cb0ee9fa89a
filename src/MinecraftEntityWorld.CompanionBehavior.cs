/*
 * Drives the behaviour, sounds, breeding, loot and combat reactions of companion animals (wolves,
 * cats, ocelots, rabbits) inside the entity world, plus a few predator-avoidance and utility-mob
 * helpers. TickCompanion is the per-tick entry point: it picks one goal by priority (riding,
 * panic, sit, tempt, flee the player, flee llamas, attack, follow owner, breed, wander), fills a
 * desired direction and speed modifier, and hands both to CompanionMove. This component's own
 * transform serves as the player's position throughout, for distances, following, teleporting and
 * looking. Damage callbacks from outside (OnCompanionDamaged, OnCompanionOwnerHurt) only set
 * targets and anger timers, which the next TickCompanion call acts on. Per-actor state lives on
 * Actor fields, such as wander point, timers and target.
 */
using System;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;
using UnityEngine.AI;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    bool PlayCompanionVoice(Actor a, string action)
    {
        // Drops the first ten characters of the id, so "minecraft:wolf" becomes "wolf"; the suffix
        // keys every sound below.
        string suffix = a.definition.id.Substring(10);
        if (!IsCompanion(a.definition.id)) return false;
        if (suffix == "wolf" && action == "hurt" && a.wolfArmorAbsorbed) return MinecraftAudio.PlayAt("item.wolf_armor.damage", a.health.FeetPosition, 0.4f, 1f + (UnityEngine.Random.value - UnityEngine.Random.value) * .2f);
        // Angry wolves growl. Otherwise one ambient call in three becomes a whine if tamed and
        // under 20 health, or a pant if not; the rest stay plain ambient.
        if (suffix == "wolf" && action == "ambient") action = a.petAngryTicks > 0 ? "growl" : UnityEngine.Random.Range(0, 3) == 0 ? a.petTamed && a.health.Health < 20 ? "whine" : "pant" : "ambient";
        // Tamed cats purr while in love mode, otherwise purreow one time in four. Untamed cats
        // always use the stray variant.
        if (suffix == "cat" && action == "ambient") action = a.petTamed ? (a.animalLoveTicks > 0 ? "purr" : UnityEngine.Random.Range(0, 4) == 0 ? "purreow" : "ambient") : "stray_ambient";
        // A negative ambient counter silences TickCompanionAmbient for that many ticks, because
        // its roll Random.Range(0, 1000) can never be below a negative value.
        if (action == "hurt") a.companionAmbientTime = -(suffix == "cat" ? 120 : suffix == "ocelot" ? 900 : 80);
        // Ids that IsPet accepts look up a variant-specific sound, defaulting to "classic", and
        // may get null back, which aborts. Others build "entity.<suffix>.<action>".
        string sound = IsPet(a.definition.id) ? MinecraftCompanionData.Sound(suffix, a.petSoundVariant ?? "classic", a.IsBaby, action) : "entity." + suffix + "." + action;
        if (sound == null) return false;
        // (value − value) × .2 spans −0.2 to 0.2, so an adult plays at 0.8–1.2 and a baby at
        // 1.3–1.7.
        float pitch = (a.IsBaby ? 1.5f : 1f) + (UnityEngine.Random.value - UnityEngine.Random.value) * .2f;
        // Steps play at volume .15 and eating at 1, both at fixed pitch 1. Other wolf sounds use
        // .4 and everything else uses 1.
        return MinecraftAudio.PlayAt(sound, a.health.FeetPosition, action == "step" ? .15f : action == "eat" ? 1f : suffix == "wolf" ? .4f : 1f, action == "step" || action == "eat" ? 1f : pitch);
    }
    void OnCompanionOffspring(Actor a, Actor b, Actor baby)
    {
        if (!IsCompanion(a.definition.id)) return;
        if (IsPet(a.definition.id))
        {
            // Each pet baby takes one parent's variant with even odds, is tamed to match parent a,
            // and gets a collar mixed from both parents.
            baby.petVariant = UnityEngine.Random.value < .5f ? a.petVariant : b.petVariant;
            TameCompanion(baby, a.petTamed);
            baby.petCollar = MinecraftCompanionData.MixedCollar(a.petCollar, b.petCollar);
        }
        else if (a.definition.id == "minecraft:rabbit") baby.rabbitVariant = UnityEngine.Random.Range(0, 20) == 0 ? RandomSchoolRabbit() : UnityEngine.Random.value < .5f ? a.rabbitVariant : b.rabbitVariant;
    }
    /// <summary>
    /// Returns true for every companion even when nothing drops, so the caller knows the drops were
    /// handled here.
    /// </summary>
    bool DropCompanionLoot(Actor a)
    {
        if (!IsCompanion(a.definition.id)) return false;
        // Wolf armour drops unless it carries the vanishing curse.
        if (a.wolfArmor != null && !a.wolfArmor.IsEmpty && a.wolfArmor.GetEnchantment("vanishing_curse") == 0) MinecraftDroppedItem.SpawnAt(inventory, a.wolfArmor, a.health.FeetPosition, 10);
        if (a.definition.id == "minecraft:cat") Drop(a, "string", UnityEngine.Random.Range(0, 3));
        if (a.definition.id == "minecraft:rabbit")
        {
            // Looting counts only when a player hit the rabbit recently. It adds up to looting
            // extra items per drop, rounded from a random fraction.
            int looting = a.health.RecentlyHitByPlayer ? inventory.Held?.GetEnchantment("looting") ?? 0 : 0;
            Drop(a, "rabbit_hide", UnityEngine.Random.Range(0, 2) + Mathf.RoundToInt(UnityEngine.Random.value * looting));
            // The meat drops cooked if the rabbit was burning, or if the player hit it recently
            // while holding a fire-aspect item.
            bool cooked = a.health.IsBurning || (a.health.RecentlyHitByPlayer && (inventory.Held?.GetEnchantment("fire_aspect") ?? 0) > 0);
            Drop(a, cooked ? "cooked_rabbit" : "rabbit", 1 + Mathf.RoundToInt(UnityEngine.Random.value * looting));
            // The foot chance is 10% plus 3% per looting level, e.g. looting 3 gives 0.1 + 0.09 =
            // 19%.
            if (a.health.RecentlyHitByPlayer && UnityEngine.Random.value < .1f + .03f * looting) Drop(a, "rabbit_foot", 1);
        }
        return true;
    }
    /// <summary>
    /// Turns an NPC into an Actor target. A tracked actor is returned as is; an untracked NPC is
    /// wrapped in a throwaway Actor whose definition size is its body bounds converted to blocks.
    /// Unavailable NPCs give null.
    /// </summary>
    Actor CompanionTarget(MinecraftNpcHealth npc)
    {
        if (npc == null || !npc.IsAvailable) return null;
        Actor target = FindActor(npc);
        if (target != null) return target;
        Bounds bounds = npc.BodyBounds;
        return new Actor { health = npc, definition = new Definition("native_target", npc.DisplayName, bounds.size.x / motor.unitsPerBlock, bounds.size.y / motor.unitsPerBlock, npc.MaxHealth, 0, 0, 0, 0, false, false) { id = npc.EntityId, model = null } };
    }
    bool WolfMayAttack(Actor wolf, MinecraftNpcHealth npc)
    {
        // Wolves never target themselves, creepers or ghasts.
        if (npc == null || npc == wolf.health || !npc.IsAvailable || npc.EntityId == "minecraft:creeper" || npc.EntityId == "minecraft:ghast") return false;
        // && binds tighter than ||: untracked NPCs are always fair game, while tracked ones are
        // spared if they are tamed pets or tamed llamas.
        Actor target = FindActor(npc); return target == null || !target.petTamed && (!IsLlamaKind(target.definition.id) || !target.llamaTamed);
    }
    public void OnCompanionOwnerHurt(MinecraftNpcHealth attacker)
    {
        if (attacker == null || !attacker.IsAvailable) return;
        // Every tamed wolf that is not ordered to sit and is available turns on whoever hurt the
        // owner. The false flag marks a mob target rather than the player.
        foreach (Actor wolf in actors) if (wolf.definition.id == "minecraft:wolf" && wolf.petTamed && !wolf.petOrderedSit && wolf.health != null && wolf.health.IsAvailable && WolfMayAttack(wolf, attacker)) SetRetaliationTarget(wolf, CompanionTarget(attacker), false);
    }
    public void OnCompanionDamaged(MinecraftNpcHealth victim, string type, Vector3? source, bool player, MinecraftNpcHealth attacker)
    {
        Actor a0 = FindActor(victim);
        // When the player flag is set and damage has a source, tamed wolves join in against the
        // victim, except for fall and generic-kill damage.
        if (player && source.HasValue && type != "minecraft:fall" && type != "minecraft:generic_kill") foreach (Actor wolf in actors) if (wolf.definition.id == "minecraft:wolf" && wolf.petTamed && !wolf.petOrderedSit && wolf.health != null && wolf.health.IsAvailable && WolfMayAttack(wolf, victim)) SetRetaliationTarget(wolf, CompanionTarget(victim), false);
        Actor a = a0; if (a == null || !IsCompanion(a.definition.id)) return;
        // A hurt wolf always stops sitting. It then skips retaliation for sourceless or
        // self-inflicted damage, for hits on a tamed wolf by the player, for unavailable
        // non-player attackers, and for attackers WolfMayAttack protects. A player hit also angers
        // it for 400–780 ticks and recruits untamed, targetless wolves within 16 blocks of the
        // victim.
        if (a.definition.id == "minecraft:wolf") { a.petOrderedSit = a.petSitting = false; if (!source.HasValue || attacker == victim || a.petTamed && player) return; if (!player && (attacker == null || !attacker.IsAvailable)) return; if (a.petTamed && !player && !WolfMayAttack(a, attacker)) return; SetRetaliationTarget(a, player ? null : CompanionTarget(attacker), player); if (player) a.petAngryTicks = UnityEngine.Random.Range(400, 781); float radius = 16f * motor.unitsPerBlock; foreach (Actor n in actors) if (n != a && n.definition.id == "minecraft:wolf" && !n.petTamed && n.health != null && n.health.IsAvailable && !n.HasPlayerTarget && n.mobTarget == null && (n.health.FeetPosition - victim.FeetPosition).sqrMagnitude <= radius * radius) { SetRetaliationTarget(n, player ? null : CompanionTarget(attacker), player); if (player) n.petAngryTicks = UnityEngine.Random.Range(400, 781); } }
        else if (a.definition.id == "minecraft:rabbit" && a.rabbitVariant == 99 && source.HasValue) SetRetaliationTarget(a, player ? null : CompanionTarget(attacker), player);
    }
    /// <summary>
    /// Tries to place a following pet near the player. Returns false without moving when the pet is
    /// ordered to sit, mounted or leashed, or when the player is a spectator or dead.
    /// </summary>
    bool TryCompanionTeleport(Actor a)
    {
        if (a.petOrderedSit || a.health.IsMounted || MinecraftLeads.IsLeashed(a.health) || manager.isSpectator || stats.IsDead) return false;
        float scale = motor.unitsPerBlock; Vector3Int p = MinecraftBlockWorld.WorldCell(transform.position);
        // Each of up to 10 tries picks a cell offset −3..3 on x and z and −1..1 vertically around
        // the player's cell.
        for (int i = 0; i < 10; i++)
        {
            int dx = UnityEngine.Random.Range(-3, 4), dz = UnityEngine.Random.Range(-3, 4);
            // Skipping the inner 3×3 keeps every candidate at least two cells from the player on
            // one axis.
            if (Math.Abs(dx) < 2 && Math.Abs(dz) < 2) continue;
            Vector3 destination = MinecraftBlockWorld.CellOrigin(p + new Vector3Int(dx, UnityEngine.Random.Range(-1, 2), dz)) + new Vector3(.5f, 0, .5f) * scale;
            // Snaps to the nav mesh within about half a block when possible. Otherwise the raw
            // cell centre is still tested.
            if (NavMesh.SamplePosition(destination, out NavMeshHit hit, .51f * scale, NavMesh.AllAreas)) destination = hit.position;
            if (!SafeDestination(a, destination)) continue;
            MinecraftPlacedBlock ground = GetComponent<MinecraftBlockWorld>().BlockAt(MinecraftBlockWorld.WorldCell(destination - Vector3.up * .01f));
            // Leaves are rejected as ground.
            if (ground != null && MinecraftBlockCatalog.HasTag(ground.blockId, "leaves")) continue;
            Bounds box = new Bounds(destination + Vector3.up * a.Height * scale / 2f, new Vector3(a.definition.width, a.Height, a.definition.width) * scale);
            // The pet's box at the destination must not overlap the player or any other available
            // NPC.
            if (box.Intersects(PlayerBounds()) || MinecraftNpcHealth.All.Any(n => n != null && n != a.health && n.IsAvailable && box.Intersects(n.BodyBounds))) continue;
            // Clears velocity, fall distance, path age and interpolation so the pet does not carry
            // old motion or fall damage to its new spot.
            a.health.TeleportFeet(destination); a.motionReady = false; a.vx = a.vz = a.vertical = 0; a.fallDistance = 0; a.pathAge = 0; ResetInterpolation(a); return true;
        }
        return false;
    }
    /// <summary>
    /// Keeps a flee point in a.wander and returns the direction toward it. It replans every 20
    /// ticks, or sooner once the pet is within half a block (0.25 squared) of the current point.
    /// </summary>
    Vector3 CompanionAvoid(Actor a, Vector3 danger)
    {
        float scale = motor.unitsPerBlock; Vector3 position = a.health.FeetPosition;
        if (a.petAvoidTicks-- <= 0 || (a.wander - position).sqrMagnitude < scale * scale * .25f)
        {
            a.petAvoidTicks = 20;
            // Flat direction away from the danger. If the pet stands on the danger, a random
            // horizontal direction is used.
            Vector3 away = position - danger; away.y = 0; if (away.sqrMagnitude < .001f) away = UnityEngine.Random.insideUnitSphere; away.y = 0; away.Normalize();
            // If none of the tries below succeeds, the flee point is the pet's own position, so it
            // stays put until the next replan.
            a.wander = position;
            for (int i = 0; i < 10; i++)
            {
                // Candidates lie 6–16 blocks along the away direction with up to ±4 blocks of
                // sideways jitter. The first safe one farther from the danger than the pet is
                // kept.
                Vector3 destination = position + (away * UnityEngine.Random.Range(6, 17) + new Vector3(UnityEngine.Random.Range(-4, 5), 0, UnityEngine.Random.Range(-4, 5))) * scale;
                if (NavMesh.SamplePosition(destination, out NavMeshHit hit, scale, NavMesh.AllAreas)) destination = hit.position;
                if (SafeDestination(a, destination) && (destination - danger).sqrMagnitude > (position - danger).sqrMagnitude) { a.wander = destination; break; }
            }
        }
        SetGoal(a, "avoid"); return Direction(a, a.wander);
    }
    /// <summary>
    /// Handles food temptation for untamed cats and ocelots only, and returns false when not
    /// tempting.
    /// </summary>
    bool CompanionTempt(Actor a, float distance, out Vector3 desired)
    {
        desired = Vector3.zero;
        if ((a.definition.id != "minecraft:cat" && a.definition.id != "minecraft:ocelot") || a.petTamed) return false;
        // A tempt candidate needs a living, non-spectator player within 10 blocks holding food
        // this animal accepts.
        bool candidate = !manager.isSpectator && !stats.IsDead && distance <= 10 && HoldsFood(a);
        Vector2 angles = new Vector2(manager.minecraftCamera.transform.eulerAngles.x, transform.eulerAngles.y); bool gaze = !a.ocelotTrusting && !a.catSelectedPlayer;
        // For wary animals within 6 blocks, temptation breaks if the player moved more than 0.1
        // block from the stored spot or changed pitch or yaw by more than 5 degrees.
        if (a.tempting && gaze && distance < 6 && ((transform.position - a.temptPlayerPosition).sqrMagnitude > .01f * motor.unitsPerBlock * motor.unitsPerBlock || Mathf.Abs(Mathf.DeltaAngle(angles.x, a.temptPlayerAngles.x)) > 5 || Mathf.Abs(Mathf.DeltaAngle(angles.y, a.temptPlayerAngles.y)) > 5)) candidate = false;
        if (a.temptCooldown > 0) a.temptCooldown--;
        // Losing temptation starts a 100-tick cooldown before a new one can begin.
        if (a.tempting && !candidate) { a.tempting = false; a.temptCooldown = 100; }
        if (candidate && !a.tempting && a.temptCooldown == 0) { a.tempting = true; a.temptPlayerPosition = transform.position; a.temptPlayerAngles = angles; }
        // Angles are refreshed every tick, so the 5-degree test measures turning per tick. The
        // stored position only follows the player beyond 6 blocks.
        if (!a.tempting) return false; if (distance >= 6) a.temptPlayerPosition = transform.position; a.temptPlayerAngles = angles;
        if (a.definition.id == "minecraft:cat")
        {
            // Cats randomly pick the player (1 in 600 per tick) or drop them (1 in 500), which
            // turns off the gaze rule.
            if (!a.catSelectedPlayer && UnityEngine.Random.Range(0, 600) == 0) a.catSelectedPlayer = true;
            else if (UnityEngine.Random.Range(0, 500) == 0) a.catSelectedPlayer = false;
            if (a.age % 100 == 0) PlayCompanionVoice(a, "beg_for_food");
        }
        // Inside 2.5 blocks the animal stops and only looks at the player.
        SetGoal(a, "tempt"); desired = distance < 2.5f ? Vector3.zero : Direction(a, transform.position); return true;
    }
    /// <summary>
    /// Returns false for non-companions so the caller can run other logic. Rabbits are delegated to
    /// TickRabbit.
    /// </summary>
    bool TickCompanion(Actor a)
    {
        if (!IsCompanion(a.definition.id)) return false;
        if (a.health.IsMounted) { a.Goal = "riding"; a.petSitting = false; return true; }
        if (a.definition.id == "minecraft:rabbit") return TickRabbit(a);
        float scale = motor.unitsPerBlock; Vector3 feet = a.health.FeetPosition; float distance = Vector3.Distance(feet, transform.position) / scale;
        bool wolf = a.definition.id == "minecraft:wolf", cat = a.definition.id == "minecraft:cat", selector = a.age % 2 == 0;
        // The anger timer reaching zero ends player targeting.
        if (a.petAngryTicks > 0 && --a.petAngryTicks == 0) a.HasPlayerTarget = false;
        // Player targets are dropped in creative or spectator mode, on death, or beyond 32 blocks.
        if (a.HasPlayerTarget && (manager.isCreative || manager.isSpectator || stats.IsDead || distance > 32)) a.HasPlayerTarget = false;
        // 1024 is 32 squared, so mob targets are also dropped beyond 32 blocks or when
        // unavailable.
        if (a.mobTarget != null && (a.mobTarget.health == null || !a.mobTarget.health.IsAvailable || (a.mobTarget.health.FeetPosition - feet).sqrMagnitude > 1024 * scale * scale)) a.mobTarget = null;
        Vector3 desired = Vector3.zero; float modifier = 1f; bool look = false;
        // Wolves panic only on environmental damage types; cats panic on the wider panic-causes
        // tag. Either way the damage must be at most 40 ticks old.
        bool immediateHurt = wolf && MinecraftDamageTypes.Get(a.health.LastDamageType ?? "generic")?.Has("panic_environmental_causes") == true;
        bool panicCause = (wolf || cat) && a.health.LastDamageAge <= 40 && (wolf ? immediateHurt : MinecraftDamageTypes.Get(a.health.LastDamageType ?? "generic")?.Has("panic_causes") == true);
        // Sitting needs a sit order, solid ground and no fluid, so an ordered wolf in water keeps
        // moving.
        a.petSitting = a.petOrderedSit && a.grounded && a.FluidKind == null;
        if (panicCause || a.panicking)
        {
            // The panic destination is chosen once per episode, and the episode ends within half a
            // block of it.
            if (!a.panicking) { a.panicking = true; a.wander = PanicDestination(a); }
            if ((a.wander - feet).sqrMagnitude < scale * scale * .25f) a.panicking = false;
            SetGoal(a, "panic"); desired = Direction(a, a.wander); modifier = 1.5f; a.petSitting = false;
            // A tamed pet that panics 12 or more blocks from the player tries to teleport every 10
            // ticks.
            if (a.petTamed && distance >= 12 && a.age % 10 == 0) TryCompanionTeleport(a);
        }
        else if (a.petSitting) { SetGoal(a, "sit"); a.vx = a.vz = 0; }
        else if (CompanionTempt(a, distance, out desired)) { modifier = .6f; look = true; }
        else if (!wolf && !a.petTamed && !a.ocelotTrusting && !manager.isCreative && !manager.isSpectator && !stats.IsDead && distance < 16 && Visible(a, transform.position + Vector3.up * motor.EyeHeight * scale)) { desired = CompanionAvoid(a, transform.position); modifier = distance < 7 ? 1.33f : .8f; }
        else
        {
            // selector is true on even ticks. Scans for llamas happen on one in five of those
            // ticks.
            if (wolf && !a.petTamed && a.mobTarget == null && !a.HasPlayerTarget && selector && UnityEngine.Random.Range(0, 5) == 0)
            {
                // Each llama rolls Random.Range(0, 5) separately, so stronger llamas within 24
                // blocks (576 = 24²) scare more often.
                Actor herd = Array.Find(actors.ToArray(), n => IsLlamaKind(n.definition.id) && n.health != null && n.health.IsAvailable && n.llamaStrength >= UnityEngine.Random.Range(0, 5) && (n.health.FeetPosition - feet).sqrMagnitude < 576 * scale * scale && Visible(a, n.health.BodyBounds.center));
                if (herd != null) { a.threat = herd; a.petAvoidTicks = 40; }
            }
            // The wolf flees the llama at 1.5 speed while it stays within 24 blocks, then forgets
            // it.
            if (wolf && !a.petTamed && a.threat != null && a.threat.health != null && a.threat.health.IsAvailable && (a.threat.health.FeetPosition - feet).sqrMagnitude < 576 * scale * scale) { desired = CompanionAvoid(a, a.threat.health.FeetPosition); modifier = 1.5f; }
            else
            {
                a.threat = null;
                if (a.mobTarget == null && !a.HasPlayerTarget && selector && UnityEngine.Random.Range(0, 5) == 0)
                {
                    // Prey search radius is 16 blocks (256 = 16²), and the nearest visible prey
                    // wins.
                    float nearest = 256 * scale * scale;
                    foreach (Actor n in actors)
                    {
                        if (n == a || n.health == null || !n.health.IsAvailable) continue; string id = n.definition.id;
                        // Wolves always hunt skeleton kinds and hunt sheep and rabbits only while
                        // untamed. Untamed cats hunt rabbits, and the remaining kind hunts
                        // chickens.
                        bool prey = wolf ? IsSkeletonFamily(id) || id == "minecraft:wither_skeleton" || (!a.petTamed && (id == "minecraft:sheep" || id == "minecraft:rabbit")) : !a.petTamed && (cat ? id == "minecraft:rabbit" : id == "minecraft:chicken");
                        if (!prey) continue; float d2 = (n.health.FeetPosition - feet).sqrMagnitude; if (d2 >= nearest || !Visible(a, n.health.BodyBounds.center)) continue; nearest = d2; a.mobTarget = n;
                    }
                }
                if (a.HasPlayerTarget || a.mobTarget != null)
                {
                    // dd is the squared distance in blocks.
                    SetGoal(a, "attack"); Vector3 victim = a.HasPlayerTarget ? transform.position : a.mobTarget.health.FeetPosition; float dd = (victim - feet).sqrMagnitude / (scale * scale);
                    desired = Direction(a, victim); bool sight = Visible(a, a.HasPlayerTarget ? transform.position + Vector3.up * motor.EyeHeight * scale : a.mobTarget.health.BodyBounds.center);
                    // Wolves test melee with bounding boxes. Others must be within twice their
                    // width.
                    float limit = a.definition.width * 2; bool mayStrike = wolf ? (a.HasPlayerTarget ? WithinMeleeRange(a) : WithinCompanionMelee(a, a.mobTarget.health)) : dd <= limit * limit;
                    // Non-wolves sprint (1.33) between strike range and 4 blocks, crouch (.6)
                    // within 15 blocks, and walk (.8) beyond. Example: dd = 100 (10 blocks) gives
                    // .6.
                    if (!wolf) modifier = dd > limit * limit && dd < 16 ? 1.33f : dd < 225 ? .6f : .8f;
                    // Pounce: grounded, 2–4 blocks away, even tick, one in three. It keeps 20% of
                    // the current velocity and adds 0.4 toward the victim.
                    if (a.grounded && dd >= 4 && dd <= 16 && selector && UnityEngine.Random.Range(0, 3) == 0) { Vector3 leap = victim - feet; leap.y = 0; leap.Normalize(); a.vx = a.vx * .2f + leap.x * .4f; a.vz = a.vz * .2f + leap.z * .4f; a.vertical = wolf ? .4f : .3f; }
                    if (sight && mayStrike && a.attackCooldown == 0)
                    {
                        // Damage is the definition damage + 3 × (strength amplifier + 1) − 4 ×
                        // (weakness amplifier + 1), floored at 0. If both amplifiers return −1 the
                        // terms cancel; a strength amplifier of 0 adds 3.
                        float message = Mathf.Max(0, a.definition.damage + 3 * (a.health.Amplifier("strength") + 1) - 4 * (a.health.Amplifier("weakness") + 1));
                        // Every strike, on either target kind, sets a 20-tick cooldown.
                        if (a.HasPlayerTarget) combat.ReceiveNpcAttack(a.health, message); else a.mobTarget.health.DamageByType(message, feet, "mob_attack", false, a.health, 0f); a.attackCooldown = 20;
                    }
                }
                else
                {
                    // Following has hysteresis: it starts at 10 blocks and continues until within
                    // 5 blocks for cats or 2 for others. Teleport attempts happen every 10 ticks
                    // at 12 or more blocks.
                    if (a.petTamed && !a.petOrderedSit && !MinecraftLeads.IsLeashed(a.health) && !manager.isSpectator && !stats.IsDead && (a.petFollowing ? distance > (cat ? 5 : 2) : distance >= 10))
                    {
                        a.petFollowing = true; SetGoal(a, "follow_owner"); look = true; if (--a.petTeleportCooldown <= 0) { a.petTeleportCooldown = 10; if (distance >= 12) TryCompanionTeleport(a); }
                        desired = Direction(a, transform.position);
                    }
                    else
                    {
                        a.petFollowing = false;
                        // Breeding takes over when AnimalBreedGoal finds a goal; otherwise the pet
                        // wanders.
                        if (AnimalBreedGoal(a, out desired)) modifier = cat ? .8f : 1;
                        else { desired = CompanionWander(a, selector, out look); modifier = wolf ? 1 : .8f; }
                    }
                }
            }
        }
        // In fluid, 80% of ticks add 0.04 of lift so the pet floats.
        if (a.petLeapTicks > 0) a.petLeapTicks--; if (a.FluidKind != null && UnityEngine.Random.value < .8f) a.vertical += .04f;
        // Crouch and sprint are read back from the exact modifiers .6 and 1.33 set above, so
        // changing those numbers changes the animation. Wolves never use either.
        a.catCrouching = !wolf && desired.sqrMagnitude > .001f && modifier == .6f;
        a.catSprinting = !wolf && desired.sqrMagnitude > .001f && modifier == 1.33f;
        CompanionMove(a, desired, modifier, look);
        if (wolf) TickWolfPresentation(a, distance);
        TickCompanionAmbient(a);
        return true;
    }
    /// <summary>
    /// Bounds.Expand grows the total size, so each horizontal side grows by the margin, (√2.04 −
    /// 0.6) ≈ 0.83 blocks.
    /// </summary>
    bool WithinCompanionMelee(Actor a, MinecraftNpcHealth victim)
    {
        Bounds box = a.health.BodyBounds; float margin = (Mathf.Sqrt(2.04f) - .6f) * motor.unitsPerBlock;
        box.Expand(new Vector3(margin * 2, 0, margin * 2)); return box.Intersects(victim.BodyBounds);
    }
    Vector3 CompanionWander(Actor a, bool selector, out bool look)
    {
        // The pet looks around only when the player is within 8 blocks.
        float scale = motor.unitsPerBlock; Vector3 feet = a.health.FeetPosition; look = !manager.isSpectator && (transform.position - feet).sqrMagnitude < 64 * scale * scale;
        // Arriving from another goal resets the wander point to the feet. At rest, on even ticks,
        // there is a 1 in 60 chance to choose a new point within 10 blocks.
        if (a.Goal != "wander" && a.Goal != "idle") a.wander = feet; if (selector && (a.wander - feet).sqrMagnitude < scale * scale * .25f && UnityEngine.Random.Range(0, 60) == 0) a.wander = RandomDestination(a, 10);
        if ((a.wander - feet).sqrMagnitude > scale * scale * .25f) { SetGoal(a, "wander"); return Direction(a, a.wander); }
        SetGoal(a, "idle"); return Vector3.zero;
    }
    void CompanionMove(Actor a, Vector3 desired, float modifier, bool look = false)
    {
        // When physics owns the body, velocity is cleared and nothing else is updated.
        if (a.health.PhysicsOwnsMotion) { a.vx = a.vz = a.vertical = 0; return; }
        // The speed multiplier is 1 + 0.2 × (speed amplifier + 1) − 0.15 × (slowness amplifier +
        // 1), clamped at 0.
        float speed = a.definition.speed * modifier * Mathf.Max(0, 1 + .2f * (a.health.Amplifier("speed") + 1) - .15f * (a.health.Amplifier("slowness") + 1)); Vector3 moved = Move(a, desired, speed, false); desired.y = 0;
        // The body turns at most 90 degrees per call toward the horizontal move direction.
        if (desired.sqrMagnitude > .001f) a.health.transform.rotation = Quaternion.RotateTowards(a.health.transform.rotation, Quaternion.LookRotation(desired), 90);
        a.body.rotation = Quaternion.identity;
        // The head faces the player when look is set, otherwise the mob target, otherwise the move
        // direction.
        Vector3 target = (look ? transform.position : a.mobTarget != null ? a.mobTarget.health.FeetPosition : a.health.FeetPosition + desired) - a.health.FeetPosition;
        // Head yaw is relative to the body, clamped to ±75 degrees.
        float yaw = target.sqrMagnitude > .001f ? Mathf.Clamp(Mathf.DeltaAngle(a.health.transform.eulerAngles.y, Mathf.Atan2(target.x, target.z) * Mathf.Rad2Deg), -75, 75) : 0;
        // The head turns at most 30 degrees per call. Ground distance counts 0.6 per block, so
        // moving 0.25 block per tick gives a step, a wolf step sound and a sculk vibration about
        // every 7 ticks.
        a.headYaw = Mathf.MoveTowardsAngle(a.headYaw, yaw, 30); if (a.grounded && a.FluidKind == null) { a.stepDistance += new Vector2(moved.x, moved.z).magnitude / motor.unitsPerBlock * .6f; if (a.stepDistance >= 1) { a.stepDistance %= 1; if (a.definition.id == "minecraft:wolf") PlayCompanionVoice(a, "step"); MinecraftSculk.Emit(1, a.health.FeetPosition, false, false, a.health, false); } }
    }
    void TickWolfPresentation(Actor a, float distance)
    {
        // Begging eases 40% per tick toward 1 when the player is within 8 blocks holding food or a
        // bone in either hand.
        a.wolfBegOld = a.wolfBeg; int desiredBeg = distance < 8 && !manager.isSpectator && (HoldsFood(a) || inventory.Held?.id == "minecraft:bone" || inventory.Offhand?.id == "minecraft:bone") ? 1 : 0; a.wolfBeg += (desiredBeg - a.wolfBeg) * .4f; a.wolfShakeOld = a.wolfShake;
        if (a.FluidKind == "water") { a.wolfWet = true; a.wolfShake = 0; }
        else if (a.wolfWet && a.grounded && (a.Goal == "idle" || a.Goal == "sit") || a.wolfShake > 0) { if (a.wolfShake == 0) MinecraftAudio.PlayAt("entity.wolf.shake", a.health.FeetPosition, .4f, 1f + (UnityEngine.Random.value - UnityEngine.Random.value) * .2f); a.wolfShake += .05f; if (a.wolfShake >= 2) { a.wolfWet = false; a.wolfShake = a.wolfShakeOld = 0; } }
    }
    void TickCompanionAmbient(Actor a, string action = "ambient")
    {
        // The chance per tick is counter/1000, and the counter grows by one each tick. Starting
        // from −80, a sound is impossible for 80 ticks, and 10 ticks later the chance is 1%.
        if (UnityEngine.Random.Range(0, 1000) >= a.companionAmbientTime++) return;
        a.companionAmbientTime = -(a.definition.id == "minecraft:cat" ? 120 : a.definition.id == "minecraft:ocelot" ? 900 : 80);
        Sound(a, action);
    }
    /// <summary>
    /// Makes creepers flee cats and ocelots unless their fuse is lit, and skeleton kinds flee
    /// wolves, when the predator is visible within 6 blocks. Returns true when it has taken over
    /// movement, after cancelling any bow draw.
    /// </summary>
    bool AvoidCompanionPredator(Actor a)
    {
        string id = a.definition.id; if (id != "minecraft:creeper" && !IsSkeletonFamily(id) && id != "minecraft:wither_skeleton") return false;
        if (a.definition.id == "minecraft:creeper" && a.fuseTicks > 0) return false; float radius = (id == "minecraft:creeper" ? 6 : 6) * motor.unitsPerBlock;
        Actor predator = Array.Find(actors.ToArray(), n => n.health != null && n.health.IsAvailable && (id == "minecraft:creeper" ? n.definition.id == "minecraft:cat" || n.definition.id == "minecraft:ocelot" : n.definition.id == "minecraft:wolf") && (n.health.FeetPosition - a.health.FeetPosition).sqrMagnitude < radius * radius && Visible(a, n.health.BodyBounds.center));
        if (predator == null) return false; a.usingBow = false; a.bowTicks = 0; Vector3 desired = CompanionAvoid(a, predator.health.FeetPosition); CompanionMove(a, desired, id == "minecraft:creeper" ? 1.2f : 1.2f, false); return true;
    }
    public static bool IsUtilityMob(string id) { return id == "minecraft:copper_golem" || id == "minecraft:sulfur_cube"; }
    void InitializeUtilityMob(Actor a, bool initialize)
    {
        // Copper golems get a 60–99 tick cooldown and a next idle 200–239 ticks ahead. The spawn
        // sound plays only on first initialisation.
        if (a.definition.id == "minecraft:copper_golem") { a.copperCooldown = UnityEngine.Random.Range(60, 100); a.copperNextIdle = a.age + UnityEngine.Random.Range(200, 240); if (initialize) MinecraftAudio.PlayAt("entity.copper_golem.spawn", a.health.FeetPosition); }
        // Sulfur cubes refresh their age and take the body's current yaw as their cube yaw.
        if (a.definition.id == "minecraft:sulfur_cube") { RefreshSulfurAge(a); a.cubeYaw = a.health.transform.eulerAngles.y; }
    }
}
