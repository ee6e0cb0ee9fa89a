/*
 * Handles the mount-specific behaviour of rideable mobs: equines, camels and striders. The
 * handlers cover feeding and taming, player-ridden movement with charged jumps and camel dashes,
 * wild AI such as bucking, panic, tempting, following a parent and grazing, camel sit and stand
 * poses, breeding and inheritance, loot, voices and footsteps. Each handler first checks the mob
 * id and returns false when the mob is not rideable, so the shared entity pipeline can fall
 * through to other handlers. State lives on the Actor as paired current and previous values
 * (mountEat/mountEatOld and others) and as tick counters that the per-tick functions count down.
 * Camel pose changes go through SetCamelPose so that collider size, timing and sound stay in step.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;
using TMPro;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using UnityEngine.EventSystems;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    /// <summary>
    /// Returns whether the item counts as food for this mob. Mobs with their own diet are checked
    /// first, so a zombie horse only accepts red mushrooms and a skeleton horse refuses everything
    /// before the shared equine list is reached. A null item is always rejected.
    /// </summary>
    public static bool MountFood(string mob, string item)
    {
        if (item == null)
        {
            return false;
        }

        if (mob == "minecraft:camel")
        {
            return item == "minecraft:cactus";
        }

        if (mob == "minecraft:camel_husk")
        {
            return item == "minecraft:rabbit_foot";
        }

        if (mob == "minecraft:strider")
        {
            return item == "minecraft:warped_fungus";
        }

        if (mob == "minecraft:zombie_horse")
        {
            return item == "minecraft:red_mushroom";
        }

        if (mob == "minecraft:skeleton_horse")
        {
            return false;
        }

        // Any other mob reaches this line, so it is accepted only if IsEquine holds and the item
        // is in the shared horse food list.
        return IsEquine(mob) && (
            item == "minecraft:wheat"
            || item == "minecraft:sugar"
            || item == "minecraft:hay_block"
            || item == "minecraft:apple"
            || item == "minecraft:carrot"
            || item == "minecraft:golden_carrot"
            || item == "minecraft:golden_apple"
            || item == "minecraft:enchanted_golden_apple");
    }

    /// <summary>
    /// Decides whether a held item makes the mob follow the holder. Camels, striders and zombie
    /// horses are lured by their own food, and striders also by the warped fungus on a stick. Other
    /// living equines are lured only by the golden foods, never by plain wheat or apples.
    /// </summary>
    private static bool MountTemptFood(string mob, string item)
    {
        if (IsCamel(mob) || mob == "minecraft:strider" || mob == "minecraft:zombie_horse")
        {
            return MountFood(mob, item) || (mob == "minecraft:strider" && item == "minecraft:warped_fungus_on_a_stick");
        }

        return IsEquine(mob) && !UndeadHorse(mob)
            && (item == "minecraft:golden_carrot" || item == "minecraft:golden_apple"
                || item == "minecraft:enchanted_golden_apple");
    }

    /// <summary>
    /// Applies a food item to a mount. It returns true whenever the item is valid food, even when
    /// nothing happens, so the interaction is treated as handled. The food is consumed only when it
    /// healed, aged, bred or tempered the mob.
    /// </summary>
    private bool TryUseEquine(Actor a, int slot)
    {
        if (!IsEquine(a.definition.id) && !IsCamel(a.definition.id)
            && a.definition.id != "minecraft:strider")
        {
            return false;
        }

        MinecraftItemStack item = inventory.GetSlot(slot);
        if (item.IsEmpty || !MountFood(a.definition.id, item.id))
        {
            return false;
        }

        // A strider baby gets growingAge/20 in integer division, times 0.1, as age progress. For
        // example growingAge -24000 gives 1200 * 0.1 = 120. An adult strider instead enters love
        // mode if it is not already in it. Healing and temper do not apply to striders.
        if (a.definition.id == "minecraft:strider")
        {
            bool fed = false;
            if (a.growingAge < 0)
            {
                FeedBabyAge(a, (int)(-a.growingAge / 20 * 0.1f));
                fed = true;
            }
            else if (a.growingAge == 0 && a.animalLoveTicks <= 0)
            {
                BeginAnimalLove(a);
                fed = true;
            }
            if (fed)
            {
                ConsumeCompanionFood(slot);
                Sound(a, "eat");
            }
            return true;
        }

        // These four values describe what the food does: heal is health restored, babyAge is
        // growth given to a baby, temper is taming progress, and grow allows love mode. Camels get
        // fixed values whatever the item. Only the plain camel, not the husk, can be bred this
        // way.
        float heal = 0f;
        int babyAge = 0;
        int temper = 0;
        bool grow = false;
        if (IsCamel(a.definition.id))
        {
            heal = 2f;
            babyAge = 10;
            grow = a.definition.id == "minecraft:camel";
        }
        else switch (item.id)
        {
            case "minecraft:wheat": heal = 2f; babyAge = 20; temper = 3; break;
            case "minecraft:sugar": heal = 1f; babyAge = 30; temper = 3; break;
            case "minecraft:hay_block": heal = 20f; babyAge = 180; break;
            case "minecraft:apple":
            case "minecraft:carrot": heal = 3f; babyAge = 60; temper = 3; break;
            // The red mushroom is the zombie horse's food. It heals and tempers but gives no baby
            // growth.
            case "minecraft:red_mushroom": heal = 3f; temper = 3; break;
            case "minecraft:golden_carrot": heal = 4f; babyAge = 60; temper = 5; grow = true; break;
            case "minecraft:golden_apple":
            case "minecraft:enchanted_golden_apple": heal = 10f; babyAge = 240; temper = 10; grow = true; break;
        }
        // useful records whether any effect applied. It decides below whether the item is spent or
        // the mob gets angry.
        bool useful = false;
        if (a.health.Health < a.health.MaxHealth)
        {
            a.health.Heal(heal);
            useful = true;
        }
        // Undead horses are skipped here, so feeding never speeds their growth.
        if (a.IsBaby && !UndeadHorse(a.definition.id) && babyAge > 0)
        {
            FeedBabyAge(a, babyAge);
            useful = true;
        }
        // Love mode needs a tamed adult (growingAge 0) that is not already in love, is of a
        // fertile kind, and was given one of the foods that set grow.
        if (grow && a.mountTamed && a.growingAge == 0 && a.animalLoveTicks <= 0
            && IsFertileMount(a.definition.id))
        {
            BeginAnimalLove(a);
            useful = true;
        }
        // On a tamed mount, temper rises only if another effect already applied. For example,
        // wheat given to a tamed, full-health adult horse does nothing at all. It is not consumed,
        // and because the horse is tamed it does not get angry either. Temper is capped at 100.
        if (temper > 0 && (useful || !a.mountTamed) && a.mountTemper < 100)
        {
            a.mountTemper = Math.Min(100, a.mountTemper + temper);
            useful = true;
        }
        if (useful)
        {
            // Opens the mouth animation for 30 ticks; MountAnimationTick counts this down.
            a.mountMouthTicks = 30;
            ConsumeCompanionFood(slot);
            Sound(a, "eat");
        }
        else if (!a.mountTamed)
        {
            // An untamed mount that gained nothing from the food rears and protests, and keeps the
            // item.
            MountAngry(a);
        }
        return true;
    }

    /// <summary>
    /// Camels play only the sound. Other mounts also rear for 20 ticks, which MountAnimationTick
    /// turns into the rear pose.
    /// </summary>
    private void MountAngry(Actor a)
    {
        if (!IsCamel(a.definition.id))
        {
            a.mountRearTicks = 20;
        }
        Sound(a, "angry");
    }

    /// <summary>
    /// Advances the eat, rear and mouth blend values once per tick. The previous values are kept so
    /// rendering can interpolate between ticks. Each value moves toward 1 while its counter is
    /// positive and toward 0 otherwise, and is clamped to the range 0 to 1.
    /// </summary>
    private void MountAnimationTick(Actor a)
    {
        a.mountEatOld = a.mountEat;
        a.mountRearOld = a.mountRear;
        a.mountMouthOld = a.mountMouth;
        // The move is a fraction of the remaining gap plus 0.05. For example, eat at 0 while
        // grazing goes to 0.45, then 0.72, and it closes in on 1 within a few ticks.
        a.mountEat = Mathf.Clamp01(a.mountEat + (a.mountGrassTicks > 0
            ? (1f - a.mountEat) * 0.4f + 0.05f : -a.mountEat * 0.4f - 0.05f));
        // When the rear timer runs out, the extra cubic term changes how fast the rear pose falls
        // back at different heights.
        a.mountRear = Mathf.Clamp01(a.mountRear + (a.mountRearTicks > 0
            ? (1f - a.mountRear) * 0.4f + 0.05f
            : (0.8f * a.mountRear * a.mountRear * a.mountRear - a.mountRear) * 0.6f - 0.05f));
        a.mountMouth = Mathf.Clamp01(a.mountMouth + (a.mountMouthTicks > 0
            ? (1f - a.mountMouth) * 0.7f + 0.05f : -a.mountMouth * 0.7f - 0.05f));
        if (a.mountRearTicks > 0)
        {
            a.mountRearTicks--;
            // A rearing mount cannot also be grazing, so the eat pose snaps to 0 with no
            // interpolation.
            a.mountEat = a.mountEatOld = 0f;
        }
        if (a.mountMouthTicks > 0)
        {
            a.mountMouthTicks--;
        }
        if (a.mountGrassTicks > 0)
        {
            a.mountGrassTicks--;
        }
        // The camel dash cooldown counts down here. The sound plays only on the tick it reaches
        // exactly zero.
        if (a.camelDashTicks > 0 && --a.camelDashTicks == 0)
        {
            Sound(a, "dash_ready");
        }
    }

    /// <summary>
    /// Turns the rider's jump key into a charged jump. Holding the key builds mountJumpScale, and
    /// releasing it jumps. mountJumpTicks is positive while charging and negative during the
    /// 10-tick cooldown after a release.
    /// </summary>
    private void TickAnimalJump(Actor a, Vector3 localInput)
    {
        bool key = animalRiderInput.jump;
        // While a camel dash is cooling down, charging is blocked. The key state is still
        // recorded, so releasing the key during the cooldown does not trigger a jump later.
        if (a.camelDashTicks > 0)
        {
            a.mountJumpScale = 0f;
            a.mountLastJump = key;
            return;
        }
        // The cooldown counts up from -10. When it reaches 0, any charge left over is cleared.
        if (a.mountJumpTicks < 0 && ++a.mountJumpTicks == 0)
        {
            a.mountJumpScale = 0f;
        }
        if (a.mountLastJump && !key)
        {
            int power = Mathf.FloorToInt(a.mountJumpScale * 100f);
            // Charge becomes a strength factor. Power 90 or more gives full strength. Below that
            // the factor runs from 0.4 to 0.8, so a scale of 0.5 gives power 50 and 0.4 + 0.4 * 50
            // / 90 ≈ 0.62.
            float scale = power >= 90 ? 1f : 0.4f + 0.4f * power / 90f;
            a.mountJumpTicks = -10;
            if (a.grounded && (!IsCamel(a.definition.id) || !CamelRefusesMovement(a)))
            {
                Vector3 yaw = a.health.transform.forward;
                int boostAmp = a.health.Amplifier("jump_boost");
                // The jump_boost amplifier adds 0.1 per level. It is applied only when the effect
                // is present, shown by an amplifier of 0 or more.
                float strength = a.mountJumpStrength + (boostAmp >= 0 ? 0.1f * (boostAmp + 1) : 0f);
                if (IsCamel(a.definition.id))
                {
                    // A camel dash pushes the camel forward in proportion to its speed stat and
                    // lifts it a little. It then starts the 55-tick dash cooldown that
                    // MountAnimationTick ends.
                    a.vx += yaw.x * 22.2222f * scale * a.mountSpeed;
                    a.vz += yaw.z * 22.2222f * scale * a.mountSpeed;
                    a.vertical += 1.4285f * scale * strength;
                    a.camelDashTicks = 55;
                    Sound(a, "dash");
                }
                else
                {
                    // Other mounts replace their vertical velocity instead of adding to it. They
                    // lunge forward only when the rider is pressing forward.
                    a.vertical = a.mountJumpStrength * scale
                        + (boostAmp >= 0 ? 0.1f * (boostAmp + 1) : 0f);
                    if (localInput.z > 0f)
                    {
                        a.vx += yaw.x * 0.4f * scale;
                        a.vz += yaw.z * 0.4f * scale;
                    }
                    MinecraftAudio.PlayAt("entity.horse.jump", a.health.FeetPosition,
                        0.4f, 1f);
                }
                a.grounded = false;
                // Jumping cancels any rear in progress.
                a.mountRearTicks = 0;
            }
        }
        else if (!a.mountLastJump && key)
        {
            // Key just pressed: start charging from zero.
            a.mountJumpTicks = 0;
            a.mountJumpScale = 0f;
        }
        else if (a.mountLastJump)
        {
            // While the key is held, scale rises by 0.1 per tick up to 1.0 at tick 10. After that
            // it decays as 0.8 + 0.2/(ticks−9): 0.9 at tick 11 and about 0.82 at tick 19. Holding
            // too long therefore weakens the jump.
            a.mountJumpTicks++;
            a.mountJumpScale = a.mountJumpTicks < 10
                ? a.mountJumpTicks * 0.1f : 0.8f + 2f / (a.mountJumpTicks - 9) * 0.1f;
        }
        a.mountLastJump = key;
    }

    /// <summary>
    /// Per-tick AI for rideable mobs. It returns false for other mobs so the caller can use its
    /// normal AI. The branches are ridden by the player, bucking off an untamed rider, and wild
    /// behaviour. Each branch produces a desired direction and speed multiplier for Move.
    /// </summary>
    private bool TickRideable(Actor a)
    {
        string mob = a.definition.id;
        if (!IsEquine(mob) && !IsCamel(mob) && mob != "minecraft:strider")
        {
            return false;
        }
        // When this mob is itself mounted on something else, only the goal label is set and its
        // movement is left alone.
        if (a.health.IsMounted)
        {
            a.Goal = "riding";
            return true;
        }
        if (mob == "minecraft:strider")
        {
            TickStrider(a);
            return true;
        }
        // The position before movement is recorded so RideableStep can measure how far the mob
        // actually travelled this tick.
        Vector3 before = a.health.FeetPosition;
        MountAnimationTick(a);
        // About a 1-in-900 chance per tick to regenerate one health point.
        if (UnityEngine.Random.Range(0, 900) == 0)
        {
            a.health.Heal(1f);
        }
        if (IsCamel(mob))
        {
            TickCamelPose(a);
        }

        Vector3 desired = Vector3.zero;
        float speed = 0.7f;
        // The player steers only when AnimalPlayerControls allows it and the mount is tamed.
        // Otherwise an untamed ridden mount falls through to the bucking branch.
        if (AnimalPlayerControls(a) && a.mountTamed)
        {
            SetGoal(a, "ridden");
            a.health.transform.rotation = Quaternion.Euler(0f, animalRiderInput.yaw, 0f);
            Vector3 local = new Vector3((animalRiderInput.right ? 1 : 0)
                - (animalRiderInput.left ? 1 : 0), 0f,
                (animalRiderInput.forward ? 1 : 0) - (animalRiderInput.backward ? 1 : 0));
            // Strafing is halved and backward motion is quartered, so reversing is much slower
            // than going forward.
            local.x *= 0.5f;
            if (local.z <= 0f)
            {
                local.z *= 0.25f;
            }
            // Pressing forward makes a sitting camel stand, but only 40 ticks after its last pose
            // change.
            if (IsCamel(mob) && a.camelSitting && animalRiderInput.forward
                && a.age - a.camelLastPoseTick >= 40L)
            {
                SetCamelPose(a, false, false);
            }
            if (IsCamel(mob) && CamelRefusesMovement(a))
            {
                local = Vector3.zero;
            }
            TickAnimalJump(a, local);
            // Local input is rotated into the mount's facing and capped at length 1, so diagonals
            // are not faster. A camel gains 0.1 extra speed when sprinting and no dash is cooling
            // down.
            desired = a.health.transform.rotation * Vector3.ClampMagnitude(local, 1f);
            Move(a, desired, a.mountSpeed + (IsCamel(mob) && animalRiderInput.sprint
                && a.camelDashTicks == 0 ? 0.1f : 0f), true);
        }
        else
        {
            // Bucking phase: the untamed mount runs to random nearby points, picking a new one on
            // arrival or every 100 ticks.
            if (a.mountRidden && !a.mountTamed)
            {
                SetGoal(a, "tame_buck");
                speed = 1.2f;
                if ((a.wander - a.health.FeetPosition).sqrMagnitude
                    < motor.unitsPerBlock * motor.unitsPerBlock || a.age % 100 == 0)
                {
                    a.wander = RandomDestination(a, 5);
                }
                desired = Direction(a, a.wander);
                // About once per 50 ticks on average, the taming check runs. It succeeds with
                // probability mountTemper percent, and only for a player rider. A failed check
                // still adds 5 temper for a player, then throws all riders off.
                if (a.age % 2 == 0 && UnityEngine.Random.Range(0, 25) == 0)
                {
                    bool tamed = a.animalPassengers.Count > 0 && a.animalPassengers[0].player
                        && UnityEngine.Random.Range(0, 100) < a.mountTemper;
                    if (tamed)
                    {
                        a.mountTamed = true;
                        TamingParticles(a, true);
                    }
                    else
                    {
                        if (a.animalPassengers.Count > 0 && a.animalPassengers[0].player)
                        {
                            a.mountTemper = Math.Min(100, a.mountTemper + 5);
                        }
                        RemoveAnimalPassengers(a);
                        MountAngry(a);
                        TamingParticles(a, false);
                    }
                }
            }
            else
            {
                // Burning or damage within the last 40 ticks makes living mounts panic. Undead
                // horses never panic. A panicking camel stands up instantly.
                if (!UndeadHorse(mob) && (a.health.IsBurning || a.health.LastDamageAge < 40))
                {
                    SetGoal(a, "panic");
                    a.panicking = true;
                    desired = MountWander(a, 5, true);
                    speed = IsCamel(mob) ? 4f : 1.2f;
                    if (IsCamel(mob) && a.camelSitting)
                    {
                        SetCamelPose(a, false, true);
                    }
                }
                else if (AnimalBreedGoal(a, out desired))
                {
                    a.panicking = false;
                    speed = 1f;
                }
                else
                {
                    a.panicking = false;
                    // The distance from this component's position, in blocks, controls tempting.
                    // Either the main hand or the offhand item can lure the mob within 10 blocks.
                    // Within 2.5 blocks it stops and waits.
                    float dist = (transform.position - a.health.FeetPosition).magnitude
                        / motor.unitsPerBlock;
                    bool tempting = dist < 10f
                        && (MountTemptFood(mob, inventory.Held.id)
                        || MountTemptFood(mob, inventory.Offhand.id));
                    a.tempting = tempting;
                    if (tempting)
                    {
                        SetGoal(a, "tempt");
                        desired = dist < 2.5f ? Vector3.zero : Direction(a, transform.position);
                        speed = IsCamel(mob) ? 2.5f : 1.25f;
                    }
                    else if (a.IsBaby && FollowParent(a, out desired))
                    {
                        speed = IsCamel(mob) ? 2.5f : 1f;
                    }
                    else
                    {
                        desired = MountWander(a, 6, false);
                        speed = IsCamel(mob) ? 2f : 0.7f;
                    }
                    // Living non-camel mounts that are not ridden have a 1-in-300 chance per tick
                    // to graze. Grazing happens only on a grass block just below their feet and
                    // lasts 50 ticks.
                    if (!a.mountRidden && !UndeadHorse(mob) && !IsCamel(mob)
                        && a.mountGrassTicks == 0 && UnityEngine.Random.Range(0, 300) == 0)
                    {
                        Vector3Int cell = MinecraftBlockWorld.WorldCell(
                            a.health.FeetPosition - Vector3.up * 0.1f * motor.unitsPerBlock);
                        if (GetComponent<MinecraftBlockWorld>().BlockAt(cell)
                            ?.blockId == "minecraft:grass_block")
                        {
                            a.mountGrassTicks = 50;
                        }
                    }
                }
            }

            // Grazing, or a camel that is seated or still changing pose, keeps the chosen goal but
            // stands still.
            if (a.mountGrassTicks > 0 || (IsCamel(mob) && CamelRefusesMovement(a)))
            {
                desired = Vector3.zero;
            }
            Move(a, desired, a.mountSpeed * speed, false);
            if (desired.sqrMagnitude > 0.001f)
            {
                // The mob turns at most 30 degrees per tick toward its heading, and only when it
                // is actually moving, so standing still does not snap its facing.
                a.health.transform.rotation = Quaternion.RotateTowards(
                    a.health.transform.rotation, Quaternion.LookRotation(desired), 30f);
            }
        }

        RideableStep(a, a.health.FeetPosition - before);
        a.body.rotation = Quaternion.identity;
        // mountAmbientTicks rises every tick, so an ambient sound becomes more likely the longer
        // the mob is quiet. After a sound it is reset to -400, which gives at least 400 ticks of
        // silence.
        if (UnityEngine.Random.Range(0, 1000) < a.mountAmbientTicks++)
        {
            a.mountAmbientTicks = -400;
            Sound(a, "ambient");
        }
        return true;
    }

    /// <summary>
    /// Returns a direction toward the current wander point. On arrival, within half a block, it
    /// picks a new point within radius blocks. A panicking mob picks one at once, while a calm mob
    /// picks one with about a 1-in-120 chance per tick and idles until then.
    /// </summary>
    private Vector3 MountWander(Actor a, int radius, bool panic = false)
    {
        float unit = motor.unitsPerBlock;
        if ((a.wander - a.health.FeetPosition).sqrMagnitude < unit * unit * 0.25f
            && (panic || (a.age % 2 == 0 && UnityEngine.Random.Range(0, 60) == 0)))
        {
            a.wander = RandomDestination(a, radius);
        }
        if ((a.wander - a.health.FeetPosition).sqrMagnitude > unit * unit * 0.25f)
        {
            SetGoal(a, panic ? "panic" : "wander");
            return Direction(a, a.wander);
        }
        SetGoal(a, panic ? "panic" : "idle");
        return Vector3.zero;
    }

    /// <summary>
    /// Steers a baby toward an adult of the same mob id. The parent is looked up again every 100
    /// ticks, or when the current one is gone, unavailable or still a baby. The nearest valid adult
    /// is chosen.
    /// </summary>
    private bool FollowParent(Actor a, out Vector3 desired)
    {
        desired = Vector3.zero;
        if (!a.IsBaby)
        {
            return false;
        }
        if (a.parent == null || a.parent.health == null || !a.parent.health.IsAvailable
            || a.parent.IsBaby || a.age % 100 == 0)
        {
            a.parent = actors.Where(p => p != a && p.definition.id == a.definition.id
                && !p.IsBaby && p.health != null && p.health.IsAvailable)
                .OrderBy(p => (p.health.FeetPosition - a.health.FeetPosition).sqrMagnitude)
                .FirstOrDefault();
        }
        if (a.parent == null)
        {
            return false;
        }
        float distance = Vector3.Distance(a.health.FeetPosition, a.parent.health.FeetPosition)
            / motor.unitsPerBlock;
        // The baby follows only between 3 and 16 blocks away. Closer than that it is near enough,
        // and farther away it gives up.
        if (distance < 3f || distance > 16f)
        {
            return false;
        }
        SetGoal(a, "follow_parent");
        desired = Direction(a, a.parent.health.FeetPosition);
        return true;
    }

    /// <summary>
    /// A camel cannot move while sitting, or for 52 ticks after any pose change while it plays the
    /// stand-up or sit-down animation.
    /// </summary>
    private bool CamelRefusesMovement(Actor a)
    {
        return a.camelSitting || a.age - a.camelLastPoseTick < 52L;
    }

    /// <summary>
    /// Changes a camel's pose. A gradual stand-up is cancelled if the standing body would not fit.
    /// An instant change skips that check. It also backdates camelLastPoseTick by 53 ticks, which
    /// is past both the 52-tick movement lock and the animation length, so the new pose applies at
    /// once.
    /// </summary>
    private void SetCamelPose(Actor a, bool sitting, bool instant = false)
    {
        if (a.camelSitting == sitting && !instant)
        {
            return;
        }
        if (!sitting && !instant)
        {
            Vector3 center = a.health.FeetPosition
                + Vector3.up * (a.IsBaby ? 1.4f : 2.375f) * motor.unitsPerBlock / 2f;
            if (!SafeCamelVolume(a, center, a.IsBaby ? 1.4f : 2.375f))
            {
                return;
            }
        }
        a.camelSitting = sitting;
        a.camelLastPoseTick = a.age - (instant ? 53 : 0);
        // After any pose change the camel waits 400 ticks before TickCamelPose may toggle it again
        // on its own.
        a.camelPoseDelay = 400;
        RefreshCamelDimensions(a);
        Sound(a, sitting ? "sit" : "stand");
    }

    /// <summary>
    /// Tests whether a box of the mob's width and the given height, centred at center, is free of
    /// block collision shapes.
    /// </summary>
    private bool SafeCamelVolume(Actor a, Vector3 center, float height)
    {
        // The box is converted to block units and shrunk by 0.001, so blocks that only touch the
        // box's faces do not count as blocking.
        SchoolMinecraft.DBox box = new SchoolMinecraft.DBox(
            motor.ToBlocks(center - new Vector3(a.definition.width, height, a.definition.width)
                * motor.unitsPerBlock / 2f),
            motor.ToBlocks(center + new Vector3(a.definition.width, height, a.definition.width)
                * motor.unitsPerBlock / 2f)).Deflate(0.001);
        // shapes is a shared list, so it is cleared before each query.
        shapes.Clear();
        motor.World.GetShapes(box, shapes);
        foreach (SchoolMinecraft.DBox shape in shapes)
        {
            if (shape.Intersects(box))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Resizes the camel's collider to its current pose and age: 2.375 tall standing or 0.945
    /// sitting for adults, and 1.4 or 0.425 for babies. The box is kept resting on the feet.
    /// motionReady is cleared so movement state is rebuilt for the new size.
    /// </summary>
    private void RefreshCamelDimensions(Actor a)
    {
        BoxCollider box = a.body.GetComponent<BoxCollider>();
        float height = a.camelSitting
            ? (a.IsBaby ? 0.425f : 0.945f)
            : (a.IsBaby ? 1.4f : 2.375f);
        float width = a.IsBaby ? 0.95f : 1.7f;
        box.size = new Vector3(width, height, width) * motor.unitsPerBlock;
        box.center = Vector3.up * height * motor.unitsPerBlock / 2f;
        a.health.RefreshBodyDimensions();
        a.motionReady = false;
    }

    /// <summary>
    /// Per-tick camel pose logic. The camel is forced to stand instantly in water, when just hurt,
    /// or when leashed more than 6 blocks from the holder. It also keeps an idle timer of 80 to 119
    /// ticks.
    /// </summary>
    private void TickCamelPose(Actor a)
    {
        MobFluid fluid = SampleMobFluid(a.health.BodyBounds);
        if (a.camelSitting && (fluid.kind != null || a.health.LastDamageAge < 2
            || (MinecraftLeads.IsLeashed(a.health)
            && MinecraftLeads.HolderPosition(a.health).HasValue
            && Vector3.Distance(a.health.FeetPosition, MinecraftLeads.HolderPosition(a.health)
                .Value) > 6f * motor.unitsPerBlock)))
        {
            SetCamelPose(a, false, true);
        }
        if (--a.camelIdleUntil <= 0)
        {
            a.camelIdleStart = a.age;
            a.camelIdleUntil = UnityEngine.Random.Range(80, 120);
        }
        // A spontaneous sit or stand happens only after the 400-tick pose delay has passed and
        // while the camel is calm, unleashed, unridden and on the ground. Even then it is tried
        // only once every 60 ticks, with a 1-in-4 chance.
        if (--a.camelPoseDelay <= 0 && !MinecraftLeads.IsLeashed(a.health)
            && !a.mountRidden && !a.tempting && !a.panicking && a.animalLoveTicks <= 0
            && a.grounded && a.age % 60 == 0 && UnityEngine.Random.Range(0, 4) == 0)
        {
            SetCamelPose(a, !a.camelSitting, false);
        }
    }

    /// <summary>
    /// Returns the rider seat height for the front or back seat during a pose animation. alpha is
    /// the fraction of a tick used for smooth rendering. The base is the body height minus 0.375,
    /// so 2.0 standing and 0.57 sitting.
    /// </summary>
    private float CamelSeatHeight(Actor a, bool front, float alpha)
    {
        float top = (a.camelSitting ? 0.945f : 2.375f) - 0.375f;
        const float sitting = 1.43f;
        float offset = sitting - 0.2f;
        float buildup = 0.2f;
        // The animation is split at a pivot tick into two linear segments. For example, standing
        // up on the front seat has pivot 24 and idleHead = 1.43 − 0.6 × 1.23 ≈ 0.69. At tick 0 it
        // adds 0.2 − 1.43 = −1.23, giving 0.77. By tick 52 it adds 0, giving 2.0.
        float age = a.age - a.camelLastPoseTick + alpha;
        int duration = a.camelSitting ? 40 : 52;
        if (age < duration)
        {
            int pivot = a.camelSitting ? 28 : (front ? 24 : 32);
            float idle = a.camelSitting ? (front ? 0.5f : 0.1f) : (front ? 0.6f : 0.35f);
            float idleHead = sitting - idle * offset;
            bool moving = age < pivot;
            float time = Mathf.Clamp01(moving ? age / pivot : (age - pivot) / (duration - pivot));
            top += a.camelSitting
                ? Mathf.Lerp(moving ? sitting : idleHead, moving ? idleHead : buildup, time)
                : Mathf.Lerp(moving ? buildup - sitting : buildup - idleHead,
                    moving ? buildup - idleHead : 0f, time);
        }
        else if (a.camelSitting)
        {
            // A settled sitting camel keeps the 0.2 buildup, so its seat height is 0.77.
            top += buildup;
        }
        return top;
    }

    /// <summary>
    /// Decides whether two mounts may breed. Nautiluses only need to be the same mob and both
    /// tamed. Otherwise both must be fertile, and either the same mob or both equines. Both must
    /// also be tamed, free of riders, not mounted themselves, and at full health.
    /// </summary>
    private bool MountCanMate(Actor a, Actor b)
    {
        if (a.definition.id == "minecraft:nautilus")
        {
            return b.definition.id == a.definition.id && a.mountTamed && b.mountTamed;
        }
        return IsFertileMount(a.definition.id) && IsFertileMount(b.definition.id)
            && (a.definition.id == b.definition.id || (IsEquine(a.definition.id)
                && IsEquine(b.definition.id))) && a.mountTamed && b.mountTamed
            && !a.mountRidden && !b.mountRidden && !a.health.IsMounted && !b.health.IsMounted
            && a.health.Health >= a.health.MaxHealth && b.health.Health >= b.health.MaxHealth;
    }

    /// <summary>
    /// Produces a child stat near the parents' average. Three uniform randoms averaged give a
    /// bell-shaped spread. For example parents 20 and 24 on 15 to 30 have buffer 2.25 and range
    /// 8.5, so the result falls in 17.75 to 26.25.
    /// </summary>
    private static float HorseInherited(float a, float b, float min, float max)
    {
        a = Mathf.Clamp(a, min, max);
        b = Mathf.Clamp(b, min, max);
        float buffer = 0.15f * (max - min);
        float range = Mathf.Abs(a - b) + 2f * buffer;
        float value = (a + b) / 2f + range
            * ((UnityEngine.Random.value + UnityEngine.Random.value + UnityEngine.Random.value) / 3f - 0.5f);
        // Values past a limit are reflected back inside it rather than clamped. For example 14
        // with a minimum of 15 becomes 16.
        if (value < min)
        {
            return min + (min - value);
        }
        return value > max ? max - (value - max) : value;
    }

    /// <summary>
    /// Only equine children inherit stats: health from 15 to 30, jump from 0.4 to 1, and speed from
    /// 0.1125 to 0.3375. The child is then healed to its new maximum.
    /// </summary>
    private void OnMountOffspring(Actor a, Actor b, Actor child)
    {
        if (!IsEquine(child.definition.id))
        {
            return;
        }
        child.health.SetMaxHealth(HorseInherited(a.health.MaxHealth, b.health.MaxHealth,
            15f, 30f));
        child.health.Heal(100f);
        child.mountJumpStrength = HorseInherited(
            a.mountJumpStrength, b.mountJumpStrength, 0.4f, 1f);
        child.mountSpeed = HorseInherited(a.mountSpeed, b.mountSpeed, 0.1125f, 0.3375f);
        int roll = UnityEngine.Random.Range(0, 9);
        int pattern = UnityEngine.Random.Range(0, 5);
        // The coat variant comes from parent a with probability 4/9, from parent b with 4/9, and
        // is random 0 to 6 otherwise. Markings come from a with 2/5, from b with 2/5, and are
        // random 0 to 4 otherwise.
        child.mountVariant = roll < 4 ? a.mountVariant
            : roll < 8 ? b.mountVariant : UnityEngine.Random.Range(0, 7);
        child.horseMarkings = pattern < 2 ? a.horseMarkings
            : pattern < 4 ? b.horseMarkings : UnityEngine.Random.Range(0, 5);
    }

    private bool DropRideableLoot(Actor a)
    {
        string mob = a.definition.id;
        if (!IsEquine(mob) && !IsCamel(mob) && mob != "minecraft:strider")
        {
            return false;
        }
        // Babies drop nothing, but returning true still marks the death as handled.
        if (a.IsBaby)
        {
            return true;
        }
        // Looting adds 0 up to the looting level extra items. The integer Random.Range upper
        // bounds are exclusive, so skeleton horses drop 0 to 2 bones and striders 2 to 5 string
        // before the bonus.
        int looting = combat != null ? Math.Max(
            0, inventory.Held.GetEnchantment("looting")) : 0;
        if (mob == "minecraft:skeleton_horse")
        {
            Drop(a, "bone", UnityEngine.Random.Range(0, 3)
                + UnityEngine.Random.Range(0, looting + 1));
        }
        else if (mob == "minecraft:zombie_horse" || mob == "minecraft:camel_husk")
        {
            Drop(a, "rotten_flesh", UnityEngine.Random.Range(2, 4)
                + UnityEngine.Random.Range(0, looting + 1));
        }
        else if (mob == "minecraft:strider")
        {
            Drop(a, "string", UnityEngine.Random.Range(2, 6)
                + UnityEngine.Random.Range(0, looting + 1));
        }
        else if (IsEquine(mob))
        {
            Drop(a, "leather", UnityEngine.Random.Range(0, 3)
                + UnityEngine.Random.Range(0, looting + 1));
        }
        return true;
    }

    private bool PlayRideableVoice(Actor a, string action)
    {
        string mob = a.definition.id;
        if (!IsEquine(mob) && !IsCamel(mob) && mob != "minecraft:strider")
        {
            return false;
        }
        // The sound family is the mob id with its 10-character prefix removed, so sounds are built
        // as entity.family.action.
        string family = mob.Substring(10);
        if (family == "horse" && a.IsBaby)
        {
            family = "baby_horse";
        }
        // A skeleton horse whose eyes are below the fluid surface uses its water ambient sound
        // instead.
        if (mob == "minecraft:skeleton_horse" && action == "ambient"
            && SampleMobFluid(a.health.BodyBounds).depth > SimpleMobEyeHeight(a))
        {
            action = "ambient_water";
        }
        // Pitch is 1.5 for babies and 1 for adults, randomly varied by up to ±0.2. Equines play a
        // little quieter.
        float pitch = (a.IsBaby ? 1.5f : 1f)
            + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f;
        MinecraftAudio.PlayAt("entity." + family + "." + action,
            a.health.FeetPosition, IsEquine(mob) ? 0.8f : 1f, pitch);
        return true;
    }

    /// <summary>
    /// Plays footstep sounds once enough ground or fluid distance has been covered. It also emits a
    /// sculk vibration for each step.
    /// </summary>
    private void RideableStep(Actor a, Vector3 movement)
    {
        if (!a.grounded && a.FluidKind == null)
        {
            return;
        }
        float length = a.definition.id == "minecraft:strider" ? 0.6f : 1f;
        // Horizontal distance in blocks is scaled by 0.6, so a normal mount steps every 1/0.6 ≈
        // 1.67 blocks and a strider every block. The remainder is kept, so steps stay evenly
        // spaced.
        a.stepDistance += new Vector2(movement.x, movement.z).magnitude
            / motor.unitsPerBlock * 0.6f;
        if (a.stepDistance < length)
        {
            return;
        }
        a.stepDistance %= length;
        string mob = a.definition.id;
        string sound;
        float volume = 0.15f;
        MinecraftPlacedBlock under = GetComponent<MinecraftBlockWorld>().BlockAt(
            MinecraftBlockWorld.WorldCell(a.health.FeetPosition
            - Vector3.up * 0.2f * motor.unitsPerBlock));
        if (IsCamel(mob))
        {
            sound = "entity." + mob.Substring(10) + (under != null
                && MinecraftBlockCatalog.HasTag(under.blockId, "camel_sand_step_sound_blocks")
                ? ".step_sand" : ".step");
            volume = mob == "minecraft:camel_husk" ? 0.4f : 1f;
        }
        else if (mob == "minecraft:strider")
        {
            sound = "entity.strider." + (a.FluidKind == "lava" ? "step_lava" : "step");
            volume = 1f;
        }
        else if (a.FluidKind == "water"
            && mob == "minecraft:skeleton_horse")
        {
            sound = "entity.skeleton_horse." + (a.mountRidden && ++a.mountGallop > 5
                && a.mountGallop % 3 == 0 ? "gallop_water" : "step_water");
        }
        else if (a.FluidKind != null)
        {
            return;
        }
        else if (a.mountRidden && !IsChestedAnimal(mob))
        {
            // mountGallop counts steps while the mount is ridden. The first five are walking
            // steps. After that only every third step plays a gallop, and a plain horse may also
            // breathe, with a 1-in-10 chance.
            a.mountGallop++;
            if (a.mountGallop > 5 && a.mountGallop % 3 != 0)
            {
                return;
            }
            sound = a.mountGallop > 5 ? "entity.horse.gallop" : "entity.horse.step_wood";
            if (mob == "minecraft:horse" && a.mountGallop > 5
                && UnityEngine.Random.Range(0, 10) == 0)
            {
                MinecraftAudio.PlayAt("entity.horse.breathe", a.health.FeetPosition, 0.6f);
            }
        }
        else
        {
            // A mount that is not ridden gets a wooden step sound when the block's own step sound
            // is a wood one. Otherwise it uses the horse or baby horse step.
            sound = under == null ? "block.stone.step"
                : MinecraftAudio.BlockEvent(under.blockId, "step");
            sound = sound.Contains("wood") ? "entity.horse.step_wood"
                : a.IsBaby ? "entity.baby_horse.step" : "entity.horse.step";
        }
        MinecraftAudio.PlayAt(sound, a.health.FeetPosition, volume);
        MinecraftSculk.Emit(1, a.health.FeetPosition, false, false, a.health, false);
    }
    /// <summary>
    /// Exposes the current number of entries in the fireballs collection.
    /// </summary>
    public int FireballCount { get { return fireballs.Count; } }
}
