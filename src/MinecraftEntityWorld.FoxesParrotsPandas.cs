using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SchoolMinecraft;

public sealed partial class MinecraftEntityWorld : MonoBehaviour {
    // Mob doors: a steering mob opens a mob-interactable door within a block and a half that is
    // not behind it, and closes it again once it is more than a block away and no longer heading
    // towards it, unless another villager stands within two blocks. Doors left more than three
    // blocks behind are forgotten. Doors actors did not open themselves are never closed.
    private void VillagerDoors(Actor a, Vector3 desired) {
        // Door handling runs only on every fifth tick of the actor's age.
        if (a.age % 5 != 0) return;
        MinecraftBlockWorld world = GetComponent<MinecraftBlockWorld>();
        float scale = motor.unitsPerBlock;
        Vector3 feet = a.health.FeetPosition;
        // The set is copied first because entries are removed from it inside the loop.
        foreach (Vector3Int cell in a.villagerDoors.ToArray()) {
            MinecraftPlacedBlock door = world.BlockAt(cell);
            if (door == null) { a.villagerDoors.Remove(cell); continue; }
            Vector3 centre = door.transform.position + new Vector3(0.5f, 0f, 0.5f) * scale;
            Vector3 offset = centre - feet;
            // Doors more than three blocks away (9 = 3²) are forgotten without being closed.
            if (offset.sqrMagnitude > 9f * scale * scale) { a.villagerDoors.Remove(cell); continue; }
            // A door over one block away counts as passed when the mob has no desired motion or is
            // not moving towards it, meaning a zero or negative dot product.
            if (offset.sqrMagnitude > scale * scale && (desired.sqrMagnitude <= 0f || Vector3.Dot(offset, desired) <= 0f)) {
                // Another living villager within two blocks (4 = 2²) keeps the door open. Distance
                // is measured to the door's transform position, not its centre.
                if (!actors.Any(v => v != a && v.definition.id == "minecraft:villager" && v.health != null
                    && v.health.IsAvailable && (v.health.FeetPosition - door.transform.position).sqrMagnitude < 4f * scale * scale)) VillagerSetDoor(door, false, a);
                // The door is forgotten whether or not it was actually closed.
                a.villagerDoors.Remove(cell);
            }
        }
        // A mob that is standing still or sleeping opens nothing new.
        if (desired.sqrMagnitude < 0.001f || a.VillagerSleeping) return;
        Vector3Int feetCell = MinecraftBlockWorld.WorldCell(feet);
        for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++) {
                MinecraftPlacedBlock door = world.BlockAt(feetCell +
                    new Vector3Int(dx, 0, dz));
                if (door == null || !MinecraftBlockCatalog.HasTag(door.blockId,
                    "mob_interactable_doors")) continue;
                Vector3 offset = door.transform.position + new Vector3(0.5f, 0f, 0.5f) * scale - feet;
                // 2.25 is 1.5². A door exactly side-on, with a dot product of zero, still counts
                // as ahead.
                if (offset.sqrMagnitude > 2.25f * scale * scale || Vector3.Dot(offset, desired) < 0f) continue;
                // A door with no "open" entry is treated as closed.
                if (!door.state.TryGetValue("open", out string open) || open != "true") {
                    VillagerSetDoor(door, true, a);
                }
                a.villagerDoors.Add(door.cell);
            }
    }

    // Set a door's open state, play its toggle sound and emit the matching vibration.
    private void VillagerSetDoor(MinecraftPlacedBlock door, bool open, Actor actor) {
        if (door == null) return;
        MinecraftBlockWorld world = GetComponent<MinecraftBlockWorld>();
        // This works on a copy so the door's live state is not changed before UpdatePlacedState
        // applies it.
        Dictionary<string, string> state = new Dictionary<string, string>(door.state);
        state["open"] = open ? "true" : "false";
        // A two-block door's other half follows the same state.
        MinecraftPairedBlocks pairs = GetComponent<MinecraftPairedBlocks>();
        // With no MinecraftPairedBlocks component, or no paired half, only this block changes.
        MinecraftPlacedBlock other = pairs?.OtherHalf(door);
        if (other != null) {
            Dictionary<string, string> otherState = new Dictionary<string, string>(other.state);
            otherState["open"] = state["open"];
            world.UpdatePlacedState(other, otherState);
        }
        world.UpdatePlacedState(door, state);
        MinecraftAudio.PlayAt(MinecraftPairedBlocks.ToggleSound(door.blockId, open), door.transform.position,
            1f, 0.9f + UnityEngine.Random.value * 0.1f);
        // Opening and closing emit different vibration codes.
        MinecraftSculk.Emit(open ? 10 : 9, door.transform.position, false, false, actor.health, false);
    }

    // The fox's pounce path: six points along the line from the fox to its target, each needing a
    // 0.3-block-wide column from one to four blocks above the line free of collision shapes.
    private bool FoxPouncePath(Actor a, Vector3 target) {
        DVec prey = motor.ToBlocks(a.health.FeetPosition), to = motor.ToBlocks(target);
        for (int step = 0; step < 6; step++) {
            // The samples are at fractions 0, 1/6 … 5/6 of the way, so the target point itself is
            // never tested.
            DVec at = prey + (to - prey) * (step / 6.0);
            // The box is 0.3 blocks wide and spans 1 to 4 blocks above the sampled point, in block
            // units.
            DBox column = new DBox(new DVec(at.x - 0.15, at.y + 1.0, at.z - 0.15),
                new DVec(at.x + 0.15, at.y + 4.0, at.z + 0.15));
            foxPathShapes.Clear();
            // The shared list is cleared before each query so shapes from earlier samples do not
            // count.
            motor.World.GetShapes(column, foxPathShapes);
            foreach (DBox shape in foxPathShapes) if (column.Intersects(shape)) return false;
        }
        return true;
    }
    private bool FoxAvoidsPlayer(Actor a) {
        // A fox that does not trust the player avoids a player in survival who is not sneaking and
        // is within sixteen blocks (256 = 16²).
        return !a.foxTrusted && !manager.isSpectator && !manager.isCreative && !motor.isSneaking
            && (transform.position - a.health.FeetPosition).sqrMagnitude < 256f * motor.unitsPerBlock * motor.unitsPerBlock;
    }
    // Fox hunting: stalk chickens and rabbits, crouch, then pounce.
    private bool TickFoxHunting(Actor a) {
        a.foxCrouchOld = a.foxCrouch;
        a.foxPitchOld = a.foxPitch;
        float scale = motor.unitsPerBlock;
        // Being hurt within the last 40 ticks, or being in any fluid, cancels the crouch and stalk
        // but not a pounce already in the air.
        if (a.health.LastDamageAge <= 40 || a.FluidKind != null) {
            a.foxCrouch = 0f; a.foxStalking = false; a.foxFaceplantTicks = 0;
        }
        if (a.foxFaceplantTicks > 0) {
            a.foxFaceplantTicks--;
            a.Goal = "faceplanted";
            a.foxPitch = 60f;
            CompanionMove(a, Vector3.zero, 0f, false);
            if (a.foxFaceplantTicks == 0) a.foxPitch = 0f;
            return true;
        }
        if (a.foxPounceTicks > 0) {
            // The pounce counter counts up from 1. It ends on landing, or after 80 ticks as a
            // safety limit.
            a.foxPounceTicks++;
            a.Goal = "pounce";
            // The pitch follows the climb (exaggerated while rising) against horizontal speed, and
            // eases back to level near the top of the leap.
            float drift = a.vertical * (a.vertical > 0f ? 6.5f : 1f);
            // Below a vertical speed of about 0.17 (0.17² ≈ 0.03) the pitch eases back to level by
            // 20% per tick.
            a.foxPitch = a.vertical * a.vertical < 0.03f
                ? Mathf.LerpAngle(a.foxPitch, 0f, 0.2f)
                : -Mathf.Atan2(drift, new Vector2(a.vx, a.vz).magnitude) * Mathf.Rad2Deg;
            // Prey within two blocks is struck each tick of the leap.
            if (a.mobTarget != null && (a.mobTarget.health.FeetPosition - a.health.FeetPosition).sqrMagnitude <= 4f * scale * scale)
                WildMelee(a, a.mobTarget.health.HitBounds.center);
            Move(a, Vector3.zero, 0f, false);
            // Landing checks the block in the fox's own foot cell.
            if (a.grounded || a.foxPounceTicks > 80) {
                Vector3Int landing = MinecraftBlockWorld.WorldCell(a.health.FeetPosition);
                MinecraftPlacedBlock block = GetComponent<MinecraftBlockWorld>().BlockAt(landing);
                // Landing head-down on a snow block leaves the fox faceplanted for two seconds and
                // drops its target.
                if (a.foxPitch > 0f && block != null && block.blockId == "minecraft:snow") {
                    a.foxFaceplantTicks = 40;
                    a.foxPitch = 60f;
                    a.mobTarget = null;
                } else a.foxPitch = 0f;
                a.foxPounceTicks = 0; a.foxCrouch = 0f; a.foxStalking = false;
            }
            return true;
        }
        Actor prey = a.mobTarget;
        if (prey == null || (prey.definition.id != "minecraft:chicken" && prey.definition.id != "minecraft:rabbit")
            || a.health.LastDamageAge <= 40 || a.FluidKind != null || FoxAvoidsPlayer(a)) {
            a.foxCrouch = 0f; a.foxStalking = false;
            return false;
        }
        Vector3 d = prey.health.FeetPosition - a.health.FeetPosition;
        // This distance is squared and measured in blocks, so 36 means six blocks.
        float distance = d.sqrMagnitude / (scale * scale);
        // Prey more than six blocks away starts the stalk.
        if (distance > 36f) a.foxStalking = true;
        if (!a.foxStalking) return false;
        // Stalking wakes the fox and stands it up.
        a.wildSleeping = false; a.wildSit = false;
        AquaticFace(a, d, 30f);
        if (distance > 36f) {
            a.Goal = "stalk_prey";
            CompanionMove(a, Direction(a, prey.health.FeetPosition), 1.5f, false);
            return true;
        }
        a.Goal = "crouch_before_pounce";
        // The crouch grows by 0.2 per tick and reaches its cap of 5 after 25 ticks.
        a.foxCrouch = Mathf.Min(5f, a.foxCrouch + 0.2f);
        CompanionMove(a, Vector3.zero, 0f, false);
        if (a.foxCrouch >= 5f && a.grounded) {
            // The pounce waits while the prey moves in a direction more than about 45 degrees
            // away from where it is facing.
            Vector3 horizontal = new Vector3(prey.vx, 0f, prey.vz);
            // 0.707 is roughly cos 45°. Prey standing still does not hold back the pounce.
            if (horizontal.sqrMagnitude > 0.0001f && Vector3.Dot(horizontal.normalized,
                    prey.health.transform.forward) < 0.707f) return true;
            // Without a clear path to the prey the stalk is abandoned.
            if (!FoxPouncePath(a, prey.health.FeetPosition)) {
                a.foxStalking = false; a.foxCrouch = 0f; return false;
            }
            Vector3 direction = d.normalized;
            // The pounce adds 0.8 of horizontal impulse towards the prey and 0.9 upward, on top of
            // the current velocity.
            a.vx += direction.x * 0.8f; a.vz += direction.z * 0.8f; a.vertical += 0.9f;
            // Clearing grounded stops the landing check from ending the pounce on its first tick.
            a.grounded = false; a.foxPounceTicks = 1;
        }
        return true;
    }
    // Ripe berries: a sweet berry bush of age 2 or more, or cave vines bearing berries.
    private static bool FoxBerries(MinecraftPlacedBlock b) {
        if (b == null) return false;
        return (b.blockId == "minecraft:sweet_berry_bush" && int.TryParse(
            MinecraftBlockConnections.Value(b.state, "age", ""), out int age) && age >= 2)
            || ((b.blockId == "minecraft:cave_vines" || b.blockId == "minecraft:cave_vines_plant")
                && MinecraftBlockConnections.Value(b.state, "berries", "") == "true");
    }
    // Every hundred ticks an idle fox looks for the nearest ripe berries within twelve blocks and
    // less than two blocks of height, walks within two blocks and picks them after forty ticks.
    private bool TickFoxBerries(Actor a) {
        if (a.wildSleeping || a.wildSit || a.mobTarget != null || a.HasPlayerTarget
            || a.health.LastDamageAge <= 40 || !MinecraftCommandRules.GetBool("mob_griefing")) return false;
        float scale = motor.unitsPerBlock;
        MinecraftBlockWorld world = GetComponent<MinecraftBlockWorld>();
        // A target that is no longer ripe or no longer there is dropped.
        if (!FoxBerries(a.foxBerry)) { a.foxBerry = null; a.foxBerryWait = 0; }
        // The scan of every placed block is limited to once per 100 ticks while the fox has no
        // target.
        if (a.foxBerry == null && a.age >= a.foxBerrySearch) {
            a.foxBerrySearch = a.age + 100;
            // The start value caps the search at twelve blocks (144 = 12²). Only strictly nearer
            // bushes replace the current pick, so among equal distances the first one found wins.
            float best = 144f * scale * scale;
            foreach (MinecraftPlacedBlock block in world.PlacedBlocks) {
                if (!FoxBerries(block) || Mathf.Abs(block.transform.position.y - a.health.FeetPosition.y)
                    >= 2f * scale) continue;
                float gap = (block.transform.position - a.health.FeetPosition).sqrMagnitude;
                if (gap >= best) continue;
                best = gap;
                a.foxBerry = block;
            }
        }
        if (a.foxBerry == null) return false;
        Vector3 berry = a.foxBerry.transform.position;
        a.Goal = "harvest_berries";
        // The fox walks until it is within two blocks (4 = 2²) of the bush.
        if ((berry - a.health.FeetPosition).sqrMagnitude > 4f * scale * scale) {
            CompanionMove(a, Direction(a, berry), 1.2f, false);
            if (UnityEngine.Random.value < 0.05f) WildUseSound(a, "sniff", 1f);
            return true;
        }
        CompanionMove(a, Vector3.zero, 0f, false);
        // The wait counter only rises while the fox is in range. It is reset once the berries are
        // picked or the target is lost.
        if (++a.foxBerryWait < 40) return true;
        MinecraftPlacedBlock bush = a.foxBerry;
        Dictionary<string, string> state = new Dictionary<string, string>(bush.state);
        int count = 1;
        string item = "glow_berries";
        string sound = "block.cave_vines.pick_berries";
        if (bush.blockId == "minecraft:sweet_berry_bush") {
            // Random.Range(0, 2) gives 0 or 1, so age 2 yields 1–2 berries and age 3 yields 2–3.
            count = 1 + UnityEngine.Random.Range(0, 2) + (MinecraftBlockConnections.Value(bush.state, "age", "") == "3" ? 1 : 0);
            state["age"] = "1"; item = "sweet_berries";
            sound = "block.sweet_berry_bush.pick_berries";
            // An empty-mouthed fox keeps one berry to eat, and that berry is taken from the
            // dropped count.
            if (a.wildHeld.IsEmpty) { a.wildHeld = new MinecraftItemStack(item, 1); a.wildEatTicks = 600; count--; }
        } else state["berries"] = "false";
        // Nothing is dropped when the fox's single berry went into its mouth.
        if (count > 0) MinecraftDroppedItem.SpawnAt(inventory, new MinecraftItemStack(item, count), berry);
        world.UpdatePlacedState(bush, state);
        MinecraftAudio.PlayAt(sound, berry);
        MinecraftSculk.Emit(11, berry, false, false, a.health, false);
        a.foxBerry = null; a.foxBerryWait = 0;
        return true;
    }

    // A tamed, standing parrot that touches its owner climbs onto a free shoulder once its
    // cooldown has passed, unless the owner is airborne, in water, riding or otherwise unavailable.
    // While perched the actor is hidden and a separate model is drawn on the shoulder.
    private bool TryParrotShoulder(Actor a) {
        // The cooldown counts every call, including calls that fail, and must exceed 100 before
        // the parrot can perch.
        a.parrotRideCooldown++;
        if (!a.wildTamed || a.wildSit || a.parrotRideCooldown <= 100 || a.health.IsMounted
            || MinecraftLeads.IsLeashed(a.health)
            || manager.isSpectator || stats.IsDead || motor.isFlying || !motor.isGrounded || WaterAt(transform.position)
            || IsRidingAnimal || IsRidingLlama || IsRidingHappyGhast
            || (GetComponent<MinecraftBoats>()?.IsRiding ?? false)
            || (GetComponent<MinecraftRails>()?.IsRiding ?? false)) return false;
        if (!a.health.BodyBounds.Intersects(PlayerBounds())) return false;
        bool taken = false, other = false;
        foreach (Actor existing in actors) {
            // Shoulder 1 is drawn on the left and shoulder 2 on the right. The first free one is
            // used.
            taken |= existing.parrotShoulder == 1;
            other |= existing.parrotShoulder == 2;
        }
        if (taken && other) return false;
        a.parrotShoulder = taken ? 2 : 1;
        // This tick stamp stops ReleaseShoulderParrots from dropping a parrot within 20 ticks of
        // it sitting down.
        shoulderSitTick = motor.WorldTickCount;
        a.Goal = "on_owner_shoulder";
        // The world actor is hidden rather than destroyed, so its data lives on while the parrot
        // is perched.
        a.health.gameObject.SetActive(false);
        a.shoulderPose = MinecraftEntityModels.Create(root.transform, "parrot",
            motor.unitsPerBlock);
        a.shoulderPose.name = "26.3 shoulder parrot";
        a.wildDancing = false;
        a.specialVelocity = Vector3.zero;
        return true;
    }
    private void TickParrotShoulders() {
        if (manager.isSpectator || stats.IsDead || motor.isFlying || WaterAt(transform.position)
            || (motor.Simulation != null && motor.Simulation.fallDistance > 0.5)) {
            ReleaseShoulderParrots(false);
        }
        foreach (Actor a in actors) {
            if (a.parrotShoulder == 0 || a.health == null) continue;
            // The hidden actor is kept 0.7 blocks above the owner so it has a sensible position
            // when released.
            a.health.transform.position = transform.position + Vector3.up * 0.7f * motor.unitsPerBlock;
            a.walkSpeedOld = a.walkSpeed;
            float moving = motor.Simulation != null ? (float)Math.Sqrt(motor.Simulation.lastMovement.HorizontalSquared) : 0f;
            // The walk speed moves 40% of the way each tick towards the owner's horizontal speed
            // times 4, capped at 1.
            a.walkSpeed += (Mathf.Min(moving * 4f, 1f) - a.walkSpeed) * 0.4f;
            a.walk += a.walkSpeed;
            // The parrot makes an ambient sound with a chance of 1 in 200 per tick.
            if (UnityEngine.Random.Range(0, 200) == 0) WildUseSound(a, "ambient", 1f);
        }
    }
    // Puts every shoulder parrot back into the world beside the owner; unless forced, nothing
    // happens within twenty ticks of a parrot sitting down. Interpolation is reset so the released
    // actor does not streak from its old position.
    public void ReleaseShoulderParrots(bool force = false) {
        // With force set, the 20-tick guard is skipped.
        if (motor == null || (!force && shoulderSitTick + 20 >= motor.WorldTickCount)) return;
        foreach (Actor a in actors) if (a.parrotShoulder != 0) {
            a.parrotShoulder = 0;
            if (a.shoulderPose != null) Destroy(a.shoulderPose.gameObject);
            a.shoulderPose = null;
            // Actors with no health object only lose their shoulder model.
            if (a.health == null) continue;
            a.health.transform.position = transform.position + Vector3.up * 0.7f * motor.unitsPerBlock;
            a.health.gameObject.SetActive(true);
            a.grounded = false;
            // Resetting the cooldown means the parrot needs another 100 calls of TryParrotShoulder
            // before it can perch again.
            a.parrotRideCooldown = 0;
            a.specialVelocity = Vector3.zero;
            a.vx = a.vz = a.vertical = 0f;
            ResetInterpolation(a);
        }
    }
    // Shoulder parrots are drawn only outside first person, sitting lower while the owner sneaks.
    private void RenderShoulderParrots(float alpha) {
        MinecraftCamera camera = manager.minecraftCamera.GetComponent<MinecraftCamera>();
        bool visible = camera.currentPerspective != MinecraftCamera.CameraPerspective.FirstPerson && !stats.IsDead;
        foreach (Actor a in actors) {
            if (a.parrotShoulder == 0 || a.shoulderPose == null) continue;
            a.shoulderPose.gameObject.SetActive(visible);
            if (!visible) continue;
            Quaternion yaw = Quaternion.Euler(0f, camera.RenderBodyYaw, 0f);
            // Slot 1 sits 0.4 blocks to the left and slot 2 sits 0.4 blocks to the right, in
            // body-yaw space.
            float side = a.parrotShoulder == 1 ? -0.4f : 0.4f;
            float height = motor.isSneaking ? 1.3f : 1.5f;
            a.shoulderPose.transform.SetPositionAndRotation(motor.RenderPosition + yaw *
                new Vector3(side, height, 0f) * motor.unitsPerBlock, yaw);
            a.shoulderPose.AnimateShoulderParrot(a, motor.WorldTickCount + alpha,
                Mathf.DeltaAngle(camera.RenderBodyYaw, camera.RenderLookYaw), camera.xRotation);
        }
    }

    // Passive mobs handled by the wild-animal behaviour.
    public static bool IsWildPassive(string id) {
        return id == "minecraft:allay" || id == "minecraft:armadillo"
            || id == "minecraft:bee" || id == "minecraft:fox" || id == "minecraft:panda"
            || id == "minecraft:polar_bear" || id == "minecraft:parrot";
    }
    public static bool IsWildBreedingAnimal(string id) {
        return id == "minecraft:bee" || id == "minecraft:fox" || id == "minecraft:panda" || id == "minecraft:armadillo";
    }
    public static bool IsWildFlying(string id) {
        return id == "minecraft:allay" || id == "minecraft:bee" || id == "minecraft:parrot";
    }
    // Breeding and taming foods per mob. Allays want items, not food.
    public static bool WildFood(string id, string item) {
        if (item == null || id == "minecraft:allay") return false;
        if (id == "minecraft:sniffer") return item == "minecraft:torchflower_seeds";
        if (id == "minecraft:armadillo") return item == "minecraft:spider_eye";
        if (id == "minecraft:fox") return item == "minecraft:sweet_berries" || item == "minecraft:glow_berries";
        if (id == "minecraft:panda") return item == "minecraft:bamboo";
        if (id == "minecraft:bee")
            return MinecraftBlockCatalog.HasTag(item, "small_flowers")
                || item == "minecraft:flowering_azalea" || item == "minecraft:flowering_azalea_leaves";
        return id == "minecraft:parrot" && (item == "minecraft:wheat_seeds" || item == "minecraft:melon_seeds"
            || item == "minecraft:pumpkin_seeds" || item == "minecraft:beetroot_seeds"
            || item == "minecraft:torchflower_seeds" || item == "minecraft:pitcher_pod");
    }

    // A random panda gene with weighted odds out of sixteen.
    private static string RandomPandaGene() {
        // The odds out of 16 are: 0 lazy, 1 worried, 2 playful, 4 aggressive, 3 and 5–8 weak
        // (5/16), 9–10 brown (2/16) and 11–15 normal (5/16).
        int choice = UnityEngine.Random.Range(0, 16);
        switch (choice) {
        case 4: return "aggressive";
        case 2: return "playful";
        case 1: return "worried";
        case 0: return "lazy";
        default: return choice >= 9 ? (choice >= 11 ? "normal" : "brown") : "weak";
        }
    }
    private void InitializeWildPassive(Actor a) {
        if (!IsWildPassive(a.definition.id)) return;
        a.wildDestination = a.health.FeetPosition;
        a.wildIdle = UnityEngine.Random.Range(100, 500);
        if (a.definition.id == "minecraft:armadillo")
            a.armadilloScute = UnityEngine.Random.Range(6000, 12000);
        if (a.definition.id == "minecraft:parrot")
            a.wildVariant = new[] { "red_blue", "blue", "green", "yellow_blue", "grey" }[UnityEngine.Random.Range(0, 5)];
        if (a.definition.id == "minecraft:fox") a.wildVariant = "red";
        if (a.definition.id == "minecraft:panda") {
            a.wildVariant = RandomPandaGene();
            a.pandaHiddenGene = RandomPandaGene();
            ApplyPandaAttributes(a);
        }
    }
    // Brown and weak are recessive: they show only when both genes carry them, otherwise the
    // panda looks normal. Every other main gene always shows.
    internal static string VisiblePandaGene(Actor a) {
        // For example, main brown with hidden brown shows brown, but main brown with hidden normal
        // shows normal.
        return a.wildVariant != "brown" && a.wildVariant != "weak" ? a.wildVariant
            : a.wildVariant == a.pandaHiddenGene ? a.wildVariant : "normal";
    }
    private void ApplyPandaAttributes(Actor a) {
        // Weak pandas have half the usual maximum health.
        a.health.SetMaxHealth(VisiblePandaGene(a) == "weak" ? 10 : 20);
    }
    // Set the persisted variant and behaviour fields.
    public void SetWildPassiveData(Actor a, string variant = null, string hiddenGene = null, bool? tame = null,
        bool? sitting = null, bool? nectar = null, bool? stung = null) {
        if (a == null || !IsWildPassive(a.definition.id)) return;
        if (variant != null) {
            // A "minecraft:" prefix is stripped so both namespaced and bare names are accepted.
            variant = variant.Replace("minecraft:", "");
            string[] valid = a.definition.id == "minecraft:panda" ? PandaGenes
                : a.definition.id == "minecraft:fox" ? new[] { "red", "snow" }
                : a.definition.id == "minecraft:parrot" ? new[] { "red_blue", "blue", "green",
                    "yellow_blue", "grey" } : new[] { "normal" };
            // Invalid input throws before any field is changed. The hidden-gene check below runs
            // after the variant has already been set.
            if (!valid.Contains(variant)) throw new MinecraftCommandException("Invalid variant '" + variant + "' for " + a.definition.id, -1);
            a.wildVariant = variant;
        }
        if (hiddenGene != null) {
            hiddenGene = hiddenGene.Replace("minecraft:", "");
            // The hidden gene is accepted for any wild passive mob, but it only affects pandas.
            if (!PandaGenes.Contains(hiddenGene)) throw new MinecraftCommandException("Unknown panda hidden gene", -1);
            a.pandaHiddenGene = hiddenGene;
        }
        // Gene-derived health is reapplied after the genes may have changed.
        if (a.definition.id == "minecraft:panda") ApplyPandaAttributes(a);
        if (tame != null) a.wildTamed = tame.Value;
        if (sitting != null) a.wildSit = sitting.Value;
        if (nectar != null) a.beeNectar = nectar.Value;
        if (stung != null) a.beeStung = stung.Value;
    }
    private void WildUseSound(Actor a, string action, float volume = 1f) {
        // Substring(10) drops the ten-character "minecraft:" prefix, so this relies on every id
        // carrying it.
        MinecraftAudio.PlayAt("entity." + a.definition.id.Substring(10) + "." + action,
            a.health.FeetPosition, volume, (a.IsBaby ? 1.5f : 1f) + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f);
    }
    private bool PlayWildVoice(Actor a, string action) {
        if (!IsWildPassive(a.definition.id) && a.definition.id != "minecraft:sniffer") return false;
        string identifier = a.definition.id.Substring(10);
        if (action == "ambient") {
            // Bees, rolled-up armadillos and sleeping foxes make no ambient sound.
            if (identifier == "bee" || (identifier == "armadillo" && a.armadilloState != "idle")
                || (identifier == "fox" && a.wildSleeping)) return true;
            if (identifier == "allay") action = a.wildHeld.IsEmpty ? "ambient_without_item" : "ambient_with_item";
            else if (identifier == "panda" && (VisiblePandaGene(a) == "aggressive"
                || VisiblePandaGene(a) == "worried")) action = VisiblePandaGene(a) + "_ambient";
            else if (identifier == "sniffer") action = "idle";
        } else if (action == "hurt" && identifier == "armadillo" && a.armadilloState != "idle") action = "hurt_reduced";
        WildUseSound(a, action, identifier == "bee" || identifier == "allay" ? 0.4f : 1f);
        return true;
    }
    private void ConsumeWildItem(int slot) {
        if (!manager.isCreative) inventory.Remove(slot, 1);
        motor.TriggerSwing();
    }
    private bool TryUseWildPassive(Actor a, int slot) {
        if (a == null || !IsWildPassive(a.definition.id)) return false;
        MinecraftItemStack hand = inventory.GetSlot(slot);
        string id = a.definition.id;
        if (id == "minecraft:armadillo") {
            if (hand.id == "minecraft:brush" && !a.IsBaby) {
                Drop(a, "armadillo_scute", 1);
                if (!manager.isCreative) inventory.DamageSlot(slot, 16);
                WildUseSound(a, "brush"); motor.TriggerSwing(); return true;
            }
            // A rolled-up armadillo takes up the interaction, so nothing else happens to it.
            if (a.armadilloState != "idle") return true;
        }
        if (id == "minecraft:allay") {
            // A dancing allay given an amethyst shard duplicates itself, up to the entity limit.
            if (a.wildDancing && hand.id == "minecraft:amethyst_shard" && a.allayDuplicateCooldown <= 0) {
                // Duplication is refused, but the click is still consumed, once 256 living actors
                // exist.
                if (actors.Count(n => n.health != null && !n.health.IsDead) >= 256) return true;
                MinecraftEntityWorld.Actor duplicate = FindActor(Summon("allay", a.health.FeetPosition,
                    false, "temperate").GetComponent<MinecraftNpcHealth>());
                // Both the new allay and the original wait 6000 ticks before they can duplicate
                // again.
                if (duplicate != null) duplicate.allayDuplicateCooldown = 6000;
                a.allayDuplicateCooldown = 6000;
                TamingParticles(a, true);
                MinecraftAudio.PlayAt("block.amethyst_block.chime", a.health.FeetPosition, 2f);
                ConsumeWildItem(slot);
                return true;
            }
            if (a.wildHeld.IsEmpty && !hand.IsEmpty) {
                // Only one item from the stack is handed over, and it marks the allay as
                // player-given.
                a.wildHeld = hand.Clone(); a.wildHeld.count = 1; a.allayOwner = true;
                ConsumeWildItem(slot); WildUseSound(a, "item_given", 2f);
                return true;
            }
            // Taking the item back is not done from slot 40.
            if (!a.wildHeld.IsEmpty && hand.IsEmpty && slot != 40) {
                MinecraftItemStack held = a.wildHeld; a.wildHeld = new MinecraftItemStack();
                // A count returned by Add that is above zero means the item did not fit, so it is
                // dropped at the allay's feet.
                if (inventory.Add(held) > 0) MinecraftDroppedItem.SpawnAt(inventory, held, a.health.FeetPosition);
                DropAllayCollected(a);
                a.allayOwner = false;
                WildUseSound(a, "item_taken", 2f);
                motor.TriggerSwing();
                return true;
            }
            return false;
        }
        if (id == "minecraft:parrot") {
            if (hand.id == "minecraft:cookie") {
                ConsumeWildItem(slot);
                a.health.GiveEffect("poison", 900, 0);
                // A cookie always kills the parrot, whatever its health.
                a.health.DamageByType(float.MaxValue, transform.position, "player_attack");
                return true;
            }
            if (!a.wildTamed && WildFood(id, hand.id)) {
                ConsumeWildItem(slot);
                WildUseSound(a, "eat");
                // Each feeding has a 1 in 10 chance to tame the parrot. The seed is used up either
                // way.
                bool tame = UnityEngine.Random.Range(0, 10) == 0;
                if (tame) {
                    a.wildTamed = true;
                    a.health.PersistenceRequired = true;
                }
                TamingParticles(a, tame);
                return true;
            }
            if (a.wildTamed && a.grounded) { a.wildSit = !a.wildSit; motor.TriggerSwing(); return true; }
            return false;
        }
        if (id == "minecraft:panda" && WildFood(id, hand.id)) {
            a.HasPlayerTarget = false; a.mobTarget = null;
            if (a.growingAge < 0) {
                // Feeding a baby speeds up its growth by a tenth of the time remaining.
                FeedBabyAge(a, (int)((-a.growingAge / 20) * 0.1f));
                ConsumeWildItem(slot);
                return true;
            }
            // Only an adult with no active love timer enters love mode.
            if (a.growingAge == 0 && a.animalLoveTicks == 0) {
                BeginAnimalLove(a);
                ConsumeWildItem(slot);
                return true;
            }
            // Otherwise a panda out of water sits down to eat the bamboo.
            if (!a.wildSit && a.FluidKind == null) {
                a.wildSit = true; a.wildEatTicks = 80;
                a.wildHeld = new MinecraftItemStack("bamboo", 1);
                ConsumeWildItem(slot);
                return true;
            }
        }
        return false;
    }
    // Allays given an item by a player ignore player damage; a rolled-up armadillo takes reduced damage.
    public float FilterWildPassiveDamage(MinecraftNpcHealth health, float damage, string type, bool player, MinecraftNpcHealth attacker) {
        Actor a = FindActor(health);
        if (a == null) return damage;
        // Player damage is zeroed only while the allay holds a player-given item. Other sources
        // still hurt it.
        if (a.definition.id == "minecraft:allay" && a.allayOwner && player) return 0f;
        // For example, 5 damage becomes (5 − 1) / 2 = 2. Any hit of 1 or less does nothing.
        if (a.definition.id == "minecraft:armadillo" && a.armadilloState != "idle") damage = Mathf.Max(0f, (damage - 1f) / 2f);
        return damage;
    }
    public bool WildPassiveCanBeHurt(MinecraftNpcHealth health, bool player) {
        Actor a = FindActor(health);
        // This mirrors the allay rule in FilterWildPassiveDamage, so such hits are refused before
        // any damage is worked out.
        return a == null || a.definition.id != "minecraft:allay" || !a.allayOwner || !player;
    }

}
