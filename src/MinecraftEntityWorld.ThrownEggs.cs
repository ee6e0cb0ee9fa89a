/*
 * Handles thrown eggs: a held egg stack becomes a projectile that flies, hits the nearest target,
 * may hatch chicks, and is drawn between ticks. ThrowEgg checks the player's state and slot, then
 * builds the launch velocity, and SpawnEggProjectile creates the visual and the record in eggs and
 * registers it as a command entity. TickEggs moves each egg one step per tick, tests it against
 * blocks, NPCs, the player, paintings, item frames, end crystals and fireballs, and applies the
 * closest hit. RenderEggs then places each visual between the egg's previous and current
 * positions, so TickEggs must update both. The mesh and material caches are keyed by item id and
 * shared by every egg of that kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;
using UnityEngine.AI;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    private readonly System.Collections.Generic.List<UnityEngine.Bounds> endermanSchoolFloors =
        new System.Collections.Generic.List<UnityEngine.Bounds>();
    private readonly System.Collections.Generic.List<UnityEngine.Bounds> endermanSchoolCeilings =
        new System.Collections.Generic.List<UnityEngine.Bounds>();
    private readonly System.Collections.Generic.List<SchoolMinecraft.DBox> beeExitShapes =
        new System.Collections.Generic.List<SchoolMinecraft.DBox>();
    private readonly System.Collections.Generic.List<MinecraftBossProjectile> bossProjectiles =
        new System.Collections.Generic.List<MinecraftBossProjectile>();
    private readonly System.Collections.Generic.List<SchoolMinecraft.DBox> bossShapes = new System.Collections.Generic.List<SchoolMinecraft.DBox>();
    private readonly System.Collections.Generic.List<SchoolMinecraft.DBox> bsodaPushShapes =
        new System.Collections.Generic.List<SchoolMinecraft.DBox>();
    private readonly Dictionary<UnityEngine.Vector3Int, CreakingHeart> creakingHearts = new Dictionary<UnityEngine.Vector3Int, CreakingHeart>();
    private readonly List<UnityEngine.Vector3Int> creakingHeartCells = new List<UnityEngine.Vector3Int>();
    private readonly List<Actor> actors = new List<Actor>();
    private readonly List<Arrow> arrows = new List<Arrow>();
    private readonly List<DBox> shapes = new List<DBox>();
    private RaycastHit[] sightHits = new RaycastHit[16];
    private readonly Dictionary<MinecraftPlacedBlock, int> animalEggs =
        new Dictionary<MinecraftPlacedBlock, int>();
    private readonly List<MinecraftPlacedBlock> eggScratch = new List<MinecraftPlacedBlock>();
    private readonly List<MinecraftLargeFireball> fireballs = new List<MinecraftLargeFireball>();
    private readonly List<DBox> ghastShapes = new List<DBox>();
    private readonly List<HappyDetachedNpc> happyDetachedNpcs = new List<HappyDetachedNpc>();
    private readonly List<HappyPassenger> leashDetachedPassengers = new List<HappyPassenger>();
    private readonly List<NaturalSchoolSurface> naturalSchoolSurfaces = new List<NaturalSchoolSurface>();
    private readonly List<UnityEngine.Bounds> naturalSchoolFloors = new List<UnityEngine.Bounds>();
    private readonly List<UnityEngine.Bounds> naturalSchoolCeilings = new List<UnityEngine.Bounds>();
    private readonly List<EvokerFang> evokerFangs = new List<EvokerFang>();
    private readonly List<ShulkerShot> shulkerShots = new List<ShulkerShot>();
    private readonly List<DBox> shulkerShapes = new List<DBox>();
    private readonly List<MinecraftSmallFireball> smallFireballs = new List<MinecraftSmallFireball>();
    private readonly Dictionary<MinecraftPlacedBlock, int> snifferEggTicks =
        new Dictionary<MinecraftPlacedBlock, int>();
    private readonly List<MinecraftPlacedBlock> snifferEggScratch =
        new List<MinecraftPlacedBlock>();
    private long villagePoiRefresh = -1;
    private readonly List<MinecraftPlacedBlock> villagePoiCache =
        new List<MinecraftPlacedBlock>();
    private readonly List<DBox> foxPathShapes = new List<DBox>();
    private readonly List<UnityEngine.Vector3> wildMusicPositions =
        new List<UnityEngine.Vector3>();
    private int wildMusicScan = -100;
    /// <summary>
    /// Live egg projectiles. TickEggs and RenderEggs walk this list, and only RemoveEgg, ClearEggs
    /// or TickEggs take entries out of it.
    /// </summary>
    private readonly List<EggProjectile> eggs =
        new List<EggProjectile>();
    /// <summary>
    /// Meshes and materials are cached per egg item id, so each egg kind builds its mesh once and
    /// then reuses it for every later throw.
    /// </summary>
    private readonly Dictionary<string, UnityEngine.Mesh> eggMeshes = new Dictionary<string, Mesh>();
    private readonly Dictionary<string, UnityEngine.Material> eggMaterials =
        new Dictionary<string, Material>();

    /// <summary>
    /// Returns true for any wild passive animal or a sniffer, even when nothing drops, and false
    /// for everything else. Looting counts only if a player hit the animal recently. The bonus is
    /// round(random × level), so looting 3 with a roll of 0.6 gives round(1.8) = 2 extra items.
    /// </summary>
    private bool DropWildPassiveLoot(Actor a)
    {
        if (!IsWildPassive(a.definition.id) && a.definition.id != "minecraft:sniffer")
        {
            return false;
        }
        int looting = a.health.RecentlyHitByPlayer ? inventory.Held.GetEnchantment("looting") : 0;
        int count = UnityEngine.Mathf.RoundToInt(UnityEngine.Random.value * looting);
        if (a.definition.id == "minecraft:panda")
        {
            // Pandas always drop a single bamboo, and looting does not change that.
            Drop(a, "bamboo", 1);
        }
        else if (a.definition.id == "minecraft:parrot")
        {
            // Random.Range with ints excludes the upper bound, so this gives 1 or 2 feathers
            // before the looting bonus.
            Drop(a, "feather", UnityEngine.Random.Range(1, 3) + count);
        }
        else if (a.definition.id == "minecraft:polar_bear")
        {
            // One roll in four gives salmon and the rest give cod, with the cooked form if the
            // bear is burning. The count is 0 to 2 plus the bonus.
            Drop(a, (a.health.IsBurning ? "cooked_" : "") + (UnityEngine.Random.Range(0, 4) == 0 ? "salmon" : "cod"),
                UnityEngine.Random.Range(0, 3) + count);
        }
        return true;
    }

    public System.Collections.Generic.IReadOnlyList<EggProjectile> Eggs => eggs;

    /// <summary>
    /// A nonzero first roll hatches nothing. Otherwise a nonzero second roll hatches 1, and two
    /// zero rolls hatch 4. With TickEggs' rolls of 0–7 and 0–31, that is a 1 in 8 chance of any
    /// chick and a 1 in 256 chance of four.
    /// </summary>
    public static int EggHatchCount(int firstRoll, int secondRoll) =>
        firstRoll != 0 ? 0 : secondRoll != 0 ? 1 : 4;

    /// <summary>
    /// Gravity is taken off before drag is applied. For example, a resting velocity of 0 becomes y
    /// = -0.03 × 0.99 = -0.0297 in air, or -0.024 in water.
    /// </summary>
    public static SchoolMinecraft.DVec EggTickVelocity(SchoolMinecraft.DVec velocity, bool inWater) =>
        (velocity - new SchoolMinecraft.DVec(0, 0.03, 0)) * (double)(inWater ? 0.8f : 0.99f);

    public bool ThrowEgg(int slot)
    {
        // Refuses to throw while the world is inactive, input is blocked, the player is
        // spectating, or the slot index is out of range.
        if (!active || manager.InputBlocked || manager.isSpectator ||
            slot < 0 || slot >= inventory.slots.Length) return false;
        MinecraftItemStack egg = inventory.slots[slot];
        if (egg == null || egg.IsEmpty || (egg.id != "minecraft:egg" &&
            egg.id != "minecraft:brown_egg" && egg.id != "minecraft:blue_egg")) return false;
        var camera = manager.minecraftCamera.GetComponent<MinecraftCamera>();
        Ray ray = camera.InteractionRay();
        Vector3 d = ray.direction.normalized;
        DVec look = new DVec(d.x, d.y, d.z);
        // Adds a small random spread to the look direction, made of one Triangle() sample per axis
        // scaled by 0.0172275.
        DVec charged = look + new DVec(Triangle(), Triangle(), Triangle()) * 0.0172275;
        // The egg inherits the player's motion. Vertical motion is dropped while the player is
        // grounded, so standing players throw level.
        DVec inherited = motor.Simulation?.velocity ?? default;
        if (motor.isGrounded) inherited.y = 0;
        // Spawns 0.1 block below the eye ray's origin at 1.5 times the spread direction, plus the
        // inherited velocity.
        EggProjectile projectile = SpawnEggProjectile(ray.origin - Vector3.up * .1f * motor.unitsPerBlock,
            charged * 1.5 + inherited, egg, true);
        MinecraftAudio.PlayAt("entity.egg.throw", transform.position, 0.5f,
            0.4f / (UnityEngine.Random.value * .4f + .8f));
        // Creative mode throws without using up the stack.
        if (!manager.isCreative) inventory.Remove(slot, 1);
        motor.TriggerSwing();
        return true;
    }

    public EggProjectile SpawnEggProjectile(Vector3 worldPosition, DVec velocity,
        MinecraftItemStack item, bool playerOwned = false)
    {
        // Outside Minecraft mode this throws a command exception instead of returning null.
        if (!active) throw new MinecraftCommandException("Egg projectiles are available only in Minecraft mode");
        var go = new GameObject("Minecraft thrown egg");
        go.transform.SetParent(root.transform, false);
        go.transform.position = worldPosition;
        var source = new GameObject("Source egg item").transform;
        source.SetParent(go.transform, false);
        // The sprite child sits 0.125 block up at half-block scale, so its visual centre is above
        // the tracked position.
        source.localPosition = Vector3.up * .125f * motor.unitsPerBlock;
        source.localScale = Vector3.one * .5f * motor.unitsPerBlock;
        Texture2D tex = MinecraftItemTintTextures.Texture(item) ??
            MinecraftItemRegistry.WorldSprite(item) as Texture2D;
        if (tex != null)
        {
            // The null check catches a cached mesh that Unity has since destroyed, and rebuilds
            // it.
            if (!eggMeshes.TryGetValue(item.id, out Mesh mesh) || mesh == null)
            {
                mesh = MinecraftHeldItemView.BuildMesh(tex);
                if (mesh != null) eggMeshes[item.id] = mesh;
            }
            if (mesh != null)
            {
                if (!eggMaterials.TryGetValue(item.id, out Material mat) || mat == null)
                {
                    mat = new Material(Resources.Load<Shader>("MinecraftEntity")) { name = "Thrown " + item.id };
                    eggMaterials[item.id] = mat;
                }
                // The texture is reassigned on every spawn because the cached material is shared
                // per id.
                mat.mainTexture = tex;
                source.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                source.gameObject.AddComponent<MeshRenderer>().sharedMaterial = mat;
            }
        }
        // Player-owned eggs start with leftOwner false, so they cannot hit the thrower until
        // TickEggs sees them clear the player's expanded bounds. Eggs with no owner can hit anyone
        // from the first tick.
        EggProjectile egg = new EggProjectile
        {
            visual = go,
            position = motor.ToBlocks(worldPosition),
            previousPosition = motor.ToBlocks(worldPosition),
            velocity = velocity,
            item = item.Clone(),
            playerOwned = playerOwned,
            leftOwner = !playerOwned,
        };
        // The record keeps its own one-item clone, so later changes to the inventory stack do not
        // affect it.
        egg.item.count = 1;
        eggs.Add(egg);
        // The command-entity setter writes both positions, so a teleport does not make RenderEggs
        // draw a streak from the old spot.
        MinecraftCommandEntity.Register(go, "minecraft:egg", "Egg", 0.25f,
            () => motor.ToWorld(egg.position),
            value =>
            {
                egg.position = egg.previousPosition = motor.ToBlocks(value);
                go.transform.position = value;
            },
            () => RemoveEgg(egg));
        // Tells sculk listeners about the throw at the spawn point.
        MinecraftSculk.Emit(3, worldPosition, playerOwned, false, null, true);
        return egg;
    }

    public void RemoveEgg(EggProjectile egg)
    {
        if (egg == null) return;
        eggs.Remove(egg);
        if (egg.visual != null)
        {
            // Destroy takes effect only at the end of the frame, so deactivating first hides the
            // egg at once.
            egg.visual.SetActive(false);
            UnityEngine.Object.Destroy(egg.visual);
        }
    }

    private void ClearEggs()
    {
        // Walks a copy because RemoveEgg changes eggs while the loop runs.
        foreach (EggProjectile egg in eggs.ToArray()) RemoveEgg(egg);
    }

    /// <summary>
    /// Returns how many chicks actually appeared, which can be fewer than the roll allows. Hatching
    /// stops once 256 living actors exist or no free spot fits a 0.3 by 0.4 chick body.
    /// </summary>
    public int HatchEgg(EggProjectile egg, int firstRoll, int secondRoll)
    {
        int count = EggHatchCount(firstRoll, secondRoll);
        int hatched = 0;
        for (int i = 0; i < count; i++)
        {
            if (actors.Count(a => a.health != null && !a.health.IsDead) >= 256) break;
            DVec? feet = FindResizedFeet(egg.position, Vector2.zero,
                new Vector2(.3f, .4f));
            if (!feet.HasValue) break;
            // The egg colour picks the chicken variant: blue gives cold, brown gives warm, and any
            // other egg gives temperate.
            string variant = egg.item.id == "minecraft:blue_egg" ? "cold"
                : egg.item.id == "minecraft:brown_egg" ? "warm" : "temperate";
            var go = Summon("minecraft:chicken", motor.ToWorld(feet.Value), false, variant);
            // The new actor is found by matching its health component's GameObject to the summoned
            // object.
            SetBaby(actors.First(a => a.health != null && a.health.gameObject == go), true);
            hatched++;
        }
        return hatched;
    }

    private void TickEggs()
    {
        // Runs backwards so that RemoveEgg and RemoveAt can drop entries without skipping the next
        // egg.
        for (int index = eggs.Count - 1; index >= 0; index--)
        {
            EggProjectile egg = eggs[index];
            // An egg whose visual was destroyed elsewhere is dropped without running impact
            // effects.
            if (egg.visual == null) { eggs.RemoveAt(index); continue; }
            egg.ticks++;
            // The start of the tick is saved for RenderEggs to interpolate from.
            egg.previousPosition = egg.position;
            var worldPoint = motor.ToWorld(egg.position);
            // The egg counts as wet if the fluid system finds water in a quarter-block box
            // standing on its position, or if any active water volume contains its world point.
            bool inWater = (GetComponent<MinecraftFluids>()?.TouchingWater(
                    new DBox(egg.position - new DVec(.125, 0, .125),
                             egg.position + new DVec(.125, .25, .125))) ?? false) ||
                MinecraftEnvironmentVolume.Active.Any(v => v != null &&
                    v.kind == MinecraftEnvironmentVolume.Kind.Water &&
                    v.Volume.bounds.Contains(worldPoint));
            egg.velocity = EggTickVelocity(egg.velocity, inWater);
            // This is the world-space distance for this tick. Every target test below accepts only
            // hits nearer than the current step, so the nearest candidate wins, and each later
            // kind clears the flags set by earlier ones.
            var frame = motor.ToWorld(egg.velocity);
            float step = frame.magnitude;
            var ray = new Ray(worldPoint, frame.normalized);
            bool hit = false;
            MinecraftNpcHealth hitHealth = null;
            bool hitPlayer = false;
            var blockHit = default(RaycastHit);
            if (MinecraftLargeFireball.RaycastSolid(motor, ray, step, out blockHit))
            { step = blockHit.distance; hit = true; }
            // The hit margin grows from nothing at tick 3 to a 0.6 block cap from tick 9 on ((9 −
            // 3) / 20 = 0.3, doubled), so new eggs squeeze past targets near the thrower.
            float eggMargin = Mathf.Clamp((egg.ticks - 3) / 20f, 0, .3f) * 2 * motor.unitsPerBlock;
            foreach (MinecraftNpcHealth health in MinecraftNpcHealth.All)
            {
                if (health == null || !health.IsAvailable || health.IsDead) continue;
                var bounds = health.BodyBounds; bounds.Expand(eggMargin);
                if (bounds.IntersectRay(ray, out float distance) && distance <= step)
                { step = distance; hitHealth = health; hit = true; }
            }
            var playerBounds = PlayerBounds();
            var no = playerBounds; no.Expand(.6f * motor.unitsPerBlock);
            // Once the egg is more than 0.6 block outside the player's bounds, it can hit the
            // player from then on.
            if (!no.Contains(worldPoint)) egg.leftOwner = true;
            // Spectators, creative players and dead players are never hit.
            if (egg.leftOwner && !manager.isSpectator && !manager.isCreative &&
                !stats.IsDead)
            {
                playerBounds.Expand(eggMargin);
                if (playerBounds.IntersectRay(ray, out float distance) && distance <= step)
                { step = distance; hitPlayer = true; hitHealth = null; hit = true; }
            }
            var paintings = GetComponent<MinecraftPaintings>();
            float paintingDistance = step;
            var paintingHit = paintings?.FindProjectileTarget(ray, step,
                out paintingDistance);
            if (paintingHit != null)
            { step = paintingDistance; hitHealth = null; hitPlayer = false; hit = true; }
            var frames = GetComponent<MinecraftItemFrames>();
            float frameDistance = step;
            var frameHit = frames?.FindProjectileTarget(ray, step, out frameDistance);
            if (frameHit != null)
            {
                step = frameDistance; paintingHit = null;
                hitHealth = null; hitPlayer = false; hit = true;
            }
            var crystals = GetComponent<MinecraftEndCrystals>();
            float crystalDistance = step;
            var crystalHit = crystals?.FindProjectileTarget(ray, step,
                out crystalDistance);
            if (crystalHit != null)
            {
                step = crystalDistance; frameHit = null; paintingHit = null;
                hitHealth = null; hitPlayer = false; hit = true;
            }
            // A player-owned egg deflects fireballs along the player's current look direction,
            // while any other egg uses its own flight direction.
            Vector3 deflectDirection = egg.playerOwned && manager.minecraftCamera != null
                ? manager.minecraftCamera.GetComponent<MinecraftCamera>()
                    .InteractionRay().direction
                : ray.direction;
            if (TryDeflectFireballByProjectile(ray, step, deflectDirection,
                egg.playerOwned, null, out float deflectDistance))
            {
                step = deflectDistance; hitHealth = null; hitPlayer = false;
                paintingHit = null; frameHit = null; crystalHit = null;
                // Clearing blockHit stops a deflection from also counting as a block impact
                // further down.
                hit = true; blockHit = default(RaycastHit);
            }
            // Moves only part of this tick's velocity when something was hit. For example, a
            // 2-unit frame hit at 0.5 units gives ratio 0.25. A motionless egg uses 1.
            float ratio = frame.magnitude > 0 ? step / frame.magnitude : 1;
            egg.position += egg.velocity * ratio;
            egg.visual.transform.position = motor.ToWorld(egg.position);
            // A breeze reverses and halves the egg's velocity but does not destroy it.
            // lastDeflectedBy makes sure the same breeze deflects a given egg only once.
            if (hit && hitHealth != null && hitHealth.EntityId == "minecraft:breeze")
            {
                if (egg.lastDeflectedBy != hitHealth)
                {
                    egg.lastDeflectedBy = hitHealth;
                    egg.velocity *= -.5;
                    MinecraftAudio.PlayAt("entity.breeze.deflect",
                        egg.visual.transform.position, 1f, 1f);
                }
            }
            else if (hit)
            {
                MinecraftSculk.Emit(2, motor.ToWorld(egg.position), egg.playerOwned,
                    false, null, true);
                // Only one target type takes the impact, in the order crystal, frame, painting,
                // NPC, player, then block. Creative player-owned hits pass the creative flag
                // along.
                if (crystalHit != null)
                    crystals.DamageCrystal(crystalHit, false, null, egg.playerOwned,
                        egg.playerOwned && manager.isCreative);
                else if (frameHit != null)
                    frames.DamageFrame(frameHit, egg.playerOwned && manager.isCreative, false);
                else if (paintingHit != null)
                    paintings.DamagePainting(paintingHit, egg.playerOwned && manager.isCreative, false);
                else if (hitHealth != null)
                {
                    // Eggs deal zero damage. The combat system hears of the attack only when the
                    // hit registers and the player threw the egg.
                    if (hitHealth.DamageByType(0, worldPoint, "minecraft:thrown",
                        egg.playerOwned) && egg.playerOwned)
                        GetComponent<MinecraftCombat>()?.NotifyPlayerAttack(hitHealth);
                }
                else if (hitPlayer)
                {
                    // The thrower's name is recorded before the damage so that a resulting death
                    // message can credit it.
                    MinecraftDeathMessageContext.Record("minecraft:thrown",
                        egg.playerOwned ? MinecraftChatSystem.Instance?.playerName : null,
                        "Egg");
                    stats.DamageByType(0, "minecraft:thrown", worldPoint);
                }
                else if (blockHit.collider)
                {
                    GetComponent<MinecraftDecorations>()?.ProjectileHit(
                        blockHit.collider.GetComponentInParent<MinecraftPlacedBlock>(),
                        blockHit.point, blockHit.normal);
                    GetComponent<MinecraftContainers>()?.PotProjectileHit(
                        blockHit.collider.GetComponentInParent<MinecraftPlacedBlock>(),
                        false, "minecraft:egg", egg.item, egg.playerOwned);
                }
                // The second roll only matters when the first is 0, so a fixed 1 fills it
                // otherwise. Every impact, whatever it hit, rolls for hatching.
                int first = UnityEngine.Random.Range(0, 8);
                HatchEgg(egg, first, first == 0 ? UnityEngine.Random.Range(0, 32) : 1);
                SpawnEggParticles(egg);
                RemoveEgg(egg);
            }
            else if (egg.position.y < -128) RemoveEgg(egg);
        }
    }

    private void SpawnEggParticles(EggProjectile egg)
    {
        MinecraftThrowableParticles.ItemBreak(motor.ToWorld(egg.position), egg.item);
    }

    private void RenderEggs()
    {
        // Does nothing when there is no camera to face.
        if (!active || manager == null || manager.minecraftCamera == null) return;
        Transform camera = manager.minecraftCamera.transform;
        foreach (EggProjectile egg in eggs)
            if (egg.visual != null)
            {
                // RenderAlpha blends between the last two tick positions so motion looks smooth
                // between physics ticks.
                egg.visual.transform.position = UnityEngine.Vector3.Lerp(
                    motor.ToWorld(egg.previousPosition), motor.ToWorld(egg.position),
                    motor.RenderAlpha);
                // Copying the camera rotation keeps the flat sprite facing the viewer.
                egg.visual.transform.rotation = camera.rotation;
            }
    }
}
