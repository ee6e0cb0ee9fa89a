// The game rules and the id registries that commands read: rules with their defaults, and entity types, damage types, tags and enchantments drawn from the project's own catalogs.
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The world's game rules, integer or boolean. Ids are accepted with or without "minecraft:".
/// </summary>
public static class MinecraftCommandRules
{
    static readonly Dictionary<string, int> IntDefaults = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        { "random_tick_speed", 3 }, { "max_block_modifications", 32768 }, { "max_command_sequence_length", 65536 }
    };

    static readonly Dictionary<string, bool> BoolDefaults = new Dictionary<string, bool>(StringComparer.Ordinal)
    {
        { "keep_inventory", false }, { "immediate_respawn", false }, { "mob_griefing", true }, { "block_drops", true },
        { "mob_drops", true }, { "entity_drops", true }, { "spawn_mobs", true }, { "tnt_explodes", true },
        { "send_command_feedback", true }, { "spawn_wardens", true }, { "show_death_messages", true },
        { "projectiles_can_break_blocks", true }, { "natural_health_regeneration", true }, { "freeze_damage", true },
        { "fire_damage", true }, { "fall_damage", true }, { "drowning_damage", true },
        { "ender_pearls_vanish_on_death", true }, { "command_block_output", true },
        { "block_explosion_drop_decay", true }, { "mob_explosion_drop_decay", true }, { "tnt_explosion_drop_decay", false },
        { "water_source_conversion", true }, { "lava_source_conversion", false }
    };

    static readonly Dictionary<string, int> ints = new Dictionary<string, int>(IntDefaults, StringComparer.Ordinal);
    static readonly Dictionary<string, bool> bools = new Dictionary<string, bool>(BoolDefaults, StringComparer.Ordinal);

    /// <summary>
    /// The rule ids without namespace, integer rules first.
    /// </summary>
    public static IEnumerable<string> Keys => IntDefaults.Keys.Concat(BoolDefaults.Keys);

    static string Id(string id) { return id.StartsWith("minecraft:", StringComparison.Ordinal) ? id.Substring(10) : id; }

    public static bool IsInteger(string id) { return ints.ContainsKey(Id(id)); }

    /// <summary>
    /// An unknown id, or one of the other kind, throws KeyNotFoundException.
    /// </summary>
    public static int GetInt(string id) { return ints[Id(id)]; }
    public static bool GetBool(string id) { return bools[Id(id)]; }

    public static void SetInt(string id, int value)
    {
        id = Id(id);
        if (!ints.ContainsKey(id)) throw new KeyNotFoundException("Unknown integer game rule " + id);
        ints[id] = value;
    }

    public static void SetBool(string id, bool value)
    {
        id = Id(id);
        if (!bools.ContainsKey(id)) throw new KeyNotFoundException("Unknown boolean game rule " + id);
        bools[id] = value;
    }

    public static void Reset()
    {
        foreach (var pair in IntDefaults) ints[pair.Key] = pair.Value;
        foreach (var pair in BoolDefaults) bools[pair.Key] = pair.Value;
    }
}

/// <summary>
/// The ids that command arguments are checked against. Each list is built on first use from the
/// catalog that already holds it.
/// </summary>
public static class MinecraftCommandRegistry
{
    public sealed class Tag
    {
        public string id;
        public HashSet<string> values;
    }

    public sealed class Enchantment
    {
        public string id;
        public int maxLevel;
        /// <summary>
        /// The items that may carry it, and the enchantments it cannot be combined with.
        /// </summary>
        public string[] supported, exclusive;
    }

    static HashSet<string> entityTypes;
    static List<Tag> itemTags, entityTags;
    static Dictionary<string, Enchantment> enchantments;

    /// <summary>
    /// The player and every "minecraft:" entity the school can summon. The school's own characters
    /// are listed apart, in MinecraftEntityWorld.SchoolIds.
    /// </summary>
    public static IEnumerable<string> EntityTypes => entityTypes ?? (entityTypes = new HashSet<string>(
        MinecraftEntityWorld.SummonableIds.Where(id => id.StartsWith("minecraft:", StringComparison.Ordinal))
            .Concat(new[] { "minecraft:player" })));

    public static IEnumerable<string> DamageTypes => MinecraftDamageTypes.Ids;

    /// <summary>
    /// The block catalog's tags, keeping the blocks that are also items, as the block game's item
    /// tags mirror its block tags (#minecraft:logs, #minecraft:wool, ...).
    /// </summary>
    public static IEnumerable<Tag> ItemTags
    {
        get
        {
            if (itemTags != null) return itemTags;
            var blocks = MinecraftBlockCatalog.All.Select(b => b.id).Where(id => MinecraftItemRegistry.TryGet(id, out _)).ToList();
            itemTags = MinecraftBlockCatalog.TagIds.Select(id => new Tag
                { id = id, values = new HashSet<string>(blocks.Where(block => MinecraftBlockCatalog.HasTag(block, id))) })
                .Where(tag => tag.values.Count > 0).ToList();
            return itemTags;
        }
    }

    /// <summary>
    /// #minecraft:undead, from the entity definitions' undead flag.
    /// </summary>
    public static IEnumerable<Tag> EntityTags => entityTags ?? (entityTags = new List<Tag>
    {
        new Tag { id = "minecraft:undead", values = new HashSet<string>(MinecraftEntityWorld.Definitions.Where(d => d.undead).Select(d => d.id)) }
    });

    /// <summary>
    /// The enchanting catalog's enchantments; an item counts as supported where the catalog lists
    /// it as a primary item.
    /// </summary>
    public static IEnumerable<Enchantment> Enchantments => EnchantmentTable.Values;

    /// <summary>
    /// Null for an unknown id; a bare id is read in the "minecraft:" namespace.
    /// </summary>
    public static Enchantment GetEnchantment(string id)
    {
        Enchantment enchantment;
        return EnchantmentTable.TryGetValue(MinecraftItemRegistry.NormalizeId(id), out enchantment) ? enchantment : null;
    }

    static Dictionary<string, Enchantment> EnchantmentTable => enchantments ?? (enchantments =
        MinecraftEnchanting.All.ToDictionary(e => e.id, e => new Enchantment
        {
            id = e.id, maxLevel = e.maxLevel,
            supported = e.primary ?? Array.Empty<string>(), exclusive = e.exclusive ?? Array.Empty<string>()
        }));
}
