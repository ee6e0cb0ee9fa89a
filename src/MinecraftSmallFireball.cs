/*
 * Simulates a small fireball projectile one tick at a time in block units, and Render interpolates
 * its drawn position between ticks. Each tick it updates the velocity and casts a ray along the
 * step. Blocks, NPCs, the player, paintings, item frames and end crystals can each shorten the
 * step to a nearer hit. The fireball then moves only as far as the nearest hit. On a hit it
 * deflects off a breeze or applies damage, fire and other effects, then discards itself. It also
 * registers as a command entity that can read its position, teleport it and discard it.
 */
using System;
using SchoolMinecraft;
using UnityEngine;
using CM = SchoolMinecraft;

/// <summary>Small Fireball projectile with an optional owner.</summary>
public sealed class MinecraftSmallFireball : MonoBehaviour
{
    double acceleration = 0.1;
    MinecraftIntegrationManager manager;
    MinecraftPlayerController motor;
    /// <summary>
    /// lastDeflectedBy stops the same breeze deflecting the fireball on consecutive ticks.
    /// </summary>
    MinecraftNpcHealth owner, lastDeflectedBy;
    CM.DVec position, previous, velocity;
    /// <summary>
    /// hadOwner records that an owner was given, so the fireball is discarded once that owner is
    /// gone; leftOwner latches true once the fireball clears the owner.
    /// </summary>
    bool leftOwner, hadOwner;
    int age;
    Transform visual; Mesh mesh; Material material;

    public bool Discarded { get; private set; }
    public CM.DVec CommandMotion => velocity;
    public double CommandAcceleration => acceleration;

    public void ConfigureCommandMotion(CM.DVec motion, double acceleration = 0.1)
    {
        if (double.IsNaN(motion.x) || double.IsNaN(motion.y) || double.IsNaN(motion.z) || double.IsInfinity(motion.x)
            || double.IsInfinity(motion.y) || double.IsInfinity(motion.z) || double.IsNaN(acceleration)
            || double.IsInfinity(acceleration))
            throw new MinecraftCommandException("Projectile motion and acceleration must be finite");
        // Non-finite input throws, and each component larger than 10 in magnitude becomes 0, so
        // (12, 3, -4) becomes (0, 3, -4); acceleration is kept as given.
        velocity = new CM.DVec(Math.Abs(motion.x) <= 10 ? motion.x : 0, Math.Abs(motion.y) <= 10 ? motion.y : 0,
            Math.Abs(motion.z) <= 10 ? motion.z : 0);
        this.acceleration = acceleration;
    }

    public void Initialize(MinecraftIntegrationManager manager, Vector3 feet, Vector3 direction,
        MinecraftNpcHealth owner)
    {
        this.manager = manager; motor = manager.minecraftController; this.owner = owner; hadOwner = owner; position = previous = motor.ToBlocks(feet);
        transform.position = feet;
        // The starting speed is 0.1 per tick along the normalised direction.
        var motion = direction.normalized; velocity = new CM.DVec(motion.x, motion.y, motion.z) * 0.1;
        var quad = new GameObject("Small fire charge").transform; quad.SetParent(transform, false);
        quad.localPosition = Vector3.up * 8f / 64 * motor.unitsPerBlock; quad.localScale = Vector3.one * 0.5f * motor.unitsPerBlock; visual = quad;
        var sprite = MinecraftItemRegistry.WorldSprite(new MinecraftItemStack("minecraft:fire_charge")) as Texture2D;
        if (sprite != null)
        {
            mesh = MinecraftHeldItemView.BuildMesh(sprite);
            if (mesh != null)
            {
                material = new Material(Resources.Load<Shader>("MinecraftBlock")) { name = "Source small fireball", mainTexture = sprite };
                quad.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                quad.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
        }
        MinecraftCommandEntity.Register(gameObject, "minecraft:small_fireball", "Small Fireball", 5f / 16,
            () => motor.ToWorld(position),
            destination => { position = previous = motor.ToBlocks(destination); transform.position = destination; }, Discard);
    }

    public void SimulateTick()
    {
        if (Discarded || !manager || !manager.isMinecraftMode || manager.WorldPaused) return;
        // An owner that was given but is now destroyed discards the fireball.
        if (hadOwner && !owner) { Discard(); return; }
        previous = position;
        var world = motor.ToWorld(position);
        var fluids = manager.GetComponent<MinecraftFluids>();
        var block = MinecraftBlockWorld.WorldCell(world);
        var inWater = fluids && fluids.At(block).kind == "minecraft:water"
            && position.y < block.y + fluids.Height(block);
        if (inWater)
            for (var i = 0; i < 4; i++)
                MinecraftVisualEffects.SourceParticle("bubble", world - motor.ToWorld(velocity) * .25f,
                    motor.ToWorld(velocity));
        velocity = MinecraftLargeFireball.TickVelocity(velocity, acceleration, inWater);
        var move = motor.ToWorld(velocity);
        var distance = move.magnitude;
        var best = distance;
        var ray = new Ray(world, distance > 1e-8f ? move / distance : Vector3.forward);
        var hit = false;
        var hitPlayer = false;
        MinecraftNpcHealth hitNpc = null;
        RaycastHit block3d = default;
        // best starts at the full step length and each later test may only lower it, so the
        // nearest target wins.
        if (distance > 1e-8f && MinecraftLargeFireball.RaycastSolid(motor, ray, distance, out block3d))
        { best = block3d.distance; hit = true; }
        if (!leftOwner)
        {
            var bounds = new Bounds(world + Vector3.up * 5f / 32 * motor.unitsPerBlock,
                Vector3.one * 10f / 32 * motor.unitsPerBlock);
            bounds.Expand(2 * motor.unitsPerBlock); bounds.Encapsulate(bounds.center + move);
            // The fireball's box grows by one block on each side and stretches to this tick's end
            // point; the owner is excluded from hits until that swept box stops touching it.
            leftOwner = !owner || !bounds.Intersects(owner.HitBounds);
        }
        // Padding ramps from 0 at age 2 to 0.3 blocks at age 8; age 5 gives 0.15.
        var entityPadding = Mathf.Clamp((age - 2) / 20f, 0, .3f) * motor.unitsPerBlock;
        foreach (var npc in MinecraftNpcHealth.All)
            if (npc && npc.IsAvailable && (npc != owner || leftOwner) && npc.IntersectAttackRay(ray, entityPadding, out var npcDistance) && npcDistance <= best)
            { hit = true; best = npcDistance; hitNpc = npc; hitPlayer = false; }
        var playerStats = manager.GetComponent<MinecraftPlayerStats>();
        if (!manager.isCreative && !manager.isSpectator && !playerStats.IsDead)
        {
            var player = motor.Simulation; var height = (float)player.Height; var unit = motor.unitsPerBlock;
            var bounds = new Bounds(manager.transform.position + Vector3.up * height * unit / 2,
                new Vector3(.6f, height, .6f) * unit);
            // Expand grows the total size, so the padding is doubled to add it on every side; a
            // start point inside the box counts as distance 0.
            bounds.Expand(2 * entityPadding); var playerDistance = bounds.Contains(world) ? 0 : distance > 1e-8f && bounds.IntersectRay(ray, out var pd) ? pd : float.PositiveInfinity;
            if (playerDistance <= best)
            { hit = true; best = playerDistance; hitNpc = null; hitPlayer = true; }
        }
        float paintingBest = best;
        var paintings = manager.GetComponent<MinecraftPaintings>();
        var painting = paintings == null ? null : paintings.FindProjectileTarget(ray, best,
            out paintingBest);
        if (painting != null) { best = paintingBest; hit = true; hitNpc = null; hitPlayer = false; }
        float frameBest = best;
        var frames = manager.GetComponent<MinecraftItemFrames>();
        var frame = frames == null ? null : frames.FindProjectileTarget(ray, best,
            out frameBest);
        if (frame != null) { best = frameBest; painting = null; hit = true; hitNpc = null; hitPlayer = false; }
        float crystalBest = best;
        var crystals = manager.GetComponent<MinecraftEndCrystals>();
        var crystal = crystals == null ? null : crystals.FindProjectileTarget(ray, best,
            out crystalBest);
        if (crystal != null) { best = crystalBest; frame = null; painting = null; hit = true; hitNpc = null; hitPlayer = false; }
        // Scales the step to stop at the hit: a step of length 1 with best 0.4 moves 40 percent of
        // the velocity.
        position += velocity * (distance > 1e-8f ? best / distance : 0);
        transform.position = motor.ToWorld(position); age++;
        if (hit)
        {
            if (hitNpc && hitNpc.EntityId == "minecraft:breeze")
            {
                if (lastDeflectedBy != hitNpc)
                {
                    // Reverses and halves the velocity and halves the acceleration, then keeps
                    // flying without discarding.
                    lastDeflectedBy = hitNpc; velocity *= -.5; acceleration *= .5;
                    MinecraftAudio.PlayAt("entity.breeze.deflect", transform.position);
                }
                return;
            }
            var pots = manager.GetComponent<MinecraftContainers>();
            // The pot callback runs only when the block was the nearest thing hit.
            if (crystal == null && frame == null && painting == null && !hitNpc && !hitPlayer
                && block3d.collider) pots?.PotProjectileHit(block3d.collider.GetComponentInParent<MinecraftPlacedBlock>(),
                    owner, "minecraft:small_fireball");
            if (crystal == null) { if (frame != null) frames.DamageFrame(frame, false, owner);
            else if (painting != null) paintings.DamagePainting(painting, false, owner);
            else if (hitNpc)
            { if (hitNpc.DamageByType(5, owner ? owner.FeetPosition : world, "minecraft:fireball", false, owner))
                    hitNpc.Ignite(100); }
            else if (hitPlayer)
            { MinecraftDeathMessageContext.Record("minecraft:fireball", owner ? owner.DisplayName : null,
                    "Small Fireball");
                if (playerStats.DamageByType(5, "minecraft:fireball", world, owner)) playerStats.Ignite(100); }
            else if (block3d.collider && (!owner || MinecraftCommandRules.GetBool("mob_griefing")))
            { var faceNormal = MinecraftBlockWorld.FacingNormal(block3d.normal, ray);
                // Steps 0.002 out along the facing normal to reach the cell just in front of the
                // hit face, which is lit only if empty.
                var cell = MinecraftBlockWorld.WorldCell(block3d.point + faceNormal * .002f);
                if (!manager.GetComponent<MinecraftBlockWorld>().BlockAt(cell))
                    manager.GetComponent<MinecraftFire>()?.Ignite(cell); } }
            MinecraftSculk.Emit(2, transform.position, false, false, owner, true);
            Discard(); return;
        }
        MinecraftVisualEffects.SourceParticle("smoke", transform.position + Vector3.up * .5f * motor.unitsPerBlock, Vector3.zero);
        if (!hit && position.y < -128) Discard();
    }

    public void Render(float alpha)
    {
        if (Discarded || !visual) return;
        transform.position = Vector3.Lerp(motor.ToWorld(previous), motor.ToWorld(position), alpha);
        if (manager.minecraftCamera)
        { visual.rotation = manager.minecraftCamera.transform.rotation;
            // During the first two ticks the visual is hidden while the camera is within 3.5
            // blocks, since 12.25 is 3.5 squared.
            visual.gameObject.SetActive(age >= 2 || (manager.minecraftCamera.transform.position - transform.position).sqrMagnitude >= 12.25f * motor.unitsPerBlock * motor.unitsPerBlock); }
    }
    /// <summary>
    /// Repeat calls do nothing after the first.
    /// </summary>
    public void Discard() { if (Discarded) return; Discarded = true; gameObject.SetActive(false); Destroy(gameObject); }
    void OnDestroy()
    {
        // Frees the mesh and material created in Initialize.
        if (mesh) Destroy(mesh);
        if (material) Destroy(material);
    }
}
