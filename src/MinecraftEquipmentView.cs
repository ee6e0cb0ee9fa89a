/*
 * Draws a player's worn armor, elytra wings, worn mob heads and held items on a player model found
 * under a MinecraftRigFollower, and animates the wings from the player's physics ticks. Each
 * LateUpdate calls Refresh. On its first successful run, Refresh builds the child objects, meshes
 * and materials. After that it compares a fingerprint string of the equipment slots and restyles
 * renderers only when that string changes. Held items go through UpdateHeld, which caches meshes
 * already posed for each hand, model and block key. Every object, mesh and material created here
 * is recorded in lists so OnDestroy can free them.
 */
using System.Collections.Generic;
using System;
using SchoolMinecraft;
using UnityEngine;

/// <summary>
/// Unity runs this component's callbacks after those of scripts with a lower execution order value.
/// </summary>
[DefaultExecutionOrder(240)]
public sealed class MinecraftEquipmentView : MonoBehaviour
{
    private MinecraftInventory inventory;
    private MinecraftIntegrationManager manager;
    private MinecraftPlayerController motor;
    /// <summary>
    /// Goes up by one each time Refresh sees a new fingerprint or UpdateHeld rebuilds a hand's
    /// look.
    /// </summary>
    public int VisualVersion { get; private set; }
    public Transform Model => model;
    private Transform model;
    private Transform body;
    private Transform leftWing;
    private Transform rightWing;
    private MinecraftModelAnimator modelAnimator;
    private MeshRenderer leftWingRenderer;
    private MeshRenderer rightWingRenderer;
    private MinecraftCombat combat;
    /// <summary>
    /// One entry per armor renderer; Add creates two per cuboid, a base and an overlay.
    /// </summary>
    private readonly List<Part> parts = new List<Part>();
    /// <summary>
    /// Every mesh and material created here is kept in these lists so OnDestroy can destroy it.
    /// </summary>
    private readonly List<Mesh> meshes = new List<Mesh>();
    private readonly List<Material> materials = new List<Material>();
    /// <summary>
    /// Flat item meshes built from a texture and reused as the unposed base; the posed copies live
    /// in heldBlockMeshes.
    /// </summary>
    private readonly Dictionary<Texture, Mesh> heldMeshes = new Dictionary<Texture, Mesh>();
    private readonly List<GameObject> objects = new List<GameObject>();
    /// <summary>
    /// Index 0 is the main hand on RightArm and index 1 the offhand on LeftArm; an entry stays null
    /// if that bone was missing.
    /// </summary>
    private readonly MeshRenderer[] held = new MeshRenderer[2];
    private readonly Material[] heldMaterials = new Material[2];
    /// <summary>
    /// Posed meshes keyed by "side:modelId:blockKey", so each hand and model pair is transformed
    /// only once.
    /// </summary>
    private readonly Dictionary<string, Mesh> heldBlockMeshes = new Dictionary<string, Mesh>();
    /// <summary>
    /// Last appearance string per hand; UpdateHeld returns early when the new one matches it.
    /// </summary>
    private readonly string[] heldAppearance = new string[2];
    private readonly Dictionary<string, GameObject> wornHeads = new Dictionary<string, GameObject>();
    private string fingerprint;
    /// <summary>
    /// Physics tick count seen in the last frame, used to step the wing easing once per elapsed
    /// tick.
    /// </summary>
    private int lastTick;
    /// <summary>
    /// Current and previous-tick wing Euler angles; LateUpdate blends the two by RenderAlpha.
    /// </summary>
    private Vector3 wingRotation;
    private Vector3 oldWingRotation;
    private void Awake()
    {
        // Any of these sibling components may be null, and Refresh and LateUpdate check the ones
        // they use.
        inventory = GetComponent<MinecraftInventory>();
        manager = GetComponent<MinecraftIntegrationManager>();
        motor = GetComponent<MinecraftPlayerController>();
        combat = GetComponent<MinecraftCombat>();
    }
    /// <summary>
    /// Runs from every Refresh but does its work only once: it returns while model is set, and
    /// while the follower or model is missing it leaves model null so the next frame tries again.
    /// </summary>
    private void Initialize()
    {
        if (model != null) return;
        MinecraftRigFollower follower = FindObjectOfType<MinecraftRigFollower>();
        if (follower == null) return;
        model = follower.transform.Find("MinecraftPlayerModel");
        if (model == null) return;
        modelAnimator = model.GetComponent<MinecraftModelAnimator>();
        body = model.Find("Body");
        // Each call adds a cuboid around a bone for one equipment slot, giving size in sixteenths
        // of a unit, texture origin, outward growth, bottom pivot and mirroring. The two slot 39
        // Head cuboids differ only in texture origin and growth, 1 against 1.5.
        Add(39, "Head", 8, 8, 8, 0, 0, 1f, true, false);
        Add(39, "Head", 8, 8, 8, 32, 0, 1.5f, true, false);
        Add(38, "Body", 8, 12, 4, 16, 16, 1f, false, false);
        Add(38, "RightArm", 4, 12, 4, 40, 16, 1f, false, false);
        Add(38, "LeftArm", 4, 12, 4, 40, 16, 1f, false, true);
        Add(37, "Body", 8, 12, 4, 16, 16, .5f, false, false);
        Add(37, "RightLeg", 4, 12, 4, 0, 16, .4f, false, false);
        Add(37, "LeftLeg", 4, 12, 4, 0, 16, .4f, false, true);
        Add(36, "RightLeg", 4, 12, 4, 0, 16, .9f, false, false);
        Add(36, "LeftLeg", 4, 12, 4, 0, 16, .9f, false, true);
        CreateWings();
        // Worn mob heads are built once and hidden; Refresh shows at most the one whose id is in
        // slot 39.
        Transform head = model.Find("Head");
        if (head != null)
        {
            string[] heads = {"skeleton_skull", "wither_skeleton_skull", "zombie_head", "player_head",
                "creeper_head", "dragon_head", "piglin_head"};
            foreach (string id in heads)
            {
                string itemId = "minecraft:" + id;
                GameObject worn = MinecraftMobHeads.CreateWorn(head, itemId);
                worn.SetActive(false);
                wornHeads[itemId] = worn;
                objects.Add(worn);
            }
        }
        // Each hand gets a mesh holder with its own white material; UpdateHeld later swaps its
        // mesh and texture.
        for (int side = 0; side < 2; side++)
        {
            Transform bone = model.Find(side == 0 ? "RightArm" : "LeftArm");
            if (bone == null) continue;
            GameObject item = new GameObject(side == 0 ? "MinecraftMainHand" : "MinecraftOffhand");
            objects.Add(item);
            item.transform.SetParent(bone, false);
            item.AddComponent<MeshFilter>();
            held[side] = item.AddComponent<MeshRenderer>();
            heldMaterials[side] = MaterialFor(null, Color.white);
            held[side].sharedMaterial = heldMaterials[side];
            held[side].enabled = false;
        }
    }
    /// <summary>
    /// Loads the MinecraftHeldItem shader from Resources, falls back to Sprites/Default, and
    /// records each new material for OnDestroy.
    /// </summary>
    private Material MaterialFor(Texture texture, Color color)
    {
        Shader shader = Resources.Load<Shader>("MinecraftHeldItem");
        Material material = new Material(shader != null ? shader : Shader.Find("Sprites/Default"));
        material.mainTexture = texture;
        material.color = color;
        materials.Add(material);
        return material;
    }
    /// <summary>
    /// Does nothing if the bone is missing. One mesh is shared by a base renderer and an overlay
    /// renderer; slot 37 parts read the humanoid_leggings texture layer and every other slot reads
    /// humanoid.
    /// </summary>
    private void Add(int slot, string bone, int width, int height, int depth, int tx, int ty,
        float deformation, bool bottomPivot, bool mirror)
    {
        Transform target = model.Find(bone);
        if (target == null) return;
        Mesh mesh = PartMesh(width, height, depth, tx, ty, deformation, bottomPivot, mirror);
        meshes.Add(mesh);
        for (int pass = 0; pass < 2; pass++)
        {
            GameObject child = new GameObject("MinecraftArmor" + slot + (pass == 0 ? "" : "Overlay"));
            objects.Add(child);
            child.transform.SetParent(target, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = MaterialFor(null, Color.white);
            renderer.enabled = false;
            parts.Add(new Part { slot = slot, layer = slot == 37 ? "humanoid_leggings" : "humanoid",
                renderer = renderer, overlay = pass == 1 });
        }
    }
    /// <summary>
    /// Builds two 10x20x2 cuboids from the elytra texture at origin (22, 0), with the second one
    /// mirrored, hangs them from Body, and hides them until Refresh sees an elytra in slot 38.
    /// </summary>
    private void CreateWings()
    {
        if (body == null) return;
        Texture texture = Resources.Load<Texture2D>("MinecraftItems/equipment_wings_elytra");
        for (int side = 0; side < 2; side++)
        {
            GameObject pivot = new GameObject(side == 0 ? "MinecraftLeftWing" : "MinecraftRightWing");
            objects.Add(pivot);
            pivot.transform.SetParent(body, false);
            Mesh mesh = PartMesh(10, 20, 2, 22, 0, 1f, false, side == 1);
            Vector3[] vertices = mesh.vertices;
            for (int index = 0; index < vertices.Length; index++)
            {
                // Shifts the vertices 5/16 to the side (negative x for side 0, positive for side
                // 1) and 1/16 back, so the pivot object rotates each wing about a point away from
                // its centre.
                vertices[index].x += (side == 0 ? -5 : 5) / 16f;
                vertices[index].z -= .0625f;
            }
            mesh.vertices = vertices;
            mesh.RecalculateBounds();
            meshes.Add(mesh);
            pivot.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = pivot.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = MaterialFor(texture, Color.white);
            renderer.enabled = false;
            if (side == 0)
            {
                leftWing = pivot.transform;
                leftWingRenderer = renderer;
            }
            else
            {
                rightWing = pivot.transform;
                rightWingRenderer = renderer;
            }
        }
    }
    public void Refresh()
    {
        // The fingerprint joins the mode and spectator flags with each stack's key and count for
        // slots 36 to 39, the selected slot and slot 40. If it is unchanged, the method returns
        // before touching any renderer.
        Initialize();
        if (model == null || inventory == null || manager == null) return;
        string value = manager.isMinecraftMode + ":" + manager.isSpectator;
        foreach (int slot in new[] { 36, 37, 38, 39, inventory.selected, 40 })
        {
            MinecraftItemStack stack = inventory.GetSlot(slot);
            value += ":" + MinecraftBlockItemVisuals.Key(stack) + ":" + stack.count;
        }
        if (value == fingerprint) return;
        fingerprint = value;
        VisualVersion++;
        bool visible = manager.isMinecraftMode && !manager.isSpectator;
        foreach (Part part in parts)
        {
            MinecraftItemStack stack = inventory.GetSlot(part.slot);
            MinecraftItemDefinition item = stack.Definition;
            // A part counts as armored only if its slot holds an item with positive armor whose
            // equipmentSlot equals the part's slot, so an armor item in another slot shows
            // nothing.
            bool armored = visible && !stack.IsEmpty && item != null && item.armor > 0f && item.equipmentSlot == part.slot;
            // The texture name comes from the id's prefix before the first underscore. For
            // example, "minecraft:golden_helmet" gives "golden", which becomes "gold", so the path
            // is MinecraftItems/equipment_humanoid_gold. With no definition the material is "" and
            // armored is already false.
            string material = item != null ? item.id.Replace("minecraft:", "").Split('_')[0] : "";
            if (material == "golden") material = "gold";
            if (material == "turtle") material = "turtle_scute";
            // Only leather uses an overlay pass; the leather base is tinted with its dye colour
            // and the overlay stays white.
            if (part.overlay && material != "leather") armored = false;
            Texture texture = armored ? Resources.Load<Texture2D>("MinecraftItems/equipment_" + part.layer + "_" + material + (part.overlay ? "_overlay" : "")) : null;
            // If the texture resource is missing, the part is hidden rather than drawn without a
            // texture.
            part.renderer.enabled = armored && texture != null;
            if (part.renderer.enabled)
            {
                part.renderer.sharedMaterial.mainTexture = texture;
                part.renderer.sharedMaterial.color = material == "leather" && !part.overlay ? LeatherColor(stack) : Color.white;
            }
        }
        bool elytraVisible = visible && !inventory.GetSlot(38).IsEmpty && inventory.GetSlot(38).Definition != null && inventory.GetSlot(38).Definition.elytra;
        if (leftWingRenderer != null)
            leftWingRenderer.enabled = elytraVisible;
        if (rightWingRenderer != null)
            rightWingRenderer.enabled = elytraVisible;
        MinecraftItemStack headStack = inventory.GetSlot(39);
        // Only ids that MinecraftMobHeads supports map to a worn head; any other helmet leaves
        // every head hidden.
        string visibleHead = MinecraftMobHeads.Supports(headStack.id) ? headStack.id : null;
        foreach (KeyValuePair<string, GameObject> wornHead in wornHeads)
            wornHead.Value.SetActive(visible && wornHead.Key == visibleHead);
        // Held items are also refreshed here so a fingerprint change restyles them in the same
        // call.
        UpdateHeld(0, inventory.Held, visible);
        UpdateHeld(1, inventory.Offhand, visible);
    }
    /// <summary>
    /// Gets the stack's dye as an int from DyedColor, with 0xa06540 as its second argument, and
    /// converts the result with ColorOf.
    /// </summary>
    private static Color LeatherColor(MinecraftItemStack stack)
    {
        int color = MinecraftItemTintTextures.DyedColor(stack, 0xa06540);
        return MinecraftItemTintTextures.ColorOf(color);
    }
    /// <summary>
    /// Picks a model id for the hand and returns early if the appearance string (visibility, model
    /// id, block key) is unchanged. Otherwise it chooses a texture or block geometry, builds or
    /// reuses a mesh already posed for that hand, and assigns the mesh and materials.
    /// </summary>
    private void UpdateHeld(int side, MinecraftItemStack stack, bool visible)
    {
        MeshRenderer item = held[side];
        if (item == null) return;
        // A combat use of this hand's slot (the selected slot for the main hand, 40 for the
        // offhand) overrides the model. Failing that, a horn being tooted from that slot selects
        // toot_horn.
        string usingModel = combat != null && combat.IsUsing
            && combat.UsingSlot == (side == 0 ? inventory.selected : 40)
            ? combat.UsingKind : null;
        MinecraftItemUse use = inventory.GetComponent<MinecraftItemUse>();
        if (usingModel == null && use != null && use.IsTootingInstrument
            && use.UsingSlot == (side == 0 ? inventory.selected : 40))
            usingModel = "toot_horn";
        string kind = stack.IsEmpty ? null : MinecraftHeldItemView.ModelFor(
            stack, usingModel, combat != null ? combat.UseTicks : 0);
        string modelId = kind;
        string blockKey = MinecraftBlockItemVisuals.Key(stack);
        string appearance = visible + ":" + modelId + ":" + blockKey;
        if (heldAppearance[side] == appearance) return;
        // Hidden or empty hands still store their appearance, so the check above skips them in the
        // next frame.
        if (!visible || stack.IsEmpty)
        {
            item.enabled = false;
            heldAppearance[side] = appearance;
            return;
        }
        MinecraftBlockModels.Geometry geometry = MinecraftBlockItemVisuals.Geometry(stack);
        MinecraftItemDefinition definition = stack.Definition;
        bool shield = definition != null && definition.shield;
        bool trident = definition != null && definition.trident;
        // Block geometry brings its own materials and needs no texture, and shields and tridents
        // use special textures. Other items try the tinted texture, then the model texture, then
        // the world sprite, in that order.
        Texture2D texture = stack.IsEmpty || geometry != null ? null : shield ? MinecraftItemTintTextures.ShieldTexture(stack)
            : trident ? MinecraftSpecialItemModels.TridentTexture
            : MinecraftItemTintTextures.Texture(stack, modelId) ?? MinecraftItemModels.Texture(modelId) ?? MinecraftItemRegistry.WorldSprite(stack) as Texture2D;
        // With no texture and no geometry the hand stays hidden.
        item.enabled = visible && (texture != null || geometry != null);
        if (!item.enabled) return;
        string key = side + ":" + modelId + ":" + blockKey;
        if (!heldBlockMeshes.TryGetValue(key, out Mesh sharedMesh))
        {
            Mesh baseMesh;
            if (geometry != null) baseMesh = geometry.mesh;
            else if (shield) baseMesh = MinecraftSpecialItemModels.ShieldMesh;
            else if (trident) baseMesh = MinecraftSpecialItemModels.TridentMesh;
            else if (!heldMeshes.TryGetValue(texture, out baseMesh))
            {
                baseMesh = MinecraftHeldItemView.BuildMesh(texture);
                heldMeshes[texture] = baseMesh;
            }
            Matrix4x4 handPose = ThirdPersonPose(stack, side == 1, modelId, geometry != null);
            // Copies the base mesh before baking the pose into its vertices, so the cached base
            // meshes stay unposed.
            sharedMesh = UnityEngine.Object.Instantiate(baseMesh);
            sharedMesh.name = "26.3 third person " + stack.id;
            Vector3[] points = sharedMesh.vertices;
            Vector3[] normals = sharedMesh.normals;
            // Normals use the inverse transpose, so the pose's negative and non-uniform scales
            // keep them perpendicular to their surfaces.
            Matrix4x4 normalMatrix = handPose.inverse.transpose;
            for (int index = 0; index < points.Length; index++)
            {
                points[index] = handPose.MultiplyPoint3x4(points[index]);
                normals[index] = normalMatrix.MultiplyVector(normals[index]).normalized;
            }
            sharedMesh.vertices = points;
            sharedMesh.normals = normals;
            // A mirroring pose inverts triangle winding; flip it back.
            if (handPose.determinant < 0f)
                for (int submesh = 0; submesh < sharedMesh.subMeshCount; submesh++)
                {
                    int[] triangles = sharedMesh.GetTriangles(submesh);
                    for (int index = 0; index < triangles.Length; index += 3)
                    {
                        int swap = triangles[index + 1];
                        triangles[index + 1] = triangles[index + 2];
                        triangles[index + 2] = swap;
                    }
                    sharedMesh.SetTriangles(triangles, submesh);
                }
            sharedMesh.RecalculateBounds();
            heldBlockMeshes[key] = sharedMesh;
            // The posed copy is also recorded in meshes, so OnDestroy frees it.
            meshes.Add(sharedMesh);
        }
        item.GetComponent<MeshFilter>().sharedMesh = sharedMesh;
        item.sharedMaterials = geometry != null ? geometry.materials : new[] { heldMaterials[side] };
        if (geometry == null) heldMaterials[side].mainTexture = texture;
        // The pose is already baked into the vertices, so the holder keeps an identity transform.
        item.transform.localPosition = Vector3.zero;
        item.transform.localRotation = Quaternion.identity;
        item.transform.localScale = Vector3.one;
        heldAppearance[side] = appearance;
        VisualVersion++;
    }
    /// <summary>
    /// The rightmost factor transforms vertices first. The item's display or block hand transform
    /// applies first, then a shift of (side/16, 0.125, -0.625), the rotation, a flip of all three
    /// axes, and a shift back. side is 1 for the right hand and -1 for the left, which mirrors the
    /// x offsets.
    /// </summary>
    public static Matrix4x4 ThirdPersonPose(MinecraftItemStack stack, bool left, string modelId, bool block)
    {
        int side = left ? -1 : 1;
        Matrix4x4 pose = Matrix4x4.Translate(new Vector3(-side / 16f, -.125f, 0f))
            * Matrix4x4.Scale(-Vector3.one)
            * Matrix4x4.Rotate(Quaternion.AngleAxis(-90f, Vector3.right)
                * Quaternion.AngleAxis(180f, Vector3.up))
            * Matrix4x4.Translate(new Vector3(side / 16f, .125f, -.625f))
            * (block ? MinecraftBlockModels.GetHandTransform(stack.id, left, false)
                : MinecraftItemModels.DisplayTransform(modelId, left, false));
        var definition = stack.Definition;
        bool handHelper = definition != null && (definition.shield || definition.trident);
        // Before the factors above apply, shield and trident meshes are flipped in z, and then
        // block, shield and trident meshes are moved by -0.5 on each axis.
        if (block || handHelper) pose *= Matrix4x4.Translate(-Vector3.one * .5f);
        if (handHelper) pose *= Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
        return pose;
    }
    /// <summary>
    /// Refreshes equipment and poses the model directly when it is inactive in the hierarchy. It
    /// then advances the elytra wing easing by the number of physics ticks that have elapsed.
    /// </summary>
    private void LateUpdate()
    {
        Refresh();
        if (modelAnimator != null && !model.gameObject.activeInHierarchy) modelAnimator.RefreshPose();
        if (inventory != null && manager != null && model != null)
        {
            bool visible = manager.isMinecraftMode && !manager.isSpectator;
            UpdateHeld(0, inventory.Held, visible);
            UpdateHeld(1, inventory.Offhand, visible);
        }
        if (leftWing == null || motor == null || motor.Simulation == null) return;
        MinecraftPhysics physics = motor.Simulation;
        // Steps at most 100 ticks per frame. If the tick counter went backwards, both wing
        // rotations reset to zero and one tick runs.
        int ticks = Mathf.Clamp(physics.ticks - lastTick, 0, 100);
        if (physics.ticks < lastTick)
        {
            wingRotation = oldWingRotation = Vector3.zero;
            ticks = 1;
        }
        lastTick = physics.ticks;
        for (int tick = 0; tick < ticks; tick++)
        {
            oldWingRotation = wingRotation;
            Vector3 target;
            if (physics.gliding)
            {
                // rise is 1 minus the downward share of speed raised to the power 1.5. A straight
                // dive gives 0 and target (15, 0, -15); level or rising flight gives 1 and target
                // (20, 0, -90).
                float rise = physics.velocity.y < 0 && physics.velocity.LengthSquared > 0
                    ? 1f - (float)Math.Pow(-physics.velocity.y / Math.Sqrt(physics.velocity.LengthSquared), 1.5)
                    : 1f;
                target = new Vector3(Mathf.Lerp(15f, 20f, rise), 0f, Mathf.Lerp(-15f, -90f, rise));
            }
            else target = motor.isSneaking ? new Vector3(40f, 5f, -45f) : new Vector3(15f, 0f, -15f);
            // Each tick moves 30% of the remaining distance: from 0 toward x = 15, one tick gives
            // 4.5 and two ticks give 7.65.
            wingRotation += (target - wingRotation) * .3f;
        }
        // Blends the last two ticks by RenderAlpha; the left wing negates y and z to mirror the
        // right.
        Vector3 angle = Vector3.Lerp(oldWingRotation, wingRotation, motor.RenderAlpha);
        leftWing.localRotation = Quaternion.Euler(angle.x, -angle.y, -angle.z);
        rightWing.localRotation = Quaternion.Euler(angle.x, angle.y, angle.z);
        // Sneaking lowers both wing pivots by 3/16.
        float bodyDrop = motor.isSneaking ? -3f / 16f : 0f;
        leftWing.localPosition = new Vector3(5f / 16f, bodyDrop, -2f / 16f);
        rightWing.localPosition = new Vector3(-5f / 16f, bodyDrop, -2f / 16f);
    }
    /// <summary>
    /// Builds a 24-vertex cuboid with four vertices per face, sized in sixteenths of a unit and
    /// grown by expand on every side. Example: w = 8, h = 8, expand = 1 with bottomPivot gives x =
    /// ±0.3125 and y from -0.0625 to 0.5625. Without bottomPivot the cuboid hangs from the pivot
    /// down to -h - expand.
    /// </summary>
    public static Mesh PartMesh(int w, int h, int d, int tx, int ty, float expand, bool bottomPivot, bool mirror)
    {
        float x = (w / 2f + expand) / 16f;
        float z = (d / 2f + expand) / 16f;
        float top = (bottomPivot ? h + expand : expand) / 16f;
        float bottom = (bottomPivot ? -expand : -h - expand) / 16f;
        Vector3[] points =
        {
            new Vector3(-x, top, z), new Vector3(x, top, z), new Vector3(-x, bottom, z),
            new Vector3(x, bottom, z), new Vector3(x, top, -z), new Vector3(-x, top, -z),
            new Vector3(x, bottom, -z), new Vector3(-x, bottom, -z), new Vector3(-x, top, -z),
            new Vector3(x, top, -z), new Vector3(-x, top, z), new Vector3(x, top, z),
            new Vector3(-x, bottom, z), new Vector3(x, bottom, z), new Vector3(-x, bottom, -z),
            new Vector3(x, bottom, -z), new Vector3(-x, top, -z), new Vector3(-x, top, z),
            new Vector3(-x, bottom, -z), new Vector3(-x, bottom, z), new Vector3(x, top, z),
            new Vector3(x, top, -z), new Vector3(x, bottom, z), new Vector3(x, bottom, -z)
        };
        int[] triangles = new int[36];
        Vector2[] uv = new Vector2[24];
        for (int face = 0; face < 6; face++)
        {
            // Each face's four vertices form two triangles, (0, 2, 1) and (1, 2, 3) relative to
            // the face's first vertex.
            int index = face * 4;
            int tri = face * 6;
            triangles[tri] = index; triangles[tri + 1] = index + 2; triangles[tri + 2] = index + 1;
            triangles[tri + 3] = index + 1; triangles[tri + 4] = index + 2; triangles[tri + 5] = index + 3;
        }
        // Maps a rectangle of a 64x32 texture onto one face, with v flipped because texture rows
        // count downward, and mirror swaps left and right. For tx = 0, ty = 0, d = w = h = 8, the
        // first face spans u 0.125 to 0.25 and v 0.5 to 0.75.
        Action<int, int, int, int, int> map = (start, u, t, width, height) =>
        {
            float left = u / 64f, right = (u + width) / 64f;
            float top2 = 1f - (t + height) / 32f, bottom2 = 1f - t / 32f;
            uv[start] = new Vector2(mirror ? left : right, bottom2);
            uv[start + 1] = new Vector2(mirror ? right : left, bottom2);
            uv[start + 2] = new Vector2(mirror ? left : right, top2);
            uv[start + 3] = new Vector2(mirror ? right : left, top2);
        };
        // Face order follows the vertex list: +z, -z, top, bottom, -x, +x, each cut from a strip
        // placed around (tx, ty) using the depth d.
        map(0, tx + d, ty + d, w, h);
        map(4, tx + d + w + d, ty + d, w, h);
        map(8, tx + d, ty, w, d);
        map(12, tx + d + w, ty, w, d);
        map(16, tx + d + w, ty + d, d, h);
        map(20, tx, ty + d, d, h);
        Mesh mesh = new Mesh { name = "26.3 equipment cuboid", vertices = points, uv = uv, triangles = triangles };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
    /// <summary>
    /// Base item meshes from heldMeshes are destroyed here alongside the armor, wing and posed
    /// meshes in meshes.
    /// </summary>
    private void OnDestroy()
    {
        foreach (GameObject obj in objects) if (obj != null) Destroy(obj);
        foreach (Mesh mesh in meshes) if (mesh != null) Destroy(mesh);
        foreach (Mesh mesh in heldMeshes.Values) if (mesh != null) Destroy(mesh);
        foreach (Material material in materials) if (material != null) Destroy(material);
    }
    /// <summary>
    /// Links one armor renderer to its equipment slot, its texture layer and whether it is the
    /// overlay pass.
    /// </summary>
    private sealed class Part
    {
        public int slot;
        public string layer;
        public MeshRenderer renderer;
        public bool overlay;
    }
}
