/*
 * Simulates a large fireball tick by tick in block units. Initialize places it and gives it a 0.1
 * block-per-tick velocity along the aim. Each SimulateTick accelerates it and sweeps a ray over
 * the tick's travel against blocks, NPCs, the player, paintings, item frames and end crystals. It
 * moves to the nearest hit, applies that hit's effect and explodes, except that a breeze bounces
 * it back. Render interpolates between the previous and current tick positions, and Discard ends
 * the fireball once.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using SchoolMinecraft;

/// <summary>
/// Large fireball projectile: accelerates 0.1 blocks per tick along its motion,
/// explodes with power 0..127 on impact, and has no gravity.
/// </summary>
public sealed class MinecraftLargeFireball : MonoBehaviour
{
    private MinecraftEntityWorld world;
    private MinecraftIntegrationManager manager;
    private MinecraftPlayerController motor;
    private MinecraftNpcHealth owner;
    private MinecraftNpcHealth lastDeflectedBy;
    /// <summary>
    /// hadNpcOwner lets a fireball whose NPC owner was destroyed discard itself; leftOwner stays
    /// false until the fireball is clear of its owner, and until then the owner cannot be hit.
    /// </summary>
    private bool hadNpcOwner, leftOwner;
    /// <summary>
    /// Blocks per tick added along the current motion before friction, so negative values push
    /// backwards.
    /// </summary>
    private double accelerationPower = 0.1;
    private int explosionPower = 1;
    /// <summary>
    /// Positions and velocity are in blocks; previous holds the position at the start of the last
    /// tick for Render's interpolation.
    /// </summary>
    private DVec position, previous, velocity;
    /// <summary>
    /// Ticks moved so far; it widens the NPC hit margin and gates the close-range visibility check
    /// in Render.
    /// </summary>
    private int age;
    private Transform visual;
    private Mesh mesh;
    private Material material;
    public bool Discarded { get; private set; }
    public bool PlayerOwned { get; private set; }

    public DVec CommandMotion => velocity;
    public double CommandAcceleration => accelerationPower;
    public int CommandExplosionPower => explosionPower;

    public void ConfigureCommandMotion(DVec motion, double acceleration = 0.1, int? power = null)
    {
        if (double.IsNaN(motion.x) || double.IsNaN(motion.y) || double.IsNaN(motion.z) ||
            double.IsInfinity(motion.x) || double.IsInfinity(motion.y) || double.IsInfinity(motion.z) ||
            double.IsNaN(acceleration) || double.IsInfinity(acceleration))
            throw new MinecraftCommandException("Projectile motion and acceleration must be finite", -1);
        // Each component above 10 in magnitude is zeroed rather than clamped, e.g. (12, 0.5, -3)
        // becomes (0, 0.5, -3).
        velocity = new DVec(Math.Abs(motion.x) <= 10.0 ? motion.x : 0.0, Math.Abs(motion.y) <= 10.0 ? motion.y : 0.0, Math.Abs(motion.z) <= 10.0 ? motion.z : 0.0);
        accelerationPower = acceleration;
        // Power only changes when given; 200 becomes 127 and -5 becomes 0.
        if (power.HasValue) explosionPower = Mathf.Clamp(power.Value, 0, 127);
    }

    public MinecraftNpcHealth OwnerNpc => owner;
    /// <summary>
    /// Player-owned fireballs name the chat player or fall back to "Player"; NPC-owned ones use the
    /// owner's display name, otherwise null.
    /// </summary>
    public string OwnerName => PlayerOwned ? MinecraftChatSystem.Instance?.playerName ?? "Player" : owner != null ? owner.DisplayName : null;
    /// <summary>
    /// One-block cube centred half a block above the feet position.
    /// </summary>
    public Bounds HitBounds => new(motor.ToWorld(position) + Vector3.up * 0.5f * motor.unitsPerBlock, Vector3.one * motor.unitsPerBlock);

    public void Initialize(MinecraftEntityWorld world, MinecraftIntegrationManager manager,
        Vector3 feet, Vector3 direction, MinecraftNpcHealth owner, int power)
    {
        this.world = world;
        this.manager = manager;
        motor = manager.minecraftController;
        this.owner = owner;
        hadNpcOwner = owner != null;
        explosionPower = Mathf.Clamp(power, 0, 127);
        // Setting previous too keeps the first Render from interpolating from the origin.
        position = previous = motor.ToBlocks(feet);
        transform.position = feet;
        Vector3 n = direction.normalized;
        // A zero direction normalizes to zero, and TickVelocity adds no acceleration to zero
        // motion, so such a fireball stays still until Deflect or a command sets its motion.
        velocity = new DVec(n.x, n.y, n.z) * 0.1;
        var child = new GameObject("Source fire charge");
        visual = child.transform;
        visual.SetParent(transform, false);
        visual.localPosition = Vector3.up * 0.375f * motor.unitsPerBlock;
        visual.localScale = Vector3.one * 1.5f * motor.unitsPerBlock;
        // Without a fire charge sprite or mesh the child stays empty, so the fireball is invisible
        // but still simulated.
        if (MinecraftItemRegistry.WorldSprite(new MinecraftItemStack("minecraft:fire_charge", 1)) is Texture2D texture && texture != null)
        {
            mesh = MinecraftHeldItemView.BuildMesh(texture);
            if (mesh)
            {
                material = new Material(Resources.Load<Shader>("MinecraftBlock"))
                { mainTexture = texture, name = "Source fireball item" };
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = child.AddComponent<MeshRenderer>();
                mr.sharedMaterial = material; mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
            }
        }
        // The teleport setter also resets previous so a command teleport does not render as a
        // streak.
        MinecraftCommandEntity.Register(gameObject, "minecraft:fireball", "Fireball", 1f,
            () => motor.ToWorld(position), v => { position = previous = motor.ToBlocks(v); transform.position = v; }, Discard);
    }

    /// <summary>Velocity step: accelerate along the current motion, then apply
    /// air or water friction.</summary>
    public static DVec TickVelocity(DVec movement, double acceleration, bool water)
    {
        // Acceleration is added along the unit direction, then friction scales it. For example,
        // motion (0.1,0,0) with 0.1 gives (0.2,0,0)*0.95 = (0.19,0,0). Speed settles at 19 times
        // the acceleration in air (1.9 for 0.1) and 4 times in water.
        double length = Math.Sqrt(movement.LengthSquared);
        DVec accel = length > 1.0E-8 ? movement * (acceleration / length) : default;
        return (movement + accel) * (water ? 0.800000011920929 : 0.949999988079071);
    }

    public void Deflect(Vector3 aim, bool playerCredit, MinecraftNpcHealth newOwner)
    {
        if (Discarded) return;
        Vector3 normalized = aim.normalized;
        // The new velocity is unit length, so a deflected fireball starts at 1 block per tick; a
        // zero aim keeps the old velocity but still resets acceleration and ownership.
        if (normalized.sqrMagnitude > 1.0E-10f) velocity = new DVec(normalized.x, normalized.y, normalized.z);
        accelerationPower = 0.1;
        PlayerOwned = playerCredit;
        owner = newOwner;
        hadNpcOwner = newOwner != null;
        // The new owner can be hit at once, since the owner-skip check is not rerun.
        leftOwner = true;
    }

    public void CheckLaunchPath(Vector3 bodyMouth, Vector3 muzzle)
    {
        Vector3 span = muzzle - bodyMouth;
        // If solid geometry lies between the body and the muzzle, the fireball explodes at the
        // blocking point instead of starting beyond it.
        if (RaycastSolid(motor, new Ray(bodyMouth, span.normalized), span.magnitude,
            out RaycastHit closed))
        {
            position = previous = motor.ToBlocks(closed.point);
            transform.position = closed.point;
            Explode();
        }
    }

    public void SimulateTick()
    {
        // Skipped ticks leave previous untouched, so Render keeps interpolating over the last real
        // step.
        if (Discarded || manager == null || !manager.isMinecraftMode || manager.WorldPaused) return;
        if (hadNpcOwner && owner == null) { Discard(); return; }
        previous = position;
        Vector3 fromPoint = motor.ToWorld(position);
        bool inWater = false;
        MinecraftFluids fluids = manager.GetComponent<MinecraftFluids>();
        Vector3Int fluidCell = MinecraftBlockWorld.WorldCell(fromPoint);
        // Water counts only below the fluid surface height within the cell.
        if (fluids != null)
            inWater = fluids.At(fluidCell).kind == "minecraft:water"
                && fromPoint.y / motor.unitsPerBlock < fluidCell.y + fluids.Height(fluidCell);
        velocity = TickVelocity(velocity, accelerationPower, inWater);
        Vector3 worldVelocity = motor.ToWorld(velocity);
        float travel = worldVelocity.magnitude;
        float remaining = travel;
        // A still fireball gets a placeholder direction; travel 0 skips the block cast, and
        // targets only register if the start point is already inside them.
        Ray ray = new(fromPoint, travel > 1.0E-8f ? worldVelocity / travel : Vector3.forward);
        bool hit = false;
        bool hitPlayer = false;
        MinecraftNpcHealth hitNpc = null;
        RaycastHit blockHit = default;
        if (travel > 1.0E-8f && RaycastSolid(motor, ray, travel, out blockHit))
        { hit = true; remaining = blockHit.distance; }
        // The owner is skipped until the fireball has moved clear of it; entity hitboxes
        // grow after two ticks, up to 0.3 block.
        if (!leftOwner)
        {
            Bounds ownerMotion = HitBounds;
            // Expand adds two blocks to the size, so one block on each side, and the box is then
            // stretched by this tick's motion.
            ownerMotion.Expand(2f * motor.unitsPerBlock);
            ownerMotion.Encapsulate(ownerMotion.center + worldVelocity);
            leftOwner = owner == null || !ownerMotion.Intersects(owner.HitBounds);
        }
        // The margin is 0 through age 2 and grows by 0.05 block per tick, reaching its 0.3 block
        // cap at age 8.
        float margin = Mathf.Clamp((age - 2) / 20f, 0f, 0.3f) * motor.unitsPerBlock;
        foreach (MinecraftNpcHealth candidate in MinecraftNpcHealth.All)
        {
            if (candidate == null || !candidate.IsAvailable || (!leftOwner && candidate == owner)) continue;
            float distance = candidate.IntersectAttackRay(ray, margin, out float npcDistance) ? npcDistance : float.PositiveInfinity;
            // Each target is kept only if no farther than the current nearest, so on a tie the
            // later check wins.
            if (distance <= remaining) { remaining = distance; hit = true; hitNpc = candidate; hitPlayer = false; }
        }
        MinecraftPlayerStats stats = manager.GetComponent<MinecraftPlayerStats>();
        if (!manager.isCreative && !manager.isSpectator && !stats.IsDead)
        {
            float playerHeight = motor.Simulation != null ? (float)motor.Simulation.Height : 1.8f;
            float unitsPerBlock = motor.unitsPerBlock;
            Bounds playerBounds = new(manager.transform.position + Vector3.up * playerHeight * unitsPerBlock * 0.5f,
                new Vector3(0.6f, playerHeight, 0.6f) * unitsPerBlock);
            // Expand by twice the margin grows each side by the margin.
            playerBounds.Expand(2f * margin);
            // A fireball starting inside the player hits at distance 0; otherwise the ray's entry
            // distance is used.
            float playerDistance = playerBounds.Contains(fromPoint) ? 0f
                : travel > 1.0E-8f && playerBounds.IntersectRay(ray, out float exit) ? exit : float.PositiveInfinity;
            if (playerDistance <= remaining)
            { remaining = playerDistance; hit = true; hitNpc = null; hitPlayer = true; }
        }
        MinecraftPaintings paintings = manager.GetComponent<MinecraftPaintings>();
        // Paintings, frames and crystals are searched only up to the current nearest distance, so
        // each later hit found is at least as close and replaces the earlier target.
        float paintingDistance = remaining;
        MinecraftPaintings.Painting paintingHit = paintings?.FindProjectileTarget(ray, remaining, out paintingDistance);
        if (paintingHit != null) { remaining = paintingDistance; hit = true; hitNpc = null; hitPlayer = false; }
        MinecraftItemFrames frames = manager.GetComponent<MinecraftItemFrames>();
        float frameDistance = remaining;
        MinecraftItemFrames.Frame frameHit = frames?.FindProjectileTarget(ray, remaining, out frameDistance);
        if (frameHit != null) { remaining = frameDistance; paintingHit = null; hit = true; hitNpc = null; hitPlayer = false; }
        MinecraftEndCrystals endCrystals = manager.GetComponent<MinecraftEndCrystals>();
        float crystalDistance = remaining;
        MinecraftEndCrystals.Crystal crystalHit = endCrystals?.FindProjectileTarget(ray, remaining, out crystalDistance);
        if (crystalHit != null) { remaining = crystalDistance; frameHit = null; paintingHit = null; hit = true; hitNpc = null; hitPlayer = false; }
        // Moves by the fraction of the step up to the nearest hit; with no hit remaining equals
        // travel and the full step is taken.
        position = position + velocity * (travel > 1.0E-8f ? remaining / travel : 0.0);
        transform.position = motor.ToWorld(position);
        age++;
        if (hit)
        {
            if (hitNpc != null && hitNpc.EntityId == "minecraft:breeze")
            {
                // A breeze reverses the fireball at half speed and halves its acceleration only
                // once per breeze in a row; in both cases the fireball stops at the contact point
                // without exploding.
                if (lastDeflectedBy != hitNpc)
                {
                    lastDeflectedBy = hitNpc;
                    velocity = velocity * -0.5;
                    accelerationPower *= 0.5;
                    MinecraftAudio.PlayAt("entity.breeze.deflect", transform.position);
                }
                return;
            }
            // An end crystal hit has no direct effect here and only triggers the explosion below.
            if (crystalHit != null) { }
            else if (frameHit != null) frames.DamageFrame(frameHit, PlayerOwned && manager.isCreative, owner != null);
            else if (paintingHit != null) paintings.DamagePainting(paintingHit, PlayerOwned && manager.isCreative, owner != null);
            else if (hitNpc != null)
            {
                Vector3 attacker = PlayerOwned ? manager.transform.position : owner != null ? owner.FeetPosition : fromPoint;
                // A player's fireball hitting a ghast deals 1000 damage through the plain Damage
                // call; every other NPC hit takes 6 fireball-typed damage.
                bool damaged = PlayerOwned && hitNpc.EntityId == "minecraft:ghast"
                    ? hitNpc.Damage(1000f, attacker, false, false, 0f, false, false, true)
                    : hitNpc.DamageByType(6f, attacker, "minecraft:fireball", PlayerOwned, owner, 0f);
                if (damaged && PlayerOwned) manager.GetComponent<MinecraftCombat>()?.NotifyPlayerAttack(hitNpc);
            }
            else if (hitPlayer)
            {
                MinecraftDeathMessageContext.Record("minecraft:fireball", OwnerName, "Fireball");
                stats.DamageByType(6f, "minecraft:fireball", fromPoint, owner != null);
            }
            else if (blockHit.collider != null)
            {
                // Both handlers receive the placed block owning the hit collider, or null for
                // other geometry.
                manager.GetComponent<MinecraftDecorations>()?.ProjectileHit(blockHit.collider.GetComponentInParent<MinecraftPlacedBlock>(), blockHit.point, blockHit.normal);
                manager.GetComponent<MinecraftContainers>()?.PotProjectileHit(blockHit.collider.GetComponentInParent<MinecraftPlacedBlock>(), owner != null, "minecraft:fireball", null, PlayerOwned);
            }
            // Sculk and the explosion follow every non-breeze hit, whatever was struck.
            MinecraftSculk.Emit(2, transform.position, PlayerOwned, false, owner, true);
            Explode();
            return;
        }
        // In water four bubbles trail a quarter of the world-space step behind the start point; in
        // air one smoke particle sits half a block above the current position.
        int particles = inWater ? 4 : 1;
        for (int i = 0; i < particles; i++)
            MinecraftVisualEffects.SourceParticle(inWater ? "bubble" : "smoke",
                inWater ? fromPoint - worldVelocity * 0.25f : transform.position + Vector3.up * 0.5f * motor.unitsPerBlock,
                inWater ? worldVelocity : Vector3.zero);
        // Fireballs that fall below block height -128 are removed without exploding.
        if (position.y < -128.0) Discard();
    }

    private void Explode()
    {
        if (Discarded) return;
        // The mob_griefing rule feeds both flags passed to Explode.
        bool grief = MinecraftCommandRules.GetBool("mob_griefing");
        MinecraftExplosives.Explode(motor.ToWorld(position), explosionPower, gameObject, grief, grief);
        Discard();
    }

    public void Render(float alpha)
    {
        if (Discarded || visual == null) return;
        // Alpha is clamped so values outside 0..1 cannot place the fireball beyond its tick
        // endpoints.
        transform.position = Vector3.Lerp(motor.ToWorld(previous), motor.ToWorld(position), Mathf.Clamp01(alpha));
        if (manager.minecraftCamera == null) return;
        visual.rotation = manager.minecraftCamera.transform.rotation;
        // During the first two ticks the sprite shows only when the camera is at least 3.5 blocks
        // away, since 12.25 is 3.5 squared.
        visual.gameObject.SetActive(age >= 2
            || (manager.minecraftCamera.transform.position - transform.position).sqrMagnitude >= 12.25f * motor.unitsPerBlock * motor.unitsPerBlock);
    }

    public static bool RaycastSolid(MinecraftPlayerController motor, Ray ray, float distance, out RaycastHit nearest)
    {
        nearest = default; bool any = false;
        // Backface hits are switched on so a ray starting inside a collider still reports it, and
        // the global setting is restored in finally even if a query throws.
        bool previous = Physics.queriesHitBackfaces;
        try
        {
            Physics.queriesHitBackfaces = true;
            foreach (RaycastHit candidate in Physics.RaycastAll(ray, distance, ~0, QueryTriggerInteraction.Ignore))
            {
                Collider collider = candidate.collider;
                // Colliders of the controller itself, NPCs and projectiles are skipped; NPCs and
                // the player are tested separately with their own bounds.
                if (motor.IsSelf(collider) || collider.GetComponentInParent<MinecraftNpcHealth>() != null
                    || collider.GetComponentInParent<MinecraftProjectile>() != null
                    || collider.GetComponentInParent<MinecraftLargeFireball>() != null
                    || collider.GetComponentInParent<MinecraftBossProjectile>() != null) continue;
                // RaycastAll returns hits in no set order, so the nearest is chosen by distance.
                if (!any || candidate.distance < nearest.distance)
                { nearest = candidate; any = true; }
            }
        }
        finally { Physics.queriesHitBackfaces = previous; }
        return any;
    }

    public void Discard()
    {
        // Repeated calls do nothing; deactivating hides the object at once because Destroy takes
        // effect later in the frame.
        if (Discarded) return;
        Discarded = true;
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    /// <summary>
    /// The mesh and material created in Initialize belong to this fireball and are freed with it.
    /// </summary>
    private void OnDestroy() { if (mesh) Destroy(mesh); if (material) Destroy(material); }
}
