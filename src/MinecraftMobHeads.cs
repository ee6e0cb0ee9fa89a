/*
 * Turns mob head block ids into a head kind, then builds that kind's entity model in one of two
 * ways: as one merged, cached mesh (Build), or as a tree of GameObjects with one object per model
 * part (Create and CreateWorn, through Populate). Part meshes, geometries, textures and materials
 * sit in static dictionaries shared by every caller. PrepareIcon starts an asynchronous texture
 * load and is polled until it returns true; Material later uses that texture or loads one
 * synchronously. Dragon and piglin heads get a MinecraftMobHeadAnimation component that counts
 * simulation ticks into a phase and calls Animate each frame. A head on top of a note block
 * changes the note block's sound to an imitation sound.
 */
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;

public static class MinecraftMobHeads
{
    /// <summary>
    /// Strips the "minecraft:" prefix and turns "_wall_" into "_", so wall and floor variants map
    /// to the same kind: "minecraft:zombie_wall_head" becomes "zombie_head" and then "zombie".
    /// Null, empty or unknown ids return null, which every caller treats as not a head.
    /// </summary>
    public static string Kind(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        id = id.Replace("minecraft:", "").Replace("_wall_", "_");
        switch (id)
        {
            case "skeleton_skull": return "skeleton";
            case "wither_skeleton_skull": return "wither_skeleton";
            case "zombie_head": return "zombie";
            case "player_head": return "player";
            case "creeper_head": return "creeper";
            case "dragon_head": return "dragon";
            case "piglin_head": return "piglin";
            default: return null;
        }
    }

    public static bool Supports(string id) { return Kind(id) != null; }
    public static bool Animated(string id) { return Kind(id) == "dragon" || Kind(id) == "piglin"; }

    /// <summary>
    /// A dragon head is moved by (-2, 2, 0)/16 and scaled to 0.6; other heads are lifted 3/16. The
    /// rotation is a 45° yaw followed by a 30° tilt about the x axis, because the right-hand
    /// quaternion is applied first.
    /// </summary>
    public static Matrix4x4 GuiTransform(string id)
    {
        bool dragon = Kind(id) == "dragon";
        return Matrix4x4.TRS(dragon ? new Vector3(-2, 2, 0) / 16 : new Vector3(0, 3, 0) / 16, Quaternion.AngleAxis(30, Vector3.right) * Quaternion.AngleAxis(45, Vector3.up), Vector3.one * (dragon ? .6f : 1));
    }

    public static Matrix4x4 HandTransform(string id, bool left, bool firstPerson = true)
    {
        // In first person no transform is applied. In third person the left hand flips the sign of
        // the yaw, so a non-dragon head turns -45° instead of 45°, and every head is drawn at half
        // scale.
        if (firstPerson) return Matrix4x4.identity;
        bool dragon = Kind(id) == "dragon"; float sign = left ? -1 : 1;
        return Matrix4x4.TRS(dragon ? new Vector3(0, -1, 2) / 16 : new Vector3(0, 3, 0) / 16, Quaternion.AngleAxis(dragon ? 0 : 45, Vector3.right) * Quaternion.AngleAxis(sign * (dragon ? 180 : 45), Vector3.up), Vector3.one * .5f);
    }

    private static string Model(string kind)
    {
        // Skeleton, wither skeleton and creeper share "skull_mob"; player and zombie share
        // "skull_humanoid".
        return kind == "dragon" ? "skull_dragon" : kind == "piglin" ? "skull_piglin" : kind == "player" || kind == "zombie" ? "skull_humanoid" : "skull_mob";
    }
    /// <summary>
    /// The texture path is also the key for the texture and material caches, so kinds with the same
    /// path share one material.
    /// </summary>
    private static string Texture(string kind) { return kind == "dragon" ? "ender_dragon" : kind == "player" ? "head_player" : kind; }
    /// <summary>
    /// These caches are filled lazily and are never cleared in this class.
    /// </summary>
    private static readonly Dictionary<string, Mesh> parts = new Dictionary<string, Mesh>();
    private static readonly Dictionary<string, MinecraftBlockModels.Geometry> geometries = new Dictionary<string, MinecraftBlockModels.Geometry>();
    private static readonly Dictionary<string, ResourceRequest> pendingTextures = new Dictionary<string, ResourceRequest>();
    private static readonly Dictionary<string, Texture2D> loadedTextures = new Dictionary<string, Texture2D>();
    private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

    /// <summary>
    /// Returns true once the head can be drawn without waiting: for ids that are not heads, or when
    /// the texture or material already exists. The first call starts the load and returns false.
    /// Later calls return false until the request is done, then move the asset (cast with as) into
    /// loadedTextures.
    /// </summary>
    public static bool PrepareIcon(string id)
    {
        string kind = Kind(id); if (kind == null) return true;
        string path = Texture(kind);
        if (loadedTextures.ContainsKey(path) || materials.ContainsKey(path)) return true;
        if (pendingTextures.TryGetValue(path, out ResourceRequest request))
        {
            if (!request.isDone) return false;
            loadedTextures[path] = request.asset as Texture2D; pendingTextures.Remove(path);
            return true;
        }
        pendingTextures[path] = Resources.LoadAsync<Texture2D>("MinecraftEntities/Textures/" + path);
        return false;
    }

    private static Material Material(string kind)
    {
        string path = Texture(kind);
        if (materials.TryGetValue(path, out Material material)) return material;
        // Falls back to a synchronous load when PrepareIcon has not stored a texture.
        if (!loadedTextures.TryGetValue(path, out Texture2D texture)) texture = Resources.Load<Texture2D>("MinecraftEntities/Textures/" + path);
        material = new Material(Resources.Load<Shader>("MinecraftEntity")) { name = "26.3 " + kind + " skull", mainTexture = texture}; materials[path] = material; return material;
    }

    /// <summary>
    /// Meshes are cached by model id and part name and are shared by Build, Populate and
    /// RefreshVisual. Every vertex gets a white vertex color before caching.
    /// </summary>
    private static Mesh PartMesh(MinecraftEntityModels.Model model, MinecraftEntityModels.Part part)
    {
        string key = model.id + "/" + part.name;
        if (parts.TryGetValue(key, out Mesh mesh)) return mesh;
        mesh = MinecraftEntityModels.Build(model, part);
        var colors = new Color[mesh.vertexCount]; for (int i = 0; i < colors.Length; i++) colors[i] = Color.white;
        mesh.colors = colors;
        parts[key] = mesh;
        return mesh;
    }

    private static string Value(Dictionary<string, string> state, string key, string fallback) { return state != null && state.TryGetValue(key, out string value) ? value : fallback; }
    /// <summary>
    /// Converts model pixels to block units and flips the signs of y and z. For example, [2, 4, 8]
    /// becomes (0.125, -0.25, -0.5).
    /// </summary>
    private static Vector3 Offset(float[] value) { return new Vector3(value[0], -value[1], -value[2]) / 16; }
    /// <summary>
    /// Converts radians to degrees and negates y and z to match Offset. The x rotation is applied
    /// first, then y, then z.
    /// </summary>
    private static Quaternion Rotation(float[] value) { return Quaternion.AngleAxis(-value[2] * Mathf.Rad2Deg, Vector3.forward) * Quaternion.AngleAxis(-value[1] * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(value[0] * Mathf.Rad2Deg, Vector3.right); }
    private static Matrix4x4 Pose(string id, Dictionary<string, string> state, bool item)
    {
        // Items sit centered on the block floor.
        if (item) return Matrix4x4.Translate(new Vector3(.5f, 0, .5f));
        if (id.Contains("_wall_"))
        {
            // Wall heads face the "facing" state (north when missing). They sit a quarter block
            // back from center against that direction, 0.25 up, and turn to look along it.
            Vector3 facing = MinecraftPlacementStates.Direction(Value(state, "facing", "north"));
            Vector3 position = new Vector3(.5f, .25f, .5f) - facing * .25f;
            return Matrix4x4.TRS(position, Quaternion.LookRotation(facing), Vector3.one);
        }
        // An unparseable rotation leaves 0. Only the low 4 bits count, in 22.5° steps, so rotation
        // 4 gives a yaw of 180 - 90 = 90°.
        int.TryParse(Value(state, "rotation", "0"), out int rotation);
        return Matrix4x4.TRS(new Vector3(.5f, 0, .5f), Quaternion.Euler(0, 180 - (rotation & 15) * 22.5f, 0), Vector3.one);
    }
    /// <summary>
    /// Swaps the rest rotation of the dragon jaw and the piglin ears for a function of phase. At
    /// phase 0 the jaw opens by (0 + 1) * 0.2 = 0.2 rad and the ears turn ±0.7 rad. The left ear
    /// uses frequency .24 and the right .2, so they drift out of step.
    /// </summary>
    private static Quaternion AnimatedRotation(string kind, string part, Quaternion original, float phase)
    {
        if (kind == "dragon" && part == "jaw") return Quaternion.Euler((Mathf.Sin(phase * Mathf.PI * .2f) + 1) * .2f * Mathf.Rad2Deg, 0, 0);
        if (kind == "piglin" && part == "left_ear") return Quaternion.Euler(0, 0, (Mathf.Cos(phase * Mathf.PI * .24f) + 2.5f) * .2f * Mathf.Rad2Deg);
        if (kind == "piglin" && part == "right_ear") return Quaternion.Euler(0, 0, -(Mathf.Cos(phase * Mathf.PI * .2f) + 2.5f) * .2f * Mathf.Rad2Deg);
        return original;
    }

    public static MinecraftBlockModels.Geometry Build(string id, Dictionary<string, string> state = null, bool item = false)
    {
        string kind = Kind(id); if (kind == null) return null;
        // The cache key holds either "/item" or the world facing, with the rotation used when
        // there is no facing, e.g. "minecraft:skeleton_skull/world/4".
        string key = id + (item ? "/item" : "/world/" + Value(state, "facing", Value(state, "rotation", "0")));
        if (geometries.TryGetValue(key, out MinecraftBlockModels.Geometry cached)) return cached;
        var model = MinecraftEntityModels.Get(Model(kind));
        // This empty result is not cached, so a later call tries the model lookup again.
        if (model == null) return new MinecraftBlockModels.Geometry { materials = System.Array.Empty<Material>() };
        var transforms = new Dictionary<string, Matrix4x4>(); var instances = new List<CombineInstance>();
        Matrix4x4 pose = Pose(id, state, item);
        foreach (var part in model.parts)
        {
            // A parent is only found if it came earlier in model.parts; otherwise the part hangs
            // from the pose.
            Matrix4x4 parent = part.parent != null && transforms.TryGetValue(part.parent, out Matrix4x4 value) ? value : pose;
            // Phase 0 bakes the resting animated pose into the static mesh.
            Matrix4x4 transform = parent * Matrix4x4.TRS(Offset(part.offset), AnimatedRotation(kind, part.name, Rotation(part.rotation), 0), Vector3.one * part.scale);
            transforms[part.name] = transform;
            if (part.cubes.Length > 0) instances.Add(new CombineInstance { mesh = PartMesh(model, part), transform = transform });
        }
        // Merging submeshes with matrices applied gives one submesh, which matches the single
        // material.
        var mesh = new Mesh { name = "26.3 skull " + key }; mesh.CombineMeshes(instances.ToArray(), true, true); mesh.RecalculateBounds();
        cached = new MinecraftBlockModels.Geometry { mesh = mesh, materials = new[] { Material(kind) } }; geometries[key] = cached;
        return cached;
    }

    public static GameObject Create(Transform parent, string id, Dictionary<string, string> state = null, float units = 1)
    {
        var root = new GameObject("26.3 mob head " + id);
        root.transform.SetParent(parent, false); root.transform.localScale = Vector3.one * units;
        var model = MinecraftEntityModels.Get(Model(Kind(id))); if (model == null) return root;
        // The position is taken from the pose and multiplied by units, because the root's own
        // localScale does not scale its localPosition.
        Matrix4x4 pose = Pose(id, state, false); root.transform.localPosition = pose.GetColumn(3); root.transform.localPosition *= units; root.transform.localRotation = pose.rotation;
        Populate(root.transform, id, model);
        // The placed block on the parent supplies the "powered" state that drives the animation.
        if (Animated(id)) root.AddComponent<MinecraftMobHeadAnimation>().Initialize(id, parent.GetComponent<MinecraftPlacedBlock>());
        return root;
    }

    /// <summary>
    /// Creates one GameObject per part, named after that part, so Animate and RefreshVisual can
    /// find them by name.
    /// </summary>
    private static void Populate(Transform root, string id, MinecraftEntityModels.Model model)
    {
        var transforms = new Dictionary<string, Transform>();
        string kind = Kind(id);
        foreach (var part in model.parts)
        {
            var part_root = new GameObject(part.name).transform;
            part_root.SetParent(part.parent != null && transforms.TryGetValue(part.parent, out Transform parentTransform) ? parentTransform : root, false);
            part_root.localPosition = Offset(part.offset); part_root.localRotation = AnimatedRotation(kind, part.name, Rotation(part.rotation), 0); part_root.localScale = Vector3.one * part.scale;
            transforms[part.name] = part_root;
            if (part.cubes.Length > 0)
            {
                part_root.gameObject.AddComponent<MeshFilter>().sharedMesh = PartMesh(model, part);
                part_root.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Material(kind);
            }
        }
    }

    /// <summary>
    /// Finds the root by the name Create gives it, and looks up parts as "parent/name" under that
    /// root. It reassigns mesh and material only where the cached part mesh differs from the one
    /// shown.
    /// </summary>
    public static void RefreshVisual(MinecraftPlacedBlock block)
    {
        Transform root = block.transform.Find("26.3 mob head " + block.blockId); if (root == null) return;
        var model = MinecraftEntityModels.Get(Model(Kind(block.blockId))); if (model == null) return;
        foreach (var part in model.parts)
        {
            if (part.cubes.Length == 0) continue;
            Transform local = root.Find(string.IsNullOrEmpty(part.parent) ? part.name : part.parent + "/" + part.name); if (local == null) continue;
            MeshFilter filter = local.GetComponent<MeshFilter>(); if (filter == null) continue;
            Mesh next = PartMesh(model, part); if (filter.sharedMesh == next) continue;
            filter.sharedMesh = next; MeshRenderer renderer = local.GetComponent<MeshRenderer>(); if (renderer != null) renderer.sharedMaterial = Material(Kind(block.blockId));
        }
    }

    public static GameObject CreateWorn(Transform head, string id)
    {
        // Scaled to 19/16 of the wearer's head and given no block pose. The null block passed
        // below makes player movement drive the animation.
        var root = new GameObject("26.3 worn " + id); root.transform.SetParent(head, false); root.transform.localScale = Vector3.one * (19f / 16f);
        var model = MinecraftEntityModels.Get(Model(Kind(id))); if (model != null) Populate(root.transform, id, model);
        if (Animated(id)) root.AddComponent<MinecraftMobHeadAnimation>().Initialize(id, null);
        return root;
    }

    /// <summary>
    /// One box, the same shape as the selection outline except for the taller dragon outline.
    /// </summary>
    public static List<Bounds> Collision(string id, Dictionary<string, string> state)
    {
        var bounds = new List<Bounds>();
        bounds.Add(Shape(id, state, false));
        return bounds;
    }

    public static Bounds SelectionBounds(string id, Dictionary<string, string> state) { return Shape(id, state, true); }
    private static Bounds Shape(string id, Dictionary<string, string> state, bool outline)
    {
        // The footprint is 8/16 wide, or 10/16 for piglins.
        float radius = Kind(id) == "piglin" ? 10f / 16f : 8f / 16f;
        if (id.Contains("_wall_"))
        {
            Vector3 facing = MinecraftPlacementStates.Direction(Value(state, "facing", "north"));
            Vector3 center = new Vector3(.5f, .5f, .5f) - facing * .25f;
            // The box is 0.5 deep along the facing axis and radius wide across it, centered a
            // quarter block back from the block center.
            Vector3 size = Mathf.Abs(facing.x) > .5f ? new Vector3(.5f, .5f, radius) : new Vector3(radius, .5f, .5f);
            return new Bounds(center, size);
        }
        else
        {
            // Only the dragon outline is taller (.53125). The box rests on y = 0: a piglin on the
            // floor gives center (.5, .25, .5) and size (.625, .5, .625).
            float height = outline && Kind(id) == "dragon" ? .53125f : .5f;
            return new Bounds(new Vector3(.5f, height * .5f, .5f), new Vector3(radius, height, radius));
        }
    }

    public static void Animate(Transform root, string id, float phase)
    {
        // Only jaw or ear objects directly under a "head" child are animated. Passing identity as
        // the rest rotation is harmless because AnimatedRotation replaces it for these parts.
        string kind = Kind(id); Transform head = root.Find("head"); if (head == null) return;
        if (kind == "dragon")
        {
            Transform jaw = head.Find("jaw");
            if (jaw != null) jaw.localRotation = AnimatedRotation(kind, "jaw", Quaternion.identity, phase);
        }
        if (kind == "piglin") foreach (string name in new[] { "left_ear", "right_ear" })
            {
                Transform ear = head.Find(name); if (ear != null) ear.localRotation = AnimatedRotation(kind, name, Quaternion.identity, phase);
            }
    }

    public static bool TryUseNote(MinecraftPlacedBlock block, int slot = -1, Vector3? clickedNormal = null)
    {
        if (block == null || block.blockId != "minecraft:note_block") return false;
        var manager = MinecraftIntegrationManager.Instance; var inventory = manager.GetComponent<MinecraftInventory>();
        var held = inventory.GetSlot(slot < 0 ? inventory.selected : slot);
        // Clicking the top face while holding a head returns false, so the head can be placed
        // instead of the note changing.
        if (clickedNormal.HasValue && clickedNormal.Value.y > .5f && Supports(held.id)) return false;
        int.TryParse(Value(block.state, "note", "0"), out int note);
        // The state is copied before editing, and the note wraps from 24 to 0.
        var state = new Dictionary<string, string>(block.state); state["note"] = ((note + 1) % 25).ToString();
        manager.GetComponent<MinecraftBlockWorld>().UpdatePlacedState(block, state, true); PlayNote(block, true); return true;
    }

    public static void PlayNote(MinecraftPlacedBlock block, bool player = false)
    {
        if (block == null || block.blockId != "minecraft:note_block") return;
        var manager = MinecraftIntegrationManager.Instance;
        var above = manager.GetComponent<MinecraftBlockWorld>().BlockAt(block.cell + Vector3Int.up);
        // An empty cell above gives a null kind and plays the instrument. Any non-head block above
        // silences the note, and so does a player head.
        string kind = Kind(above?.blockId); if (above != null && kind == null) return;
        string definition; float pitch = 1;
        if (kind == "player") return;
        if (kind != null) definition = "block.note_block.imitate." + (kind == "dragon" ? "ender_dragon" : kind);
        else
        {
            // The pitch doubles per octave: note 0 gives 0.5, note 12 gives 1 and note 24 gives 2.
            int.TryParse(Value(block.state, "note", "0"), out int note); pitch = Mathf.Pow(2, (note - 12) / 12f);
            definition = "block.note_block." + Value(block.state, "instrument", "harp");
        }
        // The sound is placed half of 2.5 units along each axis from the cell origin.
        Vector3 position = MinecraftBlockWorld.CellOrigin(block.cell) + Vector3.one * 2.5f * .5f;
        MinecraftAudio.PlayAt(definition, position, 3, pitch);
        MinecraftSculk.Emit(10, position, player);
        manager.GetComponent<MinecraftEntityWorld>()?.NotifyAllayNoteBlock(position);
    }
}

/// <summary>
/// Advances an integer phase by the simulation ticks that pass while the head is powered, and adds
/// the render fraction between ticks for smooth motion.
/// </summary>
public sealed class MinecraftMobHeadAnimation : MonoBehaviour
{
    private string id; private MinecraftPlacedBlock block; private MinecraftIntegrationManager manager; private MinecraftPlayerController motor;
    private int lastTick; private int phase; private bool powered;
    /// <summary>
    /// Starting lastTick at the current tick stops the first frame from counting ticks that passed
    /// before the head existed.
    /// </summary>
    public void Initialize(string headId, MinecraftPlacedBlock placed) { id = headId; block = placed; manager = MinecraftIntegrationManager.Instance; motor = manager != null ? manager.GetComponent<MinecraftPlayerController>() : null; lastTick = motor?.Simulation?.ticks ?? 0; }
    private void LateUpdate()
    {
        // While paused or outside the mode, phase and lastTick stay frozen.
        if (manager == null || motor == null || motor.Simulation == null || manager.WorldPaused || !manager.isMinecraftMode) return;
        int tick = motor.Simulation.ticks;
        // A placed head is powered when its state has "powered" set to "true". A worn head is
        // powered while the player's horizontal speed is above 0.1 (squared speed above .01).
        powered = block == null ? new Vector2(motor.Velocity.x, motor.Velocity.z).sqrMagnitude > .01f : block.state.TryGetValue("powered", out string value) && value == "true";
        // Adds at most 20 ticks per step and ignores a negative difference. lastTick is updated
        // even when unpowered, so idle time is never added later.
        if (tick != lastTick) { if (powered) phase += Mathf.Clamp(tick - lastTick, 0, 20); lastTick = tick; }
        MinecraftMobHeads.Animate(transform, id, phase + (powered ? motor.RenderAlpha : 0));
    }
}
