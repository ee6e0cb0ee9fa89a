/*
 * Loads a block catalog from a JSON text resource on first use into static dictionaries of block
 * definitions, item-to-block links, tool materials and tags, and lets callers add custom blocks at
 * run time, including generated school tiles. Ids passed to the lookups gain a "minecraft:"
 * namespace when they have none. Block states are turned into cache keys from a per-block layout,
 * so model parts and collision boxes are built once per distinct key and then reused; registering
 * over an existing id clears that block's cached entries. Mining speed, harvest checks and
 * experience combine tool-name parsing with tag membership. Collision shapes come from
 * hand-written boxes for several block classes, and otherwise from the rotated element bounds of
 * the resolved models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// All state is static and shared by every caller; catalog reads go through Load, directly or via
/// Get, so the first such call fills the dictionaries.
/// </summary>
public static class MinecraftBlockCatalog
{
    /// <summary>
    /// Shape of one tool entry in the JSON; speed is what MiningSpeed returns on a matching
    /// mineable tag, and incorrectBlocks vetoes harvesting in CanHarvest.
    /// </summary>
    [Serializable] private class Tool { public string material; public float speed; public int durability; public string[] incorrectBlocks; }
    /// <summary>
    /// Each tag becomes a HashSet under its id; HasTag namespaces both the tag and the block id
    /// before comparing, so stored values must be full ids to match.
    /// </summary>
    [Serializable] private class Tag { public string id; public string[] values; }
    /// <summary>
    /// Root object of the JSON; Load treats any null array here as empty.
    /// </summary>
    [Serializable] private class File { public MinecraftBlockDefinition[] blocks; public Tool[] tools; public Tag[] tags; }

    /// <summary>
    /// Keyed by the id exactly as loaded or registered; Get namespaces the requested id before
    /// looking it up.
    /// </summary>
    private static readonly Dictionary<string, MinecraftBlockDefinition> definitions = new Dictionary<string, MinecraftBlockDefinition>();
    /// <summary>
    /// Keyed by the material prefix that MaterialFor derives from an item id, such as "wood" or
    /// "iron".
    /// </summary>
    private static readonly Dictionary<string, Tool> materials = new Dictionary<string, Tool>();
    private static readonly Dictionary<string, HashSet<string>> blockTags = new Dictionary<string, HashSet<string>>();
    private static readonly Dictionary<string, Material> customMaterials = new Dictionary<string, Material>();
    /// <summary>
    /// Maps a school tile signature to its generated id so the same material setup reuses one
    /// block.
    /// </summary>
    private static readonly Dictionary<string, string> materialIds = new Dictionary<string, string>();
    private static readonly HashSet<string> uniformSchoolTiles = new HashSet<string>();
    /// <summary>
    /// Set at the start of Load, so a missing resource is not retried and the catalog stays empty.
    /// </summary>
    private static bool loaded;

    /// <summary>
    /// Item id to the first block that claimed it; later blocks with the same item id do not
    /// replace it.
    /// </summary>
    private static readonly Dictionary<string, MinecraftBlockDefinition> items = new Dictionary<string, MinecraftBlockDefinition>();
    /// <summary>
    /// Per-block description of the state: properties are the sorted default-state keys, selectors
    /// the sorted keys used by any part condition.
    /// </summary>
    private sealed class StateLayout
    {
        public string[] properties;
        public string[] selectors;
        public readonly Dictionary<string,string> defaults = new Dictionary<string,string>();
    }

    private static readonly Dictionary<string, StateLayout> layouts = new Dictionary<string, StateLayout>();
    /// <summary>
    /// Model and collision caches are keyed by StateKey output, which starts with the block id, so
    /// ClearStateCache can find every entry of one block.
    /// </summary>
    private static readonly Dictionary<string, List<MinecraftBlockModelReference>> modelStates = new Dictionary<string, List<MinecraftBlockModelReference>>();
    private static readonly Dictionary<string, List<Bounds>> collisionStates = new Dictionary<string, List<Bounds>>();
    /// <summary>
    /// These counters rise only on cache misses, while ItemLookupCount rises on every ForItem call.
    /// </summary>
    public static int ModelStateBuildCount { get; private set; }
    public static int CollisionStateBuildCount { get; private set; }
    public static int ItemLookupCount { get; private set; }
    /// <summary>
    /// Examples: "stone" becomes "minecraft:stone", "school:x" is kept, and null or "" become
    /// "minecraft:air".
    /// </summary>
    private static string Id(string id) { return string.IsNullOrEmpty(id) ? "minecraft:air" : id.Contains(":") ? id : "minecraft:" + id; }
    private static void Load()
    {
        if (loaded) return; loaded = true;
        TextAsset asset = Resources.Load<TextAsset>("MinecraftBlocks/catalog"); if (asset == null) return;
        File data = JsonUtility.FromJson<File>(asset.text);
        foreach (MinecraftBlockDefinition block in data.blocks ?? new MinecraftBlockDefinition[0])
        {
            // Disabled items never reach definitions or items.
            if (MinecraftItemRegistry.IsDisabledItem(block.id)) continue;
            // A later entry with the same id replaces an earlier one.
            definitions[block.id] = block;
            // The air block never gets an item link.
            if (!string.IsNullOrEmpty(block.itemId) && block.id!="minecraft:air" && !items.ContainsKey(block.itemId)) items[block.itemId] = block;
        }
        // Wall variants of supported heads copy item, loot and name from their floor form, e.g.
        // "minecraft:skeleton_wall_skull" reads from "minecraft:skeleton_skull"; the items map was
        // filled before this loop and is not changed here.
        foreach (MinecraftBlockDefinition block in definitions.Values)
        {
            MinecraftBlockDefinition floor;
            if (!MinecraftMobHeads.Supports(block.id) || !block.id.Contains("_wall_")
                || !definitions.TryGetValue(block.id.Replace("_wall_", "_"), out floor)) continue;
            block.itemId = floor.itemId;
            block.lootResource = floor.lootResource;
            block.displayName = floor.displayName;
        }
        MinecraftBlockDefinition creakingHeart;
        // This default state is set in code and replaces whatever the JSON gave.
        if(definitions.TryGetValue("minecraft:creaking_heart", out creakingHeart))
            creakingHeart.defaultState = new[]{new MinecraftBlockProperty{key="axis",value="y"},
                new MinecraftBlockProperty{key="creaking_heart_state",value="uprooted"},
                new MinecraftBlockProperty{key="natural",value="false"}};
        foreach (Tool tool in data.tools ?? new Tool[0]) materials[tool.material] = tool;
        foreach (Tag tag in data.tags ?? new Tag[0]) blockTags[tag.id] = new HashSet<string>(tag.values ?? new string[0]);
    }
    /// <summary>
    /// Returns the dictionary's live value view, so blocks registered later show up in it.
    /// </summary>
    public static IEnumerable<MinecraftBlockDefinition> All { get { Load(); return definitions.Values; } }
    public static MinecraftBlockDefinition Get(string id) { Load(); MinecraftBlockDefinition block; return definitions.TryGetValue(Id(id), out block) ? block : null; }
    public static bool TryGet(string id, out MinecraftBlockDefinition definition) { definition = Get(id); return definition != null; }
    /// <summary>
    /// Does not call Load; only materials stored by RegisterCustom are found.
    /// </summary>
    public static bool TryGetCustomMaterial(string id, out Material material) { return customMaterials.TryGetValue(Id(id), out material); }

    /// <summary>
    /// Adds or replaces a block. On replacement, the layout, cached models and collisions are
    /// dropped first so stale state keys are not served. The item link is moved only if it pointed
    /// at the replaced block, and a new link is made only when the item id is free.
    /// </summary>
    public static void RegisterCustom(MinecraftBlockDefinition definition, Material material)
    {
        Load();
        if (definition == null || string.IsNullOrEmpty(definition.id)) throw new ArgumentException("A block id is required");
        MinecraftBlockDefinition previous;
        if (definitions.TryGetValue(definition.id, out previous))
        {
            layouts.Remove(definition.id);
            ClearStateCache(modelStates, definition.id);
            ClearStateCache(collisionStates, definition.id);
            MinecraftBlockDefinition item;
            // The identity check keeps an item link that another block owns.
            if (!string.IsNullOrEmpty(previous.itemId) && items.TryGetValue(previous.itemId, out item) && item == previous) items.Remove(previous.itemId);
        }
        definitions[definition.id] = definition;
        customMaterials[definition.id] = material;
        MinecraftBlockItemVisuals.Invalidate(definition.id);
        if (!string.IsNullOrEmpty(definition.itemId) && !items.ContainsKey(definition.itemId)) items[definition.itemId] = definition;
    }

    public static string RegisterSchoolTile(string kind, Material material, float worldCellSize = 2.5f)
    {
        Load();
        // Example: "school:floor_tile" becomes "floor"; kind must be non-empty because kind[0] is
        // read below.
        kind = kind.Replace("school:", "").Replace("_tile", "");
        // Stripping " (Instance)" lets an instanced copy match its source material.
        string materialSignature = material != null ? material.name.Replace(" (Instance)", "") : "missing";
        bool logicallyUniform = kind == "floor"
            || (kind == "ceiling" && materialSignature == "BlackCeiling")
            || materialSignature == "WhiteBrickWall" || materialSignature == "WhiteBrickWallThin"
            || materialSignature == "Dark_WhiteBrickWall" || materialSignature == "White";
        bool thinWall = materialSignature == "WhiteBrickWallThin";
        // A thin wall shares the WhiteBrickWall name, but the ":thin" suffix added below keeps its
        // signature apart.
        if (thinWall) materialSignature = "WhiteBrickWall";
        // Example: kind "wall" with "WhiteBrickWallThin (Instance)", texture "Bricks" and white
        // colour gives "wall:WhiteBrickWall:Bricks:FFFFFFFF:thin".
        string signature = kind + ":" + materialSignature + ":" + (material != null && material.mainTexture != null ? material.mainTexture.name : "none");
        if (material != null && material.HasProperty("_Color")) signature += ":" + ColorUtility.ToHtmlStringRGBA(material.color);
        if (thinWall) signature += ":thin";
        string id;
        // An existing id is reused only if its stored material still has a texture; otherwise the
        // hash below rebuilds the same id and RegisterCustom replaces the block.
        if (materialIds.TryGetValue(signature, out id) && customMaterials.TryGetValue(id, out Material existing) && existing != null && existing.mainTexture != null) return id;

        // 32-bit FNV-1a over the signature's UTF-16 chars, so one signature always yields the same
        // id.
        uint hash = 2166136261u;
        foreach (char c in signature) { hash ^= c; hash *= 16777619u; }
        // Gives ids like "school:floor_tile_" followed by eight hex digits.
        id = "school:" + kind + "_tile_" + hash.ToString("x8");
        // "floor" becomes "School Floor".
        string name = "School " + char.ToUpperInvariant(kind[0]) + kind.Substring(1);
        MinecraftBlockDefinition block = new MinecraftBlockDefinition
        {
            id = id, itemId = id, displayName = name, hardness = 1.5f, blastResistance = 6f,
            friction = .6f, speedFactor = 1f, jumpFactor = 1f, blockClass = "SchoolTile",
            collisionKind = "full", collisionExact = true,
            propertiesKnown = true, defaultState = new MinecraftBlockProperty[0],
            parts = new MinecraftBlockPart[0], tags = new string[0]
        };
        // thinWall is true only for a non-null material, so copying is possible; the caller's
        // material keeps its scale and only the copy gets 2x2 tiling.
        if (thinWall)
        {
            material = new Material(material){name="WhiteBrickWall"};
            material.mainTextureScale=new Vector2(2f,2f);
        }
        RegisterCustom(block, material);
        // The signature is recorded only after registration succeeds.
        materialIds[signature] = id;
        if (logicallyUniform) uniformSchoolTiles.Add(id);
        MinecraftItemRegistry.RegisterCustom(new MinecraftItemDefinition
        {
            id = id, displayName = name, maxStack = 64, modelId = "block/" + id.Substring(7)
        }, material != null ? material.mainTexture : null);
        return id;
    }

    public static bool IsUniformSchoolTile(string id) { return id != null && uniformSchoolTiles.Contains(id); }

    /// <summary>
    /// Uniform tiles lose their "school:tile_uv" component. Ceiling tiles with a stored material go
    /// to NormalizeCeiling, and other stacks are left unchanged.
    /// </summary>
    public static void NormalizeSchoolTile(MinecraftItemStack stack)
    {
        if (stack == null) return;
        if (IsUniformSchoolTile(stack.id))
        {
            if(stack.components!=null) stack.components.Remove("school:tile_uv");
            return;
        }
        Material material;
        if (stack.id != null && stack.id.StartsWith("school:ceiling_tile_", StringComparison.Ordinal)
            && customMaterials.TryGetValue(stack.id, out material))
            MinecraftSchoolTileVariants.NormalizeCeiling(stack, material);
    }

    /// <summary>
    /// Copies the block's defaults and then lays the overrides on top, keeping keys the defaults
    /// lack; an unknown id yields only the overrides.
    /// </summary>
    public static Dictionary<string, string> State(string id, Dictionary<string, string> overrides = null)
    {
        var result = new Dictionary<string, string>();
        MinecraftBlockDefinition block = Get(id);
        if (block != null) foreach (var property in block.defaultState ?? new MinecraftBlockProperty[0]) result[property.key] = property.value;
        if (overrides != null) foreach (var item in overrides) result[item.Key] = item.Value;
        return result;
    }

    private static void ClearStateCache<T>(Dictionary<string,T> cache,string id)
    {
        // The ";" check keeps "stone" from clearing "stone_bricks"; ToArray snapshots the keys
        // before removal.
        foreach(var key in cache.Keys.Where(k=>k==id || k.StartsWith(id+";",StringComparison.Ordinal)).ToArray()) cache.Remove(key);
    }

    /// <summary>
    /// Built once per block id and kept until RegisterCustom replaces that block.
    /// </summary>
    private static StateLayout Layout(MinecraftBlockDefinition block)
    {
        StateLayout layout;
        if(layouts.TryGetValue(block.id,out layout)) return layout;
        layout=new StateLayout(); var conditioned=new HashSet<string>();
        foreach(var p in block.defaultState??new MinecraftBlockProperty[0]) layout.defaults[p.key]=p.value;
        // Gathers every property name named in any condition group of any part.
        foreach(var part in block.parts??new MinecraftBlockPart[0])
            foreach(var group in part.conditions??new MinecraftBlockCondition[0])
                foreach(var p in group.values??new MinecraftBlockProperty[0]) conditioned.Add(p.key);
        // Ordinal sorting fixes the key order, so equal states give equal cache keys.
        layout.properties=layout.defaults.Keys.OrderBy(x=>x,StringComparer.Ordinal).ToArray();
        layout.selectors=conditioned.OrderBy(x=>x,StringComparer.Ordinal).ToArray();
        return layouts[block.id]=layout;
    }

    /// <summary>
    /// Example: defaults facing=north and half=bottom, selectors [facing], state {facing:east,
    /// waterlogged:true}. The selector key is "id;facing=east" and the full key is
    /// "id;facing=east;half=bottom;waterlogged=true".
    /// </summary>
    private static string StateKey(MinecraftBlockDefinition block, Dictionary<string,string> state, bool selectorOnly)
    {
        StateLayout layout=Layout(block); string[] keys=selectorOnly?layout.selectors:layout.properties;
        // With nothing to vary, the bare id is the key.
        if(keys.Length==0 && (selectorOnly || state==null || state.Count==0)) return block.id;
        var result=new StringBuilder(block.id);
        foreach(var key in keys)
        {
            // Missing values fall back to the default; a selector with no default appends an empty
            // value.
            string value; if(state==null || !state.TryGetValue(key,out value)) layout.defaults.TryGetValue(key,out value);
            result.Append(';').Append(key).Append('=').Append(value);
        }
        if(!selectorOnly && state!=null)
        {
            List<string> extra=null;
            // State keys outside the defaults are added in sorted order, so collision entries
            // still differ by them.
            foreach(string key in state.Keys) if(!layout.defaults.ContainsKey(key))
            {
                if(extra==null) extra=new List<string>(); extra.Add(key);
            }
            if(extra!=null)
            {
                extra.Sort(StringComparer.Ordinal);
                foreach(string key in extra) result.Append(';').Append(key).Append('=').Append(state[key]);
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// Returns a copy so callers can change the list without touching the cache.
    /// </summary>
    public static List<MinecraftBlockModelReference> GetModelInstances(string id, Dictionary<string, string> state = null)
    { return new List<MinecraftBlockModelReference>(ModelInstances(id,state)); }
    /// <summary>
    /// Returns the cached list itself, so internal callers must not modify it.
    /// </summary>
    internal static IReadOnlyList<MinecraftBlockModelReference> ModelInstances(string id, Dictionary<string, string> state = null)
    {
        MinecraftBlockDefinition block = Get(id); if (block == null) return Array.Empty<MinecraftBlockModelReference>();
        // Only selector properties decide part visibility, so the key uses them alone and states
        // that differ elsewhere share an entry.
        string key=StateKey(block,state,true); List<MinecraftBlockModelReference> cached;
        if(modelStates.TryGetValue(key,out cached)) return cached;
        List<MinecraftBlockModelReference> result = new List<MinecraftBlockModelReference>();
        Dictionary<string,string> values = State(id, state);
        foreach (MinecraftBlockPart part in block.parts ?? new MinecraftBlockPart[0])
        {
            // A part shows when any condition group has all its properties matched; "north|south"
            // accepts either value. A part with no condition groups never shows, because Any over
            // an empty list is false.
            bool visible = (part.conditions ?? new MinecraftBlockCondition[0]).Any(group => (group.values ?? new MinecraftBlockProperty[0]).All(property =>
                values.TryGetValue(property.key, out string actual) && property.value.Split('|').Contains(actual)));
            if (visible && part.models != null && part.models.Length > 0)
            {
                // Only the first model of a visible part is used.
                result.Add(part.models[0]);
                // Without multipart, the first visible part decides the result.
                if (!block.multipart) break;
            }
        }
        modelStates[key]=result; ModelStateBuildCount++;
        return result;
    }

    public static IEnumerable<string> TagIds { get { Load(); return blockTags.Keys; } }
    public static bool HasTag(string blockId, string tag) { Load(); HashSet<string> set; return blockTags.TryGetValue(Id(tag), out set) && set.Contains(Id(blockId)); }

    /// <summary>
    /// Example: "minecraft:wooden_pickaxe" gives prefix "wooden", which maps to "wood"; an id with
    /// no underscore gives null.
    /// </summary>
    private static Tool MaterialFor(string itemId)
    {
        Load();
        string item = Id(itemId).Replace("minecraft:", "");
        int separator = item.IndexOf('_');
        if (separator < 0) return null;
        string material = item.Substring(0, separator);
        if (material == "wooden") material = "wood";
        if (material == "golden") material = "gold";
        Tool tool;
        return materials.TryGetValue(material, out tool) ? tool : null;
    }
    private static string ToolKind(string itemId)
    {
        string id = Id(itemId);
        // The leading underscore keeps "_axe" from matching a pickaxe id; non-tools give "".
        foreach (string kind in new[] { "pickaxe", "axe", "shovel", "hoe", "sword" }) if (id.EndsWith("_" + kind, StringComparison.Ordinal)) return kind;
        return "";
    }
    /// <summary>
    /// Shears and swords use fixed tiers, and other tools return their material speed only on a
    /// block tagged mineable for their kind.
    /// </summary>
    public static float MiningSpeed(string itemId, string blockId)
    {
        string item = Id(itemId), block = Id(blockId); string kind = ToolKind(item);
        if (item == "minecraft:shears")
        {
            if (block == "minecraft:cobweb" || HasTag(block, "shears_extreme_breaking_speed")) return 15f;
            if (HasTag(block, "shears_major_breaking_speed")) return 5f;
            if (HasTag(block, "shears_minor_breaking_speed")) return 2f;
            return 1f;
        }
        if (kind == "sword")
        {
            if (block == "minecraft:cobweb") return 15f;
            if (HasTag(block, "sword_instantly_mines")) return float.MaxValue;
            return HasTag(block, "sword_efficient") ? 1.5f : 1f;
        }
        Tool tool = MaterialFor(item);
        // Example: "iron_pickaxe" on a block in "minecraft:mineable/pickaxe" returns the "iron"
        // speed; anything else returns 1.
        return tool != null && kind.Length > 0 && HasTag(block, "mineable/" + kind) ? tool.speed : 1f;
    }
    /// <summary>
    /// Unknown blocks can't be harvested, and blocks that don't require the right tool can be
    /// harvested with any item or none.
    /// </summary>
    public static bool CanHarvest(string itemId, string blockId)
    {
        MinecraftBlockDefinition definition = Get(blockId); if (definition == null) return false;
        if (!definition.requiresCorrectTool) return true;
        string item = Id(itemId); string kind = ToolKind(item);
        if (Id(blockId) == "minecraft:cobweb" && (kind == "sword" || item == "minecraft:shears")) return true;
        Tool tool = MaterialFor(item);
        // incorrectBlocks entries are compared with the namespaced block id, and a veto falls
        // through to false.
        if (tool != null && kind.Length > 0 && !(tool.incorrectBlocks ?? new string[0]).Contains(Id(blockId))) return HasTag(blockId, "mineable/" + kind);
        return false;
    }
    public static List<MinecraftItemStack> GetDrops(string blockId, MinecraftItemStack tool, Dictionary<string, string> state = null)
    { return MinecraftBlockLoot.GetDrops(blockId,tool,state); }
    public static int GetExperienceDrop(string blockId, MinecraftItemStack tool)
    {
        // Gives 0 for an unknown block, a silk touch tool or a block the tool can't harvest; &&
        // binds tighter than ||.
        MinecraftBlockDefinition block = Get(blockId); if (block == null || tool != null && tool.GetEnchantment("silk_touch") > 0 || !CanHarvest(tool == null ? null : tool.id, blockId)) return 0;
        // The integer Random.Range excludes its maximum, so the +1 makes it inclusive: min 0 and
        // max 2 gives 0, 1 or 2.
        return UnityEngine.Random.Range(block.experienceMin, block.experienceMax + 1);
    }
    public static MinecraftBlockDefinition ForItem(string itemId) { Load(); ItemLookupCount++; MinecraftBlockDefinition block; return items.TryGetValue(Id(itemId), out block) ? block : null; }

    /// <summary>
    /// Converts 0..16 pixel coordinates to block units; Box(0,0,0,16,8,16) has centre
    /// (0.5,0.25,0.5) and size (1,0.5,1).
    /// </summary>
    private static Bounds Box(float x0, float y0, float z0, float x1, float y1, float z1)
    {
        return new Bounds(new Vector3((x0 + x1) / 32f, (y0 + y1) / 32f, (z0 + z1) / 32f), new Vector3(x1 - x0, y1 - y0, z1 - z0) / 16f);
    }
    /// <summary>
    /// Special blocks are handled before the definition lookup and are not cached; the rest are
    /// cached, and a copy is returned.
    /// </summary>
    public static List<Bounds> GetCollisionBoxes(string id, Dictionary<string, string> state = null)
    {
        if (Id(id) == "minecraft:powder_snow") return new List<Bounds>();
        if (Id(id) == "minecraft:pitcher_crop")
        {
            string half;
            if (state != null && state.TryGetValue("half", out half) && half == "upper") return new List<Bounds>();
            // An age that is missing or unparsable counts as 0; y = -1 reaches below the block.
            int age = state != null && state.TryGetValue("age", out string ageText) && int.TryParse(ageText, out int parsed) ? parsed : 0;
            // Java: bottom age 0 is 5..11x3, bottom ages 1..3 are 3..13x5.
            return new List<Bounds>{age==0 ? Box(5,-1,5,11,3,11) : Box(3,-1,3,13,5,13)};
        }
        if (MinecraftMobHeads.Supports(id)) return MinecraftMobHeads.Collision(id,state);
        if (MinecraftSigns.IsWallHanging(Id(id))) return MinecraftSigns.CollisionBoxes(Id(id),state);
        MinecraftBlockDefinition block = Get(id); if (block == null || block.noCollision || block.collisionKind == "none") return new List<Bounds>();
        // Full blocks ignore state, so one entry per id is enough.
        string cacheKey=block.collisionKind=="full"?block.id:StateKey(block,state,false);
        List<Bounds> cached; if(!collisionStates.TryGetValue(cacheKey,out cached)) { cached=BuildCollisionBoxes(id,state); collisionStates[cacheKey]=cached; CollisionStateBuildCount++; }
        return new List<Bounds>(cached);
    }

    /// <summary>
    /// Bell, container and gate checks come before the collisionKind shapes, so they take priority.
    /// </summary>
    private static List<Bounds> BuildCollisionBoxes(string id, Dictionary<string,string> state)
    {
        var result = new List<Bounds>(); MinecraftBlockDefinition block = Get(id); if (block == null || block.noCollision) return result;
        Dictionary<string, string> values = State(id, state);
        if (block.collisionKind == "none") return result;
        if (block.blockClass == "BellBlock") return MinecraftDecorations.BellCollision(values);
        string type; MinecraftContainers.Kind container=MinecraftContainers.GetKind(block.id);
        if(container==MinecraftContainers.Kind.Pot) {result.Add(Box(1,0,1,15,16,15));return result;} // 1..15x16.
        if(container==MinecraftContainers.Kind.Shulker) {result.Add(Box(0,0,0,16,16,16));return result;} // ShulkerBoxBlock.java shape.
        if(container==MinecraftContainers.Kind.Chest || container==MinecraftContainers.Kind.EnderChest)
        {
            float px0=1,pz0=1,px1=15,pz1=15;
            if(container==MinecraftContainers.Kind.Chest && values.TryGetValue("type",out type) && (type=="left"||type=="right"))
            {
                string facing;values.TryGetValue("facing",out facing);Vector3Int f=MinecraftContainers.Direction(facing);
                // The partner is perpendicular to facing, negated for "right"; if f were (0,0,1),
                // "left" gives (-1,0,0) and px0 moves to 0.
                Vector3Int partner=new Vector3Int(-f.z,0,f.x)*(type=="left"?1:-1);
                // The box stretches to the edge facing the partner, so both halves meet with no
                // gap.
                if(partner.x<0)px0=0;else if(partner.x>0)px1=16;
                if(partner.z<0)pz0=0;else if(partner.z>0)pz1=16;
            }
            result.Add(Box(px0,0,pz0,px1,14,pz1)); return result;
        }
        if (block.blockClass == "FenceGateBlock")
        {
            if (values.TryGetValue("open", out type) && type == "true") return result; // Gates expose no collision when open.
            string facing; values.TryGetValue("facing", out facing);
            // 24 pixels is 1.5 blocks; the gate's thin side lies along the facing axis.
            result.Add(facing == "east" || facing == "west" ? Box(6, 0, 0, 10, 24, 16) : Box(0, 0, 6, 16, 24, 10));
            return result;
        }
        if (block.collisionKind == "full") { result.Add(Box(0,0,0,16,16,16)); return result; }
        if (block.collisionKind == "slab")
        { values.TryGetValue("type", out type); result.Add(type == "top" ? Box(0,8,0,16,16,16) : type == "double" ? Box(0,0,0,16,16,16) : Box(0,0,0,16,8,16)); return result; }
        if (block.collisionKind == "carpet") { result.Add(Box(0,0,0,16,1,16)); return result; }
        if (block.blockClass == "SnowLayerBlock")
        {
            // A failed parse sets layers to 0, so no box is made; 1 layer has none, and 5 layers
            // gives 8 pixels, half a block.
            int layers=1; if(values.TryGetValue("layers",out type)) int.TryParse(type,out layers);
            if(layers>1) result.Add(Box(0,0,0,16,(layers-1)*2,16));
            return result;
        }
        if (block.blockClass == "FarmBlock" || block.blockClass == "FarmlandBlock" || block.blockClass == "DirtPathBlock") { result.Add(Box(0,0,0,16,15,16)); return result; }
        if (block.blockClass == "SoulSandBlock" || block.blockClass == "MudBlock") { result.Add(Box(0,0,0,16,14,16)); return result; }
        if (block.blockClass == "CactusBlock") { result.Add(Box(1,0,1,15,15,15)); return result; }
        if (block.blockClass == "HoneyBlock") { result.Add(Box(1,0,1,15,15,15)); return result; }
        if (block.blockClass == "FenceBlock" || block.blockClass == "WallBlock" || block.blockClass == "IronBarsBlock")
        {
            bool wall = block.blockClass == "WallBlock";
            bool bars = block.blockClass == "IronBarsBlock";
            // Post spans: bars 7..9 and 16 high, walls 4..12 and fences 6..10, both 24 high.
            float inner = bars ? 7 : wall ? 4 : 6, outer = 16 - inner, height = bars ? 16 : 24;
            // Walls without a post collide only along their connections.
            if (!wall || !values.TryGetValue("up", out type) || type != "false") result.Add(Box(inner, 0, inner, outer, height, outer));
            // Each connection adds an arm from the centre to that edge; any value but "false" or
            // "none" counts as connected.
            foreach (string connection in new[] { "north", "south", "west", "east" })
                if (values.TryGetValue(connection, out type) && type != "false" && type != "none")
                    result.Add(connection == "north" ? Box(inner, 0, 0, outer, height, 8)
                        : connection == "south" ? Box(inner, 0, 8, outer, height, 16)
                        : connection == "west" ? Box(0, 0, inner, 8, height, outer) : Box(8, 0, inner, 16, height, outer));
            return result;
        }
        // Other blocks use the resolved model's element bounds; flat elements are skipped.
        foreach (MinecraftBlockModelReference reference in ModelInstances(id, state))
            foreach (Bounds collider in VisualBoxes(reference))
                if (collider.size.x > 0 && collider.size.y > 0 && collider.size.z > 0) result.Add(collider);
        return result;
    }
    /// <summary>
    /// Each element becomes an axis-aligned box that encloses its rotated corners, so rotated
    /// elements get larger boxes.
    /// </summary>
    private static IEnumerable<Bounds> VisualBoxes(MinecraftBlockModelReference reference)
    {
        MinecraftBlockModels.Model model = MinecraftBlockModels.GetModel(reference.model); if (model == null || model.elements == null) yield break;
        // Blockstate model X/Y rotations are clockwise in Java, while Unity's
        // angle arguments are counter-clockwise, so the variant rotation is negated.
        Quaternion variant = Quaternion.Euler(-reference.x,-reference.y,0);
        foreach (MinecraftBlockModels.Element element in model.elements)
        {
            Vector3 from = new Vector3(element.from_[0], element.from_[1], element.from_[2]) / 16f;
            Vector3 to = new Vector3(element.to[0], element.to[1], element.to[2]) / 16f;
            Vector3 axis = element.rotationAxis == "x" ? Vector3.right : element.rotationAxis == "y" ? Vector3.up : Vector3.forward;
            // The element turns about its own origin, given in pixels like from and to.
            Quaternion rotation = Quaternion.AngleAxis(element.rotationAngle, axis);
            Vector3 origin = new Vector3(element.rotationOrigin[0], element.rotationOrigin[1], element.rotationOrigin[2]) / 16f;
            Bounds bounds = default(Bounds); bool initialized = false;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose from or to on x, y and z, which covers all eight
                // corners.
                Vector3 corner = new Vector3((i & 1) == 0 ? from.x : to.x, (i & 2) == 0 ? from.y : to.y, (i & 4) == 0 ? from.z : to.z);
                // The element rotation comes first, then the variant rotation about the block
                // centre (0.5,0.5,0.5).
                corner = variant*(rotation * (corner - origin) + origin - Vector3.one * .5f) + Vector3.one * .5f;
                if (!initialized) { bounds = new Bounds(corner, Vector3.zero); initialized = true; } else bounds.Encapsulate(corner);
            }
            yield return bounds;
        }
    }
}
