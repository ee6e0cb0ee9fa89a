/*
 * Draws the player's main-hand and off-hand items as posed 3D meshes under a projection object
 * parented to the Minecraft camera. They are drawn only in Minecraft mode, in first person, and
 * when not spectating. LateUpdate runs TickEquipment once per elapsed simulation tick to advance a
 * per-slot lower-and-raise state. It then chooses a model and a texture or block geometry for each
 * slot's visible stack, and copies a fresh mesh only when that choice's key changes. Every frame,
 * SourcePose builds the hand pose, the item's display transform is appended, the matrix is flipped
 * into left-handed space, and the result is baked into the copied mesh's vertices and normals on
 * the CPU. Flat item meshes are cached per texture and, with the copies and the materials,
 * destroyed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;

/// <summary>
/// Runtime 3D held-item renderer following Minecraft's first-person
/// ItemInHandRenderer pose art. Each right-handed source pose is converted
/// into Unity's left-handed player camera space before the vertices are posed.
/// </summary>
[DefaultExecutionOrder(300)] // after the camera, FNAF tablet, and first-person arm view
public class MinecraftHeldItemView : MonoBehaviour
{
    /// <summary>
    /// Slot objects. Index 0 is the main hand and 1 the off hand; every two-element array below
    /// uses the same indexing.
    /// </summary>
    private readonly Transform[] objects = new Transform[2];
    /// <summary>
    /// One held-item material per slot, created in Initialize and used for flat, shield and trident
    /// items; block items use their geometry's own materials instead.
    /// </summary>
    private readonly Material[] materials = new Material[2];
    /// <summary>
    /// Key of the model and block visuals currently built into each slot. It starts null, so the
    /// first visible frame always builds a mesh.
    /// </summary>
    private readonly string[] shown = new string[2];

    /// <summary>Per-slot stack actually rendered (MC ItemInHandRenderer.mainHandItem/
    /// offhandItem): during the change-item lower-and-raise the render is NOT the
    /// current hotbar/offhand stack, so it is parked here until the hand is back down.</summary>
    private readonly MinecraftItemStack[] visibleItems =
        { new MinecraftItemStack(), new MinecraftItemStack() };
    /// <summary>Per-slot readiness 0..1: 0 = fully lowered (new item displayed),
    /// 1 = raised to rest. It moves by at most 0.4 per tick.</summary>
    private readonly float[] height = new float[2], oldHeight = new float[2];
    /// <summary>
    /// Generated flat-item meshes keyed by texture and shared by both slots; block, shield and
    /// trident meshes are never stored here.
    /// </summary>
    private readonly Dictionary<Texture, Mesh> meshes = new Dictionary<Texture, Mesh>();
    /// <summary>
    /// Per-slot copies whose vertices are overwritten every frame; this component creates and
    /// destroys them.
    /// </summary>
    private readonly Mesh[] posedMeshes = new Mesh[2];
    /// <summary>
    /// Unposed vertex data captured when a slot's mesh changes; posing always starts from these, so
    /// transforms never accumulate.
    /// </summary>
    private readonly Vector3[][] sourceVertices = new Vector3[2][], sourceNormals = new Vector3[2][];
    /// <summary>
    /// Output buffers sized to the vertex count and reused each frame rather than reallocated.
    /// </summary>
    private readonly Vector3[][] posedVertices = new Vector3[2][], posedNormals = new Vector3[2][];
    /// <summary>
    /// Last full posing matrix per hand, updated only on frames where that hand's item is drawn.
    /// </summary>
    public Matrix4x4 MainHandMatrix { get; private set; }
    public Matrix4x4 OffHandMatrix { get; private set; }
    private MinecraftIntegrationManager manager;
    private MinecraftInventory inventory;
    private MinecraftPlayerController motor;
    private MinecraftCombat combat;
    private MinecraftItemUse use;
    private Transform projection;
    /// <summary>
    /// itemSwapTicks counts ticks since the main-hand item id last changed and drives the main
    /// hand's cooldown raise.
    /// </summary>
    private int lastTick = -1, itemSwapTicks;
    private string lastMainId;
    /// <summary>
    /// False while out of Minecraft mode; the first active frame afterwards resets all equip state.
    /// </summary>
    private bool wasActive;
    private static bool missingTextureReported;

    /// <summary>
    /// Runs at subsystem registration, before scenes load, so the once-per-session mesh error can
    /// be logged again in a new play session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetMeshDiagnostics()
    {
        missingTextureReported = false;
    }

    /// <summary>
    /// Caches sibling components. combat and use are optional, and every use of them is
    /// null-checked.
    /// </summary>
    private void Start()
    {
        manager = GetComponent<MinecraftIntegrationManager>();
        inventory = GetComponent<MinecraftInventory>();
        motor = GetComponent<MinecraftPlayerController>();
        combat = GetComponent<MinecraftCombat>();
        use = GetComponent<MinecraftItemUse>();
    }

    private void Initialize()
    {
        // Returns at once when already built or when the manager has no camera yet, so LateUpdate
        // can call this every frame.
        if (projection != null || manager.minecraftCamera == null) return;
        projection = new GameObject("HeldItemProjection").transform;
        // Parented with an identity local transform so that the field-of-view scale set later acts
        // in camera space.
        projection.SetParent(manager.minecraftCamera.transform, false);
        for (int side = 0; side < 2; side++)
        {
            GameObject go = new GameObject(side == 0 ? "MainHandItem" : "OffhandItem",
                typeof(MeshFilter), typeof(MeshRenderer));
            objects[side] = go.transform;
            objects[side].SetParent(projection, false);
            // Each slot gets its own material so the two hands can show different textures at the
            // same time.
            materials[side] = new Material(Resources.Load<Shader>("MinecraftHeldItem"));
            go.GetComponent<MeshRenderer>().sharedMaterial = materials[side];
        }
        // The null-conditional skips registration when Ensure returns null.
        MinecraftFirstPersonRenderer.Ensure(manager.minecraftCamera.GetComponent<MinecraftCamera>())?.Register(projection);
    }

    /// <summary>
    /// One simulation tick of equipment transition state, matching MC
    /// ItemInHandRenderer.tick(): while a hand's displayed stack differs from the
    /// current one, its height drops toward 0 at +-0.4/tick and only once it is
    /// below 0.1 does the render stack switch and the hand rise again. Because the
    /// old stack stays visible and only moves down, the switch is smooth.
    /// </summary>
    private void TickEquipment()
    {
        // Counts up every tick and restarts at 0 when the main-hand id changes, which restarts the
        // cooldown raise below.
        itemSwapTicks++;
        if (lastMainId != inventory.Held.id)
        {
            lastMainId = inventory.Held.id;
            itemSwapTicks = 0;
        }
        for (int side = 0; side < 2; side++)
        {
            // Keeps the previous tick's height so LateUpdate can interpolate between ticks with
            // renderAlpha.
            oldHeight[side] = height[side];
            MinecraftItemStack input = side == 0 ? inventory.Held : inventory.Offhand;
            if (MatchesIgnoringDamage(visibleItems[side], input))
            {
                // Adopting the inventory's own object keeps the visible stack reference-equal to
                // the slot, which the use-animation check in LateUpdate requires.
                visibleItems[side] = input; // ItemStack.matches ignores damage but updates the object
            }
            // The old stack stays visible until the hand is lowered, then the
            // newly selected stack is committed and raised.
            float attack = combat != null ? combat.AttackSpeed : 4f;
            // With the default attack speed of 4, itemSwapTicks 0 gives 0.2 (cubed 0.008), and
            // itemSwapTicks 4 gives 1, so the main hand is fully raised five ticks after a swap.
            float cooldownRaise = Mathf.Clamp01((itemSwapTicks + 1) * attack / 20f);
            // A mismatched stack aims for 0 (lowered); a matching off hand aims for 1, and a
            // matching main hand follows the cubed cooldown.
            float targetHeight = visibleItems[side] != input ? 0f
                : side == 0 ? cooldownRaise * cooldownRaise * cooldownRaise : 1f;
            // Starting from 1 with target 0, heights go 0.6, 0.2, 0, so the new stack is committed
            // on the third tick.
            height[side] += Mathf.Clamp(targetHeight - height[side], -0.4f, 0.4f);
            // Once committed, the stacks match, so from the next tick the target becomes the raise
            // value.
            if (height[side] < 0.1f) visibleItems[side] = input;
        }
    }

    // Equality that tolerates durability changes (MC ItemStack.matches ignores damage).
    private static bool MatchesIgnoringDamage(MinecraftItemStack a, MinecraftItemStack b)
    {
        // && binds tighter than ||, so this is a reference match or two empty stacks.
        if (ReferenceEquals(a, b) || a.IsEmpty && b.IsEmpty) return true;
        // Cheap rejection on id and count before any cloning.
        if (a.id != b.id || a.count != b.count) return false;
        // Repairs and use-damage must not trigger the item-change animation;
        // every other component difference still does.
        MinecraftItemStack left = a.Clone(), right = b.Clone();
        // Damage is cleared on copies, both the field and the component entry, so the inventory
        // stacks are untouched and only the remaining data decides CanStackWith.
        left.damage = right.damage = 0;
        left.components.Remove("minecraft:damage"); right.components.Remove("minecraft:damage");
        return left.CanStackWith(right);
    }

    /// <summary>
    /// Decides whether a slot's hand renders at all. Slot 40 is the off-hand slot, as in
    /// LateUpdate.
    /// </summary>
    private bool RenderHand(int side)
    {
        bool beginningBow = combat != null && combat.IsUsing;
        // The slot comes from combat use first, then from consumption, and is -1 when nothing is
        // in use.
        int usingSlot = beginningBow ? combat.UsingSlot : use != null && use.IsConsuming ? use.UsingSlot : -1;
        if (beginningBow && (combat.UsingKind == "bow" || combat.UsingKind == "crossbow"))
        {
            // While pulling a bow or crossbow only the using hand renders.
            return side == (usingSlot == 40 ? 1 : 0);
        }
        // A charged crossbow in the main hand hides the off-hand while nothing is
        // being used; a charged off-hand crossbow hides it while another slot is used.
        bool mainCrossbow = inventory.Held.Definition != null && inventory.Held.Definition.crossbow
            && inventory.Held.components.ContainsKey("minecraft:charged_projectiles");
        bool offhandCrossbow = inventory.Offhand.Definition != null && inventory.Offhand.Definition.crossbow
            && inventory.Offhand.components.ContainsKey("minecraft:charged_projectiles");
        if (side == 0)
        {
            // Outside a bow or crossbow pull, the main hand always renders.
            return true;
        }
        // For example, eating from hotbar slot 3 while the off hand holds a charged crossbow hides
        // the off hand.
        return !(usingSlot < 0 && mainCrossbow)
            && !(usingSlot >= 0 && usingSlot != 40 && offhandCrossbow);
    }

    /// <summary>
    /// Maps a stack and its current use to a model id, or null when the stack has no definition.
    /// </summary>
    public static string ModelFor(MinecraftItemStack stack, string usingKind, float timeHeld = 0)
    {
        MinecraftItemDefinition definition = stack.Definition;
        if (definition == null) return null;
        if (stack.id == "minecraft:goat_horn")
        {
            return usingKind == "toot_horn" ? "item/tooting_goat_horn" : "item/goat_horn";
        }
        if (definition.shield)
        {
            return usingKind == "shield" ? "item/shield_blocking" : "item/shield";
        }
        if (definition.trident)
        {
            return usingKind == "trident" ? "item/trident_throwing" : "item/trident_in_hand";
        }
        if (definition.bow && usingKind == "bow")
        {
            // The bow pull is ticks divided by 20: frame 0 below 13 ticks, frame 1 from 13, frame
            // 2 from 18.
            float pull = timeHeld * 0.05f;
            int frame = pull >= 0.9f ? 2 : pull >= 0.65f ? 1 : 0;
            return "item/bow_pulling_" + frame;
        }
        if (definition.crossbow)
        {
            // A loaded crossbow shows its loaded model whether or not it is being used.
            if (stack.components.TryGetValue("minecraft:charged_projectiles", out string charged))
            {
                return charged.Contains("firework") ? "item/crossbow_firework" : "item/crossbow_arrow";
            }
            if (usingKind == "crossbow")
            {
                // Charge time is 25 ticks minus 5 per Quick Charge level, at least 1. At level 2
                // the duration is 15, so frame 1 starts at about 8.7 ticks and frame 2 at 15.
                int duration = Mathf.Max(1, 25 - 5 * stack.GetEnchantment("quick_charge"));
                float pull = timeHeld / duration;
                int frame = pull >= 1f ? 2 : pull >= 0.58f ? 1 : 0;
                return "item/crossbow_pulling_" + frame;
            }
            return "item/crossbow";
        }
        // Items without a model id fall back to the generic generated model.
        return definition.modelId ?? "item/generated";
    }

    private void LateUpdate()
    {
        if (manager == null || inventory == null) return;
        // Leaving Minecraft mode hides the hands and clears wasActive, so re-entry resets the
        // equip state.
        if (!manager.isMinecraftMode)
        {
            wasActive = false;
            if (projection != null)
            {
                projection.gameObject.SetActive(false);
            }
            return;
        }
        Initialize();
        // Still null when the camera is not ready; nothing is drawn until it is.
        if (projection == null) return;
        // A missing simulation reads as tick 0.
        int tick = motor.Simulation != null ? motor.Simulation.ticks : 0;
        if (!wasActive)
        {
            wasActive = true;
            lastTick = tick - 1; // resync across DisplayBlock/↻ scene reloads — no catch-up burst
            itemSwapTicks = 0;
            lastMainId = null;
            // Both slots start lowered with an empty visible stack. The first tick then commits
            // the held stacks immediately and raises them.
            for (int side = 0; side < 2; side++)
            { height[side] = oldHeight[side] = 0; visibleItems[side] = new MinecraftItemStack(); }
        }
        // A tick counter that moved backwards gives 0 ticks, and a large gap is capped at 100
        // ticks of catch-up.
        int ticks = Mathf.Clamp(tick - lastTick, 0, 100);
        lastTick = tick;
        // Equipment ticks advance even while the hands are hidden, so re-entering
        // first-person continues a swap instead of snapping.
        for (int i = 0; i < ticks; i++) TickEquipment();
        var mc = manager.minecraftCamera.GetComponent<MinecraftCamera>();
        bool visible = mc.currentPerspective == MinecraftCamera.CameraPerspective.FirstPerson
            && !manager.isSpectator;
        // Toggling the projection hides or shows both hands together.
        projection.gameObject.SetActive(visible);
        if (!visible) return;

        // Scale the projection so the hands keep their size relative to the default field of view.
        float normalFov = 0.61086524f;
        // normalFov is 35 degrees in radians, half of a 70-degree view, and tan of it is about
        // 0.70. A 90-degree camera gives tan 45 = 1, so the scale is about 1.43.
        float localScale = Mathf.Tan(manager.minecraftCamera.fieldOfView * Mathf.Deg2Rad / 2)
            / Mathf.Tan(normalFov);
        // Only x and y scale; depth stays unchanged.
        projection.localScale = new Vector3(localScale, localScale, 1);
        // Fraction of the way to the next tick, used to interpolate height and use time.
        float renderAlpha = motor.RenderAlpha;
        for (int side = 0; side < 2; side++)
        {
            MinecraftItemStack stack = visibleItems[side];
            MinecraftItemDefinition definition = stack.Definition;
            bool hand = RenderHand(side);
            bool using3Dbow = false;
            string usingKind = null;
            float timeHeld = 0;
            int animationDuration = 32;
            // The main hand matches the selected hotbar index and the off hand matches slot 40.
            int expectedSlot = side == 0 ? inventory.selected : 40;
            // The reference check stops a stack that is still lowering from playing the use
            // animation of the newly selected stack in that slot.
            if (combat != null && combat.IsUsing && combat.UsingSlot == expectedSlot
                && ReferenceEquals(stack, inventory.GetSlot(expectedSlot)))
            {
                // Adding renderAlpha - 1 to the integer tick count gives a smooth, fractional use
                // time.
                usingKind = combat.UsingKind; timeHeld = combat.UseTicks + renderAlpha - 1; using3Dbow = true;
            }
            else if (use != null && use.IsConsuming && use.UsingSlot == expectedSlot
                && ReferenceEquals(stack, inventory.GetSlot(expectedSlot)))
            {
                usingKind = use.UsingKind ?? "eat";
                timeHeld = use.UseTicks + renderAlpha - 1;
                // Consumables supply their own duration instead of the default 32 ticks.
                animationDuration = use.UseDurationTicks;
                using3Dbow = true;
            }
            string model = stack.IsEmpty ? null : ModelFor(stack, usingKind, timeHeld);
            // A non-null geometry means the item renders with block-model geometry rather than a
            // flat sprite.
            MinecraftBlockModels.Geometry geometry = MinecraftBlockItemVisuals.Geometry(stack);
            bool block = geometry != null;
            // Blocks and empty stacks need no texture. Otherwise it is the shield texture, the
            // trident texture, or the first non-null of the tinted, model and world-sprite
            // textures.
            Texture2D tex = stack.IsEmpty || block ? null
                : definition != null && definition.shield ? MinecraftItemTintTextures.ShieldTexture(stack)
                : definition != null && definition.trident ? MinecraftSpecialItemModels.TridentTexture
                : MinecraftItemTintTextures.Texture(stack, model) ?? MinecraftItemModels.Texture(model) ?? MinecraftItemRegistry.WorldSprite(stack) as Texture2D;
            // A slot draws only when its hand renders, it holds something, and there is geometry
            // or a texture to draw.
            bool visibleItem = hand && !stack.IsEmpty && (block || tex != null);
            objects[side].gameObject.SetActive(visibleItem);
            if (side == 0)
            {
                // A visible main-hand item replaces the empty first-person arm.
                Transform arm = manager.minecraftCamera.transform.Find("HandProjection/FirstPersonHand");
                // The arm shows only for a rendered hand without an item, and not while the player
                // is invisible.
                if (arm != null) arm.gameObject.SetActive(
                    hand && !visibleItem && !GetComponent<MinecraftPlayerEffects>().Has("invisibility"));
            }
            if (visibleItem)
            {
                // A change in either the model or the block visuals triggers a rebuild below.
                string key = model + ":" + MinecraftBlockItemVisuals.Key(stack);
                if (shown[side] != key)
                {
                    // Shields and tridents use fixed special meshes; blocking only
                    // swaps the display transform and texture.
                    Mesh mesh;
                    if (block) mesh = geometry.mesh;
                    else if (definition != null && definition.shield) mesh = MinecraftSpecialItemModels.ShieldMesh;
                    else if (definition != null && definition.trident) mesh = MinecraftSpecialItemModels.TridentMesh;
                    else if (!meshes.TryGetValue(tex, out mesh))
                    {
                        mesh = BuildMesh(tex);
                        meshes[tex] = mesh;
                    }
                    // The previous copy belongs only to this slot, so it is destroyed before being
                    // replaced.
                    if (posedMeshes[side] != null) Destroy(posedMeshes[side]);
                    // Posing writes into this copy, so the cached or shared source mesh is never
                    // modified.
                    posedMeshes[side] = Instantiate(mesh);
                    posedMeshes[side].name = "Minecraft posed item";
                    posedMeshes[side].MarkDynamic();
                    // Block poses carry one z-mirror with no cancelling second mirror, so the
                    // matrix flips facing. Swapping two indices per triangle restores the outward
                    // winding.
                    if (block)
                        for (int subMesh = 0; subMesh < posedMeshes[side].subMeshCount; subMesh++)
                        {
                            // Block meshes get their winding reversed for the hand pose.
                            int[] indices = posedMeshes[side].GetTriangles(subMesh);
                            for (int triangle = 0; triangle < indices.Length; triangle += 3)
                            {
                                int swap = indices[triangle + 1];
                                indices[triangle + 1] = indices[triangle + 2];
                                indices[triangle + 2] = swap;
                            }
                            posedMeshes[side].SetTriangles(indices, subMesh);
                        }
                    // Captured from the unposed source, not from the copy, so the winding swap
                    // above does not affect them.
                    sourceVertices[side] = mesh.vertices;
                    sourceNormals[side] = mesh.normals;
                    posedVertices[side] = new Vector3[mesh.vertexCount];
                    posedNormals[side] = new Vector3[mesh.vertexCount];
                    objects[side].GetComponent<MeshFilter>().sharedMesh = posedMeshes[side];
                    // Block geometry brings its own materials; other items use this slot's
                    // material, whose texture is set just below.
                    objects[side].GetComponent<MeshRenderer>().sharedMaterials = block ? geometry.materials
                        : new[] { materials[side] };
                    if (!block)
                    {
                        materials[side].mainTexture = tex;
                    }
                    shown[side] = key;
                }
                // Height 1 gives equip 0 (rest) and height 0 gives equip 1, which SourcePose turns
                // into a 0.6 drop; swapAnimationScale scales that drop per item.
                float equip = (definition != null ? definition.swapAnimationScale : 1) * (1f - Mathf.Lerp(oldHeight[side], height[side], renderAlpha));
                // Only the main hand follows the swing.
                float attack = side == 0 ? motor.swingProgress : 0;
                // A use kind reaches the pose only when the use was matched to this very stack
                // above.
                Matrix4x4 source = SourcePose(stack, side == 1, equip, attack, using3Dbow ? usingKind : null, timeHeld, animationDuration);
                // Appended after the hand pose, so the display transform applies to the vertices
                // first.
                source *= block ? MinecraftBlockModels.GetHandTransform(stack.id, side == 1, true)
                    : MinecraftItemModels.DisplayTransform(model, side == 1, true);
                if (block || definition != null && (definition.shield || definition.trident))
                    source *= T(-.5f, -.5f, -.5f); // cube items are centred from -.5..+.5
                // The right-to-left-handed conversion goes between the camera's
                // first-person motion and the source pose.
                Matrix4x4 righthanded = mc.FirstPersonMotion
                    * Matrix4x4.Scale(new Vector3(1, 1, -1)) * source
                    // Flat sprite meshes are mirrored back; block meshes are not.
                    * (block ? Matrix4x4.identity : Matrix4x4.Scale(new Vector3(1, 1, -1)));
                // The stored matrix is the full right-handed-to-camera posing, including both
                // mirrors for flat items.
                if (side == 0) MainHandMatrix = righthanded; else OffHandMatrix = righthanded;
                // Normals need the inverse transpose because the matrix contains mirrors and
                // non-uniform scale; each result is renormalized.
                Matrix4x4 normal = righthanded.inverse.transpose;
                for (int i = 0; i < sourceVertices[side].Length; i++)
                {
                    posedVertices[side][i] = righthanded.MultiplyPoint3x4(sourceVertices[side][i]);
                    posedNormals[side][i] = normal.MultiplyVector(sourceNormals[side][i]).normalized;
                }
                // RecalculateBounds keeps culling in step with the posed position.
                posedMeshes[side].vertices = posedVertices[side];
                posedMeshes[side].normals = posedNormals[side];
                posedMeshes[side].RecalculateBounds();
            }
        }
    }

    /// <summary>
    /// Source first-person pose, after ItemInHandRenderer.renderArmWithItem:
    /// equip translate to (sign*.56,-.52-equip*.6,-.72), then the eat/drink,
    /// spear, bow/crossbow/trident usage pose, or the attack swing.
    /// </summary>
    public static Matrix4x4 SourcePose(MinecraftItemStack stack, bool left, float equip, float attack, string usingKind, float timeHeld, int duration = 32)
    {
        // Mirrors every x offset and the y and z rotations for the left hand.
        int sign = left ? -1 : 1;
        MinecraftItemDefinition definition = stack.Definition;
        // Equip 1 lowers the rest position from y -0.52 to -1.12.
        Matrix4x4 rest = T(sign * .56f, -.52f - equip * .6f, -.72f);
        if (usingKind == "eat")
        {
            // MC ItemInHandRenderer.applyEatTransform
            float remaining = duration - timeHeld;
            // duration01 runs from 1 at the start of use to 0 at the end.
            float duration01 = remaining / Mathf.Max(1, duration);
            // Raising it to the 27th power makes the hand move in fast: at duration01 0.9 it is
            // about 0.058, so eatTimer is already about 0.94.
            float eatTimer = 1f - Mathf.Pow(duration01, 27f);
            // After the first 20% of the use, the hand bobs by |cos| of remaining·π/4, which
            // repeats every 4 ticks with an amplitude of 0.1.
            bool crunching = duration01 < .8f;
            return (crunching ? T(0, Mathf.Abs(MinecraftPhysics.Cos(remaining / 4 * Mathf.PI) * .1f), 0) : Matrix4x4.identity)
                * T(sign * eatTimer * .6f, -eatTimer * .5f, 0) * R(sign * eatTimer * 90, Vector3.up)
                * R(eatTimer * 10, Vector3.right) * R(sign * eatTimer * 30, Vector3.forward) * rest;
        }
        if (usingKind == "spear")
        {
            // The spear use pose starts from the rest position without the equip drop.
            return T(sign * .56f, -.52f, -.72f) * SpearUse(stack, timeHeld, sign);
        }
        // Each of the three kinds uses its own fixed offset and angles, followed by a shared pull
        // stretch.
        if (usingKind == "bow" || usingKind == "crossbow" || usingKind == "trident")
        {
            bool xbow = usingKind == "crossbow";
            bool trident = usingKind == "trident";
            Matrix4x4 pose = rest * T(sign * (trident ? -.5f : xbow ? -.4785682f : -.2785682f), trident ? .7f : xbow ? -.094387f : .18344387f, trident ? .1f : xbow ? .05731531f : .15731531f)
                * R(trident ? -55 : xbow ? -11.935f : -13.935f, Vector3.right)
                * R(sign * (xbow ? 65.3f : 35.3f), Vector3.up) * R(sign * -9.785f, Vector3.forward);
            // Trident charge uses a fixed 10-tick divisor; only the crossbow
            // applies Quick Charge.
            float pull = timeHeld / (trident ? 10 : xbow ? Mathf.Max(1, 25 - 5 * stack.GetEnchantment("quick_charge")) : 20);
            // Bow easing: 10 ticks gives 0.5, then (0.25 + 1) / 3 ≈ 0.42; 20 ticks gives exactly
            // 1.
            if (!trident && !xbow) pull = (pull * pull + pull * 2) / 3f;
            pull = Mathf.Min(1, pull);
            // Shake only once the pull exceeds 0.1.
            if (pull > 0.1f) pose *= T(0, MinecraftPhysics.Sin((timeHeld - 0.1f) * 1.3f) * (pull - 0.1f) * .004f, 0);
            // A full pull moves the item 0.2 or 0.04 forward and stretches its depth by 20%.
            return pose * T(0, 0, pull * (trident ? .2f : .04f))
                * Matrix4x4.Scale(new Vector3(1, 1, 1 + pull * .2f)) * R(-sign * 45, Vector3.up);
        }
        // Any other use kind keeps the plain rest pose with no swing.
        if (usingKind != null) return rest;
        // Spear items use their own attack keyframes, and all other items use the standard swing.
        Matrix4x4 attackPose = definition != null && definition.spear ? SpearAttack(attack, sign) : Swing(attack, sign);
        rest *= attackPose;
        // Applied only to the main hand while it is not swinging.
        if (definition != null && definition.crossbow && stack.components.ContainsKey(
            "minecraft:charged_projectiles") && attack < 0.001f && !left)
        {
            // A charged crossbow in the main hand is held turned inward.
            rest *= T(-sign * 0.641864f, 0, 0) * R(sign * 10, Vector3.up);
        }
        return rest;
    }

    // Vanilla smooth item swing tri-phase. `attack` is swingProgress in 0..1.
    private static Matrix4x4 Swing(float attack, int sign)
    {
        // At attack 0 every sine is 0 and the two 45-degree y rotations cancel, giving identity;
        // at attack 1 the sines reach π or 2π, so the pose returns to identity.
        float sx = MinecraftPhysics.Sin(Mathf.Sqrt(attack) * Mathf.PI);
        float sz = MinecraftPhysics.Sin(attack * attack * Mathf.PI);
        return T(-sign * .4f * sx, .2f * MinecraftPhysics.Sin(Mathf.Sqrt(attack) * Mathf.PI * 2),
            -.2f * MinecraftPhysics.Sin(attack * Mathf.PI))
            * R(sign * (45 - 20 * sz), Vector3.up) * R(sign * -20 * sx, Vector3.forward) * R(-80 * sx, Vector3.right)
            * R(sign * -45, Vector3.up);
    }

    // Spear attack keyframes, already converted from the source's right-handed
    // space to a left-handed Unity player camera. `attack` is swingProgress in 0..1.
    private static float Progress(float value, float min, float max) => Mathf.Clamp01((value - min) / (max - min));
    /// <summary>
    /// Sine ease: 0 gives 0, 0.5 gives 0.5, 1 gives 1.
    /// </summary>
    private static float InOutSine(float x) => -(MinecraftPhysics.Cos(Mathf.PI * x) - 1) / 2;
    /// <summary>
    /// Overshoots before settling, for example x = 0.7 gives about 1.08, while x = 0 gives 0 and x
    /// = 1 gives 1.
    /// </summary>
    private static float OutBack(float x) { const float c = 1.70158f; float y = x - 1; return 1 + (c + 1) * y * y * y + c * y * y; }
    private static float InOutExpo(float x)
    {
        // Exact endpoints, because the formula would give 2^-10 / 2 ≈ 0.0005 at 0.
        if (x == 0 || x == 1) return x;
        return x < .5f ? (float)Math.Pow(2, 20 * x - 10) / 2 : (2 - (float)Math.Pow(2, -20 * x + 10)) / 2;
    }
    private static float InOutBack(float x)
    {
        // The larger c2 lets the curve dip below 0 near the start and exceed 1 near the end.
        const float c1 = 1.70158f, c2 = c1 * 1.525f;
        if (x < .5f) return 2 * x * x * ((c2 + 1) * 2 * x - c2);
        float y = 2 * x - 2;
        return (y * y * ((c2 + 1) * y + c2) + 2) / 2;
    }
    private static float InOutElastic(float x)
    {
        if (x == 0 || x == 1) return x;
        // Oscillates around the midpoint, with amplitude shrinking exponentially toward each end.
        double elastic = Math.Sin((20 * x - 11.125) * Mathf.PI * 4 / 9);
        return x < .5f ? (float)(-Math.Pow(2, 20 * x - 10) * elastic / 2)
            : (float)(Math.Pow(2, -20 * x + 10) * elastic / 2 + 1);
    }
    private static Matrix4x4 SpearAttack(float attack, int sign)
    {
        // Three phases over the swing: start over 0–0.05, make over 0.05–0.2, and long over 0.4–1.
        float start = InOutSine(Progress(attack, 0, .05f));
        float make = OutBack(Progress(attack, .05f, .2f));
        float long_ = InOutExpo(Progress(attack, .4f, 1));
        // At attack 0 every phase is 0, and at 1 every phase is 1, so each difference is zero and
        // the pose is identity at both ends.
        return T(sign * (.1f * (start - make)), -.075f * (start - long_), .65f * (start - make))
            * R(-70 * (start - long_), Vector3.right)
            * T(0, 0, -.25f * (long_ - make));
    }
    private static Matrix4x4 SpearUse(MinecraftItemStack stack, float time, int sign)
    {
        float[] p = stack.Definition.spearParameters;
        // Without at least nine parameters the spear use adds no motion.
        if (p == null || p.Length < 9) return Matrix4x4.identity;
        // Helper params: 0 held, 1 charge, 2 start holding, 3+4 charging, 5+6 recoiling,
        // 7+8 god_roll, in seconds; converted to ticks at 20 per second.
        int startHoldingTicks = (int)(p[2] * 20), chargeEnd = startHoldingTicks + (int)(p[3] * 20),
            recoilEnd = startHoldingTicks + (int)(p[5] * 20), godRollEnd = startHoldingTicks + (int)(p[7] * 20);
        // The start phase runs over the hold-start ticks and is split into transition, hold and
        // return at 0.5 and 0.8.
        float start = Progress(time, 0, startHoldingTicks);
        float startTransition = Progress(start, 0, .5f);
        float startHold = Progress(start, .5f, .8f);
        float startReturn = Progress(start, .8f, 1);
        // Charging ramps over the 20 ticks before chargeEnd, and the roll over the last 5 ticks
        // before godRollEnd.
        float charging = Progress(time, chargeEnd - 20, chargeEnd);
        float godRoll = Progress(time, godRollEnd - 5, godRollEnd);
        // Time shifted by 20 ticks over a 40-tick window ending at recoilEnd, then eased out
        // cubically below.
        float windupReturn = InOutElastic(Progress(time - 20, recoilEnd - 40, recoilEnd));
        windupReturn = 1 - (1 - windupReturn) * (1 - windupReturn) * (1 - windupReturn);
        // Shake grows with charging to 2 and shrinks back as the roll completes.
        float shake = 2 * Mathf.Sqrt(1 - (charging - 1) * (charging - 1)) - 2 * (1 - Mathf.Sqrt(1 - godRoll * godRoll));
        float sin19 = MinecraftPhysics.Sin(time * 19 * Mathf.Deg2Rad) * shake, sin30 = MinecraftPhysics.Sin(time * 30 * Mathf.Deg2Rad) * shake;
        // The T(0,.1)…T(0,-.1) pair rotates about a point 0.1 above the item, and the ±0.15 pair
        // rotates about a point offset sideways.
        return T(sign * (start * .15f - startReturn * .05f - charging * .1f + sin19 * .005f),
                -start * .075f + startHold * .075f + sin30 * .01f, startTransition * .05f - startReturn * .05f + sin19 * .005f)
            * T(0, .1f, 0) * R(-65 * InOutBack(start) - 35 * windupReturn + 100 * godRoll - .5f * sin30, Vector3.right)
            * T(0, -.1f, 0) * T(sign * .15f, 0, 0) * R(-sign * (-90 * Progress(start, .5f, .55f) + 90 * charging + 2 * sin19), Vector3.up)
            * T(-sign * .15f, 0, 0);
    }

    private static Matrix4x4 T(float x, float y, float z) => Matrix4x4.Translate(new Vector3(x, y, z));
    private static Matrix4x4 R(float angle, Vector3 axis) => Matrix4x4.Rotate(Quaternion.AngleAxis(angle, axis));

    private void OnDestroy()
    {
        // These materials were created in Initialize, so this component owns them.
        foreach (var material in materials) if (material != null) Destroy(material);
        // posedMeshes are Instantiate copies (sole owner) — must be destroyed too, or
        // every DisplayBlock/↻ scene reload orphans a vertex-buffer pair per held item.
        foreach (var mesh in meshes.Values) if (mesh != null) Destroy(mesh);
        foreach (var mesh in posedMeshes) if (mesh != null) Destroy(mesh);
        // Destroying the projection also removes the two slot objects parented under it.
        if (projection != null) Destroy(projection.gameObject);
    }

    /// <summary>
    /// Generates an item mesh with a front and back plate and side faces along
    /// the transparency silhouette of a readable texture.
    /// </summary>
    public static Mesh BuildMesh(Texture2D texture)
    {
        // Logs an error once per session and returns an empty mesh, so callers always receive a
        // non-null mesh.
        if (texture == null)
        {
            if (!missingTextureReported)
            {
                missingTextureReported = true;
                Debug.LogError("Cannot create a Minecraft item mesh without a source texture. World renderers must use stable source textures rather than asynchronous GUI icons.");
            }
            // Never fall back to missing-texture pixels; callers must supply the
            // stable source sprite.
            return new Mesh { name = "Minecraft item source unavailable" };
        }

        var vertices = new List<Vector3>();
        var uv = new List<Vector2>();
        var indices = new List<int>();
        // Appends four vertices with UVs and two triangles, (a,b,c) and (a,c,d); quads never share
        // vertices.
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            Vector2 ta, Vector2 tb, Vector2 tc, Vector2 td)
        {
            int j = vertices.Count;
            vertices.AddRange(new[] { a, b, c, d });
            uv.AddRange(new[] { ta, tb, tc, td });
            indices.AddRange(new[] { j, j + 1, j + 2, j, j + 2, j + 3 });
        }
        // Half the thickness, so the plates sit 1/16 apart, one texel for a 16-pixel texture on a
        // unit quad.
        const float t = 1f / 32f;
        Quad(new Vector3(-.5f, -.5f, t), new Vector3(.5f, -.5f, t), new Vector3(.5f, .5f, t), new Vector3(-.5f, .5f, t),
            new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1));
        // The back plate lists x in reverse so it faces the other way; its mirrored UVs keep the
        // image in the same world orientation as the front.
        Quad(new Vector3(.5f, -.5f, -t), new Vector3(-.5f, -.5f, -t), new Vector3(-.5f, .5f, -t), new Vector3(.5f, .5f, -t),
            new Vector2(1, 0), new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1));
        // Unreadable textures get only the two plates, with no edge faces.
        if (texture != null && texture.isReadable)
        {
            int width = texture.width, height = texture.height; var pixels = texture.GetPixels32();
            // A pixel counts as solid above alpha 25 of 255; outside the image nothing is solid,
            // so border pixels always get edges.
            bool Solid(int x, int y) => x >= 0 && y >= 0 && x < width && y < height && pixels[y * width + x].a > 25;
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) if (Solid(x, y))
            {
                // Pixel bounds in the -0.5..0.5 plate; for a 16-wide texture, x = 0 spans -0.5 to
                // -0.4375.
                float x0 = (float)x / width - .5f, x1 = (float)(x + 1) / width - .5f,
                    y0 = (float)y / height - .5f, y1 = (float)(y + 1) / height - .5f;
                // Every vertex of a side face samples this pixel's centre, so the edge takes that
                // pixel's colour.
                Vector2 center = new Vector2((x + .5f) / width, (y + .5f) / height);
                // 1/16-wide extruded faces for silhouette boundaries.
                if (!Solid(x - 1, y)) Quad(new Vector3(x0, y0, -t), new Vector3(x0, y0, t), new Vector3(x0, y1, t), new Vector3(x0, y1, -t), center, center, center, center);
                // Faces are added only against empty or out-of-range neighbours, so a fully solid
                // 16×16 square adds 64 side quads.
                if (!Solid(x + 1, y)) Quad(new Vector3(x1, y0, t), new Vector3(x1, y0, -t), new Vector3(x1, y1, -t), new Vector3(x1, y1, t), center, center, center, center);
                if (!Solid(x, y - 1)) Quad(new Vector3(x0, y0, -t), new Vector3(x1, y0, -t), new Vector3(x1, y0, t), new Vector3(x0, y0, t), center, center, center, center);
                if (!Solid(x, y + 1)) Quad(new Vector3(x0, y1, t), new Vector3(x1, y1, t), new Vector3(x1, y1, -t), new Vector3(x0, y1, -t), center, center, center, center);
            }
        }
        Mesh mesh = new Mesh { name = "Minecraft generated item" };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(indices, 0);
        // Since no vertices are shared, the recalculated normals are flat per face.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
