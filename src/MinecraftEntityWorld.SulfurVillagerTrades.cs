/*
 * Runs per-call behaviour for utility mobs and villagers on the player's world component. The
 * environment step handles drowning air, lava and fire damage. The sulfur-cube step moves a
 * block-carrying cube through its own collision, bounce, friction and buoyancy, using a per-cube
 * profile. A killed adult cube splits into two babies. The villager code keeps trade offers on
 * each Actor, prices them from gossip, demand and the hero effect, and levels villagers up on
 * trades. It also claims job sites and beds from a point-of-interest cache rebuilt every 20
 * village ticks, restocks offers and manages food. PrepareVillagerTrades must run before the trade
 * menu opens, and prices are recomputed after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;
using UnityEngine.UI;


public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    /// <summary>
    /// Air falls by one per call while the eyes are under water and recovers 4 otherwise, up to
    /// 300. An amplifier of zero or more counts as having the effect, so water breathing or a cube
    /// carrying a block never drowns. From 300 air, damage comes after 320 submerged calls. Air
    /// then resets to 0, so further 2-point damage comes every 20 calls.
    /// </summary>
    void TickUtilityEnvironment(Actor a)
    {
        MobFluid fluid = SampleMobFluid(a.health.BodyBounds);
        if (fluid.kind == "water")
        {
            a.health.Extinguish();

            bool drown = fluid.depth > SimpleMobEyeHeight(a)
                && !(a.definition.id == "minecraft:sulfur_cube" && !a.sulfurBlock.IsEmpty)
                && !(a.health.Amplifier("water_breathing") >= 0);
            if (drown)
            {
                if (--a.utilityAir <= -20)
                {
                    a.utilityAir = 0;
                    a.health.DamageByType(2, null, "drown");
                }
            }
            else a.utilityAir = Mathf.Min(300, a.utilityAir + 4);
        }
        else a.utilityAir = Mathf.Min(300, a.utilityAir + 4);

        // Lava both refreshes the burn and deals 4 damage on each call spent in it.
        if (fluid.kind == "lava")
        {
            a.health.Ignite(300);
            a.health.DamageByType(4, null, "lava");
        }

        MinecraftPlacedBlock inside = GetComponent<MinecraftBlockWorld>()
            .BlockAt(MinecraftBlockWorld.WorldCell(a.health.FeetPosition));
        // Only the single cell at the feet is checked; soul fire deals 2 damage instead of 1.
        if (inside != null && (inside.blockId == "minecraft:fire" || inside.blockId == "minecraft:soul_fire"))
        {
            a.health.Ignite(160);
            a.health.DamageByType(inside.blockId == "minecraft:soul_fire" ? 2 : 1, null, "in_fire");
        }
    }

    /// <summary>
    /// Squish eases halfway toward its target on each call, and the old value is kept alongside.
    /// The target is set on landing or take-off edges, then decays by 0.6. On landing the target
    /// becomes -0.5, decays to -0.3 in the same call, and squish starts moving toward it on the
    /// next call.
    /// </summary>
    void SulfurSquish(Actor a)
    {
        a.CubeSquishOld = a.CubeSquish;
        a.CubeSquish += (a.cubeSquishTarget - a.CubeSquish) * 0.5f;
        if (a.grounded && !a.cubeWasGrounded)
        {
            PlayUtilityMobVoice(a, a.sulfurBlock.IsEmpty ? "squish" : "bounce");
            a.cubeSquishTarget = -0.5f;
        }
        else if (!a.grounded && a.cubeWasGrounded)
            a.cubeSquishTarget = 1f;
        // Must be stored after the edge tests, or the next call could not detect landing and
        // take-off.
        a.cubeWasGrounded = a.grounded;
        a.cubeSquishTarget *= 0.6f;
    }

    /// <summary>
    /// The profile is looked up once from the carried block id and then cached on the actor.
    /// Velocity lives in a.vx, a.vertical and a.vz in block units. These are resolved against world
    /// shapes here rather than by the NPC's own physics.
    /// </summary>
    void TickFilledSulfur(Actor a)
    {
        if (motor.World == null || a.health.PhysicsOwnsMotion) return;
        PrepareMotion(a);
        MinecraftSulfurCubeData.Profile profile =
            a.sulfurProfile ?? (a.sulfurProfile = MinecraftSulfurCubeData.For(a.sulfurBlock.id));
        float size = motor.unitsPerBlock;
        Bounds cube = a.health.BodyBounds;
        Vector3 feet = a.health.FeetPosition;
        MobFluid fluid = SampleMobFluid(cube);
        BeginMobFluid(a, fluid);
        bool wasGrounded = a.grounded;
        // The player pushes the cube when within 1.3 blocks horizontally with overlapping height.
        // Power is player speed times 0.6, or 0.32 when riding, capped at 0.5. Resistance scales
        // the push away from the player. Example: speed 0.5, resistance 0.25, not riding gives
        // power 0.3 and retained 0.75. That is a horizontal impulse of 0.225 and, when grounded, a
        // lift of 0.0675.
        if (!manager.isSpectator && !stats.IsDead)
        {
            Vector3 offset = (feet - transform.position) / size;
            Bounds player = PlayerBounds();
            Vector2 horizontal = new(offset.x, offset.z);
            if (horizontal.magnitude < 1.3f && player.min.y <= cube.max.y && player.max.y > cube.min.y)
            {
                DVec playerVelocity = motor.Simulation.velocity;
                float power = Mathf.Clamp((float)Math.Sqrt(playerVelocity.LengthSquared)
                    * 2f * (IsRidingAnimal ? 0.16f : 0.3f), 0f, 0.5f);
                float retained = Mathf.Max(0f, 1f - profile.resistance);
                Vector3 normal = new Vector3(offset.x, 0f, offset.z).normalized * retained;
                Vector3 impact = new Vector3(normal.x, a.grounded ? retained * 0.3f : 0f, normal.z) * power;
                a.vx += impact.x;
                a.vertical += impact.y;
                a.vz += impact.z;
                // Squared magnitudes are compared to skip a square root; the cooldown is given in
                // seconds and stored as 20 ticks per second.
                if (impact.sqrMagnitude > profile.sounds.push_sound_impulse_threshold
                    * profile.sounds.push_sound_impulse_threshold && a.sulfurPushCooldown <= 0)
                {
                    MinecraftAudio.PlayAt(profile.sounds.push_sound, feet);
                    a.sulfurPushCooldown = (int)(20f * profile.sounds.push_sound_cooldown);
                }
                // Every contact entry hits the player on each call while the cube is in range, not
                // once per touch.
                foreach (MinecraftSulfurCubeData.Contact contact in profile.contacts)
                    stats.DamageByType(contact.amount, contact.damage_type, feet);
            }
        }

        // Overlapping NPCs take the same contact damage, credited to the cube only when the entry
        // asks for it. Each one nudges the cube 0.05 horizontally away from its centre. Coincident
        // centres are skipped because their direction cannot be normalized.
        foreach (MinecraftNpcHealth other in MinecraftNpcHealth.All)
        {
            if (other == null || other == a.health || !other.IsAvailable || other.IsMounted
                || !cube.Intersects(other.BodyBounds)) continue;
            foreach (MinecraftSulfurCubeData.Contact contact in profile.contacts)
                other.DamageByType(contact.amount, feet, contact.damage_type,
                    false, contact.attribute_to_source ? a.health : null);
            Vector3 push = cube.center - other.BodyBounds.center;
            push.y = 0f;
            if (push.sqrMagnitude > 0.0001f)
            {
                push = push.normalized * 0.05f;
                a.vx += push.x;
                a.vz += push.z;
            }
        }

        // Shapes are gathered in the box swept by the whole move, so the resolver sees every
        // obstacle along it. Grounded means a downward move was shortened vertically.
        DVec desired = new(a.vx, a.vertical, a.vz);
        this.shapes.Clear();
        motor.World.GetShapes(a.motionBox.Expand(desired), this.shapes);
        DVec result = MinecraftPhysics.Resolve(a.motionBox, desired, this.shapes);
        a.grounded = desired.y < 0 && Math.Abs(result.y - desired.y) > 1E-8;
        float drag = MinecraftPhysics.ModifiedFriction(0.91f, profile.drag);
        bool bounced = false;
        // A blocked horizontal axis reverses that velocity scaled by bounce, and a bounce of 0
        // simply stops it.
        if (result.x != desired.x) { a.vx = -a.vx * profile.bounce; bounced |= profile.bounce > 0; }
        if (result.z != desired.z) { a.vz = -a.vz * profile.bounce; bounced |= profile.bounce > 0; }
        // A vertical stop looks one thousandth of a block below the feet. Grounded landings do not
        // bounce when falling no faster than one step of gravity (0.08) or onto a block tagged
        // suppresses_bounce. Slime raises the bounce to at least 1.
        if (result.y != desired.y)
        {
            MinecraftPlacedBlock below = GetComponent<MinecraftBlockWorld>()
                .BlockAt(MinecraftBlockWorld.WorldCell(feet - Vector3.up * 0.001f));
            bool noBounce = below != null
                && MinecraftBlockCatalog.HasTag(below.blockId, "suppresses_bounce");
            float yBounce = a.grounded && (desired.y >= -0.08 || noBounce) ? 0 : profile.bounce;
            if (a.grounded && !noBounce && below?.blockId == "minecraft:slime_block")
                yBounce = Mathf.Max(1f, yBounce);
            // Ratio is the fraction of the vertical move completed, with 0 guarding against
            // division by zero. Example: desired -0.5, achieved -0.1, drag 0.91, bounce 0.5 gives
            // ratio 0.2 and (0.016 + 0.5) * 0.982 * 0.5 ≈ 0.253 upward.
            float ratio = desired.y == 0 ? 0 : (float)(result.y / desired.y);
            a.vertical = (float)((ratio * 0.08 - desired.y) * Mathf.Lerp(1f, drag, ratio) * yBounce);
            bounced |= yBounce > 0;
        }
        // The motion position and box advance together and are converted back to world units. Fall
        // distance is cleared on each call, so it never builds up for the cube.
        a.motionPosition += result;
        a.motionBox = a.motionBox.Move(result);
        a.health.transform.position = a.lastMotionPosition = motor.ToWorld(a.motionPosition);
        a.fallDistance = 0f;
        // Buoyant profiles get up to 0.04 lift while submersion is positive, and the sine term
        // makes the cube bob with age. Example: depth 1, height 1, age 0 gives submersion 0.8 and
        // lift 0.032.
        if (fluid.kind != null)
        {
            FinishMobFluid(a, fluid, desired.y <= 0, 8 * 0.01f);
            if (profile.buoyant)
            {
                float submersion = (float)fluid.depth - a.Height * 0.2f
                    + 0.2f * Mathf.Sin(a.age * 0.4f);
                if (submersion > 0) a.vertical += Mathf.Min(1f, submersion) * 0.04f;
            }
        }
        else
        {
            // Block friction applies only if the cube started the call on the ground; an empty
            // cell counts as 0.6. Airborne cubes keep only drag.
            MinecraftPlacedBlock below = GetComponent<MinecraftBlockWorld>()
                .BlockAt(MinecraftBlockWorld.WorldCell(feet - Vector3.up * 0.001f));
            float blockFriction = below != null ? MinecraftBlockCatalog.Get(below.blockId).friction : 0.6f;
            float groundSlip = wasGrounded ? MinecraftPhysics.ModifiedFriction(blockFriction, profile.friction) : 1f;
            a.vx *= groundSlip * drag;
            a.vz *= groundSlip * drag;
            // Levitation eases vertical speed 20% toward 0.05 per amplifier level plus one.
            // Otherwise gravity is 0.08, or 0.01 under slow falling, and drag applies in both
            // cases.
            int levitation = a.health.Amplifier("levitation");
            a.vertical = levitation >= 0
                ? (a.vertical + (0.05f * (levitation + 1) - a.vertical) * 0.2f) * drag
                : (a.vertical - (a.health.Amplifier("slow_falling") >= 0 ? 0.01f : 0.08f)) * drag;
        }
        if (bounced)
        {
            PlayUtilityMobVoice(a, "bounce");
            MinecraftSculk.Emit(2, a.health.FeetPosition, false, false, a.health);
        }
        SulfurSquish(a);
        // Yaw snaps to the nearest multiple of 90 degrees, and the body's own rotation is cleared.
        a.health.transform.rotation = Quaternion.Euler(0, Mathf.Round(a.health.transform.eulerAngles.y / 90) * 90, 0);
        a.body.rotation = Quaternion.identity;
    }

    /// <summary>
    /// Only an adult sulfur cube that has not split or exploded splits. The flag is set before
    /// summoning so a repeated death call cannot split it twice. Spawning stops once 256 living
    /// actors exist. With width 1 the two babies sit at x ±0.25 and z -0.25 blocks, half a block
    /// up, and inherit name and persistence.
    /// </summary>
    void OnUtilityMobDeath(Actor a)
    {
        if (a.definition.id != "minecraft:sulfur_cube" || a.IsBaby || a.cubeSplit || a.exploded) return;
        a.cubeSplit = true;
        float halfWidth = a.definition.width * 0.5f;
        for (int i = 0; i < 2; i++)
        {
            if (actors.Count(n => n.health != null && !n.health.IsDead) >= 256) break;
            Actor child = FindActor(Summon("sulfur_cube", a.health.FeetPosition
                + new Vector3((i % 2 - 0.5f) * halfWidth, 0.5f, (i / 2 - 0.5f) * halfWidth) * motor.unitsPerBlock,
                false, "temperate").GetComponent<MinecraftNpcHealth>());
            SetBaby(child, true);
            child.health.SetCustomName(a.health.CustomName, a.health.CustomNameVisible);
            child.health.PersistenceRequired = a.health.PersistenceRequired;
        }
    }

    public long VillageTime { get { return villageTicks; } }

    /// <summary>
    /// The namespace prefix is stripped before the table lookup; a null block or an unlisted id
    /// gives null.
    /// </summary>
    static string VillagerJobFor(MinecraftPlacedBlock b)
    {
        return b != null && villagerJobs.TryGetValue(b.blockId.Replace("minecraft:", ""), out string job) ? job : null;
    }

    /// <summary>
    /// Only villagers and zombie villagers change, and each null argument leaves its field as it
    /// was. A real profession change drops offers, offer level and job site, so the next
    /// preparation rebuilds them. Level is floored at 1 and xp at 0.
    /// </summary>
    public void SetVillagerData(Actor a, string profession = null, string variant = null, int? level = null,
        int? xp = null, int? foodLevel = null, int? restocksToday = null, long? lastRestock = null)
    {
        if (a == null || (a.definition.id != "minecraft:villager" && a.definition.id != "minecraft:zombie_villager")) return;
        if (profession != null)
        {
            profession = profession.Replace("minecraft:", "");
            if (a.VillagerProfession != profession)
            {
                a.VillagerProfession = profession;
                a.traderOffers = null;
                a.villagerOffersLevel = 0;
                a.villagerJob = null;
            }
        }
        if (variant != null) a.VillagerType = variant.Replace("minecraft:", "");
        if (level != null) a.VillagerLevel = Math.Max(1, level.Value);
        if (xp != null) a.VillagerXp = Math.Max(0, xp.Value);
        if (foodLevel != null) a.VillagerFood = foodLevel.Value;
        if (restocksToday != null) a.VillagerRestocks = restocksToday.Value;
        if (lastRestock != null) a.VillagerLastRestock = lastRestock.Value;
    }

    /// <summary>
    /// The list is created even for none and nitwit, so callers can read Count. An offer level of 0
    /// means no offers were ever generated; it then creates offers for the current level only.
    /// Prices are then set for a player viewer.
    /// </summary>
    public void PrepareVillagerTrades(Actor a)
    {
        if (a == null || a.definition.id != "minecraft:villager") return;
        if (a.traderOffers == null) a.traderOffers = new List<MinecraftPassiveMobMenu.Offer>();
        if (a.VillagerProfession == "none" || a.VillagerProfession == "nitwit") return;
        if (a.villagerOffersLevel == 0)
        {
            a.traderOffers.AddRange(MinecraftVillagerTrades.Create(a.VillagerProfession, a.VillagerType, a.VillagerLevel));
            a.villagerOffersLevel = a.VillagerLevel;
        }
        UpdateVillagerPrices(a, true);
    }

    /// <summary>
    /// Reprices without a player, which also clears each offer's loaded special price.
    /// </summary>
    public void CloseVillagerTrades(Actor a)
    {
        if (a != null && a.definition.id == "minecraft:villager") UpdateVillagerPrices(a, false);
    }

    /// <summary>
    /// Gossip indices 0 to 4 weigh -5, -1, +1, +5 and +1, and a higher total lowers player prices.
    /// The first call fixes baseCost from the current count. Example: base 10, multiplier 0.05,
    /// demand 0, gossip 4 at 20 gives a diff of -1. Hero level 0 removes max(1, 3) more, so the
    /// cost is 6. The result is clamped to 1 through the stack size.
    /// </summary>
    void UpdateVillagerPrices(Actor a, bool player)
    {
        if (a.traderOffers == null) return;
        int discount = -5 * a.villagerGossip[0] - a.villagerGossip[1] + a.villagerGossip[2]
            + 5 * a.villagerGossip[3] + a.villagerGossip[4];
        int heroLevel = player ? GetComponent<MinecraftPlayerEffects>().Amplifier("hero_of_the_village") : -1;
        foreach (MinecraftPassiveMobMenu.Offer offer in a.traderOffers)
        {
            if (offer.baseCost <= 0) offer.baseCost = offer.cost.count;
            if (!player) offer.loadedSpecialPrice = 0;
            offer.specialPriceDiff = player ? offer.loadedSpecialPrice
                - Mathf.FloorToInt(discount * offer.priceMultiplier) : 0;
            if (heroLevel >= 0) offer.specialPriceDiff -=
                Math.Max(1, Mathf.FloorToInt((0.3f + 0.0625f * heroLevel) * offer.baseCost));
            offer.cost.count = Mathf.Clamp(offer.baseCost
                + Math.Max(0, Mathf.FloorToInt(offer.baseCost * offer.demand * offer.priceMultiplier))
                + offer.specialPriceDiff, 1, offer.cost.MaxStack);
        }
    }

    /// <summary>
    /// Non-villagers just return 3 to 6 experience. A trade adds xp and 2 of index-4 gossip. At
    /// most one level-up happens per trade, below level 5; it appends that level's offers, grants
    /// regeneration and adds 5 experience. Experience is returned only for offers that reward it.
    /// </summary>
    public int VillagerTraded(Actor a, MinecraftPassiveMobMenu.Offer offer)
    {
        if (a == null || a.definition.id != "minecraft:villager") return UnityEngine.Random.Range(3, 7);
        a.VillagerXp += offer.xp;
        int reward = UnityEngine.Random.Range(3, 7);
        AddVillagerGossip(a, 4, 2);
        if (a.VillagerLevel < 5 && a.VillagerXp >= MinecraftVillagerTrades.MaximumXp(a.VillagerLevel))
        {
            a.VillagerLevel++;
            a.villagerOffersLevel = a.VillagerLevel;
            a.traderOffers.AddRange(MinecraftVillagerTrades.Create(a.VillagerProfession, a.VillagerType, a.VillagerLevel));
            a.health.GiveEffect("regeneration", 200, 0, false);
            reward += 5;
        }
        UpdateVillagerPrices(a, true);
        return offer.rewardExp ? reward : 0;
    }

    /// <summary>
    /// Returning false leaves the interaction unhandled, for non-villagers or when a spawn egg is
    /// held. A sleeping villager absorbs the click silently. Babies and villagers without offers
    /// refuse.
    /// </summary>
    bool TryUseVillager(Actor a, int slot)
    {
        if (a.definition.id != "minecraft:villager") return false;
        if (!inventory.GetSlot(slot).IsEmpty && inventory.GetSlot(slot).id.EndsWith("_spawn_egg")) return false;
        if (a.VillagerSleeping) return true;
        PrepareVillagerTrades(a);
        if (a.IsBaby || a.traderOffers.Count == 0)
        {
            VillagerUnhappy(a);
            return true;
        }
        MinecraftPassiveMobMenu menu = GetComponent<MinecraftPassiveMobMenu>();
        if (menu == null) menu = gameObject.AddComponent<MinecraftPassiveMobMenu>();
        menu.Open(a);
        return true;
    }

    /// <summary>
    /// The 40 is stored on the actor as an unhappy counter, and the refusal sound and angry
    /// particles play at once.
    /// </summary>
    void VillagerUnhappy(Actor a)
    {
        a.villagerUnhappy = 40;
        MinecraftAudio.PlayAt("entity.villager.no", a.health.FeetPosition);
        VillagerParticles(a, "angry_villager");
    }

    /// <summary>
    /// Particles scatter across the body width and from half a block up to half a block above the
    /// body height, in block units scaled to world units.
    /// </summary>
    void VillagerParticles(Actor a, string kind, int count = 5)
    {
        for (int i = 0; i < count; i++)
            MinecraftVisualEffects.SourceParticle(kind, a.health.FeetPosition + new Vector3(
                (UnityEngine.Random.value - 0.5f) * a.definition.width, UnityEngine.Random.value * a.Height + 0.5f,
                (UnityEngine.Random.value - 0.5f) * a.definition.width) * motor.unitsPerBlock);
    }

    /// <summary>
    /// Each gossip index has its own cap (100, 200, 25, 20, 25) and never drops below 0.
    /// </summary>
    void AddVillagerGossip(Actor a, int type, int value)
    {
        int[] maximum = { 100, 200, 25, 20, 25 };
        a.villagerGossip[type] = Mathf.Clamp(a.villagerGossip[type] + value, 0, maximum[type]);
    }

    /// <summary>
    /// Any damage wakes the villager; only player damage adds 25 to index 1. On death, every other
    /// available villager within 16 blocks that can see one block above the victim's feet gains 25
    /// on index 0. Prices use a player only if the menu shows this villager.
    /// </summary>
    public void OnVillagerDamaged(MinecraftNpcHealth npc, bool playerSource)
    {
        Actor a = FindActor(npc);
        if (a == null || a.definition.id != "minecraft:villager") return;
        SetVillagerSleeping(a, false);
        if (!playerSource) return;
        AddVillagerGossip(a, 1, 25);
        VillagerParticles(a, "angry_villager");
        if (npc.IsDead)
            foreach (Actor villager in actors.Where(v => v != a && v.definition.id == "minecraft:villager"
                    && v.health != null && v.health.IsAvailable
                    && (v.health.FeetPosition - npc.FeetPosition).sqrMagnitude <= 16f * 16f
                        * motor.unitsPerBlock * motor.unitsPerBlock))
                if (Visible(villager, npc.FeetPosition + Vector3.up * motor.unitsPerBlock))
                    AddVillagerGossip(villager, 0, 25);
        UpdateVillagerPrices(a, GetComponent<MinecraftPassiveMobMenu>()?.Actor == a);
    }

    /// <summary>
    /// The offer list is shared by reference, not copied, while gossip values and cloned inventory
    /// stacks are copied. A cure adds 20 to index 3 and 25 to index 2.
    /// </summary>
    void CopyVillagerData(Actor from, Actor to, bool cured)
    {
        if (from.definition.id != "minecraft:villager" && from.definition.id != "minecraft:zombie_villager") return;
        to.VillagerXp = from.VillagerXp;
        to.VillagerFood = from.VillagerFood;
        to.traderOffers = from.traderOffers;
        to.villagerOffersLevel = from.villagerOffersLevel;
        for (int i = 0; i < 5; i++) to.villagerGossip[i] = from.villagerGossip[i];
        for (int i = 0; i < 8; i++) to.villagerInventory[i] = from.villagerInventory[i].Clone();
        if (cured)
        {
            AddVillagerGossip(to, 3, 20);
            AddVillagerGossip(to, 2, 25);
        }
    }

    /// <summary>
    /// A cell is free unless another available villager holds it as home (for beds) or as job site.
    /// </summary>
    bool VillagerPoiFree(Vector3Int cell, Actor self, bool bed)
    {
        return !actors.Any(a => a != self && a.health != null && a.health.IsAvailable && a.definition.id == "minecraft:villager"
            && (bed ? a.villagerHome : a.villagerJob) == cell);
    }

    /// <summary>
    /// The cache holds job-site blocks, bells and beds, rebuilt on first use or once 20 village
    /// ticks have passed. Results are filtered to 48 blocks and sorted nearest first only when
    /// enumerated.
    /// </summary>
    IEnumerable<MinecraftPlacedBlock> NearbyVillagePois(Actor a)
    {
        if (villagePoiRefresh < 0 || villageTicks - villagePoiRefresh >= 20)
        {
            villagePoiRefresh = villageTicks;
            villagePoiCache.Clear();
            foreach (MinecraftPlacedBlock b in GetComponent<MinecraftBlockWorld>().PlacedBlocks)
                if (b != null && (VillagerJobFor(b) != null || b.blockId == "minecraft:bell"
                    || MinecraftBlockCatalog.HasTag(b.blockId, "beds"))) villagePoiCache.Add(b);
        }
        float radius = 48f * motor.unitsPerBlock;
        return villagePoiCache.Where(b => b != null && (b.transform.position - a.health.FeetPosition).sqrMagnitude <= radius * radius)
            .OrderBy(b => (b.transform.position - a.health.FeetPosition).sqrMagnitude);
    }

    /// <summary>
    /// Within 2 blocks of the cell's base centre counts as reachable. Otherwise both ends must lie
    /// near the navigation mesh, within 1 and 1.5 blocks, and the path must be complete.
    /// </summary>
    bool VillagerCanReach(Actor a, Vector3Int cell)
    {
        float size = motor.unitsPerBlock;
        Vector3 target = MinecraftBlockWorld.CellOrigin(cell) + new Vector3(0.5f, 0f, 0.5f) * size;
        if ((a.health.FeetPosition - target).sqrMagnitude <= 4f * size * size) return true;
        if (!UnityEngine.AI.NavMesh.SamplePosition(a.health.FeetPosition, out var start, size,
                UnityEngine.AI.NavMesh.AllAreas)
            || !UnityEngine.AI.NavMesh.SamplePosition(target, out var end, size * 1.5f, UnityEngine.AI.NavMesh.AllAreas))
            return false;
        var path = new UnityEngine.AI.NavMeshPath();
        return UnityEngine.AI.NavMesh.CalculatePath(start.position, end.position,
                UnityEngine.AI.NavMesh.AllAreas, path)
            && path.status == UnityEngine.AI.NavMeshPathStatus.PathComplete;
    }

    /// <summary>
    /// Claims are checked on every call. A job site is dropped when its block no longer offers a
    /// job, or offers a different one while a profession is set. A home is dropped when its block
    /// is no longer a bed.
    /// </summary>
    void VillagerPois(Actor a)
    {
        MinecraftBlockWorld blocks = GetComponent<MinecraftBlockWorld>();
        if (a.villagerJob != null)
        {
            string claimedJob = VillagerJobFor(blocks.BlockAt(a.villagerJob.Value));
            if (claimedJob == null || a.VillagerProfession != "none" && claimedJob != a.VillagerProfession)
                a.villagerJob = null;
        }
        if (a.villagerHome != null)
        {
            MinecraftPlacedBlock claimedBedPart = blocks.BlockAt(a.villagerHome.Value);
            if (claimedBedPart == null || !MinecraftBlockCatalog.HasTag(claimedBedPart.blockId, "beds"))
                a.villagerHome = null;
        }
        // Searching runs on every 20th call and is skipped when a home is held and no job is
        // wanted.
        if (--a.villagerJobCheck > 0) return;
        a.villagerJobCheck = 20;
        if ((a.villagerJob != null || a.IsBaby || a.VillagerProfession == "nitwit") && a.villagerHome != null) return;
        MinecraftPlacedBlock[] nearby = NearbyVillagePois(a).ToArray();
        // The nearest free, reachable site wins; a villager without a profession accepts any job.
        if (a.villagerJob == null && !a.IsBaby && a.VillagerProfession != "nitwit")
            foreach (MinecraftPlacedBlock b in nearby)
            {
                string job = VillagerJobFor(b);
                if (job != null && (a.VillagerProfession == "none" || a.VillagerProfession == job)
                        && VillagerPoiFree(b.cell, a, false) && VillagerCanReach(a, b.cell))
                { a.villagerJob = b.cell; break; }
            }
        // Only the head part of a bed can be claimed as home.
        if (a.villagerHome == null)
            foreach (MinecraftPlacedBlock b in nearby)
                if (MinecraftBlockCatalog.HasTag(b.blockId, "beds") && b.state.TryGetValue("part", out string part)
                    && part == "head" && VillagerPoiFree(b.cell, a, true)
                    && VillagerCanReach(a, b.cell)) { a.villagerHome = b.cell; break; }
    }

    /// <summary>
    /// A day is 24000 ticks. After more than 12000 ticks, or on a later day than the one stored
    /// (never from day 0), uses are cleared and the restock count resets. Demand falls by maxUses
    /// for each of the two daily restocks not taken.
    /// </summary>
    void VillagerRestock(Actor a)
    {
        PrepareVillagerTrades(a);
        long day = villageTicks / 24000L;
        if (villageTicks > a.VillagerLastRestock + 12000L || a.villagerRestockDay > 0 && day > a.villagerRestockDay)
        {
            int missed = Math.Max(0, 2 - a.VillagerRestocks);
            if (missed > 0) foreach (MinecraftPassiveMobMenu.Offer offer in a.traderOffers)
                { offer.uses = 0; offer.demand -= offer.maxUses * missed; }
            a.VillagerRestocks = 0;
            a.VillagerLastRestock = villageTicks;
        }
        a.villagerRestockDay = day;
        // Restocks only when some offer was used, at most twice a day with 2400 ticks between.
        // Example: maxUses 12 with 12 uses raises demand by 12, while 3 uses lowers it by 6.
        if ((a.VillagerRestocks == 0 || a.VillagerRestocks < 2 && villageTicks > a.VillagerLastRestock + 2400L)
                && a.traderOffers.Any(o => o.uses > 0))
        {
            foreach (MinecraftPassiveMobMenu.Offer offer in a.traderOffers)
            { offer.demand += 2 * offer.uses - offer.maxUses; offer.uses = 0; }
            a.VillagerLastRestock = villageTicks;
            a.VillagerRestocks++;
        }
        UpdateVillagerPrices(a, GetComponent<MinecraftPassiveMobMenu>()?.Actor == a);
    }

    /// <summary>
    /// Bread is worth 3, carrot, potato and beetroot 1, and anything else 0.
    /// </summary>
    static int VillagerNutrition(MinecraftItemStack item)
    {
        return item.id == "minecraft:bread" ? 3
            : item.id == "minecraft:carrot" || item.id == "minecraft:potato"
                || item.id == "minecraft:beetroot" ? 1 : 0;
    }

    /// <summary>
    /// Breeding needs growingAge 0, being awake and stored food plus inventory nutrition of at
    /// least 12; for example, food 6 and two bread.
    /// </summary>
    bool VillagerCanBreed(Actor a)
    {
        return a != null && a.health != null && a.health.IsAvailable && a.growingAge == 0
            && !a.VillagerSleeping && a.VillagerFood + a.villagerInventory.Sum(s => s.count * VillagerNutrition(s)) >= 12;
    }

    /// <summary>
    /// Items are eaten one at a time until food reaches 12, and any overshoot is kept. From 2 with
    /// four bread: 5, 8, 11, 14, leaving 2. The 12 is subtracted regardless, so food goes negative
    /// if the stock runs out first.
    /// </summary>
    void VillagerDigest(Actor a)
    {
        foreach (MinecraftItemStack stock in a.villagerInventory)
        {
            int nutrition = VillagerNutrition(stock);
            while (nutrition > 0 && !stock.IsEmpty && a.VillagerFood < 12)
            {
                stock.count--;
                a.VillagerFood += nutrition;
            }
            if (a.VillagerFood >= 12) break;
        }
        a.VillagerFood -= 12;
    }

    /// <summary>
    /// The range grows by 2 blocks in total on each horizontal axis, one per side. Drops are copied
    /// to an array first because taking from them can change the shared list.
    /// </summary>
    void VillagerPickup(Actor a)
    {
        if (!MinecraftCommandRules.GetBool("mob_griefing")) return;
        float size = motor.unitsPerBlock;
        Bounds range = a.health.BodyBounds;
        range.Expand(new Vector3(2f, 0f, 2f) * size);
        foreach (MinecraftDroppedItem drop in MinecraftDroppedItem.All.ToArray())
        {
            if (drop == null || drop.stack == null || drop.stack.IsEmpty || drop.PickupDelayTicks > 0
                || !range.Intersects(drop.BodyBounds)) continue;
            string id = drop.stack.id;
            bool farmer = a.VillagerProfession == "farmer";
            // Food and wheat are always wanted; seeds are wanted only by farmers.
            if (VillagerNutrition(drop.stack) == 0 && id != "minecraft:wheat"
                && (!farmer || id != "minecraft:wheat_seeds" && id != "minecraft:beetroot_seeds")) continue;
            foreach (MinecraftItemStack stock in a.villagerInventory)
            {
                if (!stock.IsEmpty && !stock.CanStackWith(drop.stack)) continue;
                // Each slot takes what fits beside a matching stack, or a full stack when empty.
                // An empty slot is replaced with the taken stack itself.
                int available = Math.Min(drop.stack.count, drop.stack.MaxStack - (stock.IsEmpty ? 0 : stock.count));
                if (available <= 0) continue;
                MinecraftItemStack taken = drop.Take(available);
                if (taken.IsEmpty) break;
                if (stock.IsEmpty)
                {
                    int i = Array.IndexOf(a.villagerInventory, stock);
                    a.villagerInventory[i] = taken;
                }
                else stock.count += taken.count;
                if (drop == null || drop.stack.IsEmpty) break;
            }
        }
    }

    /// <summary>
    /// Same inventory nutrition total that the breeding check adds to stored food.
    /// </summary>
    static int FoodPoints(Actor a)
    {
        return a.villagerInventory.Sum(s => s.count * VillagerNutrition(s));
    }
}
