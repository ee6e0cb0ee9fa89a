/*
 * Drives the player body with a fixed-rate block physics simulation and converts between scene
 * units and block units through unitsPerBlock. Each frame, Update reads input and hands the frame
 * time to AdvanceSimulation, which runs whole 0.05-second ticks. Each tick runs the optional
 * helper components and the world tick, samples the environment, steps the physics and writes the
 * result to the transform and to a separate proxy collider object. EnterMode must run first
 * because it creates Simulation and World, and ExitMode clears Simulation so that ticking stops.
 * Any move of the transform or proxy that the controller did not make itself is treated as a
 * teleport.
 */
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;

/// <summary>
/// An execution order of 200 makes this Update run after components with a lower order in the same
/// frame.
/// </summary>
[RequireComponent(typeof(CharacterController))]
[DefaultExecutionOrder(200)]
public class MinecraftPlayerController : MonoBehaviour
{
    [Header("Java 26.3 — one block in school units")]
    public float unitsPerBlock = 2.5f;
    public MinecraftAttributes attributes = new MinecraftAttributes();
    public float mcWalkSpeed = 4.317f;
    [Header("Runtime state")] public bool isActive;
    public bool isGrounded, isSprinting, isSneaking, isFlying, isSwimming, isCrawling, isGliding;
    public float swingProgress;
    public MinecraftPhysics Simulation { get; private set; }
    public MinecraftCollisionWorld World { get; private set; }
    public float EyeHeight { get { return Simulation != null ? Simulation.EyeHeight : 1.62f; } }
    /// <summary>
    /// This is the fraction of the next tick already elapsed. An accumulator of 0.02 gives 0.4.
    /// </summary>
    public float RenderAlpha { get { return Mathf.Clamp01((float)(accumulator / 0.05)); } }
    /// <summary>
    /// Interpolates between the position at the start of the last tick and the current one.
    /// Vector3.Lerp clamps the factor, so the unclamped ratio is harmless here.
    /// </summary>
    public Vector3 RenderPosition { get { return !isActive || Simulation == null ? transform.position : Vector3.Lerp(previousPosition, transform.position, (float)(accumulator / 0.05)); } }
    /// <summary>
    /// Simulation velocity is in blocks per tick, so it is scaled by unitsPerBlock and by 20 ticks
    /// per second. At 0.1 blocks per tick and 2.5 units per block, that gives 5 units per second.
    /// </summary>
    public Vector3 Velocity { get { return Simulation != null ? ToWorld(Simulation.velocity) * 20f : Vector3.zero; } }
    public bool HeadUnderwater { get; private set; }
    public bool HeadObstructed { get; private set; }
    public bool InLava { get; private set; }
    public bool InFire { get; private set; }
    public bool InPowderSnow { get; private set; }
    /// <summary>
    /// The raw per-tick swing value; swingProgress is the interpolated one for rendering.
    /// </summary>
    public float TickSwingProgress { get { return currentSwing; } }
    MinecraftIntegrationManager manager;
    MinecraftPlayerStats stats;
    PlayerScript baldi;
    MinecraftCamera view;
    MinecraftBodyProxy proxy;
    BoxCollider bodyBox;
    /// <summary>
    /// Leftover seconds, kept below one 0.05-second tick after each AdvanceSimulation call.
    /// </summary>
    double accumulator;
    /// <summary>
    /// previousPosition is the start of the latest tick and is used for interpolation.
    /// lastAppliedPosition is what ApplyTransform last wrote, which lets Update spot outside moves.
    /// </summary>
    Vector3 previousPosition, lastAppliedPosition;
    MinecraftInput sampled;
    /// <summary>
    /// Set from the surface under the feet in SampleEnvironment and used to scale fall damage in
    /// the same tick.
    /// </summary>
    float landingMultiplier = 1f;
    /// <summary>
    /// Reused every tick so that collecting eye shapes does not allocate a new list.
    /// </summary>
    readonly List<DBox> eyeShapes = new List<DBox>();
    float oldSwing, currentSwing;
    int swingTicks, swingDuration;
    bool swinging;
    /// <summary>
    /// Each of these may stay null, and the code checks for that before using them.
    /// </summary>
    void Awake() { manager = GetComponent<MinecraftIntegrationManager>(); stats = GetComponent<MinecraftPlayerStats>(); baldi = GetComponent<PlayerScript>(); }
    public void EnterMode(Vector3 feet)
    {
        // Builds the collision world before the physics state, because Move below needs it. It
        // also clears the timing, input and swing state so nothing carries over from an earlier
        // session.
        unitsPerBlock = Mathf.Max(0.01f, unitsPerBlock); World = new MinecraftCollisionWorld(transform, unitsPerBlock); Simulation = new MinecraftPhysics { position = ToBlocks(feet), attributes = attributes }; accumulator = 0; sampled = default; swinging = false; oldSwing = currentSwing = 0;
        transform.position = feet; previousPosition = lastAppliedPosition = feet;
        // The proxy is created once and then reused. Its rigidbody is kinematic with no gravity,
        // so only ApplyTransform moves it.
        if (proxy == null) { GameObject go = new GameObject("Player"); go.layer = gameObject.layer; proxy = go.AddComponent<MinecraftBodyProxy>(); proxy.owner = this; bodyBox = go.AddComponent<BoxCollider>(); Rigidbody body = go.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false; }
        proxy.gameObject.SetActive(true); isActive = true;
        view = manager != null && manager.minecraftCamera != null ? manager.minecraftCamera.GetComponent<MinecraftCamera>() : null;
        // A 0.001-block downward move settles the body onto the floor so that onGround is correct
        // before the first tick. The spawn point is captured after ApplyTransform, so it is the
        // settled position.
        SampleEnvironment(); if (stats != null) stats.TrackFallLocation(); Simulation.Move(new DVec(0, -0.001, 0), sampled, World); ApplyTransform(); SyncState(); if (stats != null) stats.CaptureSpawn(transform.position);
    }
    /// <summary>
    /// World is kept, but clearing Simulation makes Update and SimulateTick return at once.
    /// </summary>
    public void ExitMode() { isActive = isGrounded = isSprinting = isSneaking = isFlying = isSwimming = isCrawling = isGliding = false; accumulator = 0; swingProgress = 0; swinging = false; oldSwing = currentSwing = 0; if (proxy != null) proxy.gameObject.SetActive(false); Simulation = null; }
    void OnDestroy() { if (proxy != null) Destroy(proxy.gameObject); }
    public void Teleport(Vector3 feet)
    {
        GetComponent<MinecraftEntityWorld>()?.ReleaseShoulderParrots(true);
        GetComponent<MinecraftWindChargeImpulse>()?.ResetContext();
        transform.position = feet;
        // Clearing velocity and fall distance keeps a teleport from carrying momentum or counting
        // as a fall.
        if (Simulation != null) { Simulation.position = ToBlocks(feet); Simulation.velocity = default; Simulation.fallDistance = 0; }
        // Setting previousPosition to the target and zeroing the accumulator stops RenderPosition
        // from sliding across the jump.
        previousPosition = lastAppliedPosition = feet; accumulator = 0; ApplyTransform();
    }
    public void RefreshWorld() { World?.Refresh(); }
    public void RefreshWorld(Transform movedRoot) { World?.UpdateHierarchy(movedRoot); }
    /// <summary>
    /// Places the player on a mount. Velocity and fall distance are cleared so leaving the mount
    /// starts from rest.
    /// </summary>
    public void SetRidingPosition(Vector3 feet)
    {
        if (!isActive || Simulation == null) return;
        Simulation.position = ToBlocks(feet);
        Simulation.velocity = default;
        Simulation.fallDistance = 0;
        ApplyTransform();
        SyncState();
    }

    public void ApplyPistonPush(DVec movement)
    {
        if (!isActive || Simulation == null || World == null) return;
        // The movement is in blocks and goes through collision with empty input, so a push cannot
        // pass through shapes.
        Simulation.Move(movement, default, World);
        ApplyTransform();
        SyncState();
    }

    public void RestoreUniverseSimulation(MinecraftPhysics saved)
    {
        if (saved == null || !isActive) return;
        Simulation = saved;
        // Puts back this controller's attributes instance on the restored state so later changes
        // to attributes reach it.
        Simulation.attributes = attributes;
        accumulator = 0;
        sampled = default;
        previousPosition = lastAppliedPosition = ToWorld(Simulation.position);
        ApplyTransform();
        SyncState();
    }
    void Update()
    {
        if (!isActive || Simulation == null) return;
        // While paused no time builds up, and previousPosition matches the transform so
        // RenderPosition stays still.
        if (manager != null && manager.WorldPaused) { accumulator = 0; previousPosition = transform.position; return; }
        if (stats != null && stats.IsDead)
        {
            // Time keeps advancing with empty input, and SimulateTick then takes its dead branch.
            double deadElapsed = Time.deltaTime; AdvanceSimulation(deadElapsed, default); return;
        }

        // Apply external position changes only outside the fixed Minecraft integrator.
        if (proxy != null && (proxy.transform.position - proxy.lastSyncedPosition).sqrMagnitude > 0.001f) Teleport(proxy.transform.position - Vector3.up * (baldi != null ? baldi.height : 4f));
        else if ((transform.position - lastAppliedPosition).sqrMagnitude > 0.001f) Teleport(transform.position);

        // When input is blocked, every movement key reads false; sneak and sprint come from
        // MinecraftControlOptions, which receives the same flag.
        bool input = manager != null && manager.InputBlocked;
        MinecraftControlOptions.Movement(input, out bool sneakHeld, out bool sprintHeld);
        // Yaw comes from the body transform, and pitch comes from the camera, or 0 when there is
        // none.
        sampled = new MinecraftInput { forward = !input && MinecraftOptions.GetKey("forward"), backward = !input && MinecraftOptions.GetKey("back"), left = !input && MinecraftOptions.GetKey("left"), right = !input && MinecraftOptions.GetKey("right"), jump = !input && MinecraftOptions.GetKey("jump"), sneak = sneakHeld, sprint = sprintHeld, yaw = transform.eulerAngles.y, pitch = view != null ? view.xRotation : 0 };
        double amount = Time.deltaTime;
        AdvanceSimulation(amount, sampled);
        // When currentSwing has fallen below oldSwing (a swing ended or restarted), 1 is added so
        // the value keeps moving forward. For example, old 0.8, current 0 and alpha 0.5 give 0.9.
        swingProgress = Mathf.Lerp(oldSwing, currentSwing >= oldSwing ? currentSwing : currentSwing + 1f, RenderAlpha);
    }

    /// <summary>
    /// Consumes elapsed wall time as a fixed number of 20 Hz Java ticks.
    /// Remainder time persists in <see cref="accumulator"/>.
    /// </summary>
    public int AdvanceSimulation(double elapsedSeconds, MinecraftInput input)
    {
        if (double.IsNaN(elapsedSeconds) || double.IsInfinity(elapsedSeconds) || elapsedSeconds < 0)
            throw new System.ArgumentOutOfRangeException(nameof(elapsedSeconds));

        int produced = 0;
        accumulator += elapsedSeconds;
        const double epsilon = 1e-9;
        // The epsilon lets sums of frame times that land just under 0.05 still produce a tick. The
        // clamp below removes the tiny negative this can leave. The loop has no upper bound: 0.12
        // s gives 2 ticks with 0.02 left, and 1 s gives 20 ticks.
        while (accumulator + epsilon >= 0.05)
        {
            accumulator -= 0.05;
            if (accumulator < 0) accumulator = 0;
            SimulateTick(input);
            ++produced;
        }
        return produced;
    }

    /// <summary>
    /// Goes up once per world tick, including ticks while the player is dead.
    /// </summary>
    public int WorldTickCount { get; private set; }

    /// <summary>
    /// Ticks the world subsystems in this fixed order. Any component missing from the object is
    /// skipped.
    /// </summary>
    void SimulateWorldTick()
    {
        ++WorldTickCount;
        GetComponent<MinecraftBlockWorld>()?.Tick();
        // Java 26.3 boats exist as living vehicle entities even when no player is aboard.
        GetComponent<MinecraftBoats>()?.Tick();
        GetComponent<MinecraftEntityWorld>()?.SimulateTick();
        GetComponent<MinecraftExplosives>()?.Tick();
        GetComponent<MinecraftFire>()?.Tick();
        GetComponent<MinecraftFallingBlocks>()?.Tick();
        GetComponent<MinecraftFarming>()?.Tick();
        GetComponent<MinecraftPairedBlocks>()?.Tick();
        GetComponent<MinecraftBlockConnections>()?.Tick();
        GetComponent<MinecraftContainers>()?.Tick();
        GetComponent<MinecraftBeacons>()?.Tick();
        GetComponent<MinecraftSculk>()?.Tick();
        GetComponent<MinecraftDriedGhasts>()?.Tick();
        GetComponent<MinecraftVisualEffects>()?.Tick();
        GetComponent<MinecraftTerrainParticles>()?.Tick();
        GetComponent<MinecraftRedstoneWorld>()?.Tick();
        GetComponent<MinecraftCommandBlockEntities>()?.Tick();
        GetComponent<MinecraftPistons>()?.Tick();
        GetComponent<MinecraftRails>()?.Tick();
        GetComponent<MinecraftFluids>()?.Tick();
        GetComponent<MinecraftDecorations>()?.Tick();
        GetComponent<MinecraftTotemPresentation>()?.Tick();
    }
    public void SimulateTick(MinecraftInput input)
    {
        if (Simulation == null) return;
        if (stats != null && stats.IsDead)
        {
            // While dead, only leads, combat and the world keep ticking.
            GetComponent<MinecraftLeads>()?.Tick();
            GetComponent<MinecraftCombat>()?.Tick();
            SimulateWorldTick();
            return;
        }
        // Captured before anything moves, so interpolation and swing blending span exactly this
        // tick.
        previousPosition = transform.position;
        oldSwing = currentSwing;
        if (swinging)
        {
            // currentSwing is swingTicks divided by swingDuration. With a duration of 6 it climbs
            // 0, 1/6 … 1, then on the eighth tick swingTicks 7 exceeds 6 and the swing ends at 0.
            // A duration of 0 or less leaves currentSwing unchanged until then.
            if (swingDuration > 0) currentSwing = Mathf.Min(swingTicks / (float)swingDuration, 1f);
            if (swingTicks++ > swingDuration) { swinging = false; currentSwing = 0; }
        }
        else currentSwing = 0;
        GetComponent<MinecraftEquipment>()?.Tick();
        GetComponent<MinecraftPlayerEffects>()?.SimulateTick();
        GetComponent<MinecraftItemUse>()?.Tick();
        GetComponent<MinecraftLeads>()?.Tick();
        GetComponent<MinecraftCombat>()?.Tick();
        GetComponent<MinecraftEntityWorld>()?.SetAnimalRiderInput(input);
        SimulateWorldTick();
        SampleEnvironment();
        Simulation.creative = manager != null && manager.isCreative;
        Simulation.spectator = manager != null && manager.isSpectator;
        // Sprinting is allowed only when hunger is above 6, or when there are no stats.
        Simulation.canSprint = stats == null || stats.hunger > 6;
        if (baldi != null && baldi.jumpRope) input.forward = input.backward = input.left = input.right = false;
        // The physics step runs only when the player is on no vehicle. Otherwise the per-tick
        // outputs are zeroed so stale exhaustion or damage values are not applied below.
        if (GetComponent<MinecraftCushions>()?.IsRiding != true &&
            GetComponent<MinecraftRails>()?.IsRiding != true &&
            GetComponent<MinecraftBoats>()?.IsRiding != true &&
            GetComponent<MinecraftEntityWorld>()?.IsRidingHappyGhast != true &&
            GetComponent<MinecraftEntityWorld>()?.IsRidingLlama != true &&
            GetComponent<MinecraftEntityWorld>()?.IsRidingAnimal != true)
            Simulation.Tick(input, World);
        else
        {
            Simulation.exhaustionThisTick = 0;
            Simulation.fallDamageThisTick = 0;
            Simulation.flyIntoWallDamageThisTick = 0;
        }
        if (baldi != null && !baldi.bootsActive && !Simulation.creative && !Simulation.spectator)
        {
            Vector3 extra = Vector3.zero;
            // The helper's velocity is scaled by 0.05 or 0.06, converted to blocks and moved with
            // collision. This applies only outside creative and spectator, and while the boots are
            // not active.
            if (baldi.sweeping && baldi.gottaSweep != null) extra = baldi.gottaSweep.velocity * 0.05f;
            else if (baldi.hugging && baldi.firstPrize != null) extra = baldi.firstPrize.velocity * 0.06f;
            if (extra.sqrMagnitude > 0) Simulation.Move(ToBlocks(extra), default, World);
        }
        GetComponent<MinecraftWindChargeImpulse>()?.ApplyLanding(Simulation);
        ApplyTransform(); SyncState();
        // Rider positions follow only after this tick's transform has been applied.
        GetComponent<MinecraftRails>()?.UpdateRiderPosition();
        GetComponent<MinecraftBoats>()?.UpdateRiderPosition();
        GetComponent<MinecraftCushions>()?.UpdateRiderPosition();
        GetComponent<MinecraftEntityWorld>()?.UpdateHappyGhastRiderPosition();
        GetComponent<MinecraftEntityWorld>()?.UpdateLlamaRiderPosition();
        GetComponent<MinecraftEntityWorld>()?.UpdateAnimalRiderPosition();
        GetComponent<MinecraftAudio>()?.TickFootsteps();
        if (stats != null)
        {
            stats.AddExhaustion(Simulation.exhaustionThisTick);
            if (Simulation.fallDamageThisTick > 0)
            {
                // A landing is cushioned if the fluid component reports touching water or the body
                // overlaps any enabled water volume; only then is fall damage cancelled. Otherwise
                // damage is scaled by landingMultiplier from this tick's sampling.
                bool waterPad = GetComponent<MinecraftFluids>()?.TouchingWater(Simulation.Bounds) ?? false;
                if (!waterPad) foreach (MinecraftEnvironmentVolume v in MinecraftEnvironmentVolume.Active)
                {
                    if (v == null || v.kind != MinecraftEnvironmentVolume.Kind.Water ||
                        v.Volume == null || !v.Volume.enabled) continue;
                    Bounds body = new Bounds(ToWorld(Simulation.position + new DVec(0, Simulation.Height / 2, 0)),
                                             new Vector3(0.6f, (float)Simulation.Height, 0.6f) * unitsPerBlock);
                    if (v.Volume.bounds.Intersects(body)) { waterPad = true; break; }
                }
                if (waterPad)
                {
                    Simulation.fallDamageThisTick = 0; Simulation.fallDistance = 0;
                    Simulation.landingFallDistanceThisTick = 0;
                }
                else stats.Damage(Simulation.fallDamageThisTick * landingMultiplier, MinecraftPlayerStats.DamageKind.Fall);
            }
            // Fly-into-wall damage is dealt with its own damage type.
            if (Simulation.flyIntoWallDamageThisTick > 0)
                stats.DamageByType(Simulation.flyIntoWallDamageThisTick, "minecraft:fly_into_wall");
            stats.SimulateTick();
        }
        if (view != null) view.TickView();
        // Sprinting with horizontal movement above 1e-6 squared blocks, in spoop mode and outside
        // creative and spectator, resets guilt.
        if (baldi != null && manager != null && manager.isMinecraftMode && manager.GameController != null && manager.GameController.spoopMode && isSprinting && Simulation.lastMovement.HorizontalSquared > 1e-6 && !Simulation.creative && !Simulation.spectator) baldi.ResetGuilt("running", 0.1f);
    }
    void SyncState()
    {
        // Crawling means the swimming pose without actual swimming.
        isGrounded = Simulation.onGround; isSprinting = Simulation.sprinting; isFlying = Simulation.flying; isSneaking = Simulation.pose == PlayerPose.Crouching; isSwimming = Simulation.swimming; isCrawling = Simulation.pose == PlayerPose.Swimming && !isSwimming; isGliding = Simulation.gliding;
    }
    void ApplyTransform()
    {
        if (Simulation == null) return; transform.position = ToWorld(Simulation.position); lastAppliedPosition = transform.position;
        // The proxy box follows the current pose height, is untagged in creative and spectator,
        // and is disabled in spectator. SyncTransforms makes later raycasts in the same frame see
        // the new position.
        if (proxy == null) return; proxy.transform.SetPositionAndRotation(transform.position, Quaternion.identity); proxy.lastSyncedPosition = proxy.transform.position; proxy.gameObject.tag = manager != null && (manager.isCreative || manager.isSpectator) ? "Untagged" : "Player"; bodyBox.size = new Vector3(0.6f, (float)Simulation.Height, 0.6f) * unitsPerBlock; bodyBox.center = Vector3.up * bodyBox.size.y * 0.5f; bodyBox.enabled = manager == null || !manager.isSpectator; Physics.SyncTransforms();
    }
    void SampleEnvironment()
    {
        // Builds a fresh environment each tick so flags from the previous tick do not persist.
        MinecraftEnvironment env = new MinecraftEnvironment();
        landingMultiplier = 1f;
        Vector3 world = ToWorld(Simulation.position); HeadUnderwater = InLava = InFire = InPowderSnow = false;
        // The ray starts just above the feet and reaches 0.51 blocks down, hits every layer and
        // ignores triggers. RaycastAll results are unordered, so the loop keeps the nearest hit.
        RaycastHit[] hits = Physics.RaycastAll(world + Vector3.up * .01f, Vector3.down, unitsPerBlock * .51f, ~0, QueryTriggerInteraction.Ignore); float nearest = float.PositiveInfinity;
        // Without a surface component, friction is 0.6 and the other factors are neutral. With no
        // hit at all, landingMultiplier stays 1.
        foreach (RaycastHit h in hits) { if (IsSelf(h.collider) || h.distance >= nearest) continue; nearest = h.distance; MinecraftSurface surface = h.collider.GetComponentInParent<MinecraftSurface>(); env.friction = surface != null ? surface.friction : .6f; env.speedFactor = surface != null ? surface.speedFactor : 1; env.jumpFactor = surface != null ? surface.jumpFactor : 1; env.bounce = surface != null ? surface.bounce : 0; landingMultiplier = surface != null ? surface.landingDamageMultiplier : 1f; }
        Bounds body = new Bounds(world + Vector3.up * ((float)Simulation.Height * unitsPerBlock / 2), new Vector3(.6f, (float)Simulation.Height, .6f) * unitsPerBlock);
        foreach (MinecraftEnvironmentVolume volume in MinecraftEnvironmentVolume.Active)
        {
            if (volume == null || volume.Volume == null || !volume.Volume.enabled || !volume.Volume.bounds.Intersects(body)) continue;
            // Volumes that carry MinecraftFluidVolume are left to SamplePlayerEnvironment below.
            if (volume.GetComponent<MinecraftFluidVolume>() != null) continue;
            switch (volume.kind)
            {
                case MinecraftEnvironmentVolume.Kind.Water:
                case MinecraftEnvironmentVolume.Kind.Lava:
                    env.fluid = volume.kind == MinecraftEnvironmentVolume.Kind.Water ? FluidKind.Water : FluidKind.Lava;
                    // Depth is the volume's top minus the feet, in blocks: top 5, feet 2.5 and
                    // scale 2.5 give 1. With several fluid volumes the last one sets the kind and
                    // depth, while flow adds up.
                    env.fluidDepth = (volume.Volume.bounds.max.y - world.y) / unitsPerBlock;
                    // The eye test point is 1/9 block below eye height, and the swim test point is
                    // 0.9 blocks above the feet.
                    env.eyesInWater = env.fluid == FluidKind.Water && volume.Volume.bounds.Contains(world + Vector3.up * (Simulation.EyeHeight - 1f/9f) * unitsPerBlock);
                    env.waterAtSwimHeight = volume.Volume.bounds.Contains(world + Vector3.up * .9f * unitsPerBlock);
                    env.flow += new DVec(volume.flowBlocksPerTick.x, volume.flowBlocksPerTick.y, volume.flowBlocksPerTick.z);
                    break;
                case MinecraftEnvironmentVolume.Kind.Ladder: env.climbable = true; break;
                case MinecraftEnvironmentVolume.Kind.Scaffolding: env.scaffolding = env.climbable = true; break;
                case MinecraftEnvironmentVolume.Kind.Cobweb: env.web = true; break;
                case MinecraftEnvironmentVolume.Kind.Fire: InFire = true; break;
                case MinecraftEnvironmentVolume.Kind.PowderSnow:
                    InPowderSnow = true;
                    // Any overlap sets InPowderSnow, but the physics effect needs the feet point
                    // inside. Leather boots in slot 36 make the snow climbable.
                    if (volume.Volume.bounds.Contains(world + Vector3.up * 0.001f))
                    {
                        env.powderSnow = true;
                        env.climbable |= GetComponent<MinecraftInventory>().GetSlot(36).id == "minecraft:leather_boots";
                    }
                    break;
                // Bubble columns change vertical velocity before the physics step, capped at 0.7
                // up and -0.3 down, and reset fall distance.
                case MinecraftEnvironmentVolume.Kind.BubbleUp: Simulation.velocity.y = System.Math.Min(.7, Simulation.velocity.y + .06); Simulation.fallDistance = 0; break;
                case MinecraftEnvironmentVolume.Kind.BubbleDown: Simulation.velocity.y = System.Math.Max(-.3, Simulation.velocity.y - .03); Simulation.fallDistance = 0; break;
            }
        }
        GetComponent<MinecraftFluids>()?.SamplePlayerEnvironment(env);
        // Frost slows movement by a small, capped amount.
        if (stats != null && stats.frozenTicks > 0 && (nearest < float.PositiveInfinity || InPowderSnow))
            env.frostSlowdown = 0.05f * Mathf.Clamp01(stats.frozenTicks / 140f);
        HeadUnderwater = env.eyesInWater; InLava = env.fluid == FluidKind.Lava;
        // Checks for collision shapes in a thin box around the eye.
        DVec eyePosition = Simulation.position + new DVec(0, Simulation.EyeHeight, 0);
        const double immediateRadius = 0.24000000953674316;
        // A flat box of half-width immediateRadius and a tiny half-height around the eye. Only
        // shapes that truly intersect it set HeadObstructed.
        DBox headCube = new DBox(
            eyePosition - new DVec(immediateRadius, 5.000000237487257E-7, immediateRadius),
            eyePosition + new DVec(immediateRadius, 5.000000237487257E-7, immediateRadius));
        eyeShapes.Clear();
        World.GetShapes(headCube, eyeShapes);
        HeadObstructed = false;
        foreach (DBox shape in eyeShapes)
            if (headCube.Intersects(shape)) { HeadObstructed = true; break; }
        // Assigned last so the physics step sees every field filled above.
        Simulation.environment = env;
    }
    public bool IsSelf(Collider c) { return c.transform.IsChildOf(transform) || (proxy != null && c.gameObject == proxy.gameObject); }
    /// <summary>
    /// A new swing is ignored during the first half of the current one. Duration is 6 ticks, or a
    /// spear's first parameter in seconds × 20. Haste or conduit power subtracts 1 + amplifier;
    /// otherwise mining fatigue adds 2 × (1 + amplifier), so haste amplifier 1 gives 4 ticks.
    /// Progress resets only when a swing starts fresh or its duration changes.
    /// </summary>
    public void TriggerSwing() { if (swinging && swingTicks <= swingDuration / 2 && swingTicks > 0) return; var spear = GetComponent<MinecraftInventory>()?.Held.Definition; int duration = spear != null && spear.spear && spear.spearParameters != null ? (int)(spear.spearParameters[0] * 20) : 6; var effectManager = GetComponent<MinecraftPlayerEffects>(); int haste = effectManager != null ? Mathf.Max(effectManager.Amplifier("haste"), effectManager.Amplifier("conduit_power")) : -1; int fatigue = effectManager != null ? effectManager.Amplifier("mining_fatigue") : -1; if (haste >= 0) duration -= 1 + haste; else if (fatigue >= 0) duration += (1 + fatigue) * 2; if (!swinging || duration != swingDuration) oldSwing = currentSwing = 0; swinging = true; swingDuration = duration; swingTicks = 0; }
    /// <summary>
    /// Divides by unitsPerBlock in double precision; ToWorld below multiplies back and narrows to
    /// float.
    /// </summary>
    public DVec ToBlocks(Vector3 p) { return new DVec((double)p.x / unitsPerBlock, (double)p.y / unitsPerBlock, (double)p.z / unitsPerBlock); }
    public Vector3 ToWorld(DVec p) { return new Vector3((float)(p.x * unitsPerBlock), (float)(p.y * unitsPerBlock), (float)(p.z * unitsPerBlock)); }
}
