/*
 * Tracks health, damage, status effects, fire, freezing and block-aware knockback for NPC
 * GameObjects while a combat mode is active. It also snapshots the NPC's original state and
 * restores it when that mode ends. EnterMode records enabled flags, reflected script fields, child
 * transforms, audio and NavMeshAgent state, and ExitMode writes them back unless the NPC was
 * spawned at runtime. Every hit funnels into DamageCore, which asks the owner's
 * MinecraftEntityWorld hooks to veto, reshape or react to it, and applies cooldown, armor,
 * resistance and absorption around them. The owner must call Tick once per game tick to age
 * counters, run effects and powder snow, and step knockback physics. Knockback takes position
 * control away from the NavMeshAgent until ResumeNavigation hands it back, while LateUpdate drives
 * the death tilt, speed effects, invisibility and the hurt tint.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using SchoolMinecraft;

/// Health for school NPCs.
public class MinecraftNpcHealth : MonoBehaviour
{
    /// <summary>
    /// Static registry of instances. An NPC joins it in Configure or ConfigureEntity, at most once
    /// because of the Contains check, and leaves it in OnDestroy, so an NPC that was never
    /// configured is not listed here.
    /// </summary>
    public static IReadOnlyList<MinecraftNpcHealth> All => all;
    private static readonly List<MinecraftNpcHealth> all = new List<MinecraftNpcHealth>();
    public string DisplayName { get; private set; }
    /// <summary>
    /// Name shown again when SetCustomName receives null. Both configure methods reset it, and
    /// SetCustomName fills it from DisplayName only while it is still null.
    /// </summary>
    private string defaultDisplayName;
    public string CustomName { get; private set; }
    public bool CustomNameVisible { get; private set; }
    public bool PersistenceRequired { get; set; }
    public bool CommandInvulnerable { get; set; }
    /// <summary>
    /// Set to true by ConfigureEntity. When true, FeetPosition and MotionBounds prefer clone or
    /// entity-world data, TickKnockback drops the floor clamp, and ExitMode skips restoring the
    /// captured scene state.
    /// </summary>
    public bool IsRuntimeSpawned;
    public float armor, toughness, knockbackResistance, attackDamage;
    public bool undead, arthropod, aquatic, naturallyHostile;
    public int experienceReward;
    public bool ExperienceConsumed;
    /// <summary>
    /// Clamps to the range 0 to MaxHealth, so 500 with MaxHealth 400 gives 400. No damage hooks,
    /// sound or knockback run. A result of zero resets deathTicks so the death tilt and the 20-tick
    /// reward check in Tick start from the beginning.
    /// </summary>
    public void SetCommandHealth(float value)
    {
        Health = Mathf.Clamp(value, 0f, MaxHealth);
        if (IsDead)
        {
            deathTicks = 0;
            DisableDeadNpc();
        }
    }
    /// <summary>
    /// Unlike Ignite, this can shorten or clear existing fire because it assigns the value instead
    /// of taking a maximum. Fire-immune entities always end up with zero.
    /// </summary>
    public void SetCommandFire(int ticks) => fireTicks = FireImmune ? 0 : ticks;
    private bool mounted;
    /// <summary>
    /// The first call remembers the current DisplayName as the default if none is stored yet.
    /// Passing null later shows that default again and leaves CustomName null.
    /// </summary>
    public void SetCustomName(string name, bool visible = false)
    {
        if (defaultDisplayName == null) defaultDisplayName = DisplayName;
        CustomName = name; CustomNameVisible = visible;
        DisplayName = name ?? defaultDisplayName;
    }

    public string EntityId { get; private set; }
    public string TypeId { get; private set; }
    public float Health { get; private set; }
    public float MaxHealth { get; private set; }
    public bool IsDead => Health <= 0f;
    /// <summary>
    /// Any assignment, true or false, stops knockback and leash motion, zeroes velocity and cancels
    /// a pending agent resync. It does not give agent.updatePosition back to the NavMeshAgent.
    /// </summary>
    public bool IsMounted
    {
        get { return mounted; }
        set
        {
            mounted = value;
            knockbackMoving = false;
            leashMotion = false;
            velocity = default(DVec);
            agentResyncPending = false;
        }
    }
    /// <summary>
    /// True while knockback simulation or mounting decides where the transform goes, rather than
    /// the NavMeshAgent.
    /// </summary>
    public bool PhysicsOwnsMotion => knockbackMoving || IsMounted;
    /// <summary>
    /// Replaces only the horizontal velocity, and only during active knockback. Clearing
    /// knockbackBodyReady makes the next TickKnockback rebuild the block-space box from the current
    /// transform.
    /// </summary>
    internal void SetBsodaHorizontalMotion(DVec motion)
    {
        if (!knockbackMoving) return;
        velocity.x = motion.x;
        velocity.z = motion.z;
        knockbackBodyReady = false;
    }
    /// <summary>
    /// Depends on the "school:" prefix that Configure writes. ConfigureEntity keeps any id that
    /// already contains a colon, so such an id with this prefix also counts.
    /// </summary>
    public bool IsSchoolNpc => EntityId != null && EntityId.StartsWith("school:", StringComparison.Ordinal);
    /// <summary>
    /// Gate used by damage, healing, Kill and most motion calls: the NPC must be in combat mode,
    /// active in the hierarchy and alive.
    /// </summary>
    public bool IsAvailable => inMode && gameObject.activeInHierarchy && !IsDead;
    public bool RecentlyHitByPlayer => recentPlayerHit > 0;
    public int HurtTicks { get; private set; }
    public bool LastHitWasFullDamage { get; private set; }
    public string LastDamageType { get; private set; }
    /// <summary>
    /// Counts ticks since the last hit. DamageCore sets it to 0, and Tick raises it only while it
    /// is below 41, so 41 means no recent hit.
    /// </summary>
    public int LastDamageAge { get; private set; } = 41;
    /// <summary>
    /// Incremented on every hit that reaches the health step of DamageCore, so callers can detect
    /// new hits by comparing values.
    /// </summary>
    public int DamageRevision { get; private set; }
    public Vector3? LastDamageSourcePosition { get; private set; }
    public bool IsBurning => fireTicks > 0;
    /// <summary>
    /// Runtime clones with MinecraftNativeNpcClone supply their own feet. Otherwise x and z come
    /// from the transform and y from the bottom of BodyBounds. A dead body is tilted by LateUpdate,
    /// so feetOffset, measured upright in EnterMode, is used instead.
    /// </summary>
    public Vector3 FeetPosition
    {
        get
        {
            var runtime = IsRuntimeSpawned ? GetComponent<MinecraftNativeNpcClone>() : null;
            if (runtime != null) return runtime.FeetPosition;
            var feet = transform.position; feet.y = IsDead ? feet.y - feetOffset : BodyBounds.min.y; return feet;
        }
    }

    /// <summary>
    /// Copies every knockback and agent-motion field into the single universeMotion snapshot,
    /// overwriting any earlier one. It does nothing outside combat mode.
    /// </summary>
    public void CaptureUniverseMotion() { if (!inMode) return;
        universeMotion = new UniverseMotion { saved=true, moving=knockbackMoving, bodyReady=knockbackBodyReady, resync=agentResyncPending,
            delay=agentResyncDelay, velocity=velocity, position=knockbackPosition, box=knockbackBox, lastPosition=lastKnockbackPosition,
            floor=floorY, feet=feetOffset, fallback=fallbackBodyLocal, hasFallback=hasFallbackBody, baseAgentSpeed=originalAgentSpeed, updateAgentPosition=agentUpdatePosition }; }

    /// <summary>
    /// Does nothing until a snapshot has been captured. If the restored state was mid-knockback or
    /// waiting to resync, agent.updatePosition is forced off so the agent does not fight the
    /// restored physics position.
    /// </summary>
    public void RestoreUniverseMotion()
    {
        if (!inMode || !universeMotion.saved) return;
        knockbackMoving=universeMotion.moving; knockbackBodyReady=universeMotion.bodyReady; agentResyncPending=universeMotion.resync; agentResyncDelay=universeMotion.delay; velocity=universeMotion.velocity;
        knockbackPosition=universeMotion.position; knockbackBox=universeMotion.box; lastKnockbackPosition=universeMotion.lastPosition; floorY=universeMotion.floor; feetOffset=universeMotion.feet; fallbackBodyLocal=universeMotion.fallback; hasFallbackBody=universeMotion.hasFallback; originalAgentSpeed=universeMotion.baseAgentSpeed; agentUpdatePosition=universeMotion.updateAgentPosition;
        if (agent!=null && (knockbackMoving || agentResyncPending)) agent.updatePosition = false;
    }

    /// Pushes the body through Minecraft block shapes, then lets NavMesh follow the body.
    public void PushByPiston(Vector3 movement)
    {
        if (!IsAvailable || owner == null) return;
        var controller = owner.GetComponent<MinecraftPlayerController>(); if (controller == null || controller.World == null) return;
        // Records whether knockback was already running. If it was not, this push ends by treating
        // the new height as the floor and handing the body back to navigation.
        bool started = knockbackMoving;
        // The block-space box is rebuilt when it is stale or when something else moved the
        // transform since the last physics write. BeginKnockback here takes position control from
        // the agent without setting knockbackMoving.
        if (!knockbackBodyReady || lastKnockbackPosition != transform.position)
        {
            BeginKnockback();
            var bounds = BodyBounds;
            knockbackBox = new DBox(controller.ToBlocks(bounds.min), controller.ToBlocks(bounds.max));
            knockbackPosition = controller.ToBlocks(transform.position);
            knockbackBodyReady = true;
        }
        // The movement is converted to blocks. Shapes are gathered over the box expanded by that
        // movement, and Resolve clips the movement against them. This uses World.GetShapes, not
        // the GetEntityShapes call that TickKnockback makes.
        var movementBlocks = controller.ToBlocks(movement);
        shapes.Clear(); controller.World.GetShapes(knockbackBox.Expand(movementBlocks), shapes);
        var actual = MinecraftPhysics.Resolve(knockbackBox, movementBlocks, shapes);
        knockbackPosition += actual; knockbackBox = knockbackBox.Move(actual);
        // The transform and lastKnockbackPosition are written together, so the staleness check on
        // the next call sees no outside movement.
        transform.position = lastKnockbackPosition = controller.ToWorld(knockbackPosition);
        if (!started) { floorY = transform.position.y; ResumeNavigation(); }
        // Pushes the moved transform into the physics scene so later queries in the same frame see
        // the new collider positions.
        Physics.SyncTransforms();
    }

    private void Awake()
    {
        // This property block is reused by the hurt flash in LateUpdate and by RestoreTint.
        flashBlock = new MaterialPropertyBlock();
    }
    public Bounds HitBounds
    {
        get
        {
            if (EntityId == "minecraft:ender_dragon" && owner != null)
                return owner.GetComponent<MinecraftEntityWorld>().DragonBounds(this);
            // BodyBounds is grown by each active renderer that is enabled, or that was enabled at
            // capture and was hidden by invisibility last frame. An invisible mob therefore keeps
            // its visual hit size.
            Bounds bounds = BodyBounds; foreach (var pair in renderers) { var r = pair.Key; if (r != null && r.gameObject.activeInHierarchy && (r.enabled || (wasInvisible && pair.Value))) bounds.Encapsulate(TransformBounds(r.transform, r.localBounds)); }
            return bounds;
        }
    }
    public bool IntersectAttackRay(Ray ray, float margin, out float distance)
    {
        if (EntityId == "minecraft:ender_dragon" && owner != null)
            return owner.GetComponent<MinecraftEntityWorld>().RaycastDragon(this, ray, margin, out distance);
        // Bounds.Expand takes a total size, so margin times two grows every face by margin. For
        // example, margin 0.5 adds 1 to each axis.
        var bounds = HitBounds; bounds.Expand(margin * 2f); return bounds.IntersectRay(ray, out distance);
    }
    /// <summary>
    /// Tries these sources in order: enabled, active captured colliders; then the fallback body
    /// from EnterMode; then enabled renderers; finally a fixed 1.8 by 5.4 by 1.8 box standing on
    /// the transform position. Before EnterMode fills the dictionaries, only the last case can
    /// apply.
    /// </summary>
    public Bounds BodyBounds
    {
        get
        {
            bool any = false; Bounds result = new Bounds(transform.position, Vector3.zero);
            foreach (var pair in colliders) { var c = pair.Key; if (c != null && c.enabled && c.gameObject.activeInHierarchy) {
                var b = ColliderBounds(c);
                if (!any) { result = b; any = true; }
                else result.Encapsulate(b); } }
            if (!any && hasFallbackBody) return TransformBounds(transform, fallbackBodyLocal);
            if (!any) foreach (var pair in renderers) { var r = pair.Key; if (r != null && r.enabled && r.gameObject.activeInHierarchy) {
                var b = TransformBounds(r.transform, r.localBounds); if (!any) { result = b; any = true; } else result.Encapsulate(b); } }
            return any ? result : new Bounds(transform.position + Vector3.up * 2.7f, new Vector3(1.8f, 5.4f, 1.8f));
        }
    }

    /// <summary>
    /// Builds a world-space axis-aligned box for a local box under a transform, including rotation
    /// and scale. Each local half-axis is transformed, and the absolute components are summed per
    /// world axis. A 90-degree turn about y therefore swaps the x and z extents. The sum is doubled
    /// because Bounds takes a size.
    /// </summary>
    private static Bounds TransformBounds(Transform target, Bounds local)
    {
        Vector3 x = target.TransformVector(new Vector3(local.extents.x, 0f, 0f));
        Vector3 y = target.TransformVector(new Vector3(0f, local.extents.y, 0f));
        Vector3 z = target.TransformVector(new Vector3(0f, 0f, local.extents.z));
        var extents = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
            Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z)) * 2f;
        return new Bounds(target.TransformPoint(local.center), extents);
    }

    private static Bounds ColliderBounds(Collider collider)
    {
        if (collider is BoxCollider box)
            return TransformBounds(collider.transform, new Bounds(box.center, box.size));
        // For a capsule, the radius is scaled by the larger of the two scale axes across its
        // direction. half is the straight segment without the caps, clamped at zero. For example,
        // height 2 and radius 0.5 at unit scale, upright, give half 0.5 and extents (0.5, 1, 0.5).
        if (collider is CapsuleCollider capsule)
        {
            Vector3 s = collider.transform.lossyScale;
            s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            int dir = capsule.direction;
            float radius = capsule.radius * Mathf.Max(s[(dir + 1) % 3], s[(dir + 2) % 3]);
            float half = Mathf.Max(0f, capsule.height * s[dir] * 0.5f - radius);
            Vector3 unit = Vector3.zero; unit[dir] = 1f;
            unit = collider.transform.TransformDirection(unit);
            Vector3 extents = new Vector3(Mathf.Abs(unit.x), Mathf.Abs(unit.y), Mathf.Abs(unit.z)) * half + Vector3.one * radius;
            return new Bounds(collider.transform.TransformPoint(capsule.center), extents * 2f);
        }
        if (collider is SphereCollider sphere)
        {
            Vector3 s = collider.transform.lossyScale;
            // A sphere uses the largest absolute scale component, so non-uniform scale gives a box
            // enclosing the stretched sphere.
            float radius = sphere.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            return new Bounds(collider.transform.TransformPoint(sphere.center), Vector3.one * radius * 2f);
        }
        // A mesh collider uses its shared mesh's local bounds. Any other collider type falls back
        // to collider.bounds.
        if (collider is MeshCollider mesh && mesh.sharedMesh != null)
            return TransformBounds(collider.transform, mesh.sharedMesh.bounds);
        return collider.bounds;
    }

    /// <summary>
    /// Builds the fallback body in the root's local space. It joins the eight corners of each
    /// renderer that was enabled at capture and whose objects up to the root are activeSelf.
    /// BodyBounds uses it when colliders are off, as after DisableDeadNpc.
    /// </summary>
    private void CaptureFallbackBody()
    {
        hasFallbackBody = false;
        foreach (var pair in renderers)
        {
            var renderer = pair.Key;
            if (renderer == null || !pair.Value) continue;
            bool active = true;
            for (var current = renderer.transform; current != null && current != transform; current = current.parent)
                if (!current.gameObject.activeSelf) { active = false; break; }
            if (!active) continue;
            var local = renderer.localBounds;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the minus or plus side on x, y and z, so i from 0 to 7
                // covers every corner once.
                Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                Vector3 transformed = transform.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                if (!hasFallbackBody) { fallbackBodyLocal = new Bounds(transformed, Vector3.zero); hasFallbackBody = true; }
                else fallbackBodyLocal.Encapsulate(transformed);
            }
        }
    }

    /// <summary>
    /// Sets defaults first, then per-kind overrides. An unknown kind keeps the villager type, 200
    /// health and 2 attack damage.
    /// </summary>
    public void Configure(string kind)
    {
        MinecraftEntityNames.ClearClonedRenderOverrides(gameObject);
        ExperienceConsumed = false;
        if (!all.Contains(this)) all.Add(this);
        DisplayName = gameObject.name;
        EntityId = "school:" + kind; TypeId = "minecraft:villager"; baseMaximum = 200f; attackDamage = 2f; experienceReward = 0;
        switch (kind)
        {
            case "baldi": TypeId = "minecraft:vindicator"; baseMaximum = 400f; attackDamage = 5f; naturallyHostile = true; experienceReward = 5; break;
            case "baldi_tutor": DisplayName = "Baldi"; baseMaximum = 300f; attackDamage = 0f; break;
            case "principal": baseMaximum = 300f; attackDamage = 3f; break;
            case "playtime": baseMaximum = 200f; attackDamage = 1f; break;
            case "bully": TypeId = "minecraft:pillager"; baseMaximum = 300f; attackDamage = 3f; experienceReward = 5; break;
            case "first_prize": TypeId = "minecraft:iron_golem"; baseMaximum = 600f; attackDamage = 7f; knockbackResistance = 1f; break;
            case "sweep": TypeId = "school:sweep"; baseMaximum = 400f; attackDamage = 3f; armor = 8f; knockbackResistance = 0.6f; break;
            case "crafters": TypeId = "minecraft:enderman"; baseMaximum = 400f; attackDamage = 7f; experienceReward = 5; break;
        }
        // Resets current health to full. Any active health_boost bonus is not added here.
        MaxHealth = Health = baseMaximum;
        defaultDisplayName = DisplayName; CustomName = null; CustomNameVisible = false; PersistenceRequired = false;
    }
    /// <summary>
    /// Writes the captured enabled flags, pre-flash sprite colors, original sprites and child
    /// transform states onto a clone with the same hierarchy. Counterparts are found by
    /// sibling-index path. A dead NPC's clone gets the original rotation back, which undoes the
    /// death tilt.
    /// </summary>
    public void RestoreClonePresentation(GameObject clone)
    {
        if (IsDead) clone.transform.rotation = originalRotation;
        foreach (var pair in behaviours)
            if (CopyComponent(pair.Key, clone) is Behaviour clonedBehaviour) clonedBehaviour.enabled = pair.Value;
        foreach (var pair in colliders)
            if (CopyComponent(pair.Key, clone) is Collider clonedCollider) clonedCollider.enabled = pair.Value;
        foreach (var pair in renderers)
            if (CopyComponent(pair.Key, clone) is Renderer clonedRenderer)
            {
                clonedRenderer.enabled = pair.Value;
                if (clonedRenderer is SpriteRenderer clonedSprite && untintedColors.TryGetValue(pair.Key, out var originalColor))
                    clonedSprite.color = originalColor;
                if (clonedRenderer is SpriteRenderer clonedCurrentSprite && pair.Key is SpriteRenderer currentSprite && originalSprites.TryGetValue(currentSprite, out var originalSprite))
                    clonedCurrentSprite.sprite = originalSprite;
            }
        foreach (var child in originalChildren)
        {
            var transition = CopyTransform(child.target, clone.transform);
            if (transition == null) continue;
            transition.localPosition = child.position; transition.localRotation = child.rotation; transition.localScale = child.scale;
            transition.gameObject.SetActive(child.active);
        }
    }
    /// <summary>
    /// Same bounds idea as BodyBounds, but for any root. Disabled colliders and colliders under
    /// inactive objects are skipped. The renderer fallback skips particle and trail renderers. With
    /// nothing found, the result is a zero-size box at the root position.
    /// </summary>
    public static Bounds SpawnGeometry(GameObject root)
    {
        bool any = false; Bounds result = new Bounds(root.transform.position, Vector3.zero);
        foreach (var collider in root.GetComponentsInChildren<Collider>(true))
        {
            if (!collider.enabled) continue;
            bool active = true;
            for (var current = collider.transform; current != root.transform; current = current.parent)
                if (!current.gameObject.activeSelf) { active = false; break; }
            if (!active) continue;
            var bounds = ColliderBounds(collider);
            if (any) result.Encapsulate(bounds); else { result = bounds; any = true; }
        }
        if (!any) foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (!renderer.enabled || renderer is ParticleSystemRenderer || renderer is TrailRenderer) continue;
            var bounds = TransformBounds(renderer.transform, renderer.localBounds);
            if (any) result.Encapsulate(bounds); else { result = bounds; any = true; }
        }
        return result;
    }

    /// <summary>
    /// Finds the clone's counterpart by transform path, then by the source's index among components
    /// of the same type on that object. It returns null if the path or the component count does not
    /// match.
    /// </summary>
    private Component CopyComponent(Component source, GameObject clone)
    {
        if (source == null) return null;
        var target = CopyTransform(source.transform, clone.transform);
        if (target == null) return null;
        var sourceComponents = source.GetComponents(source.GetType());
        var targetComponents = target.GetComponents(source.GetType());
        int index = Array.IndexOf(sourceComponents, source);
        return index >= 0 && index < targetComponents.Length ? targetComponents[index] : null;
    }

    /// <summary>
    /// Records sibling indices from the source up to this NPC's root, then replays them from
    /// copyRoot. It returns null when the source is not under this root or the clone lacks a child.
    /// The root itself maps to copyRoot.
    /// </summary>
    private Transform CopyTransform(Transform source, Transform copyRoot)
    {
        if (source == null) return null;
        var path = new Stack<int>();
        for (var current = source; current != transform; current = current.parent)
        {
            if (current == null) return null;
            path.Push(current.GetSiblingIndex());
        }
        var result = copyRoot;
        while (path.Count > 0)
        {
            int sibling = path.Pop();
            if (sibling >= result.childCount) return null;
            result = result.GetChild(sibling);
        }
        return result;
    }

    public void ConfigureEntity(string entityId, string displayName, float maxHealth, float attackDamage,
        float armor = 0f, int xp = 0, bool undead = false, bool hostile = false)
    {
        ExperienceConsumed = false;
        if (!all.Contains(this)) all.Add(this);
        // An id without a colon gets the "minecraft:" prefix, so "zombie" becomes
        // "minecraft:zombie". EntityId and TypeId are always equal here.
        EntityId = TypeId = entityId.Contains(":") ? entityId : "minecraft:" + entityId;
        defaultDisplayName = displayName; CustomName = null; CustomNameVisible = false; PersistenceRequired = false;
        // Maximum health is clamped to the range 1 to 1024 before Health is filled to it.
        DisplayName = displayName; baseMaximum = Mathf.Clamp(maxHealth, 1f, 1024f); MaxHealth = Health = baseMaximum;
        this.attackDamage = attackDamage; this.armor = armor; experienceReward = xp; this.undead = undead;
        naturallyHostile = hostile; IsRuntimeSpawned = true;
    }

    public void EnterMode(MinecraftCombat combat)
    {
        // Calling this again while already in mode changes nothing, so the first snapshot is kept.
        if (inMode) return;
        owner = combat; inMode = captured = true;
        originalActive = gameObject.activeSelf;
        originalPosition = transform.position; originalRotation = transform.rotation;
        // Tints are cleared first so no leftover hurt flash is recorded as an original state.
        RestoreTints();
        behaviours.Clear(); colliders.Clear(); renderers.Clear(); originalSprites.Clear();
        originalFields.Clear(); originalChildren.Clear(); originalAudio.Clear();
        foreach (var behaviour in GetComponentsInChildren<Behaviour>(true)) if (behaviour != this) behaviours[behaviour] = behaviour.enabled;
        // Only scripts from this class's own assembly are scanned. Each type level is read down to
        // MonoBehaviour with DeclaredOnly, so inherited private fields are included once.
        foreach (var script in GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (script == this || script.GetType().Assembly != typeof(MinecraftNpcHealth).Assembly) continue;
            for (var type = script.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (field.IsInitOnly || field.IsLiteral) continue;
                var type2 = field.FieldType;
                // Only primitive, enum, string, Vector2, Vector3, Quaternion and Color fields are
                // recorded. Their values are stored as boxed copies, so ExitMode can write them
                // back.
                if (!type2.IsPrimitive && !type2.IsEnum && type2 != typeof(string) && type2 != typeof(Vector2) && type2 != typeof(Vector3) && type2 != typeof(Quaternion) && type2 != typeof(Color)) continue;
                originalFields.Add(new FieldState { target = script, field = field, value = field.GetValue(script) });
            }
        }
        foreach (var transform in GetComponentsInChildren<Transform>(true)) if (transform != this.transform) originalChildren.Add(new ChildState
            { target = transform, position = transform.localPosition, rotation = transform.localRotation, scale = transform.localScale, active = transform.gameObject.activeSelf });
        foreach (var source in GetComponentsInChildren<AudioSource>(true)) originalAudio.Add(new AudioState { source = source, clip = source.clip, time = source.time, pitch = source.pitch, playing = source.isPlaying, loop = source.loop });
        foreach (var collider in GetComponentsInChildren<Collider>(true)) colliders[collider] = collider.enabled;
        foreach (var renderer in GetComponentsInChildren<Renderer>(true)) { renderers[renderer] = renderer.enabled; if (renderer is SpriteRenderer sprite) originalSprites[sprite] = sprite.sprite; }
        // Must run after the renderer dictionary is filled, because it reads those entries.
        CaptureFallbackBody();
        agentResyncPending = knockbackBodyReady = false;
        // Measured while the NPC is alive and upright. FeetPosition uses it after death, when the
        // tilted bounds no longer mark the feet.
        feetOffset = transform.position.y - BodyBounds.min.y;
        agent = GetComponent<NavMeshAgent>();
        if (agent != null)
        {
            agentUpdatePosition = agent.updatePosition; originalAgentSpeed = agent.speed;
            // The path state can only be read on the NavMesh. Otherwise the previous values stay
            // in place for ExitMode.
            if (agent.enabled && agent.isOnNavMesh)
            {
                agentHadPath = agent.hasPath; agentDestination = agent.destination; agentWasStopped = agent.isStopped;
            }
        }
        velocity = default(DVec);
        floorY = transform.position.y;
        // An NPC already dead on entry skips straight to the end of the death animation with
        // hidden renderers. Because Tick checks for deathTicks equal to 20 after incrementing, no
        // kill reward fires for this death.
        if (IsDead) { DisableDeadNpc(); deathTicks = 20; foreach (var pair in renderers) if (pair.Key != null) pair.Key.enabled = false; }
    }

    public void ExitMode()
    {
        // Without a snapshot there is nothing to restore. Runtime-spawned NPCs keep their current
        // state apart from tints.
        if (!captured) { inMode = false; return; }
        inMode = false; knockbackMoving = leashMotion = knockbackBodyReady = agentResyncPending = false; velocity = default(DVec);
        if (IsRuntimeSpawned) { RestoreTints(); captured = false; return; }
        // The restore order is transform, script fields, children, enabled flags, tints, agent and
        // audio. Destroyed targets are skipped.
        transform.SetPositionAndRotation(originalPosition, originalRotation);
        foreach (var field in originalFields) if (field.target != null) field.field.SetValue(field.target, field.value);
        foreach (var child in originalChildren) if (child.target != null) { child.target.localPosition = child.position; child.target.localRotation = child.rotation; child.target.localScale = child.scale; child.target.gameObject.SetActive(child.active); }
        foreach (var pair in behaviours) if (pair.Key != null) pair.Key.enabled = pair.Value;
        foreach (var pair in colliders) if (pair.Key != null) pair.Key.enabled = pair.Value;
        foreach (var pair in renderers) if (pair.Key != null) pair.Key.enabled = pair.Value;
        RestoreTints();
        if (agent != null)
        {
            agent.updatePosition = agentUpdatePosition; agent.speed = originalAgentSpeed;
            if (agent.enabled && gameObject.activeInHierarchy && agent.isOnNavMesh)
            {
                // Warp moves the agent and transform to the original position, then the earlier
                // path and stopped state are reapplied.
                agent.Warp(originalPosition);
                if (agentHadPath) agent.SetDestination(agentDestination);
                else agent.ResetPath();
                agent.isStopped = agentWasStopped;
            }
        }
        foreach (var audio in originalAudio) if (audio.source != null)
        {
            // Each source is stopped and gets its clip, pitch and loop back. Its time is clamped
            // to the clip length, and it plays again only if it was playing before and is still
            // active and enabled.
            audio.source.Stop(); audio.source.clip = audio.clip; audio.source.pitch = audio.pitch; audio.source.loop = audio.loop;
            if (audio.clip != null) { audio.source.time = Mathf.Clamp(audio.time, 0f, audio.clip.length);
                if (audio.playing && audio.source.isActiveAndEnabled) audio.source.Play(); }
        }
        captured = false;
    }

    public bool Damage(float amount, Vector3 sourcePosition, bool bypassArmor = false, bool bypassCooldown = false, float armorModifier = 0f,
        bool bypassResistance = false, bool noKnockback = false, bool playerSource = true)
    {
        // The damage type follows playerSource. A source position is always passed, so knockback
        // can have a direction, and no attacker is given.
        return DamageCore(amount, sourcePosition, bypassArmor, bypassCooldown, armorModifier, bypassResistance, noKnockback,
            playerSource, playerSource ? "minecraft:player_attack" : "minecraft:mob_attack", null);
    }

    private bool DamageCore(float amount, Vector3? source, bool bypassArmor, bool bypassCooldown, float armorModifier,
        bool bypassResistance, bool noKnockback, bool playerSource, string damageType, MinecraftNpcHealth attacker)
    {
        // Negative or NaN amounts are rejected. Zero passes and still counts as a hit.
        if (!IsAvailable || amount < 0f || float.IsNaN(amount)) return false;
        // CommandInvulnerable blocks the hit unless the damage type has bypasses_invulnerability,
        // or the hit comes from a player while the owner's integration manager reports creative
        // mode.
        if (CommandInvulnerable && !(MinecraftDamageTypes.Get(damageType)?.Has("bypasses_invulnerability") ?? false)
            && (!(playerSource && owner != null && owner.GetComponent<MinecraftIntegrationManager>().isCreative)))
            return false;
        var entities = owner != null ? owner.GetComponent<MinecraftEntityWorld>() : null;
        // Entity-world hooks run in a fixed order. Some consume the hit and return true without
        // touching health here. The creaking hook may decide the result outright. Filters can
        // reject the hit, and FilterBossDamage can also change amount by ref.
        if (entities != null && entities.HandleShulkerShotDamage(this)) return true;
        var creakingDamage = entities?.HandleCreakingDamage(this, amount, source, damageType, playerSource, attacker);
        if (creakingDamage.HasValue) return creakingDamage.Value;
        if (entities != null && entities.HandleSulfurDamage(this, amount, source, damageType, playerSource, attacker)) return true;
        if (entities != null && !entities.WildPassiveCanBeHurt(this, playerSource)) return false;
        if (entities != null && !entities.FilterWardenEndermanDamage(this, damageType, source, playerSource, attacker)) return false;
        if (entities != null && !entities.FilterBreezeDamage(this, damageType, attacker)) return false;
        if (entities != null && !entities.FilterShulkerDamage(this, damageType)) return false;
        if (entities != null && !entities.FilterBossDamage(this, ref amount, damageType, source, playerSource, attacker)) return false;
        if (EntityId == "minecraft:witch" && attacker == this) return false;
        // With no source, origin is the NPC's own position. That gives a zero knockback direction
        // and no player credit.
        var origin = source ?? transform.position; float rawDamage = amount; LastHitWasFullDamage = true;
        // damageCooldown is set to 20 on a full hit and drops by one each Tick. While it is above
        // 10, a new hit lands only if it is stronger than the last raw amount, and only the
        // difference applies. For example, 6 then 8 applies 2 and marks the hit as partial.
        if (!bypassCooldown && damageCooldown > 10) { if (rawDamage <= lastDamage) return false; amount -= lastDamage; LastHitWasFullDamage = false; }
        else { damageCooldown = 20; HurtTicks = 10; }
        // The raw amount is stored before armor and other reductions, so the cooldown compares raw
        // values.
        lastDamage = rawDamage;
        if (entities != null) amount = entities.AbsorbCompanionDamage(this, amount, damageType);
        if (!bypassArmor) amount = MinecraftCombatRules.ArmorReduction(amount, armor, toughness, armorModifier);
        // Resistance level is amplifier plus one, so no effect passes 0 and the first level passes
        // 1.
        if (!bypassResistance) amount = MinecraftCombatRules.ResistanceReduction(amount, Amplifier("resistance") + 1);
        if (entities != null) amount = entities.FilterSimpleMobDamage(this, amount, damageType, attacker);
        if (entities != null) amount = entities.FilterWildPassiveDamage(this, amount, damageType, playerSource, attacker);
        // The absorption pool is spent first. For example, 6 damage against 4 absorption leaves a
        // pool of 0 and removes 2 health.
        float absorbed = Mathf.Min(absorption, amount); absorption -= absorbed; amount -= absorbed;
        Health = Mathf.Max(0f, Health - amount);
        LastDamageType = damageType; LastDamageAge = 0; LastDamageSourcePosition = source; ++DamageRevision;
        // Sound plays only on full hits or on death. The mob voice hook gets the first chance. The
        // fallback key is built from TypeId, with player sounds for school NPCs, and the generic
        // sound plays if PlayAt reports failure.
        if (IsDead || LastHitWasFullDamage)
        {
            if (entities == null || !entities.PlayMobVoice(this, IsDead ? "death" : "hurt"))
            {
                string sound = IsSchoolNpc ? "player" : TypeId != null && TypeId.StartsWith("minecraft:", StringComparison.Ordinal)
                    ? TypeId.Substring(10) : "generic";
                var actor = entities?.FindActor(this); if (sound == "happy_ghast" && actor != null && actor.IsBaby) sound = "ghastling";
                MinecraftSoundOptions.Category category = IsSchoolNpc ? MinecraftSoundOptions.Category.Players
                    : (naturallyHostile ? MinecraftSoundOptions.Category.Hostile : MinecraftSoundOptions.Category.Friendly);
                if (!MinecraftAudio.PlayAt("entity." + sound + (IsDead ? ".death" : ".hurt"), transform.position,
                    sound == "ghast" ? 5f : (sound == "warden" || sound == "happy_ghast" ? 4f : 1f), 1f, category))
                    MinecraftAudio.PlayAt("entity.generic." + (IsDead ? "death" : "hurt"), transform.position, 1f, 1f, category);
            }
        }
        // Player credit needs an owner and a source away from the NPC. It opens a 100-tick window
        // in which a death earns the kill reward, and 600 ticks of anger that allow contact
        // attacks from non-hostile NPCs.
        if (playerSource && owner != null && (origin - transform.position).sqrMagnitude > 0.000001f) { recentPlayerHit = 100; angryTicks = 600; }
        if (amount > 0f && (LastHitWasFullDamage || IsDead)) MinecraftVisualEffects.NpcDamaged(this, amount);
        // Knockback of 0.4 pushes away from the source, but only on full hits.
        if (LastHitWasFullDamage && !noKnockback) Knockback(0.4, transform.position - origin);
        // Reaction hooks run after health has changed, so they see the result of this hit.
        entities?.OnWardenEndermanDamage(this, damageType, source, playerSource, attacker);
        entities?.OnGolemDamage(this, source, playerSource, attacker);
        entities?.OnMobRetaliation(this, source, playerSource, attacker);
        entities?.OnBossDamaged(this, damageType, source, playerSource, attacker);
        entities?.OnElementalDamaged(this, source, playerSource, attacker);
        entities?.OnPassiveMobDamaged(this, source, playerSource, attacker);
        entities?.OnCompanionDamaged(this, damageType, source, playerSource, attacker);
        entities?.OnVillagerDamaged(this, playerSource);
        entities?.AfterWildPassiveDamage(this, damageType, source, playerSource, attacker);
        entities?.OnAquaticDamaged(this, attacker, playerSource, damageType, amount);
        entities?.OnHoglinDamaged(this, source, playerSource, attacker);
        entities?.OnSchoolWildlifeDamaged(this, damageType, playerSource, attacker);
        entities?.OnRaidMobDamaged(this, playerSource, attacker);
        entities?.OnPiglinDamaged(this, playerSource, attacker);
        entities?.OnShulkerDamaged(this, playerSource, attacker);
        entities?.OnBreezeDamaged(this, playerSource, attacker);
        // Death handling comes last. Resetting deathTicks starts the tilt in LateUpdate and the
        // reward check in Tick.
        if (IsDead) { deathTicks = 0; DisableDeadNpc(); }
        return true;
    }

    /// Applies vanilla generic or subtype damage, including its typical knockback when a source exists.
    public bool DamageByType(float amount, Vector3? sourcePosition, string type, bool playerSource = true, MinecraftNpcHealth attacker = null, float armorModifier = 0f)
    {
        // Unknown damage types are rejected. Fire types are refused for any fire_resistance level
        // or for fire immunity, and fall damage is refused for fall-immune ids.
        var definition = MinecraftDamageTypes.Get(type);
        if (definition == null)
            return false;
        if (definition.Has("is_fire") && ((Amplifier("fire_resistance") >= 0) || FireImmune))
            return false;
        if (definition.id == "minecraft:fall" && MinecraftEntityWorld.IsFallImmune(EntityId))
            return false;
        int previousHit = recentPlayerHit, previousAngry = angryTicks;
        // Tags on the damage type map to DamageCore flags. Either bypasses_effects or
        // bypasses_resistance skips resistance, and a missing source position also suppresses
        // knockback.
        bool damaged = DamageCore(amount, sourcePosition, definition.Has("bypasses_armor"),
            definition.Has("bypasses_cooldown"), armorModifier, definition.Has("bypasses_effects") || definition.Has("bypasses_resistance"),
            !sourcePosition.HasValue || definition.Has("no_knockback"), playerSource, definition.id, attacker);
        if (damaged) { LastDamageType = definition.id; LastDamageSourcePosition = sourcePosition; }
        // For non-player hits, player-kill credit and anger are put back to their values before
        // the call.
        if (!playerSource) { recentPlayerHit = previousHit; angryTicks = previousAngry; }
        return damaged;
    }

    /// Immediately finishes this entity without firing vanilla damage hooks.
    public void Kill()
    {
        if (!IsAvailable) return;
        // The ender dragon is removed through the entity world instead of going through the normal
        // death here.
        if (EntityId == "minecraft:ender_dragon" && owner != null)
        {
            owner.GetComponent<MinecraftEntityWorld>()?.Remove(this);
            return;
        }
        // Clearing recentPlayerHit means Tick grants no kill reward. deathTicks 0 starts the death
        // tilt, and the sculk emit and experience step run before behaviours and colliders are
        // disabled.
        Health = 0f; recentPlayerHit = 0; deathTicks = 0;
        MinecraftSculk.Emit(15, FeetPosition, false);
        if (owner != null) owner.GetComponent<MinecraftSculk>()?.TryConsumeExperience(this); DisableDeadNpc();
    }

    public void SetMaxHealth(float maximum)
    {
        baseMaximum = Mathf.Clamp(maximum, 1f, 1024f);
        // health_boost adds 4 per level, and an amplifier of -1 adds nothing. For example, base 20
        // with amplifier 1 gives 28. Health is lowered to the new maximum but never raised.
        MaxHealth = baseMaximum + 4 * (Amplifier("health_boost") + 1);
        Health = Mathf.Min(Health, MaxHealth);
    }

    /// <summary>
    /// Ignored outside combat mode, when dead, or for amounts of zero or less. The result is capped
    /// at MaxHealth.
    /// </summary>
    public void Heal(float amount) { if (IsAvailable && amount > 0f) Health = Mathf.Min(MaxHealth, Health + amount); }

    internal void SetConvertedHealth(float value)
    {
        // NaN and infinite values are ignored. Otherwise this behaves like SetCommandHealth.
        if (float.IsNaN(value) || float.IsInfinity(value)) return;
        Health = Mathf.Clamp(value, 0f, MaxHealth);
        if (IsDead) { deathTicks = 0; DisableDeadNpc(); }
    }

    internal void SetBossHealth(float value)
    {
        // Only boss ids are accepted, and NaN is ignored. Infinity is clamped into range.
        if (!MinecraftEntityWorld.IsBoss(EntityId) || float.IsNaN(value)) return;
        Health = Mathf.Clamp(value, 0f, MaxHealth);
        if (IsDead) { deathTicks = 0; DisableDeadNpc(); }
    }
    public void RegisterVisualRenderer(Renderer renderer)
    {
        // Adds a renderer created after EnterMode so that the hurt flash, invisibility and bounds
        // include it. An existing entry keeps its captured enabled flag.
        if (renderer == null || renderers.ContainsKey(renderer)) return;
        renderers[renderer] = renderer.enabled;
        if (renderer is SpriteRenderer sprite) originalSprites[sprite] = sprite.sprite;
    }

    public void Teleport(Vector3 worldPosition)
    {
        if (!inMode) return;
        // Ends every kind of simulated motion and gives position control back to the agent as it
        // was captured. Warp keeps the agent and transform together.
        transform.position = worldPosition; floorY = worldPosition.y; velocity = default(DVec);
        knockbackMoving = leashMotion = knockbackBodyReady = agentResyncPending = false;
        if (agent != null) agent.updatePosition = agentUpdatePosition;
        if (agent != null && agent.enabled && agent.isOnNavMesh) agent.Warp(worldPosition);
    }

    /// <summary>
    /// Converts a target for the feet into a transform position, using the current offset between
    /// transform and FeetPosition.
    /// </summary>
    public void TeleportFeet(Vector3 worldFeet) => Teleport(worldFeet + transform.position - FeetPosition);

    private bool FireImmune => MinecraftEntityWorld.IsFireImmune(EntityId) ||
        (owner != null && (owner.GetComponent<MinecraftEntityWorld>()?.CreakingFireImmune(this) ?? false));

    /// <summary>
    /// Only lengthens fire, never shortens it. Fire immunity or any fire_resistance level blocks
    /// it.
    /// </summary>
    public void Ignite(int ticks) { if (!FireImmune && Amplifier("fire_resistance") < 0) fireTicks = Mathf.Max(fireTicks, ticks); }
    public void Extinguish() { fireTicks = 0; }
    /// <summary>
    /// Forces the next knockback or piston step to rebuild its block-space box, for example after
    /// the body changed size.
    /// </summary>
    public void RefreshBodyDimensions() { knockbackBodyReady = false; }

    public void ApplyBubbleColumn(bool down, bool surface)
    {
        if (!IsAvailable) return;
        // Starting knockback lets TickKnockback carry out the vertical velocity that
        // MinecraftFluids computes here.
        if (!knockbackMoving) BeginKnockback();
        velocity.y = MinecraftFluids.BubbleVelocity(velocity.y, down, surface);
        knockbackMoving = true;
    }

    public void Knockback(double strength, Vector3 away)
    {
        if (owner != null && (owner.GetComponent<MinecraftEntityWorld>()?.CreakingStopsMotion(this) ?? false)) return;
        // Strength is scaled by one minus knockbackResistance, so resistance 1 or more cancels the
        // push.
        strength *= 1f - knockbackResistance;
        double horizontal = Math.Sqrt(away.x * away.x + away.z * away.z);
        if (strength <= 0 || horizontal < 0.00001) return;
        // Flying entities may take the impulse through the entity world, which ends the call.
        if (owner != null && (owner.GetComponent<MinecraftEntityWorld>()?.AddFlyingImpulse(this,
            new DVec(away.x / horizontal * strength, 0, away.z / horizontal * strength)) ?? false)) return;
        if (!knockbackMoving) BeginKnockback();
        // Existing velocity is halved before the normalized horizontal push is added, and the
        // upward part is capped at 0.4. For example, at rest with strength 0.4 and away (3, 0, 4),
        // the result is (0.24, 0.4, 0.32).
        velocity = new DVec(velocity.x / 2 + away.x / horizontal * strength,
            Math.Min(0.4, velocity.y / 2 + strength), velocity.z / 2 + away.z / horizontal * strength);
        knockbackMoving = true;
    }

    public void Push(DVec delta)
    {
        if (owner != null && (owner.GetComponent<MinecraftEntityWorld>()?.CreakingStopsMotion(this) ?? false)) return;
        // Unlike Knockback, the delta is added unscaled, with no resistance or cap.
        if (owner != null && (owner.GetComponent<MinecraftEntityWorld>()?.AddFlyingImpulse(this, delta) ?? false)) return;
        if (!knockbackMoving) BeginKnockback();
        velocity += delta; knockbackMoving = true;
    }
    public DVec LeashMotionVelocity
    {
        get
        {
            // Returned in block units per tick. During knockback the simulated velocity is used.
            // Otherwise agent velocity is scaled by 0.05 and divided by unitsPerBlock, so 5 units
            // per second at 2.5 units per block gives 0.1.
            if (knockbackMoving) return velocity;
            if (agent != null && agent.enabled && agent.isOnNavMesh && owner != null)
            {
                var value = agent.velocity * (0.05f / owner.GetComponent<MinecraftPlayerController>().unitsPerBlock);
                return new DVec(value.x, value.y, value.z);
            }
            return default(DVec);
        }
    }

    /// Applies the vanilla Mob.checkAndApplyLeashMotion impulse through the block-aware entity motion.
    public void ApplyLeashPull(DVec delta)
    {
        // Ignored while mounted, when unavailable, or without an owner. Flying entities may take
        // the impulse through the entity world.
        if (!IsAvailable || IsMounted || owner == null)
            return;
        if (owner.GetComponent<MinecraftEntityWorld>()?.AddFlyingImpulse(this, delta) ?? false)
            return;
        if (!knockbackMoving) BeginKnockback();
        // leashMotion disables the floor clamp in TickKnockback, so the leash can lift the body
        // above its starting height.
        leashMotion = true;
        velocity += delta;
        knockbackMoving = true;
    }

    /// <summary>
    /// Acts only once knockback has stopped. While still moving, TickKnockback clears leashMotion
    /// when the body settles.
    /// </summary>
    public void ReleaseLeashMotion() { if (!knockbackMoving) { leashMotion = false; if (agentResyncPending) ResumeNavigation(); } }

    private void BeginKnockback()
    {
        // The current height becomes the floor. Position control leaves the agent, and the box is
        // rebuilt if the transform moved since the last physics write.
        floorY = transform.position.y; agentResyncPending = false;
        if (agent != null) agent.updatePosition = false;
        if (lastKnockbackPosition != transform.position) knockbackBodyReady = false;
    }

    public bool TryContactAttack(MinecraftCombat combat)
    {
        // Requires natural hostility or anger. The 20-tick cooldown starts even if
        // ReceiveNpcAttack refuses the hit.
        if (!IsAvailable || IsMounted || contactCooldown > 0 || (!naturallyHostile && angryTicks <= 0)) return false;
        contactCooldown = 20;
        // Strength adds 3 per level and weakness subtracts 4 per level, floored at zero. For
        // example, damage 5 with strength amplifier 0 and weakness amplifier 1 gives 5 + 3 - 8 =
        // 0.
        float damage = Mathf.Max(0f, attackDamage + 3 * (Amplifier("strength") + 1) - 4 * (Amplifier("weakness") + 1));
        return combat.ReceiveNpcAttack(this, damage);
    }

    public void Tick()
    {
        if (!inMode) return;
        if (LastDamageAge < 41) ++LastDamageAge;
        // While a resync is pending and the body is still, the delay counts down, and at zero
        // ResumeNavigation tries again.
        if (!IsMounted && agentResyncPending && !knockbackMoving && --agentResyncDelay <= 0) ResumeNavigation();
        if (damageCooldown > 0) damageCooldown -= 1; if (HurtTicks > 0) --HurtTicks;
        if (contactCooldown > 0) contactCooldown -= 1; if (angryTicks > 0) --angryTicks; if (recentPlayerHit > 0) --recentPlayerHit;
        if (IsDead)
        {
            if (EntityId == "minecraft:ender_dragon") return;
            // Reaches 20 exactly once per death. Renderers are hidden then, and the owner grants a
            // kill reward if a player hit landed within the last 100 ticks and the experience has
            // not been consumed.
            if (++deathTicks == 20)
            {
                foreach (var pair in renderers) if (pair.Key != null) pair.Key.enabled = false;
                if (recentPlayerHit > 0 && owner != null && !ExperienceConsumed) owner.RewardKill(this);
            }
            return;
        }
        TickEffects(); TickPowderSnow();
        if (fireTicks > 0)
        {
            // Fire hurts when the remaining count is a multiple of 20. For example, 40 ticks of
            // fire hurt at 40 and at 20.
            if (fireTicks % 20 == 0 && Amplifier("fire_resistance") < 0)
                DamageByType(1f, null, "on_fire", false);
            --fireTicks;
        }
        // Knockback is stepped only while not mounted, because the IsMounted setter cancels
        // motion.
        if (!IsMounted && knockbackMoving && owner != null) TickKnockback();
    }

    private void TickKnockback()
    {
        var controller = owner.GetComponent<MinecraftPlayerController>(); if (controller == null || controller.World == null) return;
        float unitsPerBlock = controller.unitsPerBlock;
        // The box is rebuilt when it is stale or when the transform was moved elsewhere since the
        // last physics write.
        if (!knockbackBodyReady || lastKnockbackPosition != transform.position)
        {
            knockbackBox = MotionBounds(controller);
            knockbackPosition = controller.ToBlocks(transform.position);
            knockbackBodyReady = true;
        }
        // With feet in powder snow, the motion tried this tick is scaled by 0.9 horizontally and
        // 1.5 vertically.
        var motion = SnowFeetInside ? velocity.Multiply(0.9, 1.5, 0.9) : velocity;
        shapes.Clear(); controller.World.GetEntityShapes(knockbackBox.Expand(motion), shapes, this, 0f);
        var actual = MinecraftPhysics.Resolve(knockbackBox, motion, shapes);
        double floor = (double)floorY / unitsPerBlock;
        // The body counts as grounded when a scene NPC without leash motion would reach its floor,
        // or when downward motion was cut short by a collision.
        bool grounded = (!IsRuntimeSpawned && !leashMotion && knockbackPosition.y + actual.y <= floor) || (actual.y != motion.y && motion.y < 0);
        // Scene NPCs without leash motion are clamped so they never drop below floorY.
        if (!IsRuntimeSpawned && !leashMotion && knockbackPosition.y + actual.y < floor) actual.y = floor - knockbackPosition.y;
        knockbackPosition += actual; knockbackBox = knockbackBox.Move(actual);
        transform.position = lastKnockbackPosition = controller.ToWorld(knockbackPosition);
        // A blocked axis loses its horizontal velocity, so the body does not keep pushing into a
        // wall.
        if (actual.x != motion.x) velocity.x = 0;
        if (actual.z != motion.z) velocity.z = 0;
        if (SnowFeetInside) velocity = default(DVec);
        int levitation = Amplifier("levitation");
        // In water, velocity is scaled by 0.8 and gravity divided by 16, which is 0.005 or
        // 0.000625 with slow falling. A sinking body close to that step, but not close to 0.005,
        // is set to -0.003 instead.
        if (owner.GetComponent<MinecraftFluids>()?.At(MinecraftBlockWorld.WorldCell(BodyBounds.center)).kind == "minecraft:water")
        {
            bool sinking = velocity.y <= 0;
            velocity = velocity.Multiply(0.8f, 0.8f, 0.8f);
            double gravity = Amplifier("slow_falling") >= 0 && sinking ? 0.01 : 0.08;
            velocity.y = grounded ? 0 : sinking && Math.Abs(velocity.y - 0.005) >= 0.003 && Math.Abs(velocity.y - gravity / 16) < 0.003
                ? -0.003 : velocity.y - gravity / 16;
        }
        else
        {
            // Levitation moves vertical velocity 20 percent of the way toward 0.05 times the level
            // each tick. For example, at amplifier 0 from rest it becomes 0.01.
            if (levitation >= 0) velocity.y += (0.05 * (levitation + 1) - velocity.y) * 0.2;
            else if (grounded) velocity.y = 0;
            else velocity.y -= Amplifier("slow_falling") >= 0 && velocity.y <= 0 ? 0.01 : 0.08;
            // Horizontal drag is 0.546 when grounded and 0.91 in the air, and vertical drag is
            // 0.98.
            velocity = velocity.Multiply(grounded ? 0.54600006f : 0.91f, 0.98f, grounded ? 0.54600006f : 0.91f);
        }
        // Motion stops when grounded, not levitating, and slower horizontally than 0.003 blocks
        // per tick, since 9e-06 is 0.003 squared. Navigation then takes over.
        if (grounded && levitation < 0 && velocity.HorizontalSquared < 9e-06)
        {
            knockbackMoving = leashMotion = false; velocity = default(DVec);
            ResumeNavigation();
        }
    }

    private DBox MotionBounds(MinecraftPlayerController motor)
    {
        var entities = motor.GetComponent<MinecraftEntityWorld>();
        // Tries these sources in order: the entity world's box for runtime NPCs; a child
        // BoxCollider for runtime NPCs without a clone; the clone's MovementBounds; then
        // BodyBounds.
        if (IsRuntimeSpawned && entities != null && entities.TryGetMotionBox(this, out var motionBox)) return motionBox;
        var boxCollider = IsRuntimeSpawned && GetComponent<MinecraftNativeNpcClone>() == null ? GetComponentInChildren<BoxCollider>() : null;
        if (boxCollider != null)
        {
            var feet = motor.ToBlocks(transform.position);
            var size = Vector3.Scale(boxCollider.size, boxCollider.transform.lossyScale) / motor.unitsPerBlock;
            // Only the collider's size and lossy scale are used, centered on the transform with
            // its base at the feet. For example, size (1, 2, 1) at 2.5 units per block gives a 0.4
            // by 0.8 by 0.4 block box.
            return new DBox(feet - new DVec(size.x * 0.5, 0, size.z * 0.5), feet + new DVec(size.x * 0.5, size.y, size.z * 0.5));
        }
        var clone = IsRuntimeSpawned ? GetComponent<MinecraftNativeNpcClone>() : null;
        var bounds = clone != null ? clone.MovementBounds : BodyBounds;
        return new DBox(motor.ToBlocks(bounds.min), motor.ToBlocks(bounds.max));
    }

    private void ResumeNavigation()
    {
        // With no agent, or an agent that did not drive position when captured, there is nothing
        // to hand back.
        if (agent == null || !agentUpdatePosition) { agentResyncPending = false; return; }
        // Marked pending with a 20-tick retry first, so any early return leaves Tick to try again.
        agent.updatePosition = false; agentResyncPending = true; agentResyncDelay = 20;
        if (!agent.enabled || !agent.gameObject.activeInHierarchy || !agent.isOnNavMesh) return;
        var body = transform.position;
        // If Warp fails, the transform is put back to the physics position.
        if (!agent.Warp(body)) { transform.position = body; return; }
        var controller = owner != null ? owner.GetComponent<MinecraftPlayerController>() : null;
        var snapped = transform.position;
        if (controller != null && controller.World != null && knockbackBodyReady)
        {
            // The jump from the physics body to the NavMesh-snapped spot is tested against blocks.
            // If collision would shorten it, the snap is undone and the resync stays pending.
            var delta = controller.ToBlocks(snapped) - knockbackPosition;
            shapes.Clear(); controller.World.GetShapes(knockbackBox.Expand(delta), shapes);
            if ((MinecraftPhysics.Resolve(knockbackBox, delta, shapes) - delta).LengthSquared > 1e-10)
            {
                transform.position = lastKnockbackPosition = body;
                return;
            }
        }
        // Once the snap moves the body, the block-space box is stale and is rebuilt on the next
        // use.
        if (snapped != body) knockbackBodyReady = false;
        agent.updatePosition = true; agentResyncPending = false;
    }

    private void DisableDeadNpc()
    {
        // Behaviours and colliders are switched off and audio is stopped. Renderers stay visible
        // until deathTicks reaches 20, and the captured flags are untouched so ExitMode can
        // restore them.
        foreach (var pair in behaviours) if (pair.Key != null) pair.Key.enabled = false;
        foreach (var pair in colliders) if (pair.Key != null) pair.Key.enabled = false;
        foreach (var source in GetComponentsInChildren<AudioSource>(true)) source.Stop();
    }

    private void LateUpdate()
    {
        if (!inMode) return;
        if (IsDead && EntityId != "minecraft:ender_dragon")
        {
            // The tilt is the square root of (deathTicks - 1) / 20 * 1.6, capped at 1, times 90
            // degrees. For example, deathTicks 6 gives about 57 degrees, and the full 90 degrees
            // is reached at 14.
            float angle = Mathf.Min(1f, Mathf.Sqrt(Mathf.Max(0, deathTicks - 1) / 20f * 1.6f)) * 90f;
            transform.rotation = originalRotation * Quaternion.Euler(0f, 0f, angle);
        }
        // Runs only while speed or slowness is active. Speed multiplies by 1 + 0.2 per level and
        // slowness by 1 - 0.15 per level, so slowness amplifier 1 alone gives 0.7. ClearEffects
        // restores the base speed afterwards.
        if (agent != null && agent.enabled && !IsDead && (Amplifier("speed") >= 0 || Amplifier("slowness") >= 0))
            agent.speed = originalAgentSpeed * Mathf.Max(0f, (1f + 0.2f * (Amplifier("speed") + 1)) * (1f - 0.15f * (Amplifier("slowness") + 1)));
        bool invisible = Amplifier("invisibility") >= 0;
        // Runs after the effect speed so the powder penalty builds on it.
        ApplyNativePowderSpeed();
        foreach (var pair in renderers)
        {
            var renderer = pair.Key;
            if (renderer == null) continue;
            // Invisibility hides living renderers. Once it ends, the flag captured for each
            // renderer comes back.
            if (invisible && !IsDead) renderer.enabled = false;
            else if (wasInvisible && !IsDead) renderer.enabled = pair.Value;
            if (HurtTicks > 0)
            {
                if (renderer is SpriteRenderer sprite)
                {
                    // Each renderer's untinted color is saved once per flash, so repeated frames
                    // do not record the flash as original. A sprite gets its green and blue scaled
                    // to 0.35, and any other renderer gets a light red _Color through the property
                    // block.
                    if (!untintedColors.ContainsKey(renderer)) untintedColors[renderer] = sprite.color;
                    var color = untintedColors[renderer];
                    sprite.color = new Color(color.r, color.g * 0.35f, color.b * 0.35f, color.a);
                }
                else
                {
                    renderer.GetPropertyBlock(flashBlock);
                    if (!untintedColors.ContainsKey(renderer))
                        untintedColors[renderer] = flashBlock.HasColor(ColorProperty) ? flashBlock.GetColor(ColorProperty)
                            : renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty(ColorProperty) ? renderer.sharedMaterial.GetColor(ColorProperty) : Color.white;
                    flashBlock.SetColor(ColorProperty, new Color(1f, 0.35f, 0.35f, 1f));
                    renderer.SetPropertyBlock(flashBlock);
                }
            }
            else if (untintedColors.TryGetValue(renderer, out var untinted))
            {
                // When the flash is over, the saved color is written back and forgotten.
                RestoreTint(renderer, untinted);
                untintedColors.Remove(renderer);
            }
        }
        wasInvisible = invisible;
    }

    private void RestoreTint(Renderer renderer, Color color)
    {
        if (renderer == null) return;
        // A sprite is restored through its color. Any other renderer is restored through the
        // shared property block.
        if (renderer is SpriteRenderer sprite) { sprite.color = color; return; }
        renderer.GetPropertyBlock(flashBlock);
        flashBlock.SetColor(ColorProperty, color);
        renderer.SetPropertyBlock(flashBlock);
    }

    private void RestoreTints()
    {
        foreach (var pair in untintedColors) RestoreTint(pair.Key, pair.Value);
        untintedColors.Clear();
    }

    /// <summary>
    /// Strips "minecraft:" so both id forms share one effect key.
    /// </summary>
    private static string EffectId(string id) => id.StartsWith("minecraft:", StringComparison.Ordinal) ? id.Substring(10) : id;

    /// <summary>
    /// Returns -1 when the effect is absent and 0 for the first level, which is why formulas here
    /// add one.
    /// </summary>
    public int Amplifier(string id) => effects.TryGetValue(EffectId(id), out var effect) ? effect.amplifier : -1;

    public bool GiveEffect(string id, int durationTicks, int amplifier = 0, bool hideParticles = false)
    {
        // The amplifier is clamped to the range 0 to 255. Bosses, dead NPCs, NPCs outside mode and
        // some id and entity pairs refuse effects.
        id = EffectId(id); amplifier = Mathf.Clamp(amplifier, 0, 255);
        if (!inMode || IsDead || (id == "weakness" && EntityId == "minecraft:parched") || MinecraftEntityWorld.IsBoss(EntityId)
            || (id == "poison" && MinecraftEntityWorld.IsSpider(EntityId)) || (id == "wither" && EntityId == "minecraft:wither_skeleton"))
            return false;
        if (id == "instant_health")
        {
            // Undead NPCs take instant health as damage and instant damage as healing. The amounts
            // double per level, so amplifier 0 gives 6 damage or 4 healing and amplifier 1 gives
            // 12 or 8.
            if (undead) Damage(6 << amplifier, transform.position, true);
            else Heal(Math.Max(4 << amplifier, 0));
            return true;
        }
        if (id == "instant_damage")
        {
            if (undead) Heal(Math.Max(4 << amplifier, 0));
            else Damage(6 << amplifier, transform.position, true);
            return true;
        }
        switch (id)
        {
            case "regeneration": case "poison": case "wither": case "resistance": case "fire_resistance": case "strength":
            case "weakness": case "speed": case "slowness": case "health_boost": case "absorption": case "invisibility":
            case "levitation": case "slow_falling": case "water_breathing": case "nausea": case "hunger":
                if ((id == "poison" || id == "regeneration") && undead) return false;
                // A duration of -1 means the effect never ends. Other durations are at least 1.
                var effect = new Effect { ticks = durationTicks == -1 ? -1 : Math.Max(1, durationTicks), amplifier = amplifier };
                if (!effects.TryGetValue(id, out var current)) effects[id] = effect;
                else MergeEffect(current, effect);
                // health_boost raises MaxHealth but leaves current health as it is.
                if (id == "health_boost") MaxHealth = baseMaximum + 4 * (Amplifier(id) + 1);
                // The absorption pool is set to at least 4 per level and is not stacked on top of
                // the existing pool.
                if (id == "absorption") absorption = Mathf.Max(absorption, 4 * (amplifier + 1));
                if (id == "levitation")
                {
                    // Levitation starts motion without BeginKnockback, so the current height
                    // becomes the floor and TickKnockback applies the rise.
                    knockbackMoving = true; floorY = transform.position.y;
                    if (agent != null) agent.updatePosition = false;
                }
                return true;
            default:
                return false;
        }
    }

    public int ClearEffects(string id = null)
    {
        int removed;
        // Returns how many effects were removed, then recomputes everything that depends on
        // effects.
        if (id == null) { removed = effects.Count; effects.Clear(); }
        else removed = effects.Remove(EffectId(id)) ? 1 : 0;
        MaxHealth = baseMaximum + 4 * (Amplifier("health_boost") + 1);
        Health = Mathf.Min(Health, MaxHealth);
        // The absorption pool is dropped only when the absorption effect itself is gone.
        if (Amplifier("absorption") < 0) absorption = 0f;
        if (agent != null && Amplifier("speed") < 0 && Amplifier("slowness") < 0) agent.speed = originalAgentSpeed;
        return removed;
    }

    /// <summary>
    /// Stays in the range 0 to 140. It rises by 1 per tick in powder snow unless the NPC is immune,
    /// and falls by 2 otherwise.
    /// </summary>
    public int FrozenTicks { get; private set; }
    public bool InPowderSnow { get; private set; }
    public bool SnowFeetInside { get; private set; }
    public bool CanWalkOnPowderSnow { get; private set; }
    /// <summary>
    /// Grows linearly from 0 to 0.05 as freezing fills. For example, 70 ticks gives 0.025.
    /// </summary>
    public float FrostSpeedPenalty => 0.05f * Mathf.Clamp01(FrozenTicks / 140f);

    private void TickPowderSnow()
    {
        if (owner == null) return;
        if (snowMotor == null) snowMotor = owner.GetComponent<MinecraftPlayerController>();
        if (snowWorld == null) snowWorld = owner.GetComponent<MinecraftBlockWorld>();
        if (snowMotor == null || snowWorld == null) return;
        var controller = snowMotor; var world = snowWorld; var bounds = BodyBounds;
        // Both corners are pulled in by 0.0001 so a body that only touches a block face does not
        // count as inside it.
        var first = MinecraftBlockWorld.WorldCell(bounds.min + Vector3.one * 0.0001f);
        var last = MinecraftBlockWorld.WorldCell(bounds.max - Vector3.one * 0.0001f); InPowderSnow = false;
        for (int x = first.x; x <= last.x && !InPowderSnow; x++) for (int y = first.y; y <= last.y && !InPowderSnow; y++) for (int z = first.z; z <= last.z; z++)
        { var block = world.BlockAt(new Vector3Int(x,y,z)); if (block?.blockId == "minecraft:powder_snow") { InPowderSnow = true; break; } }
        SnowFeetInside = world.BlockAt(MinecraftBlockWorld.WorldCell(FeetPosition + Vector3.up * 0.0001f))?.blockId == "minecraft:powder_snow";
        if (powderActor == null && IsRuntimeSpawned) powderActor = owner.GetComponent<MinecraftEntityWorld>()?.FindActor(this);
        var actor = powderActor;
        CanWalkOnPowderSnow = EntityId == "minecraft:rabbit" || EntityId == "minecraft:endermite" || EntityId == "minecraft:silverfish" || EntityId == "minecraft:fox";
        bool leather = false;
        if (actor != null)
        {
            for (int i = 0; i < actor.piglinArmor.Count; i++)
            {
                var piece = actor.piglinArmor[i];
                if (piece == null || piece.IsEmpty || !piece.id.StartsWith("minecraft:leather_", StringComparison.Ordinal)) continue;
                leather = true;
                if (piece.id == "minecraft:leather_boots") CanWalkOnPowderSnow = true;
            }
            if (actor.mountArmor != null && !actor.mountArmor.IsEmpty && actor.mountArmor.id == "minecraft:leather_horse_armor") leather = true;
        }
        bool immune = leather || EntityId == "minecraft:skeleton" || EntityId == "minecraft:stray" || EntityId == "minecraft:polar_bear" || EntityId == "minecraft:snow_golem" || EntityId == "minecraft:wither";
        FrozenTicks = InPowderSnow && !immune ? Mathf.Min(140, FrozenTicks + 1) : Mathf.Max(0, FrozenTicks - 2);
        // effectTick is shared with TickEffects, which runs just before this, so a fully frozen
        // NPC is hurt every 40 ticks: 5 for the listed heat-loving mobs and 1 for others.
        if (!immune && FrozenTicks >= 140 && effectTick % 40 == 0)
            DamageByType(EntityId == "minecraft:strider" || EntityId == "minecraft:blaze" || EntityId == "minecraft:magma_cube" ? 5f : 1f, null, "minecraft:freeze", false);
        // Burning inside powder snow puts the fire out, and the snow melts only when the
        // mob_griefing rule is on.
        if (InPowderSnow && IsBurning)
        {
            if (MinecraftCommandRules.GetBool("mob_griefing")) world.MeltPowderSnow(new DBox(controller.ToBlocks(bounds.min), controller.ToBlocks(bounds.max)));
            Extinguish();
        }
    }

    private void ApplyNativePowderSpeed()
    {
        if (agent == null || !agent.enabled || IsDead) return;
        if (!(SnowFeetInside || FrozenTicks > 0))
        {
            if (powderSpeedApplied && Mathf.Approximately(agent.speed, powderLastSpeed)) agent.speed = powderBaseSpeed;
            powderSpeedApplied = false; return;
        }
        // The base speed is taken again whenever agent speed differs from the last value written
        // here. Changes from effects or other code therefore become the new base.
        if (!powderSpeedApplied || !Mathf.Approximately(agent.speed, powderLastSpeed)) powderBaseSpeed = agent.speed;
        float unitsPerBlock = snowMotor != null ? snowMotor.unitsPerBlock : 2.5f;
        // The penalty is converted to world units per second. For example, full freezing at 2.5
        // units per block removes 2.5, and feet in snow also multiply by 0.9.
        agent.speed = powderLastSpeed = Mathf.Max(0f, powderBaseSpeed - FrostSpeedPenalty * 20f * unitsPerBlock) * (SnowFeetInside ? 0.9f : 1f);
        powderSpeedApplied = true;
    }

    /// <summary>
    /// Each dictionary maps a component to its enabled flag as captured in EnterMode. ExitMode and
    /// RestoreClonePresentation write these flags back.
    /// </summary>
    private readonly Dictionary<Behaviour, bool> behaviours = new Dictionary<Behaviour, bool>();
    private readonly Dictionary<Collider, bool> colliders = new Dictionary<Collider, bool>();
    private readonly Dictionary<Renderer, bool> renderers = new Dictionary<Renderer, bool>();
    /// <summary>
    /// Color before the current hurt flash, kept only while a flash is shown.
    /// </summary>
    private readonly Dictionary<Renderer, Color> untintedColors = new Dictionary<Renderer, Color>();
    private readonly Dictionary<SpriteRenderer, Sprite> originalSprites = new Dictionary<SpriteRenderer, Sprite>();
    private static readonly int ColorProperty = Shader.PropertyToID("_Color");
    private readonly List<FieldState> originalFields = new List<FieldState>();
    private readonly List<ChildState> originalChildren = new List<ChildState>();
    private readonly List<AudioState> originalAudio = new List<AudioState>();
    /// <summary>
    /// Scratch list reused by every shape query and cleared before each one.
    /// </summary>
    private readonly List<DBox> shapes = new List<DBox>();
    private MaterialPropertyBlock flashBlock; private NavMeshAgent agent;
    /// <summary>
    /// inMode gates per-tick work, while captured marks that a snapshot exists for ExitMode to
    /// restore.
    /// </summary>
    private bool inMode, captured, originalActive, agentUpdatePosition, knockbackMoving, leashMotion, wasInvisible;
    private Vector3 originalPosition; private Quaternion originalRotation;
    private float baseMaximum, absorption, lastDamage, originalAgentSpeed;
    private int damageCooldown, fireTicks, deathTicks, contactCooldown, angryTicks, recentPlayerHit, effectTick;
    private DVec velocity, knockbackPosition;
    private DBox knockbackBox; private Vector3 lastKnockbackPosition; private Bounds fallbackBodyLocal; private bool hasFallbackBody;
    /// <summary>
    /// agentResyncPending and agentResyncDelay drive the retry loop between Tick and
    /// ResumeNavigation. knockbackBodyReady says whether knockbackBox and knockbackPosition match
    /// the transform.
    /// </summary>
    private bool agentResyncPending; private int agentResyncDelay; private bool knockbackBodyReady; private float floorY, feetOffset;
    private MinecraftCombat owner; private bool agentHadPath, agentWasStopped;
    private Vector3 agentDestination;
    private UniverseMotion universeMotion;
    private bool powderSpeedApplied; private float powderBaseSpeed, powderLastSpeed; private MinecraftEntityWorld.Actor powderActor; private MinecraftPlayerController snowMotor; private MinecraftBlockWorld snowWorld;
    private struct ChildState { public Transform target; public Vector3 position, scale; public Quaternion rotation; public bool active; }
    private struct UniverseMotion { public bool saved, moving, bodyReady, resync; public int delay; public DVec velocity, position; public DBox box; public Vector3 lastPosition; public float floor, feet, baseAgentSpeed; public Bounds fallback; public bool hasFallback, updateAgentPosition; }
    private struct AudioState { public AudioSource source; public AudioClip clip; public float time, pitch; public bool playing, loop; }
    private sealed class FieldState { public MonoBehaviour target; public FieldInfo field; public object value; }
    /// <summary>
    /// An effect may carry a hidden weaker but longer effect that takes over when this one runs
    /// out, forming a chain.
    /// </summary>
    private sealed class Effect
    {
        public int ticks, amplifier;
        public Effect hidden;
        public Effect Clone() { return new Effect { ticks = ticks, amplifier = amplifier, hidden = hidden != null ? hidden.Clone() : null }; }
    }
    private readonly Dictionary<string, Effect> effects = new Dictionary<string, Effect>();
    private readonly List<string> expired = new List<string>();

    private void TickEffects()
    {
        ++effectTick;
        expired.Clear();
        foreach (var pair in effects)
        {
            var effect = pair.Value;
            // Periodic effects fire every 50 ticks for regeneration, 25 for poison and 40 for
            // wither, halved per amplifier level. For example, poison at amplifier 1 fires every
            // 12 ticks.
            int interval = pair.Key == "regeneration" ? 50 : pair.Key == "poison" ? 25 : pair.Key == "wither" ? 40 : 0;
            if (interval != 0)
            {
                interval >>= effect.amplifier & 31;
                // The timing uses the remaining ticks, or the global effectTick for effects with
                // no end. Poison never takes health below 1.
                if (interval == 0 || (effect.ticks == -1 ? effectTick : effect.ticks) % interval == 0)
                {
                    if (pair.Key == "regeneration") Heal(1f);
                    else if (pair.Key != "poison" || Health > 1f) Damage(1f, transform.position, true, playerSource: false);
                }
            }
            DecrementEffect(effect);
            if (effect.ticks == 0)
            {
                // When an effect runs out, its hidden effect takes its place. Ids still at zero
                // are collected and removed after the loop, because the dictionary cannot change
                // during enumeration.
                if (effect.hidden != null) { var hidden = effect.hidden; effect.ticks = hidden.ticks; effect.amplifier = hidden.amplifier; effect.hidden = hidden.hidden; }
                if (effect.ticks == 0) expired.Add(pair.Key);
            }
        }
        foreach (var id in expired) ClearEffects(id);
        MaxHealth = baseMaximum + 4 * (Amplifier("health_boost") + 1);
        Health = Mathf.Min(Health, MaxHealth);
    }
    /// <summary>
    /// An effect with no end is never shorter than another.
    /// </summary>
    private static bool Shorter(Effect a, Effect b) => a.ticks != -1 && (b.ticks == -1 || a.ticks < b.ticks);
    /// <summary>
    /// A stronger new effect replaces the current one, and the current one is kept as hidden if it
    /// would outlast it. A longer effect of the same level extends the duration, and a weaker but
    /// longer one goes into the hidden chain. A weaker shorter one is dropped.
    /// </summary>
    private static void MergeEffect(Effect a, Effect b)
    {
        if (b.amplifier > a.amplifier)
        {
            if (Shorter(b, a)) a.hidden = a.Clone();
            a.amplifier = b.amplifier; a.ticks = b.ticks;
        }
        else if (Shorter(a, b))
        {
            if (b.amplifier == a.amplifier) a.ticks = b.ticks;
            else if (a.hidden == null) a.hidden = b.Clone();
            else MergeEffect(a.hidden, b);
        }
    }
    /// <summary>
    /// Hidden effects count down at the same time, so when one resumes it has only its real
    /// remaining time.
    /// </summary>
    private static void DecrementEffect(Effect e) { if (e.hidden != null) DecrementEffect(e.hidden); if (e.ticks > 0) --e.ticks; }

    /// <summary>
    /// Removes this instance from the static registry so All never lists destroyed NPCs.
    /// </summary>
    private void OnDestroy() => all.Remove(this);
}
