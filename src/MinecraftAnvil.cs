/*
 * Computes the outcome of an anvil operation on an input stack, an optional addition and a name: a
 * material repair, a same-item or book merge of durability and enchantments, and a rename, each
 * adding to a level cost. Evaluate drives the whole path. It calls Load for the repair-material
 * and per-enchantment fee tables, Enchantments to read levels from a normal item or a
 * stored-enchantment book, ValidName and Quote for the custom name, and RepairCost with
 * IncreasedRepairCost for the prior-work penalty. Its Result carries the cost and an output stack
 * that stays empty whenever there is no valid result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>Extracted anvil recipes, mergeable components, repair penalties, and naming from server 26.3.</summary>
public static class MinecraftAnvil
{
    /// <summary>
    /// JSON shapes read by JsonUtility from the catalog asset; a Repair lists the material ids that
    /// can repair the item with its id, and a Fee gives the per-level cost of one enchantment id.
    /// </summary>
    [Serializable] sealed class Repair { public string id; public string[] items; }
    [Serializable] sealed class Fee { public string id; public int cost; }
    [Serializable] sealed class Catalog { public Repair[] repairs; public Fee[] enchantments; }

    /// <summary>
    /// Item id to accepted material ids, and enchantment id to per-level fee; both are filled once
    /// by Load, and a later catalog entry with the same id replaces an earlier one.
    /// </summary>
    static readonly Dictionary<string, HashSet<string>> repairs = new Dictionary<string, HashSet<string>>();
    static readonly Dictionary<string, int> fees = new Dictionary<string, int>();
    static bool loaded;

    static void Load()
    {
        // loaded is set only at the end, so a missing asset throws on every call until it exists.
        if (loaded) return;
        TextAsset asset = Resources.Load<TextAsset>("MinecraftUI/workstations/catalog");
        if (asset == null) throw new InvalidOperationException("Source workstation catalog is missing");
        Catalog catalog = JsonUtility.FromJson<Catalog>(asset.text);
        foreach (Repair repair in catalog.repairs) repairs[repair.id] = new HashSet<string>(repair.items);
        foreach (Fee fee in catalog.enchantments) fees[fee.id] = fee.cost;
        loaded = true;
    }
    public static bool IsRepairMaterial(MinecraftItemStack item, MinecraftItemStack material)
    {
        Load();
        // Empty materials never count, and an item id absent from the repair table has no
        // materials at all.
        return item != null && material != null && !material.IsEmpty && repairs.TryGetValue(item.id, out var values) && values.Contains(material.id);
    }
    public static int RepairCost(MinecraftItemStack item)
    {
        // A missing component, or one TrySnbtInt cannot parse, counts as no prior work, and
        // negative values are clamped to zero.
        if (item == null || !item.components.TryGetValue("minecraft:repair_cost", out string raw) ||
            !MinecraftCommandDispatcher.TrySnbtInt(raw, out int value)) return 0;
        return Math.Max(0, value);
    }
    public static int IncreasedRepairCost(int previous)
    {
        // Doubles and adds one in long arithmetic so the result saturates at int.MaxValue instead
        // of wrapping; 0 becomes 1, 1 becomes 3, 3 becomes 7.
        return (int)Math.Min(int.MaxValue, (long)previous * 2L + 1L);
    }
    public static Dictionary<string, int> Enchantments(MinecraftItemStack item)
    {
        // Ordinary items return a new dictionary copied from their map; books instead read
        // stored_enchantments, keeping only levels above zero and normalising ids.
        if (item.id != "minecraft:enchanted_book")
            return new Dictionary<string, int>(item.enchantments);
        var result = new Dictionary<string, int>();
        if (item.components.TryGetValue("minecraft:stored_enchantments", out string raw))
            foreach (var pair in MinecraftCommandDispatcher.ComponentMap(raw))
                if (MinecraftCommandDispatcher.TrySnbtInt(pair.Value, out int level) && level > 0)
                    result[MinecraftItemRegistry.NormalizeId(pair.Key)] = level;
        return result;
    }
    static string EnchantmentComponent(Dictionary<string, int> values)
    {
        // Produces a compound such as {"a":3,"b":1} with invariant digits, so the text does not
        // depend on the machine culture.
        return "{" + string.Join(",", values.Select(p => Quote(p.Key) + ":" + p.Value.ToString(CultureInfo.InvariantCulture))) + "}";
    }
    public static string Quote(string value)
    {
        // Backslashes are escaped first; doing it after the quote and newline replacements would
        // double the backslashes those replacements add.
        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") + "\"";
    }
    public static string ValidName(string value)
    {
        if (value == null) return null;
        // Drops characters below space, DEL and the section sign, then rejects the name with null
        // if what remains is still longer than the registry limit.
        string cleaned = new string(value.Where(c => c >= ' ' && c != 127 && c != '\u00a7').ToArray());
        return cleaned.Length <= MinecraftItemRegistry.MaxAnvilNameLength ? cleaned : null;
    }
    /// <summary>
    /// A default Result, with zero cost and an empty stack, is what Evaluate returns for every case
    /// that has no output.
    /// </summary>
    public sealed class Result { public int cost; public int repairItemCount; public bool onlyRenaming; public MinecraftItemStack stack = new MinecraftItemStack(); }

    /// <summary>Evaluates the complete server merge/repair order for the first first-class result slot.</summary>
    public static Result Evaluate(MinecraftItemStack input, MinecraftItemStack addition, string name, bool creative)
    {
        Load();
        Result result = new Result();
        if (input == null || input.IsEmpty) return result;
        addition = addition ?? new MinecraftItemStack();
        MinecraftItemStack output = input.Clone();
        var enchants = Enchantments(output);
        int cost = 0, renameCount = 0;
        // The prior-work penalties of both inputs are summed in long and added to the operation
        // cost only at the end.
        long repairPriority = (long)RepairCost(input) + RepairCost(addition);
        bool damageable = output.MaxDamage > 0 && !output.Unbreakable;

        if (!addition.IsEmpty)
        {
            bool storedBook = addition.id == "minecraft:enchanted_book" ||
                addition.components.ContainsKey("minecraft:stored_enchantments");
            if (damageable && IsRepairMaterial(input, addition))
            {
                // Server repair consumes a quarter-durability step for each available material item.
                int step = Math.Min(Math.Max(0, output.damage), output.MaxDamage / 4);
                if (step <= 0) return result;
                int used = 0;
                // Each material item removes up to a quarter of MaxDamage and adds one to cost;
                // with MaxDamage 100 and damage 60 the steps are 25, 25 and 10, so three items are
                // used, or two leaving damage 10. An undamaged item, or one whose quarter rounds
                // to zero, already returned no result.
                for (; step > 0 && used < addition.count; ++used)
                {
                    output.damage -= step;
                    ++cost;
                    step = Math.Min(output.damage, output.MaxDamage / 4);
                }
                result.repairItemCount = used;
            }
            else
            {
                // Without a book-like addition, merging needs the same id and a damageable item;
                // any addition carrying stored_enchantments counts as a book.
                if (!storedBook && (output.id != addition.id || !damageable)) return result;
                if (damageable && !storedBook)
                {
                    // Combined durability is both items' remaining durability plus 12 percent:
                    // with MaxDamage 100, input damage 70 and addition damage 50 this is 30 + 50 +
                    // 12 = 92, so damage becomes 8 and cost rises by 2.
                    int remaining = Math.Max(0, input.MaxDamage - input.damage) +
                        Math.Max(0, addition.MaxDamage - addition.damage) + output.MaxDamage * 12 / 100;
                    int wanted = Math.Max(0, output.MaxDamage - remaining);
                    if (wanted < output.damage) { output.damage = wanted; cost += 2; }
                }
                bool merged = false, rejected = false;
                foreach (var pair in Enchantments(addition))
                {
                    var definition = MinecraftCommandRegistry.GetEnchantment(pair.Key);
                    if (definition == null) continue;
                    int oldLevel = enchants.TryGetValue(pair.Key, out int current) ? current : 0;
                    // Equal levels go up by one, otherwise the higher wins: 2 with 2 gives 3, 1
                    // with 3 gives 3; capping to maxLevel happens only after acceptance.
                    int level = oldLevel == pair.Value ? pair.Value + 1 : Math.Max(oldLevel, pair.Value);
                    bool acceptable = creative || input.id == "minecraft:enchanted_book" ||
                        definition.supported.Contains(input.id);
                    // Each existing enchantment listed as exclusive in either direction adds one
                    // to cost, even when the incoming one is then rejected.
                    foreach (string existing in enchants.Keys)
                    {
                        if (existing == pair.Key) continue;
                        var other = MinecraftCommandRegistry.GetEnchantment(existing);
                        if (!(definition.exclusive ?? Array.Empty<string>()).Contains(existing) &&
                            (other == null || !(other.exclusive ?? Array.Empty<string>()).Contains(pair.Key))) continue;
                        acceptable = false; ++cost;
                    }
                    if (!acceptable) { rejected = true; continue; }
                    merged = true;
                    level = Math.Min(level, definition.maxLevel);
                    enchants[pair.Key] = level;
                    // Enchantments missing from the fee table cost 1 per level; from a book the
                    // fee is halved but kept at least 1, so fee 4 at level 3 adds 6.
                    int fee = fees.TryGetValue(pair.Key, out int value) ? value : 1;
                    if (storedBook) fee = Math.Max(1, fee / 2);
                    cost += fee * level;
                    // A multi-item input stack resets cost to 40 after each merged enchantment,
                    // which the later threshold turns into no output outside creative mode.
                    if (input.count > 1) cost = 40;
                }
                // If every enchantment conflicts, the native result slot is empty.
                if (rejected && !merged) return new Result();
            }
        }

        name = ValidName(name);
        if (!string.IsNullOrWhiteSpace(name)) // native null name is absence; blank is an active removal request
        {
            // A name equal to the current display name costs nothing; a different one is stored
            // quoted in custom_name.
            if (name != input.DisplayName) { renameCount = 1; ++cost; output.components["minecraft:custom_name"] = Quote(name); }
        }
        else if (input.components.ContainsKey("minecraft:custom_name")) { renameCount = 1; ++cost; output.components.Remove("minecraft:custom_name"); }

        // A zero operation cost means nothing changed, so the result has zero cost and an empty
        // stack regardless of prior work.
        result.cost = cost <= 0 ? 0 : (int)Math.Max(0, Math.Min(int.MaxValue, repairPriority + cost));
        if (cost <= 0) return result;
        // When the rename is the only charge, the total is capped at 39 so it stays allowed; prior
        // work 50 plus rename 1 shows 39.
        if (renameCount == cost && renameCount > 0) { result.cost = Math.Min(39, result.cost); result.onlyRenaming = true; }
        // At 40 or more outside creative mode the cost is reported but the stack stays empty.
        if (result.cost >= 40 && !creative) return result;

        // The new penalty starts from the larger of the two inputs' penalties and is doubled plus
        // one unless only renaming, so a pure rename leaves it unchanged.
        int increased = Math.Max(RepairCost(output), RepairCost(addition));
        if (renameCount != cost || renameCount == 0) increased = IncreasedRepairCost(increased);
        output.components["minecraft:repair_cost"] = increased.ToString(CultureInfo.InvariantCulture);
        // The damage component is rewritten only if the stack already has one, and enchantments go
        // to stored_enchantments for books or to the field and any existing component otherwise.
        if (output.components.ContainsKey("minecraft:damage")) output.components["minecraft:damage"] = output.damage.ToString(CultureInfo.InvariantCulture);
        if (output.id == "minecraft:enchanted_book") output.components["minecraft:stored_enchantments"] = EnchantmentComponent(enchants);
        else
        {
            output.enchantments = enchants;
            if (output.components.ContainsKey("minecraft:enchantments")) output.components["minecraft:enchantments"] = EnchantmentComponent(enchants);
        }
        result.stack = output;
        return result;
    }
}
