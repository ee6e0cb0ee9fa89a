/*
 * Runs shulker bullets as homing projectiles and holds the per-mob rules for simpler mobs: eye
 * heights, zombie-villager curing, husk drowning conversion, infection, melee effects and witch
 * damage reduction. Spawning adds a shot to the shared shulkerShots list, and it moves in
 * axis-aligned legs of 10 to 50 ticks, re-aiming each time a leg ends or is blocked. Each tick
 * TickShulkerShots moves the shot, ray-tests blocks, the player, NPCs, paintings, item frames and
 * end crystals, then deals damage on the nearest hit. RenderShulkerShots interpolates between the
 * previous and current tick positions. ClearShulkerShots and HandleShulkerShotDamage hand back or
 * mark the bullet health objects registered with combat.
 */
using System;
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    /// <summary>
    /// Builds a bullet half a block above the shooter with a 0.3125-block trigger box, a model
    /// lowered 1.5 blocks and full knockback resistance. Nothing spawns once 256 shots exist.
    /// </summary>
    void SpawnShulkerShot(Actor a)
    {
        if (shulkerShots.Count >= 256) return;
        float scale = motor.unitsPerBlock;
        GameObject go = new GameObject("Minecraft shulker bullet");
        go.transform.SetParent(root.transform, false);
        go.transform.position = a.health.transform.position + Vector3.up * 0.5f * scale;
        BoxCollider collider = go.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.size = Vector3.one * 0.3125f * scale;
        MinecraftEntityPose pose = MinecraftEntityModels.Create(go.transform, "shulker_bullet", scale);
        pose.transform.localPosition = Vector3.down * 1.5f * scale;
        MinecraftNpcHealth health = go.AddComponent<MinecraftNpcHealth>();
        health.ConfigureEntity("minecraft:shulker_bullet", "Shulker Bullet", 1f, 0f, 0f, 0, false, false);
        health.knockbackResistance = 1f;
        // Marked as consumed up front so destroying the bullet never counts as a kill that yields
        // experience.
        health.ExperienceConsumed = true;
        combat.RegisterSpawnedNpc(health);
        ShulkerShot shot = new ShulkerShot { pose = pose, health = health, owner = a.health, target = a.mobTarget?.health, player = a.HasPlayerTarget, position = go.transform.position, previous = go.transform.position };
        shulkerShots.Add(shot);
        // The first leg avoids the axis of the face the shulker is attached to. The index is
        // clamped into the six-entry face table.
        SelectShulkerShotDirection(shot, shulkerFaces[Mathf.Clamp(a.ShulkerAttachFace, 0, 5)]);
        // The pitch is 1 plus the difference of two random values times 0.2, so it spans 0.8 to
        // 1.2 and clusters near 1.
        MinecraftAudio.PlayAt("entity.shulker.shoot", go.transform.position, 2, 1f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f);
        MinecraftSculk.Emit(3, go.transform.position, false, false, a.health, true);
    }
    /// <summary>
    /// With a player shot it aims at the player's bounds centre. With a live target it aims at that
    /// target's body centre. Otherwise it aims one block straight down, which turns the next leg
    /// downward.
    /// </summary>
    Vector3 ShulkerShotTarget(ShulkerShot shot)
    {
        if (shot.player) return PlayerBounds().center;
        if (shot.target != null && shot.target.IsAvailable) return shot.target.BodyBounds.center;
        return shot.position - Vector3.up * motor.unitsPerBlock;
    }
    /// <summary>
    /// Picks the next leg. When the target cell's centre is at least 2 blocks away (squared
    /// distance of 4 blocks²), it chooses a face-axis direction and aims one block along it. When
    /// closer, direction stays zero and the shot steers straight at the target.
    /// </summary>
    void SelectShulkerShotDirection(ShulkerShot shot, Vector3Int avoid)
    {
        float scale = motor.unitsPerBlock;
        Vector3Int cell = MinecraftBlockWorld.WorldCell(shot.position);
        Vector3 target = ShulkerShotTarget(shot);
        Vector3Int targetCell = MinecraftBlockWorld.WorldCell(target);
        shot.direction = Vector3Int.zero;
        if ((MinecraftBlockWorld.CellOrigin(targetCell) + Vector3.one * 0.5f * scale - shot.position).sqrMagnitude >= 4f * scale * scale)
        {
            List<Vector3Int> ideal = new List<Vector3Int>();
            foreach (Vector3Int face in shulkerFaces)
            {
                // Any face on the same axis as avoid is skipped, both the face itself and its
                // opposite, so a re-aim always turns onto a perpendicular axis.
                if ((avoid.x != 0 && face.x != 0) || (avoid.y != 0 && face.y != 0) || (avoid.z != 0 && face.z != 0)) continue;
                Vector3Int delta = targetCell - cell;
                // A positive dot product with the cell offset keeps only faces that move toward
                // the target. For example, delta (3,0,-2) allows +x and -z.
                if (face.x * delta.x + face.y * delta.y + face.z * delta.z <= 0) continue;
                if (MinecraftLargeFireball.RaycastSolid(motor, new Ray(shot.position, face), scale, out _)) continue;
                ideal.Add(face);
            }
            // If no face is open and useful, up to six random faces are tried. If every one is
            // blocked within a block, the last one drawn is kept anyway.
            if (ideal.Count > 0) shot.direction = ideal[UnityEngine.Random.Range(0, ideal.Count)];
            else
            {
                for (int attempt = 0; attempt < 6; ++attempt)
                {
                    shot.direction = shulkerFaces[UnityEngine.Random.Range(0, 6)];
                    if (!MinecraftLargeFireball.RaycastSolid(motor, new Ray(shot.position, shot.direction), scale, out _)) break;
                }
            }
            target = shot.position + (Vector3)shot.direction * scale;
        }
        // The desired velocity starts at 0.15 blocks per tick. The leg length is drawn from 10,
        // 20, 30, 40 or 50 ticks.
        shot.desired = (target - shot.position).normalized * 0.15f;
        shot.steps = 10 + UnityEngine.Random.Range(0, 5) * 10;
    }
    /// <summary>
    /// Returns false for other entity ids and for bullets not in the list. A hit bullet is only
    /// flagged and hidden here; the next TickShulkerShots call unregisters and destroys it. The
    /// removed flag makes repeated hits in one tick do nothing.
    /// </summary>
    public bool HandleShulkerShotDamage(MinecraftNpcHealth health)
    {
        if (health.EntityId != "minecraft:shulker_bullet") return false;
        for (int index = 0; index < shulkerShots.Count; ++index)
        {
            if (shulkerShots[index].health != health) continue;
            ShulkerShot shot = shulkerShots[index];
            if (shot.removed) return true;
            shot.removed = true;
            MinecraftAudio.PlayAt("entity.shulker_bullet.hurt", shot.position, 1);
            GetComponent<MinecraftVisualEffects>()?.Emit(shot.position, "critical_hit", 15);
            MinecraftSculk.Emit(7, shot.position, false, false, null, false);
            health.gameObject.SetActive(false);
            return true;
        }
        return false;
    }
    void TickShulkerShots()
    {
        // Iterates backwards so RemoveAt does not skip the next shot.
        for (int index = shulkerShots.Count - 1; index >= 0; --index)
        {
            ShulkerShot shot = shulkerShots[index];
            float scale = motor.unitsPerBlock;
            // Short-circuiting means age only advances when the earlier checks pass. A shot
            // expires after 1200 ticks or below y = -128 blocks, and every shot is culled on
            // Peaceful.
            if (shot.removed || shot.health == null || shot.health.IsDead || ++shot.age > 1200 || shot.position.y < -128f * scale || stats.difficulty == MinecraftPlayerStats.Difficulty.Peaceful)
            {
                if (shot.health != null) { combat.UnregisterSpawnedNpc(shot.health); Destroy(shot.health.gameObject); }
                shulkerShots.RemoveAt(index);
                continue;
            }
            shot.previous = shot.position;
            // A player-aimed shot keeps homing only while the player is alive and not spectating.
            bool hasTarget = shot.player ? !stats.IsDead && !manager.isSpectator : shot.target != null && shot.target.IsAvailable;
            if (hasTarget)
            {
                // Each component of the desired velocity grows 2.5% per tick, clamped to ±1 block
                // per tick. Starting from 0.15, it takes about 77 ticks to reach the clamp.
                // Velocity closes 20% of its gap to that each tick.
                shot.desired = new Vector3(Mathf.Clamp(shot.desired.x * 1.025f, -1, 1), Mathf.Clamp(shot.desired.y * 1.025f, -1, 1), Mathf.Clamp(shot.desired.z * 1.025f, -1, 1));
                shot.velocity += (shot.desired - shot.velocity) * 0.2f;
            }
            else shot.velocity.y -= 0.04f;
            Vector3 delta = shot.velocity * scale;
            float distance = delta.magnitude;
            bool impact = false, player = false;
            MinecraftNpcHealth npc = null;
            MinecraftPaintings paintings = GetComponent<MinecraftPaintings>();
            MinecraftPaintings.Painting painting = null;
            MinecraftItemFrames frames = GetComponent<MinecraftItemFrames>();
            MinecraftItemFrames.Frame frame = null;
            MinecraftEndCrystals crystals = GetComponent<MinecraftEndCrystals>();
            MinecraftEndCrystals.Crystal crystal = null;
            // A near-zero move is skipped to avoid normalising a zero vector, so a stationary shot
            // cannot hit anything.
            if (distance > 0.0000001f)
            {
                Ray ray = new Ray(shot.position, delta / distance);
                float hitDistance = distance;
                // hitDistance starts at the full move and only shrinks, so each later test can
                // only win with a closer hit.
                if (MinecraftLargeFireball.RaycastSolid(motor, ray, distance, out RaycastHit hit)) { impact = true; hitDistance = hit.distance; }
                if (!manager.isSpectator && !manager.isCreative)
                {
                    Bounds bounds = PlayerBounds(); bounds.Expand(0.6f * scale); float d;
                    // The player box grows by 0.6 blocks on every side, making the bullet easier
                    // to land. Creative and spectator players are never hit.
                    if (bounds.IntersectRay(ray, out d) && d < hitDistance) { hitDistance = d; impact = true; player = true; }
                }
                foreach (MinecraftNpcHealth candidate in MinecraftNpcHealth.All)
                {
                    // The bullet never hits itself, its owner, unavailable entities or vexes.
                    if (candidate == null || candidate == shot.health || candidate == shot.owner || !candidate.IsAvailable || candidate.EntityId == "minecraft:vex") continue;
                    Bounds bounds = candidate.HitBounds; bounds.Expand(0.6f * scale); float d;
                    if (bounds.IntersectRay(ray, out d) && d < hitDistance) { hitDistance = d; impact = true; player = false; npc = candidate; }
                }
                // Paintings, then frames, then crystals are searched only up to the current
                // nearest distance. Any of them found replaces every earlier candidate, and the
                // shot stops at the chosen hit point.
                float paintingDistance = hitDistance;
                painting = paintings?.FindProjectileTarget(ray, hitDistance, out paintingDistance);
                if (painting != null) { hitDistance = paintingDistance; impact = true; player = false; npc = null; }
                float frameDistance = hitDistance;
                frame = frames?.FindProjectileTarget(ray, hitDistance, out frameDistance);
                if (frame != null) { hitDistance = frameDistance; painting = null; impact = true; player = false; npc = null; }
                float crystalDistance = hitDistance;
                crystal = crystals?.FindProjectileTarget(ray, hitDistance, out crystalDistance);
                if (crystal != null) { hitDistance = crystalDistance; frame = null; painting = null; impact = true; player = false; npc = null; }
                shot.position = ray.GetPoint(hitDistance);
            }
            // A breeze turns the hit into a deflection: velocity reverses at half speed and the
            // shot keeps flying. lastDeflectedBy stops the same breeze from flipping the shot back
            // every tick while it still overlaps.
            if (impact && npc != null && npc.EntityId == "minecraft:breeze")
            {
                if (shot.lastDeflectedBy != npc)
                {
                    shot.lastDeflectedBy = npc;
                    shot.velocity *= -0.5f;
                    MinecraftAudio.PlayAt("entity.breeze.deflect", shot.position, 1);
                }
                impact = false;
            }
            if (impact)
            {
                // Only one target is damaged, in the order crystal, frame, painting, player, NPC,
                // with a block hit last. The owner flag passed to frames and paintings is just
                // whether an owner exists.
                if (crystal != null) crystals.DamageCrystal(crystal, false, shot.owner, false, false);
                else if (frame != null) frames.DamageFrame(frame, false, shot.owner != null);
                else if (painting != null) paintings.DamagePainting(painting, false, shot.owner != null);
                else if (player)
                {
                    MinecraftDeathMessageContext.Record("minecraft:mob_projectile", shot.owner != null ? shot.owner.DisplayName : null, "Shulker Bullet");
                    // Levitation for 200 ticks is given only when the damage call returns true.
                    if (stats.DamageByType(4, "minecraft:mob_projectile", shot.previous, true))
                        GetComponent<MinecraftPlayerEffects>().Give("levitation", 200, 0, false);
                }
                else if (npc != null)
                {
                    if (npc.DamageByType(4, shot.previous, "minecraft:mob_projectile", false, shot.owner, 0f)) { npc.GiveEffect("levitation", 200, 0, false); ShulkerReproduce(npc); }
                }
                else
                {
                    MinecraftAudio.PlayAt("entity.shulker_bullet.hit", shot.position);
                    for (int i = 0; i < 2; ++i) MinecraftVisualEffects.SourceParticle("explosion", shot.position + UnityEngine.Random.insideUnitSphere * 0.2f * scale, Vector3.zero);
                }
                // Every impact ends the shot here, in the same tick as the hit.
                MinecraftSculk.Emit(7, shot.position, false, false, shot.owner, true);
                combat.UnregisterSpawnedNpc(shot.health);
                Destroy(shot.health.gameObject);
                shulkerShots.RemoveAt(index);
            }
            else
            {
                // The health object carries the collider, so it follows the logical position each
                // tick. The trail particle is drawn at the position from the start of the tick.
                shot.health.transform.position = shot.position;
                MinecraftVisualEffects.SourceParticle("end_rod", shot.previous + Vector3.up * 0.15f * scale, Vector3.zero);
                if (hasTarget)
                {
                    Vector3Int targetCell = MinecraftBlockWorld.WorldCell(ShulkerShotTarget(shot)), cell = MinecraftBlockWorld.WorldCell(shot.position);
                    // A new leg is chosen when the step budget runs out, when the current heading
                    // is blocked within a block, or when the shot reaches the target's cell
                    // coordinate on the axis it travels. The current direction is passed as avoid,
                    // forcing a perpendicular turn.
                    if (--shot.steps <= 0 || (shot.direction != Vector3Int.zero && (MinecraftLargeFireball.RaycastSolid(motor, new Ray(shot.position, shot.direction), scale, out _) || (shot.direction.x != 0 && cell.x == targetCell.x) || (shot.direction.y != 0 && cell.y == targetCell.y) || (shot.direction.z != 0 && cell.z == targetCell.z)))) SelectShulkerShotDirection(shot, shot.direction);
                }
            }
        }
    }
    /// <summary>
    /// alpha blends from the previous to the current tick position. The 1.5-block drop matches the
    /// model offset set at spawn.
    /// </summary>
    void RenderShulkerShots(float alpha)
    {
        foreach (ShulkerShot shot in shulkerShots)
        {
            if (shot.health == null || shot.pose == null) continue;
            shot.pose.transform.position = Vector3.Lerp(shot.previous, shot.position, alpha) - Vector3.up * 1.5f * motor.unitsPerBlock;
            // age was already advanced in the tick, so subtracting 1 and adding alpha gives a
            // smooth time value for the tumbling rotation.
            float age = shot.age - 1 + alpha;
            shot.pose.transform.rotation = Quaternion.Euler(Mathf.Cos(age * 0.2f) * 180f, Mathf.Sin(age * 0.1f) * 180f, Mathf.Sin(age * 0.15f) * 360f);
        }
    }
    /// <summary>
    /// Unlike the tick path, this tolerates a null combat reference and empties the whole list at
    /// once.
    /// </summary>
    void ClearShulkerShots() { foreach (ShulkerShot shot in shulkerShots) if (shot.health != null) { combat?.UnregisterSpawnedNpc(shot.health); Destroy(shot.health.gameObject); } shulkerShots.Clear(); }
    /// <summary>
    /// Used by AfterSimpleMobMelee to decide which attackers can infect villagers.
    /// </summary>
    public static bool IsZombieFamily(string id) => id == "minecraft:zombified_piglin" || id == "minecraft:drowned" || id == "minecraft:zombie" || id == "minecraft:zombie_villager" || id == "minecraft:husk";
    public static bool IsSkeletonFamily(string id) => id == "minecraft:parched" || id == "minecraft:bogged" || id == "minecraft:skeleton" || id == "minecraft:stray";
    public static bool IsSpider(string id) => id == "minecraft:spider" || id == "minecraft:cave_spider";
    /// <summary>
    /// Returns eye height in blocks; callers multiply by unitsPerBlock. A sleeping villager check
    /// comes first and overrides every species value. Unlisted ids fall back to 85% of Height.
    /// </summary>
    public static float SimpleMobEyeHeight(Actor a)
    {
        if (a.VillagerSleeping) return 0.2f;
        // Camel: sitting baby 0.41, sitting adult 0.845, standing baby 1.38, standing adult 2.275.
        if (IsCamel(a.definition.id)) return a.camelSitting ? a.IsBaby ? 0.41f : 0.845f : a.IsBaby ? 1.38f : 2.275f;
        // A baby equine is 1.52 times 0.5 when IsChestedAnimal is true (0.76), else times 0.7
        // (1.064). Adult donkeys use 1.425.
        if (IsEquine(a.definition.id)) return a.IsBaby ? 1.52f * (IsChestedAnimal(a.definition.id) ? 0.5f : 0.7f) : a.definition.id == "minecraft:donkey" ? 1.425f : 1.52f;
        if (a.definition.id == "minecraft:strider") return a.IsBaby ? 0.4375f : 1.445f;
        // Eye_height_nautilus: Height * 0.5.  Doc: https://minecraft.wiki/w/Nautilus
        if (IsNautilus(a.definition.id)) return a.Height * 0.5f;
        if (a.definition.id == "minecraft:axolotl") return a.IsBaby ? 0.13755f : 0.2751f;
        // Eye_height_baby: 0.195; Eye_height_adult: 0.3.  Doc: https://minecraft.wiki/w/Dolphin
        if (a.definition.id == "minecraft:dolphin") return a.IsBaby ? 0.195f : 0.3f;
        // Eye_height: 0.195.  Doc: https://minecraft.wiki/w/Tadpole
        if (a.definition.id == "minecraft:tadpole") return 0.195f;
        if (a.definition.id == "minecraft:frog") return 0.425f;
        if (a.definition.id == "minecraft:turtle") return a.IsBaby ? 0.102f : 0.34f;
        // The fish base height is scaled by aquaticScale, so a cod at scale 2 has its eyes at
        // 0.39.
        if (IsFish(a.definition.id)) return (a.definition.id == "minecraft:cod" ? 0.195f : a.definition.id == "minecraft:pufferfish" ? 0.455f : 0.26f) * a.aquaticScale;
        if (IsSquid(a.definition.id)) return a.IsBaby ? 0.37f : 0.4f;
        // Eye_height_guardian: Height * 0.5.  Doc: https://minecraft.wiki/w/Guardian
        if (IsGuardian(a.definition.id)) return a.Height * 0.5f;
        if (a.definition.id == "minecraft:wolf") return a.IsBaby ? 0.34375f : 0.68f;
        if (a.definition.id == "minecraft:cat") return a.IsBaby ? 0.34375f : 0.35f;
        if (a.definition.id == "minecraft:ocelot") return a.IsBaby ? 0.34375f : 0.595f;
        if (a.definition.id == "minecraft:rabbit") return a.IsBaby ? 0.39f : 0.59f;
        if (IsHoglin(a.definition.id)) return a.IsBaby ? 0.625f : 1.19f;
        switch (a.definition.id)
        {
            case "minecraft:creaking": return 2.3f;
            case "minecraft:copper_golem": return 0.8125f;
            case "minecraft:sulfur_cube": return a.IsBaby ? 0.175f : 0.35f;
            // Slimes and magma cubes scale with CubeSize, so size 4 gives 1.3 blocks.
            case "minecraft:slime": case "minecraft:magma_cube": return 0.325f * a.CubeSize;
            case "minecraft:snow_golem": return 1.7f;
            case "minecraft:wither_skeleton": return 2.1f;
            case "minecraft:cow": case "minecraft:mooshroom": return a.IsBaby ? 0.665f : 1.3f;
            case "minecraft:sheep": return a.IsBaby ? 0.65625f : 1.235f;
            case "minecraft:chicken": return a.IsBaby ? 0.28125f : 0.644f;
            case "minecraft:pig": return a.IsBaby ? 0.40625f : 0.765f;
            case "minecraft:goat": return a.IsBaby ? 0.59375f : 1.105f;
            case "minecraft:llama": case "minecraft:trader_llama": return a.IsBaby ? 0.88825f : 1.7765f;
            case "minecraft:villager": return a.IsBaby ? 0.63f : 1.62f;
            case "minecraft:wandering_trader": return 1.62f;
            case "minecraft:ghast": return 2.6f;
            case "minecraft:happy_ghast": return a.IsBaby ? 0.46875f : 2.6f;
            case "minecraft:enderman": return 2.55f;
            case "minecraft:piglin": case "minecraft:piglin_brute": case "minecraft:zombified_piglin": case "minecraft:drowned": case "minecraft:zombie": return a.IsBaby ? 0.775f : 1.74f;
            case "minecraft:skeleton": case "minecraft:parched": case "minecraft:bogged": return 1.74f;
            case "minecraft:bat": return 0.45f;
            case "minecraft:vex": return 0.51875f;
            case "minecraft:phantom": return 0.175f * a.aquaticScale;
            case "minecraft:silverfish": return 0.13f;
            case "minecraft:witch": return 1.62f;
            case "minecraft:husk": return a.IsBaby ? 0.825f : 1.74f;
            case "minecraft:zombie_villager": return a.IsBaby ? 0.67f : 1.74f;
            case "minecraft:spider": return 0.65f;
            case "minecraft:cave_spider": return 0.45f;
            case "minecraft:stray": return 1.74f;
            case "minecraft:endermite": return 0.13f;
            default: return a.Height * 0.85f;
        }
    }
    /// <summary>
    /// Sets spider-family arthropod status and a random zombie-villager profession, which may be
    /// "none". It also sets the witch drink, witch attack, curing and husk conversion timers to -1,
    /// meaning idle.
    /// </summary>
    void InitializeSimpleMob(Actor a)
    {
        if (IsSpider(a.definition.id)) a.health.arthropod = true;
        if (a.definition.id == "minecraft:zombie_villager")
        {
            string[] variants = { "none", "armorer", "butcher", "cartographer", "cleric", "farmer", "fisherman", "fletcher", "leatherworker", "librarian", "mason", "nitwit", "shepherd", "toolsmith", "weaponsmith" };
            a.VillagerProfession = variants[UnityEngine.Random.Range(0, variants.Length)];
        }
        // TickSimpleMob treats a negative curing or conversion timer as not running.
        a.witchDrinkTicks = a.witchAttackTicks = a.curingTicks = a.huskConversionTicks = -1;
    }
    /// <summary>
    /// Returns true when the mob converted or a witch or spider tick ran. Conversions are checked
    /// before the mounted test, so they still happen while mounted.
    /// </summary>
    bool TickSimpleMob(Actor a)
    {
        string id = a.definition.id;
        int value;
        // Curing counts down by CuringProgress each tick, usually 1, and converts to a villager
        // once the timer reaches zero.
        if (id == "minecraft:zombie_villager" && a.curingTicks >= 0 && (a.curingTicks = value = a.curingTicks - CuringProgress(a)) <= 0) { ConvertSimpleMob(a, "minecraft:villager", true); return true; }
        if (id == "minecraft:husk")
        {
            if (EyeInWater(a))
            {
                // After 600 wet ticks a 300-tick countdown starts. The husk becomes a zombie on
                // the decrement that takes it below zero, the 301st tick. Leaving the water resets
                // both counters.
                if (a.huskConversionTicks >= 0) { if (--a.huskConversionTicks < 0) { ConvertSimpleMob(a, "minecraft:zombie", false); return true; } }
                else if (++a.huskWetTicks >= 600) a.huskConversionTicks = 300;
            }
            else { a.huskWetTicks = -1; a.huskConversionTicks = -1; }
        }
        if (a.health.IsMounted) return false;
        if (id == "minecraft:witch") { TickWitch(a); return true; }
        if (IsSpider(id)) { TickSpider(a); return true; }
        return false;
    }
    /// <summary>
    /// Samples fluid in a tiny 0.002-unit box at eye level, so only the eye position decides.
    /// </summary>
    bool EyeInWater(Actor a)
    {
        float eyeScale = SimpleMobEyeHeight(a);
        Vector3 eye = a.health.FeetPosition + Vector3.up * eyeScale * motor.unitsPerBlock;
        Bounds testAabb = new Bounds(eye, Vector3.one * 0.002f);
        return SampleMobFluid(testAabb).kind == "water";
    }
    /// <summary>
    /// Any golden apple used on a zombie villager returns true and so counts as handled. The apple
    /// is consumed and curing starts only while weakness has a non-negative amplifier.
    /// </summary>
    bool TryUseSimpleMob(Actor a, int slot)
    {
        if (a.definition.id != "minecraft:zombie_villager")
        {
            return false;
        }
        MinecraftItemStack held = inventory.GetSlot(slot);
        if (held == null || held.IsEmpty || held.id != "minecraft:golden_apple")
        {
            return false;
        }
        if (a.health.Amplifier("weakness") >= 0)
        {
            if (!manager.isCreative)
            {
                inventory.Remove(slot, 1);
            }
            // Random.Range with ints excludes its maximum, so curing lasts 3600 to 6000 ticks, and
            // strength lasts the same time.
            a.curingTicks = UnityEngine.Random.Range(3600, 6001);
            a.health.ClearEffects("weakness");
            a.health.GiveEffect("strength", a.curingTicks, 0, false);
            MinecraftAudio.PlayAt("entity.zombie_villager.cure", a.health.FeetPosition, 1f + UnityEngine.Random.value, 0.3f + UnityEngine.Random.value * 0.7f);
            motor.TriggerSwing();
        }
        return true;
    }
    /// <summary>
    /// Returns 1 on 99% of ticks. On the remaining 1% it scans an 8-block cube around the mob's
    /// feet for up to 14 iron bars or beds, and each one found adds 1 with 30% chance. The result
    /// is at most 15.
    /// </summary>
    int CuringProgress(Actor a)
    {
        int progress = 1;
        if (UnityEngine.Random.value >= 0.01f)
        {
            return progress;
        }
        DVec p = motor.ToBlocks(a.health.FeetPosition);
        MinecraftBlockWorld blocks = GetComponent<MinecraftBlockWorld>();
        for (int step = 0, x = (int)p.x - 4; x < (int)p.x + 4 && step < 14; ++x)
            for (int y = (int)p.y - 4; y < (int)p.y + 4 && step < 14; ++y)
                for (int z = (int)p.z - 4; z < (int)p.z + 4 && step < 14; ++z)
                {
                    MinecraftPlacedBlock block = blocks.BlockAt(new Vector3Int(x, y, z));
                    if (block == null || (block.blockId != "minecraft:iron_bars" && !MinecraftBlockCatalog.HasTag(block.blockId, "beds")))
                    {
                        continue;
                    }
                    ++step;
                    if (UnityEngine.Random.value < 0.3f)
                    {
                        ++progress;
                    }
                }
        return progress;
    }
    /// <summary>
    /// Summons the replacement at the original's feet and copies baby state, villager data,
    /// rotation, name and persistence. Returns null without touching the original if summoning or
    /// actor lookup fails.
    /// </summary>
    Actor ConvertSimpleMob(Actor original, string id, bool cured = false)
    {
        GameObject go = Summon(id, original.health.FeetPosition, false);
        if (go == null)
        {
            return null;
        }
        Actor result = FindActor(go.GetComponent<MinecraftNpcHealth>());
        if (result == null)
        {
            return null;
        }
        SetBaby(result, original.IsBaby);
        result.VillagerType = original.VillagerType;
        result.VillagerProfession = original.VillagerProfession;
        result.VillagerLevel = original.VillagerLevel;
        CopyVillagerData(original, result, cured);
        result.health.transform.rotation = original.health.transform.rotation;
        result.health.SetCustomName(original.health.CustomName, original.health.CustomNameVisible);
        result.health.PersistenceRequired = original.health.PersistenceRequired;
        if (cured)
        {
            result.health.GiveEffect("nausea", 200, 0, false);
            MinecraftAudio.PlayAt("entity.zombie_villager.converted", result.health.FeetPosition);
        }
        else if (original.definition.id == "minecraft:husk")
        {
            MinecraftAudio.PlayAt("entity.husk.converted_to_zombie", result.health.FeetPosition);
        }
        // Flagged before Remove so the replaced mob drops no loot or experience.
        original.lootDropped = true;
        original.health.ExperienceConsumed = true;
        Remove(original.health);
        return result;
    }
    /// <summary>
    /// A null victim means the player was hit.
    /// </summary>
    public void AfterSimpleMobMelee(Actor a, MinecraftNpcHealth victim = null)
    {
        if (a == null)
        {
            return;
        }
        string effect = null;
        int duration = 0;
        if (a.definition.id == "minecraft:cave_spider")
        {
            effect = "poison";
            // Cave spider poison lasts 300 ticks on Hard and 140 on Normal. Any other difficulty
            // gives 0, so no effect is applied.
            duration = stats.difficulty == MinecraftPlayerStats.Difficulty.Hard ? 300 : stats.difficulty == MinecraftPlayerStats.Difficulty.Normal ? 140 : 0;
        }
        else if (a.definition.id == "minecraft:husk")
        {
            effect = "hunger";
            // The regional difficulty is truncated to an integer. For example, 1.53 becomes 1 and
            // gives 140 ticks of hunger, and below 1 gives none.
            duration = 140 * (int)SchoolRegionalDifficulty();
        }
        if (effect != null && duration > 0)
        {
            if (victim == null)
            {
                GetComponent<MinecraftPlayerEffects>().Give(effect, duration, 0, false);
            }
            else if (!victim.IsDead)
            {
                victim.GiveEffect(effect, duration, 0, false);
            }
        }
        // A villager killed by a zombie-family mob is converted always on Hard and with 50% chance
        // on Normal.
        if (victim != null && victim.IsDead && victim.EntityId == "minecraft:villager" && IsZombieFamily(a.definition.id) && (stats.difficulty == MinecraftPlayerStats.Difficulty.Hard || (stats.difficulty == MinecraftPlayerStats.Difficulty.Normal && UnityEngine.Random.Range(0, 2) != 0)))
        {
            Actor victimActor = FindActor(victim);
            if (victimActor != null)
            {
                Actor zombie = ConvertSimpleMob(victimActor, "minecraft:zombie_villager", false);
                if (zombie != null) MinecraftAudio.PlayAt("entity.zombie.infect", zombie.health.FeetPosition);
            }
        }
    }
    /// <summary>
    /// Mode 0 returns 0. Otherwise the value is mode × (0.75 + time + moon). time rises from 0 to
    /// 0.25 between 72000 and 1512000 ticks. moon rises with ticks up to 3600000, capped at 1 in
    /// mode 3, 0.75 otherwise, and halved in mode 1. For example, mode 2 at 72000 ticks gives 2 ×
    /// (0.75 + 0 + 0.015) = 1.53.
    /// </summary>
    float SchoolRegionalDifficulty()
    {
        int mode = (int)stats.difficulty;
        if (mode == 0) return 0f;
        float ticks = motor.Simulation != null ? motor.Simulation.ticks : 0;
        float time = Mathf.Clamp01((ticks - 72000f) / 1440000f) * 0.25f;
        float moon = Mathf.Clamp01(ticks / 3600000f) * (mode == 3 ? 1f : 0.75f);
        if (mode == 1) moon *= 0.5f;
        return mode * (0.75f + time + moon);
    }
    /// <summary>
    /// Only witches are filtered: they take no damage from themselves, and magic, indirect magic,
    /// sonic boom and thorns damage drops to 15%, so 10 becomes 1.5.
    /// </summary>
    public float FilterSimpleMobDamage(MinecraftNpcHealth victim, float amount, string type, MinecraftNpcHealth attacker)
    {
        if (victim == null || victim.EntityId != "minecraft:witch")
        {
            return amount;
        }
        if (attacker == victim)
        {
            return 0f;
        }
        // A null type is treated as generic before normalising, so the comparisons see full ids.
        type = MinecraftItemRegistry.NormalizeId(type ?? "generic");
        return type == "minecraft:magic" || type == "minecraft:indirect_magic" || type == "minecraft:sonic_boom" || type == "minecraft:thorns" ? amount * 0.15f : amount;
    }
}
