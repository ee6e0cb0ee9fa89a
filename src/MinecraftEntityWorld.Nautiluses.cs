/*
 * Drives the nautilus and zombie nautilus: spawn setup, feeding and taming, drying out on land,
 * player riding with a charged dash, tempting, breeding, hunting and charge attacks, and its voice
 * lines. It also holds passive-mob helpers for llamas, goats and the wandering trader, plus a
 * spawn-space check for a box standing on solid ground. Per-actor counters such as dash, charge,
 * hunt cooldown and anger are counted down once per TickNautilus call and set by feeding, damage
 * and charge logic. NautilusDamaged supplies the anger and target that the next tick acts on. The
 * shared shapes list is reused as scratch space by collision queries.
 */
using System;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

public sealed partial class MinecraftEntityWorld : MonoBehaviour {
    /// <summary>
    /// Returns false unless a box of half-width half and the given height at feet hits no collision
    /// shape, stands on support at every sample point, overlaps neither the player, a fluid nor any
    /// available NPC, and touches no forbidden block.
    /// </summary>
    bool NaturalSchoolBodyClear(Vector3 feet, float half, float height) {
        float scale = motor.unitsPerBlock;
        // The box is converted to block units and starts .001 above the feet, so a floor that the
        // feet only touch does not count as a collision.
        var body = new DBox(motor.ToBlocks(feet + new Vector3(-half, .001f, -half)), motor.ToBlocks(feet + new Vector3(half, height, half)));
        // Cleared first so the list holds only the shapes from this query.
        shapes.Clear();
        motor.World.GetShapes(body, shapes);
        foreach (DBox shape in shapes) if (body.Intersects(shape)) return false;
        // A thin slab from .025 below the feet to .002 above them picks up the tops of the blocks
        // the box might stand on.
        var ground = new DBox(body.min - new DVec(0, .025, 0), new DVec(body.max.x, body.min.y + .002, body.max.z));
        shapes.Clear();
        motor.World.GetShapes(ground, shapes);
        // Each sample is a fraction across the footprint, so (0.5, 0.5) tests the centre. A point
        // is supported only when a shape's top lies within .003 of the box bottom and the point is
        // strictly inside that shape's x and z range. A point exactly on a block edge therefore
        // fails.
        foreach (Vector2 s in EndermanSupportSamples) {
            double x = body.min.x + (body.max.x - body.min.x) * s.x, z = body.min.z + (body.max.z - body.min.z) * s.y;
            bool supported = false;
            foreach (DBox shape in shapes) { var b = shape; if (Math.Abs(b.max.y - body.min.y) < .003 && x > b.min.x && x < b.max.x && z > b.min.z && z < b.max.z) { supported = true; break; } }
            if (!supported) return false;
        }
        var bounds = new Bounds(feet + Vector3.up * height * .5f, new Vector3(half * 2, height, half * 2));
        if (bounds.Intersects(PlayerBounds()) || SampleMobFluid(bounds).kind != null) return false;
        foreach (MinecraftNpcHealth other in MinecraftNpcHealth.All) if (other != null && other.IsAvailable && bounds.Intersects(other.BodyBounds)) return false;
        var blocks = GetComponent<MinecraftBlockWorld>();
        // The cell range runs from just under the feet to just inside the top corner, so a bound
        // that sits exactly on a block boundary does not pull in the next cell.
        Vector3Int first = MinecraftBlockWorld.WorldCell(bounds.min - Vector3.up * .01f), last = MinecraftBlockWorld.WorldCell(bounds.max - Vector3.one * .001f);
        for (int x = first.x; x <= last.x; x++) for (int y = first.y; y <= last.y; y++) for (int z = first.z; z <= last.z; z++) {
            MinecraftPlacedBlock block = blocks.BlockAt(new Vector3Int(x, y, z));
            if (block != null && EndermanForbiddenTeleportBlock(block.blockId)) return false;
        }
        return true;
    }
    public static bool IsNautilus(string id) => id is "minecraft:nautilus" or "minecraft:zombie_nautilus";
    void InitializeNautilus(Actor a, bool initialize) {
        if (!IsNautilus(a.definition.id)) return;
        a.health.aquatic = true;
        a.health.knockbackResistance = .3f;
        a.nautilusHome = a.health.FeetPosition;
        // The integer Random.Range excludes its upper bound, so the first hunt roll comes after
        // 2400 to 3600 ticks.
        a.nautilusHuntCooldown = UnityEngine.Random.Range(2400, 3601);
        a.waterAir = 300;
        // The baby roll happens only on first initialization and only for the plain nautilus, with
        // a 5% chance.
        if (initialize && a.definition.id == "minecraft:nautilus" && UnityEngine.Random.value < .05f) SetBaby(a, true);
    }
    public void SetNautilusVariant(Actor a, string value) {
        if (a == null || a.definition.id != "minecraft:zombie_nautilus") return;
        value = value.Replace("minecraft:", "");
        // After the prefix is stripped, only temperate and warm are accepted. Warm selects the
        // coral model.
        if (value is not ("temperate" or "warm")) throw new MinecraftCommandException("Unknown zombie nautilus variant '" + value + "'", -1);
        a.nautilusVariant = value;
        string model = value == "warm" ? "zombie_nautilus_coral" : "zombie_nautilus";
        // When the model already matches, only the variant string changes and the pose is not
        // rebuilt.
        if (a.nautilusModel == model) return;
        MinecraftEntityPose pose = MinecraftEntityModels.Create(a.VisualRoot, model, motor.unitsPerBlock);
        // Unity's Destroy takes effect later in the frame, so the old pose is hidden at once to
        // avoid showing two bodies for a moment.
        if (a.adultPose != null) { a.adultPose.gameObject.SetActive(false); Destroy(a.adultPose.gameObject); }
        a.nautilusModel = model;
        a.pose = a.adultPose = pose;
        foreach (var renderer in pose.GetComponentsInChildren<Renderer>(true)) a.health.RegisterVisualRenderer(renderer);
    }
    static bool NautilusFood(string id) => id is "minecraft:cod" or "minecraft:salmon" or "minecraft:tropical_fish" or "minecraft:pufferfish" or "minecraft:cod_bucket" or "minecraft:salmon_bucket" or "minecraft:tropical_fish_bucket" or "minecraft:pufferfish_bucket";
    bool TryUseNautilus(Actor a, int slot) {
        if (!IsNautilus(a.definition.id)) return false;
        // Any interaction with a nautilus marks it as persistent, even when the click ends up
        // going to the riding logic.
        a.health.PersistenceRequired = true;
        MinecraftItemStack held = inventory.GetSlot(slot);
        bool food = NautilusFood(held.id), puffer = held.id is "minecraft:pufferfish" or "minecraft:pufferfish_bucket";
        // Fish takes this path for a tamed nautilus, a baby, or with pufferfish. An untamed adult
        // offered any other fish falls through to TryUseRideable.
        if (food && (a.mountTamed || a.IsBaby || puffer)) {
            bool used = false;
            if (!a.mountTamed) {
                // Each fish fed to an untamed nautilus has a one-in-three chance to tame it.
                // Success clears all anger and the hunt target.
                a.mountTamed = UnityEngine.Random.Range(0, 3) == 0;
                TamingParticles(a, a.mountTamed); used = true;
                if (a.mountTamed) { a.nautilusAnger = 0; a.nautilusTarget = null; a.nautilusPlayerAngry = false; }
            } else if (a.health.Health < a.health.MaxHealth) { a.health.Heal(2); used = true; }
            else if (a.IsBaby) { FeedBabyAge(a, (int)(-a.growingAge / 20 * .1f)); used = true; }
            else if (a.definition.id == "minecraft:nautilus" && a.growingAge == 0 && a.animalLoveTicks == 0) { BeginAnimalLove(a); used = true; }
            if (used) {
                bool bucket = held.id.EndsWith("_bucket", StringComparison.Ordinal);
                if (!manager.isCreative) {
                    inventory.Remove(slot, 1);
                    // When the last bucket was used, the water bucket takes over the emptied slot.
                    // Otherwise it is added to the inventory.
                    if (bucket) { if (inventory.GetSlot(slot).IsEmpty) inventory.SetSlot(slot, new MinecraftItemStack("water_bucket", 1)); else inventory.Add(new MinecraftItemStack("water_bucket", 1)); }
                }
                PlayNautilusVoice(a, "eat"); motor.TriggerSwing();
            }
            // Returns true even when nothing was eaten, so the click is consumed either way.
            return true;
        }
        return TryUseRideable(a, slot);
    }
    bool TickNautilus(Actor a) {
        if (!IsNautilus(a.definition.id)) return false;
        bool aquatic = SampleMobFluid(a.health.BodyBounds).kind == "water", zombie = a.definition.id == "minecraft:zombie_nautilus";
        a.FluidKind = aquatic ? "water" : null; a.FluidDepth = aquatic ? a.Height : 0;
        // A plain nautilus out of water loses one air per tick and takes 2 damage when air reaches
        // -20, then restarts at 0. From 300 air the first damage comes after 320 ticks and then
        // every 20 ticks.
        if (aquatic || zombie) a.waterAir = 300; else if (--a.waterAir <= -20) { a.waterAir = 0; a.health.DamageByType(2, null, "minecraft:dry_out"); }
        // The dash cooldown is set to 40 by a dash. The ready sound plays on the tick it reaches
        // zero.
        if (a.nautilusDash > 0 && --a.nautilusDash == 0) PlayNautilusVoice(a, "dash_ready");
        if (a.nautilusCharge > 0) a.nautilusCharge--; if (a.nautilusHuntCooldown > 0) a.nautilusHuntCooldown--;
        if (a.nautilusAnger > 0) a.nautilusAnger--;
        if (a.health.IsMounted) { a.Goal = "riding"; return true; }
        float scale = motor.unitsPerBlock;
        if (PlayerAnimalMount == a) {
            var effects = GetComponent<MinecraftPlayerEffects>();
            // The breath effect is refreshed every 40 ticks with a 60-tick duration, or at once if
            // it is missing.
            if (a.age % 40 == 0 || !effects.Has("breath_of_the_nautilus")) effects.Give("breath_of_the_nautilus", 60, 0, false, true, true);
            // Without a saddle the ridden nautilus is not steered and falls through to its normal
            // AI below.
            if (a.mountSaddle) {
                MinecraftInput input = AnimalRiderInput; Ray riderRay = manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay(); Vector3 aim = riderRay.direction; float yaw = motor.transform.eulerAngles.y;
                a.health.transform.rotation = Quaternion.Euler(0, Mathf.LerpAngle(a.health.transform.eulerAngles.y, yaw, .5f), 0);
                // Backward input gives half thrust.
                float forward = input.forward ? 1 : input.backward ? -.5f : 0, strafe = input.right ? 1 : input.left ? -1 : 0;
                var look = new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad), 0, Mathf.Cos(yaw * Mathf.Deg2Rad)); Vector2 aimFlat = new Vector2(aim.x, aim.z);
                // Forward thrust is split along the camera aim, so looking straight up makes
                // forward input swim upward. The vector is normalized only when longer than 1, so
                // forward plus strafe is not faster than either alone.
                Vector3 swim = look * (aimFlat.magnitude * forward) + Vector3.up * (aim.y * forward) + a.health.transform.right * strafe;
                if (swim.sqrMagnitude > 1) swim.Normalize();
                float power = (aquatic ? .0325f : .02f) * a.definition.speed; a.vx += swim.x * power; a.vertical += swim.y * power; a.vz += swim.z * power; a.Goal = "ridden_swim";
                // Holding jump while the dash is ready builds a charge. Releasing it fires the
                // dash.
                if (input.jump && a.nautilusDash == 0) { a.nautilusJumpHeld = true; a.nautilusJump++; }
                else if (a.nautilusJumpHeld) {
                    if (a.nautilusDash == 0) {
                        // At a charge of 90 or more the dash is full strength. Below that it
                        // scales from .4 upward, so a charge of 45 gives .4 + .4 * 45 / 90 = .6.
                        int charge = Mathf.FloorToInt(AnimalJumpScale * 100); float scaleFactor = charge >= 90 ? 1 : .4f + .4f * charge / 90;
                        Vector3 dash = aim * ((aquatic ? 1.2f : .5f) * scaleFactor * a.definition.speed); a.vx += dash.x; a.vertical += dash.y; a.vz += dash.z;
                        a.nautilusDash = 40; PlayNautilusVoice(a, "dash"); MinecraftSculk.Emit(3, a.health.FeetPosition, true);
                    }
                    a.nautilusJumpHeld = false; a.nautilusJump = 0;
                }
                // In water the velocity is damped by .9 after each move, which sets the top ridden
                // speed.
                if (aquatic) { SwimMove(a); a.vx *= .9f; a.vz *= .9f; a.vertical *= .9f; }
                else Move(a, Vector3.zero, 0);
                return true;
            }
        }
        // Out of water the destination is the nautilus's own feet, so it does not steer.
        Vector3 destination = aquatic ? SwimDestination(a) : a.health.FeetPosition; float speedModifier = 1f;
        bool holdingFood = NautilusFood(inventory.Held.id) || NautilusFood((inventory.Offhand.id));
        // The nautilus is tempted by fish held in either hand within 10 blocks. Inside 3.5 blocks
        // (12.25 squared) it holds position instead of closing in.
        if (!manager.isSpectator && holdingFood && (transform.position - a.health.FeetPosition).sqrMagnitude < 100 * scale * scale) {
            var delta = transform.position - a.health.FeetPosition; destination = delta.sqrMagnitude < 12.25f * scale * scale ? a.health.FeetPosition : transform.position;
            speedModifier = zombie ? .9f : 1.3f; a.Goal = "tempt"; }
        else if (a.animalLoveTicks > 0 && AnimalBreedGoal(a, out var d) && a.animalPartner != null) { destination = a.animalPartner.health.FeetPosition; speedModifier = .4f; }
        else {
            a.Goal = "nautilus_swim";
            // Anger at the player applies only while the anger counter runs, the player is in
            // survival, alive, and standing in water.
            bool angry = a.nautilusPlayerAngry && a.nautilusAnger > 0 && !manager.isCreative && !manager.isSpectator && !stats.IsDead && WaterAt(transform.position);
            if (a.nautilusTarget != null && (!a.nautilusTarget.IsAvailable || !WaterAt(a.nautilusTarget.HitBounds.center))) a.nautilusTarget = null;
            // When the hunt cooldown expires, it is rerolled to 2400–3600 ticks. On a 50% roll the
            // nearest available NPC whose centre is in water becomes the target.
            if (!a.mountTamed && !a.IsBaby && aquatic && !angry && !a.nautilusTarget && a.nautilusHuntCooldown == 0) {
                a.nautilusHuntCooldown = UnityEngine.Random.Range(2400, 3601);
                if (UnityEngine.Random.value >= .5f) a.nautilusTarget = MinecraftNpcHealth.All.Where(h => h != null && h.IsAvailable && WaterAt(h.HitBounds.center)).OrderBy(h => (h.HitBounds.center - a.health.HitBounds.center).sqrMagnitude).FirstOrDefault();
            }
            if (!a.mountTamed && !a.IsBaby && aquatic && (angry || a.nautilusTarget)) {
                if (a.nautilusCharge == 0) {
                    Vector3 targetCenter = angry ? PlayerBounds().center : a.nautilusTarget.HitBounds.center, toTarget = targetCenter - a.health.HitBounds.center;
                    // A charge starts only within 11 blocks and when the target is visible.
                    if (toTarget.sqrMagnitude < 121 * scale * scale && Visible(a, targetCenter)) {
                        // The charge direction is fixed when the charge starts, at .6 per tick (.5
                        // for the zombie). Velocity is overwritten with it every tick, so the
                        // nautilus runs in a straight line.
                        if (a.nautilusChargeVector == Vector3.zero) { a.nautilusChargeStart = a.health.FeetPosition; a.nautilusChargeVector = toTarget.normalized * (zombie ? .5f : .6f); PlayNautilusVoice(a, "dash"); }
                        a.Goal = "nautilus_charge"; a.vx = a.nautilusChargeVector.x; a.vertical = a.nautilusChargeVector.y; a.vz = a.nautilusChargeVector.z;
                        AquaticFace(a, toTarget, 360); SwimMove(a);
                        Bounds droneBody = a.health.HitBounds; bool hit = droneBody.Intersects(angry ? PlayerBounds() : a.nautilusTarget.HitBounds);
                        // A hit on the player deals 3 damage through the combat system and shoves
                        // the player along the charge line. A hit on an NPC deals 3 damage and
                        // knockback of 1.2.
                        if (hit) { if (angry) { combat.ReceiveNpcAttack(a.health, 3); motor.Simulation.velocity += motor.ToBlocks(a.nautilusChargeVector.normalized * 1.2f * scale); } else { a.nautilusTarget.DamageByType(3, a.health.FeetPosition, "minecraft:mob_attack", false, a.health); a.nautilusTarget.Knockback(1.2, a.nautilusChargeVector); } }
                        // The charge ends on a hit or after 12 blocks of travel. Either way the
                        // 80-tick charge cooldown starts and the target is dropped.
                        if (hit || (a.health.FeetPosition - a.nautilusChargeStart).sqrMagnitude >= 144 * scale * scale) { a.nautilusCharge = 80; a.nautilusChargeVector = Vector3.zero; a.nautilusTarget = null; }
                        return true;
                    }
                }
            }
            // Clearing the vector whenever no charge is running makes the next charge aim afresh.
            a.nautilusChargeVector = Vector3.zero;
            if (a.mountTamed) {
                // A tamed nautilus stays within 16 blocks of home if saddled or a baby, otherwise
                // 32. If it has strayed more than radius + 8 away, such as 40 blocks for radius
                // 32, home moves to where it is.
                int radius = a.mountSaddle || a.IsBaby ? 16 : 32;
                if ((a.health.FeetPosition - a.nautilusHome).sqrMagnitude > (radius + 8) * (radius + 8) * scale * scale) a.nautilusHome = a.health.FeetPosition;
                if ((destination - a.nautilusHome).sqrMagnitude > radius * radius * scale * scale) destination = a.nautilusHome;
            }
        }
        if (aquatic) {
            Vector3 delta = destination - a.health.FeetPosition; AquaticFace(a, delta, 10);
            delta = delta.sqrMagnitude > .01f ? delta.normalized : Vector3.zero;
            // Thrust grows with the square of speed below 1. Speed .5 gives .011 * .5 * .5 =
            // .00275, and speed 1.3 gives .011 * 1.3 = .0143.
            float speed = a.definition.speed * speedModifier, power = .011f * speed * Mathf.Min(1, speed);
            a.vx += delta.x * power; a.vertical += delta.y * power; a.vz += delta.z * power;
            SwimMove(a); a.vx *= .9f; a.vertical *= .9f; a.vz *= .9f;
        } else Move(a, Vector3.zero, 0);
        // The bubble chance is twice the current speed, clamped to .15–1. Bubbles spawn 1.1 blocks
        // behind the feet and .25 up.
        if (aquatic) { float chance = UnityEngine.Random.value; Vector3 current = new Vector3(a.vx, a.vertical, a.vz); if (chance < Mathf.Clamp(current.magnitude * 2, .15f, 1)) MinecraftVisualEffects.SourceParticle("bubble", a.health.FeetPosition - a.health.transform.forward * 1.1f * scale + Vector3.up * .25f * scale, UnityEngine.Random.insideUnitSphere * .02f * scale); }
        if (a.age % 120 == 0 && UnityEngine.Random.value < .5f) PlayNautilusVoice(a, "ambient");
        return true;
    }
    bool PlayNautilusVoice(Actor a, string action) {
        if (!IsNautilus(a.definition.id)) return false;
        // The slice drops the ten-character "minecraft:" prefix, leaving nautilus or
        // zombie_nautilus.
        string voice = a.definition.id[10..];
        if (a.IsBaby) voice = "baby_" + voice;
        // Out of water these actions use the _land sound, for example
        // entity.baby_nautilus.dash_land. Babies play at pitch 1.5, and every sound is varied by
        // up to .2.
        bool landSound = a.FluidKind != "water" && action is "ambient" or "hurt" or "death" or "dash" or "dash_ready";
        return MinecraftAudio.PlayAt("entity." + voice + "." + action + (landSound ? "_land" : ""), a.health.FeetPosition, 1, (a.IsBaby ? 1.5f : 1) + (UnityEngine.Random.value - UnityEngine.Random.value) * .2f);
    }
    void NautilusDamaged(Actor a, MinecraftNpcHealth attacker, bool player) {
        // Tamed, baby and dead nautiluses ignore damage. Otherwise the nautilus stays angry for
        // 400 ticks at the attacker, or at the player when the player flag is set.
        if (a.mountTamed || a.IsBaby || a.health.IsDead) return;
        a.nautilusAnger = 400; a.nautilusPlayerAngry = player; a.nautilusTarget = attacker;
    }
    void PassiveParticles(Vector3 center, string kind, int count) => GetComponent<MinecraftVisualEffects>()?.Emit(center, kind, count);
    public bool IsRidingLlama => riddenLlama != null && riddenLlama.health != null && riddenLlama.health.IsAvailable;
    /// <summary>
    /// Places the rider between the llama's previous and current render positions by RenderAlpha,
    /// .77 blocks up and .3 blocks back. It forgets the llama once it is no longer available.
    /// </summary>
    public void UpdateLlamaRiderPosition() {
        if (!IsRidingLlama) { riddenLlama = null; return; }
        motor.SetRidingPosition(Vector3.Lerp(riddenLlama.renderPrevious, riddenLlama.renderCurrent, motor.RenderAlpha) + Vector3.up * .77f * motor.unitsPerBlock - riddenLlama.health.transform.forward * .3f * motor.unitsPerBlock);
    }
    public bool MountLlama(MinecraftNpcHealth npc) {
        Actor actor = FindActor(npc);
        // Adult, available, unmounted llama kinds can be mounted, but not by a spectator or a dead
        // player. A llama leashed to a wandering trader is refused below.
        if (actor == null || !IsLlamaKind(actor.definition.id) || actor.IsBaby || !npc.IsAvailable || npc.IsMounted || manager.isSpectator || stats.IsDead) return false;
        MinecraftNpcHealth holderForDismount = MinecraftLeads.HolderNpc(npc);
        if (holderForDismount != null && holderForDismount.EntityId == "minecraft:wandering_trader") return false;
        // Every other ride is left first, so the player rides only one thing at a time.
        GetComponent<MinecraftCushions>()?.Dismount(); DismountAnimal(); DismountLlama(); DismountHappyGhast(); GetComponent<MinecraftBoats>()?.Dismount(); GetComponent<MinecraftRails>()?.Dismount();
        riddenLlama = actor; UpdateLlamaRiderPosition(); return true;
    }
    public void RenderPassiveMob(Actor a, float age) { if (a.pose != null) a.pose.AnimatePassive(a, age); }
    void SpawnLlamaSpit(Actor a, Vector3 target) {
        float scale = motor.unitsPerBlock, halfWidth = a.IsBaby ? .45f : a.definition.width;
        Vector3 shoulder = a.health.FeetPosition + Vector3.up * (a.IsBaby ? .88825f : 1.7765f) * scale, origin = shoulder + a.health.transform.forward * (halfWidth + 1) * .5f * scale - Vector3.up * .1f * scale;
        Vector3 encounter = origin - shoulder;
        // If a solid block lies between shoulder and mouth, the spit starts just short of it
        // rather than inside the wall.
        if (MinecraftLargeFireball.RaycastSolid(motor, new Ray(shoulder, encounter.normalized), encounter.magnitude, out RaycastHit encounterHit)) origin = encounterHit.point - encounter.normalized * .001f * scale;
        // The aim is raised by 20% of the horizontal distance to arc the shot. A level target 10
        // blocks away gets 2 added to y before normalizing.
        Vector3 direction = target - origin; direction.y += new Vector2(direction.x, direction.z).magnitude * .2f; direction.Normalize();
        // Each axis gets jitter in the range -.172275 to .172275 before the spit is launched at
        // speed 1.5.
        direction += new Vector3(UnityEngine.Random.value - UnityEngine.Random.value, UnityEngine.Random.value - UnityEngine.Random.value, UnityEngine.Random.value - UnityEngine.Random.value) * .172275f;
        new GameObject("Minecraft llama spit").AddComponent<MinecraftLlamaSpit>().Initialize(manager, a.health, origin, direction * 1.5f); Sound(a, "spit");
    }
    public void InitializePassiveMob(Actor a) {
        if (IsLlamaKind(a.definition.id)) {
            // Strength is 1–3, with a 4% chance of 1–5 instead. Max health is 15 + 0–7 + 0–8, so
            // 15–30, and Heal(30) fills it.
            a.llamaStrength = UnityEngine.Random.Range(1, UnityEngine.Random.value < .04f ? 6 : 4);
            a.llamaVariant = UnityEngine.Random.Range(0, 4); a.health.SetMaxHealth(15 + UnityEngine.Random.Range(0, 8) + UnityEngine.Random.Range(0, 9)); a.health.Heal(30);
            a.llamaStorage = Enumerable.Range(0, 15).Select(_ => new MinecraftItemStack()).ToArray();
        }
        // Goats have a 2% chance to be screaming goats. Ram cooldown is 600–6000 ticks and jump
        // cooldown 600–1200. With a 10% chance one horn is removed, left or right evenly.
        if (a.definition.id == "minecraft:goat") { a.goatScreaming = UnityEngine.Random.value < .02f; a.goatRamCooldown = UnityEngine.Random.Range(600, 6001); a.goatJumpCooldown = UnityEngine.Random.Range(600, 1201); if (UnityEngine.Random.value < .1f) { if (UnityEngine.Random.value < .5f) a.goatLeftHorn = false; else a.goatRightHorn = false; } }
        if (a.definition.id == "minecraft:wandering_trader") a.traderOffers = MinecraftPassiveMobMenu.CreateTraderOffers();
    }
    public string PassiveVoiceId(Actor a) => a.definition.id == "minecraft:mooshroom" ? "cow" : a.definition.id == "minecraft:trader_llama" ? "llama" : a.definition.id == "minecraft:goat" && a.goatScreaming ? "goat.screaming" : a.definition.id[10..];
    public void OnPassiveMobDamaged(MinecraftNpcHealth npc, Vector3? source, bool player, MinecraftNpcHealth attacker = null) {
        Actor actor = FindActor(npc);
        if (actor == null) return;
        // The attacker is recorded and the spit cooldown reset, so the llama can retaliate at
        // once.
        if (IsLlamaKind(actor.definition.id)) { actor.llamaEnemyPlayer = player; actor.llamaEnemy = attacker; actor.llamaSpitCooldown = 0; }
        // Damage to a trader rallies every trader llama leashed to that trader.
        if (actor.definition.id == "minecraft:wandering_trader") foreach (Actor llama in actors) if (llama.definition.id == "minecraft:trader_llama" && MinecraftLeads.HolderNpc(llama.health) == npc) { llama.llamaEnemyPlayer = player; llama.llamaEnemy = attacker; llama.llamaSpitCooldown = 0; }
    }
    public void OnPassiveOffspring(Actor parent, Actor partner, Actor baby) {
        // A baby's strength is rolled from 1 up to the stronger parent's value, plus 1 with 3%
        // chance, clamped to 1–5. Parents of 3 and 2 give 1–3, rarely 4.
        if (IsLlamaKind(baby.definition.id)) { baby.llamaStrength = Mathf.Clamp(UnityEngine.Random.Range(1, Math.Max(parent.llamaStrength, partner.llamaStrength) + 1) + (UnityEngine.Random.value < .03f ? 1 : 0), 1, 5); baby.llamaVariant = UnityEngine.Random.value < .5f ? parent.llamaVariant : partner.llamaVariant; }
        if (baby.definition.id == "minecraft:goat") baby.goatScreaming = (UnityEngine.Random.value < .5f ? parent.goatScreaming : partner.goatScreaming) || UnityEngine.Random.value < .02f;
        // Parents of the same colour pass it on except for a 1-in-1024 flip. Mixed parents give a
        // 50/50 colour.
        if (baby.definition.id == "minecraft:mooshroom") baby.mooshroomBrown = parent.mooshroomBrown == partner.mooshroomBrown ? UnityEngine.Random.Range(0, 1024) == 0 ? !parent.mooshroomBrown : parent.mooshroomBrown : UnityEngine.Random.value < .5f;
    }
    public bool TickPassiveMob(Actor a) {
        // While mounted, llamas, traders and goats report true without being ticked.
        if (a.health.IsMounted) return IsLlamaKind(a.definition.id) || a.definition.id == "minecraft:wandering_trader" || a.definition.id == "minecraft:goat";
        if (IsLlamaKind(a.definition.id)) { TickLlama(a); return true; }
        if (a.definition.id == "minecraft:wandering_trader") { TickTrader(a); return true; }
        return a.definition.id == "minecraft:goat" && TickGoatSpecial(a);
    }
    void PassiveMove(Actor a, Vector3 direction, float modifier) {
        if (a.health.PhysicsOwnsMotion) return;
        direction.y = 0;
        if (direction.sqrMagnitude > 1) direction.Normalize();
        Move(a, direction, a.definition.speed * modifier, false);
        // The mob turns at most 30 degrees per call toward its movement direction. Near-zero
        // directions leave its facing unchanged.
        if (direction.sqrMagnitude > 0.001f) a.health.transform.rotation = Quaternion.RotateTowards(a.health.transform.rotation, Quaternion.LookRotation(direction), 30);
        a.body.rotation = Quaternion.identity;
        if (a.age % 160 == 0 && UnityEngine.Random.value < .5f) Sound(a, "ambient");
    }
    /// <summary>
    /// Follows the caravan chain from this actor toward its head and reports whether any link is
    /// leashed. The guard caps the walk at nine links, so a chain that loops back cannot run
    /// forever.
    /// </summary>
    bool CaravanLeashed(Actor a) { var leads = GetComponent<MinecraftLeads>(); for (int guard = 0; a != null && guard <= 8; guard++, a = a.caravanHead) if (leads != null && MinecraftLeads.IsLeashed(a.health)) return true; return false; }
}
