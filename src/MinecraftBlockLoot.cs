/*
 * Works out which item stacks a block drops when broken with a given tool by interpreting a JSON
 * loot table loaded from Resources. GetDrops resolves the block and checks that it can be
 * harvested, then walks the table's pools. Each pool is gated by its conditions, and each roll
 * picks one weighted entry. Entry expands that entry into stacks, and Apply runs item functions at
 * entry, pool and table level. Condition, Count and ToolPredicate evaluate predicates and number
 * providers against a per-call Context holding the block id, tool and block state. Parsed tables
 * and named predicates are memoized in a static cache keyed by resource path.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

static public class MinecraftBlockLoot
{
    private static readonly Dictionary<string, object> cache = new();

    static private object Load(string path)
    {
        // A cached null is returned too, so a path whose asset is missing is only passed to
        // Resources.Load once.
        if (cache.TryGetValue(path, out object cached)) return cached;
        TextAsset asset = Resources.Load<TextAsset>(path);
        object parsed = asset == null ? null : MinecraftBlockJson.Read(asset.text);
        cache[path] = parsed;
        return parsed;
    }

    private static Dictionary<string, object> Map(object value) => value as Dictionary<string, object>;
    /// <summary>
    /// Returns null when the value is not a map or lacks the key, so chained lookups on absent data
    /// fall through to null instead of throwing.
    /// </summary>
    private static object Get(object value, string key) => Map(value) is { } dict && dict.TryGetValue(key, out object result) ? result : null;
    private static string Str(object value) => value as string ?? "";
    private static string Type(object value) => Str(Get(value, "type")).Replace("minecraft:", "");
    /// <summary>
    /// Lets fields such as "conditions" or "functions" hold either one object or an array: an array
    /// is used as is, null becomes empty, and any single value becomes a one-element sequence.
    /// </summary>
    private static IEnumerable<object> List(object value) => value is List<object> list ? list : value == null ? new object[0] : new[] { value };
    /// <summary>
    /// Only a double counts as a number; any other value, including a missing one, yields the
    /// fallback.
    /// </summary>
    private static double Number(object value, double fallback = 0) => value is double result ? result : fallback;

    static public List<MinecraftItemStack> GetDrops(string blockId, MinecraftItemStack tool, Dictionary<string, string> state = null)
    {
        var drops = new List<MinecraftItemStack>();
        var block = MinecraftBlockCatalog.Get(blockId);
        if (block == null) return drops;
        // Custom blocks skip loot tables and the harvest check, dropping one of their own item.
        if (block.IsCustom) { drops.Add(new MinecraftItemStack(block.itemId)); return drops; }
        string path = block.lootResource;
        // A banner with no loot path borrows the standing banner's table, e.g. "red_wall_banner"
        // looks up "red_banner".
        if (string.IsNullOrEmpty(path) && MinecraftBanner.IsBanner(blockId)) path = MinecraftBlockCatalog.Get(blockId.Replace("_wall_banner", "_banner"))?.lootResource;
        if (!MinecraftBlockCatalog.CanHarvest(tool?.id, blockId) || string.IsNullOrEmpty(path)) return drops;
        object table = Load(path);
        if (table == null) return drops;
        var context = new Context { blockId = block.id, tool = tool, state = MinecraftBlockCatalog.State(blockId, state) };
        foreach (object pool in List(Get(table, "pools")))
        {
            // The singular key wins when both the singular and plural keys are present.
            if (!Condition(Get(pool, "condition") ?? Get(pool, "conditions"), context)) continue;
            // A pool without "rolls" rolls once.
            int rolls = Count(Get(pool, "rolls"), context, 1);
            for (int i = 0; i < rolls; i++)
            {
                // Entry conditions are re-evaluated on every roll, so random conditions can differ
                // between rolls.
                var entries = List(Get(pool, "entries")).Where(e => Condition(Get(e, "condition") ?? Get(e, "conditions"), context)).ToList();
                if (entries.Count == 0) continue;
                // Negative or missing weights count as 0 and 1 respectively.
                int total = entries.Sum(e => Mathf.Max(0, (int)Number(Get(e, "weight"), 1)));
                int winner = Random.Range(0, Mathf.Max(1, total));
                object entry = entries[0];
                // Walks cumulative weights: with weights 1 and 3 (total 4) and winner 2, the first
                // leaves 1 and the second leaves -2, so the second is chosen. If every weight is
                // 0, winner stays 0 and entries[0] is kept.
                foreach (object candidate in entries) { winner -= Mathf.Max(0, (int)Number(Get(candidate, "weight"), 1)); if (winner < 0) { entry = candidate; break; } }
                var produced = new List<MinecraftItemStack>();
                // Passes check false because this entry's own conditions were already filtered
                // above.
                Entry(entry, context, produced, false);
                Apply(Get(pool, "modifier") ?? Get(pool, "functions"), context, produced);
                drops.AddRange(produced);
            }
        }
        // Table-level functions run over every stack gathered from all pools.
        Apply(Get(table, "modifier") ?? Get(table, "functions"), context, drops);
        // Stacks emptied by functions, such as a count set to 0, are dropped here.
        return drops.Where(s => !s.IsEmpty).ToList();
    }

    private sealed class Context
    {
        public string blockId; public MinecraftItemStack tool; public Dictionary<string, string> state;
        public int Enchantment(string id) => tool?.GetEnchantment(id) ?? 0;
    }

    /// <summary>
    /// Returns whether the entry produced anything, except that "empty" returns true with no
    /// stacks. Unknown types and unregistered item names return false. "alternatives" stops at the
    /// first child that produces something, "sequence" stops at the first child that fails, and
    /// "group" runs every child.
    /// </summary>
    static private bool Entry(object entry, Context context, List<MinecraftItemStack> result, bool check = true)
    {
        if (check && !Condition(Get(entry, "condition") ?? Get(entry, "conditions"), context)) return false;
        string type = Type(entry);
        var produced = new List<MinecraftItemStack>();
        if (type == "item")
        {
            string id = Str(Get(entry, "name"));
            if (MinecraftItemRegistry.Get(id) == null) return false;
            produced.Add(new MinecraftItemStack(id));
        }
        else if (type == "alternatives")
        {
            foreach (object child in List(Get(entry, "children"))) if (Entry(child, context, produced)) break;
        }
        else if (type == "group" || type == "sequence")
        {
            foreach (object child in List(Get(entry, "children"))) if (!Entry(child, context, produced) && type == "sequence") break;
        }
        else return type == "empty";
        // Entry functions act only on this entry's own output before it joins the caller's list.
        Apply(Get(entry, "modifier") ?? Get(entry, "functions"), context, produced);
        result.AddRange(produced);
        return produced.Count > 0;
    }

    static private bool Condition(object condition, Context context)
    {
        if (condition == null) return true;
        if (condition is List<object>) return List(condition).All(c => Condition(c, context));
        // A string names a predicate file under MinecraftBlocks/Predicates; if that file is
        // missing, the condition fails.
        if (condition is string called) { object raw = Load("MinecraftBlocks/Predicates/" + called.Replace("minecraft:", "")); return raw != null && Condition(raw, context); }
        string type = Type(condition);
        switch (type)
        {
            case "survives_explosion": return true;
            case "inverted": return !Condition(Get(condition, "term"), context);
            case "any_of": return List(Get(condition, "terms")).Any(c => Condition(c, context));
            case "all_of": return List(Get(condition, "terms")).All(c => Condition(c, context));
            case "match_tool": return ToolPredicate(Get(condition, "predicate"), context);
            case "match_block":
            case "block_state_property":
                // For both condition types the block list is optional, and a "#" prefix matches by
                // block tag instead of by id.
                object blocks = Get(condition, "blocks") ?? Get(condition, "block");
                if (blocks != null && !List(blocks).Any(v =>
                {
                    string block = Str(v);
                    return block.StartsWith("#")
                        ? MinecraftBlockCatalog.HasTag(context.blockId, block[1..])
                        : block == context.blockId;
                })) return false;
                var state = Map(Get(condition, "state") ?? Get(condition, "properties"));
                if (state == null) return true;
                // Each required property must be present in the block state and satisfy
                // RangeMatch.
                foreach (var pair in state) if (!context.state.TryGetValue(pair.Key, out string value) || !RangeMatch(value, pair.Value)) return false;
                return true;
            // A missing chance reads as 0, so the condition never passes.
            case "random_chance": return Random.value < Number(Get(condition, "chance"));
            case "table_bonus":
                var chances = List(Get(condition, "chances")).ToList();
                // Indexes the chance list by enchantment level, clamped to the last entry: with
                // three chances and level 5, index 2 is used.
                return chances.Count > 0 && Random.value < Number(chances[Mathf.Min(chances.Count - 1, context.Enchantment(Str(Get(condition, "enchantment"))))]);
            // Passes only for an empty predicate map; a missing predicate gives null and fails.
            case "entity_properties": return Map(Get(condition, "predicate"))?.Count == 0;
        }
        // Unrecognized condition types fail.
        return false;
    }

    /// <summary>
    /// A string requirement must match exactly. Otherwise the value must parse as an
    /// invariant-culture number and equal a double, or fall within inclusive min/max bounds, either
    /// of which may be absent; e.g. "7" meets {min: 5}.
    /// </summary>
    static private bool RangeMatch(string value, object required)
    {
        if (required is string s) return value == s;
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)) return false;
        if (required is double d) return n == d;
        return n >= Number(Get(required, "min"), double.NegativeInfinity) && n <= Number(Get(required, "max"), double.PositiveInfinity);
    }

    static private bool ToolPredicate(object predicate, Context context)
    {
        if (context.tool == null || context.tool.IsEmpty) return false;
        object items = Get(predicate, "items");
        // A "#" id looks up an item tag in the command registry, and an unknown tag fails.
        if (items != null && !List(items).Any(item => { string id = Str(item); return id.StartsWith("#") ? MinecraftCommandRegistry.ItemTags.FirstOrDefault(t => t.id == id[1..])?.values.Contains(context.tool.id) == true : id == context.tool.id; })) return false;
        var enchantments = Map(Get(predicate, "predicates"));
        // Any sub-predicate other than "minecraft:enchantments" fails the match. Each listed
        // enchantment requirement needs at least one id whose level satisfies "levels", which
        // defaults to exactly 1.
        if (enchantments != null) foreach (var pair in enchantments) if (pair.Key != "minecraft:enchantments") return false;
        else foreach (object enchantment in List(pair.Value)) if (!List(Get(enchantment, "enchantments")).Any(id => RangeMatch(context.Enchantment(Str(id)).ToString(), Get(enchantment, "levels") ?? 1d))) return false;
        return true;
    }

    static private int Count(object number, Context context, int fallback = 0)
    {
        if (number == null) return fallback;
        if (number is double d) return Mathf.FloorToInt((float)d);
        string type = Type(number);
        // Random.Range on ints excludes its maximum, so the +1 makes both bounds inclusive: min 1
        // and max 3 give 1 to 3.
        if (type == "uniform") return Random.Range(Count(Get(number, "min"), context), Count(Get(number, "max"), context) + 1);
        // Counts successes over n trials, each with probability p.
        if (type == "binomial") { int n = Count(Get(number, "n"), context), wins = 0; double p = Number(Get(number, "p")); for (int i = 0; i < n; i++) if (Random.value < p) wins++; return wins; }
        return type == "constant" ? Count(Get(number, "value"), context) : fallback;
    }

    static private void Apply(object functions, Context context, List<MinecraftItemStack> items)
    {
        foreach (object function in List(functions))
        {
            // Function conditions are checked once per function, not once per stack.
            if (!Condition(Get(function, "condition") ?? Get(function, "conditions"), context)) continue;
            string type = Type(function);
            foreach (MinecraftItemStack stack in items) switch (type)
            {
                case "set_count": stack.count = Count(Get(function, "count"), context) + (Get(function, "add") is true ? stack.count : 0); break;
                // A plain number sets the count outright, while a range clamps it; a missing max
                // leaves it unbounded above.
                case "limit_count": object limit = Get(function, "limit"); if (limit is double fixedLimit) stack.count = (int)fixedLimit; else stack.count = Mathf.Clamp(stack.count, (int)Number(Get(limit, "min")), (int)Number(Get(limit, "max"), int.MaxValue)); break;
                case "apply_bonus":
                {
                    int level = context.Enchantment(Str(Get(function, "enchantment")));
                    string formula = Str(Get(function, "formula")).Replace("minecraft:", "");
                    object p = Get(function, "parameters");
                    // The multiplier is 1 plus max(0, r-1) for r from 0 to level+1: at level 2, r
                    // is 0 to 3, giving a multiplier of 1 to 3.
                    if (formula == "ore_drops" && level > 0) stack.count *= Mathf.Max(0, Random.Range(0, level + 2) - 1) + 1;
                    else if (formula == "uniform_bonus_count") stack.count += Random.Range(0, level * (int)Number(Get(p, "bonusMultiplier"), 1) + 1);
                    else if (formula == "binomial_with_bonus_count")
                    {
                        // Runs level plus "extra" trials, adding one item for each success.
                        int extra = level + (int)Number(Get(p, "extra")); double probability = Number(Get(p, "probability"));
                        for (int i = 0; i < extra; i++) if (Random.value < probability) stack.count++;
                    }
                    break;
                }
                case "copy_state":
                    var values = new List<string>();
                    foreach (object property in List(Get(function, "properties"))) if (context.state.TryGetValue(Str(property), out string value)) values.Add(Str(property) + ":" + value);
                    // Writes a "{key:value,...}" string only when at least one listed property
                    // exists in the block state.
                    if (values.Count > 0) stack.components["minecraft:block_state"] = "{" + string.Join(",", values) + "}";
                    break;
                case "copy_components":
                    // Only banners copy values, and only from a "block_entity" source, taking each
                    // included name's value from the block state.
                    if (MinecraftBanner.IsBanner(context.blockId) && Str(Get(function, "source")) == "block_entity")
                        foreach (object name in List(Get(function, "include")))
                            if (context.state.TryGetValue(Str(name), out string value)) stack.components[Str(name)] = value;
                    break;
            }
        }
    }
}
