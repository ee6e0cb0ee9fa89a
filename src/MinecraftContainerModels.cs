/*
 * Loads a JSON catalog of cooking recipes, fuels, songs, discs and sounds from Resources, and
 * answers lookups from dictionaries built on first use. It reads and writes container slot lists
 * and decorated-pot sides in an SNBT-like text form, checking ids, counts, damage and nesting
 * depth. It builds chest and shulker box meshes and materials and caches them by name or by id,
 * type and facing. MinecraftContainerVisual animates a model's lid from the open value of the
 * nearest MinecraftContainerBlock, which holds each placed container's items and runtime counters.
 */
using System;
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Every public lookup calls Load first, so the catalog is parsed lazily on the first query and
/// reused afterwards.
/// </summary>
public static class MinecraftContainerData {
    [Serializable] public sealed class Component { public string id, value; }
    [Serializable] public sealed class Recipe {
        public string id, kind, output; public string[] ingredients; public int count, time;
        public float experience; public Component[] components;
        /// <summary>
        /// Builds a new stack of count copies of output and copies each catalog component onto it;
        /// a missing components array is treated as empty.
        /// </summary>
        public MinecraftItemStack Result() { var item = new MinecraftItemStack(output, count); foreach (var c in components ?? new Component[0]) item.components[c.id] = c.value; return item; }
    }
    [Serializable] public sealed class Fuel { public string id, remainder; public int normal, fast; }
    [Serializable] public sealed class Song { public string id, @event, title; public float seconds; public int signal; }
    [Serializable] public sealed class Disc { public string id, song; }
    [Serializable] public sealed class Sound { public string path; public float volume = 1, pitch = 1; }
    [Serializable] public sealed class Audio { public string id; public Sound[] sounds; }
    [Serializable] private sealed class Catalog {
        public Recipe[] recipes; public Fuel[] fuels; public Song[] songs; public Disc[] discs; public Audio[] audio;
    }
    /// <summary>
    /// Stays null until the first Load, which doubles as the loaded flag.
    /// </summary>
    private static Catalog catalog;
    private static readonly Dictionary<string, Recipe> recipes = new Dictionary<string, Recipe>();
    private static readonly Dictionary<string, Fuel> fuels = new Dictionary<string, Fuel>();
    private static readonly Dictionary<string, Song> songs = new Dictionary<string, Song>();
    private static readonly Dictionary<string, string> discs = new Dictionary<string, string>();
    private static readonly Dictionary<string, Audio> sounds = new Dictionary<string, Audio>();
    private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    /// <summary>
    /// If the asset is missing, the catalog is empty and every lookup then returns null or false.
    /// </summary>
    private static void Load() {
        if (catalog != null) return;
        var asset = Resources.Load<TextAsset>("MinecraftContainers/catalog");
        catalog = asset != null ? JsonUtility.FromJson<Catalog>(asset.text) : new Catalog();
        // Recipes are indexed once per ingredient under "kind/ingredientId", such as
        // "smelting/minecraft:iron_ore". A later recipe with the same key replaces an earlier one.
        foreach (var r in catalog.recipes ?? new Recipe[0]) foreach (var i in r.ingredients) recipes[r.kind + "/" + i] = r;
        foreach (var f in catalog.fuels ?? new Fuel[0]) fuels[f.id] = f;
        foreach (var s in catalog.songs ?? new Song[0]) songs[s.id] = s;
        foreach (var d in catalog.discs ?? new Disc[0]) discs[d.id] = d.song;
        foreach (var a in catalog.audio ?? new Audio[0]) sounds[a.id] = a;
    }
    public static Recipe Cooking(string blockId, MinecraftItemStack item) {
        Load();
        if (item == null || item.IsEmpty) return null;
        // A smoker selects smoking recipes and a blast furnace selects blasting recipes; any other
        // block id falls back to smelting.
        string kind = blockId == "minecraft:smoker" ? "smoking" : blockId == "minecraft:blast_furnace" ? "blasting" : "smelting";
        Recipe recipe; recipes.TryGetValue(kind + "/" + item.id, out recipe);
        return recipe;
    }
    public static Fuel CookingFuel(MinecraftItemStack item) { Load(); if (item == null || item.IsEmpty) return null; Fuel f; fuels.TryGetValue(item.id, out f); return f; }
    public static Song GetSong(MinecraftItemStack item) {
        Load(); if (item == null || item.IsEmpty) return null;
        // A jukebox_playable component on the item takes priority over the disc table. Its value
        // is read as an SNBT string and normalized before the song lookup.
        string id; string playable; if (item.components.TryGetValue("minecraft:jukebox_playable", out playable)) id = MinecraftCommandDispatcher.SnbtString(playable, false);
        else if (!discs.TryGetValue(item.id, out id)) return null;
        Song song; songs.TryGetValue(MinecraftItemRegistry.NormalizeId(id), out song); return song;
    }
    public static bool ValidSong(string raw) { Load(); return songs.ContainsKey(MinecraftItemRegistry.NormalizeId(MinecraftCommandDispatcher.SnbtString(raw, false))); }
    public static Sound GetSound(string id) {
        // Picks one variant at random; the int Range excludes the upper bound, so each entry is
        // equally likely.
        Load(); Audio audio; if (!sounds.TryGetValue(id, out audio) || audio.sounds.Length == 0) return null;
        return audio.sounds[UnityEngine.Random.Range(0, audio.sounds.Length)];
    }
    public static AudioClip Clip(Sound sound) {
        if (sound == null) return null;
        // Caches the load result even when it is null, so a missing path is looked up only once.
        AudioClip clip; if (!clips.TryGetValue(sound.path, out clip)) { clip = Resources.Load<AudioClip>(sound.path); clips[sound.path] = clip; }
        return clip;
    }
    public static void Play(string id, Vector3 position) {
        // This fails quietly when the id has no sound or the clip does not load.
        var sound = GetSound(id); var clip = Clip(sound); if (clip == null) return;
        var go = new GameObject("Minecraft container sound") {transform = {position = position}};
        var source = go.AddComponent<AudioSource>(); source.clip = clip; source.dopplerLevel = 0; source.spatialBlend = 1;
        source.minDistance = 2.5f; source.maxDistance = 40;
        MinecraftSoundOptions.SetSource(source, MinecraftSoundOptions.ForEvent(id), sound.volume); source.pitch = sound.pitch;
        // The temporary object outlives the clip by one second, and the source is fully 3D with no
        // Doppler shift.
        source.Play(); UnityEngine.Object.Destroy(go, clip.length + 1);
    }
}

/// <summary>
/// Slot lists take the form "[{slot:N,item:{id:...,count:...,components:{...}}},...]" and are read
/// into fixed-size arrays of stacks.
/// </summary>
public static class MinecraftContainerContents {
    /// <summary>
    /// Fills every slot with an empty, non-null stack, so callers can test IsEmpty without null
    /// checks.
    /// </summary>
    public static MinecraftItemStack[] Empty(int size) {
        var slots = new MinecraftItemStack[size];
        for (int i = 0; i < size; i++) slots[i] = new MinecraftItemStack();
        return slots;
    }
    /// <summary>
    /// Slot numbers 0 to 255 are accepted, but only those below size are stored. With size 27, slot
    /// 40 is parsed and checked, then dropped. A repeated slot keeps its last entry.
    /// </summary>
    public static MinecraftItemStack[] Parse(string raw, int size = 256, int depth = 0) {
        // Each nested container component raises depth by one, so a 17th level of nesting throws.
        if (depth > 16) throw new MinecraftCommandException("Container nesting is too deep");
        MinecraftItemStack[] slots = Empty(size); raw = raw.Trim();
        if (raw.Length < 2 || raw[0] != '[' || raw[raw.Length - 1] != ']') throw new MinecraftCommandException("Container contents must be a slot list");
        foreach (var entry in MinecraftCommandReader.SplitTopLevel(raw.Substring(1, raw.Length - 2), ',')) {
            // Blank entries are skipped, which tolerates a trailing comma such as "[{...},]".
            if (string.IsNullOrWhiteSpace(entry)) continue;
            var values = MinecraftCommandDispatcher.ComponentMap(entry.Trim()); string slotText;
            int slot; string itemText;
            if (!values.TryGetValue("slot", out slotText) || !int.TryParse(slotText, out slot) || slot < 0 || slot > 255 || !values.TryGetValue("item", out itemText)) throw new MinecraftCommandException("Invalid container slot entry");
            var item = DecodeItem(itemText, depth); if (slot < size) slots[slot] = item;
        }
        return slots;
    }
    public static MinecraftItemStack DecodeItem(string raw, int depth = 0) {
        var values = MinecraftCommandDispatcher.ComponentMap(raw); string id;
        if (!values.TryGetValue("id", out id)) throw new MinecraftCommandException("Container item needs an id");
        // The id may be quoted; it is unquoted and normalized before the registry check rejects
        // unknown items.
        id = MinecraftItemRegistry.NormalizeId(MinecraftCommandDispatcher.SnbtString(id, false));
        MinecraftItemDefinition definition; if (!MinecraftItemRegistry.TryGet(id, out definition)) throw new MinecraftCommandException("Unknown container item '" + id + "'");
        // Count defaults to 1 when absent and must be between 1 and 99.
        int count = 1; string countText; if (values.TryGetValue("count", out countText)) { if (!int.TryParse(countText, out count) || count < 1 || count > 99) throw new MinecraftCommandException("Invalid container item count"); }
        var item = new MinecraftItemStack(id, count); string components; if (values.TryGetValue("components", out components)) {
            foreach (var component in MinecraftCommandDispatcher.ComponentMap(components)) {
                string key = MinecraftItemRegistry.NormalizeId(component.Key); item.components[key] = component.Value;
                // Damage is kept in two places: as the raw component text and as the parsed
                // item.damage field. A negative or non-numeric value throws.
                if (key == "minecraft:damage") { if (!int.TryParse(component.Value, out item.damage) || item.damage < 0) throw new MinecraftCommandException("Invalid item damage"); }
                if (key == "minecraft:enchantments") foreach (var enchantment in MinecraftCommandDispatcher.ComponentMap(component.Value)) {
                    int level; if (!int.TryParse(enchantment.Value, out level)) throw new MinecraftCommandException("Invalid enchantment level");
                    item.enchantments[MinecraftItemRegistry.NormalizeId(enchantment.Key)] = level;
                }
                // The nested slot list is parsed only to check it and to enforce the depth limit.
                // It stays stored as raw component text.
                if (key == "minecraft:container") Parse(component.Value, 256, depth + 1);
            }
        }
        return item;
    }
    /// <summary>
    /// The slot number advances for every position, including null or empty ones, so gaps survive.
    /// Items {A, empty, B} encode as slots 0 and 2. An empty input gives "[]".
    /// </summary>
    public static string Encode(IEnumerable<MinecraftItemStack> items) {
        int slot = 0; var parts = new List<string>();
        foreach (var item in items) { if (item != null && !item.IsEmpty) parts.Add("{slot:" + slot + ",item:" + EncodeItem(item) + "}"); slot++; }
        return "[" + string.Join(",", parts) + "]";
    }
    public static string EncodeItem(MinecraftItemStack item) {
        var components = new Dictionary<string, string>(item.components);
        // Damage is always rewritten from the field, so a stale component value is replaced, and a
        // damage of 0 drops the component.
        if (item.damage > 0) components["minecraft:damage"] = item.damage.ToString(); else components.Remove("minecraft:damage");
        if (item.enchantments.Count > 0) components["minecraft:enchantments"] = "{" + string.Join(",", System.Linq.Enumerable.Select(item.enchantments, p => Quote(p.Key) + ":" + p.Value)) + "}";
        // An item with no components encodes as {id:"minecraft:stone",count:3}. Component values
        // are written raw, with only their keys quoted.
        return "{id:" + Quote(item.id) + ",count:" + item.count + (components.Count == 0 ? "" : ",components:{" + string.Join(",", System.Linq.Enumerable.Select(components, p => Quote(p.Key) + ":" + p.Value)) + "}") + "}";
    }
    /// <summary>
    /// Backslashes are escaped before quotes, so the backslashes added for quotes are not doubled.
    /// a"b becomes "a\"b".
    /// </summary>
    public static string Quote(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
}

/// <summary>
/// Chest parts are mirrored into Unity space, and both chests and shulker boxes are rotated to face
/// their direction about the block centre.
/// </summary>
public static class MinecraftContainerModels {
    private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
    private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
    private static readonly Dictionary<string, MinecraftBlockModels.Geometry> geometry = new Dictionary<string, MinecraftBlockModels.Geometry>();
    public static bool Supports(string id) { var k = MinecraftContainers.GetKind(id); return k == MinecraftContainers.Kind.Chest || k == MinecraftContainers.Kind.EnderChest || k == MinecraftContainers.Kind.Shulker; }
    /// <summary>
    /// Quaternion products apply the right-hand factor first, so the model is yawed 45° and then
    /// pitched 30°, then shrunk to 0.625.
    /// </summary>
    public static Matrix4x4 GuiTransform => Matrix4x4.Rotate(Quaternion.AngleAxis(30, Vector3.right) * Quaternion.AngleAxis(45, Vector3.up)) * Matrix4x4.Scale(Vector3.one * 0.625f);
    public static Matrix4x4 HandTransform(bool left, bool firstPerson) {
        float x = left ? -1 : 1;
        // The third-person pose is lifted 0.15625, tilted 75° and scaled to 0.375. The
        // first-person pose has no lift or tilt and is scaled to 0.4. The 315° yaw is negated for
        // the left hand.
        return Matrix4x4.Translate(firstPerson ? Vector3.zero : new Vector3(0, 0.15625f, 0)) * Matrix4x4.Rotate(Quaternion.AngleAxis(firstPerson ? 0 : 75, Vector3.right) * Quaternion.AngleAxis(x * 315, Vector3.up)) * Matrix4x4.Scale(Vector3.one * (firstPerson ? 0.4f : 0.375f));
    }
    private static string Value(Dictionary<string, string> state, string key, string fallback) { string value; return state == null || !state.TryGetValue(key, out value) ? fallback : value; }
    /// <summary>
    /// Shulker names drop the 12-character "_shulker_box" suffix, so "red_shulker_box" maps to
    /// "shulker/shulker_red". Chests pick a variant, and every variant except ender appends the
    /// type for double halves, such as "chest/trapped_left".
    /// </summary>
    private static string TextureName(string id, string type) { var name = id.Substring(id.IndexOf(':') + 1); if (MinecraftContainers.IsShulker(id)) return "shulker/" + (name == "shulker_box" ? "shulker" : "shulker_" + name.Substring(0, name.Length - 12)); var variant = name == "ender_chest" ? "ender" : name == "trapped_chest" ? "trapped" : name.Contains("copper") ? name.Contains("oxidized") ? "copper_oxidized" : name.Contains("weathered") ? "copper_weathered" : name.Contains("exposed") ? "copper_exposed" : "copper" : "normal"; return "chest/" + variant + (variant == "ender" || type == "single" ? "" : "_" + type); }
    private static Material Material(string id, string type) {
        string name = TextureName(id, type); Material material; if (materials.TryGetValue(name, out material)) return material;
        // Point filtering and clamping keep the low-resolution atlas crisp and stop edge texels
        // from bleeding.
        Texture2D texture = MinecraftGuiAssets.Load<Texture2D>("MinecraftContainers/Textures/" + name); if (texture != null) { texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp; }
        // The MinecraftBlock resource shader is preferred, with a fallback to the shader found by
        // name.
        material = new Material(Resources.Load<Shader>("MinecraftBlock") ?? Shader.Find("Minecraft/SourceBlock")) {name = "26.3 container " + name, mainTexture = texture};
        materials[name] = material; return material;
    }
    /// <summary>
    /// Reports ready when the single-chest material is already cached; otherwise it asks the asset
    /// loader to prepare the texture.
    /// </summary>
    public static bool PrepareIcon(string id) { return materials.ContainsKey(TextureName(id, "single")) || MinecraftGuiAssets.Prepare<Texture2D>("MinecraftContainers/Textures/" + TextureName(id, "single")); }
    private static Mesh Cube(string name, float x, float y, float z, float width, float height, float depth, float u, float v, bool chest) {
        // Meshes are cached by name, so each name's dimensions are fixed by the first call.
        Mesh mesh; if (meshes.TryGetValue(name, out mesh)) return mesh;
        var model = new MinecraftEntityModels.Model { id = name, width = 64, height = 64 };
        MinecraftEntityModels.Part part = new MinecraftEntityModels.Part { name = name, cubes = new[] { new MinecraftEntityModels.Cube { uv = new[] { u, v }, min = new[] { x, y, z }, size = new[] { width, height, depth } } } };
        mesh = MinecraftEntityModels.Build(model, part);
        if (name.StartsWith("chest_left_", StringComparison.Ordinal) || name.StartsWith("chest_right_", StringComparison.Ordinal)) {
            // Double-chest halves lose one face, six triangle indices, as emitted by Build: face 2
            // for the left half and face 4 for the right.
            int removed = name.StartsWith("chest_left_", StringComparison.Ordinal) ? 2 : 4;
            var triangles = new List<int>(mesh.triangles); triangles.RemoveRange(removed * 6, 6); mesh.SetTriangles(triangles, 0);
        }
        // Scaling by (1,-1,-1) equals a 180° turn about X. With two axes negated, the triangle
        // winding stays valid.
        if (chest) { var vertices = mesh.vertices; for (int i = 0; i < vertices.Length; i++) vertices[i] = Vector3.Scale(vertices[i], new Vector3(1, -1, -1)); mesh.vertices = vertices; mesh.RecalculateNormals(); mesh.RecalculateBounds(); }
        meshes[name] = mesh; return mesh;
    }
    private static Mesh Piece(bool shulker, string type, string piece) {
        if (shulker) return piece == "base" ? Cube("shulker_base", -8, -8, -8, 16, 8, 16, 0, 28, false) : Cube("shulker_lid", -8, -16, -8, 16, 12, 16, 0, 0, false);
        // Measured in 1/16-block pixels, a left half spans x 0 to 15 and a right half spans 1 to
        // 16, so the pair meets across the block border. A single chest spans 1 to 15.
        float left = type == "left" ? 0 : 1, width = type == "single" ? 14 : 15;
        if (piece == "base") return Cube("chest_" + type + "_base", left, 0, 1, width, 10, 14, 0, 19, true);
        if (piece == "lid") return Cube("chest_" + type + "_lid", left, 0, 0, width, 5, 14, 0, 0, true);
        // The latch is 2 pixels wide at the centre of a single chest. On a double chest, each half
        // carries a 1-pixel piece at the shared edge.
        return Cube("chest_" + type + "_lock", type == "single" ? 7 : type == "left" ? 0 : 15, -2, 14, type == "single" ? 2 : 1, 4, 1, 0, 0, true);
    }
    /// <summary>
    /// A shulker box turns its up axis toward the facing, while a chest looks along it with Y kept
    /// up.
    /// </summary>
    private static Quaternion Facing(string facing, bool shulker) { var d = new Vector3(MinecraftContainers.Direction(facing).x, MinecraftContainers.Direction(facing).y, MinecraftContainers.Direction(facing).z); return shulker ? Quaternion.FromToRotation(Vector3.up, d) : Quaternion.LookRotation(d, Vector3.up); }
    public static MinecraftBlockModels.Geometry Build(string id, Dictionary<string, string> state = null, bool item = false) {
        // Items always render as a single model facing south for chests and up for shulker boxes.
        // Placed blocks default to facing north for chests and up for shulker boxes.
        bool shulker = MinecraftContainers.IsShulker(id); string type = item ? "single" : Value(state, "type", "single"); string facing = item ? (shulker ? "up" : "south") : Value(state, "facing", shulker ? "up" : "north");
        // The returned geometry is shared by every caller with the same id, type and facing, such
        // as "minecraft:chest/left/north", so callers must not modify it.
        string key = id + "/" + type + "/" + facing; MinecraftBlockModels.Geometry shared; if (geometry.TryGetValue(key, out shared)) return shared;
        // Rotates about the block centre (0.5, 0.5, 0.5), so the model stays inside its cell.
        var rotation = Facing(facing, shulker); var orient = Matrix4x4.TRS(Vector3.one * 0.5f, rotation, Vector3.one) * Matrix4x4.Translate(-Vector3.one * 0.5f);
        var instances = new List<CombineInstance>();
        foreach (var piece in shulker ? new[] { "base", "lid" } : new[] { "base", "lid", "lock" }) {
            // Lid and lock sit 9 pixels up (0.5625) and 1 pixel forward. Shulker parts are centred
            // on x and z.
            var offset = shulker ? new Vector3(0.5f, 0, 0.5f) : piece == "base" ? Vector3.zero : new Vector3(0, 0.0625f * 9, 0.0625f);
            instances.Add(new CombineInstance { mesh = Piece(shulker, type, piece), transform = orient * Matrix4x4.Translate(offset) });
        }
        // Merging submeshes is allowed because every piece uses the one material from Material.
        var combined = new Mesh { name = "26.3 container " + key }; combined.CombineMeshes(instances.ToArray(), true, true);
        shared = new MinecraftBlockModels.Geometry { mesh = combined, materials = new[] { Material(id, type) } }; geometry[key] = shared; return shared;
    }
    /// <summary>
    /// Unlike Build, this keeps each piece as its own object so the lid and latch can move. The
    /// parent must not be null.
    /// </summary>
    public static GameObject Create(Transform parent, string id, Dictionary<string, string> state, float units) {
        bool shulker = MinecraftContainers.IsShulker(id); string type = Value(state, "type", "single"), facing = Value(state, "facing", shulker ? "up" : "north");
        var root = new GameObject("26.3 container model"); root.transform.SetParent(parent, false); root.transform.localScale = Vector3.one * units;
        var center = new GameObject("Facing").transform; center.SetParent(root.transform, false); center.localPosition = Vector3.one * 0.5f; center.localRotation = Facing(facing, shulker);
        Transform lid = null, latch = null;
        foreach (var piece in shulker ? new[] { "base", "lid" } : new[] { "base", "lid", "lock" }) {
            // Offsets are shifted by half a block because the pieces hang from the centred Facing
            // pivot.
            var go = new GameObject(piece); go.transform.SetParent(center, false); go.transform.localPosition = (shulker ? new Vector3(0.5f, 0, 0.5f) : piece == "base" ? Vector3.zero : new Vector3(0, 0.0625f * 9, 0.0625f)) - Vector3.one * 0.5f;
            go.AddComponent<MeshFilter>().sharedMesh = Piece(shulker, type, piece); go.AddComponent<MeshRenderer>().sharedMaterial = Material(id, type); if (piece == "lid") lid = go.transform; if (piece == "lock") latch = go.transform;
        }
        // If no container block is found yet, the visual looks for one again every frame.
        root.AddComponent<MinecraftContainerVisual>().Initialize(parent.GetComponentInParent<MinecraftContainerBlock>(), lid, latch, shulker);
        return root;
    }
}

/// <summary>
/// The lid and latch share the same local position, so copying the lid rotation onto the latch
/// keeps them hinged together.
/// </summary>
public sealed class MinecraftContainerVisual : MonoBehaviour {
    private MinecraftContainerBlock data; private Transform lid, latch; private Vector3 lidPosition; private bool shulker;
    public void Initialize(MinecraftContainerBlock owner, Transform lidTransform, Transform lockTransform, bool box) { data = owner; lid = lidTransform; latch = lockTransform; lidPosition = lid.localPosition; shulker = box; }
    private void LateUpdate() {
        // Does nothing until an owning block and a lid exist.
        if (data == null) data = GetComponentInParent<MinecraftContainerBlock>(); if (data == null || lid == null) return;
        // At open 1, a shulker lid has risen half a block and turned -270° about its vertical
        // axis.
        float value = data.open; if (shulker) { lid.localPosition = lidPosition + Vector3.up * (value * 0.5f); lid.localRotation = Quaternion.Euler(0, -270 * value, 0); return; }
        // Uses cubic ease-out: open 0.5 gives 1 - 0.5³ = 0.875, so the lid swings -78.75°.
        float eased = 1 - Mathf.Pow(1 - value, 3); lid.localRotation = Quaternion.Euler(-90 * eased, 0, 0); if (latch != null) latch.localRotation = lid.localRotation;
    }
}

/// <summary>
/// Holds per-block state shared by the container systems and the visual; items is the slot array.
/// </summary>
public sealed class MinecraftContainerBlock : MonoBehaviour {
    public MinecraftItemStack[] items;
    public MinecraftPlacedBlock Block;
    public MinecraftContainers Owner;
    /// <summary>
    /// Unregisters from its owner so a destroyed block is no longer tracked.
    /// </summary>
    void OnDestroy() { if (Owner != null) Owner.Forget(this); }
    public bool initialized, sourceApplied, removed, powered, playing;
    public int scheduled = -1, cooldown, burn, burnTotal, cook, cookTotal = 200, songTicks, openers, ticked, lastInteractedSlot = -1;
    /// <summary>
    /// MinecraftContainerVisual reads open every frame as lid progress, where 0 is closed and 1 is
    /// fully open.
    /// </summary>
    public float earnedExperience, open, previousOpen;
    public string customName, lastRecipe;
    public readonly Dictionary<string, float> recipeExperience = new Dictionary<string, float>();
    public readonly Dictionary<string, int> cookedRecipes = new Dictionary<string, int>();
    public int brewFuel, brewTime, totalBrewFuel = 20, totalBrewTime = 400;
    public float brewSpeed = 1; public string brewIngredient;
    public AudioSource music; public BoxCollider extension;
}

/// <summary>
/// Both input forms and the encoder index sides by their order in Sides.
/// </summary>
public static class MinecraftPotDecorations {
    public static readonly string[] Sides = { "back", "left", "right", "front" };
    /// <summary>
    /// Accepts either a positional list "[a,b,c,d]" in Sides order or a map such as "{front:...}".
    /// Blank or null input gives four empty sides, and a fifth list entry throws.
    /// </summary>
    public static MinecraftItemStack[] Parse(string raw) {
        var sides = MinecraftContainerContents.Empty(4); if (string.IsNullOrWhiteSpace(raw)) return sides; raw = raw.Trim();
        if (raw.StartsWith("[", StringComparison.Ordinal)) { var entries = MinecraftCommandReader.SplitTopLevel(raw.Substring(1, raw.Length - 2), ','); if (entries.Count > 4) throw new MinecraftCommandException("A pot has four decorated sides"); for (int i = 0; i < entries.Count; i++) if (!string.IsNullOrWhiteSpace(entries[i])) sides[i] = ReadSide(entries[i]); }
        else foreach (var part in MinecraftCommandDispatcher.ComponentMap(raw)) { int index = Array.IndexOf(Sides, part.Key); if (index < 0) throw new MinecraftCommandException("Unknown pot decoration side '" + part.Key + "'"); sides[index] = ReadSide(part.Value); }
        return sides;
    }
    private static MinecraftItemStack ReadSide(string raw) {
        // A side can be a full item compound or a bare, possibly quoted id. Its count is then
        // forced to 1.
        var side = raw.TrimStart().StartsWith("{", StringComparison.Ordinal) ? MinecraftContainerContents.DecodeItem(raw) : new MinecraftItemStack(MinecraftCommandDispatcher.SnbtString(raw, false));
        if (side.IsEmpty || MinecraftItemRegistry.Get(side.id) == null) throw new MinecraftCommandException("Unknown pot decoration item '" + side.id + "'");
        side.count = 1; return side;
    }
    /// <summary>
    /// Writes only non-empty sides as a map in Sides order, so empty positions are omitted rather
    /// than kept. The sides array must have at least four entries.
    /// </summary>
    public static string Encode(MinecraftItemStack[] sides) { return "{" + string.Join(",", System.Linq.Enumerable.Where(Array.ConvertAll(Sides, s => sides[Array.IndexOf(Sides, s)].IsEmpty ? null : s + ":" + EncodeSide(sides[Array.IndexOf(Sides, s)])), s => s != null)) + "}"; }
    /// <summary>
    /// Encodes a clone whose count is set to 1 before it is written.
    /// </summary>
    private static string EncodeSide(MinecraftItemStack side) { var clone = side.Clone(); clone.count = 1; return MinecraftContainerContents.EncodeItem(clone); }
}
