/*
 * Runs boss projectiles and their after-effects in block coordinates, driven by simulation ticks.
 * Initialize must run first. Tick then advances a wither skull or dragon fireball one step and
 * finds the nearest thing along that step among blocks, NPCs, the player, paintings, item frames
 * and end crystals. It then applies damage, effects, an explosion or a breath cloud, while Render
 * interpolates the shown position between ticks. A dragon breath cloud replays each missed
 * simulation tick in Update, hurting or healing whatever stands in it. Boss bars draw smoothed
 * health for visible bosses in OnGUI, and a camera post-effect applies the brightness option as a
 * gamma curve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

/// <summary>Wither skull and dragon fireball projectiles with simulation coordinates and block impacts.</summary>
public sealed class MinecraftBossProjectile : MonoBehaviour
{
    private MinecraftEntityWorld world;
    private MinecraftIntegrationManager manager;
    private MinecraftPlayerController motor;
    private MinecraftNpcHealth owner;
    /// <summary>
    /// Remembers the breeze that last deflected this projectile, so the same breeze cannot reverse
    /// it again on its next contact.
    /// </summary>
    private MinecraftNpcHealth lastDeflectedBy;
    public string EntityId { get; private set; }
    public bool Dangerous { get; private set; }
    public bool Discarded { get; private set; }
    public MinecraftNpcHealth OwnerNpc { get { return owner; } }
    /// <summary>
    /// Positions and velocity are in block units. previous holds the position from before the last
    /// Tick, so Render can interpolate between the two.
    /// </summary>
    private DVec position, previous, velocity;
    public DVec CommandMotion { get { return velocity; } }
    /// <summary>
    /// Added each tick along the current direction of travel. Commands can replace it through
    /// ConfigureCommandMotion.
    /// </summary>
    private double acceleration = .1;
    public double CommandAcceleration { get { return acceleration; } }
    private int ticks;
    /// <summary>
    /// Stays false until the projectile first leaves its owner's expanded bounds, so it cannot hit
    /// its owner right after launch.
    /// </summary>
    private bool leftOwner;
    private Transform visual;
    private Mesh mesh;
    private Material material;

    public void Initialize(MinecraftEntityWorld world, MinecraftIntegrationManager manager, string id, Vector3 at, Vector3 direction, MinecraftNpcHealth owner, bool dangerous)
    {
        this.world = world; this.manager = manager; motor = manager.minecraftController; this.owner = owner; EntityId = id; Dangerous = dangerous;
        // previous starts equal to position, so the first Render shows no jump.
        position = previous = motor.ToBlocks(at);
        // The direction is normalized, so the starting speed is 0.1 block per tick whatever the
        // input length. A zero direction gives zero velocity.
        Vector3 unit = direction.normalized; velocity = new DVec(unit.x, unit.y, unit.z) * .1;
        transform.position = at;
        visual = new GameObject("26.3 projectile appearance").transform; visual.SetParent(transform, false);
        if (id == "minecraft:wither_skull")
        {
            // A wither skull is one 8-pixel cube built through the entity model system and scaled
            // to one block. Dangerous skulls use the invulnerable texture.
            MinecraftEntityModels.Part head = new MinecraftEntityModels.Part { name = "head", cubes = new[] { new MinecraftEntityModels.Cube { uv = new float[2], min = new float[] { -4, -8, -4 }, size = new float[] { 8, 8, 8 } } } };
            mesh = MinecraftEntityModels.Build(new MinecraftEntityModels.Model { id = "wither_skull", width = 64, height = 64 }, head);
            visual.localScale = Vector3.one * motor.unitsPerBlock;
            material = new Material(Resources.Load<Shader>("MinecraftBlock")) { mainTexture = Resources.Load<Texture2D>("MinecraftEntities/Textures/" + (dangerous ? "wither_invulnerable" : "wither")) };
        }
        else
        {
            // A dragon fireball is one quad, one unit wide and shifted upward, which Render turns
            // to face the camera.
            mesh = new Mesh { name = "26.3 DragonFireballRenderer" };
            mesh.vertices = new[] { new Vector3(-.5f,-.25f,0), new Vector3(.5f,-.25f,0), new Vector3(.5f,.75f,0), new Vector3(-.5f,.75f,0) };
            mesh.uv = new[] { new Vector2(0,0), new Vector2(1,0), new Vector2(1,1), new Vector2(0,1) };
            mesh.triangles = new[] {0,2,1,0,3,2}; mesh.RecalculateNormals();
            visual.localScale = Vector3.one * 2f * motor.unitsPerBlock;
            material = new Material(Resources.Load<Shader>("MinecraftBlock")) { mainTexture = Resources.Load<Texture2D>("MinecraftEntities/Textures/dragon_fireball") };
        }
        visual.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        Renderer renderer = visual.gameObject.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // The command getter and setter convert between world and block positions, and removal
        // goes through Discard. The setter also resets previous, so a teleport leaves no
        // interpolation trail.
        MinecraftCommandEntity.Register(gameObject, id, id == "minecraft:wither_skull" ? "Wither Skull" : "Dragon Fireball", id == "minecraft:wither_skull" ? .3125f : 1f, delegate { return motor.ToWorld(position); }, delegate(Vector3 p) { position = previous = motor.ToBlocks(p); transform.position = p; }, Discard);
        MinecraftSculk.Emit(3, at, false, false, owner, true);
    }

    public void ConfigureCommandMotion(DVec motion, double power = .1, bool? dangerous = null)
    {
        // NaN or infinite motion or power is rejected with a command error before any state
        // changes.
        if (double.IsNaN(motion.x) || double.IsNaN(motion.y) || double.IsNaN(motion.z) || double.IsInfinity(motion.x) || double.IsInfinity(motion.y) || double.IsInfinity(motion.z) || double.IsNaN(power) || double.IsInfinity(power)) throw new MinecraftCommandException("Projectile motion and acceleration must be finite");
        // Each component larger than 10 in magnitude is zeroed, not clamped; for example, motion
        // (12, 3, -20) becomes (0, 3, 0).
        velocity = new DVec(Math.Abs(motion.x) <= 10 ? motion.x : 0, Math.Abs(motion.y) <= 10 ? motion.y : 0, Math.Abs(motion.z) <= 10 ? motion.z : 0);
        acceleration = power;
        // Only a wither skull swaps its texture when the dangerous flag is given; for a fireball
        // only the flag changes.
        if (dangerous.HasValue) { Dangerous = dangerous.Value; if (EntityId == "minecraft:wither_skull") material.mainTexture = Resources.Load<Texture2D>("MinecraftEntities/Textures/" + (Dangerous ? "wither_invulnerable" : "wither")); }
    }

    public void Tick()
    {
        // A discarded or paused projectile does nothing and previous is left alone, so Render
        // holds still.
        if (Discarded || manager.WorldPaused) return;
        previous = position;
        Vector3 current = motor.ToWorld(position);
        Vector3Int blockCell = MinecraftBlockWorld.WorldCell(current);
        MinecraftFluids fluids = manager.GetComponent<MinecraftFluids>();
        // Counts as in water when the fluid in this cell is water and the block-space height is
        // below that cell's fluid surface.
        bool inWater = fluids != null && fluids.At(blockCell).kind == "minecraft:water" && position.y < blockCell.y + fluids.Height(blockCell);
        double speed = Math.Sqrt(velocity.LengthSquared);
        // Acceleration is added along the current direction, then the sum is damped by 0.8 in
        // water, 0.73 for a dangerous wither skull, and 0.95 otherwise. For example, speed 0.1
        // with acceleration 0.1 gives 0.2 × 0.95 = 0.19 block per tick. A near-zero velocity gets
        // no push.
        velocity = (velocity + (speed > 1e-8 ? velocity * (acceleration / speed) : new DVec())) * (inWater ? .8 : Dangerous && EntityId == "minecraft:wither_skull" ? .73 : .95);
        Vector3 worldMotion = motor.ToWorld(velocity);
        // hitWorld starts at the full step length and only shrinks as nearer targets are found.
        // Every later check compares against it.
        float worldDistance = worldMotion.magnitude, hitWorld = worldDistance;
        Ray ray = new Ray(current, worldDistance > 1e-8 ? worldMotion / worldDistance : Vector3.forward);
        RaycastHit wallHit = default(RaycastHit);
        // A zero-length step skips the block raycast, so wallHit keeps no collider.
        bool hit = worldDistance > 1e-8 && MinecraftLargeFireball.RaycastSolid(motor, ray, worldDistance, out wallHit);
        if (hit) hitWorld = wallHit.distance;
        MinecraftNpcHealth entity = null;
        bool playerTarget = false;
        if (!leftOwner)
        {
            // The owner's bounds, grown by two blocks, decide whether the projectile has left. A
            // missing owner counts as already left.
            Bounds ownerBounds = owner == null ? new Bounds() : owner.BodyBounds; ownerBounds.Expand(2 * motor.unitsPerBlock);
            leftOwner = owner == null || !ownerBounds.Contains(current);
        }
        // The value is (ticks - 2) / 20, clamped to 0–0.3, then doubled and scaled to world units.
        // At tick 5 that is 0.3 blocks, so NPC rays use 0.15 blocks and the player box grows by
        // 0.15 blocks per side. It stops growing at tick 8.
        float radius = Mathf.Clamp((ticks - 2) / 20f, 0, .3f) * 2 * motor.unitsPerBlock;
        foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All)
        {
            if (npc == null || !npc.IsAvailable || (!leftOwner && npc == owner)) continue;
            float rayDistance;
            float distance = npc.IntersectAttackRay(ray, radius * .5f, out rayDistance) ? rayDistance : Mathf.Infinity;
            // Because the test uses <=, a later NPC at the same distance replaces an earlier one.
            if (distance <= hitWorld) { hitWorld = distance; entity = npc; playerTarget = false; hit = true; }
        }
        MinecraftPlayerStats playerStats = manager.GetComponent<MinecraftPlayerStats>();
        if (!manager.isCreative && !manager.isSpectator && !playerStats.IsDead)
        {
            float height = (float)motor.Simulation.Height;
            // The player is a box 0.6 blocks wide and Simulation.Height tall, standing on the
            // manager's position.
            Bounds body = new Bounds(manager.transform.position + Vector3.up * height * .5f * motor.unitsPerBlock, new Vector3(.6f, height, .6f) * motor.unitsPerBlock);
            body.Expand(radius);
            float rayDistance;
            // Starting inside the player box counts as distance zero, which beats any NPC or wall.
            float distance = body.Contains(current) ? 0 : worldDistance > 1e-8 && body.IntersectRay(ray, out rayDistance) ? rayDistance : Mathf.Infinity;
            if (distance <= hitWorld) { hitWorld = distance; entity = null; playerTarget = hit = true; }
        }
        MinecraftPaintings paintings = manager.GetComponent<MinecraftPaintings>();
        float paintingDistance = hitWorld;
        // Paintings, item frames and end crystals are checked in that order, each given the
        // current nearest distance. A found target clears every earlier choice.
        MinecraftPaintings.Painting painting = paintings?.FindProjectileTarget(ray, hitWorld, out paintingDistance);
        if (painting != null) { hitWorld = paintingDistance; hit = true; entity = null; playerTarget = false; }
        MinecraftItemFrames frames = manager.GetComponent<MinecraftItemFrames>();
        float frameDistance = hitWorld;
        MinecraftItemFrames.Frame frame = frames?.FindProjectileTarget(ray, hitWorld, out frameDistance);
        if (frame != null) { hitWorld = frameDistance; painting = null; hit = true; entity = null; playerTarget = false; }
        MinecraftEndCrystals crystals = manager.GetComponent<MinecraftEndCrystals>();
        float crystalDistance = hitWorld;
        MinecraftEndCrystals.Crystal crystal = crystals?.FindProjectileTarget(ray, hitWorld, out crystalDistance);
        if (crystal != null) { hitWorld = crystalDistance; frame = null; painting = null; hit = true; entity = null; playerTarget = false; }
        // The projectile moves only as far as the hit. The step is scaled by hitWorld /
        // worldDistance, so a wall a quarter of the way along moves it a quarter of its velocity.
        position += worldDistance > 1e-8 ? velocity * (double)(hitWorld / worldDistance) : new DVec();
        transform.position = motor.ToWorld(position);
        ticks++;
        if (hit)
        {
            // A breeze deflects instead of being hit. Velocity is reversed and halved and
            // acceleration is halved, once per breeze in a row; the projectile stays alive.
            if (entity != null && entity.EntityId == "minecraft:breeze")
            {
                if (lastDeflectedBy != entity)
                {
                    lastDeflectedBy = entity; velocity *= -.5; acceleration *= .5;
                    MinecraftAudio.PlayAt("entity.breeze.deflect", transform.position);
                }
                return;
            }
            // Only a bare block hit reaches the pot check, which is given whether an owner exists
            // and the projectile id.
            if (crystal == null && frame == null && painting == null && entity == null && !playerTarget && wallHit.collider != null)
            {
                manager.GetComponent<MinecraftContainers>()?.PotProjectileHit(wallHit.collider.GetComponentInParent<MinecraftPlacedBlock>(), owner != null, EntityId);
            }
            if (EntityId == "minecraft:wither_skull")
            {
                // An owned skull deals 8 wither-skull damage; one without an owner deals 5 magic
                // damage.
                string type = owner != null ? "minecraft:wither_skull" : "minecraft:magic";
                float damage = owner != null ? 8 : 5;
                bool damaged = false;
                // Targets are handled in the priority the search left. The owner heals 5 when a
                // damage call returns true, or when an entity or the player dies from the hit.
                if (crystal != null) { if (crystals.DamageCrystal(crystal, false, owner)) owner?.Heal(5); }
                else if (frame != null) { if (frames.DamageFrame(frame, false, owner != null)) owner?.Heal(5); }
                else if (painting != null) { if (paintings.DamagePainting(painting, false, owner != null)) owner?.Heal(5); }
                else if (entity != null) { damaged = entity.DamageByType(damage, current, type, false, owner); if (damaged && entity.IsDead) owner?.Heal(5); }
                else if (playerTarget)
                {
                    MinecraftDeathMessageContext.Record(type, owner?.DisplayName, "Wither Skull");
                    damaged = playerStats.DamageByType(damage, type, current, owner != null); if (damaged && playerStats.IsDead) owner?.Heal(5);
                }
                // Wither lasts 200 ticks on Normal, 800 on Hard and 0 on any other difficulty. It
                // is given at amplifier 1, only after damage landed.
                int duration = playerStats.difficulty == MinecraftPlayerStats.Difficulty.Normal ? 200 : playerStats.difficulty == MinecraftPlayerStats.Difficulty.Hard ? 800 : 0;
                if (damaged && duration > 0)
                {
                    if (entity != null) entity.GiveEffect("wither", duration, 1);
                    else manager.GetComponent<MinecraftPlayerEffects>().Give("wither", duration, 1, false);
                }
                // Every skull hit ends in a power-1 explosion, with the mob_griefing rule passed
                // as a flag.
                MinecraftExplosives.Explode(transform.position, 1, gameObject, MinecraftCommandRules.GetBool("mob_griefing"), false);
            }
            else
            {
                Vector3 dragonAgePoint = transform.position;
                // The cloud centers on the player when the player was hit. Otherwise it centers on
                // the feet of the first available NPC within 4 blocks (16 is the squared range),
                // or else on the impact point.
                if (playerTarget) dragonAgePoint = manager.transform.position;
                else foreach (MinecraftNpcHealth n in MinecraftNpcHealth.All) if (n != null && n.IsAvailable && (n.FeetPosition - dragonAgePoint).sqrMagnitude < 16 * motor.unitsPerBlock * motor.unitsPerBlock) { dragonAgePoint = n.FeetPosition; break; }
                // The cloud has radius 3, lasts 600 ticks at amplifier 1, and grows 4/600 block
                // per tick, about 4 blocks over its life.
                MinecraftDragonBreathCloud.Create(manager, owner, dragonAgePoint, 3, 600, 1, 4f / 600f);
                MinecraftAudio.PlayAt("entity.dragon_fireball.explode", transform.position);
            }
            MinecraftSculk.Emit(2, transform.position, false, false, owner, true);
            Discard();
        }
        else
        {
            // With no hit, the projectile leaves a trail particle half a block up and is discarded
            // once it falls below block y -128.
            MinecraftVisualEffects.SourceParticle(EntityId == "minecraft:wither_skull" ? "smoke" : "dragon_breath", transform.position + Vector3.up * .5f * motor.unitsPerBlock);
            if (position.y < -128) Discard();
        }
    }

    public void Render(float alpha)
    {
        if (Discarded) return;
        // Blends the last two tick positions by alpha.
        transform.position = Vector3.Lerp(motor.ToWorld(previous), motor.ToWorld(position), alpha);
        // Fireballs face the camera. Skulls face their velocity and keep their last heading when
        // nearly still.
        if (EntityId == "minecraft:dragon_fireball" && manager.minecraftCamera != null) visual.rotation = manager.minecraftCamera.transform.rotation;
        else if (velocity.LengthSquared > 1e-7) visual.rotation = Quaternion.LookRotation(motor.ToWorld(velocity));
    }
    /// <summary>
    /// A second call returns early. The object is deactivated at once because Destroy takes effect
    /// later.
    /// </summary>
    public void Discard() { if (Discarded) return; Discarded = true; gameObject.SetActive(false); Destroy(gameObject); }
    /// <summary>
    /// The mesh and material are created per instance, so they are destroyed with it.
    /// </summary>
    private void OnDestroy() { if (mesh != null) Destroy(mesh); if (material != null) Destroy(material); }
}

public sealed class MinecraftDragonBreathCloud : MonoBehaviour
{
    private MinecraftIntegrationManager manager;
    private MinecraftNpcHealth owner;
    /// <summary>
    /// Maps each NPC to the cloud tick of its last hit, limiting each NPC to one hit per 20 ticks.
    /// </summary>
    private readonly Dictionary<MinecraftNpcHealth, int> victims = new Dictionary<MinecraftNpcHealth, int>();
    private float radius, growth;
    /// <summary>
    /// lastPlayer starts at -20, so the player check passes on the first damaging tick.
    /// </summary>
    private int duration, amplifier, ticks, lastTick, lastPlayer = -20;

    public static MinecraftDragonBreathCloud Create(MinecraftIntegrationManager manager, MinecraftNpcHealth owner, Vector3 point, float radius, int duration, int amplifier, float growth = 0)
    {
        GameObject go = new GameObject("Minecraft dragon breath cloud"); go.transform.position = point;
        MinecraftDragonBreathCloud cloud = go.AddComponent<MinecraftDragonBreathCloud>();
        // lastTick starts at the current simulation tick, so the cloud does not replay ticks from
        // before it existed.
        cloud.manager = manager; cloud.owner = owner; cloud.radius = radius; cloud.duration = duration; cloud.amplifier = amplifier; cloud.growth = growth; cloud.lastTick = manager.minecraftController.Simulation.ticks;
        MinecraftCommandEntity.Register(go, "minecraft:area_effect_cloud", "Dragon Breath", .5f, delegate { return go.transform.position; }, delegate(Vector3 p) { go.transform.position = p; }, delegate { Destroy(go); });
        return cloud;
    }

    private void Update()
    {
        // The cloud removes itself when the manager is gone or no longer in Minecraft mode.
        if (manager == null || !manager.isMinecraftMode) { Destroy(base.gameObject); return; }
        if (manager.WorldPaused) return;
        int tick = manager.minecraftController.Simulation.ticks;
        // Runs one Tick per elapsed simulation tick, catching up after slow frames, and stops as
        // soon as Tick destroys the cloud.
        while (lastTick < tick) { lastTick++; if (!Tick()) return; }
    }

    private bool Tick()
    {
        ticks++;
        // The cloud lives duration + 20 ticks. The first 20 are a wind-up with two small particles
        // and no growth or effects.
        if (ticks >= duration + 20) { Destroy(gameObject); return false; }
        float unit = manager.minecraftController.unitsPerBlock;
        bool initial = ticks < 20;
        // After wind-up the particle count is ceil(π r²); for example, radius 3 gives 29.
        int particles = initial ? 2 : Mathf.CeilToInt(Mathf.PI * radius * radius);
        for (int i = 0; i < particles; i++)
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * (initial ? .2f : radius) * unit;
            MinecraftVisualEffects.SourceParticle("dragon_breath", transform.position + new Vector3(offset.x, 0, offset.y));
        }
        if (initial) return true;
        radius += growth;
        // Effects apply only on every fifth tick.
        if (ticks % 5 == 0)
        {
            // Iterates over a copy of the NPC list.
            foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All.ToArray())
            {
                if (npc == null || !npc.IsAvailable || MinecraftEntityWorld.IsBoss(npc.EntityId)) continue;
                int last;
                if (victims.TryGetValue(npc, out last) && ticks - last < 20) continue;
                Vector3 d = (npc.FeetPosition - transform.position) / unit; Bounds box = npc.BodyBounds;
                // An NPC must be within the radius horizontally, in blocks, and its body must
                // overlap the layer from the cloud's height to half a block above it.
                if (d.x * d.x + d.z * d.z > radius * radius || box.max.y < transform.position.y || box.min.y > transform.position.y + .5f * unit) continue;
                victims[npc] = ticks;
                // The amount doubles per amplifier level. Undead heal (4 << a) / 2 and others take
                // (6 << a) / 2 indirect magic damage, so amplifier 1 gives 4 healing or 6 damage.
                if (npc.undead) npc.Heal((4 << amplifier) * .5f); else npc.DamageByType((6 << amplifier) * .5f, transform.position, "minecraft:indirect_magic", false, owner);
            }
            Vector3 pd = (manager.transform.position - transform.position) / unit;
            MinecraftPlayerStats stats = manager.GetComponent<MinecraftPlayerStats>();
            // The player must be damageable and not hit in the last 20 ticks, and must stand
            // within the radius horizontally. The feet must be at most half a block above the
            // cloud and the head not below it.
            if (!manager.isCreative && !manager.isSpectator && !stats.IsDead && ticks - lastPlayer >= 20 && pd.x * pd.x + pd.z * pd.z <= radius * radius && pd.y <= .5f && pd.y + manager.minecraftController.Simulation.Height >= 0)
            {
                lastPlayer = ticks;
                MinecraftDeathMessageContext.Record("minecraft:indirect_magic", owner?.DisplayName, "Dragon's Breath");
                stats.DamageByType((6 << amplifier) * .5f, "minecraft:indirect_magic", transform.position, owner != null);
            }
        }
        return true;
    }
}

/// <summary>Purple in-game boss bars.</summary>
public sealed class MinecraftBossBars : MonoBehaviour
{
    private Texture2D background;
    private Texture2D progress;
    /// <summary>
    /// Holds the smoothed fill fraction for each boss, keyed by its health component.
    /// </summary>
    private readonly Dictionary<MinecraftNpcHealth, float> shown = new Dictionary<MinecraftNpcHealth, float>();

    private void OnGUI()
    {
        MinecraftIntegrationManager manager = GetComponent<MinecraftIntegrationManager>();
        if (manager == null || !manager.isMinecraftMode || (manager.GameController != null && manager.GameController.IsLearningActive)) return;
        MinecraftPlayerStats stats = GetComponent<MinecraftPlayerStats>();
        if (stats.IsDead) return;
        // The GUI scale is four times the canvas scale factor, or 2 without a canvas. Sizes below
        // are bar pixels of a 182 by 5 bar times this scale.
        float scale = stats.minecraftCanvas != null ? 4 * stats.minecraftCanvas.scaleFactor : 2;
        if (background == null) { background = Resources.Load<Texture2D>("MinecraftEntities/Textures/boss_purple_background"); progress = Resources.Load<Texture2D>("MinecraftEntities/Textures/boss_purple_progress"); }
        float y = 12 * scale;
        foreach (MinecraftEntityWorld.Actor boss in GetComponent<MinecraftEntityWorld>().VisibleBosses)
        {
            // While a wither is invulnerable, the bar fills as its 220-tick countdown runs out, so
            // 110 ticks left shows half. Otherwise the bar shows health over max health.
            float target = boss.definition.id == "minecraft:wither" && boss.WitherInvulnerableTicks > 0 ? 1 - boss.WitherInvulnerableTicks / 220f : boss.health.Health / boss.health.MaxHealth;
            float display;
            if (!shown.TryGetValue(boss.health, out display)) display = target;
            // The value moves only on Repaint, at 10 per unscaled second, so other OnGUI passes do
            // not speed it up.
            if (Event.current.type == EventType.Repaint) shown[boss.health] = display = Mathf.MoveTowards(display, target, Time.unscaledDeltaTime * 10);
            // The bar is centered, and its fill is floored to whole bar pixels; for example,
            // display 0.5 gives 91.
            float x = Screen.width * .5f - 91 * scale, width = Mathf.Floor(Mathf.Clamp01(display) * 182) * scale;
            if (background != null) GUI.DrawTexture(new Rect(x, y, 182 * scale, 5 * scale), background);
            // Texture coordinates are cut to the same fraction, so the progress art is cropped,
            // not stretched.
            if (progress != null && width > 0) GUI.DrawTextureWithTexCoords(new Rect(x, y, width, 5 * scale), progress, new Rect(0, 0, width / (182 * scale), 1));
            string label = boss.health.DisplayName; MinecraftGuiFont.Draw(label, Screen.width * .5f - MinecraftGuiFont.Width(label, scale) * .5f, y - 9 * scale, scale, Color.white, true);
            // Bars stack 19 scaled pixels apart and stop once the next would start below the top
            // third of the screen.
            y += 19 * scale; if (y >= Screen.height / 3f) break;
        }
    }
}

/// <summary>26.3 brightness option = identity at .5, Gamma.MAX/Gamma.MIN at the extremes.</summary>
[RequireComponent(typeof(Camera))] [DisallowMultipleComponent]
public sealed class MinecraftBrightnessView : MonoBehaviour
{
    private Material material;
    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        float value = MinecraftVideoOptions.Brightness;
        // At the midpoint the frame is copied unchanged and no material is made.
        if (Mathf.Approximately(value, .5f)) { Graphics.Blit(source, destination); return; }
        if (material == null)
        {
            Shader shader = Resources.Load<Shader>("MinecraftVideo/Brightness");
            // A missing or unsupported shader falls back to a plain copy, and the load is tried
            // again next frame because material stays null.
            if (shader == null || !shader.isSupported) { Graphics.Blit(source, destination); return; }
            material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        }
        // Gamma runs from 1.6 at brightness 0, through 1 at 0.5, to 0.5 at 1; for example, 0.25
        // gives 1.3 and 0.75 gives 0.75.
        material.SetFloat("_Gamma", value < .5f ? Mathf.Lerp(1.6f, 1f, value * 2) : Mathf.Lerp(1f, .5f, (value - .5f) * 2));
        Graphics.Blit(source, destination, material);
    }
    private void OnDestroy() { if (material != null) Destroy(material); }
}
