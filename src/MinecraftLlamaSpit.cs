/*
 * Moves a spit projectile in fixed world ticks and draws it smoothly between them; Initialize must
 * run before the first Update. Update catches up on every world tick that has passed since the
 * last frame. It then places the model between the previous and current tick positions. Each tick
 * casts the step's velocity as a ray against terrain, NPCs, the player, paintings, item frames and
 * end crystals, and keeps the nearest hit. It then damages or deflects off that hit, or else
 * applies drag and gravity and removes itself when too low, too old or under water.
 */
using UnityEngine;

/// <summary>Llama spit projectile: 0.99 drag, 0.06 gravity, 1 damage.</summary>
public sealed class MinecraftLlamaSpit : MonoBehaviour
{
    MinecraftIntegrationManager manager;
    MinecraftPlayerController motor;
    MinecraftNpcHealth owner;
    /// <summary>
    /// The breeze hit most recently, so the deflect sound plays once per breeze rather than on
    /// every tick the spit stays inside it.
    /// </summary>
    MinecraftNpcHealth lastDeflectedBy;
    SchoolMinecraft.DVec position;
    /// <summary>
    /// Position at the previous tick, used as the start point for interpolation.
    /// </summary>
    SchoolMinecraft.DVec old;
    SchoolMinecraft.DVec velocity;
    int lastTick;
    int age;
    Transform appearance;
    /// <summary>
    /// Set once the spit is outside the shooter's body bounds, so the shooter is not hit right at
    /// launch.
    /// </summary>
    bool leftOwner;
    /// <summary>
    /// Shared by all spit instances and built once from the first model part that has cubes.
    /// </summary>
    static Mesh sourceMesh;

    public void Initialize(MinecraftIntegrationManager integration, MinecraftNpcHealth shooter, Vector3 at, Vector3 motion)
    {
        manager = integration;
        motor = manager.minecraftController;
        owner = shooter;
        // Old equals position so the first frame does not interpolate from an unrelated point.
        position = old = motor.ToBlocks(at);
        velocity = new SchoolMinecraft.DVec(motion.x, motion.y, motion.z);
        transform.position = at;
        // Starts the tick counter at the current tick, so only ticks after spawning are simulated.
        lastTick = motor.WorldTickCount;
        var model = MinecraftEntityModels.Get("llama_spit");
        if (!sourceMesh && model != null) foreach (var part in model.parts) if (part.cubes.Length > 0) { sourceMesh = MinecraftEntityModels.Build(model, part); break; }
        appearance = new GameObject("26.3 LlamaSpitModel").transform;
        appearance.SetParent(transform, false);
        appearance.localScale = Vector3.one * motor.unitsPerBlock;
        appearance.localPosition = Vector3.up * 0.15f * motor.unitsPerBlock;
        appearance.gameObject.AddComponent<MeshFilter>().sharedMesh = sourceMesh;
        appearance.gameObject.AddComponent<MeshRenderer>().sharedMaterial = MinecraftEntityModels.Material("llama_spit");
        MinecraftSculk.Emit(3, at, false, false, owner);
    }

    void Update()
    {
        if (!manager || !motor || motor.Simulation == null) { Destroy(gameObject); return; }
        if (manager.WorldPaused) return;
        int now = motor.WorldTickCount;
        // Stops as soon as Tick has destroyed the object, so nothing reads its state afterwards.
        while (lastTick < now) { lastTick++; if (!Tick()) return; }
        transform.position = Vector3.Lerp(motor.ToWorld(old), motor.ToWorld(position), motor.RenderAlpha);
        var dir = (Vector3)motor.ToWorld(velocity);
        float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, pitch = Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg;
        appearance.rotation = Quaternion.Euler(0, yaw - 90, 0) * Quaternion.Euler(0, 0, -pitch);
    }

    bool Tick()
    {
        old = position;
        Vector3 from = motor.ToWorld(position), step = motor.ToWorld(velocity);
        float length = step.magnitude, distance = length;
        // A zero step falls back to a forward direction so the ray stays valid, and the zero
        // length still limits every check.
        var ray = new Ray(from, length > 0 ? step / length : Vector3.forward);
        bool terrain = MinecraftLargeFireball.RaycastSolid(motor, ray, length, out var terrainHit);
        if (terrain) distance = terrainHit.distance;
        MinecraftNpcHealth target = null; bool playerTarget = false;
        if (!owner || !owner.BodyBounds.Contains(from)) leftOwner = true;
        // An NPC counts only if it is nearer than the current best hit, and it then clears the
        // terrain hit in front of which it sits.
        foreach (var npc in MinecraftNpcHealth.All) if (npc && npc.IsAvailable && (npc != owner || leftOwner) && npc.IntersectAttackRay(ray, 0.15f * motor.unitsPerBlock, out var hit) && hit < distance) { target = npc; distance = hit; terrain = false; }
        var stats = manager.GetComponent<MinecraftPlayerStats>();
        if (!manager.isCreative && !manager.isSpectator && !stats.IsDead)
        {
            float blocks = (float)motor.Simulation.Height;
            // Bounds.Expand adds to the full size, so the player box grows from 0.6 to 0.9 blocks
            // wide.
            var bounds = new Bounds(manager.transform.position + Vector3.up * blocks * .5f * motor.unitsPerBlock, new Vector3(.6f, blocks, .6f) * motor.unitsPerBlock); bounds.Expand(.3f * motor.unitsPerBlock);
            // A ray that starts inside the box counts as a hit at distance 0.
            float playerHit = bounds.Contains(from) ? 0 : bounds.IntersectRay(ray, out var exactPlayer) ? exactPlayer : float.PositiveInfinity;
            if (playerHit < distance) { target = null; playerTarget = true; distance = playerHit; terrain = false; }
        }
        // Each finder is limited to the current distance, so a later kind replaces earlier hits
        // only when it is nearer.
        var paintings = manager.GetComponent<MinecraftPaintings>(); float paintingDistance = distance; var painting = paintings?.FindProjectileTarget(ray, distance, out paintingDistance);
        if (painting != null) { distance = paintingDistance; target = null; playerTarget = false; terrain = false; }
        var frames = manager.GetComponent<MinecraftItemFrames>(); float frameDistance = distance; var frame = frames?.FindProjectileTarget(ray, distance, out frameDistance);
        if (frame != null) { distance = frameDistance; painting = null; target = null; playerTarget = false; terrain = false; }
        var crystals = manager.GetComponent<MinecraftEndCrystals>(); float crystalDistance = distance; var crystal = crystals?.FindProjectileTarget(ray, distance, out crystalDistance);
        if (crystal != null) { distance = crystalDistance; frame = null; painting = null; target = null; playerTarget = false; terrain = false; }
        // A breeze deflects the spit, which takes no damage step and flies on.
        bool deflects = target && target.EntityId == "minecraft:breeze";
        if (deflects) { if (lastDeflectedBy != target) { lastDeflectedBy = target; MinecraftAudio.PlayAt("entity.breeze.deflect", ray.GetPoint(distance), 1); } }
        else if (crystal != null && owner) crystals.DamageCrystal(crystal, false, owner, false, false);
        else if (frame != null && owner) frames.DamageFrame(frame, false, true);
        else if (painting != null && owner) paintings.DamagePainting(painting, false, true);
        else if (target && owner) target.DamageByType(1, from, "spit", false, owner);
        else if (playerTarget && owner) { MinecraftDeathMessageContext.Record("minecraft:spit", owner.DisplayName, "Llama Spit"); stats.DamageByType(1, "spit", from, true, 0, false, false); }
        // A hit without an owner still removes the spit even though it deals no damage.
        if (!deflects && (crystal != null || frame != null || painting != null || target || playerTarget)) { Destroy(gameObject); return false; }
        if (terrain) { MinecraftSculk.Emit(2, terrainHit.point, false, false, owner); Destroy(gameObject); return false; }
        // Moves first, then applies drag and gravity; for example, a y velocity of 0.5 becomes 0.5
        // × 0.99 − 0.06 = 0.435.
        position += velocity; velocity *= 0.99; velocity.y -= 0.06; age++;
        var fluids = manager.GetComponent<MinecraftFluids>(); var fluid = MinecraftBlockWorld.WorldCell(motor.ToWorld(position));
        // Removes the spit below y −128, after 1200 ticks, or once it sits below the water surface
        // in its cell.
        if (position.y < -128 || age > 1200 || fluids && fluids.At(fluid).kind == "minecraft:water" && position.y < fluid.y + fluids.Height(fluid)) { Destroy(gameObject); return false; }
        return true;
    }
}
