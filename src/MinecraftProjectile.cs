/*
 * Flies thrown items, arrows, tridents, wind charges and firework rockets one step per Tick,
 * keeping position and velocity in block units and converting to world space through the shooter's
 * controller. Spawn builds the GameObject, sets the launch state and registers it for commands.
 * Each Tick applies discard rules, then either the firework path, the loyalty return, the
 * stuck-pickup wait, or a raycast step. The raycast step resolves fireballs, paintings, item
 * frames, end crystals, NPCs, the player and blocks in distance order. LateUpdate blends between
 * the position before and after the last Tick. Static helpers for potions, wind bursts and
 * wind-charge deflection are shared with other callers, and a static list holds live wind charges
 * for those lookups.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

/// <summary>Thrown items, arrows, tridents, wind charges and firework rockets in flight.</summary>
public class MinecraftProjectile : MonoBehaviour
{
    /// <summary>
    /// Frequency values passed to MinecraftSculk.Emit: shooting, landing, door closing and opening,
    /// and blasts (rocket explosions and wind bursts).
    /// </summary>
    const int ShootFrequency = 3;
    const int LandFrequency = 2;
    const int CloseFrequency = 9;
    const int OpenFrequency = 10;
    const int BlastFrequency = 15;

    /// <summary>
    /// The shooter's combat component; almost every service this class uses (stats, paintings,
    /// frames, crystals, fluids, block world) is fetched from its GameObject.
    /// </summary>
    MinecraftCombat owner;
    /// <summary>
    /// Supplies ToBlocks and ToWorld unit conversion, unitsPerBlock, RenderAlpha and the player's
    /// physics Simulation.
    /// </summary>
    MinecraftPlayerController motor;
    MinecraftInventory inventory;
    MinecraftItemStack weapon;
    MinecraftItemStack pickupStack;
    string itemId;
    /// <summary>
    /// Current position and per-tick velocity, both in blocks; Tick moves position by velocity or
    /// stops it at the first thing it hits.
    /// </summary>
    DVec position;
    DVec velocity;
    /// <summary>
    /// World-space position at the start of the latest Tick; LateUpdate interpolates from it, and
    /// PearlLanding falls back to it when no face was hit.
    /// </summary>
    Vector3 oldPosition;
    /// <summary>
    /// Targets a piercing arrow has already passed through, kept so later rays skip them;
    /// PiercedEntityCount sums the four sets to enforce the piercing limit.
    /// </summary>
    readonly HashSet<MinecraftNpcHealth> pierced = new HashSet<MinecraftNpcHealth>();
    readonly HashSet<int> piercedPaintings = new HashSet<int>();
    readonly HashSet<int> piercedFrames = new HashSet<int>();
    readonly HashSet<int> piercedCrystals = new HashSet<int>();
    bool critical;
    bool collectible;
    /// <summary>
    /// Set when an arrow or trident lodges or slows to nearly nothing; a stopped projectile no
    /// longer moves and only waits for pickup or expiry.
    /// </summary>
    bool stopped;
    /// <summary>
    /// Set when a trident hits something; it then ignores all further targets and, with loyalty,
    /// starts flying back.
    /// </summary>
    bool dealtDamage;
    /// <summary>
    /// Guards Discard so the GameObject is destroyed once, and makes Tick and the wind-charge
    /// lookups ignore this instance afterwards.
    /// </summary>
    bool discarded;
    /// <summary>
    /// True for shots not fired by the player, including wind charges deflected by a non-player;
    /// such shots may hit the player and take dispenserOrigin as damage origin.
    /// </summary>
    bool dispenser;
    /// <summary>
    /// A wind charge fired by a breeze: it gets a larger burst, its own command id and sound, and
    /// can be deflected at any age.
    /// </summary>
    bool breezeWind;
    Vector3 dispenserOrigin;
    MinecraftNpcHealth npcOwner;
    /// <summary>
    /// The breeze that last reversed this projectile; a breeze only reverses it once, and a
    /// deflected shot may also strike the player.
    /// </summary>
    MinecraftNpcHealth lastDeflectedBy;
    /// <summary>
    /// Ticks since spawn; it drives the growing hit margin, the firework lifetime and the spin of
    /// wind charges.
    /// </summary>
    int age;
    /// <summary>
    /// Ticks spent stopped; pickup is allowed after 5 and the projectile is removed at 1200.
    /// </summary>
    int stuckTicks;
    int loyalty;
    int piercing;
    Material material;

    /// <summary>
    /// Position damage is reported from: the NPC shooter's feet, else the dispenser origin, else
    /// the player's current position.
    /// </summary>
    Vector3 DamageOrigin => npcOwner != null ? npcOwner.FeetPosition : dispenser ? dispenserOrigin : owner.transform.position;
    int PiercedEntityCount => pierced.Count + piercedPaintings.Count + piercedFrames.Count + piercedCrystals.Count;
    bool IsTrident => itemId == "minecraft:trident";
    bool IsArrow => itemId == "minecraft:arrow" || itemId == "minecraft:tipped_arrow" ||
        itemId == "minecraft:spectral_arrow";
    bool IsPotion => itemId == "minecraft:splash_potion" || itemId == "minecraft:lingering_potion";
    bool IsWind => itemId == "minecraft:wind_charge";
    bool IsFirework => itemId == "minecraft:firework_rocket";
    /// <summary>
    /// Everything that is not an arrow, trident, wind charge or rocket, which covers ender pearls,
    /// potions, experience bottles and snowballs.
    /// </summary>
    bool IsThrown => !IsArrow && !IsTrident && !IsWind && !IsFirework;
    /// <summary>
    /// Written by TickFirework after collision resolution; while set, a ground rocket stops growing
    /// its horizontal speed.
    /// </summary>
    bool HorizontalCollision;
    int fireworkLifetime;
    /// <summary>
    /// False only for rockets from SpawnGroundFirework; those get the accelerating flight and no
    /// extra visual rotation.
    /// </summary>
    bool fireworkAngled = true;
    /// <summary>
    /// Reused buffer for the block shapes a rocket may collide with during one tick.
    /// </summary>
    List<DBox> rocketShapes = new List<DBox>();
    List<MinecraftFireworkBurst.Explosion> fireworks;
    Transform projectileVisual;
    Transform windOuter;
    Transform windCore;
    readonly List<Mesh> visualMeshes = new List<Mesh>();
    readonly List<Material> visualMaterials = new List<Material>();
    /// <summary>
    /// Live wind charges, added in Spawn and removed in OnDestroy, so melee swings and other
    /// projectiles can find and redirect them.
    /// </summary>
    static readonly List<MinecraftProjectile> redirectable = new List<MinecraftProjectile>();

    /// <summary>
    /// Creates a projectile shot along aim at speed blocks per tick; payload overrides what is
    /// picked up or applied, uncertainty scales the random spread, and npcOwner marks a mob as the
    /// shooter.
    /// </summary>
    public static MinecraftProjectile Spawn(MinecraftCombat owner, MinecraftItemStack weapon, string itemId, Ray aim, float speed,
        bool critical, bool collectible, MinecraftItemStack payload = null, bool dispenser = false,
        float uncertainty = 1f, MinecraftNpcHealth npcOwner = null)
    {
        // The object is named after the part of the id after the colon; an id without a colon
        // gives IndexOf -1 and keeps the whole id.
        GameObject go = new GameObject("Minecraft " + itemId.Substring(itemId.IndexOf(':') + 1));
        MinecraftProjectile p = go.AddComponent<MinecraftProjectile>();
        p.owner = owner;
        p.motor = owner.GetComponent<MinecraftPlayerController>();
        p.inventory = owner.GetComponent<MinecraftInventory>();
        p.dispenser = dispenser;
        p.dispenserOrigin = aim.origin;
        p.npcOwner = npcOwner;
        p.breezeWind = itemId == "minecraft:wind_charge" && npcOwner != null && npcOwner.EntityId == "minecraft:breeze";
        p.weapon = weapon.Clone();
        p.itemId = itemId;
        p.critical = critical;
        p.collectible = collectible;
        // The pickup stack is the payload when given, the trident itself for tridents, or a fresh
        // stack of the item; its count is forced to 1 so collecting returns a single item.
        p.pickupStack = payload != null ? payload.Clone()
            : itemId == "minecraft:trident" ? weapon.Clone() : new MinecraftItemStack(itemId);
        p.pickupStack.count = 1;
        // Player shots start 0.1 blocks below the aim origin; dispenser shots and wind charges
        // start exactly at it.
        p.position = p.motor.ToBlocks(aim.origin - Vector3.up * ((dispenser || p.IsWind) ? 0f : 0.1f) * p.motor.unitsPerBlock);
        Vector3 direction = aim.direction.normalized;
        // Each axis of the unit aim direction gets an independent random offset before scaling; at
        // speed 3 and uncertainty 1 an axis moves by at most 0.0172275 * 3, about 0.052 blocks per
        // tick.
        p.velocity = new DVec(direction.x + Triangle() * uncertainty, direction.y + Triangle() * uncertainty,
            direction.z + Triangle() * uncertainty) * speed;
        // Player shots inherit the player's last movement; the vertical part is dropped while the
        // player stands on the ground.
        if (!dispenser && p.motor.Simulation != null)
        {
            DVec movement = p.motor.Simulation.lastMovement;
            p.velocity += new DVec(movement.x, p.motor.Simulation.onGround ? 0 : movement.y, movement.z);
        }
        p.loyalty = itemId == "minecraft:trident" ? weapon.GetEnchantment("loyalty") : 0;
        // Piercing only counts for non-trident shots whose weapon definition is a crossbow;
        // tridents use loyalty instead.
        p.piercing = itemId != "minecraft:trident" && weapon.Definition != null && weapon.Definition.crossbow ? weapon.GetEnchantment("piercing") : 0;
        // The transform and oldPosition start at the same point so the first LateUpdate does not
        // blend from the scene origin.
        go.transform.position = p.oldPosition = direction = p.motor.ToWorld(p.position);
        p.BuildVisual();
        if (p.IsWind) redirectable.Add(p);
        if (p.IsFirework) p.InitializeFirework();
        // Registers the projectile with the command entity system, passing 0.5 for arrows and
        // tridents or 0.25 otherwise, a position getter, a teleport callback and Discard;
        // teleporting also resets oldPosition so the move is not interpolated.
        MinecraftCommandEntity.Register(go, p.breezeWind ? "minecraft:breeze_wind_charge" : itemId, p.pickupStack.DisplayName,
            p.IsArrow || p.IsTrident ? 0.5f : 0.25f, () => p.motor.ToWorld(p.position),
            destination => { p.position = p.motor.ToBlocks(destination); p.oldPosition = destination; go.transform.position = destination; },
            p.Discard);
        MinecraftSculk.Emit(ShootFrequency, aim.origin, !dispenser);
        return p;
    }

    /// <summary>
    /// The difference of two uniform values in [0, 1] has a triangular distribution on [-1, 1]
    /// peaking at 0, scaled here to a small spread.
    /// </summary>
    static double Triangle() { return 0.0172275 * (Random.value - Random.value); }

    /// <summary>
    /// Advances one step: removal rules first, then the firework path, the loyalty return, the
    /// stuck wait, and finally the raycast step that resolves hits in distance order.
    /// </summary>
    public void Tick()
    {
        if (discarded) return;
        // A projectile whose shooter or controller is gone or inactive cannot convert coordinates,
        // so it is removed.
        if (owner == null || motor == null || !motor.isActive) { Discard(); return; }
        ++age;
        // Captured before any movement so LateUpdate interpolates over exactly this tick's motion.
        oldPosition = motor.ToWorld(position);
        if (position.y < -128)
        {
            Discard();
            return;
        }
        if (stopped && stuckTicks >= 1200)
        {
            Discard();
            return;
        }
        // A player's ender pearl disappears once the player is dead, but only when the
        // ender_pearls_vanish_on_death rule is on.
        if (itemId == "minecraft:ender_pearl" && !dispenser && owner.GetComponent<MinecraftPlayerStats>().IsDead &&
            MinecraftCommandRules.GetBool("ender_pearls_vanish_on_death"))
        {
            Discard();
            return;
        }
        if (IsFirework)
        {
            TickFirework();
            return;
        }
        // Loyalty return starts after the trident has hit something or come to rest; if the owner
        // is dead, loyalty is cleared for good and the trident stays where it is.
        if (IsTrident && loyalty > 0 && (dealtDamage || stopped))
        {
            if (owner.GetComponent<MinecraftPlayerStats>().IsDead)
            {
                stopped = true;
                loyalty = 0;
                return;
            }
            // Gap to the owner's eye in blocks; within 1 block the trident is collected, or
            // discarded if not collectible; when inventory.Add returns nonzero it stays and tries
            // again next tick.
            DVec returnDelta = motor.ToBlocks(owner.transform.position + Vector3.up * motor.EyeHeight * motor.unitsPerBlock) - position;
            if (returnDelta.LengthSquared < 1)
            {
                if (!collectible || inventory.Add(pickupStack.Clone()) == 0) Discard();
                return;
            }
            // Height is pulled straight toward the eye by 1.5% of the gap per loyalty level, then
            // velocity keeps 95% and gains a unit pull of 0.05 per level; with loyalty 3 and the
            // owner 10 blocks above, y rises 0.45 and velocity gains 0.15 upward.
            position.y += returnDelta.y * 0.015 * loyalty;
            velocity = velocity * 0.95 + returnDelta * (0.05 * loyalty / System.Math.Sqrt(returnDelta.LengthSquared));
            position += velocity;
            return;
        }
        // A stopped projectile only waits: after 5 ticks it is collected once within 1.3 blocks of
        // a point 0.6 blocks above the owner's feet and inventory.Add returns 0.
        if (stopped)
        {
            ++stuckTicks;
            if (collectible && stuckTicks > 5 &&
                Vector3.Distance(motor.ToWorld(position), owner.transform.position + Vector3.up * motor.unitsPerBlock * 0.6f) < motor.unitsPerBlock * 1.3f &&
                inventory.Add(pickupStack.Clone()) == 0) Discard();
            return;
        }
        bool water = InWater(position);
        if (IsThrown)
        {
            // Thrown items lose gravity before moving (0.05 for potions, 0.07 for experience
            // bottles, 0.03 otherwise), then drag of about 0.8 in water or 0.99 in air; starting
            // at rest in air, y velocity becomes -0.03 * 0.99 = -0.0297.
            velocity = (velocity - new DVec(0, IsPotion ? 0.05 : itemId == "minecraft:experience_bottle" ? 0.07 : 0.03, 0)) * (water ? 0.800000011920929 : 0.9900000095367432);
        }
        Vector3 point = motor.ToWorld(position);
        Vector3 blockDelta = motor.ToWorld(velocity);
        float deltaMagnitude = blockDelta.magnitude;
        // With almost no motion there is nothing to cast, so the projectile neither moves nor hits
        // anything this tick.
        if (deltaMagnitude < 1e-07f) return;
        Ray ray = new Ray(point, blockDelta / deltaMagnitude);
        float blockDistance = deltaMagnitude;
        RaycastHit block = new RaycastHit();
        bool hasBlock = false;
        // Back-face hits are switched on so mesh faces seen from behind also count, and the global
        // setting is restored in finally even if the cast throws.
        bool backfaces = Physics.queriesHitBackfaces;
        RaycastHit[] raycasts;
        try
        {
            Physics.queriesHitBackfaces = true;
            raycasts = Physics.RaycastAll(ray, deltaMagnitude, -1, QueryTriggerInteraction.Ignore);
        }
        finally { Physics.queriesHitBackfaces = backfaces; }
        // Keeps the nearest block hit, skipping the player's own colliders, other projectiles and
        // NPC colliders; NPCs are tested separately with their attack margin.
        foreach (RaycastHit hit in raycasts)
        {
            if (motor.IsSelf(hit.collider) || hit.collider.GetComponentInParent<MinecraftProjectile>() != null ||
                hit.collider.GetComponentInParent<MinecraftNpcHealth>() != null) continue;
            if (!hasBlock || hit.distance < blockDistance) { blockDistance = hit.distance; block = hit; hasBlock = true; }
        }
        // The player can only be hit by dispenser shots or shots a breeze deflected, never by a
        // trident that already hit, and never in spectator or creative mode.
        float playerDistance = float.PositiveInfinity;
        if ((dispenser || lastDeflectedBy != null) && (!IsTrident || !dealtDamage) &&
            !owner.GetComponent<MinecraftIntegrationManager>().isSpectator && !owner.GetComponent<MinecraftIntegrationManager>().isCreative)
        {
            MinecraftPhysics simulation = motor.Simulation;
            Vector3 feet = motor.ToWorld(simulation.position);
            // The player box is 0.6 blocks wide and as tall as the simulation body; Bounds.Expand
            // adds 0.6 to its size, 0.3 per side.
            Bounds playerBounds = new Bounds(feet + Vector3.up * (float)simulation.Height * 0.5f * motor.unitsPerBlock,
                new Vector3(0.6f, (float)simulation.Height, 0.6f) * motor.unitsPerBlock);
            playerBounds.Expand(0.6f * motor.unitsPerBlock); float playerHit;
            // A player hit counts only if no block is nearer, and it shortens blockDistance so
            // every later target beyond the player is ignored.
            if (playerBounds.IntersectRay(ray, out playerHit) && playerHit <= blockDistance) { playerDistance = playerHit; blockDistance = playerHit; }
        }
        // Thrown items and wind charges start with no hit margin, which grows after tick 3 to its
        // 0.3 limit at tick 9; age 5 gives 0.1; other projectiles always use 0.3.
        float attackMargin = IsThrown || IsWind ? Mathf.Clamp((age - 3) / 20f, 0f, 0.3f) : 0.3f;
        List<MinecraftNpcHealth> targets = owner.FindTargets(ray, deltaMagnitude / motor.unitsPerBlock, 0f, attackMargin);
        MinecraftPaintings paintings = owner.GetComponent<MinecraftPaintings>();
        float paintingDistance = float.PositiveInfinity;
        // Paintings, frames and crystals are only searched up to the nearest block or player,
        // skipping ones already pierced; a trident that already hit ignores them, and wind charges
        // never target crystals.
        MinecraftPaintings.Painting painting = (!IsTrident || !dealtDamage) && paintings != null
            ? paintings.FindProjectileTarget(ray, blockDistance, out paintingDistance, piercedPaintings) : null;
        MinecraftItemFrames frames = owner.GetComponent<MinecraftItemFrames>();
        float frameDistance = float.PositiveInfinity;
        MinecraftItemFrames.Frame frame = (!IsTrident || !dealtDamage) && frames != null
            ? frames.FindProjectileTarget(ray, blockDistance, out frameDistance, piercedFrames) : null;
        MinecraftEndCrystals crystals = owner.GetComponent<MinecraftEndCrystals>();
        float crystalDistance = float.PositiveInfinity;
        MinecraftEndCrystals.Crystal crystal = !IsWind && (!IsTrident || !dealtDamage) && crystals != null
            ? crystals.FindProjectileTarget(ray, blockDistance, out crystalDistance, piercedCrystals) : null;
        MinecraftEntityWorld entities = owner.GetComponent<MinecraftEntityWorld>();
        Camera camera = owner.GetComponent<MinecraftIntegrationManager>().minecraftCamera;
        // Direction given to a fireball this projectile strikes: the player's current look
        // direction for player shots with a camera, else the projectile's own heading.
        Vector3 deflectorAim = !dispenser && camera != null ? camera.GetComponent<MinecraftCamera>().InteractionRay().direction : ray.direction;
        // How far along the ray hits have already been handled; fireball checks and follow-up
        // searches start from here.
        float passedDistance = 0;
        // Looks for a fireball between passedDistance and limit; returns true when there is none,
        // and false after moving to the fireball and resolving the projectile there (bouncing
        // arrows and tridents, impacting anything else).
        bool RedirectBefore(float limit)
        {
            Ray segment = new Ray(ray.GetPoint(passedDistance), ray.direction); float fireballDistance;
            // A limit behind passedDistance means the segment was already covered, so there is
            // nothing to check.
            if (entities == null || limit < passedDistance || !entities.TryDeflectFireballByProjectile(
                segment, limit - passedDistance, deflectorAim, !dispenser, npcOwner, out fireballDistance, IsWind))
                return true;
            position = motor.ToBlocks(segment.GetPoint(fireballDistance));
            MinecraftSculk.Emit(LandFrequency, motor.ToWorld(position), !dispenser, false, npcOwner);
            // A deflected arrow flies back at 10% speed and loses its critical bonus, coming to
            // rest when that leaves almost no speed.
            if (IsArrow) { velocity *= -0.1; critical = false; if (velocity.LengthSquared < 1e-07) stopped = true; }
            else if (IsTrident) { dealtDamage = true; velocity = velocity.Multiply(-0.01, -0.1, -0.01); if (loyalty <= 0) stopped = true; }
            else Impact(motor.ToWorld(position));
            return false;
        }
        bool PaintingsBefore(float limit)
        {
            // Handles paintings, frames and crystals nearer than limit in distance order, checking
            // for a fireball before each; it returns false as soon as one ends the projectile's
            // flight this tick.
            while ((painting != null && paintingDistance <= limit) ||
                   (frame != null && frameDistance <= limit) ||
                   (crystal != null && crystalDistance <= limit))
            {
                // A frame wins a tie with a painting, and a crystal wins a tie with either; with a
                // painting and a frame both at 2 and a crystal at 3, the frame goes first.
                bool useFrame = frame != null && (painting == null || frameDistance <= paintingDistance);
                // With only a crystal left nextDistance is infinite, so the crystal comparison
                // below always selects it.
                float nextDistance = useFrame ? frameDistance : painting != null ? paintingDistance : float.PositiveInfinity;
                bool useCrystal = crystal != null && crystalDistance <= nextDistance;
                if (useCrystal) nextDistance = crystalDistance;

                if (!RedirectBefore(nextDistance)) return false;
                position = motor.ToBlocks(ray.GetPoint(nextDistance));
                MinecraftSculk.Emit(LandFrequency, motor.ToWorld(position), !dispenser, false, npcOwner);
                // Each Hit method returns true only for a piercing arrow that may continue; any
                // other result ends this tick's step.
                if (useCrystal ? !HitCrystal(crystals, crystal) : useFrame ? !HitFrame(frames, frame) : !HitPainting(paintings, painting)) return false;
                // Moves slightly past the hit point, then refreshes only the kind just hit; its
                // pierced set now excludes the one handled.
                passedDistance = nextDistance + 0.0001f * motor.unitsPerBlock;
                if (useCrystal)
                    crystal = crystals.FindProjectileTarget(ray, blockDistance, out crystalDistance, piercedCrystals);
                else if (useFrame)
                    frame = frames.FindProjectileTarget(ray, blockDistance, out frameDistance, piercedFrames);
                else
                    painting = paintings.FindProjectileTarget(ray, blockDistance, out paintingDistance, piercedPaintings);
            }
            return RedirectBefore(limit);
        }
        // NPC candidates are taken in the order FindTargets returns them; the shooter, pierced
        // targets and everything after a trident's first hit are skipped.
        foreach (MinecraftNpcHealth target in targets)
        {
            if (target == npcOwner || pierced.Contains(target)) continue;
            if (IsTrident && dealtDamage) continue;
            Bounds targetBounds = target.HitBounds; targetBounds.Expand(2f * attackMargin * motor.unitsPerBlock);
            // The margin-widened hit test must land no farther than the nearest block or player,
            // or the target is behind them.
            float distance; if (!target.IntersectAttackRay(ray, attackMargin * motor.unitsPerBlock, out distance) || distance > blockDistance) continue;

            // Decorations and fireballs nearer than this NPC are handled first, and any of them
            // can end the step.
            if (!PaintingsBefore(distance)) return;
            position = motor.ToBlocks(ray.GetPoint(distance)); MinecraftSculk.Emit(LandFrequency, ray.GetPoint(distance), !dispenser, false, npcOwner);
            if (!HitEntity(target)) return;
            // A piercing arrow moves just past this NPC so fireball checks for the next target
            // start beyond it.
            passedDistance = distance + 0.0001f * motor.unitsPerBlock;
        }
        // With NPCs done, the remaining decorations and fireballs up to the nearest block or
        // player are handled.
        if (!PaintingsBefore(blockDistance)) return;
        if (playerDistance < float.PositiveInfinity)
        {
            position = motor.ToBlocks(ray.GetPoint(playerDistance));
            MinecraftSculk.Emit(LandFrequency, ray.GetPoint(playerDistance), !dispenser, false, npcOwner);
            if (IsArrow)
            {
                // Damage is twice the speed in blocks per tick, rounded up.
                float damage = Mathf.Ceil((float)System.Math.Sqrt(velocity.LengthSquared) * 2);
                MinecraftDeathMessageContext.Record("minecraft:arrow", npcOwner != null ? npcOwner.DisplayName : dispenser ? null : MinecraftChatSystem.Instance?.playerName, "Arrow");
                bool damaged = owner.GetComponent<MinecraftPlayerStats>().DamageByType(damage, "minecraft:arrow", point, false);
                // A tipped arrow applies its potion at full strength, but only when the player
                // actually took the damage.
                if (damaged && itemId == "minecraft:tipped_arrow") ApplyPotionPlayer(owner, pickupStack, 1f, -1f, false, true);
                if (damaged) { Discard(); return; }
                // An arrow the player did not take damage from bounces back from 0.05 blocks in
                // front of the hit at 10% speed.
                position = motor.ToBlocks(ray.GetPoint(playerDistance) - ray.direction * 0.05f * motor.unitsPerBlock);
                velocity *= -0.1; critical = false;
                return;
            }
            if (IsWind)
            {
                // A wind charge deals 1 damage and then bursts at the hit point.
                MinecraftDeathMessageContext.Record("minecraft:wind_charge", npcOwner != null ? npcOwner.DisplayName : null, "Wind Charge");
                owner.GetComponent<MinecraftPlayerStats>().DamageByType(1, "minecraft:wind_charge", DamageOrigin, npcOwner != null, 0);
                Impact(ray.GetPoint(playerDistance)); return;
            }
            if (IsTrident)
            {
                // A trident deals a flat 8 damage and bounces off at small speed; without loyalty
                // it stops there.
                dealtDamage = true;
                MinecraftDeathMessageContext.Record("minecraft:trident", npcOwner != null ? npcOwner.DisplayName : null, "Trident");
                owner.GetComponent<MinecraftPlayerStats>().DamageByType(8, "minecraft:trident", DamageOrigin, npcOwner != null, 0);
                MinecraftAudio.PlayAt("item.trident.hit", motor.ToWorld(position), 1, 1);
                velocity = velocity.Multiply(-0.01, -0.1, -0.01);
                if (loyalty <= 0) stopped = true;
            }
            else Impact(ray.GetPoint(playerDistance));
            return;
        }
        // A block hit notifies decorations and decorated pots, then pulls the position back 0.05
        // blocks along the ray so the projectile rests outside the block.
        if (hasBlock)
        {
            MinecraftSculk.Emit(LandFrequency, block.point, !dispenser);
            owner.GetComponent<MinecraftDecorations>()?.ProjectileHit(block.collider.GetComponentInParent<MinecraftPlacedBlock>(), block.point, block.normal);
            owner.GetComponent<MinecraftContainers>()?.PotProjectileHit(block.collider.GetComponentInParent<MinecraftPlacedBlock>(), npcOwner != null,
                breezeWind ? "minecraft:breeze_wind_charge" : itemId, pickupStack, !dispenser && npcOwner == null);
            position = motor.ToBlocks(block.point - ray.direction * 0.05f * motor.unitsPerBlock);
            // A flame arrow that hits TNT primes it with 80 and vanishes, but only when PrimeBlock
            // returns an object.
            if (IsArrow && weapon.GetEnchantment("flame") > 0)
            {
                MinecraftPlacedBlock tnt = block.collider.GetComponentInParent<MinecraftPlacedBlock>();
                if (tnt != null && tnt.blockId == "minecraft:tnt" &&
                    MinecraftExplosives.PrimeBlock(tnt, 80, true) != null) { Discard(); return; }
            }
            // Thrown items and wind charges resolve on the block face; arrows and tridents lodge
            // and stop, with a pitch of 1.2 / (0.9 to 1.1), about 1.09 to 1.33.
            if (!IsArrow && !IsTrident) Impact(block.point, null, block.normal);
            else
            {
                MinecraftAudio.PlayAt(IsTrident ? "item.trident.hit_ground" : "entity.arrow.hit", block.point, 1f, 1.2f / (Random.value * 0.2f + 0.9f));
                stopped = true; velocity = new DVec(); critical = false;
            }
            return;
        }
        // Nothing was hit, so the full step is taken; arrows and tridents get drag and gravity
        // after moving, unlike thrown items.
        position = motor.ToBlocks(point) + velocity;
        if (IsArrow || IsTrident)
        {
            // Drag is 0.6 for arrows in water and 0.99 for tridents in water and for both in air;
            // gravity then removes 0.05 blocks per tick.
            velocity *= InWater(position) ? IsArrow ? 0.6f : 0.99f : 0.99f;
            velocity.y -= 0.05;
        }
    }

    /// <summary>
    /// Returns true only when a piercing arrow damaged the crystal and may fly on; any other
    /// outcome returns false after resolving the projectile.
    /// </summary>
    bool HitCrystal(MinecraftEndCrystals service, MinecraftEndCrystals.Crystal crystal)
    {
        if (IsArrow && piercing > 0)
        {
            // The cap is checked before recording: with piercing 1, the first two targets are hit
            // and recorded, and meeting a third discards the arrow without hitting it.
            if (PiercedEntityCount >= piercing + 1) { Discard(); return false; }
            piercedCrystals.Add(crystal.root.GetInstanceID());
        }
        // Only the player's own shots count as the player breaking it, and creative mode only
        // applies to those.
        bool source = !dispenser && npcOwner == null;
        bool creative = source && owner.GetComponent<MinecraftIntegrationManager>().isCreative;
        // Only arrows, tridents, wind charges, ender pearls and snowballs can damage a crystal;
        // others still resolve with Impact at the hit point.
        bool damaged = (IsArrow || IsTrident || IsWind || itemId == "minecraft:ender_pearl" ||
            itemId == "minecraft:snowball") && service.DamageCrystal(crystal, false, npcOwner, source, creative);
        if (IsArrow)
        {
            if (damaged)
            {
                MinecraftAudio.PlayAt("entity.arrow.hit", motor.ToWorld(position), 1, 1);
                if (piercing > 0) return true;
                Discard();
            }
            else { velocity *= -0.1; critical = false; if (velocity.LengthSquared < 1e-07) stopped = true; }
        }
        else if (IsTrident)
        {
            dealtDamage = true;
            MinecraftAudio.PlayAt("item.trident.hit", motor.ToWorld(position), 1, 1);
            velocity = velocity.Multiply(-0.01, -0.1, -0.01);
            if (loyalty <= 0) stopped = true;
        }
        else Impact(motor.ToWorld(position));
        return false;
    }

    /// <summary>
    /// Same flow as HitCrystal for an item frame: piercing cap, damage by the same projectile
    /// kinds, then bounce, continue or impact.
    /// </summary>
    bool HitFrame(MinecraftItemFrames service, MinecraftItemFrames.Frame frame)
    {
        if (IsArrow && piercing > 0)
        {
            if (PiercedEntityCount >= piercing + 1) { Discard(); return false; }
            piercedFrames.Add(frame.root.GetInstanceID());
        }
        bool creative = !dispenser && npcOwner == null && owner.GetComponent<MinecraftIntegrationManager>().isCreative;
        bool damaged = (IsArrow || IsTrident || IsWind || itemId == "minecraft:ender_pearl" ||
            itemId == "minecraft:snowball") && service.DamageFrame(frame, creative, npcOwner != null);
        if (IsArrow)
        {
            if (damaged)
            {
                MinecraftAudio.PlayAt("entity.arrow.hit", motor.ToWorld(position), 1, 1);
                if (piercing > 0) return true;
                Discard();
            }
            else { velocity *= -0.1; critical = false; if (velocity.LengthSquared < 1e-07) stopped = true; }
        }
        else if (IsTrident)
        {
            dealtDamage = true;
            MinecraftAudio.PlayAt("item.trident.hit", motor.ToWorld(position), 1, 1);
            velocity = velocity.Multiply(-0.01, -0.1, -0.01);
            if (loyalty <= 0) stopped = true;
        }
        else Impact(motor.ToWorld(position));
        return false;
    }

    /// <summary>
    /// Same flow as HitCrystal for a painting, with DamagePainting deciding whether the hit landed.
    /// </summary>
    bool HitPainting(MinecraftPaintings service, MinecraftPaintings.Painting painting)
    {
        if (IsArrow && piercing > 0)
        {
            if (PiercedEntityCount >= piercing + 1) { Discard(); return false; }
            piercedPaintings.Add(painting.root.GetInstanceID());
        }
        bool creative = !dispenser && npcOwner == null && owner.GetComponent<MinecraftIntegrationManager>().isCreative;
        bool damaged = (IsArrow || IsTrident || IsWind || itemId == "minecraft:ender_pearl" ||
            itemId == "minecraft:snowball") && service.DamagePainting(painting, creative, npcOwner != null);
        if (IsArrow)
        {
            if (damaged)
            {
                MinecraftAudio.PlayAt("entity.arrow.hit", motor.ToWorld(position), 1, 1);
                if (piercing > 0) return true;
                Discard();
            }
            else { velocity *= -0.1; critical = false; if (velocity.LengthSquared < 1e-07) stopped = true; }
        }
        else if (IsTrident)
        {
            dealtDamage = true;
            MinecraftAudio.PlayAt("item.trident.hit", motor.ToWorld(position), 1, 1);
            velocity = velocity.Multiply(-0.01, -0.1, -0.01);
            if (loyalty <= 0) stopped = true;
        }
        else Impact(motor.ToWorld(position));
        return false;
    }

    /// <summary>
    /// Returns true when the projectile should keep testing further targets this tick, which
    /// happens for a piercing arrow that dealt damage or an arrow an Enderman avoided.
    /// </summary>
    bool HitEntity(MinecraftNpcHealth target)
    {
        // Breezes reflect everything but wind charges: the first contact with a given breeze
        // reverses the velocity at half speed, and every contact nudges it 0.01 blocks along the
        // new heading so it leaves the breeze.
        if (target.EntityId == "minecraft:breeze" && !IsWind)
        {
            if (lastDeflectedBy != target)
            {
                velocity *= -0.5;
                lastDeflectedBy = target;
                MinecraftAudio.PlayAt("entity.breeze.deflect", target.FeetPosition, 1, 1);
            }
            position += velocity * (0.01 / System.Math.Max(0.0001, System.Math.Sqrt(velocity.LengthSquared)));
            return false;
        }
        if (!IsArrow && !IsTrident)
        {
            // Thrown items deal 1 as a wind charge, 3 as a snowball on a blaze and 0 otherwise;
            // potions and experience bottles skip the damage call and only impact.
            if (!IsPotion && itemId != "minecraft:experience_bottle")
            {
                float impact = IsWind ? 1f
                    : itemId == "minecraft:snowball" && target.EntityId == "minecraft:blaze" ? 3f : 0;
                if (target.DamageByType(impact, DamageOrigin, IsWind ? "minecraft:wind_charge" : "minecraft:thrown", !dispenser, npcOwner) && !dispenser) owner.NotifyPlayerAttack(target);
            }
            Impact(motor.ToWorld(position), target);
            return false;
        }
        if (IsArrow && piercing > 0)
        {
            // Same piercing cap as the other Hit methods, counted across NPCs, paintings, frames
            // and crystals together.
            if (PiercedEntityCount >= piercing + 1) { Discard(); return false; }
            pierced.Add(target);
        }
        float raw;
        // A trident deals 8 plus 2.5 per impaling level against aquatic targets; an arrow deals
        // speed times a base of 2 plus the power bonus, rounded up.
        if (IsTrident) raw = 8 + (target.aquatic ? 2.5f * weapon.GetEnchantment("impaling") : 0);
        else
        {
            float baseDamage = 2f + MinecraftCombatRules.Sharpness(weapon.GetEnchantment("power"));
            raw = Mathf.Ceil((float)(System.Math.Sqrt(velocity.LengthSquared) * baseDamage));
            // Random.Range with ints excludes the top, so with raw 6 a critical adds 0 to 4.
            if (critical) raw += Random.Range(0, (int)raw / 2 + 2);
        }
        bool damaged = target.DamageByType(raw, DamageOrigin, IsTrident ? "minecraft:trident" : "minecraft:arrow", !dispenser, npcOwner);
        // An Enderman that took no damage counts as having dodged, so the projectile carries on
        // instead of bouncing.
        bool diverted = !damaged && target.EntityId == "minecraft:enderman";
        if (damaged && !dispenser) owner.NotifyPlayerAttack(target);

        if (damaged)
        {
            int punch = weapon.GetEnchantment("punch");
            if (punch > 0 && velocity.HorizontalSquared > 0)
            {
                // Dividing by the horizontal speed makes the horizontal push equal punch * 0.6 *
                // (1 - resistance); punch 2 with no resistance pushes 1.2 blocks sideways and 0.1
                // up.
                double impulse = punch * 0.6 * System.Math.Max(0, 1 - target.knockbackResistance) / System.Math.Sqrt(velocity.HorizontalSquared);
                if (impulse > 0) target.Push(new DVec(velocity.x * impulse, 0.1, velocity.z * impulse));
            }
            // Flame sets the target on fire for 100 ticks.
            if (weapon.GetEnchantment("flame") > 0) target.Ignite(5 * 20);
            if (itemId == "minecraft:tipped_arrow") ApplyPotion(target, pickupStack, 1, true, DamageOrigin);
        }
        if (IsTrident)
        {
            dealtDamage = true;
            if (diverted) return false; // a teleported Enderman continues as if missed
            MinecraftAudio.PlayAt("item.trident.hit", motor.ToWorld(position), 1, 1);
            velocity = velocity.Multiply(-0.01, -0.1, -0.01);
            if (loyalty <= 0) stopped = true;
        }
        else
        {
            // A dodged arrow keeps testing later targets; a hit arrow pierces on or is removed; a
            // blocked one bounces back.
            if (diverted) return true;
            if (damaged)
            {
                MinecraftAudio.PlayAt("entity.arrow.hit", motor.ToWorld(position), 1, 1);
                if (piercing > 0) return true;
                Discard();
            }
            else { velocity *= -0.1; critical = false; if (velocity.LengthSquared < 1e-07) stopped = true; }
        }
        return false;
    }

    /// <summary>
    /// Resolves a thrown item or wind charge at point and always discards it at the end; direct is
    /// the NPC hit, if any, and blockNormal the struck face.
    /// </summary>
    void Impact(Vector3 point, MinecraftNpcHealth direct = null, Vector3? blockNormal = null)
    {
        if (itemId == "minecraft:ender_pearl")
        {
            MinecraftThrowableParticles.Portal(point);
            MinecraftPlayerStats stats = owner.GetComponent<MinecraftPlayerStats>();
            // Only the player's own pearl teleports, and only while the player is alive; a
            // dispenser pearl just shows its particles.
            if (!dispenser && !stats.IsDead)
            {
                MinecraftEntityWorld entities = owner.GetComponent<MinecraftEntityWorld>();
                // A 5% chance spawns an endermite at the player's pre-teleport position, unless
                // the difficulty is Peaceful or mob spawning is off.
                if (Random.value < 0.05f && stats.difficulty != MinecraftPlayerStats.Difficulty.Peaceful &&
                    MinecraftCommandRules.GetBool("spawn_mobs"))
                    entities?.SpawnPearlEndermite(owner.transform.position, owner.transform.rotation);
                // The player leaves every kind of mount before teleporting.
                owner.GetComponent<MinecraftCushions>()?.Dismount();
                owner.GetComponent<MinecraftBoats>()?.Dismount();
                owner.GetComponent<MinecraftRails>()?.Dismount();
                entities?.DismountHappyGhast();
                entities?.DismountLlama();
                entities?.DismountAnimal();
                Vector3 landing = PearlLanding(point, blockNormal);
                motor.Teleport(landing);
                // Fall distance is cleared so the jump does not add fall damage on top of the
                // fixed 5 pearl damage.
                motor.Simulation.fallDistance = 0;
                MinecraftDeathMessageContext.Record("minecraft:ender_pearl", null, "Ender Pearl");
                stats.DamageByType(5, "minecraft:ender_pearl", null);
                MinecraftAudio.PlayAt("entity.player.teleport", landing, 1, 1);
            }
        }
        else if (IsPotion)
        {
            DousePotion(point, blockNormal);
            // A lingering potion with effects leaves a cloud at the directly hit NPC's feet or at
            // the impact; a lingering potion without effects falls through to the splash path.
            if (itemId == "minecraft:lingering_potion" && HasPotionEffects(pickupStack))
                MinecraftPotionCloud.Create(owner, pickupStack, direct != null ? direct.FeetPosition : point, !dispenser);
            else
            {
                // Immediate splash on every creature and the player near the impact.
                foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All.ToArray())
                {
                    if (npc == null || !npc.IsAvailable) continue;
                    float factor = SplashFactor(point, npc.HitBounds);
                    if (factor > 0) ApplyPotion(npc, pickupStack, factor, false, DamageOrigin, -1f, !dispenser, false, npcOwner);
                }
                DBox body = motor.Simulation.Bounds;
                Vector3 center = motor.ToWorld((body.min + body.max) * 0.5);
                // The player's box is rebuilt in world space from the simulation body so it can be
                // measured like the NPC hit boxes.
                float playerFactor = SplashFactor(point, new Bounds(center, motor.ToWorld(body.max - body.min)));
                if (playerFactor > 0 && !owner.GetComponent<MinecraftIntegrationManager>().isSpectator)
                    ApplyPotionPlayer(owner, pickupStack, playerFactor, -1f, false, false, npcOwner);
            }
            MinecraftThrowableParticles.Potion(point, pickupStack);
            MinecraftAudio.PlayAt("entity.splash_potion.break", point, 1, Random.Range(0.9f, 1f));
        }
        else if (itemId == "minecraft:experience_bottle")
        {
            MinecraftThrowableParticles.Potion(point, pickupStack);
            MinecraftAudio.PlayAt("entity.splash_potion.break", point, 1, 1);
            // Two int ranges of 0 to 4 give 3 to 11 experience.
            owner.SpawnExperience(point, 3 + Random.Range(0, 5) + Random.Range(0, 5));
        }
        else if (IsWind) WindImpact(point + (blockNormal ?? Vector3.zero) * 0.25f * motor.unitsPerBlock);
        else if (itemId == "minecraft:snowball") MinecraftThrowableParticles.ItemBreak(point, pickupStack);
        Discard();
    }

    /// <summary>
    /// A stack with no potion_contents gives water; plain text is read as the id itself; an SNBT
    /// map gives its potion entry or water when that entry is missing.
    /// </summary>
    public static string PotionId(MinecraftItemStack stack)
    {
        string components;
        if (stack == null || !stack.components.TryGetValue("minecraft:potion_contents", out components)) return "minecraft:water";
        if (!components.TrimStart().StartsWith("{"))
            return MinecraftCommandDispatcher.TextComponent(components);
        string value;
        return MinecraftCommandDispatcher.ComponentMap(components).TryGetValue("potion", out value)
            ? MinecraftCommandDispatcher.TextComponent(value) : "minecraft:water";
    }

    /// <summary>
    /// Applies each effect of stack to npc scaled by factor; instantFactor overrides it for instant
    /// effects, arrow shortens durations, and cloud keeps short ones.
    /// </summary>
    public static void ApplyPotion(MinecraftNpcHealth npc, MinecraftItemStack stack, float factor, bool arrow,
        Vector3? source = null, float instantFactor = -1f, bool playerSource = true, bool cloud = false,
        MinecraftNpcHealth attacker = null)
    {
        foreach (MinecraftItemUse.PotionEffect effect in PotionEffects(stack))
        {
            // Arrows fall back to one eighth of the duration and lingering potions to a quarter
            // unless the stack sets its own scale; an arrow's 3600-tick effect becomes 450.
            float durationFactor = PotionDurationScale(stack, arrow ? 0.125f : 1) * factor;
            // Durations round half up and stay -1 for infinite; arrows always give at least 1
            // tick.
            int ticks = effect.duration == -1 ? -1 : Mathf.Max(arrow ? 1 : 0, Mathf.FloorToInt(effect.duration * durationFactor + 0.5f));
            if (effect.id.EndsWith("instant_health") || effect.id.EndsWith("instant_damage"))
            {
                // Undead swap healing and harm; the amount is 4 or 6 shifted by the amplifier, so
                // harming at amplifier 1 with factor 0.75 deals floor(0.75 * 12 + 0.5) = 9.
                bool healing = effect.id.EndsWith("instant_health") != npc.undead;
                float impact = Mathf.Floor((instantFactor >= 0 ? instantFactor : factor) * ((healing ? 4 : 6) << effect.amplifier) + 0.5f);
                if (healing) npc.Heal(impact);
                else
                {
                    // A direct splash of harming on an Enderman goes to HandleEndermanPotionHit
                    // first, and when that returns true the damage is skipped.
                    if (!cloud && !arrow && npc.EntityId == "minecraft:enderman" &&
                        MinecraftIntegrationManager.Instance?.GetComponent<MinecraftEntityWorld>()
                            ?.HandleEndermanPotionHit(npc, false, impact, source, playerSource) == true)
                        continue;
                    npc.DamageByType(impact, source, "minecraft:indirect_magic", playerSource, attacker);
                }
            }
            else if ((arrow || cloud || ticks == -1 || ticks > 20))
                npc.GiveEffect(effect.id, ticks, effect.amplifier, effect.hideParticles);
        }
    }

    /// <summary>
    /// Player counterpart of ApplyPotion using the same rounding, scales and 20-tick cut-off;
    /// instant harming records a death message naming the caster and is dealt from the caster's
    /// feet.
    /// </summary>
    public static void ApplyPotionPlayer(MinecraftCombat player, MinecraftItemStack stack, float factor, float instantFactor = -1f, bool cloud = false, bool arrow = false, MinecraftNpcHealth caster = null)
    {
        MinecraftPlayerStats stats = player.GetComponent<MinecraftPlayerStats>();
        MinecraftPlayerEffects effects = player.GetComponent<MinecraftPlayerEffects>();
        foreach (MinecraftItemUse.PotionEffect effect in PotionEffects(stack))
        {
            if (effect.id.EndsWith("instant_health")) stats.Heal(Mathf.Floor((instantFactor >= 0 ? instantFactor : factor) * (4 << effect.amplifier) + 0.5f));
            else if (effect.id.EndsWith("instant_damage"))
            {
                MinecraftDeathMessageContext.Record("minecraft:indirect_magic", caster != null ? caster.DisplayName : null, "Splash Potion");
                stats.DamageByType(Mathf.Floor((instantFactor >= 0 ? instantFactor : factor) * (6 << effect.amplifier) + 0.5f), "minecraft:indirect_magic", caster?.FeetPosition, false);
            }
            else
            {
                int ticks = effect.duration == -1 ? -1 : Mathf.Max(arrow ? 1 : 0, Mathf.FloorToInt(effect.duration * factor * PotionDurationScale(stack, arrow ? 0.125f : 1f) + 0.5f));
                if (arrow || cloud || ticks == -1 || ticks > 20) effects.Give(effect.id, ticks, effect.amplifier, effect.hideParticles, effect.ambient, effect.showIcon);
            }
        }
    }

    /// <summary>
    /// Yields the named potion's effects, then any custom_effects parsed from the SNBT map; the
    /// iterator is lazy, so nothing is parsed until enumerated.
    /// </summary>
    public static IEnumerable<MinecraftItemUse.PotionEffect> PotionEffects(MinecraftItemStack stack)
    {
        MinecraftItemUse.Potion bottled = MinecraftItemUse.FindPotion(PotionId(stack));
        if (bottled != null && bottled.effects != null) foreach (var effect in bottled.effects) yield return effect;
        string components;
        if (stack != null && stack.components.TryGetValue("minecraft:potion_contents", out components))
        {
            // Plain-text contents carry only a potion id, so there are no custom effects.
            if (!components.TrimStart().StartsWith("{")) yield break;
            string list;
            if (MinecraftCommandDispatcher.ComponentMap(components).TryGetValue("custom_effects", out list) && list.Length >= 2)
            {
                if (list[0] != '[') yield break;
                // The list must open with '[' and has its first and last characters cut before
                // splitting at top-level commas.
                foreach (string element in MinecraftCommandReader.SplitTopLevel(list.Substring(1, list.Length - 2), ','))
                {
                    if (string.IsNullOrWhiteSpace(element)) continue;
                    var fields = MinecraftCommandDispatcher.ComponentMap(element);
                    string id;
                    // Entries without an id are skipped; duration and amplifier start at 0 before
                    // the optional parse.
                    if (!fields.TryGetValue("id", out id)) continue;
                    int duration = 0, amplifier = 0;
                    string raw;
                    if (fields.TryGetValue("duration", out raw)) MinecraftCommandDispatcher.TrySnbtInt(raw, out duration);
                    if (fields.TryGetValue("amplifier", out raw)) MinecraftCommandDispatcher.TrySnbtInt(raw, out amplifier);
                    // Particles are hidden only on an explicit false; showIcon stays null when the
                    // key is absent.
                    bool hideParticles = fields.TryGetValue("show_particles", out raw) && (raw == "false" || raw == "0b");
                    bool ambient = fields.TryGetValue("ambient", out raw) && (raw == "true" || raw == "1b");
                    bool? showIcon = fields.TryGetValue("show_icon", out raw) ? raw == "true" || raw == "1b" : (bool?)null;
                    yield return new MinecraftItemUse.PotionEffect { id = MinecraftCommandReader.Unquote(id), duration = duration,
                        amplifier = amplifier, hideParticles = hideParticles, ambient = ambient, showIcon = showIcon };
                }
            }
        }
    }

    /// <summary>
    /// Idempotent removal, so hits found in the same tick cannot destroy the object twice.
    /// </summary>
    void Discard()
    {
        if (discarded) return;
        discarded = true;
        Destroy(gameObject);
    }

    void LateUpdate()
    {
        if (motor == null) return;
        // Renders between the start and end of the latest Tick by the controller's RenderAlpha.
        transform.position = Vector3.Lerp(oldPosition, motor.ToWorld(position), motor.RenderAlpha);
        RenderVisual();
    }

    /// <summary>
    /// Leaves the wind-charge list and frees the material and meshes this instance created.
    /// </summary>
    void OnDestroy() { redirectable.Remove(this); if (material != null) Destroy(material); DisposeVisual(); }

    /// <summary>
    /// Lifetime is 10 ticks per explosion count plus one, plus 0 to 5 and 0 to 6; an explosion
    /// count of 1 lives 20 to 31 ticks.
    /// </summary>
    void InitializeFirework()
    {
        int explosions = 1;
        fireworks = MinecraftFireworkBurst.Read(pickupStack, ref explosions);
        fireworkLifetime = 10 * (1 + explosions) + Random.Range(0, 6) + Random.Range(0, 7);
    }

    /// <summary>
    /// Launches a rocket upward from a block; Spawn lowers player shots by 0.1 blocks, so the added
    /// 0.1 places the start exactly at worldPoint.
    /// </summary>
    public static MinecraftProjectile SpawnGroundFirework(MinecraftCombat owner, MinecraftItemStack payload, Vector3 worldPoint)
    {
        float units = owner.GetComponent<MinecraftPlayerController>().unitsPerBlock;
        MinecraftProjectile projectile = Spawn(owner, payload, "minecraft:firework_rocket",
            new Ray(worldPoint + Vector3.up * 0.1f * units, Vector3.up), 0, false, false, payload);
        // The spawn velocity, including any inherited movement, is replaced by a tiny random
        // sideways drift and 0.05 upward.
        projectile.fireworkAngled = false;
        projectile.velocity = new DVec((Random.value - Random.value) * 0.002297,
            0.05, (Random.value - Random.value) * 0.002297);
        return projectile;
    }

    void TickFirework()
    {
        if (age == 1)
            MinecraftAudio.PlayAt("entity.firework_rocket.launch", motor.ToWorld(position), 3, 1);
        if (!fireworkAngled) // ground rocket: horizontal drag plus upward acceleration
        {
            // Ground rockets grow their horizontal speed by 15% per tick unless blocked, and gain
            // 0.04 upward each tick.
            velocity = velocity.Multiply(HorizontalCollision ? 1 : 1.15, 1,
                HorizontalCollision ? 1 : 1.15) + new DVec(0, 0.04, 0);
        }

        Vector3 point = motor.ToWorld(position);
        Vector3 delta = motor.ToWorld(velocity);
        float deltaMagnitude = delta.magnitude;
        // A rocket with no motion still casts straight up so the searches below have a direction.
        Ray ray = new Ray(point, deltaMagnitude > 1e-08f ? delta / deltaMagnitude : Vector3.up);
        RaycastHit cube; bool solid = MinecraftLargeFireball.RaycastSolid(motor, ray, deltaMagnitude, out cube);
        float blockDistance = solid ? cube.distance : deltaMagnitude;
        MinecraftNpcHealth target = null;
        // The nearest NPC is picked by plain hit boxes, and each later painting, frame or crystal
        // search is bounded by the current nearest hit and replaces it when found.
        foreach (MinecraftNpcHealth npc in owner.FindTargets(ray, deltaMagnitude / motor.unitsPerBlock,
            0f, Mathf.Clamp((age - 2) / 20f, 0f, 0.3f)))
        {
            Bounds bounds = npc.HitBounds; float distance;
            if (bounds.IntersectRay(ray, out distance) && distance <= blockDistance)
            { blockDistance = distance; target = npc; }
        }
        MinecraftPaintings paintings = owner.GetComponent<MinecraftPaintings>();
        float paintingDistance = blockDistance;
        MinecraftPaintings.Painting painting = paintings?.FindProjectileTarget(ray, blockDistance,
            out paintingDistance, null);
        if (painting != null) { blockDistance = paintingDistance; target = null; }
        MinecraftItemFrames frames = owner.GetComponent<MinecraftItemFrames>();
        float frameDistance = blockDistance;
        MinecraftItemFrames.Frame frame = frames?.FindProjectileTarget(ray, blockDistance,
            out frameDistance, null);
        if (frame != null) { blockDistance = frameDistance; target = null; painting = null; }
        MinecraftEndCrystals crystals = owner.GetComponent<MinecraftEndCrystals>();
        float crystalDistance = blockDistance;
        MinecraftEndCrystals.Crystal crystal = crystals?.FindProjectileTarget(ray, blockDistance,
            out crystalDistance, null);
        if (crystal != null) { blockDistance = crystalDistance; target = null; painting = null; frame = null; }
        MinecraftEntityWorld entities = owner.GetComponent<MinecraftEntityWorld>();
        Camera camera = owner.GetComponent<MinecraftIntegrationManager>().minecraftCamera;
        Vector3 deflectorAim = !dispenser && camera != null
            ? camera.GetComponent<MinecraftCamera>().InteractionRay().direction : ray.direction;
        float fireballDistance;
        // Striking a fireball detonates the rocket at the fireball.
        if (entities != null && entities.TryDeflectFireballByProjectile(ray, blockDistance,
            deflectorAim, !dispenser, null, out fireballDistance))
        {
            position = motor.ToBlocks(ray.GetPoint(fireballDistance));
            ExplodeFirework(); return;
        }
        // The rocket body is 0.25 blocks wide and tall; its movement is clipped against the block
        // shapes inside the swept area.
        DBox body = new DBox(position - new DVec(0.125, 0, 0.125), position + new DVec(0.125, 0.25, 0.125));
        rocketShapes.Clear(); motor.World.GetShapes(body.Expand(velocity), rocketShapes);
        DVec movement = MinecraftPhysics.Resolve(body, velocity, rocketShapes);
        HorizontalCollision = movement.x != velocity.x || movement.z != velocity.z;
        position += movement;
        // A breeze reverses the rocket once and never makes it explode.
        if (target != null && target.EntityId == "minecraft:breeze")
        {
            if (lastDeflectedBy != target) { lastDeflectedBy = target; velocity *= -0.5; MinecraftAudio.PlayAt("entity.breeze.deflect", motor.ToWorld(position)); }
            return;
        }
        // A decorated pot is notified only when a block was hit with no target in front.
        if (target == null && painting == null && frame == null && crystal == null && solid && cube.collider != null)
            owner.GetComponent<MinecraftContainers>()?.PotProjectileHit(cube.collider.GetComponentInParent<MinecraftPlacedBlock>(), npcOwner != null, "minecraft:firework_rocket", pickupStack, !dispenser && npcOwner == null);
        // A rocket bursts on any target, but on a block only when it carries explosions; a rocket
        // without them keeps flying, clipped by the collision above, until its lifetime ends.
        if (target != null || painting != null || frame != null || crystal != null || (solid && fireworks.Count > 0))
        { position = motor.ToBlocks(ray.GetPoint(blockDistance)); ExplodeFirework(); return; }
        float units = motor.unitsPerBlock;
        MinecraftVisualEffects.SourceParticle("firework", motor.ToWorld(position),
            new Vector3(Random.Range(-0.05f, 0.05f), (float)-velocity.y * 0.5f, Random.Range(-0.05f, 0.05f)) * units);
        if (age > fireworkLifetime) ExplodeFirework();
    }

    void ExplodeFirework()
    {
        Vector3 point = motor.ToWorld(position); float units = motor.unitsPerBlock;
        if (fireworks.Count > 0)
        {
            // Damage is 5 plus 2 per explosion, scaled by the root of the remaining share of 5
            // blocks; two explosions at 1.25 blocks deal 9 * sqrt(0.75), about 7.79.
            float damage = 5 + fireworks.Count * 2;
            foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All.ToArray())
            {
                if (npc == null || !npc.IsAvailable) continue;
                float blocks = Vector3.Distance(point, npc.FeetPosition) / units;
                if (blocks > 5 || !RocketCanSee(point, npc.FeetPosition, npc.BodyBounds.size.y)) continue;
                if (npc.DamageByType(damage * Mathf.Sqrt((5 - blocks) / 5), DamageOrigin,
                    "minecraft:fireworks", !dispenser, null, 0f) && !dispenser) owner.NotifyPlayerAttack(npc);
            }
            MinecraftIntegrationManager manager = owner.GetComponent<MinecraftIntegrationManager>();
            float playerBlocks = Vector3.Distance(point, owner.transform.position) / units;
            // The player is exempt in creative and spectator and otherwise gets the same falloff
            // with their full body height for the sight check.
            if (!manager.isCreative && !manager.isSpectator && playerBlocks <= 5 && RocketCanSee(point, owner.transform.position, (float)motor.Simulation.Height * units))
            {
                MinecraftDeathMessageContext.Record("minecraft:fireworks", dispenser ? null : MinecraftChatSystem.Instance?.playerName, "Firework Rocket");
                owner.GetComponent<MinecraftPlayerStats>().DamageByType(damage * Mathf.Sqrt((5 - playerBlocks) / 5), "minecraft:fireworks", point);
            }
            MinecraftFireworkBurst.Create(point, motor.ToWorld(velocity), fireworks);
        }
        MinecraftSculk.Emit(BlastFrequency, point, !dispenser);
        Discard();
    }

    /// <summary>
    /// Returns true if either the ray to the feet or the ray to mid-height reaches the target
    /// without a solid block.
    /// </summary>
    bool RocketCanSee(Vector3 origin, Vector3 feet, float height)
    {
        for (int part = 0; part < 2; ++part)
        {
            Vector3 delta = feet + Vector3.up * height * 0.5f * part - origin;
            if (!MinecraftLargeFireball.RaycastSolid(motor, new Ray(origin, delta.normalized), delta.magnitude, out _)) return true;
        }
        return false;
    }

    /// <summary>
    /// Searches near the impact for a spot where the player's body fits and can be seen from the
    /// impact, falling back to the player's current position.
    /// </summary>
    Vector3 PearlLanding(Vector3 impact, Vector3? hitNormal)
    {
        float units = motor.unitsPerBlock; float radius = 0.005f * units;
        float height = (float)motor.Simulation.Height * units; float offset = 0.3f * units;
        Vector3 center = oldPosition; Vector3 normal = Vector3.zero;
        if (hitNormal != null)
        {
            normal = hitNormal.Value.normalized;
            // The normal is flipped to face the way the pearl came from; a ceiling hit puts the
            // body just below it, a floor hit just above it, and a wall hit 0.3 blocks out from
            // it.
            if (Vector3.Dot(normal, impact - oldPosition) > 0) normal = -normal;
            if (normal.y < -0.5f) center = new Vector3(impact.x, impact.y - height - radius, impact.z);
            else if (normal.y > 0.5f) center = impact + Vector3.up * radius;
            else center = impact + normal * (offset + radius);
        }
        List<DBox> shapes = new List<DBox>();
        // Candidates go up to 2 blocks down in 0.25 steps, at the center and on rings of 0.25 and
        // 0.5 blocks at 45-degree angles.
        for (int yStep = 0; yStep <= 8; ++yStep)
            for (int radiusStep = 0; radiusStep <= 2; ++radiusStep)
                for (int angle = 0, count = radiusStep == 0 ? 1 : 8; angle < count; ++angle)
                {
                    float radians = angle * Mathf.PI * 0.25f;
                    Vector3 candidate = center + new Vector3(
                        Mathf.Cos(radians) * radiusStep * 0.25f, -yStep * 0.25f,
                        Mathf.Sin(radians) * radiusStep * 0.25f) * units;
                    // Floor landings are only tried at the impact height, and wall landings must
                    // stay in front of the wall.
                    if (normal.y > 0.5f && yStep > 0) continue;
                    if (hitNormal != null && Mathf.Abs(normal.y) < 0.5f &&
                        Vector3.Dot(candidate - impact, normal) < offset + radius * 0.5f) continue;
                    // The body box is shrunk slightly so a body just touching a block still counts
                    // as free.
                    DBox body = MinecraftPhysics.BoxAt(motor.ToBlocks(candidate), motor.Simulation.Height).Deflate(1e-5);
                    shapes.Clear(); motor.World.GetShapes(body, shapes);
                    bool free = true; foreach (DBox shape in shapes) if (body.Intersects(shape)) { free = false; break; }
                    if (free)
                    {
                        // The sight check starts at the impact when a face was hit, else at the previous position.
                        Vector3 eyeFrom = hitNormal != null ? impact + normal * radius : oldPosition;
                        Vector3 eyeDelta = candidate + Vector3.up * height * 0.5f - eyeFrom;
                        RaycastHit _eyeCube;
                        if (eyeDelta.sqrMagnitude <= radius * radius ||
                            !MinecraftLargeFireball.RaycastSolid(motor, new Ray(eyeFrom, eyeDelta.normalized), eyeDelta.magnitude, out _eyeCube))
                            return candidate;
                    }
                }
        return owner.transform.position;
    }

    /// <summary>
    /// A position is in water when its fluid cell is water and it lies below that cell's fluid
    /// height, or when it is inside an active water volume.
    /// </summary>
    bool InWater(DVec at)
    {
        Vector3 point = motor.ToWorld(at);
        MinecraftFluids fluids = owner.GetComponent<MinecraftFluids>();
        if (fluids != null)
        {
            Vector3Int cell = MinecraftBlockWorld.WorldCell(point);
            if (fluids.At(cell).kind == "minecraft:water" && at.y < cell.y + fluids.Height(cell)) return true;
        }
        foreach (MinecraftEnvironmentVolume volume in MinecraftEnvironmentVolume.Active)
            if (volume != null && volume.kind == MinecraftEnvironmentVolume.Kind.Water && volume.Volume != null && volume.Volume.bounds.Contains(point)) return true;
        return false;
    }

    /// <summary>
    /// True as soon as PotionEffects yields anything, so parsing stops at the first effect.
    /// </summary>
    public static bool HasPotionEffects(MinecraftItemStack stack)
    { foreach (var effect in PotionEffects(stack)) return true; return false; }

    /// <summary>
    /// An explicit duration scale is parsed with its f or d suffix removed and clamped to at least
    /// 0; "0.5f" gives 0.5; otherwise lingering potions use 0.25 and others the fallback.
    /// </summary>
    public static float PotionDurationScale(MinecraftItemStack stack, float fallback)
    {
        string components;
        float scale;
        if (stack != null && stack.components.TryGetValue("minecraft:potion_duration_scale", out components) &&
            float.TryParse(components.TrimEnd('f', 'F', 'd', 'D'), NumberStyles.Float, CultureInfo.InvariantCulture,
                out scale)) return Mathf.Max(0, scale);
        return stack != null && stack.id == "minecraft:lingering_potion" ? 0.25f : fallback;
    }

    float SplashFactor(Vector3 impact, Bounds body)
    {
        // The impact is a 0.25-block cube; bodies outside a search box 4 blocks to each side and 2
        // above and below get no effect.
        float units = motor.unitsPerBlock, age = Mathf.Clamp((this.age - 2) / 20f, 0f, 0.3f) * units;
        Bounds cube = new Bounds(impact + Vector3.up * 0.125f * units, Vector3.one * 0.25f * units);
        Bounds search = cube; search.Expand(new Vector3(8, 4, 8) * units);
        if (!search.Intersects(body)) return 0;
        // The body grows by the same age margin that projectile hits use, on each side.
        body.Expand(age * 2);
        float dx = Mathf.Max(0, cube.min.x - body.max.x, body.min.x - cube.max.x);
        float dy = Mathf.Max(0, cube.min.y - body.max.y, body.min.y - cube.max.y);
        float dz = Mathf.Max(0, cube.min.z - body.max.z, body.min.z - cube.max.z);
        // Strength falls linearly with the gap between the boxes: touching gives 1, a 1-block gap
        // 0.75, 4 blocks or more 0.
        return Mathf.Clamp01(1 - Mathf.Sqrt(dx * dx + dy * dy + dz * dz) / (4 * units));
    }

    void DousePotion(Vector3 point, Vector3? normal)
    {
        // Only water bottles douse fires.
        if (PotionId(pickupStack) != "minecraft:water") return;
        float units = motor.unitsPerBlock; MinecraftBlockWorld world = owner.GetComponent<MinecraftBlockWorld>();
        if (normal != null)
        {
            Vector3Int direction = Vector3Int.RoundToInt(normal.Value);
            // The cell just in front of the struck face, the struck block behind it and the four
            // horizontal neighbours are checked for fire to remove and lit campfires or candles to
            // put out.
            Vector3Int cell = MinecraftBlockWorld.WorldCell(point + normal.Value * 0.002f);
            foreach (Vector3Int face in new[] { Vector3Int.zero, -direction, Vector3Int.left, Vector3Int.right,
                Vector3Int.forward, Vector3Int.back })
            {
                MinecraftPlacedBlock block = world.BlockAt(cell + face);
                if (block == null) continue;
                if (block.blockId == "minecraft:fire" || block.blockId == "minecraft:soul_fire")
                    world.RemoveForPriming(block);
                else if (block.blockId.EndsWith("campfire", System.StringComparison.Ordinal) ||
                    block.blockId.Contains("candle"))
                    if (MinecraftBlockConnections.Value(block.state, "lit") == "true")
                    {
                        var state = new Dictionary<string, string>(block.state); state["lit"] = "false";
                        world.UpdatePlacedState(block, state);
                    }
            }
        }
        // Every NPC whose feet are within 4 blocks is extinguished, and Endermen also get the
        // water reaction.
        foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All)
            if (npc != null && npc.IsAvailable && (npc.FeetPosition - point).sqrMagnitude < 16 * units * units)
            {
                if (npc.EntityId == "minecraft:enderman")
                    owner.GetComponent<MinecraftEntityWorld>()?.HandleEndermanPotionHit(npc, true, 1, DamageOrigin, !dispenser);
                npc.Extinguish();
            }
        if ((owner.transform.position - point).sqrMagnitude < 16 * units * units) owner.GetComponent<MinecraftPlayerStats>().fireTicks = 0;
    }

    /// <summary>
    /// Breeze charges burst with radius 3 and impulse 1 without fall protection; player charges use
    /// 1.2 and 1.22 and protect the player from fall damage.
    /// </summary>
    void WindImpact(Vector3 center)
    {
        TriggerWindExplosion(owner, motor, center, breezeWind ? 3f : 1.2f, breezeWind ? 1f : 1.22f,
            !breezeWind, !dispenser, breezeWind ? "entity.breeze.wind_burst" : "entity.wind_charge.wind_burst");
    }

    /// <summary>
    /// Pushes the player and NPCs away from center, then toggles or rings blocks reached by rays
    /// cast out to about the radius; reach ends at twice the radius for the pushes.
    /// </summary>
    public static void TriggerWindExplosion(MinecraftCombat owner, MinecraftPlayerController motor, Vector3 center,
        float radius, float impulse, bool fallProtection, bool playerSource, string sound)
    {
        MinecraftIntegrationManager manager = owner.GetComponent<MinecraftIntegrationManager>(); float units = motor.unitsPerBlock;
        float maximum = radius * 2;
        // The player is skipped in spectator mode or while flying in creative.
        if (!manager.isSpectator && motor.Simulation != null && (!manager.isCreative || !motor.Simulation.flying))
        {
            float blocks = Vector3.Distance(owner.transform.position, center) / units / maximum;
            if (blocks <= 1)
            {
                DBox body = motor.Simulation.Bounds; Bounds feet = new Bounds(motor.ToWorld((body.min + body.max) * 0.5), motor.ToWorld(body.max - body.min));
                // The push is the remaining distance share times exposure times impulse; a player
                // 1.2 blocks from a radius 1.2 burst with full exposure gets 0.5 * 1.22 = 0.61.
                float exposure = (1 - blocks) * MinecraftExplosives.Exposure(center, feet, motor) * impulse;
                Vector3 direction = (owner.transform.position + Vector3.up * motor.EyeHeight * units - center).normalized;
                if (exposure > 0)
                {
                    motor.Simulation.velocity += new DVec(direction.x, direction.y, direction.z) * exposure;
                    if (fallProtection) MinecraftWindChargeImpulse.Begin(motor);
                }
            }
        }
        foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All.ToArray())
        {
            if (npc == null || !npc.IsAvailable) continue; float blocks = Vector3.Distance(npc.FeetPosition, center) / units / maximum;
            if (blocks > 1) continue;
            float exposure = (1 - blocks) * MinecraftExplosives.Exposure(center, npc.HitBounds, motor) * impulse;
            MinecraftEntityWorld.Actor actor = owner.GetComponent<MinecraftEntityWorld>()?.FindActor(npc);
            // NPCs are pushed toward their eye height when an actor exists, else toward 85% of
            // body height.
            Vector3 target = actor != null ? npc.FeetPosition + Vector3.up * MinecraftEntityWorld.SimpleMobEyeHeight(actor) * units
                : npc.FeetPosition + Vector3.up * npc.BodyBounds.size.y * 0.85f;
            Vector3 direction = (target - center).normalized;
            npc.Push(new DVec(direction.x, direction.y, direction.z) * exposure);
        }
        MinecraftBlockWorld world = owner.GetComponent<MinecraftBlockWorld>();
        MinecraftRedstoneWorld redstone = owner.GetComponent<MinecraftRedstoneWorld>();
        MinecraftDecorations decorations = owner.GetComponent<MinecraftDecorations>();
        HashSet<Vector3Int> impacted = new HashSet<Vector3Int>();
        // Rays go toward every cell on the surface of a 16-cube grid, 1352 directions in all.
        for (int x = 0; x < 16; ++x) for (int y = 0; y < 16; ++y) for (int z = 0; z < 16; ++z)
                {
                    if (x != 0 && x != 15 && y != 0 && y != 15 && z != 0 && z != 15) continue;
                    Vector3 direction = new Vector3(x / 15f * 2 - 1, y / 15f * 2 - 1, z / 15f * 2 - 1).normalized;
                    // Power starts at 0.7 to 1.3 times the radius and drops 0.225 per 0.3-block
                    // step; radius 1.2 gives 4 to 7 steps, reaching up to 1.8 blocks.
                    float power = radius * (0.7f + Random.value * 0.6f), distance = 0;
                    for (; power > 0; power -= 0.3f * 0.75f, distance += 0.3f * units)
                    {
                        Vector3Int cell = MinecraftBlockWorld.WorldCell(center + direction * distance);
                        MinecraftPlacedBlock block = world.BlockAt(cell);
                        // Blocks tagged to stop wind bursts end the ray; any other block is
                        // collected without stopping it.
                        if (block != null && MinecraftBlockCatalog.HasTag(block.blockId, "blocks_wind_charge_explosions")) break;
                        if (block != null) impacted.Add(cell);
                    }
                }
        foreach (Vector3Int cell in impacted)
        {
            MinecraftPlacedBlock block = world.BlockAt(cell);
            if (block == null) continue;
            if (block.blockId == "minecraft:lever" || block.blockId.EndsWith("_button", System.StringComparison.Ordinal))
                redstone?.TryInteract(block);
            else if (block.blockId == "minecraft:bell")
                decorations?.Ring(block, null);
            else if (MinecraftPairedBlocks.IsInteractive(block.blockId))
            {
                // Iron doors and trapdoors, powered blocks and upper door halves are left alone;
                // toggling the lower half also writes the upper half with half set to upper.
                if (block.blockId == "minecraft:iron_door" || block.blockId == "minecraft:iron_trapdoor") continue;
                if (MinecraftBlockConnections.Value(block.state, "powered") == "true") continue;
                bool door = MinecraftPairedBlocks.IsDoor(block.blockId);
                if (door && MinecraftBlockConnections.Value(block.state, "half") == "upper") continue;
                bool open = MinecraftBlockConnections.Value(block.state, "open") != "true";
                var first = new Dictionary<string, string>(block.state); first["open"] = open ? "true" : "false";
                world.UpdatePlacedState(block, first);
                if (door)
                {
                    MinecraftPlacedBlock upper = world.BlockAt(cell + Vector3Int.up);
                    if (upper != null && upper.blockId == block.blockId)
                    {
                        var second = new Dictionary<string, string>(first); second["half"] = "upper";
                        world.UpdatePlacedState(upper, second);
                    }
                }
                MinecraftAudio.PlayAt(MinecraftPairedBlocks.ToggleSound(block.blockId, open),
                    block.transform.position);
                MinecraftSculk.Emit(open ? OpenFrequency : CloseFrequency,
                    block.transform.position, false, false, null, false);
            }
            else if (block.blockId.EndsWith("candle", System.StringComparison.Ordinal) ||
                block.blockId.EndsWith("campfire", System.StringComparison.Ordinal))
            {
                if (MinecraftBlockConnections.Value(block.state, "lit") == "true")
                {
                    var state = new Dictionary<string, string>(block.state); state["lit"] = "false";
                    world.UpdatePlacedState(block, state);
                }
            }
        }
        MinecraftAudio.PlayAt(sound, center);
        MinecraftThrowableParticles.Wind(center);
        MinecraftSculk.Emit(BlastFrequency, center, playerSource);
    }

    /// <summary>
    /// Finds the live wind charge whose margin-widened box the ray enters first, between minimum
    /// and maximum; distance holds that hit, or maximum when none.
    /// </summary>
    public static MinecraftProjectile NearestWindCharge(Ray ray, float maximum, float minimum, float margin,
        out float distance)
    {
        distance = maximum; MinecraftProjectile result = null;
        foreach (MinecraftProjectile projectile in redirectable)
        {
            if (projectile == null || projectile.discarded || !projectile.gameObject.activeInHierarchy) continue;
            float units = projectile.motor.unitsPerBlock;
            Bounds volume = new Bounds(projectile.motor.ToWorld(projectile.position) + Vector3.up * 0.00625f * units,
                Vector3.one * 0.3125f * units);
            volume.Expand(margin * 2);
            float entry;
            // A ray that starts inside the box counts as hitting at distance 0.
            float hit = volume.Contains(ray.origin) ? 0
                : volume.IntersectRay(ray, out entry) ? entry : float.PositiveInfinity;
            if (hit >= minimum && hit <= distance) { distance = hit; result = projectile; }
        }
        return result;
    }

    /// <summary>
    /// Sends the charge along direction at 1 block per tick; the player's deflection clears the NPC
    /// owner, while a non-player one marks it as a dispenser shot so it can hit the player.
    /// </summary>
    public bool DeflectWindCharge(Vector3 direction, bool playerOwned)
    {
        // Breeze charges can be deflected at once; other charges only after five ticks.
        if (!IsWind || discarded || (!breezeWind && age < 5)) return false;
        Vector3 normalized = direction.normalized;
        velocity = new DVec(normalized.x, normalized.y, normalized.z);
        dispenser = !playerOwned;
        if (playerOwned) npcOwner = null;
        return true;
    }

    /// <summary>
    /// True when a melee swing along ray would meet a wind charge before any block, NPC or
    /// fireball.
    /// </summary>
    public static bool HasWindChargeTarget(Ray ray, float blocks, float minimumBlocks = 0, float marginBlocks = 0)
    {
        return MeleeWind(ray, blocks, minimumBlocks, marginBlocks) != null;
    }

    /// <summary>
    /// Deflects the charge a melee swing would meet along the swing direction, as the player's.
    /// </summary>
    public static bool TryDeflectWindCharge(Ray ray, float blocks, float minimumBlocks = 0, float marginBlocks = 0)
    {
        MinecraftProjectile projectile = MeleeWind(ray, blocks, minimumBlocks, marginBlocks);
        return projectile != null && projectile.DeflectWindCharge(ray.direction, true);
    }

    /// <summary>
    /// Shortens the reach to the nearest solid block, NPC and fireball so only a wind charge in
    /// front of them is returned; returns null without a manager or in spectator mode.
    /// </summary>
    static MinecraftProjectile MeleeWind(Ray ray, float blocks, float minimumBlocks, float marginBlocks)
    {
        MinecraftIntegrationManager manager = MinecraftIntegrationManager.Instance;
        if (manager == null || manager.isSpectator) return null;
        MinecraftPlayerController motor = manager.minecraftController;
        float units = motor.unitsPerBlock, maximum = blocks * units;
        RaycastHit cube;
        if (MinecraftLargeFireball.RaycastSolid(motor, ray, maximum, out cube)) maximum = cube.distance;
        foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All)
        {
            if (npc == null || !npc.IsAvailable) continue;
            Bounds box = npc.HitBounds; box.Expand(marginBlocks * 2 * units); float hit;
            if (box.IntersectRay(ray, out hit) && hit >= minimumBlocks * units && hit < maximum) maximum = hit;
        }
        MinecraftEntityWorld entities = manager.GetComponent<MinecraftEntityWorld>();
        float fireballDistance;
        if (entities != null && entities.FindFireball(ray, maximum, minimumBlocks * units,
            marginBlocks * units, out fireballDistance) != null) maximum = fireballDistance;
        float chargeDistance;
        return NearestWindCharge(ray, maximum, minimumBlocks * units, marginBlocks * units,
            out chargeDistance);
    }

    /// <summary>
    /// Builds the child object drawing the projectile, scaled to one block; every mesh goes into
    /// visualMeshes so DisposeVisual can free it.
    /// </summary>
    void BuildVisual()
    {
        projectileVisual = new GameObject("Source projectile appearance").transform;
        projectileVisual.SetParent(transform, false);
        projectileVisual.localScale = Vector3.one * motor.unitsPerBlock;
        if (IsArrow)
        {
            material = new Material(Resources.Load<Shader>("MinecraftBlock"))
            {
                mainTexture = Resources.Load<Texture2D>("MinecraftEntities/Textures/" +
                    (itemId == "minecraft:spectral_arrow" ? "spectral_arrow" :
                     itemId == "minecraft:tipped_arrow" && HasPotionEffects(pickupStack) ? "tipped_arrow" : "arrow"))
            };
            projectileVisual.localRotation = Quaternion.Euler(0, -90, 0);
            projectileVisual.localScale *= 0.9f;
            // An arrow is a small back plate plus two crossed shaft planes at 45 and 135 degrees.
            AddModelPart(projectileVisual, "arrow_back", new[] { Cube(0, 0, 0, -2.5f, -2.5f, 0, 5, 5) },
                material, new Vector3(-0.6875f, 0, 0), Quaternion.Euler(45, 0, 0), 0.8f, 32, 32);
            MinecraftEntityModels.Cube[] shaft = { Cube(0, 0, -12, -2, 0, 16, 4, 0) };
            Mesh cross1 = AddModelPart(projectileVisual, "arrow_cross_1", shaft, material,
                Vector3.zero, Quaternion.Euler(45, 0, 0), width: 32, height: 32);
            Mesh cross2 = AddModelPart(projectileVisual, "arrow_cross_2", shaft, material,
                Vector3.zero, Quaternion.Euler(135, 0, 0), width: 32, height: 32);
            foreach (Mesh mesh in new[] { cross1, cross2 })
            {
                Vector2[] uv = mesh.uv;
                // Stretches each v measured down from the top by 1 / 0.8, so v 0.8 becomes 0.75.
                for (int i = 0; i < uv.Length; ++i) uv[i].y = 1 - (1 - uv[i].y) / 0.8f;
                mesh.uv = uv;
            }
        }
        else if (IsTrident)
        {
            material = new Material(Resources.Load<Shader>("MinecraftBlock"))
            {
                mainTexture = Resources.Load<Texture2D>("MinecraftEntities/Textures/trident")
            };
            projectileVisual.localRotation = Quaternion.Euler(90, 0, 0);
            AddModelPart(projectileVisual, "trident",
                new[]
                {
                    Cube(0, 6, -0.5f, 2f, -0.5f, 1, 25, 1),
                    Cube(4, 0, -1.5f, 0, -0.5f, 3, 2, 1),
                    Cube(4, 3, -2.5f, -3f, -0.5f, 1, 4, 1),
                    Cube(0, 0, -0.5f, -4f, -0.5f, 1, 4, 1),
                    Cube(4, 3, 1.5f, -3f, -0.5f, 1, 4, 1, true)
                },
                material, Vector3.zero, Quaternion.identity, width: 32, height: 32);
        }
        else if (IsWind)
        {
            material = new Material(Resources.Load<Shader>("MinecraftBlockTranslucent"))
            {
                mainTexture = Resources.Load<Texture2D>("MinecraftEntities/Textures/wind_charge"),
                name = "Wind charge source texture"
            };
            AddModelPart(projectileVisual, "wind",
                new[] { Cube(15, 20, -4, -1, -4, 8, 2, 8), Cube(0, 9, -3, -2, -3, 6, 4, 6) },
                material, Vector3.zero, Quaternion.identity, width: 64, height: 32);
            AddModelPart(projectileVisual, "wind_charge",
                new[] { Cube(0, 0, -2, -2, -2, 4, 4, 4) },
                material, Vector3.zero, Quaternion.identity, width: 64, height: 32);
            // The two wind parts are kept so RenderVisual can spin them in opposite directions.
            windOuter = projectileVisual.Find("wind");
            windCore = projectileVisual.Find("wind_charge");
        }
        else
        {
            Texture2D texture = (Texture2D)MinecraftItemTintTextures.Texture(pickupStack) ??
                MinecraftItemRegistry.WorldSprite(pickupStack) as Texture2D;
            // Without an item texture or mesh the thrown item has no renderer and stays invisible.
            if (texture == null) return;
            Mesh mesh = MinecraftHeldItemView.BuildMesh(texture);
            if (mesh == null) return;
            visualMeshes.Add(mesh);
            material = new Material(Resources.Load<Shader>("MinecraftBlock"))
            {
                mainTexture = texture, name = "Thrown " + itemId
            };
            // Thrown items use a half-size sprite lifted 0.125 blocks.
            projectileVisual.localPosition = Vector3.up * 0.125f * motor.unitsPerBlock;
            projectileVisual.localScale *= 0.5f;
            projectileVisual.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = projectileVisual.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }

    /// <summary>
    /// Packs texture offset, minimum corner, size and mirror flag into a model cube.
    /// </summary>
    static MinecraftEntityModels.Cube Cube(float u, float v, float x, float y, float z,
        float width, float height, float depth, bool mirror = false)
    {
        var cube = new MinecraftEntityModels.Cube(); cube.uv = new[] { u, v };
        cube.min = new[] { x, y, z }; cube.size = new[] { width, height, depth }; cube.mirror = mirror; return cube;
    }

    /// <summary>
    /// Builds a standalone arrow model as one combined mesh with the shared arrow material,
    /// destroying the part meshes once combined; the caller owns the returned object.
    /// </summary>
    public static GameObject CreateSourceArrowVisual(float units)
    {
        GameObject root = new GameObject("Minecraft skeleton arrow");
        List<Mesh> meshes = new List<Mesh>(); List<CombineInstance> parts = new List<CombineInstance>();
        MinecraftEntityModels.Model model = new MinecraftEntityModels.Model { id = "arrow", width = 32, height = 32 };
        Matrix4x4 entity = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0, -90, 0), Vector3.one * 0.9f * units);
        for (int i = 0; i < 3; ++i)
        {
            Mesh mesh = MinecraftEntityModels.Build(model, new MinecraftEntityModels.Part
            {
                name = "arrow", cubes = i == 0 ? new[] { Cube(0, 0, 0, -2.5f, -2.5f, 0, 5, 5, false) }
                    : new[] { Cube(0, 0, -12, -2, 0, 16, 4, 0) }
            });
            meshes.Add(mesh); if (i > 0)
            {
                Vector2[] uv = mesh.uv; for (int j = 0; j < uv.Length; ++j) uv[j].y = 1 - (1 - uv[j].y) / 0.8f; mesh.uv = uv;
            }
            parts.Add(new CombineInstance { mesh = mesh, transform = entity *
                Matrix4x4.TRS(i == 0 ? new Vector3(-0.6875f, 0, 0) : Vector3.zero,
                    Quaternion.Euler(i == 2 ? 135 : 45, 0, 0), Vector3.one * (i == 0 ? 0.8f : 1)) });
        }
        Mesh combined = new Mesh { name = "26.3 ArrowModel" }; combined.CombineMeshes(parts.ToArray());
        foreach (Mesh mesh in meshes) Destroy(mesh);
        root.AddComponent<MeshFilter>().sharedMesh = combined;
        MeshRenderer renderer = root.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = MinecraftEntityModels.Material("arrow");
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return root;
    }

    /// <summary>
    /// Builds one model part as a child with its own mesh, tracked in visualMeshes so it is
    /// destroyed with the projectile.
    /// </summary>
    Mesh AddModelPart(Transform parent, string name, MinecraftEntityModels.Cube[] cubes, Material mat,
        Vector3 point, Quaternion rotation, float scale = 1, int width = 32, int height = 32)
    {
        MinecraftEntityModels.Model model = new MinecraftEntityModels.Model
        {
            id = name, width = width, height = height
        };
        Mesh mesh = MinecraftEntityModels.Build(model, new MinecraftEntityModels.Part { name = name, cubes = cubes });
        visualMeshes.Add(mesh);
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = point;
        go.transform.localRotation = rotation;
        go.transform.localScale = Vector3.one * scale;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = mat;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return mesh;
    }

    /// <summary>
    /// Per-frame visual update: wind charges spin and scroll, arrows and tridents face their
    /// velocity, other items face the camera.
    /// </summary>
    void RenderVisual()
    {
        if (projectileVisual == null) return;
        MinecraftIntegrationManager manager = owner.GetComponent<MinecraftIntegrationManager>();
        if (IsWind)
        {
            // Wind layers turn 16 degrees per tick in opposite directions while the texture
            // scrolls 0.03 per tick.
            float renderTicks = age + motor.RenderAlpha;
            windOuter.localRotation = Quaternion.Euler(0, -renderTicks * 16, 0);
            windCore.localRotation = Quaternion.Euler(0, renderTicks * 16, 0);
            material.mainTextureOffset = new Vector2(Mathf.Repeat(renderTicks * 0.03f, 1f), 0);
        }
        else if (IsArrow || IsTrident)
        {
            Vector3 blockVelocity = motor.ToWorld(velocity);
            // Near-zero velocity keeps the last rotation, so a lodged arrow stays pointed the way
            // it flew.
            if (blockVelocity.sqrMagnitude > 1e-7f) transform.rotation = Quaternion.LookRotation(blockVelocity);
            if (IsArrow)
            {
                // A lodged arrow wobbles for 7 ticks with shrinking amplitude, sin(shake * 3) *
                // shake degrees.
                float shake = stopped ? Mathf.Max(0, 7 - stuckTicks - motor.RenderAlpha) : 0;
                projectileVisual.localRotation = Quaternion.Euler(0, -90, 0) * Quaternion.Euler(0, 0, -Mathf.Sin(shake * 3) * shake);
            }
        }
        else if (manager.minecraftCamera != null)
        {
            transform.rotation = manager.minecraftCamera.transform.rotation;
            if (IsFirework && fireworkAngled)
                transform.rotation *= Quaternion.Euler(0, 0, 180) * Quaternion.Euler(0, 180, 0) * Quaternion.Euler(90, 0, 0);
        }
        // Thrown models and wind charges stay hidden for their first two ticks while close to the camera.
        bool show = !(IsThrown || IsWind) || age >= 2 || manager.minecraftCamera == null ||
            (manager.minecraftCamera.transform.position - transform.position).sqrMagnitude >= 12.25f * motor.unitsPerBlock * motor.unitsPerBlock;
        // The closeness threshold is 3.5 blocks, compared as 12.25 squared block lengths.
        projectileVisual.gameObject.SetActive(show);
    }

    /// <summary>
    /// Frees the meshes and materials recorded in the lists.
    /// </summary>
    void DisposeVisual()
    {
        foreach (Mesh mesh in visualMeshes) if (mesh != null) Destroy(mesh);
        foreach (Material material in visualMaterials) if (material != null) Destroy(material);
    }
}
