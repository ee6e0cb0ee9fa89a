// MinecraftCrafting: the crafting grid (2×2 in the inventory, 3×3 at a crafting table), its result and the recipe book's recipes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class MinecraftCrafting : MonoBehaviour
{
    [Serializable] public sealed class Ingredient
    {
        /// <summary>
        /// Any one of these item ids fills the cell; none means the cell stays empty.
        /// </summary>
        public string[] items;
        public bool Empty => items == null || items.Length == 0;
    }

    /// <summary>
    /// A shaped recipe lists width × height ingredients row by row; a shapeless one lists only
    /// what it needs, in any order.
    /// </summary>
    [Serializable] public sealed class Recipe
    {
        public string id, group, category;
        public MinecraftItemStack output;
        public Ingredient[] ingredients;
        public bool shaped;
        public int width, height;
    }

    [Serializable] sealed class Catalog { public Recipe[] recipes; }

    static Recipe[] all;
    MinecraftInventory inventory;

    public int GridWidth { get; private set; } = 2;
    public int GridSize => GridWidth * GridWidth;
    /// <summary>
    /// The live cells, row by row; callers may change them and then call Recompute.
    /// </summary>
    public MinecraftItemStack[] Grid { get; private set; } = NewGrid(4);
    public MinecraftItemStack Result { get; private set; } = new MinecraftItemStack();

    static Recipe[] All
    {
        get
        {
            // Recipes load once; a missing data file leaves none, so nothing crafts.
            if (all != null) return all;
            var text = Resources.Load<TextAsset>("MinecraftData/recipes");
            all = text == null ? Array.Empty<Recipe>() : JsonUtility.FromJson<Catalog>(text.text).recipes;
            return all;
        }
    }
    /// <summary>
    /// The recipes that fit the current grid, so the 2×2 book leaves out the 3×3 ones.
    /// </summary>
    public IEnumerable<Recipe> Recipes => All.Where(r => r.shaped ? r.width <= GridWidth && r.height <= GridWidth : r.ingredients.Count(i => !i.Empty) <= GridSize);

    static MinecraftItemStack[] NewGrid(int size) => Enumerable.Range(0, size).Select(i => new MinecraftItemStack()).ToArray();
    void Resolve() { if (inventory == null) inventory = GetComponent<MinecraftInventory>(); }

    public MinecraftItemStack GetSlot(int index) { if (Grid[index] == null) Grid[index] = new MinecraftItemStack(); return Grid[index]; }
    public void SetSlot(int index, MinecraftItemStack stack)
    {
        Grid[index] = stack == null || stack.IsEmpty ? new MinecraftItemStack() : stack.Clone();
        Recompute();
    }
    public void SetGridWidth(int width)
    {
        if (width == GridWidth) return;
        // Whatever the old grid holds goes back to the inventory before the grid changes size.
        Close(); GridWidth = width; Grid = NewGrid(GridSize); Recompute();
    }

    public void Recompute()
    {
        for (int i = 0; i < Grid.Length; i++) if (Grid[i] == null || Grid[i].IsEmpty) Grid[i] = new MinecraftItemStack();
        Recipe match = Recipes.FirstOrDefault(Matches);
        Result = match == null ? new MinecraftItemStack() : match.output.Clone();
    }
    static bool Accepts(Ingredient ingredient, MinecraftItemStack stack) =>
        ingredient.Empty ? stack.IsEmpty : !stack.IsEmpty && Array.IndexOf(ingredient.items, stack.id) >= 0;
    bool Matches(Recipe recipe)
    {
        // The filled cells' bounding box must be the recipe's shape; where it sits in the grid
        // does not matter.
        int left = GridWidth, top = GridWidth, right = -1, bottom = -1;
        List<MinecraftItemStack> filled = new List<MinecraftItemStack>();
        for (int i = 0; i < Grid.Length; i++)
        {
            if (Grid[i].IsEmpty) continue;
            filled.Add(Grid[i]);
            left = Math.Min(left, i % GridWidth); right = Math.Max(right, i % GridWidth);
            top = Math.Min(top, i / GridWidth); bottom = Math.Max(bottom, i / GridWidth);
        }
        if (filled.Count == 0) return false;
        if (!recipe.shaped)
        {
            List<Ingredient> parts = recipe.ingredients.Where(i => !i.Empty).ToList();
            return parts.Count == filled.Count && Assign(filled, 0, parts, new bool[parts.Count]);
        }
        if (right - left + 1 != recipe.width || bottom - top + 1 != recipe.height) return false;
        return Fits(recipe, left, top, false) || Fits(recipe, left, top, true);
    }
    bool Fits(Recipe recipe, int left, int top, bool mirrored)
    {
        for (int y = 0; y < recipe.height; y++)
            for (int x = 0; x < recipe.width; x++)
                if (!Accepts(recipe.ingredients[y * recipe.width + (mirrored ? recipe.width - 1 - x : x)], Grid[(top + y) * GridWidth + left + x])) return false;
        return true;
    }
    /// <summary>
    /// Gives each filled cell, from index on, its own ingredient; true when every cell has one.
    /// </summary>
    static bool Assign(List<MinecraftItemStack> filled, int index, List<Ingredient> parts, bool[] used)
    {
        if (index == filled.Count) return true;
        for (int i = 0; i < parts.Count; i++)
        {
            if (used[i] || !Accepts(parts[i], filled[index])) continue;
            used[i] = true; if (Assign(filled, index + 1, parts, used)) return true; used[i] = false;
        }
        return false;
    }

    /// <summary>
    /// One craft uses one item from every filled cell.
    /// </summary>
    void Consume()
    {
        for (int i = 0; i < Grid.Length; i++) if (!Grid[i].IsEmpty) Grid[i].count--;
        Recompute(); inventory.NotifyChanged();
    }
    /// <summary>
    /// Without shift the result joins the carried stack; with shift it goes into the inventory
    /// again and again while the grid still makes the same item and the inventory has room. What
    /// only partly fits is dropped and ends the crafting.
    /// </summary>
    public void TakeResult(bool shift)
    {
        Resolve(); MinecraftItemStack first = Result.Clone();
        while (!Result.IsEmpty && Result.CanStackWith(first))
        {
            MinecraftItemStack made = Result.Clone(), dropped = null;
            if (shift) { int remainder = Insert(inventory.slots, made, 1, inventory.selected); if (remainder == made.count) break; if (remainder > 0) { dropped = made.Clone(); dropped.count = remainder; } }
            else
            {
                MinecraftItemStack carried = inventory.carried;
                if (!carried.IsEmpty && (!carried.CanStackWith(made) || carried.MaxStack - carried.count < made.count)) break;
                if (carried.IsEmpty) inventory.carried = made; else carried.count += made.count;
            }
            Consume();
            if (dropped != null) inventory.Drop(dropped);
            if (!shift || dropped != null) break;
        }
    }
    public void ClickGrid(int index, bool right)
    {
        Resolve(); if (index < 0 || index >= Grid.Length) return;
        MinecraftItemStack slot = Grid[index], carried = inventory.carried;
        if (carried.IsEmpty)
        {
            if (slot.IsEmpty) return;
            // A right click takes half, rounded up.
            int amount = right ? (slot.count + 1) / 2 : slot.count;
            inventory.carried = slot.Clone(); inventory.carried.count = amount; slot.count -= amount;
        }
        else if (slot.IsEmpty || slot.CanStackWith(carried))
        {
            int amount = Math.Min(right ? 1 : carried.count, Math.Max(0, carried.MaxStack - (slot.IsEmpty ? 0 : slot.count)));
            if (slot.IsEmpty) { Grid[index] = carried.Clone(); Grid[index].count = 0; }
            Grid[index].count += amount; carried.count -= amount;
        }
        else { Grid[index] = carried; inventory.carried = slot; }
        if (inventory.carried.IsEmpty) inventory.carried = new MinecraftItemStack();
        Recompute(); inventory.NotifyChanged();
    }
    public void QuickMoveGrid(int index)
    {
        Resolve(); if (index < 0 || index >= Grid.Length || Grid[index].IsEmpty) return;
        // The cell keeps what finds no room in the inventory.
        Grid[index].count = Insert(inventory.slots, Grid[index], 2, inventory.selected);
        Recompute(); inventory.NotifyChanged();
    }
    /// <summary>
    /// Only hotbar slots 0 to 8 or slot 40 take the result, and only when empty.
    /// </summary>
    public bool TakeToSlot(int slot)
    {
        Resolve(); if ((slot != 40 && (slot < 0 || slot >= 9)) || !inventory.GetSlot(slot).IsEmpty || Result.IsEmpty) return false;
        inventory.slots[slot] = Result.Clone(); Consume(); return true;
    }
    public void SwapGridWithHotbar(int index, int hotbar)
    {
        Resolve(); if (index < 0 || index >= Grid.Length || hotbar < 0 || hotbar >= 9) return;
        MinecraftItemStack old = Grid[index]; Grid[index] = inventory.GetSlot(hotbar); inventory.slots[hotbar] = old;
        Recompute(); inventory.NotifyChanged();
    }
    /// <summary>
    /// Drops one craft, or with all as many as the grid makes of the same item. Nothing drops while
    /// a stack is carried.
    /// </summary>
    public void DropResult(bool all)
    {
        Resolve(); if (!inventory.carried.IsEmpty) return; MinecraftItemStack first = Result.Clone();
        while (!Result.IsEmpty && Result.CanStackWith(first))
        {
            MinecraftItemStack made = Result.Clone(); Consume(); inventory.Drop(made);
            if (!all) break;
        }
    }
    /// <summary>
    /// The grid's items go back to the inventory; what does not fit is dropped.
    /// </summary>
    public void Close()
    {
        Resolve();
        for (int i = 0; i < Grid.Length; i++)
        {
            MinecraftItemStack moved = Grid[i]; Grid[i] = new MinecraftItemStack();
            if (moved == null || moved.IsEmpty) continue; int remainder = inventory.Add(moved);
            if (remainder > 0) { moved = moved.Clone(); moved.count = remainder; inventory.Drop(moved); }
        }
        Recompute();
    }

    /// <summary>
    /// Every recipe of the book with whether the inventory and the grid together hold one set of
    /// its ingredients.
    /// </summary>
    public Dictionary<Recipe, bool> GetCraftability()
    {
        Resolve();
        MinecraftItemStack[] held = Enumerable.Range(0, 36).Select(inventory.GetSlot).Concat(Grid).ToArray();
        return Recipes.ToDictionary(r => r, r => TakeSet(held.Select(s => s.Clone()).ToArray(), r, null));
    }
    /// <summary>
    /// Takes one item per ingredient out of pool; with cells, each lands in its ingredient's cell,
    /// joining what the cell holds. False when some ingredient finds nothing.
    /// </summary>
    bool TakeSet(MinecraftItemStack[] pool, Recipe recipe, MinecraftItemStack[] cells)
    {
        for (int k = 0; k < recipe.ingredients.Length; k++)
        {
            Ingredient ingredient = recipe.ingredients[k]; if (ingredient.Empty) continue;
            int slot = IngredientSlot(recipe, k, GridWidth); MinecraftItemStack cell = cells == null ? null : cells[slot];
            int from = Array.FindIndex(pool, s => Accepts(ingredient, s) && (cell == null || cell.IsEmpty || (cell.CanStackWith(s) && cell.count < cell.MaxStack)));
            if (from < 0) return false;
            pool[from].count--;
            if (cell == null) continue;
            if (cell.IsEmpty) { cells[slot] = pool[from].Clone(); cells[slot].count = 1; } else cell.count++;
        }
        return true;
    }
    /// <summary>
    /// The grid's items go back to the inventory, then one set of ingredients moves from the
    /// inventory into the grid, or with maximum as many sets as the items and the stack limits
    /// allow. False when the inventory lacks a set or the recipe does not fit the grid.
    /// </summary>
    public bool PlaceRecipe(Recipe recipe, bool maximum)
    {
        Resolve(); Close();
        if (recipe == null || !Recipes.Contains(recipe)) return false;
        MinecraftItemStack[] pool = Enumerable.Range(0, 36).Select(i => inventory.GetSlot(i).Clone()).ToArray(), cells = NewGrid(GridSize);
        int sets = 0;
        while (sets == 0 || maximum)
        {
            MinecraftItemStack[] nextPool = pool.Select(s => s.Clone()).ToArray(), nextCells = cells.Select(s => s.Clone()).ToArray();
            if (!TakeSet(nextPool, recipe, nextCells)) break;
            pool = nextPool; cells = nextCells; sets++;
        }
        if (sets == 0) return false;
        for (int i = 0; i < pool.Length; i++) inventory.slots[i] = pool[i].IsEmpty ? new MinecraftItemStack() : pool[i];
        Array.Copy(cells, Grid, GridSize);
        Recompute(); inventory.NotifyChanged(); return true;
    }
    /// <summary>
    /// The grid cell of a recipe's ingredient when the recipe sits in the top left corner; a
    /// shapeless recipe's ingredients fill the cells in order.
    /// </summary>
    public static int IngredientSlot(Recipe recipe, int index, int gridWidth) =>
        recipe.shaped ? index / recipe.width * gridWidth + index % recipe.width : index;

    /// <summary>
    /// Puts a copy of stack into slots 0 to 35: matching stacks are topped up first, starting with
    /// the selected hotbar slot, then empty slots are filled. Mode 1 (a crafted result) walks the
    /// hotbar from slot 8 down and then the main inventory from slot 35 down; mode 2 (an item
    /// going back from a grid or input) walks the main inventory from slot 9 up and then the
    /// hotbar. Only slots changes, never stack; returns the count that found no room.
    /// </summary>
    public static int Insert(MinecraftItemStack[] slots, MinecraftItemStack stack, int mode, int selected)
    {
        if (stack == null || stack.IsEmpty) return 0;
        int[] order = (mode == 1 ? Enumerable.Range(0, 9).Reverse().Concat(Enumerable.Range(9, 27).Reverse()) : Enumerable.Range(9, 27).Concat(Enumerable.Range(0, 9))).ToArray();
        int remaining = stack.count;
        foreach (int i in (selected >= 0 && selected < 9 ? new[] { selected } : new int[0]).Concat(order))
        {
            if (remaining == 0) break;
            if (slots[i] == null || slots[i].IsEmpty || !slots[i].CanStackWith(stack)) continue;
            int moved = Math.Min(remaining, Math.Max(0, stack.MaxStack - slots[i].count)); slots[i].count += moved; remaining -= moved;
        }
        foreach (int i in order)
        {
            if (remaining == 0) break;
            if (slots[i] != null && !slots[i].IsEmpty) continue;
            slots[i] = stack.Clone(); slots[i].count = Math.Min(remaining, stack.MaxStack); remaining -= slots[i].count;
        }
        return remaining;
    }
}
