/*
 * Runs the per-tick behavior of wild passive mobs such as allays, bees, parrots, armadillos, polar
 * bears, foxes and pandas, and reacts to damage and note block events for them. TickWildPassive is
 * the entry point: it returns false for other mobs, refreshes the shared jukebox scan and the
 * per-actor timers and targets, then hands the allay and bee to their own tick methods. Every
 * other mob goes through the shared attack-or-passive movement that ends in CompanionMove. Per-mob
 * state lives on Actor fields, while wildMusicScan and wildMusicPositions are shared by every
 * actor. Distances are in world units and are scaled by motor.unitsPerBlock to become blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    // ---- integrated wild entities -------------------------------------

    public void AfterWildPassiveDamage(MinecraftNpcHealth health, string type,
        Vector3? source, bool player, MinecraftNpcHealth attacker)
    {
        // Damage to an unknown actor or to a mob that is not wild passive changes nothing. Any
        // damage wakes the mob and makes it stand.
        Actor actor = FindActor(health);
        if (actor == null || !IsWildPassive(actor.definition.id)) return;
        actor.wildSleeping = actor.wildSit = false;
        if (actor.definition.id == "minecraft:armadillo")
        {
            // An armadillo reacts only to damage that has a source position. Fear is set to 80
            // ticks, which TickWildPassive counts down while the armadillo stays rolled.
            if (source.HasValue)
            {
                actor.armadilloFear = 80;
                SetArmadilloState(actor, "rolling");
            }
        }
        else if ((actor.definition.id == "minecraft:bee" && !actor.beeStung) ||
                 (actor.definition.id == "minecraft:polar_bear" && !actor.IsBaby) ||
                 actor.definition.id == "minecraft:panda")
        {
            // Damage with no source position, or from an unknown non-player attacker, leaves the
            // mob calm. Stung bees and bear cubs never reach this point because of the condition
            // above.
            if (!source.HasValue || (!player && attacker == null)) return;
            SetRetaliationTarget(actor, player ? null : CompanionTarget(attacker), player);
            // Range with int bounds excludes the upper bound, so anger lasts 400 to 780 ticks.
            actor.wildAngryTicks = UnityEngine.Random.Range(400, 781);
            // Bees and polar bears recruit other non-baby members of their own kind within 20
            // blocks and give them the same anger time; pandas do not recruit. With unitsPerBlock
            // 1, the cut-off is 400 squared units.
            if (actor.definition.id == "minecraft:bee" ||
                actor.definition.id == "minecraft:polar_bear")
                foreach (Actor other in actors)
                    if (other != actor && other.definition.id == actor.definition.id
                        && !other.IsBaby && other.health != null && other.health.IsAvailable
                        && (other.health.FeetPosition - health.FeetPosition).sqrMagnitude
                            <= 20f * 20f * motor.unitsPerBlock * motor.unitsPerBlock)
                    {
                        SetRetaliationTarget(other, player ? null : CompanionTarget(attacker), player);
                        other.wildAngryTicks = actor.wildAngryTicks;
                    }
        }
    }

    /// <summary>
    /// Every available allay within 16 blocks remembers the point for 600 ticks. TickAllay counts
    /// this down and, while it is positive, an owned allay flies to the point.
    /// </summary>
    public void NotifyAllayNoteBlock(Vector3 point)
    {
        foreach (Actor actor in actors)
            if (actor.definition.id == "minecraft:allay" && actor.health != null
                && actor.health.IsAvailable
                && (actor.health.FeetPosition - point).sqrMagnitude
                    <= 16f * 16f * motor.unitsPerBlock * motor.unitsPerBlock)
            {
                actor.allayNotePosition = point;
                actor.allayNoteTicks = 600;
            }
    }

    // Playing jukeboxes are rescanned once every 20 world ticks.
    void UpdateWildMusic()
    {
        // Example: if the last scan was at tick 100, ticks 101 to 119 return early and tick 120
        // rescans.
        if (motor.WorldTickCount - wildMusicScan < 20) return;
        wildMusicScan = motor.WorldTickCount;
        // The list is cleared before it is rebuilt, so jukeboxes that have stopped drop out of the
        // dancing check.
        wildMusicPositions.Clear();
        foreach (MinecraftPlacedBlock block in GetComponent<MinecraftBlockWorld>().PlacedBlocks)
        {
            if (block == null || block.blockId != "minecraft:jukebox") continue;
            MinecraftContainerBlock container = block.GetComponent<MinecraftContainerBlock>();
            // A jukebox without a container component counts as not playing.
            if (container?.playing == true) wildMusicPositions.Add(block.transform.position);
        }
    }

    void SetArmadilloState(Actor a, string state)
    {
        // Repeating the current state does nothing, so the pose timer and the sound change only on
        // a real transition. wildPoseStart drives the rolling and unrolling timers in
        // TickWildPassive.
        if (a.armadilloState == state) return;
        a.armadilloState = state; a.wildPoseStart = a.age;
        // The scared state makes no sound. Rolling plays roll, idle plays unroll_finish, and every
        // other state plays unroll_start.
        if (state != "scared") WildUseSound(a, state == "rolling" ? "roll" :
            state == "idle" ? "unroll_finish" : "unroll_start", 1f);
    }

    bool HasPandaBamboo(Actor a)
    {
        // The result is cached for 20 ticks of actor age. The search box is 15 by 15 columns
        // around the feet and spans three layers from feet level upward. Example: with feet at
        // (10,64,10), bamboo at (17,66,3) counts, but bamboo at (18,64,10) or (10,67,10) does not.
        if (a.age - a.pandaBambooCheck < 20) return a.pandaHasBamboo;
        a.pandaBambooCheck = a.age; a.pandaHasBamboo = false;
        Vector3Int feet = MinecraftBlockWorld.WorldCell(a.health.FeetPosition);
        foreach (MinecraftPlacedBlock block in GetComponent<MinecraftBlockWorld>().PlacedBlocks)
            if (block.blockId == "minecraft:bamboo" && Mathf.Abs(block.cell.x - feet.x) < 8 &&
                Mathf.Abs(block.cell.z - feet.z) < 8 && block.cell.y >= feet.y &&
                block.cell.y < feet.y + 3)
            { a.pandaHasBamboo = true; break; }
        return a.pandaHasBamboo;
    }

    void WildFly(Actor a, Vector3 target, float speed)
    {
        // desire is measured in blocks, so 0.04 means 0.2 of a block. Farther away than that,
        // velocity grows by speed×0.1 per call toward the target; closer, it decays by 20% per
        // call.
        Vector3 desire = (target - a.health.FeetPosition) / motor.unitsPerBlock;
        if (desire.sqrMagnitude > 0.04f) a.specialVelocity += desire.normalized * speed * .1f; else a.specialVelocity *= .8f;
        // Movement is handed to MoveGhast with the updated specialVelocity.
        MoveGhast(a);
        Vector3 flat = a.specialVelocity; flat.y = 0f;
        // Yaw turns toward the horizontal velocity by at most 30 degrees per call. The turn is
        // skipped while the mob nearly hovers, because LookRotation needs a nonzero vector.
        if (flat.sqrMagnitude > .0001f) a.health.transform.rotation = Quaternion.RotateTowards(a.health.transform.rotation, Quaternion.LookRotation(flat), 30f);
        a.body.rotation = Quaternion.identity; a.headYaw = 0f;
    }

    Vector3 WildAirWander(Actor a)
    {
        float scale = motor.unitsPerBlock; Vector3 feet = a.health.FeetPosition;
        // A new destination is chosen when the pre-decremented timer runs out or the mob is within
        // 0.4 block of it. The new point lies up to 6 blocks away horizontally and 2 blocks
        // vertically from the current feet, and the timer is set to 40 to 99 ticks.
        if (--a.wildIdle <= 0 || (a.wildDestination - feet).sqrMagnitude < .16f * scale * scale)
        {
            a.wildIdle = UnityEngine.Random.Range(40, 100);
            a.wildDestination = feet + new Vector3(UnityEngine.Random.Range(-6f, 6f),
                UnityEngine.Random.Range(-2f, 2f), UnityEngine.Random.Range(-6f, 6f)) * scale;
        }
        return a.wildDestination;
    }

    MinecraftDroppedItem FindWildItem(Actor a, bool allay)
    {
        // The radius is compared in squared blocks and shrinks to each accepted distance, so the
        // closest visible qualifying item wins. An allay only accepts items with the same id as
        // its held stack. Items still under a pickup delay are skipped.
        float radiusSquared = allay ? 32f * 32f : 8f * 8f;
        MinecraftDroppedItem item = null; float scale = motor.unitsPerBlock;
        foreach (MinecraftDroppedItem entry in MinecraftDroppedItem.All)
        {
            if (entry == null || entry.stack == null || entry.stack.IsEmpty || entry.PickupDelayTicks > 0)
                continue;
            if (allay && entry.stack.id != a.wildHeld.id) continue;
            float squared = (entry.transform.position - a.health.FeetPosition).sqrMagnitude /
                (scale * scale);
            if (squared < radiusSquared && Visible(a, entry.transform.position))
            { radiusSquared = squared; item = entry; }
        }
        return item;
    }

    void DropAllayCollected(Actor a)
    {
        // An empty collection drops nothing. Otherwise the stack is spawned at the feet and
        // replaced by a fresh empty stack, so the allay no longer refers to the dropped one.
        if (a.allayCollected.IsEmpty) return;
        MinecraftDroppedItem.SpawnAt(inventory, a.allayCollected, a.health.FeetPosition, 60);
        a.allayCollected = new MinecraftItemStack();
    }

    void TickAllay(Actor a)
    {
        // The sit blend moves toward 1 while the allay holds an item. The allay heals 1 point
        // every 10 ticks of age.
        a.wildSitAmount = Mathf.MoveTowards(a.wildSitAmount, a.wildHeld.IsEmpty ? 0f : 1f, .2f);
        if (a.allayDuplicateCooldown > 0) a.allayDuplicateCooldown--;
        if (a.allayNoteTicks > 0) a.allayNoteTicks--;
        if (a.age % 10 == 0) a.health.Heal(1f);
        Vector3 target = WildAirWander(a); float scale = motor.unitsPerBlock;
        if (a.allayOwner)
        {
            // An owned allay flies one block above a remembered note block if there is one, and
            // otherwise to the player's eye height.
            target = a.allayNoteTicks > 0 ? a.allayNotePosition + Vector3.up * scale :
                transform.position + Vector3.up * motor.EyeHeight * scale;
            // Capacity is the smaller of the held item's MaxStack and 64. Example: with a max
            // stack of 16 and 10 collected, the allay can take 6 more.
            if (!a.wildHeld.IsEmpty && a.allayCollected.count < Math.Min(a.wildHeld.MaxStack, 64))
            {
                // Items are rescanned every 10 ticks; between scans the allay keeps chasing the
                // remembered item.
                if (a.age % 10 == 0) a.wildPickup = FindWildItem(a, true);
                if (a.wildPickup != null && !a.wildPickup.stack.IsEmpty)
                {
                    target = a.wildPickup.transform.position;
                    // Within one block, the allay takes as much as its remaining capacity allows
                    // and then turns back to the note block or the player.
                    if ((target - a.health.FeetPosition).sqrMagnitude < scale * scale)
                    {
                        MinecraftItemStack grabbed = a.wildPickup.Take(
                            Math.Min(a.wildHeld.MaxStack, 64) - a.allayCollected.count);
                        if (!grabbed.IsEmpty)
                        {
                            if (a.allayCollected.IsEmpty) a.allayCollected = grabbed;
                            else a.allayCollected.count += grabbed.count;
                        }
                        a.wildPickup = null;
                        target = a.allayNoteTicks > 0 ? a.allayNotePosition : transform.position;
                    }
                }
            }
            // The allay delivers its items when it is within 3 blocks of its target, is not
            // chasing an item, and the age is on a 60-tick boundary.
            if (!a.allayCollected.IsEmpty && (target - a.health.FeetPosition).sqrMagnitude < 9f * scale * scale
                && a.wildPickup == null && a.age % 60 == 0)
            { DropAllayCollected(a); WildUseSound(a, "item_thrown", 1f); }
        }
        a.Goal = a.wildDancing ? "dance" : a.allayOwner ? "collect_and_return" : "float";
        WildFly(a, target, a.allayOwner ? .6f : .1f);
    }

    void TickBee(Actor a)
    {
        // When TickBeeHive returns true, the hive logic has taken over this tick.
        if (TickBeeHive(a)) return;
        float scale = motor.unitsPerBlock; Vector3 feet = a.health.FeetPosition;
        Vector3 target = WildAirWander(a);
        // After stinging, every 5th tick rolls Range(0, 1200 − beeSinceSting), with the range
        // clamped to 1 through 1200. Example: at 600 ticks the chance is 1 in 600; from 1199 on
        // the range is 1, so the roll always hits and damage equal to the bee's full health is
        // dealt.
        if (a.beeStung && ++a.beeSinceSting % 5 == 0 && UnityEngine.Random.Range(0,
            Mathf.Clamp(1200 - a.beeSinceSting, 1, 1200)) == 0)
            a.health.DamageByType(a.health.Health, null, "generic", false, null);
        if (a.HasPlayerTarget || a.mobTarget != null)
        {
            target = a.HasPlayerTarget ? transform.position + Vector3.up * motor.EyeHeight * scale :
                a.mobTarget.health.BodyBounds.center;
            a.Goal = "sting";
            // Sting reach is (width×2 + 0.6) blocks. Example: a width of 0.7 gives 2 blocks, or 4
            // squared blocks.
            if (!a.beeStung && (target - feet).sqrMagnitude < Mathf.Pow((a.definition.width * 2f + .6f) * scale, 2f)
                && Visible(a, target))
            {
                // Poison follows only a sting that landed: 360 ticks on Hard, 200 on Normal, none
                // on other difficulties. The bee then drops its targets and anger, and beeStung
                // stops any further stings and starts the death roll above.
                bool hurt = a.HasPlayerTarget ? combat.ReceiveNpcAttack(a.health, 2f) :
                    a.mobTarget.health.DamageByType(2f, feet, "sting", false, a.health);
                if (hurt)
                {
                    int poison = stats.difficulty == MinecraftPlayerStats.Difficulty.Hard ? 360 :
                        stats.difficulty == MinecraftPlayerStats.Difficulty.Normal ? 200 : 0;
                    if (poison > 0)
                    {
                        if (a.HasPlayerTarget) GetComponent<MinecraftPlayerEffects>()
                            .Give("poison", poison, 0, false);
                        else a.mobTarget.health.GiveEffect("poison", poison, 0, false);
                    }
                    a.beeStung = true; a.HasPlayerTarget = false; a.mobTarget = null;
                    a.wildAngryTicks = 0; WildUseSound(a, "sting", 1f);
                }
            }
        }
        else
        {
            // Without a target, the bee's goals run in priority order: breeding, then following a
            // player holding food within 10 blocks, then looking for a flower when it has no
            // nectar and has not stung.
            if (AnimalBreedGoal(a, out Vector3 breedDirection)) { target = feet + breedDirection * scale; a.Goal = "breed"; }
            else if (HoldsFood(a) && (transform.position - feet).sqrMagnitude < 100f * scale * scale)
                { target = transform.position + Vector3.up * scale; a.Goal = "tempt"; }
            else if (!a.beeNectar && !a.beeStung)
            {
                // The flower search runs every 100 ticks within 5 blocks and keeps the nearest
                // block that WildFood accepts, by shrinking the squared distance.
                if (a.beeFlower == null && a.age % 100 == 0)
                {
                    float squared = 25f * scale * scale;
                    foreach (MinecraftPlacedBlock block in GetComponent<MinecraftBlockWorld>().PlacedBlocks)
                        if (WildFood("minecraft:bee", block.blockId) &&
                            (block.transform.position - feet).sqrMagnitude < squared)
                        { squared = (block.transform.position - feet).sqrMagnitude; a.beeFlower = block; }
                }
                if (a.beeFlower != null)
                {
                    target = a.beeFlower.transform.position + Vector3.up * .6f * scale;
                    a.Goal = "pollinate";
                    // The bee pollinates only while within half a block of the point 0.6 block
                    // above the flower. After more than 400 such ticks, each tick has a 20% chance
                    // to give nectar and reset the flower and counter. Otherwise a sound plays
                    // every 60 counts.
                    if ((target - feet).sqrMagnitude < .25f * scale * scale)
                    {
                        if (++a.beePollination > 400 && UnityEngine.Random.value < .2f)
                        { a.beeNectar = true; a.beeFlower = null; a.beePollination = 0; }
                        else if (a.beePollination % 60 == 0) WildUseSound(a, "pollinate", 1f);
                    }
                }
            }
        }
        // The stand blend rises toward 1 only while the bee has a target within 2 blocks.
        a.wildStand = Mathf.MoveTowards(a.wildStand, (a.HasPlayerTarget || a.mobTarget != null) &&
            (target - feet).sqrMagnitude < 4f * scale * scale ? 1f : 0f, .2f);
        // A bee in fluid deeper than 0.1 takes 1 drowning damage every 20 ticks.
        if (a.FluidDepth > .1f && a.age % 20 == 0)
            a.health.DamageByType(1f, null, "drown", false, null);
        WildFly(a, target, a.HasPlayerTarget || a.mobTarget != null ? .84f : .6f);
    }

    void WildMelee(Actor a, Vector3 target)
    {
        // The cooldown is reset to 20 ticks after every swing, whether or not it hurts.
        if (a.attackCooldown > 0 || !Visible(a, target)) return;
        bool ready = a.HasPlayerTarget ? WithinMeleeRange(a) : a.mobTarget != null &&
            WithinCompanionMelee(a, a.mobTarget.health);
        if (!ready) return;
        bool hurt = a.HasPlayerTarget ? combat.ReceiveNpcAttack(a.health, a.health.attackDamage) :
            a.mobTarget.health.DamageByType(a.health.attackDamage, a.health.FeetPosition,
                "mob_attack", false, a.health);
        // wildAttackTicks is counted down each tick in TickWildPassive.
        a.attackCooldown = 20; a.wildAttackTicks = 10;
        // A panda that is not aggressive gives up after landing a hit.
        if (hurt && a.definition.id == "minecraft:panda" && VisiblePandaGene(a) != "aggressive")
        { a.HasPlayerTarget = false; a.mobTarget = null; }
    }

    /// <summary>
    /// Returns false only for mobs that are not wild passive; every other path returns true after
    /// handling the tick.
    /// </summary>
    bool TickWildPassive(Actor a)
    {
        if (!IsWildPassive(a.definition.id)) return false;
        UpdateWildMusic();
        float scale = motor.unitsPerBlock; Vector3 feet = a.health.FeetPosition;
        string id = a.definition.id;
        // The ambient voice has a 50% chance every 160 ticks, and is skipped while beeStored is
        // set.
        if (!a.beeStored && a.age % 160 == 0 && UnityEngine.Random.value < .5f)
            PlayWildVoice(a, "ambient");
        // These copies keep last tick's blend values before this tick changes them.
        a.wildStandOld = a.wildStand; a.wildSitOld = a.wildSitAmount;
        if (a.wildAttackTicks > 0) a.wildAttackTicks--;
        if (a.wildAngryTicks > 0) a.wildAngryTicks--;
        // The player target is dropped once anger reaches zero or when the player is in creative,
        // in spectator, or dead. A mob target is dropped once its health is missing or
        // unavailable.
        if (a.wildAngryTicks == 0 || manager.isCreative || manager.isSpectator || stats.IsDead)
            a.HasPlayerTarget = false;
        if (a.mobTarget != null && (a.mobTarget.health == null || !a.mobTarget.health.IsAvailable))
            a.mobTarget = null;
        // An allay dances within 10 blocks of a playing jukebox, and a parrot within 3.46 blocks.
        a.wildDancing = (id == "minecraft:allay" || id == "minecraft:parrot") &&
            wildMusicPositions.Any(position => (position - feet).sqrMagnitude <
            Mathf.Pow((id == "minecraft:allay" ? 10f : 3.46f) * scale, 2f));

        if (id == "minecraft:allay") { TickAllay(a); return true; }
        if (id == "minecraft:bee") { TickBee(a); return true; }

        if (id == "minecraft:parrot")
        {
            if (TryParrotShoulder(a)) return true;
            // In the air and not mounted, flapSpeed rises by 1.2 per tick, which the clamp limits
            // to 1; otherwise it falls by 0.3 per tick.
            a.flapSpeed = Mathf.Clamp01(a.flapSpeed + ((!a.grounded && !a.health.IsMounted)
                ? 4 : -1) * .3f);
            if (!a.grounded && a.flapping < 1f) a.flapping = 1f;
            a.flapping *= .9f; a.flap += a.flapping * 2f;
            // Every 400 ticks, half of the time, imitate a random hostile mob
            // within twenty blocks.
            if (a.age % 400 == 0 && UnityEngine.Random.Range(0, 2) == 0)
            {
                // Substring(10) strips the "minecraft:" prefix, so a hostile with id
                // "minecraft:zombie" plays "entity.parrot.imitate.zombie" with a pitch of 1 ± 0.2.
                List<Actor> hostiles = actors.Where(n => n != a && n.definition.hostile &&
                    n.health != null && n.health.IsAvailable &&
                    (n.health.FeetPosition - feet).sqrMagnitude < 20f * 20f * scale * scale).ToList();
                if (hostiles.Count > 0)
                    MinecraftAudio.PlayAt("entity.parrot.imitate." +
                        hostiles[UnityEngine.Random.Range(0, hostiles.Count)].definition.id
                        .Substring(10), feet, .7f, 1f + (UnityEngine.Random.value -
                        UnityEngine.Random.value) * .2f);
            }
            // A sitting parrot stays still. A tamed parrot within 3 blocks of the player walks
            // toward the player instead of flying.
            if (a.wildSit) { a.Goal = "sit"; CompanionMove(a, Vector3.zero, 0f, false); return true; }
            if (a.wildTamed && (base.transform.position - feet).sqrMagnitude < 9f * scale * scale)
            {
                a.Goal = "land_near_owner"; CompanionMove(a, Direction(a, base.transform.position), 1f, false); return true;
            }
            // A tamed parrot flies to the player's eye height unless the player is a spectator;
            // any other parrot wanders through the air.
            Vector3 tameTarget = a.wildTamed && !manager.isSpectator ?
                transform.position + Vector3.up * motor.EyeHeight * scale : WildAirWander(a);
            a.Goal = a.wildDancing ? "dance" : a.wildTamed ? "follow_owner" : "fly";
            WildFly(a, tameTarget, .4f);
            return true;
        }

        if (id == "minecraft:armadillo")
        {
            // Only adults count down to a scute. The timer resets to 6000 to 11999 ticks, and the
            // sound plays even when the mob_drops rule blocks the drop.
            if (!a.IsBaby && --a.armadilloScute <= 0)
            {
                if (MinecraftCommandRules.GetBool("mob_drops"))
                    Drop(a, "armadillo_scute", 1);
                a.armadilloScute = UnityEngine.Random.Range(6000, 12000);
                WildUseSound(a, "scute_drop", 1f);
            }
            // A sprinting player or an undead mob within a 7x2x7 box scares it.
            bool hostile = !manager.isSpectator && motor.isSprinting &&
                Mathf.Abs(transform.position.y - feet.y) < 2f * scale &&
                (transform.position - feet).sqrMagnitude < 49f * scale * scale;
            // Undead mobs are scanned only every 10 ticks, and only when a sprinting player is not
            // already a threat.
            if (!hostile && a.age % 10 == 0) hostile = actors.Any(n => n.health != null &&
                n.health.IsAvailable && n.health.undead &&
                Mathf.Abs(n.health.FeetPosition.y - feet.y) < 2f * scale &&
                (n.health.FeetPosition - feet).sqrMagnitude < 49f * scale * scale);
            // Each tick under threat refills fear to 80; otherwise it drains by one per tick.
            if (hostile) a.armadilloFear = 80; else if (a.armadilloFear > 0) a.armadilloFear--;
            // Being in fluid, mounted or leashed forces the idle state. Otherwise the states run
            // idle→rolling on fear, rolling→scared after 10 ticks, scared→unrolling once fear is
            // 0, and unrolling→idle after 30 ticks. Example: if the threat ends at age 100,
            // unrolling begins at 180 and idle returns at 210.
            if (a.FluidKind != null || a.health.IsMounted || MinecraftLeads.IsLeashed(a.health))
                SetArmadilloState(a, "idle");
            else if (a.armadilloFear > 0 && a.armadilloState == "idle") SetArmadilloState(a, "rolling");
            else if (a.armadilloState == "rolling" && a.age - a.wildPoseStart >= 10) SetArmadilloState(a, "scared");
            else if (a.armadilloFear == 0 && a.armadilloState == "scared") SetArmadilloState(a, "unrolling");
            else if (a.armadilloState == "unrolling" && a.age - a.wildPoseStart >= 30) SetArmadilloState(a, "idle");
            // In every state other than idle the armadillo stays in place for the whole tick.
            if (a.armadilloState != "idle")
            { a.Goal = "rolled_up"; CompanionMove(a, Vector3.zero, 0f, false); return true; }
        }

        // An adult polar bear attacks a player who comes within six blocks
        // while a cub is nearby.
        if (id == "minecraft:polar_bear" && !a.IsBaby && !manager.isCreative &&
            !manager.isSpectator && !stats.IsDead)
        {
            Vector3 player = transform.position;
            // The player must be within 6 blocks of the bear, and a cub within 8 blocks of the
            // bear.
            if ((player - feet).sqrMagnitude < 36f * scale * scale && actors.Any(n => n != a &&
                n.definition.id == id && n.IsBaby && n.health != null && n.health.IsAvailable &&
                (n.health.FeetPosition - feet).sqrMagnitude < 8f * 8f * scale * scale))
            { a.HasPlayerTarget = true; a.wildAngryTicks = 400; }
        }
        Vector3 wildDirection = Vector3.zero; float wildSpeed = 1f;
        // Wandering is allowed only on even ages.
        bool wildSprint = false, wildWander = (a.age & 1) == 0;
        // When TickFoxHunting returns true, the fox's hunting has taken over this tick.
        if (id == "minecraft:fox") { TickFox(a); if (TickFoxHunting(a)) return true; }
        if (id == "minecraft:panda") TickPanda(a);

        // A fox that FoxAvoidsPlayer reports as avoiding does not attack, even with a target.
        bool attacking = (a.HasPlayerTarget || a.mobTarget != null) &&
            !(id == "minecraft:fox" && FoxAvoidsPlayer(a));
        if (attacking)
        {
            Vector3 target = a.HasPlayerTarget ? transform.position : a.mobTarget.health.FeetPosition;
            wildDirection = Direction(a, target);
            wildSpeed = id == "minecraft:polar_bear" ? 1.25f : 1.2f; a.Goal = "attack";
            WildMelee(a, target + Vector3.up * .5f * scale);
            if (id == "minecraft:polar_bear")
            {
                // The bear stands when its target is within about 3.6 blocks and its cooldown is
                // 10 or less, easing by a sixth per tick. While standing it repeats the warning at
                // most once every 40 ticks.
                a.wildStand = Mathf.MoveTowards(a.wildStand,
                    (target - feet).sqrMagnitude < 13f * scale * scale && a.attackCooldown <= 10 ? 1f : 0f,
                    1f / 6f);
                if (a.bearWarning > 0) a.bearWarning--;
                // Vanilla keeps charging while it makes the noise, so warning
                // is purely sonic rather than a freeze/jump directive.
                if (a.wildStand > 0f && a.bearWarning <= 0)
                { WildUseSound(a, "warning", 1f); a.bearWarning = 40; }
            }
        }
        else
        {
            // A sleeping or sitting mob keeps a zero direction and lowers its stand blend.
            if (a.wildSleeping || a.wildSit)
            { a.Goal = a.wildSleeping ? "sleep" : "sit"; a.wildStand = Mathf.MoveTowards(a.wildStand, 0f, 1f/6f); }
            else if (id == "minecraft:fox" && !a.foxTrusted && !manager.isSpectator && !manager.isCreative && !motor.isSneaking && (base.transform.position - feet).sqrMagnitude < 256f * scale * scale)
            {
                // An untrusted fox flees a player who is not sneaking, not in creative and not a
                // spectator within 16 blocks. It runs faster once the player is within 7 blocks.
                wildDirection = CompanionAvoid(a, base.transform.position);
                wildSpeed = (base.transform.position - feet).sqrMagnitude < 49f * scale * scale ? 1.6f : 1.4f;
            }
            else if (id == "minecraft:fox" && TickFoxBerries(a)) return true;
            else if (a.wildPickup != null && !a.wildPickup.stack.IsEmpty)
            {
                wildDirection = Direction(a, a.wildPickup.transform.position);
                // Pickup happens within about 1.41 blocks and takes one item. The eat timer is 80
                // ticks for pandas and 600 for others.
                if ((a.wildPickup.transform.position - feet).sqrMagnitude < 2f * scale * scale)
                { a.wildHeld = a.wildPickup.Take(1); a.wildPickup = null;
                    a.wildEatTicks = id == "minecraft:panda" ? 80 : 600; }
            }
            else
            {
                // Without bamboo nearby a panda in love does not look for a
                // partner; its love timer is restored after the goal check.
                int love = a.animalLoveTicks;
                if (id == "minecraft:panda" && love > 0 && !HasPandaBamboo(a))
                { a.animalLoveTicks = 0; if (a.age % 600 == 0) WildUseSound(a, "cant_breed", 1f); }
                wildDirection = PassiveGoals(a, wildWander,
                    (base.transform.position - feet).magnitude / scale,
                    out wildSpeed, out wildSprint);
                a.animalLoveTicks = love;
            }
        }
        // A lazy panda moves at about 47% of the chosen speed.
        if (id == "minecraft:panda" && VisiblePandaGene(a) == "lazy") wildSpeed *= 0.46666664f;
        a.wildSitAmount = Mathf.MoveTowards(a.wildSitAmount,
            a.wildSit ? 1f : 0f, .15f);
        CompanionMove(a, wildDirection, wildSpeed, wildSprint);
        return true;
    }

    void TickFox(Actor a)
    {
        float scale = motor.unitsPerBlock; Vector3 feet = a.health.FeetPosition;
        // A fox with an empty mouth looks for items within 8 blocks every 20 ticks.
        if (a.wildHeld.IsEmpty && a.age % 20 == 0) a.wildPickup = FindWildItem(a, false);
        if (!a.wildHeld.IsEmpty)
        {
            if (a.wildEatTicks > 0) a.wildEatTicks--;
            // Only edible held items are eaten, and only while the fox is not hunting, is on the
            // ground and is awake. The item is cleared when the timer reaches zero, and in the
            // last 40 ticks there is a 10% chance per tick of an eating sound.
            if (a.wildHeld.Definition?.edible == true && a.mobTarget == null &&
                a.grounded && !a.wildSleeping)
            {
                if (a.wildEatTicks <= 0)
                { a.wildHeld = new MinecraftItemStack(); WildUseSound(a, "eat", 1f); }
                else if (a.wildEatTicks < 40 && UnityEngine.Random.value < .1f)
                    WildUseSound(a, "eat", 1f);
            }
        }
        // Every 40 ticks, a fox without prey picks the nearest visible chicken, rabbit, cod or
        // salmon within 16 blocks.
        if (a.age % 40 == 0 && a.mobTarget == null && !a.wildSleeping)
        {
            float squared = 16f * 16f * scale * scale;
            foreach (Actor other in actors)
            {
                if (other == a || other.health == null || !other.health.IsAvailable) continue;
                string id = other.definition.id;
                if ((id != "minecraft:chicken" && id != "minecraft:rabbit" && id != "minecraft:cod" && id != "minecraft:salmon")) continue;
                float distance = (other.health.FeetPosition - feet).sqrMagnitude;
                if (distance < squared && Visible(a, other.health.BodyBounds.center))
                { squared = distance; a.mobTarget = other; }
            }
        }
        // The fox wakes when it is hunting, was hurt within 40 ticks, or the player is within 12
        // blocks. Otherwise a grounded fox has a 1 in 20 chance to fall asleep on each 100-tick
        // boundary.
        if (a.mobTarget != null || a.health.LastDamageAge <= 40 ||
            (transform.position - feet).sqrMagnitude <= 12f * 12f * scale * scale)
            a.wildSleeping = false;
        else if (a.grounded && a.age % 100 == 0 && UnityEngine.Random.Range(0, 20) == 0)
            a.wildSleeping = true;
    }

    void TickPanda(Actor a)
    {
        // While eating, a panda sits and plays a sound every 5 ticks. When the timer reaches zero,
        // its held item is cleared and it stands up.
        if (a.wildEatTicks > 0)
        {
            a.wildSit = true; if (a.wildEatTicks % 5 == 0) WildUseSound(a, "eat", 1f);
            if (--a.wildEatTicks == 0) { a.wildHeld = new MinecraftItemStack(); a.wildSit = false; }
        }
        // Every 20 ticks a cub rolls for a sneeze: 1 in 50 with the weak gene, 1 in 500 otherwise.
        // Since TickWildPassive decrements wildAttackTicks before this method runs, the sneeze
        // comes 19 ticks after the pre-sneeze.
        if (a.IsBaby && a.age % 20 == 0 && UnityEngine.Random.Range(0, VisiblePandaGene(a) == "weak" ? 50 : 500) == 0)
        { a.wildAttackTicks = 20; WildUseSound(a, "pre_sneeze", 1f); }
        if (a.IsBaby && a.wildAttackTicks == 1)
        { WildUseSound(a, "sneeze", 1f); if (UnityEngine.Random.Range(0, 700) == 0) Drop(a, "slime_ball", 1); }
        // Every 80 ticks, an adult that holds nothing, is not in love and has no target claims the
        // nearest visible bamboo or cake within 8 blocks.
        if (!a.IsBaby && a.age % 80 == 0 && a.wildHeld.IsEmpty && a.animalLoveTicks == 0 &&
            a.mobTarget == null && !a.HasPlayerTarget)
        {
            MinecraftDroppedItem item = FindWildItem(a, false);
            if (item != null && item.stack.id is "minecraft:bamboo" or "minecraft:cake") a.wildPickup = item;
        }
    }

    void OnWildPassiveOffspring(Actor a, Actor partner, Actor baby)
    {
        if (baby.definition.id == "minecraft:fox")
        {
            // A fox cub takes one parent's variant at random and always starts trusted.
            baby.wildVariant = UnityEngine.Random.value < .5f ? a.wildVariant : partner.wildVariant;
            baby.foxTrusted = true;
        }
        else if (baby.definition.id == "minecraft:panda")
        {
            // The cub's main gene comes from either of a's genes, and its hidden gene from either
            // of the partner's. Each gene then has a 1 in 32 chance of being replaced by a random
            // gene before the attributes are applied.
            baby.wildVariant = UnityEngine.Random.value < .5f ? a.wildVariant : a.pandaHiddenGene;
            baby.pandaHiddenGene = UnityEngine.Random.value < .5f ? partner.wildVariant : partner.pandaHiddenGene;
            if (UnityEngine.Random.Range(0, 32) == 0) baby.wildVariant = RandomPandaGene();
            if (UnityEngine.Random.Range(0, 32) == 0) baby.pandaHiddenGene = RandomPandaGene();
            ApplyPandaAttributes(baby);
        }
    }

    void DropWildPassiveEquipment(Actor a)
    {
        // The dolphin toy, the held item and any allay collection are each dropped at the feet
        // when present, and their fields are reset.
        if (a.dolphinToy != null && !a.dolphinToy.IsEmpty)
        { MinecraftDroppedItem.SpawnAt(inventory, a.dolphinToy, a.health.FeetPosition, 10); a.dolphinToy = null; }
        if (!a.wildHeld.IsEmpty)
        { MinecraftDroppedItem.SpawnAt(inventory, a.wildHeld, a.health.FeetPosition, 10); a.wildHeld = new MinecraftItemStack(); }
        DropAllayCollected(a);
    }
}
