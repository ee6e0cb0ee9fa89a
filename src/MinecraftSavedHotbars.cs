/*
 * Saves nine hotbar rows, each of nine item stacks, to a JSON file in the persistent data path and
 * caches them in a static field that is loaded once, on first use. Save encodes the inventory's
 * first nine slots into one row and rewrites the whole file. Load decodes a row back into those
 * slots. Display flattens all rows into 81 stacks for a picker. Enchantment levels are stored as
 * text and parsed back to integers.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class MinecraftSavedHotbars
{
    [Serializable] private sealed class StackData { public string id; public int count; public int damage; public MinecraftCreativeCatalog.Component[] components; public MinecraftCreativeCatalog.Component[] enchantments; }
    [Serializable] private sealed class Row { public StackData[] items; }
    [Serializable] private sealed class FileData { public Row[] rows = new Row[9]; }

    private static FileData data;
    private static string PathName => Path.Combine(Application.persistentDataPath, "minecraft_hotbars.json");

    private static void Ensure()
    {
        if (data != null) return;
        data = new FileData();
        // A missing file, a read or parse exception, or a null parse result leaves an empty cache
        // instead of failing.
        try { if (File.Exists(PathName)) data = JsonUtility.FromJson<FileData>(File.ReadAllText(PathName)) ?? new FileData(); }
        catch (Exception) { data = new FileData(); }
        // A rows array of the wrong length is replaced, so indexing rows 0 to 8 cannot go out of
        // range.
        if (data.rows == null || data.rows.Length != 9) data.rows = new Row[9];
    }

    private static StackData Encode(MinecraftItemStack stack)
    {
        return new StackData { id = stack.id, count = stack.count, damage = stack.damage,
            components = stack.components.Select(p => new MinecraftCreativeCatalog.Component { key = p.Key, value = p.Value }).ToArray(),
            enchantments = stack.enchantments.Select(p => new MinecraftCreativeCatalog.Component { key = p.Key, value = p.Value.ToString() }).ToArray() };
    }

    private static MinecraftItemStack Decode(StackData source)
    {
        // Null entries and ids the item registry does not return become default stacks, so a stale
        // file cannot load unknown items.
        if (source == null || MinecraftItemRegistry.Get(source.id) == null) return new MinecraftItemStack();
        var result = new MinecraftItemStack(source.id, source.count) { damage = source.damage };
        foreach (var c in source.components ?? new MinecraftCreativeCatalog.Component[0]) result.components[c.key] = c.value;
        foreach (var e in source.enchantments ?? new MinecraftCreativeCatalog.Component[0])
            if (int.TryParse(e.value, out int level)) result.enchantments[e.key] = level;
        return result;
    }

    public static void Save(int row, MinecraftInventory inventory)
    {
        Ensure();
        if (row < 0 || row >= 9) return;
        // Only slots 0 to 8 are captured, and any earlier data for this row is overwritten.
        data.rows[row] = new Row { items = Enumerable.Range(0, 9).Select(i => Encode(inventory.GetSlot(i))).ToArray() };
        Directory.CreateDirectory(Application.persistentDataPath);
        // The whole cache is written each time, so the other saved rows are kept.
        File.WriteAllText(PathName, JsonUtility.ToJson(data));
    }

    public static void Load(int row, MinecraftInventory inventory)
    {
        Ensure();
        if (row < 0 || row >= 9) return;
        var items = data.rows[row]?.items;
        // A slot past the stored length gets an empty stack, so a shorter or missing row still
        // clears all nine slots.
        for (int i = 0; i < 9; i++) inventory.SetSlotFromCommand(i, items != null && i < items.Length ? Decode(items[i]) : new MinecraftItemStack());
    }

    public static List<MinecraftItemStack> Display()
    {
        Ensure();
        var result = new List<MinecraftItemStack>();
        for (int row = 0; row < 9; row++)
        {
            var items = data.rows[row]?.items;
            // A row counts as empty if it was never saved or if every entry is null, has a zero
            // count or is air.
            bool empty = items == null || items.All(s => s == null || s.count == 0 || s.id == "minecraft:air");
            for (int slot = 0; slot < 9; slot++)
            {
                var stack = empty ? new MinecraftItemStack() : (slot < items.Length ? Decode(items[slot]) : new MinecraftItemStack());
                // For an empty row the placeholder goes on the diagonal; for example, empty row 2
                // puts it at list index 2*9+2=20, labelled "Save hotbar with C + 3".
                if (empty && slot == row)
                {
                    stack = new MinecraftItemStack("paper", 1);
                    stack.components["minecraft:creative_slot_lock"] = "{}";
                    stack.components["minecraft:item_name"] = "\"Save hotbar with C + " + (row + 1) + "\"";
                }
                result.Add(stack);
            }
        }
        return result;
    }
}
