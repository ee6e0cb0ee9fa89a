/*
 * Keeps the player's survival state for the block mode: health, hunger, saturation, exhaustion,
 * air, burning and freezing, armor and absorption. SimulateTick applies the per-tick rules, and
 * nearly all harm funnels through DamageByType, which gates, scales, blocks and reduces a hit
 * before absorption and health take it. A lethal hit either spends a totem or goes to HandleDeath,
 * which leads to Respawn or, in hardcore, SpectateHardcore. The respawn search uses spawnPosition,
 * first captured by Update or set by CaptureSchoolRespawn. UpdateUI redraws the ten heart and ten
 * food icons, with heart sprites loaded once by name and cached.
 */
using System;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;
using UnityEngine.UI;

public class MinecraftPlayerStats : MonoBehaviour
{
    public enum Difficulty { Peaceful, Easy, Normal, Hard }

    public enum DamageKind
    {
        Generic, Fall, Drowning, Starvation, Fire, Lava, Freeze, Void, Suffocation,
        Magic, Wither, Melee, Projectile, Explosion, FireContact
    }

    [Header("Player Stats")]
    public float health = 20.0f;
    public float maxHealth = 20.0f;
    public int hunger = 20;
    public int maxHunger = 20;
    public float saturation = 5.0f;
    /// <summary>
    /// Grows through AddExhaustion up to 40; SimulateTick removes 4 at a time and takes one point
    /// of saturation, or of hunger once saturation is gone.
    /// </summary>
    public float exhaustion;
    public Difficulty difficulty = Difficulty.Normal;
    public bool naturalRegeneration = true;
    public bool waterBreathing;
    public bool fireResistance;
    public bool holdAirOnly;
    [Range(0, 30)] public float armor; // Armor points
    [Range(0, 20)] public float toughness; // Armor toughness
    [Range(0, 20)] public float protection; // Enchantment protection
    public int resistanceLevel; // Resistance effect level
    public float absorption; // Golden heart absorption
    public int air = 300; // 300 = 15 seconds, 20 = 1 second
    /// <summary>
    /// Underwater, air drops on a tick only with chance 1/(oxygenBonus+1); 1 halves the loss on
    /// average, 3 quarters it.
    /// </summary>
    public float oxygenBonus; // 0 = full vanilla; higher slows air loss
    /// <summary>
    /// Counts down by one per tick; a hit lands on each tick where the count is a multiple of 20.
    /// </summary>
    public int fireTicks;
    /// <summary>
    /// Rises by 1 per tick in powder snow without leather armor, capped at 140, and falls by 2
    /// otherwise; at exactly 140 hearts turn frozen and freeze damage starts.
    /// </summary>
    public int frozenTicks;

    [Header("HUD Reference")]
    public Canvas minecraftCanvas;
    public Image[] heartImages;
    public Image[] hungerImages;
    public Image[] heartBgImages;
    public Sprite heartFull, heartHalf, heartEmpty;
    public Sprite foodFull, foodHalf, foodEmpty;
    public Sprite heartFullBlink, heartHalfBlink, heartEmptyBlink;
    public AudioClip hurtSound;

    /// <summary>
    /// Keyed by resource name; a missing texture is stored as null, so the next lookup goes
    /// straight to the fallback without calling Resources.Load again.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Sprite> heartVariants = new System.Collections.Generic.Dictionary<string, Sprite>();

    private void OnDestroy()
    {
        // Only the Sprite objects made by Sprite.Create are destroyed here; the loaded textures
        // are left alone.
        foreach (Sprite sprite in heartVariants.Values)
            if (sprite != null) Destroy(sprite);
    }
    /// <summary>
    /// Poison outranks wither, and both outrank freezing; an empty result means a plain heart. The
    /// effects component is fetched lazily because the first call may come from UpdateUI before
    /// anything else has looked it up.
    /// </summary>
    private string HeartKind()
    {
        if (heartEffects == null) heartEffects = GetComponent<MinecraftPlayerEffects>();
        if (heartEffects != null && heartEffects.Has("poison")) return "poisoned";
        if (heartEffects != null && heartEffects.Has("wither")) return "withered";
        return frozenTicks >= 140 ? "frozen" : "";
    }
    private Sprite PlayerHeart(bool half)
    {
        // The inspector sprites are only the fallback; a blink variant is used only when blinking
        // and that sprite is assigned.
        Sprite fallback = half ? (isBlinking && heartHalfBlink != null ? heartHalfBlink : heartHalf)
            : (isBlinking && heartFullBlink != null ? heartFullBlink : heartFull);
        return EffectHeart(HeartKind(), half, isBlinking, fallback);
    }
    private Sprite EffectHeart(string kind, bool half, bool blinking, Sprite fallback)
    {
        // Builds the resource name piece by piece, e.g. poisoned, hardcore, half and blinking give
        // "poisoned_hardcore_half_blinking", while a plain full heart outside hardcore is just
        // "full".
        string name = (kind.Length > 0 ? kind + "_" : "") + (MinecraftSessionOptions.IsHardcore ? "hardcore_" : "") + (half ? "half" : "full") + (blinking ? "_blinking" : "");
        return HeartSprite(name, fallback);
    }
    private Sprite HeartSprite(string name, Sprite fallback)
    {
        // A cached null is a known-missing texture, so the fallback is returned at once.
        if (heartVariants.TryGetValue(name, out Sprite cached)) return cached != null ? cached : fallback;
        Texture2D texture = Resources.Load<Texture2D>("MinecraftHUD/Heart/" + name);
        if (texture != null)
        {
            texture.filterMode = FilterMode.Point;
            // Using the texture width as pixels-per-unit makes the sprite one unit wide whatever
            // its resolution, centred on its pivot.
            cached = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), texture.width);
        }
        // Stored even when the load failed, which records the miss for later calls.
        heartVariants[name] = cached;
        return cached != null ? cached : fallback;
    }
    /// <summary>
    /// Background names follow the same scheme, e.g. "container_hardcore_blinking"; the empty
    /// inspector sprite is the fallback.
    /// </summary>
    public Sprite HeartBackgroundSprite => HeartSprite("container" + (MinecraftSessionOptions.IsHardcore ? "_hardcore" : "") + (isBlinking ? "_blinking" : ""),
        isBlinking && heartEmptyBlink != null ? heartEmptyBlink : heartEmpty);
    public Sprite HeartFullSprite => PlayerHeart(false);
    public Sprite HeartHalfSprite => PlayerHeart(true);
    /// <summary>
    /// Absorption hearts never blink; they show withered only when wither is the active heart kind,
    /// so poison plus wither still gives the absorbing style.
    /// </summary>
    public Sprite AbsorptionFullSprite => EffectHeart(HeartKind() == "withered" ? "withered" : "absorbing", false, false, heartFull);
    public Sprite AbsorptionHalfSprite => EffectHeart(HeartKind() == "withered" ? "withered" : "absorbing", true, false, heartHalf);

    private MinecraftIntegrationManager integrationManager;
    private MinecraftPlayerController controller;
    private AudioSource audioSource;
    /// <summary>
    /// Shared by the saturated-regeneration, food-regeneration and starvation branches of
    /// SimulateTick; it is zeroed when a branch fires or when none applies.
    /// </summary>
    private int foodTimer;
    private int ticks;
    /// <summary>
    /// Set to 20 by a fresh hit and lowered once per tick; while it is above 10, DamageByType lets
    /// only the part of a new hit that exceeds lastDamage through.
    /// </summary>
    private int damageCooldown;
    /// <summary>
    /// Set to 20 by RecoverFromBaldiCatch; while non-zero, TryProtectNativeBaldiCatch succeeds
    /// without using a totem.
    /// </summary>
    private int nativeCatchProtectionTicks;
    private float lastDamage;
    private bool deathHandled;
    private Vector3 spawnPosition;
    private bool spawnCaptured;
    /// <summary>
    /// Set by TrackFallLocation and passed to the death tracker as the place of a hit when the
    /// player is not in water.
    /// </summary>
    private string lastClimbableLocation;
    private string deathMessage = "You died!";
    private bool isBlinking;
    private MinecraftPlayerEffects heartEffects;
    public readonly MinecraftDeathTracker DeathTracker = new MinecraftDeathTracker();
    public readonly MinecraftDeathScreen DeathScreen = new MinecraftDeathScreen();

    public bool IsDead => health <= 0;
    public bool IsHardcoreSpectating { get; private set; }
    /// <summary>The original generated entry inside the enclosed school.</summary>
    public Vector3 OriginalSchoolSpawn { get; private set; }
    public Vector3 DefaultRespawnPoint => spawnPosition;
    public bool LastDamageUsedTotem { get; private set; }
    public bool LastDamageWasBlocked { get; private set; }
    public string DeathMessage => deathMessage;

    [Header("Effects")]
    public float hurtTime;
    public float healthUpdateCounter;
    public int selectedSlot = 0;
    public RectTransform hotbarSelectionRect;

    private void Awake()
    {
        integrationManager = GetComponent<MinecraftIntegrationManager>();
        controller = GetComponent<MinecraftPlayerController>();
        audioSource = GetComponent<AudioSource>();
        var character = GetComponent<CharacterController>();
        // Lowers the recorded point from the transform to the capsule bottom: feet = position +
        // (center.y - height/2) * scale.y. A capsule with center.y 0 and height 2 at scale 1 moves
        // the point down one unit; center.y 1 with height 2 leaves it unchanged.
        OriginalSchoolSpawn = transform.position;
        // Normalize controller/eye placement back to shared feet level.
        if (character != null) OriginalSchoolSpawn += Vector3.up * (character.center.y - character.height * .5f) * transform.lossyScale.y;
    }

    private bool Active => integrationManager != null && integrationManager.isMinecraftMode;
    /// <summary>
    /// The HUD also hides while a learning session is active, even though the mode itself is still
    /// on.
    /// </summary>
    private bool HudActive => Active && (integrationManager.GameController == null || !integrationManager.GameController.IsLearningActive);
    /// <summary>
    /// Creative and spectator skip survival ticks and reject damage types that lack
    /// bypasses_invulnerability.
    /// </summary>
    private bool Invulnerable => integrationManager != null && (integrationManager.isCreative || integrationManager.isSpectator);

    /// <summary>
    /// Only the first call counts; Update calls this every active frame, so the spawn stays where
    /// the player first stood unless CaptureSchoolRespawn has already set it.
    /// </summary>
    public void CaptureSpawn(Vector3 feet)
    {
        if (spawnCaptured) return;
        spawnPosition = feet;
        spawnCaptured = true;
    }

    /// <summary>
    /// Unlike CaptureSpawn, this overwrites any earlier spawn. Without a tutor it falls back to the
    /// feet position computed in Awake.
    /// </summary>
    public void CaptureSchoolRespawn()
    {
        var tutor = integrationManager.GameController != null ? integrationManager.GameController.baldiTutor : null;
        if (tutor == null) { CaptureSpawn(OriginalSchoolSpawn); return; }
        Vector3 tutorPosition = tutor.transform.position;
        // Baldi's rendered root may be above the corridor deck.  Routed levels
        // have multiple split halls, intersections, and ramps, so probe every
        // authored deck beneath Baldi instead of retaining his vertical offset.
        foreach (RaycastHit hit in Physics.RaycastAll(tutorPosition + Vector3.up, Vector3.down, 6f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            // Skips surfaces steeper than 60 degrees (normal.y below .5), the tutor's own
            // colliders and the player's collider; the nearest remaining hit gives the floor
            // height. With no hit, the tutor's own height is kept.
            if (hit.normal.y < .5f || hit.collider.transform.IsChildOf(tutor.transform) || hit.collider.GetComponentInParent<PlayerScript>() != null) continue;
            tutorPosition.y = hit.point.y; break;
        }
        spawnPosition = tutorPosition;
        spawnCaptured = true;
    }

    /// <summary>
    /// Throwing variant for callers that cannot go on without a place; Respawn uses the Try form
    /// and reports failure in chat instead.
    /// </summary>
    public Vector3 ResolveRespawnPosition()
    {
        if (TryResolveRespawnPosition(out Vector3 found)) return found;
        throw new InvalidOperationException("No supported, clear respawn position remains inside the school.");
    }

    /// <summary>
    /// On failure, position is left at spawnPosition. The search has two stages: rings of cells
    /// around the spawn, then a grid sweep over every qualifying floor mesh.
    /// </summary>
    public bool TryResolveRespawnPosition(out Vector3 position)
    {
        position = spawnPosition;
        if (controller == null || controller.World == null) return false;
        controller.RefreshWorld();
        // shapes is one list reused by every SafeSpawn call, which clears it before each query.
        float size = controller.unitsPerBlock; var shapes = new System.Collections.Generic.List<SchoolMinecraft.DBox>();
        var floors = new System.Collections.Generic.List<Bounds>();
        foreach (MeshCollider floor in FindObjectsOfType<MeshCollider>(true))
        {
            // Only active MeshColliders named "Floor" (any case) that have a mesh count as
            // walkable ground.
            if (!floor.gameObject.activeInHierarchy || !string.Equals(floor.name, "Floor", StringComparison.OrdinalIgnoreCase) || floor.sharedMesh == null) continue;
            Mesh mesh = floor.sharedMesh;
            // World-space bounds of all vertices; the box starts at the first vertex so it does
            // not also contain the origin.
            Bounds deck = new Bounds(floor.transform.TransformPoint(mesh.vertices[0]), Vector3.zero);
            foreach (Vector3 vertex in mesh.vertices) deck.Encapsulate(floor.transform.TransformPoint(vertex));
            // Keeps flat decks (under .01 tall) within one block of the spawn height. With a block
            // size of 1 and the spawn at y 0, a deck at 0.5 is kept and one at 1.2 is dropped.
            if (deck.size.y < .01f && Mathf.Abs(deck.center.y - spawnPosition.y) < size) floors.Add(deck);
        }
        for (int radius = 0; radius <= 8; radius++)
        for (int x = -radius; x <= radius; x++)
        for (int z = -radius; z <= radius; z++)
        {
            // Only the square ring at this Chebyshev radius is tried, since inner cells were tried
            // at smaller radii. Radius 2 tries 16 cells; radius 0 to 8 covers 289 cells in all.
            if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) != radius) continue;
            Vector3 candidate = spawnPosition + new Vector3(x * size, 0, z * size);
            if (SafeSpawn(candidate, size, floors, shapes, out position)) return true;
        }
        // The authored Floor meshes are the complete walkable-school source.
        // ReferenceRouting remains excluded: it contains the pathfinding graph,
        // including Baldi's inaccessible rear sight line.
        int candidates = 0; Vector3 origin = spawnPosition;
        // Nearest floor centre first, so the first safe cell found tends to be close to the spawn.
        foreach (Bounds floor in floors.OrderBy(f => (f.center - origin).sqrMagnitude))
        {
            // Samples cell centres half a block in from each deck's minimum corner, stepping one
            // block.
            for (float x = floor.min.x + size * .5f; x < floor.max.x; x += size)
            for (float z = floor.min.z + size * .5f; z < floor.max.z; z += size)
            {
                // The 8192 limit counts candidates across all floors together, which bounds the
                // cost of a failed search.
                if (++candidates > 8192) return false;
                if (SafeSpawn(new Vector3(x, floor.center.y, z), size, floors, shapes, out position)) return true;
            }
        }
        return false;
    }

    private void Update()
    {
        // Calls SetActive only when the state differs, so the canvas is not toggled every frame.
        if (minecraftCanvas != null && minecraftCanvas.gameObject.activeSelf != HudActive) minecraftCanvas.gameObject.SetActive(HudActive);
        if (!Active || integrationManager.WorldPaused) return;
        // The death screen runs on frame time here because SimulateTick returns early while dead.
        if (IsDead) DeathScreen.Advance(Time.deltaTime);
        // This CaptureSpawn call is what normally sets the spawn; after the first call it does
        // nothing.
        CaptureSpawn(transform.position);

        var inventory = GetComponent<MinecraftInventory>();
        if (inventory != null) selectedSlot = inventory.selected;

        UpdateHotbarUI();
    }

    public void SimulateTick()
    {
        // Every timer below stops while dead; revival comes only through Respawn or
        // SpectateHardcore.
        if (!Active || IsDead) return;
        ticks++;
        DeathTracker.Tick(ticks);
        if (damageCooldown > 0) damageCooldown--;
        if (nativeCatchProtectionTicks > 0) nativeCatchProtectionTicks--;
        // At .05 per tick, a hurtTime of .5 lasts 10 ticks and a healthUpdateCounter of 1 lasts
        // 20.
        hurtTime = Mathf.Max(0, hurtTime - .05f);
        healthUpdateCounter = Mathf.Max(0, healthUpdateCounter - .05f);
        // ticks / 3 % 2 turns the hearts on for 3 ticks and off for 3 while the counter is
        // positive.
        isBlinking = healthUpdateCounter > 0 && (ticks / 3 % 2) == 0;
        // Comes before the invulnerable return, so void damage is still tried in creative and
        // spectator; DamageByType decides whether the type gets through. Below -192 blocks it hits
        // for 4 every 10 ticks.
        if (transform.position.y < -192 * controller.unitsPerBlock && ticks % 10 == 0) Damage(4, DamageKind.Void);

        // Creative and spectator refill air by 4 per tick and put out fire and freezing, skipping
        // the food, air and hazard rules below.
        if (Invulnerable)
        {
            air = Mathf.Min(air + 4, 300);
            frozenTicks = fireTicks = 0;
            UpdateUI();
            return;
        }

        if (controller.HeadObstructed) Damage(1, DamageKind.Suffocation);

        // At most one 4-point chunk is used per tick. Exhaustion 9.5 becomes 5.5, then 1.5 on the
        // next tick. Peaceful never loses hunger this way.
        if (exhaustion > 4) { exhaustion -= 4; if (saturation > 0) saturation = Mathf.Max(saturation - 1, 0); else if (difficulty != Difficulty.Peaceful) hunger = Mathf.Max(0, hunger - 1); }

        bool naturalHealth = naturalRegeneration && MinecraftCommandRules.GetBool("natural_health_regeneration");
        // With food available, natural regeneration begins below the maximum.
        if (naturalHealth && saturation > 0 && health < maxHealth && hunger >= 20) { if (++foodTimer >= 10) { float amount = Mathf.Min(saturation, 6); Heal(amount / 6); AddExhaustion(amount); foodTimer = 0; } }
        else if (naturalHealth && hunger >= 18 && health < maxHealth) { if (++foodTimer >= 80) { Heal(1); AddExhaustion(6); foodTimer = 0; } }
        else if (hunger <= 0) { if (++foodTimer >= 80) { if (health > 10 || difficulty == Difficulty.Hard || (health > 1 && difficulty == Difficulty.Normal)) Damage(1, DamageKind.Starvation); foodTimer = 0; } }
        else foodTimer = 0;
        // Peaceful adds one hunger every 10 ticks, and one health plus one saturation (up to 20)
        // every 20 ticks, when natural health is on.
        if (difficulty == Difficulty.Peaceful && naturalHealth) { if (ticks % 10 == 0) hunger = Mathf.Min(20, hunger + 1); if (ticks % 20 == 0) { Heal(1); saturation = Mathf.Min(20, saturation + 1); } }

        bool bubbleColumn = GetComponent<MinecraftFluids>() is MinecraftFluids f && f.EyesInBubbleColumn;
        // Air may fall to -20; then it resets to 0 and deals 2 drowning damage. From a full 300
        // the first hit comes after about 320 ticks, then one every 20 ticks.
        if (controller.HeadUnderwater && !waterBreathing && !bubbleColumn) { if (oxygenBonus <= 0 || UnityEngine.Random.value < 1d / (oxygenBonus + 1)) air--; if (air <= -20) { air = 0; Damage(2, DamageKind.Drowning); } }
        else if (bubbleColumn || !controller.HeadUnderwater || !holdAirOnly) air = Mathf.Min(air + 4, 300);
        // Runs before fire is cleared on the next line, so a burning player in powder snow melts
        // the snow around the body.
        if (controller.InPowderSnow && fireTicks > 0) GetComponent<MinecraftBlockWorld>()?.MeltPowderSnow(controller.Simulation.Bounds);
        if (controller.InPowderSnow || controller.HeadUnderwater || (controller.Simulation != null && controller.Simulation.environment.fluid == SchoolMinecraft.FluidKind.Water)) fireTicks = 0;

        // Lava and open fire set a minimum burn time and also hurt on contact every tick, subject
        // to the damage cooldown.
        if (controller.InLava) { Ignite(300); Damage(4, DamageKind.Lava); }
        else if (controller.InFire) { Ignite(160); Damage(1, DamageKind.FireContact); }
        if (fireTicks > 0)
        {
            // Checked before the decrement, so Ignite(160) hits on the counts 160, 140 and so on
            // down to 20, eight checks in all.
            if (fireTicks % 20 == 0) Damage(1, DamageKind.Fire);
            fireTicks--;
        }

        bool cold = true;
        var inv = GetComponent<MinecraftInventory>();
        // Slots 36 to 39 are the armor slots; any leather piece stops freezing.
        for (int i = 36; i < 40; i++) if (inv.GetSlot(i).id.StartsWith("minecraft:leather_", StringComparison.Ordinal)) { cold = false; break; }
        frozenTicks = controller.InPowderSnow && cold ? Mathf.Min(140, frozenTicks + 1) : Mathf.Max(0, frozenTicks - 2);
        // Freezing deals 1 damage every 40 ticks once frozenTicks is at its 140 cap.
        if (cold && frozenTicks == 140 && ticks % 40 == 0) Damage(1, DamageKind.Freeze);

        UpdateUI();
    }

    public void TakeDamage(int amount) { Damage(amount, DamageKind.Generic); }

    /// <summary>
    /// Keeps the longer of the current burn and the new one, so a short ignition never shortens a
    /// longer fire.
    /// </summary>
    public void Ignite(int durationTicks)
    {
        var inventory = GetComponent<MinecraftInventory>();
        double resistance = 1;
        if (inventory != null)
            for (int i = 36; i < 40; i++)
            {
                int level = inventory.GetSlot(i).GetEnchantment("fire_protection");
                if (level > 0)
                {
                    // Each armor piece cuts .15 per enchantment level. Two pieces at level 2 give
                    // 1 - .3 - .3 = .4, so Ignite(300) burns 120 ticks; seven or more levels in
                    // all bring the time to 0.
                    float maskedReduction = -.15f + -.15f * (level - 1);
                    resistance += maskedReduction;
                }
            }
        fireTicks = Mathf.Max(fireTicks, (int)Math.Ceiling(durationTicks * Math.Max(0, resistance)));
    }

    public bool Damage(float amount, DamageKind kind = DamageKind.Generic)
    {
        return DamageByType(amount, MinecraftDamageTypes.ForKind(kind));
    }

    /// <summary>
    /// Steps in order: rule and invulnerability gates, difficulty scaling, shield, helmet,
    /// cooldown, armor, resistance, enchantments, absorption, then health. It returns true when the
    /// hit was not blocked, false when rejected or blocked.
    /// </summary>
    public bool DamageByType(float amount, string type, Vector3? sourcePosition = null,
        bool livingNonPlayerSource = false, float disableBlockingSeconds = 0,
        bool suppressKnockback = false, bool bypassShield = false)
    {
        // One queued explosion belongs to one final, actually applied damage event.
        MinecraftDeathMessageContext.Source messageSource = MinecraftDeathMessageContext.Consume(type);
        // Both flags reset on every call, so they always describe only the latest hit.
        LastDamageUsedTotem = false;
        LastDamageWasBlocked = false;
        var damageType = MinecraftDamageTypes.Get(type);
        if (damageType == null || !Active || IsDead || amount <= 0 || (Invulnerable && !damageType.Has("bypasses_invulnerability")) || (fireResistance && damageType.Has("is_fire"))) return false;
        // Game rules can switch off fall, drowning, freezing and fire damage by type.
        if (damageType.Has("is_fall") && !MinecraftCommandRules.GetBool("fall_damage") || damageType.Has("is_drowning") && !MinecraftCommandRules.GetBool("drowning_damage") || damageType.Has("is_freezing") && !MinecraftCommandRules.GetBool("freeze_damage") || damageType.Has("is_fire") && !MinecraftCommandRules.GetBool("fire_damage")) return false;
        // Damage dislodges perched parrots unless creative/spectator state is immune.
        GetComponent<MinecraftEntityWorld>()?.ReleaseShoulderParrots();
        if (damageType.scaling == "always" || (damageType.scaling == "when_caused_by_living_non_player" && livingNonPlayerSource))
        {
            if (difficulty == Difficulty.Peaceful) return false;
            // Easy uses min(a/2 + 1, a): 4 becomes 3 and 1 stays 1. Hard multiplies by 1.5, so 4
            // becomes 6. Peaceful rejects scaled types.
            if (difficulty == Difficulty.Easy) amount = Mathf.Min(amount / 2 + 1, amount);
            if (difficulty == Difficulty.Hard) amount = amount * 3 / 2;
        }
        // Blocking needs a source position, a type without bypasses_shield and a combat component
        // whose TryBlock succeeds.
        bool blocked = !bypassShield && amount > 0 && sourcePosition.HasValue && !damageType.Has("bypasses_shield") && GetComponent<MinecraftCombat>() != null && GetComponent<MinecraftCombat>().TryBlock(amount, sourcePosition.Value, disableBlockingSeconds);
        LastDamageWasBlocked = blocked;
        if (blocked) amount = 0;

        // Helmets are damaged by many, but not all, external sources.
        var inv = GetComponent<MinecraftInventory>(); var equipment = GetComponent<MinecraftEquipment>();
        if (damageType.Has("damages_helmet") && inv != null && !inv.GetSlot(39).IsEmpty)
        {
            MinecraftItemStack helmet = inv.GetSlot(39);
            // Any item in slot 39 cuts the hit by 25%, but only a true helmet loses durability:
            // max(1, floor(amount/4)). A hit of 10 costs 2 durability and leaves 7.5.
            if (amount > 0 && helmet.Definition.equipmentSlot == 39) inv.DamageSlot(39, Mathf.Max(1, Mathf.FloorToInt(amount / 4)));
            amount *= .75f;
        }
        // NaN and infinite amounts become float.MaxValue so the rest of the arithmetic and the
        // death check still work.
        if (float.IsNaN(amount) || float.IsInfinity(amount)) amount = float.MaxValue;
        float unprotectedAmount = amount;
        bool initialIncident = true;
        // During the first 10 ticks of the 20-tick window only a harder hit lands, and only its
        // excess. A 4 followed by a 6 deals 2, sets lastDamage to 6 and adds no new hurt sound or
        // knockback.
        if (damageCooldown > 10 && !damageType.Has("bypasses_cooldown"))
        {
            if (unprotectedAmount <= lastDamage) return false;
            amount -= lastDamage; lastDamage = unprotectedAmount; initialIncident = false;
        }
        else
        {
            // A fresh hit restarts the window and sets the hurt and health-blink timers read by
            // SimulateTick.
            lastDamage = unprotectedAmount; damageCooldown = 20; hurtTime = .5f; healthUpdateCounter = 1;
        }
        // Armor takes wear from the amount left after the cooldown step; fire types wear it as
        // FireContact and all others as Melee.
        if (!damageType.Has("bypasses_armor")) { equipment?.HurtArmor(amount, damageType.Has("is_fire") ? DamageKind.FireContact : DamageKind.Melee); equipment?.Apply(); amount = MinecraftCombatRules.ArmorReduction(amount, armor, toughness); }
        if (!damageType.Has("bypasses_effects"))
        {
            if (!damageType.Has("bypasses_resistance")) amount = MinecraftCombatRules.ResistanceReduction(amount, resistanceLevel);
            // Types that bypass invulnerability also skip enchantment protection.
            if (!damageType.Has("bypasses_enchantments") && !damageType.Has("bypasses_invulnerability"))
            {
                float enchantment = protection;
                if (inv != null)
                {
                    // Every equipped piece contributes, including body armor.
                    enchantment += inv.GetArmorEnchantment("protection", true);
                    // Special enchantments stack on the general total: feather falling counts
                    // triple for falls, while fire, projectile and blast protection count double
                    // for their kind.
                    if (damageType.Has("is_fall")) enchantment += inv.GetArmorEnchantment("feather_falling", true) * 3;
                    if (damageType.Has("is_fire")) enchantment += inv.GetArmorEnchantment("fire_protection", true) * 2;
                    if (damageType.Has("is_projectile")) enchantment += inv.GetArmorEnchantment("projectile_protection", true) * 2;
                    if (damageType.Has("is_explosion")) enchantment += inv.GetArmorEnchantment("blast_protection", true) * 2;
                }
                // The total is clamped to 20 and divided by 25, so the most it can remove is 80%.
                // A total of 8 leaves a factor of .68.
                float protectionFactor = 1 - Mathf.Clamp(enchantment, 0, 20) / 25;
                amount *= protectionFactor;
            }
        }
        // Absorption soaks first. Absorption 4 against a hit of 6 leaves 0 absorption and takes 2
        // health.
        float blockedByAbsorption = Mathf.Min(absorption, amount);
        absorption -= blockedByAbsorption;
        amount -= blockedByAbsorption;
        health = Mathf.Max(0, health - amount);
        if (!blocked && amount + blockedByAbsorption > 0)
        {
            // The larger of the running fall distance and this tick's landing distance goes to the
            // tracker, which records the hit whether or not it is lethal.
            float fallingSpeed = controller.Simulation != null ? Mathf.Max((float)controller.Simulation.fallDistance, controller.Simulation.landingFallDistanceThisTick) : 0;
            string watery = controller.Simulation != null && controller.Simulation.environment.fluid == SchoolMinecraft.FluidKind.Water ? "water" : lastClimbableLocation;
            DeathTracker.Accept(messageSource, damageType, amount, fallingSpeed, watery, ticks, !IsDead);
        }
        // Exhaustion is added only when health itself took damage; a hit fully soaked by
        // absorption adds none.
        if (amount > 0) AddExhaustion(damageType.exhaustion);
        // Knockback only on a fresh, unblocked hit with a known source; it gets the horizontal
        // offset from the player to the source.
        if (initialIncident && !blocked && !suppressKnockback && !damageType.Has("no_knockback") && sourcePosition.HasValue && controller.Simulation != null)
        { var away = sourcePosition.Value - transform.position; controller.Simulation.Knockback(.4, away.x, away.z); }
        if (IsDead)
        {
            // Protected kill/void damage bypasses effects, but it cannot consume a totem.
            if (!damageType.Has("bypasses_invulnerability") && equipment != null && equipment.TryTotem()) { LastDamageUsedTotem = true; deathHandled = false; UpdateUI(); return true; }
            // The message is built before HandleDeath, which puts it on the death screen and in
            // chat.
            deathMessage = DeathTracker.Message(MinecraftChatSystem.Instance != null ? MinecraftChatSystem.Instance.playerName : "Player");
            MinecraftChatSystem.Instance?.CloseChat();
            MinecraftAudio.PlayAt("entity.player.death", transform.position);
            HandleDeath();
        }
        else if (initialIncident && !blocked) MinecraftAudio.PlayAt("entity.player.hurt", transform.position);

        UpdateUI();
        return !blocked;
    }

    /// <summary>
    /// Does nothing while dead or outside the mode; it resets what a catch changes so play can go
    /// on.
    /// </summary>
    public void RecoverFromBaldiCatch()
    {
        if (!Active || IsDead) return;
        // A Minecraft totem cannot revive a normal School runner: Baldi setup
        // sets gameOver and removes mouse look.  Mirror PlayerScript.GameOverReset
        // enough for the native runner to continue while Minecraft protects hurt.
        deathHandled = false;
        // Opens a 20-tick window in which TryProtectNativeBaldiCatch succeeds without using a
        // totem.
        nativeCatchProtectionTicks = 20;
        if (integrationManager.BaldiPlayer != null)
        {
            integrationManager.BaldiPlayer.gameOver = false;
            integrationManager.BaldiPlayer.DeactivateJumpRope();
        }
        GetComponent<MinecraftItemUse>()?.Cancel();
        GetComponent<MinecraftCombat>()?.ReleaseUse();
        // Clears fall distance so the landing after the catch pose deals no fall damage, and stops
        // sprinting.
        if (controller.Simulation != null) { controller.Simulation.fallDistance = 0; controller.Simulation.sprinting = false; }
        // Safety can be judged outside the catch collider; leave no camera
        // interpolation from that verified intermediate pose behind.
        integrationManager.minecraftCamera.GetComponent<MinecraftCamera>()?.SnapToTarget();
        UpdateUI();
    }

    /// <summary>Secondary immunity layer for a contact path that did not enter MinecraftPlayerController.Damage.</summary>
    public bool TryProtectNativeBaldiCatch()
    {
        if (!Active || Invulnerable) return false;
        // Inside the recovery window, repeated catch contacts are absorbed without using another
        // totem.
        if (nativeCatchProtectionTicks > 0) return true;
        var equipment = GetComponent<MinecraftEquipment>();
        // Outside that window, a catch is survived only by using a totem, which then runs the full
        // recovery.
        if (equipment == null || !equipment.TryTotem()) return false;
        LastDamageUsedTotem = true;
        RecoverFromBaldiCatch();
        return true;
    }

    /// <summary>
    /// A dead player cannot be healed; UpdateUI still runs either way.
    /// </summary>
    public void Heal(float amount) { if (amount > 0 && !IsDead) health = Mathf.Min(maxHealth, health + amount); UpdateUI(); }
    /// <summary>
    /// Saturation may never exceed the new hunger: hunger 18 + 4 clamps to 20, and saturation 3 +
    /// 9.6 = 12.6 stays under it.
    /// </summary>
    public void AddHunger(int amount, float sat) { hunger = Mathf.Clamp(hunger + amount, 0, maxHunger); saturation = Mathf.Clamp(saturation + sat, 0, hunger); UpdateUI(); }
    public void AddExhaustion(float amount) { if (Active && !Invulnerable && amount > 0) exhaustion = Mathf.Min(exhaustion + amount, 40); }

    /// <summary>
    /// Does nothing in hardcore. If no safe place is found, it posts a chat message and leaves the
    /// player dead with all state untouched.
    /// </summary>
    public void Respawn()
    {
        if (MinecraftSessionOptions.IsHardcore) return;
        integrationManager?.ConsumeGuiCloseInput();
        if (!TryResolveRespawnPosition(out Vector3 destination)) { MinecraftChatSystem.Instance?.AddMessage("No safe respawn space remains inside the school."); return; }
        deathHandled = false;
        DeathTracker.Clear();
        MinecraftDeathMessageContext.Clear();
        lastClimbableLocation = null;
        // Keep Inventory and Spectator updates also retain levels/score.
        if (!MinecraftCommandRules.GetBool("keep_inventory") && !integrationManager.isSpectator) GetComponent<MinecraftExperience>()?.ResetScore();
        GetComponent<MinecraftPlayerEffects>()?.Clear();
        // Puts every survival value back to its field default, including the 20-tick damage
        // cooldown and the burn and freeze timers.
        health = maxHealth; hunger = maxHunger; saturation = 5; exhaustion = absorption = 0; air = 300; fireTicks = frozenTicks = foodTimer = damageCooldown = 0; hurtTime = healthUpdateCounter = 0;
        if (controller.Simulation != null) controller.Simulation.flying = controller.Simulation.gliding = controller.Simulation.sprinting = false;
        GetComponent<MinecraftCushions>()?.Dismount(); GetComponent<MinecraftBoats>()?.Dismount(); GetComponent<MinecraftRails>()?.Dismount();
        GetComponent<MinecraftEntityWorld>()?.DismountHappyGhast();
        GetComponent<MinecraftEntityWorld>()?.DismountLlama();
        GetComponent<MinecraftEntityWorld>()?.DismountAnimal();
        // Teleports only after all mounts are left, so the player is not moved while riding.
        controller.Teleport(destination);
        integrationManager.GameController?.LockMouse(); UpdateUI();
    }

    /// <summary>
    /// Hardcore death has no respawn button. Preserve the corpse/HUD/chat with
    /// an attached, noclipping spectator camera instead. Slot Minecraft to
    /// SetGameMode so the normal native pause/ending path remains available.
    /// </summary>
    public void SpectateHardcore()
    {
        // Only in hardcore and only while dead; spectator mode makes the player invulnerable to
        // most damage after this.
        if (!MinecraftSessionOptions.IsHardcore || !IsDead || integrationManager == null) return;
        integrationManager.ConsumeGuiCloseInput();
        IsHardcoreSpectating = true;
        integrationManager.SetGameMode("spectator");
        deathHandled = false;
        // The corpse remains in place; buffs and contact memory do not follow
        // the attached camera. Dying again opens the normal controls again.
        health = maxHealth; air = 300; absorption = 0;
        fireTicks = frozenTicks = foodTimer = damageCooldown = 0; hurtTime = healthUpdateCounter = 0;
        DeathTracker.Clear(); MinecraftDeathMessageContext.Clear();
        GetComponent<MinecraftPlayerEffects>()?.Clear();
        if (integrationManager.BaldiPlayer != null) integrationManager.BaldiPlayer.gameOver = false;
        if (controller.Simulation != null) controller.Simulation.fallDistance = 0;
        integrationManager.GameController?.LockMouse(); UpdateUI();
    }

    private void HandleDeath()
    {
        // The guard stops a second lethal hit in the same life from dropping items or starting the
        // death screen twice.
        if (deathHandled) return;
        deathHandled = true;
        GetComponent<MinecraftCushions>()?.Dismount();
        GetComponent<MinecraftBoats>()?.Dismount(); GetComponent<MinecraftRails>()?.Dismount();
        GetComponent<MinecraftEntityWorld>()?.DismountHappyGhast();
        GetComponent<MinecraftEntityWorld>()?.DismountLlama();
        GetComponent<MinecraftEntityWorld>()?.DismountAnimal();
        // The death screen starts with the score as it stands before the experience is cleared
        // below.
        DeathScreen.Begin(deathMessage, GetComponent<MinecraftExperience>() is MinecraftExperience score ? score.Score : 0);
        GetComponent<MinecraftInventory>()?.Close();
        GetComponent<MinecraftItemUse>()?.Cancel();
        if (!MinecraftCommandRules.GetBool("keep_inventory"))
        {
            GetComponent<MinecraftInventory>()?.DropAllOnDeath();
            // Reads Level before Clear on the next line; the drop is level × 7 capped at 100,
            // computed in long so a large level cannot overflow.
            if (GetComponent<MinecraftExperience>() is MinecraftExperience level) GetComponent<MinecraftCombat>()?.SpawnExperience(transform.position, (int)Math.Min(level.Level * 7L, 100L));
            GetComponent<MinecraftExperience>()?.Clear();
        }
        GetComponent<MinecraftPlayerEffects>()?.Clear();
        integrationManager.GameController?.UnlockMouse();
        if (MinecraftCommandRules.GetBool("show_death_messages")) MinecraftChatSystem.Instance?.AddMessage(deathMessage);
        // With immediate_respawn on, Respawn runs inside the death handling; if no safe place
        // exists, the player stays dead.
        if (!MinecraftSessionOptions.IsHardcore && MinecraftCommandRules.GetBool("immediate_respawn")) Respawn();
    }

    private void OnGUI()
    {
        if (!HudActive) return;
        // The death screen draws only while the HUD is shown, so it stays hidden during a learning
        // session.
        if (IsDead) DeathScreen.Draw(this);
    }

    public void TrackFallLocation()
    {
        if (controller.Simulation == null) return;
        SchoolMinecraft.MinecraftPhysics physics = controller.Simulation;
        if (physics.environment.climbable)
        {
            // Samples the block just above the feet so the climbable the player is holding is
            // found.
            var block = GetComponent<MinecraftBlockWorld>()?.BlockAt(MinecraftBlockWorld.WorldCell(transform.position + Vector3.up * .1f));
            string id = block != null ? block.blockId : "";
            // Trapdoors count as ladders; any climbable not listed becomes "other_climbable".
            lastClimbableLocation = id == "minecraft:vine" ? "vines" : id.Contains("weeping_vines") ? "weeping_vines" : id.Contains("twisting_vines") ? "twisting_vines" : id == "minecraft:scaffolding" ? "scaffolding" : id == "minecraft:ladder" || id.EndsWith("_trapdoor") ? "ladder" : "other_climbable";
        }
        else if (physics.onGround) lastClimbableLocation = null;
    }

    public void UpdateUI()
    {
        if (integrationManager == null) integrationManager = GetComponent<MinecraftIntegrationManager>();
        if (minecraftCanvas != null) minecraftCanvas.gameObject.SetActive(HudActive);
        // The HUD needs exactly ten heart and ten food icons; any other length skips drawing.
        if (heartImages == null || heartImages.Length != 10) return;
        if (hungerImages == null || hungerImages.Length != 10) return;

        bool creative = integrationManager != null && (integrationManager.isCreative || integrationManager.isSpectator);

        if (minecraftCanvas != null)
        {
            // Each bar is hidden in creative and spectator, either through a child named
            // "HealthBar"/"HungerBar" or through the parent of the first icon, as long as that
            // parent is not the canvas itself.
            Transform healthBar = minecraftCanvas.transform.Find("HealthBar");
            if (healthBar != null) healthBar.gameObject.SetActive(!creative);
            else if (heartImages != null && heartImages.Length > 0 && heartImages[0] != null && heartImages[0].transform.parent != minecraftCanvas.transform) heartImages[0].transform.parent.gameObject.SetActive(!creative);
            Transform hungerBar = minecraftCanvas.transform.Find("HungerBar");
            if (hungerBar != null) hungerBar.gameObject.SetActive(!creative);
            else if (hungerImages != null && hungerImages.Length > 0 && hungerImages[0] != null && hungerImages[0].transform.parent != minecraftCanvas.transform) hungerImages[0].transform.parent.gameObject.SetActive(!creative);
        }

        // Update hearts
        Sprite fullHeartSprite = HeartFullSprite;
        Sprite halfHeartSprite = HeartHalfSprite;
        Sprite emptyHeartSprite = HeartBackgroundSprite;

        for (int i = 0; i < 10; i++)
        {
            if (creative)
            {
                if (heartBgImages != null && i < heartBgImages.Length && heartBgImages[i] != null) heartBgImages[i].enabled = false;
                if (heartImages != null && i < heartImages.Length && heartImages[i] != null) heartImages[i].enabled = false;
            }
            else
            {
                if (heartBgImages != null && i < heartBgImages.Length && heartBgImages[i] != null)
                {
                    heartBgImages[i].enabled = true;
                    heartBgImages[i].sprite = emptyHeartSprite;
                }
                int heartValue = (i + 1) * 2;
                // Health is rounded up, so any fraction shows as a half heart. Health 7, or 6.2
                // rounded to 7, fills hearts 1 to 3 (values 2, 4, 6), makes heart 4 half (7 == 8 -
                // 1) and hides the rest.
                if (Mathf.CeilToInt(health) >= heartValue)
                {
                    heartImages[i].enabled = true;
                    heartImages[i].sprite = fullHeartSprite;
                }
                else if (Mathf.CeilToInt(health) == heartValue - 1)
                {
                    heartImages[i].enabled = true;
                    heartImages[i].sprite = halfHeartSprite;
                }
                else
                {
                    heartImages[i].enabled = false;
                }
            }
        }

        // Update hunger
        for (int i = 0; i < 10; i++)
        {
            if (creative)
            {
                hungerImages[i].enabled = false;
            }
            else
            {
                int hungerValue = (i + 1) * 2;
                // Hunger is a whole number, so each food icon maps to two points with no rounding:
                // 13 gives six full icons and a half seventh.
                if (hunger >= hungerValue)
                {
                    hungerImages[i].enabled = true;
                    hungerImages[i].sprite = foodFull;
                }
                else if (hunger == hungerValue - 1)
                {
                    hungerImages[i].enabled = true;
                    hungerImages[i].sprite = foodHalf;
                }
                else
                {
                    hungerImages[i].enabled = false;
                }
            }
        }
    }

    public void UpdateHotbarUI()
    {
        if (hotbarSelectionRect != null)
        {
            // Position selection over the 9 slots
            float xPos = -320 + (selectedSlot * 80f);
            hotbarSelectionRect.anchoredPosition = new Vector2(xPos, hotbarSelectionRect.anchoredPosition.y);
        }
    }
    /// <summary>
    /// The first stage finds an unhazardous place to stand, returning its ground height through
    /// found; it returns false on any failed check.
    /// </summary>
    private bool SafeSpawn(Vector3 candidate, float size, System.Collections.Generic.List<Bounds> floors,
        System.Collections.Generic.List<SchoolMinecraft.DBox> shapes, out Vector3 found)
    {
        found = default;
        // All four footprint corners must stand on an authored floor.
        for (int i = 0; i < 4; i++)
        {
            // Corners sit at ±0.3 block, matching the 0.6-block body width. Bit 0 of i picks the x
            // side and bit 1 the z side.
            float px = candidate.x + ((i & 1) == 0 ? -.3f : .3f) * size, pz = candidate.z + ((i & 2) == 0 ? -.3f : .3f) * size;
            // Each corner may lie on a different floor; the .001 margin lets a corner on a shared
            // edge count.
            if (!floors.Any(f => px >= f.min.x - .001f && px <= f.max.x + .001f && pz >= f.min.z - .001f && pz <= f.max.z + .001f)) return false;
        }
        // A real support must still own the player's center; lateral neighbour face centers
        // never enter this list.
        foreach (RaycastHit hit in Physics.RaycastAll(candidate + Vector3.up * size, Vector3.down, size * 3, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            // Skips steep faces, the player's own colliders and NPCs, so none of them count as
            // ground.
            if (hit.normal.y < .5f || controller.IsSelf(hit.collider) || hit.collider.GetComponentInParent<MinecraftNpcHealth>() != null) continue;
            candidate.y = hit.point.y;
            SchoolMinecraft.DVec blocks = controller.ToBlocks(candidate);
            // The body is 0.6 × 1.8 × 0.6 blocks, shrunk by 1e-6 so shapes that only touch a face,
            // such as the floor under the feet, don't count as overlaps.
            var body = new SchoolMinecraft.DBox(blocks + new SchoolMinecraft.DVec(-.3, 0, -.3), blocks + new SchoolMinecraft.DVec(.3, 1.8, .3)).Deflate(1e-6);
            shapes.Clear(); controller.World.GetShapes(body, shapes);
            if (shapes.Any(s => body.Intersects(s))) continue;
            Bounds worldBody = new Bounds(candidate + Vector3.up * .9f * size, new Vector3(.6f, 1.8f, .6f) * size);
            // Rejects places that overlap an enabled player, lava, fire, powder snow or bubble
            // volume.
            if (MinecraftEnvironmentVolume.Active.Any(v => v != null && v.Volume != null && v.Volume.enabled && v.gameObject.activeInHierarchy && (v.kind == MinecraftEnvironmentVolume.Kind.PlayerVolume || v.kind == MinecraftEnvironmentVolume.Kind.Lava || v.kind == MinecraftEnvironmentVolume.Kind.Fire || v.kind == MinecraftEnvironmentVolume.Kind.PowderSnow || v.kind == MinecraftEnvironmentVolume.Kind.BubbleUp || v.kind == MinecraftEnvironmentVolume.Kind.BubbleDown) && v.Volume.bounds.Intersects(worldBody))) continue;
            var cell = MinecraftBlockWorld.WorldCell(candidate - Vector3.up * .01f);
            // Rejects standing on blocks that hurt on contact: magma, cactus and both campfires.
            if (GetComponent<MinecraftBlockWorld>()?.BlockAt(cell) is MinecraftPlacedBlock support && (support.blockId == "minecraft:magma_block" || support.blockId == "minecraft:cactus" || support.blockId == "minecraft:campfire" || support.blockId == "minecraft:soul_campfire")) continue;
            found = candidate; return true;
        }
        return false;
    }
}
