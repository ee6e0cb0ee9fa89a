/*
 * Runs player interaction with mobs, hostile arrows and the ender dragon's flight logic. TryUse
 * walks a fixed chain of mob-specific handlers, then falls back to spawn eggs, thrown eggs,
 * milking and shearing, and stops at the first one that acts. Shoot adds entries to the shared
 * arrows list, and TickArrows steps each one once per call: it picks the nearest of a block, the
 * player, an NPC, a painting, a frame, a crystal or a deflectable fireball, then applies damage, a
 * bounce, sticking or removal. The dragon runs as a phase state machine: SetDragonPhase resets
 * per-phase counters and destinations, and TickDragon advances the current phase each tick before
 * flying, updating parts and checking walls.
 */
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    public bool TryUse(int slot)
    {
        // Returns false without doing anything while inactive, while input is blocked, in
        // spectator mode or for a slot index outside the inventory.
        if (!active || manager.InputBlocked || manager.isSpectator || slot < 0 || slot >= inventory.slots.Length) return false;
        MinecraftItemStack held = inventory.slots[slot];
        var ray = manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay();
        // Creative mode adds 2 to the base attack range. Only the first target returned is used as
        // the mob to interact with.
        List<MinecraftNpcHealth> qualifying = combat.FindTargets(ray, combat.BaseAttackRange + (manager.isCreative ? 2 : 0), 0, 0);
        Actor qualifyingActor = qualifying.Count > 0 ? FindActor(qualifying[0]) : null;
        // The handlers run in a fixed order, and short-circuiting means the first one that returns
        // true consumes the use. Changing the order changes which behaviour wins when several
        // handlers accept the same mob and item.
        if (qualifyingActor != null && TryAgeLock(qualifyingActor, slot)) return true;
        if (qualifyingActor != null && TryUseVillager(qualifyingActor, slot)) return true;
        if (qualifyingActor != null && TryUseAmphibian(qualifyingActor, slot)) return true;
        if (qualifyingActor != null && TryUseNautilus(qualifyingActor, slot)) return true;
        if (qualifyingActor != null && TryBucketFish(qualifyingActor, slot)) return true;
        if (qualifyingActor != null && (TryUseUtilityMob(qualifyingActor, slot) || TryUseEquine(qualifyingActor, slot) || TryUseRideable(qualifyingActor, slot) || TryUsePiglin(qualifyingActor, slot) || TryUseRaidMob(qualifyingActor, slot) || TryUseSchoolWildlife(qualifyingActor, slot) || TryUseCompanion(qualifyingActor, slot) || TryUseWildPassive(qualifyingActor, slot) || TryUsePassiveMob(qualifyingActor, slot) || TryFeedAnimal(qualifyingActor, slot) || TryUseElementalMob(qualifyingActor, slot) || TryUseHappyGhast(qualifyingActor, slot) || TryUseGolem(qualifyingActor, slot) || TryUseSimpleMob(qualifyingActor, slot))) return true;
        // An empty hand is rejected only after the mob handlers have run, so those handlers can
        // act with nothing held.
        if (held == null || held.IsEmpty) return false;
        if (held.id == "minecraft:egg" || held.id == "minecraft:brown_egg" || held.id == "minecraft:blue_egg") return ThrowEgg(slot);
        var camera = manager.minecraftCamera.GetComponent<MinecraftCamera>();
        var ray2 = camera.InteractionRay();
        float maximumUnits = manager.GetComponent<MinecraftBlockWorld>().EffectiveInteractionRange * motor.unitsPerBlock;
        if (held.id.EndsWith("_spawn_egg", System.StringComparison.Ordinal))
        {
            // Removes the 10-character "_spawn_egg" suffix, so "minecraft:zombie_spawn_egg"
            // becomes "minecraft:zombie". Unknown ids fail without consuming the egg.
            string id=held.id.Substring(0,held.id.Length-10); if(GetDefinition(id)==null)return false;
            List<MinecraftNpcHealth> parents=combat.FindTargets(ray2,combat.BaseAttackRange+(manager.isCreative?2:0),0,0);
            Actor parent=parents.Count>0?actors.FirstOrDefault(a=>a.health==parents[0]):null;
            // Using the egg on an adult or baby of the same species that can have a baby goes to
            // UseSpawnEggOn instead of spawning at a block.
            if(parent!=null&&parent.definition.id==id&&CanBeBaby(id))return UseSpawnEggOn(parent,slot);
            // Ray hits against every layer, ignoring triggers and limited to the block interaction
            // range. Without a block hit nothing is spawned.
            RaycastHit blockHit;if(!Physics.Raycast(ray2,out blockHit,maximumUnits,~0,QueryTriggerInteraction.Ignore))return false;
            Vector3 spawnAt=SpawnEggFeet(GetDefinition(id),blockHit,ray2);
            // A failed summon shows the message in chat and still returns true, but it returns
            // before the removal below, so the egg is kept.
            try{Summon(id,spawnAt,true,"temperate");}catch(MinecraftCommandException exception){MinecraftChatSystem.Instance?.AddMessage(exception.Message);return true;}
            // The egg is consumed only outside creative mode, and the swing animation plays in
            // both modes.
            if(!manager.isCreative)inventory.Remove(slot,1);motor.TriggerSwing();return true;
        }
        var targets = combat.FindTargets(ray2, combat.BaseAttackRange + (manager.isCreative ? 2 : 0), 0, 0);
        if (targets.Count == 0) return false;
        var target = actors.FirstOrDefault(a => a.health == targets[0]); if (target == null) return false;
        if (target.definition.id == "minecraft:cow" && !target.IsBaby && held.id == "minecraft:bucket")
        {
            if (!manager.isCreative)
            {
                // Takes one empty bucket first. If that empties the slot, the milk goes into the
                // same slot; otherwise it is added elsewhere, and if Add reports a leftover count
                // the milk is dropped at the player.
                inventory.Remove(slot, 1);
                var milk = new MinecraftItemStack("milk_bucket", 1);
                if (inventory.slots[slot].IsEmpty) inventory.SetSlot(slot, milk); else if (inventory.Add(milk) > 0) MinecraftDroppedItem.SpawnAt(inventory, milk, transform.position, 10);
            }
            else if (!inventory.slots.Any(s => s.id == "minecraft:milk_bucket")) inventory.Add(new MinecraftItemStack("milk_bucket", 1));
            MinecraftAudio.PlayAt("entity.cow.milk", target.health.transform.position);
            return true;
        }
        // The sheared flag stops the same sheep from being sheared again. Babies and already
        // sheared sheep fall through to the final false.
        if (target.definition.id == "minecraft:sheep" && !target.IsBaby && held.id == "minecraft:shears" && !target.sheared)
        {
            target.sheared = true;
            // Wool is hidden by disabling every child renderer whose material name contains
            // "sheep_wool".
            foreach (var part in target.health.GetComponentsInChildren<MeshRenderer>()) if (part.sharedMaterial.name.Contains("sheep_wool")) part.enabled = false;
            // The integer Random.Range excludes its upper bound, so 1 to 3 wool of the sheep's
            // colour drop.
            Drop(target, target.SheepColor + "_wool", Random.Range(1, 4));
            // Shears lose one point of durability, except in creative mode.
            if (!manager.isCreative) inventory.DamageSlot(slot, 1);
            MinecraftAudio.PlayAt("entity.sheep.shear", target.health.transform.position);
            return true;
        }
        return false;
    }
    void Shoot(Actor a)
    {
        float unit = motor.unitsPerBlock;
        // The arrow starts at 85% of the shooter's height above its feet and aims at 0.6 blocks
        // above the player's transform.
        Vector3 origin = a.health.FeetPosition + Vector3.up * a.definition.height * .85f * unit;
        Vector3 target = transform.position + Vector3.up * .6f * unit;
        Vector3 gravityCompensatedTarget = target - origin;
        float horizontalDistance = new Vector2(gravityCompensatedTarget.x, gravityCompensatedTarget.z).magnitude;
        // Raises the aim by a fifth of the horizontal distance to offset the gravity applied in
        // TickArrows. For example, a 10-unit horizontal gap lifts the aim by 2 units.
        gravityCompensatedTarget.y += horizontalDistance * .2f;
        // Higher difficulty tightens the spread. A difficulty value of 0 gives 14 and a value of 2
        // gives 6.
        float spreadScale = 14 - (int)stats.difficulty * 4;
        Vector3 dir = gravityCompensatedTarget.normalized +
            (new Vector3(Triangle(), Triangle(), Triangle()) * .0172275f * spreadScale);
        var visual = CreateArrow();
        visual.transform.SetParent(root.transform, false);
        visual.transform.position = origin;
        // Velocity is in units per tick, 1.6 blocks per tick along the aim. Base damage grows with
        // difficulty and gets a small random term, and it is later scaled by speed when the arrow
        // hits.
        arrows.Add(new Arrow { visual = visual, owner = a.health, position = origin, velocity = dir * 1.6f * unit, damage = 2 + (int)stats.difficulty * .11f + Triangle() * .57425f });
        // Pitch is 1 divided by a value from 0.8 to 1.2.
        MinecraftAudio.PlayAt("entity.skeleton.shoot", origin, 1, 1 / (Random.value * .4f + .8f));
        MinecraftSculk.Emit(3, origin, false, false, a.health);
    }
    /// <summary>
    /// The difference of two uniform values lies in (-1, 1) and peaks at 0, so small offsets are
    /// more likely than large ones.
    /// </summary>
    static float Triangle() { return Random.value - Random.value; }
    GameObject CreateArrow() { return MinecraftProjectile.CreateSourceArrowVisual(motor.unitsPerBlock); }
    void TickArrows()
    {
        float unit = motor.unitsPerBlock;
        // Iterates backwards so RemoveAt(i) does not skip the next arrow.
        for (int i = arrows.Count - 1; i >= 0; i--)
        {
            var arrow = arrows[i]; arrow.age++;
            bool remove = arrow.position.y < -128 * unit;
            // Stuck arrows only count ticks. They are removed after 1200 ticks or when below -128
            // blocks, and their mesh is destroyed together with the visual.
            if (arrow.stopped) { if (++arrow.stuckTicks >= 1200 || remove) { if (arrow.visual != null) { Destroy(arrow.visual.GetComponent<MeshFilter>().sharedMesh); Destroy(arrow.visual); } arrows.RemoveAt(i); } continue; }
            // Piercing arrows are moved entirely by TickWildlifePiercingArrow, which returns true
            // when the arrow should be removed.
            if (arrow.piercing > 0)
            {
                if (TickWildlifePiercingArrow(arrow)) { if (arrow.visual != null) { Destroy(arrow.visual.GetComponent<MeshFilter>().sharedMesh); Destroy(arrow.visual); } arrows.RemoveAt(i); }
                continue;
            }
            var move = arrow.velocity;
            float distance = move.magnitude;
            // Falls back to straight down when the velocity is nearly zero so the ray still has a
            // valid direction.
            var direction = move.sqrMagnitude > 1e-10f ? move.normalized : Vector3.down;
            MinecraftNpcHealth struck = null;
            bool hitPlayer = false;
            bool hitBlock = false;
            RaycastHit blockHit = default;
            var ray = new Ray(arrow.position, direction);
            // A solid block shortens the search distance, so every later candidate must be closer
            // than the block to win.
            if (MinecraftLargeFireball.RaycastSolid(motor, ray, distance, out blockHit))
            {
                distance = blockHit.distance;
                hitBlock = true;
            }
            // The player can only be hit outside creative and spectator modes and while alive.
            // Bounds are padded by 0.6 blocks.
            if (!manager.isCreative && !manager.isSpectator && !stats.IsDead)
            {
                var playerBounds = PlayerBounds(); playerBounds.Expand(.6f * unit);
                float playerHit;
                if (playerBounds.IntersectRay(ray, out playerHit) && playerHit <= distance)
                {
                    distance = playerHit;
                    hitPlayer = true;
                    hitBlock = false;
                }
            }
            // Each NPC closer than the current best replaces it and clears the player and block
            // flags, so the nearest hit wins.
            foreach (var npc in MinecraftNpcHealth.All)
            {
                if (npc == null || !npc.IsAvailable) continue;
                // The shooter is skipped for its arrow's first 5 ticks so the arrow does not
                // strike it at launch.
                if (npc == arrow.owner && arrow.age <= 5) continue;
                var b = npc.HitBounds; b.Expand(.6f * unit);
                float hit;
                if (b.IntersectRay(ray, out hit) && hit <= distance) { distance = hit; struck = npc; hitPlayer = false; hitBlock = false; }
            }
            // Paintings, frames and crystals are checked in turn against the distance left so far.
            // Each closer hit clears every earlier candidate.
            var paintings = GetComponent<MinecraftPaintings>();
            float paintingDistance = distance;
            var paintingHit = paintings?.FindProjectileTarget(ray, distance, out paintingDistance, null);
            if (paintingHit != null) { distance = paintingDistance; struck = null; hitPlayer = false; hitBlock = false; }
            var frames = GetComponent<MinecraftItemFrames>();
            float frameDistance = distance;
            var frameHit = frames?.FindProjectileTarget(ray, distance, out frameDistance, null);
            if (frameHit != null) { distance = frameDistance; paintingHit = null; struck = null; hitPlayer = false; hitBlock = false; }
            var crystals = GetComponent<MinecraftEndCrystals>();
            float crystalDistance = distance;
            var crystalHit = crystals?.FindProjectileTarget(ray, distance, out crystalDistance, null);
            if (crystalHit != null) { distance = crystalDistance; frameHit = null; paintingHit = null; struck = null; hitPlayer = false; hitBlock = false; }
            Vector3 hitPoint = ray.GetPoint(distance);
            bool bounce = false;
            Vector3 deflectAim = arrow.owner != null ? arrow.owner.transform.forward : ray.direction;
            float fireballHitDistance;
            // A fireball deflected by the arrow overrides all other hits, and the arrow bounces
            // back from that point.
            if (TryDeflectFireballByProjectile(ray, distance, deflectAim, false, arrow.owner, out fireballHitDistance))
            {
                MinecraftSculk.Emit(2, ray.GetPoint(fireballHitDistance), false, false, arrow.owner);
                hitPoint = ray.GetPoint(fireballHitDistance);
                bounce = true;
            }
            else if (crystalHit != null)
            {
                // A crystal that takes damage removes the arrow. One that does not sends it
                // bouncing back.
                bool damaged = crystals.DamageCrystal(crystalHit, false, arrow.owner);
                remove = damaged;
                bounce = !damaged;
                if (damaged)
                    MinecraftAudio.PlayAt(arrow.crossbow ? "item.crossbow.hit" : "entity.arrow.hit", hitPoint, 1, 1.2f / (Random.value * .2f + .9f));
            }
            else if (frameHit != null)
            {
                bool damaged = frames.DamageFrame(frameHit, false, arrow.owner != null);
                remove = damaged;
                bounce = !damaged;
                if (damaged)
                    MinecraftAudio.PlayAt(arrow.crossbow ? "item.crossbow.hit" : "entity.arrow.hit",
                        hitPoint, 1, 1.2f / (Random.value * .2f + .9f));
            }
            else if (paintingHit != null)
            {
                bool damaged = paintings.DamagePainting(paintingHit, false, arrow.owner != null);
                remove = damaged;
                bounce = !damaged;
                if (damaged)
                    MinecraftAudio.PlayAt(arrow.crossbow ? "item.crossbow.hit" : "entity.arrow.hit",
                        hitPoint, 1, 1.2f / (Random.value * .2f + .9f));
                MinecraftSculk.Emit(2, hitPoint, false, false, arrow.owner);
            }
            else if (hitPlayer)
            {
                // The death message context is recorded before damage is applied, so a killing hit
                // can report the arrow and its shooter.
                MinecraftDeathMessageContext.Record("minecraft:arrow", arrow.owner != null ? arrow.owner.DisplayName : null, "Arrow");
                // Damage is speed in blocks per tick times arrow damage, rounded up. For example,
                // 1.6 × 2.2 = 3.52 gives 4.
                bool arrowDamaged = stats.DamageByType(
                    Mathf.Ceil(move.magnitude / unit * arrow.damage), "minecraft:arrow", arrow.position);
                if (arrowDamaged)
                {
                    OnCompanionOwnerHurt(arrow.owner);
                    ApplySchoolWildlifeArrowEffect(arrow.owner);
                }
                // An arrow from a stray that deals damage also gives 600 ticks of slowness at
                // level 0.
                if (arrowDamaged && arrow.owner != null && arrow.owner.EntityId == "minecraft:stray")
                    GetComponent<MinecraftPlayerEffects>().Give("minecraft:slowness", 600, 0);
                remove = arrowDamaged;
                bounce = !arrowDamaged;
                MinecraftSculk.Emit(2, hitPoint, false, false, arrow.owner);
            }
            else if (struck != null && struck.EntityId == "minecraft:breeze")
            {
                // A breeze reverses and halves the arrow's velocity only once per breeze, so an
                // arrow still inside the same breeze's bounds on the next tick is not flipped
                // back.
                if (arrow.lastDeflectedBy != struck)
                {
                    arrow.lastDeflectedBy = struck;
                    arrow.velocity *= -.5f;
                    MinecraftAudio.PlayAt("entity.breeze.deflect", hitPoint, 1, 1);
                }
                // Nudges the arrow just past the hit point along its new velocity, then skips drag
                // and gravity this tick.
                arrow.position = hitPoint + arrow.velocity.normalized * .01f * unit;
                arrow.visual.transform.position = arrow.position;
                continue;
            }
            else if (struck != null)
            {
                bool arrowDamaged = struck.DamageByType(
                    Mathf.Ceil(move.magnitude / unit * arrow.damage), arrow.position, "minecraft:arrow", false, arrow.owner);
                if (arrowDamaged)
                    ApplySchoolWildlifeArrowEffect(arrow.owner, struck);
                if (arrowDamaged && arrow.owner != null && arrow.owner.EntityId == "minecraft:stray")
                    struck.GiveEffect("minecraft:slowness", 600, 0, false);
                remove = arrowDamaged;
                // A failed hit on an enderman sets neither removal nor bounce, so the arrow keeps
                // moving through it.
                bounce = !arrowDamaged && struck.EntityId != "minecraft:enderman";
                MinecraftSculk.Emit(2, hitPoint, false, false, arrow.owner);
            }
            else if (hitBlock)
            {
                MinecraftAudio.PlayAt(arrow.crossbow ? "item.crossbow.hit" : "entity.arrow.hit", hitPoint, 1, 1.2f / (Random.value * .2f + .9f));
                // Lets decorations and pots react to the block that was struck.
                GetComponent<MinecraftDecorations>()?.ProjectileHit(blockHit.collider.GetComponentInParent<MinecraftPlacedBlock>(), blockHit.point, blockHit.normal);
                GetComponent<MinecraftContainers>()?.PotProjectileHit(blockHit.collider.GetComponentInParent<MinecraftPlacedBlock>(), arrow.owner != null, "minecraft:arrow");
                MinecraftSculk.Emit(2, hitPoint, false, false, arrow.owner);
                // Backs the arrow 0.05 blocks off the surface and marks it stopped, so from now on
                // it only counts stuck ticks.
                arrow.position = hitPoint - direction * .05f * unit;
                arrow.stopped = true;
                arrow.visual.transform.position = arrow.position;
                continue;
            }
            if (remove)
            {
                if (arrow.visual != null) { Destroy(arrow.visual.GetComponent<MeshFilter>().sharedMesh); Destroy(arrow.visual); }
                arrows.RemoveAt(i);
                continue;
            }
            // A bounced arrow is placed just before the hit point with its velocity reversed and
            // cut to a tenth.
            if (bounce) { arrow.position = hitPoint - ray.direction * .05f * unit; arrow.velocity *= -.1f; }
            else arrow.position += move;
            // Tests water in a box 0.5 blocks wide and 0.5 blocks high starting at the arrow's
            // position, in block coordinates.
            bool inWater = GetComponent<MinecraftFluids>()?.TouchingWater(new SchoolMinecraft.DBox(motor.ToBlocks(arrow.position) - new SchoolMinecraft.DVec(.25, 0, .25), motor.ToBlocks(arrow.position) + new SchoolMinecraft.DVec(.25, .5, .25))) == true;
            // Drag is 0.6 per tick in water and 0.99 in air, then gravity subtracts 0.05 blocks
            // per tick from the velocity.
            arrow.velocity = arrow.velocity * (inWater ? .6f : .99f) - Vector3.up * .05f * unit;
            arrow.visual.transform.position = arrow.position;
            if (arrow.velocity.sqrMagnitude > 1e-10f) arrow.visual.transform.rotation = Quaternion.LookRotation(arrow.velocity);
        }
    }
    void InitializeDragon(Actor a)
    {
        // The anchor is the dragon's spawn position. Landing, takeoff, approach and dying targets
        // are all measured from it.
        a.dragonAnchor = a.health.transform.position;
        // Fills all 64 ring-buffer entries with the current yaw and height in blocks so the
        // history holds valid values from the first tick.
        for (int i = 0; i < 64; i++)
        {
            a.dragonHistoryYaw[i] = a.health.transform.eulerAngles.y;
            a.dragonHistoryY[i] = a.health.transform.position.y / motor.unitsPerBlock;
        }
        SetDragonPhase(a, 0);
        UpdateDragonParts(a);
    }
    /// <summary>
    /// Calls for an NPC that is not an ender dragon are ignored.
    /// </summary>
    public void SetDragonPhase(MinecraftNpcHealth npc, int phase) { var a = FindActor(npc); if (a != null && a.definition.id == "minecraft:ender_dragon") SetDragonPhase(a, phase); }
    void SetDragonPhase(Actor a, int phase)
    {
        // Any active breath cloud is destroyed on every phase change.
        if (a.dragonCloud != null) { Destroy(a.dragonCloud.gameObject); a.dragonCloud = null; }
        // The stored phase is clamped to 0 to 10, and the phase age and charge counter restart at
        // 0.
        a.DragonPhase = Mathf.Clamp(phase, 0, 10); a.dragonPhaseAge = a.dragonCharge = 0;
        if (phase == 0) PickDragonHoldingPoint(a);
        // Landing clears the breath count, so each landing allows up to four breath attacks before
        // the dragon takes off.
        if (phase == 3) { a.dragonDestination = a.dragonAnchor; a.dragonSittingDamage = 0; a.dragonFlames = 0; }
        // The takeoff target is 12 blocks above the anchor and 12 blocks behind the dragon's
        // facing.
        if (phase == 4) a.dragonDestination = a.dragonAnchor + Vector3.up * 12 * motor.unitsPerBlock - a.health.transform.forward * 12 * motor.unitsPerBlock;
        // The charge target is fixed at the player's position when the charge begins.
        if (phase == 8) a.dragonDestination = transform.position;
        if (phase == 5) a.dragonFlames++;
    }
    void PickDragonHoldingPoint(Actor a)
    {
        float angle = Random.value * Mathf.PI * 2;
        // Picks a point 20 blocks from the anchor horizontally and 10 to 20 blocks above it.
        a.dragonDestination = a.dragonAnchor + new Vector3(Mathf.Sin(angle) * 20, 10 + Random.value * 10, Mathf.Cos(angle) * 20) * motor.unitsPerBlock;
    }
    void TickDragon(Actor a)
    {
        TickDragonCrystals(a);
        float unit = motor.unitsPerBlock; var pos = a.health.transform.position;
        // 22500 is 150 squared, so the dragon sees the player only within 150 blocks and only
        // while the boss player is available.
        var toPlayer = transform.position - pos; bool seen = BossPlayerAvailable && toPlayer.sqrMagnitude < 22500 * unit * unit; a.HasPlayerTarget = seen;
        a.dragonPhaseAge++; a.dragonFlapOld = a.dragonFlap;
        // At rest the wing frequency is 0.2. Horizontal speed lowers it, for example 0.1 gives
        // 0.2/2 = 0.1, and upward velocity doubles it per unit.
        float wingFrequency = .2f / (new Vector2(a.specialVelocity.x, a.specialVelocity.z).magnitude * 10 + 1) *
            Mathf.Pow(2, a.specialVelocity.y);
        a.dragonFlap += a.DragonSitting ? .1f : a.dragonBlocked ? wingFrequency * .5f : wingFrequency;
        // The flap sound plays once per cycle, when the cosine of the flap phase rises back
        // through -0.3.
        if (Mathf.Cos(a.dragonFlapOld * Mathf.PI * 2) <= -.3f && Mathf.Cos(a.dragonFlap * Mathf.PI * 2) >= -.3f)
            MinecraftAudio.PlayAt("entity.ender_dragon.flap", pos, 5, .8f + Random.value * .3f);
        // Masking with 63 wraps the index around the 64-entry history.
        a.dragonHistoryIndex = (a.dragonHistoryIndex + 1) & 63;
        a.dragonHistoryYaw[a.dragonHistoryIndex] = a.health.transform.eulerAngles.y;
        a.dragonHistoryY[a.dragonHistoryIndex] = pos.y / unit;
        switch (a.DragonPhase)
        {
            case 0:
                a.Goal = "dragon_holding";
                // Reaching within 10 blocks of the holding point, or 160 ticks in this phase,
                // triggers a decision. A seen player gives a 1 in 4 chance to land and otherwise a
                // strafe aimed 8 blocks above the player; an unseen player gives a new holding
                // point.
                if ((a.dragonDestination - pos).sqrMagnitude < 100 * unit * unit || a.dragonPhaseAge > 160)
                {
                    if (seen && Random.Range(0, 4) == 0) SetDragonPhase(a, 2);
                    else if (seen) { SetDragonPhase(a, 1); a.dragonDestination = transform.position + Vector3.up * 8 * unit; }
                    else { PickDragonHoldingPoint(a); a.dragonPhaseAge = 0; }
                }
                break;
            case 1:
                a.Goal = "dragon_strafe";
                if (!seen) SetDragonPhase(a, 0);
                else
                {
                    // The target height above the player grows with distance. At 80 blocks it is
                    // 0.4 blocks, and it is capped at 10.
                    a.dragonDestination = transform.position + Vector3.up * Mathf.Min(0.4f + toPlayer.magnitude / unit / 80 - 1, 10) * unit;
                    // Within 64 blocks and with line of sight from the head part, the charge
                    // counter rises. Otherwise it decays by one per tick, down to 0.
                    if (toPlayer.sqrMagnitude < 4096 * unit * unit && BossCanSee(a.dragonParts[0].center, PlayerBounds().center))
                    {
                        a.dragonCharge++;
                        Vector3 horizontal = toPlayer; horizontal.y = 0;
                        float visualCone = Vector3.Angle(a.health.transform.forward, horizontal);
                        // Fires once the charge counter reaches 5 and the player lies within 9.5
                        // degrees of the dragon's horizontal facing, then returns to holding.
                        if (a.dragonCharge >= 5 && visualCone + .5f < 10)
                        {
                            Vector3 origin = a.dragonParts[0].center - a.health.transform.forward * unit + Vector3.up * .5f * unit;
                            SpawnBossProjectile("minecraft:dragon_fireball", origin,
                                (PlayerBounds().center - origin).normalized, a.health);
                            MinecraftAudio.PlayAt("entity.ender_dragon.shoot", pos, 10, 1);
                            SetDragonPhase(a, 0);
                        }
                    }
                    else a.dragonCharge = Mathf.Max(0, a.dragonCharge - 1);
                    // Strafing for more than 160 ticks switches to a charge at the player.
                    if (a.dragonPhaseAge > 160) SetDragonPhase(a, 8);
                }
                break;
            case 2:
                a.Goal = "dragon_landing_approach";
                a.dragonDestination = a.dragonAnchor + Vector3.up * 10 * unit;
                // The approach ends within 10 blocks of the point 10 blocks above the anchor, or
                // after 100 ticks.
                if ((a.dragonDestination - pos).sqrMagnitude < 100 * unit * unit || a.dragonPhaseAge > 100) SetDragonPhase(a, 3);
                break;
            case 3:
                a.Goal = "dragon_landing";
                a.dragonDestination = a.dragonAnchor;
                // Landing snaps the dragon exactly onto the anchor within 1 block or after 160
                // ticks, stops it and starts the sitting scan.
                if ((pos - a.dragonAnchor).sqrMagnitude < unit * unit || a.dragonPhaseAge > 160) { a.health.transform.position = a.dragonAnchor; a.specialVelocity = Vector3.zero; SetDragonPhase(a, 6); }
                break;
            case 4:
                a.Goal = "dragon_takeoff";
                if ((pos - a.dragonAnchor).sqrMagnitude > 100 * unit * unit || a.dragonPhaseAge > 80) SetDragonPhase(a, 0);
                break;
            case 6:
                a.Goal = "dragon_sitting_scan";
                a.specialVelocity = Vector3.zero;
                // Within 20 blocks and less than 10 blocks of height difference, the dragon turns
                // up to 10 degrees per tick toward the player and roars after 25 ticks. The
                // 100-tick timeout only runs while the player is outside this range.
                if (seen && toPlayer.sqrMagnitude < 400 * unit * unit && Mathf.Abs(toPlayer.y) < 10 * unit)
                {
                    var horizontal = toPlayer; horizontal.y = 0;
                    if (horizontal.sqrMagnitude > 1e-7f) a.health.transform.rotation = Quaternion.RotateTowards(a.health.transform.rotation, Quaternion.LookRotation(horizontal), 10f);
                    if (a.dragonPhaseAge > 25) { SetDragonPhase(a, 7); MinecraftAudio.PlayAt("entity.ender_dragon.growl", pos, 2.5f, .8f + Random.value * .3f); }
                }
                else if (a.dragonPhaseAge >= 100) SetDragonPhase(a, seen ? 8 : 4);
                break;
            case 7:
                a.Goal = "dragon_roar"; a.specialVelocity = Vector3.zero; if (a.dragonPhaseAge >= 40) SetDragonPhase(a, 5); break;
            case 5:
                a.Goal = "dragon_breath"; a.specialVelocity = Vector3.zero;
                // Breath particles are emitted on even ticks 0 to 8, 48 per burst.
                if (a.dragonPhaseAge < 10 && a.dragonPhaseAge % 2 == 0)
                    for (int i = 0; i < 48; i++) MinecraftVisualEffects.SourceParticle("dragon_breath",
                        a.dragonParts[0].center + Random.insideUnitSphere * .5f * unit,
                        (a.health.transform.forward * .4f + Vector3.down * .2f) * unit);
                // On tick 10 the cloud is placed on the first solid surface found up to 64 blocks
                // below a point 2.5 blocks ahead of the head. If nothing is found, it stays at
                // that point.
                if (a.dragonPhaseAge == 10)
                {
                    Vector3 breathOrigin = a.dragonParts[0].center + a.health.transform.forward * 2.5f * unit;
                    RaycastHit land;
                    if (MinecraftLargeFireball.RaycastSolid(motor, new Ray(breathOrigin, Vector3.down), 64 * unit, out land))
                        breathOrigin = land.point + Vector3.up * .001f * unit;
                    a.dragonCloud = MinecraftDragonBreathCloud.Create(manager, a.health, breathOrigin, 5, 200, 0, 0);
                }
                // After 200 ticks the dragon takes off once it has breathed 4 times; otherwise it
                // scans again.
                if (a.dragonPhaseAge >= 200) SetDragonPhase(a, a.dragonFlames >= 4 ? 4 : 6);
                break;
            case 8:
                a.Goal = "dragon_charge";
                // The counter increments on each tick that the charge is at its target, blocked or
                // over 120 ticks old, and the dragon returns to holding after 10 such ticks.
                if ((a.dragonDestination - pos).sqrMagnitude < 100 * unit * unit || a.dragonBlocked || a.dragonPhaseAge > 120)
                { if (++a.dragonCharge >= 10) SetDragonPhase(a, 0); }
                break;
            case 9:
                a.Goal = "dragon_dying";
                a.dragonDestination = a.dragonAnchor;
                // A dying dragon heads to the anchor, and its boss health is set to 0 after 100
                // ticks or within 10 blocks of the anchor.
                if (a.dragonPhaseAge > 100 || (pos - a.dragonAnchor).sqrMagnitude < 100 * unit * unit)
                    a.health.SetBossHealth(0);
                break;
            case 10:
                a.Goal = "dragon_hover";
                a.specialVelocity = Vector3.zero;
                break;
        }
        // Movement is skipped while sitting and in hover phase 10.
        if (!a.DragonSitting && a.DragonPhase != 10) FlyDragon(a);
        UpdateDragonParts(a);
        a.body.rotation = Quaternion.identity; bool wallHit = false;
        // With mob griefing on, each of the first three parts breaks blocks it overlaps. Any world
        // shape still overlapping a part marks the dragon as blocked, which halves the wing
        // frequency and can end a charge.
        for (int dragonPart = 0; dragonPart < 3; dragonPart++)
        {
            if (MinecraftCommandRules.GetBool("mob_griefing"))
                DestroyBossBlocks(a.dragonParts[dragonPart], "dragon_immune", false);
            bossShapes.Clear();
            var part = a.dragonParts[dragonPart];
            motor.World.GetShapes(new SchoolMinecraft.DBox(motor.ToBlocks(part.min), motor.ToBlocks(part.max)), bossShapes);
            wallHit |= bossShapes.Count > 0;
        }
        a.dragonBlocked = wallHit;
        // Contact effects are skipped while the dragon is in its hurt ticks.
        if (a.health.HurtTicks <= 0)
            DragonContacts(a);
        // Every 120 ticks of age there is a 50% chance to play the ambient sound.
        if (a.age % 120 == 0 && Random.value < .5f) MinecraftAudio.PlayAt("entity.ender_dragon.ambient", pos, 5);
    }
}
