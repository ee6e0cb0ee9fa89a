/*
 * Spawns, simulates and draws short-lived particles and fire visuals while the integration
 * manager's isMinecraftMode flag is set. Static entry points find the component through the
 * manager's instance and create Particle records backed by pooled SpriteRenderers under one shared
 * root object. Tick advances every live particle by one step: it moves, ages and collides them
 * against the block world and returns expired ones to the pool. LateUpdate then interpolates
 * between each particle's previous and current position using the motor's RenderAlpha, sizes and
 * orients them, and draws flame meshes for burning NPCs and the player. Sprites and materials are
 * created lazily and cached, and OnDestroy releases them.
 */
using System;
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;

/// <summary>
/// Execution order 400 runs this component's callbacks after those of components with a lower order
/// value in the same frame.
/// </summary>
[DefaultExecutionOrder(400)]
public sealed class MinecraftVisualEffects : MonoBehaviour
{
    /// <summary>
    /// One live particle. previous and position hold its location before and after the last Tick,
    /// which LateUpdate blends between. life and age count ticks. source marks particles built by
    /// CreateSourceParticle, which follow the TickSourceParticle rules. ownsSprite means the sprite
    /// was created for this particle alone and is destroyed when it expires.
    /// </summary>
    private sealed class Particle
    {
        public SpriteRenderer visual; public Vector3 previous, position, velocity, start, end;
        public int frames = 1;
        /// <summary>
        /// friction multiplies velocity each tick, and gravity is scaled into a per-tick vertical
        /// change. quadSize becomes the rendered scale through quadSize * 2 * 2.5. bodyWidth is the
        /// collision box edge in block units.
        /// </summary>
        public float friction = 1f, gravity, quadSize, bodyWidth = .2f;
        /// <summary>
        /// travel marks a particle that moves along the start-end line over its life. stopped is
        /// set once vertical motion is fully blocked and freezes all further movement.
        /// </summary>
        public int age, life; public string kind; public bool travel, source, physics, grow, stopped, trail, twinkle, ownsSprite;
        /// <summary>
        /// When set, the colour that firework and end_rod particles blend toward during the second
        /// half of their life.
        /// </summary>
        public Color? fade;
    }
    /// <summary>
    /// A sprite renderer of a burning NPC, with bounds in the renderer's local space that are
    /// captured once when its flame is created.
    /// </summary>
    private sealed class SpriteBody
    {
        public SpriteRenderer renderer; public Bounds localBounds;
    }
    /// <summary>
    /// aspect starts at -1 so that the first DrawFlame always rebuilds the mesh, because any
    /// computed aspect is positive.
    /// </summary>
    private sealed class Flame
    {
        public GameObject root; public Mesh mesh; public SpriteBody[] spriteBodies; public float aspect = -1;
    }

    private MinecraftIntegrationManager manager;
    private MinecraftPlayerController motor;
    private MinecraftPlayerStats stats;
    private GameObject root, screen;
    private Mesh screenMesh;
    private Material particleMaterial, bodyFire0, bodyFire1, screenMaterial;
    /// <summary>
    /// Iterated backwards in Tick so that RemoveAt does not skip entries.
    /// </summary>
    private readonly List<Particle> particles = new List<Particle>();
    /// <summary>
    /// Deactivated renderers of expired particles; NewParticle pops from here before creating a new
    /// GameObject.
    /// </summary>
    private readonly Stack<SpriteRenderer> pool = new Stack<SpriteRenderer>();
    /// <summary>
    /// Keyed by "id/frame", so each strip frame gets its own Sprite.
    /// </summary>
    private readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
    /// <summary>
    /// Entries whose NPC has been destroyed compare equal to null, and LateUpdate removes them
    /// after destroying their mesh and object.
    /// </summary>
    private readonly Dictionary<MinecraftNpcHealth, Flame> flames = new Dictionary<MinecraftNpcHealth, Flame>();
    /// <summary>
    /// Scratch list that lets dead keys be removed after the dictionary enumeration has finished,
    /// not during it.
    /// </summary>
    private readonly List<MinecraftNpcHealth> stale = new List<MinecraftNpcHealth>();
    /// <summary>
    /// Reused buffer for collision shapes, cleared before each query.
    /// </summary>
    private readonly List<DBox> particleShapes = new List<DBox>();
    private Flame playerFlame;
    /// <summary>
    /// Counts Tick calls; it selects the vibration sprite frame and the fire texture frame.
    /// </summary>
    private int ticks;

    /// <summary>
    /// Caches sibling components. Any of them may be null, and later code checks stats and
    /// motor.World before using them.
    /// </summary>
    private void Awake()
    {
        manager = GetComponent<MinecraftIntegrationManager>();
        motor = GetComponent<MinecraftPlayerController>();
        stats = GetComponent<MinecraftPlayerStats>();
    }

    /// <summary>
    /// Resolves the effects component on the manager's GameObject; it is null when there is no
    /// manager instance or no such component.
    /// </summary>
    private static MinecraftVisualEffects Current => MinecraftIntegrationManager.Instance?.GetComponent<MinecraftVisualEffects>();

    /// <summary>
    /// Emits floor(damage / 2) damage particles, clamped to 1..24. For example, damage 7 gives 3,
    /// damage 0.5 gives 1 and damage 100 gives 24. It also emits a sculk signal of 15 for a dead
    /// NPC or 7 for a living one, and lets the sculk component try to take a dead NPC's experience.
    /// </summary>
    public static void NpcDamaged(MinecraftNpcHealth npc, float damage)
    {
        MinecraftVisualEffects effects = Current;
        if (effects == null || !effects.manager.isMinecraftMode || npc == null) return;
        effects.Emit(npc.HitBounds.center, "damage", Mathf.Clamp(Mathf.FloorToInt(damage * .5f), 1, 24));
        MinecraftSculk.Emit(npc.IsDead ? 15 : 7, npc.HitBounds.center, false, false, null, false);
        if (npc.IsDead)
        {
            effects.GetComponent<MinecraftSculk>()?.TryConsumeExperience(npc);
        }
    }

    /// <summary>
    /// Does not check the mode flag itself, but Emit returns early outside the mode. The sweep
    /// appears 2.5 units ahead of the player and 2.25 units above them.
    /// </summary>
    public static void Attack(MinecraftNpcHealth npc, bool critical, bool sweep)
    {
        MinecraftVisualEffects effects = Current;
        if (effects == null || npc == null) return;
        if (critical) effects.Emit(npc.HitBounds.center, "critical_hit", 16);
        if (sweep) effects.Emit(effects.transform.position + effects.transform.forward * 2.5f + Vector3.up * 2.5f * .9f, "sweep", 1);
    }

    /// <summary>
    /// Creates a travel particle that moves from start to end over life ticks; its scale is .6 *
    /// 2.5 = 1.5.
    /// </summary>
    public static void Vibration(Vector3 start, Vector3 end, int life)
    {
        MinecraftVisualEffects effects = Current; if (effects == null) return;
        Particle particle = effects.NewParticle("vibration", start, Mathf.Max(1, life));
        if (particle == null) return; particle.travel = true; particle.start = start; particle.end = end;
        particle.visual.color = Color.white; particle.visual.transform.localScale = Vector3.one * .6f * 2.5f;
    }

    /// <summary>
    /// color is packed 0xRRGGBB. Each channel is jittered by a random factor from .875 to 1.125 and
    /// clamped to 0..1; for example, a full 255 channel can only stay at 1 or drop to about .875.
    /// The trail's position is set by interpolation in Tick, not by velocity.
    /// </summary>
    public static void Trail(Vector3 start, Vector3 end, int color, int duration)
    {
        MinecraftVisualEffects effects = Current; if (effects == null || effects.manager == null || !effects.manager.isMinecraftMode) return;
        Particle particle = effects.NewParticle("trail", start, Mathf.Max(1, duration));
        if (particle == null) return; particle.source = true; particle.start = start; particle.end = end; particle.quadSize = .26f;
        particle.visual.color = new Color(Mathf.Clamp01((color >> 16 & 255) / 255f * UnityEngine.Random.Range(.875f, 1.125f)), Mathf.Clamp01((color >> 8 & 255) / 255f * UnityEngine.Random.Range(.875f, 1.125f)), Mathf.Clamp01((color & 255) / 255f * UnityEngine.Random.Range(.875f, 1.125f)));
    }

    /// <summary>
    /// Spawns count particles around center. A kind listed by IsSourceParticle is passed to
    /// CreateSourceParticle; any other kind becomes a plain particle that drifts, falls and shifts
    /// toward red.
    /// </summary>
    public void Emit(Vector3 center, string kind, int count = 1)
    {
        if (manager == null || !manager.isMinecraftMode) return;
        for (int i = 0; i < count; i++)
        {
            // sweep, sonic_boom and flash sit exactly on center. Every other kind is scattered
            // within a sphere of radius .625.
            Vector3 offset = kind == "sweep" || kind == "sonic_boom" || kind == "flash" ? Vector3.zero : UnityEngine.Random.insideUnitSphere * .25f * 2.5f;
            if (IsSourceParticle(kind)) CreateSourceParticle(kind, center + offset, Vector3.zero, 0, null, 1);
            else
            {
                // Lifetimes are 4 ticks for sweep and 20 for damage. Other kinds get 6 / (r * .8 +
                // .6), which is 4 ticks when r is near 1 and 10 ticks when r is 0.
                Particle particle = NewParticle(kind, center + offset, kind == "sweep" ? 4 : kind == "damage" ? 20 : Mathf.Max(1, (int)(6 / (UnityEngine.Random.value * .8f + .6f))));
                // A refusal from NewParticle, whether from the particle option or the 4096 cap,
                // ends the whole batch and not just this particle.
                if (particle == null) break;
                particle.velocity = kind == "sweep" ? Vector3.zero : (UnityEngine.Random.insideUnitSphere * .04f + Vector3.up * .08f) * 2.5f;
                float brightness = UnityEngine.Random.Range(.6f, .9f); particle.visual.color = kind == "sweep" ? Color.white : new Color(brightness, brightness, brightness);
                // Rendered scales are 7.5 for sweep, .75 for damage and .375 for other kinds.
                particle.visual.transform.localScale = Vector3.one * (kind == "sweep" ? 3 : kind == "damage" ? .3f : .15f) * 2.5f;
            }
        }
    }

    /// <summary>
    /// Routes kinds through Emit. CreateSourceParticle also accepts squid_ink, glow_squid_ink, glow
    /// and dust_plume, but Emit sends those down the plain-particle path.
    /// </summary>
    private static bool IsSourceParticle(string kind) => kind == "explosion" || kind == "end_rod" || kind == "mycelium" || kind == "portal" || kind == "sonic_boom" || kind == "gust" || kind == "smoke" || kind == "large_smoke" || kind == "white_smoke" || kind == "bubble" || kind == "happy_villager" || kind == "angry_villager" || kind == "heart" || kind == "effect" || kind == "instant_effect" || kind == "entity_effect" || kind == "witch" || kind == "dragon_breath" || kind == "firework" || kind == "flash" || kind == "flame" || kind == "item_slime";

    /// <summary>
    /// fade, trail and twinkle are applied only to firework particles; other kinds ignore them.
    /// </summary>
    public static void SourceParticle(string kind, Vector3 position, Vector3 velocity = default, int life = 0,
        Color? color = null, float power = 1, Color? fade = null, bool trail = false, bool twinkle = false)
    {
        MinecraftVisualEffects effects = Current;
        if (effects == null || effects.manager == null || !effects.manager.isMinecraftMode) return;
        Particle particle = effects.CreateSourceParticle(kind, position, velocity, life, color, power);
        if (particle != null && kind == "firework") { particle.fade = fade; particle.trail = trail; particle.twinkle = twinkle; }
    }

    /// <summary>
    /// Adds random jitter of ±.4 per axis to the auxiliary vector and normalises it. It sets the
    /// length to (r1 + r2 + 1) * .15 * .4, between .06 and .18, then adds an upward .1.
    /// </summary>
    private static Vector3 ParticleInitialSpeed(Vector3 auxiliary)
    {
        Vector3 noise = auxiliary + new Vector3(UnityEngine.Random.Range(-.4f, .4f), UnityEngine.Random.Range(-.4f, .4f), UnityEngine.Random.Range(-.4f, .4f));
        float scale = (UnityEngine.Random.value + UnityEngine.Random.value + 1) * .15f;
        return noise.normalized * scale * .4f + Vector3.up * .1f;
    }

    /// <summary>
    /// Returns null for a kind it does not handle or when NewParticle refuses. The incoming
    /// velocity is divided by the 2.5 factor into offset, and several cases build their velocity
    /// from offset and then multiply by that factor again.
    /// </summary>
    private Particle CreateSourceParticle(string kind, Vector3 position, Vector3 velocity, int lifetime, Color? color, float power)
    {
        if (!IsSourceParticle(kind) && kind != "squid_ink" && kind != "glow_squid_ink" && kind != "glow" && kind != "dust_plume") return null;
        Particle p = NewParticle(kind, position, Mathf.Max(1, lifetime)); if (p == null) return null;
        float scale = 2.5f;
        Vector3 offset = velocity / scale;
        p.source = true; p.start = position; p.velocity = velocity;
        // The base quadSize ranges from .1 to .2 before the per-kind adjustments.
        p.quadSize = .1f * (UnityEngine.Random.value * .5f + .5f) * 2f; Color tint = Color.white;
        // A kind with no case of its own keeps this 20-tick lifetime.
        int sourceLife = 20;
        switch (kind)
        {
            case "dust_plume":
                // The lifetime is 7 / (r * .8 + .2), so r = 1 gives 7 ticks and r = 0 gives 35.
                sourceLife = Mathf.Max(1, (int)(7 / (UnityEngine.Random.value * .8f + .2f)));
                p.quadSize *= .75f; p.frames = 8; p.friction = .96f; p.gravity = .5f; p.grow = true;
                p.velocity = (Vector3.Scale(ParticleInitialSpeed(Vector3.zero), new Vector3(.7f, .6f, .7f)) + offset + Vector3.up * .15f) * scale;
                float value = UnityEngine.Random.value * .2f; tint = new Color(.7294118f - value, .69411767f - value, .7607843f - value); break;
            // The size is driven by velocity.x through offset.x: a velocity.x of 0 gives quadSize
            // 2. The particle itself never moves.
            case "explosion": sourceLife = UnityEngine.Random.Range(6, 10); p.frames = 16; p.quadSize = 2f * (1f - offset.x * .5f); p.velocity = Vector3.zero;
                float causticValue = UnityEngine.Random.value * .6f + .4f; tint = new Color(causticValue, causticValue, causticValue); break;
            case "end_rod": sourceLife = UnityEngine.Random.Range(60, 72); p.quadSize *= .75f; p.frames = 8; p.friction = .91f; p.gravity = .0125f; p.fade = new Color32(242, 222, 201, 255); break;
            case "mycelium": sourceLife = (int)(20f / (UnityEngine.Random.value * .8f + .2f)); p.quadSize *= UnityEngine.Random.value * .6f + .5f; p.bodyWidth = .02f; p.friction = .99f; p.velocity = ParticleInitialSpeed(offset) * .02f * scale; float mycelium = UnityEngine.Random.value * .1f + .2f; tint = new Color(mycelium, mycelium, mycelium); break;
            case "squid_ink": case "glow_squid_ink": p.quadSize = .5f; sourceLife = (int)(6f / (UnityEngine.Random.value * .8f + .2f)); p.frames = 8; p.friction = .92f; tint = kind == "squid_ink" ? Color.black : new Color(.2f, .8f, .6f); break;
            case "glow": sourceLife = UnityEngine.Random.Range(10, 30); p.quadSize *= .75f; p.frames = 8; p.friction = .96f; tint = new Color(.2f, .8f, .6f); break;
            case "portal": sourceLife = UnityEngine.Random.Range(40, 50); p.quadSize = .1f * (UnityEngine.Random.value * .2f + .5f); float portal = UnityEngine.Random.value * .6f + .4f; tint = new Color(portal * .9f, portal * .3f, portal); p.visual.sprite = Sprite("portal_" + UnityEngine.Random.Range(0, 8)); break;
            case "sonic_boom": sourceLife = 16; p.quadSize = 1.5f; p.frames = 16; p.velocity = Vector3.zero; float shock = UnityEngine.Random.value * .6f + .4f; tint = new Color(shock, shock, shock); break;
            case "gust": sourceLife = UnityEngine.Random.Range(12, 16); p.quadSize = 1f; p.frames = 12; p.velocity = Vector3.zero; break;
            case "firework": sourceLife = UnityEngine.Random.Range(48, 60); p.quadSize *= .75f; p.frames = 8; p.friction = .91f; p.gravity = .1f; p.physics = true; break;
            case "flash": sourceLife = 4; p.velocity = Vector3.zero; break;
            case "dragon_breath": sourceLife = (int)(20f / (UnityEngine.Random.value * .8f + .2f)); p.quadSize *= .75f; p.frames = 3; p.friction = .96f; p.grow = true;
                tint = new Color(UnityEngine.Random.Range(.7176471f, .8745098f), 0f, UnityEngine.Random.Range(.8235294f, .9764706f)); break;
            case "smoke": case "large_smoke": case "white_smoke":
                // large_smoke multiplies both its lifetime and its size by 2.5.
                float smokeScale = kind == "large_smoke" ? 2.5f : 1f;
                sourceLife = Mathf.Max(1, (int)(8f / (UnityEngine.Random.value * .8f + .2f) * smokeScale)); p.quadSize *= .75f * smokeScale;
                p.velocity = (ParticleInitialSpeed(Vector3.zero) * .1f + offset) * scale; p.gravity = -.1f; p.friction = .96f; p.physics = true; p.grow = true; p.frames = 8;
                float smoke = UnityEngine.Random.value * .3f; tint = kind == "white_smoke" ? new Color(.7294118f, .69411767f, .7607843f) : new Color(smoke, smoke, smoke); break;
            case "flame":
                // A flame lives 4 extra ticks. Its position is jittered and previous is reset to
                // match, so the first frame does not interpolate from the unjittered point.
                sourceLife = (int)(8f / (UnityEngine.Random.value * .8f + .2f)) + 4; p.friction = .96f; p.velocity = (ParticleInitialSpeed(offset) * .01f + offset) * scale;
                p.position += new Vector3(UnityEngine.Random.value - UnityEngine.Random.value, UnityEngine.Random.value - UnityEngine.Random.value, UnityEngine.Random.value - UnityEngine.Random.value) * .05f * scale; p.previous = p.position; break;
            case "item_slime":
                sourceLife = (int)(4f / (UnityEngine.Random.value * .9f + .1f)); p.quadSize *= .5f; p.gravity = 1f; p.friction = .98f; p.physics = true; p.velocity = ParticleInitialSpeed(Vector3.zero) * scale;
                Texture2D itemTexture = MinecraftItemRegistry.WorldSprite(new MinecraftItemStack("minecraft:slime_ball", 1)) as Texture2D;
                // Cuts a random quarter-size square out of the slime ball item texture, with its
                // origin within the first three quarters on each axis so the square stays inside
                // the texture. Setting pixels per unit to that width makes the square one unit
                // wide, and ownsSprite ensures it is destroyed on expiry.
                if (itemTexture != null) { float half = itemTexture.width / 4f, offsetV = itemTexture.height / 4f; p.visual.sprite = UnityEngine.Sprite.Create(itemTexture, new Rect(UnityEngine.Random.value * half * 3, UnityEngine.Random.value * offsetV * 3, half, offsetV), new Vector2(.5f, .5f), half); p.visual.flipX = true; p.ownsSprite = true; }
                break;
            case "bubble": sourceLife = (int)(8f / (UnityEngine.Random.value * .8f + .2f)); p.quadSize *= UnityEngine.Random.value * .6f + .2f; p.friction = .85f; p.physics = true; p.bodyWidth = .02f;
                p.velocity = (offset * .2f + new Vector3(UnityEngine.Random.Range(-.02f, .02f), UnityEngine.Random.Range(-.02f, .02f), UnityEngine.Random.Range(-.02f, .02f))) * scale; break;
            case "happy_villager": sourceLife = (int)(20f / (UnityEngine.Random.value * .8f + .2f)); p.quadSize *= UnityEngine.Random.value * .6f + .5f; p.velocity = ParticleInitialSpeed(offset) * .02f * scale; p.friction = .99f; p.bodyWidth = .02f; break;
            case "heart": case "angry_villager":
                // angry_villager is lifted by 1.25 units, and previous is reset so that it does
                // not slide up from the spawn point.
                sourceLife = 16; p.quadSize *= 1.5f; p.velocity = (ParticleInitialSpeed(Vector3.zero) * .01f + Vector3.up * .1f) * scale; p.friction = .86f; p.grow = true; if (kind == "angry_villager") p.position += Vector3.up * .5f * scale; p.previous = p.position; break;
            case "effect": case "instant_effect": case "entity_effect": case "witch":
                sourceLife = (int)(8f / (UnityEngine.Random.value * .8f + .2f)); p.quadSize *= .75f; p.frames = 8; p.friction = .96f; p.gravity = -.1f;
                // The vertical speed is reduced to 20%. When the offset has no horizontal part,
                // the horizontal speed is cut to 10%.
                Vector3 speed = ParticleInitialSpeed(new Vector3(.5f - UnityEngine.Random.value, offset.y, .5f - UnityEngine.Random.value)); speed.y *= .2f;
                if (offset.x == 0 && offset.z == 0) { speed.x *= .1f; speed.z *= .1f; } p.velocity = speed * scale; break;
        }
        // power scales the horizontal velocity and scales the vertical velocity around the .25
        // upward baseline. For example, power 2 with vy .35 gives (.35 - .25) * 2 + .25 = .45.
        if (power != 1) { p.velocity.x *= power; p.velocity.y = (p.velocity.y - .1f * scale) * power + .1f * scale; p.velocity.z *= power; }
        // A positive lifetime argument overrides the per-kind lifetime, and an explicit colour
        // overrides the tint.
        p.life = lifetime > 0 ? lifetime : sourceLife; p.visual.color = color ?? tint;
        if (kind == "firework") { Color firework = p.visual.color; firework.a = .99f; p.visual.color = firework; }
        // Kinds with several animation frames start on their "_0" strip sprite; single-frame kinds
        // keep the sprite already assigned.
        if (p.frames > 1) p.visual.sprite = Sprite(kind + "_0");
        p.visual.transform.localScale = Vector3.one * p.quadSize * 2f * scale;
        return p;
    }

    /// <summary>
    /// Lazily creates the shared root and the particle material with culling disabled. It reuses
    /// pooled renderers and resets their active, enabled and flipX state, while callers set colour
    /// and scale. It returns null when the video options decline the spawn or 4096 particles are
    /// already live. sweep, sonic_boom and vibration pass true to that check.
    /// </summary>
    private Particle NewParticle(string kind, Vector3 position, int life)
    {
        if (!MinecraftVideoOptions.ShouldSpawnParticle(kind == "sweep" || kind == "sonic_boom" || kind == "vibration")) return null;
        if (particles.Count >= 4096) return null;
        if (root == null) root = new GameObject("Minecraft transient effects");
        if (particleMaterial == null) { particleMaterial = new Material(Resources.Load<Shader>("MinecraftBlockTranslucent")); particleMaterial.SetFloat("_Cull", 0); }
        SpriteRenderer visual = pool.Count > 0 ? pool.Pop() : new GameObject("Minecraft particle", typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
        visual.transform.SetParent(root.transform, false);
        visual.gameObject.SetActive(true);
        visual.enabled = true;
        visual.flipX = false;
        visual.sharedMaterial = particleMaterial;
        visual.sprite = Sprite(kind == "sweep" ? "sweep_0" : kind);
        visual.transform.position = position;
        Particle particle = new Particle { visual = visual, kind = kind, position = position, previous = position, life = life };
        particles.Add(particle); return particle;
    }

    /// <summary>
    /// A missing resource returns null without being cached, so later lookups try the load again.
    /// </summary>
    private Sprite Sprite(string id, int frame = 0)
    {
        string key = id + "/" + frame;
        if (sprites.TryGetValue(key, out Sprite cached)) return cached;
        Texture2D texture = Resources.Load<Texture2D>("MinecraftParticles/" + id); if (texture == null) return null;
        texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp;
        // Only vibration is read as a vertical strip of square frames. Every other id uses the
        // whole texture and ignores frame except in the cache key.
        int frames = id == "vibration" ? Mathf.Max(1, texture.height / texture.width) : 1;
        // Frame 0 is the top square, and the index wraps by the number of frames. For a 16x112
        // texture there are 7 frames, and frame 2 starts at y = 112 - 3 * 16 = 64.
        Rect rect = new Rect(0, frames > 1 ? texture.height - (frame % frames + 1) * texture.width : 0, texture.width, frames > 1 ? texture.width : texture.height);
        // Pixels per unit equals the texture width, so every sprite is one unit wide.
        cached = UnityEngine.Sprite.Create(texture, rect, new Vector2(.5f, .5f), texture.width); sprites[key] = cached; return cached;
    }

    /// <summary>
    /// Skipped outside the mode or while the world is paused, so particles and the fire animation
    /// freeze with it.
    /// </summary>
    public void Tick()
    {
        if (manager == null || !manager.isMinecraftMode || manager.WorldPaused) return;
        ticks++;
        for (int i = particles.Count - 1; i >= 0; i--)
        {
            // previous is captured before any movement so that LateUpdate can blend from the last
            // step to this one.
            Particle p = particles[i]; p.previous = p.position; p.age++;
            // Source particles survive through age == life, one tick longer than plain particles.
            // An expired particle's owned sprite is destroyed and its renderer is deactivated and
            // pooled.
            if (p.source ? p.age > p.life : p.age >= p.life)
            { if (p.ownsSprite && p.visual.sprite != null) Destroy(p.visual.sprite); p.visual.gameObject.SetActive(false); pool.Push(p.visual); particles.RemoveAt(i); }
            else if (p.kind == "trail")
            {
                // A trail reaches end at age life - 1. The Max guard keeps the divisor at 1 for a
                // life of 1.
                p.position = Vector3.Lerp(p.start, p.end, p.age / (float)Mathf.Max(1, p.life - 1));
            }
            else if (p.source) TickSourceParticle(p);
            else
            {
                // The vibration frame follows the global tick count, not the particle's age. Plain
                // particles keep 70% of their velocity each tick, fall by .05, and lose 4% green
                // and 10% blue.
                if (p.travel) { p.position = Vector3.Lerp(p.start, p.end, p.age / (float)p.life); p.visual.sprite = Sprite("vibration", ticks % 7); }
                else { p.position += p.velocity; p.velocity *= .7f; if (p.kind != "sweep") p.velocity.y -= .02f * 2.5f; Color c = p.visual.color; c.g *= .96f; c.b *= .9f; p.visual.color = c; }
                // Steps through eight frames over the particle's life. With life 4, ages 1, 2 and
                // 3 show frames 2, 4 and 6.
                if (p.kind == "sweep") p.visual.sprite = Sprite("sweep_" + Mathf.Min(7, p.age * 8 / p.life));
            }
        }
        // Each fire texture advances one frame per tick.
        AnimateFire(bodyFire0); AnimateFire(bodyFire1); AnimateFire(screenMaterial);
    }

    /// <summary>
    /// Advances one tick of a particle created by CreateSourceParticle. portal, dragon_breath, gust
    /// and sonic_boom have their own motion rules, and other kinds use gravity, friction and
    /// optional collision.
    /// </summary>
    private void TickSourceParticle(Particle p)
    {
        float scale = 2.5f;
        if (p.kind == "dust_plume")
        {
            // Both values decay geometrically, so a dust plume quickly stops falling while still
            // losing speed.
            p.gravity *= .88f;
            p.friction *= .92f;
        }
        if (p.kind == "portal")
        {
            // arc = 1 + p - 2p² is 1 at p = 0, still 1 at p = .5 and 0 at p = 1. The particle
            // therefore ends at start while dropping from 2.5 units above it.
            float progress = p.age / (float)p.life, arc = 1 + progress - 2 * progress * progress;
            p.position = p.start + p.velocity * arc + Vector3.up * (1 - progress) * scale;
        }
        else if (p.kind == "dragon_breath")
        {
            p.position += p.velocity;
            // Horizontal speed grows by 10% while there is no vertical velocity, then friction is
            // applied.
            if (p.velocity.y == 0) { p.velocity.x *= 1.1f; p.velocity.z *= 1.1f; }
            p.velocity.x *= p.friction; p.velocity.z *= p.friction;
        }
        else if (p.kind != "gust" && p.kind != "sonic_boom")
        {
            // A bubble rises by .005 per tick. Other particles change by -.1 * gravity, so a
            // negative gravity lifts them.
            p.velocity.y += (p.kind == "bubble" ? .002f : -.04f * p.gravity) * scale;
            Vector3 delta = p.velocity, move = p.stopped ? Vector3.zero : delta; bool onGround = false;
            // Collision is done in block units. The box is bodyWidth wide, centred horizontally on
            // the position with its bottom at the position, and shapes are gathered across the
            // whole swept volume before Resolve clips the motion.
            if (p.physics && motor != null && motor.World != null && !p.stopped)
            {
                DVec start = motor.ToBlocks(p.position), blockDelta = motor.ToBlocks(delta); double half = p.bodyWidth / 2;
                DBox body = new DBox(start + new DVec(-half, 0, -half), start + new DVec(half, p.bodyWidth, half));
                particleShapes.Clear(); motor.World.GetShapes(body.Expand(blockDelta), particleShapes);
                DVec safe = MinecraftPhysics.Resolve(body, blockDelta, particleShapes); move = motor.ToWorld(safe);
                // The particle counts as grounded when it was moving down and the downward motion
                // was clipped.
                onGround = blockDelta.y < 0 && safe.y != blockDelta.y;
                // Freezes the particle for good when any requested vertical motion, up or down, is
                // reduced to nothing.
                if (Math.Abs(blockDelta.y) >= 1E-05 && Math.Abs(safe.y) < 1E-05) p.stopped = true;
                if (blockDelta.x != safe.x) p.velocity.x = 0;
                if (blockDelta.z != safe.z) p.velocity.z = 0;
            }
            p.position += move;
            // grow and effect kinds speed up horizontally while they are not moving vertically.
            if (p.grow || p.kind == "effect" || p.kind == "instant_effect" || p.kind == "entity_effect" || p.kind == "witch")
            { if (move.y == 0) { p.velocity.x *= 1.1f; p.velocity.z *= 1.1f; } }
            p.velocity *= p.friction;
            if (onGround) { p.velocity.x *= .7f; p.velocity.z *= .7f; }
            // A bubble outside water, or with no fluids component, is pushed past its life and is
            // removed on the next Tick.
            if (p.kind == "bubble") { MinecraftFluids fluids = GetComponent<MinecraftFluids>(); if (fluids == null || fluids.At(MinecraftBlockWorld.WorldCell(p.position)).kind != "minecraft:water") p.age = p.life + 1; }
        }
        // The frame index is age * (frames - 1) / life, capped at the last frame. With 8 frames,
        // life 20 and age 10, that gives frame 3.
        if (p.frames > 1) p.visual.sprite = Sprite(p.kind + "_" + Mathf.Min(p.frames - 1, p.age * (p.frames - 1) / p.life));
        if (p.kind == "squid_ink" || p.kind == "glow_squid_ink")
        { if (GetComponent<MinecraftFluids>()?.At(MinecraftBlockWorld.WorldCell(p.position)).kind != "minecraft:water") p.velocity.y -= .0074f * scale; if (p.age > p.life / 2) { Color c = p.visual.color; c.a = 1 - (float)(p.age - p.life / 2) / p.life; p.visual.color = c; } }
        if (p.kind == "firework" || p.kind == "end_rod")
        {
            // Each second-half tick moves the colour 20% closer to fade and lowers alpha with the
            // same formula the ink uses.
            if (p.age > p.life / 2) { Color c = p.visual.color; if (p.fade.HasValue) { Color f = p.fade.Value; c.r += (f.r - c.r) * .2f; c.g += (f.g - c.g) * .2f; c.b += (f.b - c.b) * .2f; } c.a = 1 - (float)(p.age - p.life / 2) / p.life; p.visual.color = c; }
            // During the first half of its life, a trailing particle spawns a copy on every other
            // tick. The copy starts at half age with the matching frame, and because its trail
            // flag stays false it spawns nothing further.
            if (p.trail && p.age < p.life / 2 && (p.age + p.life) % 2 == 0)
            { Particle t = CreateSourceParticle("firework", p.position, Vector3.zero, 0, p.visual.color, 1); if (t != null) { t.age = t.life / 2; t.fade = p.fade; t.twinkle = p.twinkle; t.visual.sprite = Sprite("firework_" + (t.age * 7 / t.life)); } }
        }
    }

    /// <summary>
    /// Treats the texture as a vertical strip of square frames and selects the frame from the top.
    /// For a 16x512 texture at tick 5, the scale is 1/32 and the offset is 1 - 6/32.
    /// </summary>
    private void AnimateFire(Material material)
    {
        if (material == null || material.mainTexture == null) return;
        Texture texture = material.mainTexture;
        int frames = Mathf.Max(1, texture.height / texture.width);
        material.mainTextureScale = new Vector2(1, 1f / frames);
        material.mainTextureOffset = new Vector2(0, 1f - (ticks % frames + 1f) / frames);
    }

    /// <summary>
    /// The overlay variant is slightly transparent at alpha .9. Culling is turned off only when the
    /// shader exposes _Cull.
    /// </summary>
    private Material FireMaterial(bool overlay, int layer)
    {
        Material material = new Material(Resources.Load<Shader>(overlay ? "MinecraftFireOverlay" : "MinecraftBlock")) { mainTexture = Resources.Load<Texture2D>("MinecraftBlocks/Textures/block/fire_" + layer) };
        material.color = new Color(1, 1, 1, overlay ? .9f : 1);
        if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0); return material;
    }

    /// <summary>
    /// The two body fire materials are shared by every flame, while each flame owns its GameObject
    /// and mesh. Sprite bodies are captured only for school NPCs, and other NPCs fall back to
    /// BodyBounds.
    /// </summary>
    private Flame MakeFlame(MinecraftNpcHealth npc = null)
    {
        if (bodyFire0 == null) bodyFire0 = FireMaterial(false, 0); if (bodyFire1 == null) bodyFire1 = FireMaterial(false, 1);
        Flame flame = new Flame { root = new GameObject("Minecraft entity fire", typeof(MeshFilter), typeof(MeshRenderer)), mesh = new Mesh { name = "Source entity fire layers" } };
        if (npc != null && npc.IsSchoolNpc) flame.spriteBodies = CaptureSpriteBodies(npc);
        flame.root.GetComponent<MeshFilter>().sharedMesh = flame.mesh;
        flame.root.GetComponent<MeshRenderer>().sharedMaterials = new[] { bodyFire0, bodyFire1 };
        return flame;
    }

    /// <summary>
    /// Includes inactive child renderers. Bounds come from the sprite's physics shape points, in
    /// the sprite's local space.
    /// </summary>
    private static SpriteBody[] CaptureSpriteBodies(MinecraftNpcHealth npc)
    {
        List<SpriteBody> bodies = new List<SpriteBody>(); List<Vector2> points = new List<Vector2>();
        foreach (SpriteRenderer renderer in npc.GetComponentsInChildren<SpriteRenderer>(true))
        {
            Sprite sprite = renderer.sprite; if (sprite == null) continue;
            bool found = false; Bounds bounds = sprite.bounds;
            for (int part = 0; part < sprite.GetPhysicsShapeCount(); part++)
            {
                points.Clear(); sprite.GetPhysicsShape(part, points);
                foreach (Vector2 point in points)
                {
                    Vector3 local = new Vector3(point.x, point.y, 0);
                    if (!found) { bounds = new Bounds(local, Vector3.zero); found = true; }
                    else bounds.Encapsulate(local);
                }
            }
            if (!found)
            {
                // With no physics shape, the sprite bounds are narrowed to at most a third of
                // their height. The box is centred on the NPC origin's x in renderer space; for
                // example, a 2x3 sprite becomes 1 wide.
                bounds.size = new Vector3(Mathf.Min(bounds.size.x, bounds.size.y / 3), bounds.size.y, 0);
                Vector3 center = bounds.center; center.x = renderer.transform.InverseTransformPoint(npc.transform.position).x; bounds.center = center;
            }
            bodies.Add(new SpriteBody { renderer = renderer, localBounds = bounds });
        }
        return bodies.ToArray();
    }

    /// <summary>
    /// Only enabled, active renderers count. The local centre is mirrored for flips, and measuring
    /// with transformed vectors includes the renderer's scale. Depth is set equal to width.
    /// </summary>
    private static Bounds FlameBounds(Flame flame, MinecraftNpcHealth npc)
    {
        bool found = false; Bounds result = new Bounds();
        if (flame.spriteBodies != null) foreach (SpriteBody item in flame.spriteBodies)
        {
            SpriteRenderer renderer = item.renderer; if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
            Bounds local = item.localBounds;
            Vector3 center = local.center; if (renderer.flipX) center.x = -center.x; if (renderer.flipY) center.y = -center.y;
            float width = renderer.transform.TransformVector(Vector3.right * local.size.x).magnitude;
            float height = renderer.transform.TransformVector(Vector3.up * local.size.y).magnitude;
            Bounds world = new Bounds(renderer.transform.TransformPoint(center), new Vector3(width, height, width));
            if (!found) { result = world; found = true; } else result.Encapsulate(world);
        }
        return found ? result : npc.BodyBounds;
    }

    /// <summary>
    /// Stacks quads 1.4 tall, starting .45 apart, until their base reaches aspect. Each layer is
    /// 10% narrower and shifts its z by .03. Layers alternate between the two submeshes, and the
    /// UVs mirror every second pair. An aspect of 1 gives layers at 0, .45 and .9.
    /// </summary>
    private static void RebuildFlame(Flame fire, float aspect)
    {
        List<Vector3> vertices = new List<Vector3>(); List<Vector2> uvs = new List<Vector2>(); List<Color> colors = new List<Color>();
        List<int>[] triangles = { new List<int>(), new List<int>() };
        float halfWidth = .5f, height = 0, z = .3f - (int)aspect * .02f; int layerIndex = 0;
        while (height < aspect)
        {
            int start = vertices.Count;
            vertices.AddRange(new[] { new Vector3(-halfWidth, height, -z), new Vector3(halfWidth, height, -z), new Vector3(halfWidth, height + 1.4f, -z), new Vector3(-halfWidth, height + 1.4f, -z) });
            float u = layerIndex / 2 % 2 == 0 ? 0 : 1, v = 1 - u;
            uvs.AddRange(new[] { new Vector2(u, 0), new Vector2(v, 0), new Vector2(v, 1), new Vector2(u, 1) });
            for (int i = 0; i < 4; i++) colors.Add(Color.white);
            triangles[layerIndex % 2].AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            height += .45f; z -= .03f; halfWidth *= .9f; layerIndex++;
        }
        fire.mesh.Clear(); fire.mesh.SetVertices(vertices); fire.mesh.SetUVs(0, uvs); fire.mesh.SetColors(colors); fire.mesh.subMeshCount = 2;
        fire.mesh.SetTriangles(triangles[0], 0); fire.mesh.SetTriangles(triangles[1], 1); fire.mesh.RecalculateBounds(); fire.aspect = aspect;
    }

    private void DrawFlame(Flame flame, Bounds bounds, Camera camera)
    {
        // The width is widened by 1.4 to give the scale, and aspect is the height in those units.
        // A 1x2 box gives scale 1.4 and aspect ≈ 1.43, which makes four layers.
        float scale = Mathf.Max(.01f, bounds.size.x) * 1.4f, aspect = Mathf.Max(.01f, bounds.size.y) / scale;
        // The mesh is rebuilt only when the shape changes, not every frame.
        if (Mathf.Abs(flame.aspect - aspect) > .001f) RebuildFlame(flame, aspect);
        flame.root.transform.localScale = Vector3.one * scale; flame.root.SetActive(true);
        // The flame stands on the bottom centre of the bounds and turns only around the vertical
        // axis to match the camera's yaw.
        flame.root.transform.position = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        flame.root.transform.rotation = Quaternion.Euler(0, camera.transform.eulerAngles.y, 0);
    }

    /// <summary>
    /// Built once as a child of the camera: two quads low in the view, to each side and angled 10
    /// degrees inward.
    /// </summary>
    private void ScreenFire(Camera camera)
    {
        if (screen == null)
        {
            screen = new GameObject("Minecraft first-person fire", typeof(MeshFilter), typeof(MeshRenderer));
            screen.transform.SetParent(camera.transform, false);
            screenMaterial = FireMaterial(true, 1);
            screen.GetComponent<MeshRenderer>().sharedMaterial = screenMaterial;
            List<Vector3> vertices = new List<Vector3>(); List<Vector2> uvs = new List<Vector2>(); List<int> triangles = new List<int>();
            foreach (int side in new[] { -1, 1 })
            {
                Matrix4x4 corner = Matrix4x4.TRS(new Vector3(side * .24f, -.3f, .5f), Quaternion.Euler(0, side * 10, 0), Vector3.one);
                int start = vertices.Count;
                foreach (Vector3 point in new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) })
                    vertices.Add(corner.MultiplyPoint3x4(point));
                uvs.AddRange(new[] { Vector2.right, Vector2.zero, Vector2.up, Vector2.one });
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            screenMesh = new Mesh { name = "26.3 ScreenEffectRenderer fire" }; screenMesh.SetVertices(vertices); screenMesh.SetUVs(0, uvs); screenMesh.SetTriangles(triangles, 0); screenMesh.RecalculateBounds();
            screen.GetComponent<MeshFilter>().sharedMesh = screenMesh;
        }
        // Scales by tan(fov / 2) / tan(35°), so a 70° field of view gives scale 1 and wider views
        // give larger quads.
        screen.SetActive(true); float width = Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad / 2) / Mathf.Tan(35 * Mathf.Deg2Rad); screen.transform.localScale = new Vector3(width, width, 1);
    }

    /// <summary>
    /// Starts each frame by hiding the screen fire, the player flame and every NPC flame, then
    /// shows only what is needed this frame. Flames of destroyed NPCs are cleaned up here, even
    /// when there is no camera.
    /// </summary>
    private void LateUpdate()
    {
        bool active = manager != null && manager.isMinecraftMode;
        Camera camera = active ? manager.minecraftCamera : null;
        if (root != null) root.SetActive(active); if (screen != null) screen.SetActive(false); if (playerFlame != null) playerFlame.root.SetActive(false);
        stale.Clear();
        foreach (KeyValuePair<MinecraftNpcHealth, Flame> item in flames)
            if (item.Key == null) { Destroy(item.Value.mesh); Destroy(item.Value.root); stale.Add(item.Key); } else item.Value.root.SetActive(false);
        foreach (MinecraftNpcHealth key in stale) flames.Remove(key);
        if (camera == null) return;
        foreach (Particle p in particles)
        {
            p.visual.transform.position = Vector3.Lerp(p.previous, p.position, motor.RenderAlpha);
            if (p.source)
            {
                // Hidden past its life. Twinkling particles stay visible for their first third,
                // then blink in steps of three ticks.
                p.visual.enabled = p.age <= p.life && (!p.twinkle || p.age < p.life / 3 || (p.age + p.life) / 3 % 2 == 0);
                float size = p.quadSize, progress = (p.age + motor.RenderAlpha) / p.life;
                // Portal particles grow as 1 - (1 - p)², flames shrink to half size, and grow
                // kinds reach full size at 1/32 of their life.
                if (p.kind == "portal") size *= 1 - (1 - progress) * (1 - progress);
                else if (p.kind == "flame") size *= 1 - progress * progress * .5f;
                else if (p.grow) size *= Mathf.Clamp01(progress * 32);
                if (p.kind == "flash")
                { float age = p.age + motor.RenderAlpha - 1; size = 7.1f * Mathf.Sin(age * .25f * Mathf.PI); Color c = p.visual.color; c.a = .6f - age * .25f * .5f; p.visual.color = c; }
                p.visual.transform.localScale = Vector3.one * size * 2 * 2.5f;
            }
            if (p.travel)
            {
                // Points the travel sprite along the start-end line and adds a small sine sway
                // about that axis.
                Vector3 direction = p.start - p.end; float yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
                float pitch = Mathf.Atan2(direction.y, new Vector2(direction.x, direction.z).magnitude) * Mathf.Rad2Deg;
                float spin = Mathf.Sin((p.age + motor.RenderAlpha - 2 * Mathf.PI) * .05f) * 2 * Mathf.Rad2Deg;
                p.visual.transform.rotation = Quaternion.Euler(-pitch - 90, yaw, 0) * Quaternion.AngleAxis(spin, Vector3.up);
            }
            else p.visual.transform.rotation = camera.transform.rotation;
        }
        foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All)
        {
            // Draws fire for burning NPCs and for blazes whose actor reports BlazeCharged.
            if (npc == null || !npc.IsAvailable || !npc.IsBurning && (npc.EntityId != "minecraft:blaze" || !(manager.GetComponent<MinecraftEntityWorld>()?.FindActor(npc)?.BlazeCharged == true))) continue;
            if (!flames.TryGetValue(npc, out Flame fire)) { fire = MakeFlame(npc); flames[npc] = fire; }
            DrawFlame(fire, FlameBounds(fire, npc), camera);
        }
        // In first person, or with no camera controller, the player's fire is a screen overlay
        // that is suppressed during an active learning session. In other views it is a flame
        // around a 0.6x1.8 block body centred 0.9 blocks up.
        if (stats != null && stats.fireTicks > 0 && !stats.IsDead && !manager.isSpectator)
        {
            MinecraftCamera controller = camera.GetComponent<MinecraftCamera>();
            if (controller == null || controller.currentPerspective == MinecraftCamera.CameraPerspective.FirstPerson)
            {
                if (manager.GameController == null || !manager.GameController.IsLearningActive) ScreenFire(camera);
            }
            else
            {
                if (playerFlame == null) playerFlame = MakeFlame();
                DrawFlame(playerFlame, new Bounds(transform.position + Vector3.up * .9f * motor.unitsPerBlock, new Vector3(.6f, 1.8f, .6f) * motor.unitsPerBlock), camera);
            }
        }
    }

    /// <summary>
    /// Hides the effects without destroying them. Particles, the pool and cached assets remain in
    /// place for the next time the mode is entered.
    /// </summary>
    public void ExitMode()
    {
        if (root != null) root.SetActive(false); if (screen != null) screen.SetActive(false);
        foreach (KeyValuePair<MinecraftNpcHealth, Flame> item in flames) if (item.Value.root != null) item.Value.root.SetActive(false);
        if (playerFlame != null) playerFlame.root.SetActive(false);
    }

    private void OnDestroy()
    {
        // Pooled and live renderers are children of root and are destroyed with it, so only
        // per-particle sprites need destroying here.
        foreach (Particle p in particles) if (p.ownsSprite && p.visual != null && p.visual.sprite != null) Destroy(p.visual.sprite);
        if (root != null) Destroy(root); if (screen != null) Destroy(screen); if (screenMesh != null) Destroy(screenMesh);
        foreach (KeyValuePair<MinecraftNpcHealth, Flame> item in flames) { if (item.Value.root != null) Destroy(item.Value.root); if (item.Value.mesh != null) Destroy(item.Value.mesh); }
        if (playerFlame != null) { Destroy(playerFlame.root); Destroy(playerFlame.mesh); }
        foreach (Sprite sprite in sprites.Values) if (sprite != null) Destroy(sprite);
        foreach (Material material in new[] { particleMaterial, bodyFire0, bodyFire1, screenMaterial }) if (material != null) Destroy(material);
    }
}
