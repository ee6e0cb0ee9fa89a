// Crafting: the inventory's 2×2 grid and a placed crafting table's 3×3 grid, driven by clicks as a user would, then
// the matching rules of the recipes, taking the result, and Insert.
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class CraftingTests
{
    static int Count(MinecraftInventory inventory, string id) =>
        Enumerable.Range(0, 36).Select(inventory.GetSlot).Where(s => s.id == "minecraft:" + id).Sum(s => s.count);

    // Screen 1280×720 at GUI scale 3: slot centres of the 176×166 panel (left 376, top 111), from MinecraftInventoryUI's layout.
    const string Hotbar0 = "424 561", Hotbar1 = "478 561", Hotbar3 = "586 561";
    const string InventoryGrid0 = "694 189", InventoryResult = "862 219";
    static string TableGrid(int i) => (490 + 54 * (i % 3)) + " " + (186 + 54 * (i / 3));
    const string TableResult = "772 240", BookButton = "421 240", BookCraftingTable = "380 241";

    [Fact]
    public void LogsMakePlanksInTheInventoryAndAPlacedTableMakesPickaxesFillsFromTheBookAndGivesTheGridBack()
    {
        var manager = ProgramHost.EnterSchool();
        var inventory = manager.GetComponent<MinecraftInventory>();
        var crafting = manager.GetComponent<MinecraftCrafting>();
        ProgramHost.Chat("/give @s minecraft:oak_log 4");

        // The inventory: one log into the 2×2 grid (a right click), the rest back, the planks taken and put down.
        ProgramHost.Input("key E", "click " + Hotbar0, "click " + InventoryGrid0 + " 1", "click " + Hotbar0);
        Assert.Equal("minecraft:oak_planks", crafting.Result.id);
        ProgramHost.Input("click " + InventoryResult, "click " + Hotbar1, "key E");
        Assert.Equal(4, Count(inventory, "oak_planks"));
        Assert.Equal(3, Count(inventory, "oak_log"));

        // A crafting table placed on the floor and opened, both with a right click.
        ProgramHost.Chat("/give @s minecraft:crafting_table 1");
        ProgramHost.Chat("/give @s minecraft:stick 4");
        ProgramHost.Chat("/give @s minecraft:oak_planks 6");
        ProgramHost.Input("key Alpha3", "move 640 360", "move 640 700", "click 640 700 1", "wait 20", "click 640 700 1", "wait 2");
        Assert.Equal(MinecraftWorkstations.Kind.CraftingTable, manager.GetComponent<MinecraftWorkstations>().Current);
        Assert.Equal(3, crafting.GridWidth);

        // Two planks in each cell of the top row, two sticks down the middle: a pickaxe; shift crafts both.
        ProgramHost.Input("click " + Hotbar1);
        foreach (int cell in new[] { 0, 1, 2 }) ProgramHost.Input("click " + TableGrid(cell) + " 1", "click " + TableGrid(cell) + " 1");
        ProgramHost.Input("click " + Hotbar1, "click " + Hotbar3);
        foreach (int cell in new[] { 4, 7 }) ProgramHost.Input("click " + TableGrid(cell) + " 1", "click " + TableGrid(cell) + " 1");
        Assert.Equal("minecraft:wooden_pickaxe", crafting.Result.id);
        ProgramHost.Input("down LeftShift", "click " + TableResult, "up LeftShift");
        Assert.Equal(2, Count(inventory, "wooden_pickaxe"));
        Assert.All(crafting.Grid, s => Assert.True(s.IsEmpty));

        // The book's crafting table fills the grid from the four planks left; closing gives them back (the pointer goes back
        // first, as the view turns with it once the screen is closed).
        ProgramHost.Input("click " + BookButton, "click " + BookCraftingTable);
        Assert.Equal("minecraft:crafting_table", crafting.Result.id);
        Assert.Equal(0, Count(inventory, "oak_planks"));
        ProgramHost.Input("move 640 700", "key E", "wait 2");
        Assert.Equal(MinecraftWorkstations.Kind.None, manager.GetComponent<MinecraftWorkstations>().Current);
        Assert.Equal(4, Count(inventory, "oak_planks"));
        Assert.Equal(2, crafting.GridWidth);

        // Without planks, the same entry leaves the grid empty and shows the recipe as a ghost.
        ProgramHost.Chat("/clear @s minecraft:oak_planks");
        ProgramHost.Input("wait 20", "click 640 700 1", "wait 2", "click " + BookButton, "click " + BookCraftingTable);
        Assert.True(crafting.Result.IsEmpty);
        var ghost = (MinecraftCrafting.Recipe)typeof(MinecraftInventoryUI).GetField("ghostRecipe", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager.GetComponent<MinecraftInventoryUI>());
        Assert.Equal("minecraft:crafting_table", ghost?.id);
    }

    static readonly string[] Items = { "oak_planks", "stick", "oak_log", "red_dye", "yellow_dye" };

    /// <summary>A fresh inventory with its crafting grid; cells are written row by row, a letter an item (P planks, S stick, L log, R red dye, Y yellow dye), '.' empty.</summary>
    static MinecraftCrafting Grid(string cells)
    {
        ProgramHost.Boot();
        var crafting = new GameObject("Crafter").AddComponent<MinecraftInventory>().GetComponent<MinecraftCrafting>();
        crafting.SetGridWidth(cells.Length == 9 ? 3 : 2);
        for (int i = 0; i < cells.Length; i++)
            if (cells[i] != '.') crafting.SetSlot(i, new MinecraftItemStack(Items["PSLRY".IndexOf(cells[i])], 1));
        return crafting;
    }

    [Theory]
    [InlineData("PPP.S..S.", "wooden_pickaxe")]
    [InlineData("PP.PS..S.", "wooden_axe")]
    [InlineData(".PP.SP.S.", "wooden_axe")]     // mirrored
    [InlineData("..P..P...", "stick")]          // anywhere
    [InlineData(".P.P", "stick")]
    [InlineData("....PP.PP", "crafting_table")]
    [InlineData("...L", "oak_planks")]
    [InlineData("RY..", "orange_dye")]          // shapeless, in any order
    [InlineData("Y.......R", "orange_dye")]
    [InlineData("PPP.S....", "")]               // wrong patterns
    [InlineData("PPP.S.S..", "")]
    [InlineData("P...P....", "")]
    [InlineData("PP..", "")]
    [InlineData("RYR.", "")]
    [InlineData("LL..", "")]
    public void TheGridMakesWhatARecipeMatches(string cells, string made)
    {
        MinecraftCrafting crafting = Grid(cells);
        Assert.Equal(made == "" ? "minecraft:air" : "minecraft:" + made, crafting.Result.IsEmpty ? "minecraft:air" : crafting.Result.id);
    }

    [Theory]
    [InlineData(false, false, 0, 4, 2)]   // one craft joins the carried stack
    [InlineData(true, false, 12, 0, 0)]   // shift crafts while the grid allows, into the inventory
    [InlineData(true, true, 0, 0, 3)]     // a full inventory takes nothing
    public void TakingTheResultCraftsOnceOrWithShiftAsOftenAsItCan(bool shift, bool full, int inInventory, int carried, int logsLeft)
    {
        MinecraftCrafting crafting = Grid("L...");
        crafting.GetSlot(0).count = 3; crafting.Recompute();
        var inventory = crafting.GetComponent<MinecraftInventory>();
        if (full) for (int i = 0; i < 36; i++) inventory.slots[i] = new MinecraftItemStack("minecraft:stone", 64);
        crafting.TakeResult(shift);
        Assert.Equal(inInventory, Count(inventory, "oak_planks"));
        Assert.Equal(carried, inventory.carried.id == "minecraft:oak_planks" ? inventory.carried.count : 0);
        Assert.Equal(logsLeft, crafting.GetSlot(0).count);
    }

    [Theory]
    [InlineData(1, 0, "5:60", 10, 0, "5:64 8:6")]       // tops up first, then the hotbar from slot 8 down
    [InlineData(2, 0, "5:60", 10, 0, "5:64 9:6")]       // back from a grid: the main inventory from slot 9 up
    [InlineData(1, 3, "3:60 20:60", 6, 0, "3:64 20:62")] // the selected slot first, and merging before empty slots
    [InlineData(1, 0, "full", 10, 10, "full")]           // no room: the remainder, nothing changed
    public void InsertMergesThenFillsEmptySlotsAndReturnsTheRemainder(int mode, int selected, string before, int count, int remainder, string after)
    {
        MinecraftItemStack[] Slots(string text)
        {
            var slots = Enumerable.Range(0, 41).Select(i => new MinecraftItemStack(text == "full" && i < 36 ? "minecraft:stone" : "minecraft:air", 64)).ToArray();
            foreach (string part in text.Split(' ').Where(p => p.Contains(':')))
                slots[int.Parse(part.Split(':')[0])] = new MinecraftItemStack("minecraft:oak_planks", int.Parse(part.Split(':')[1]));
            slots[40] = new MinecraftItemStack("minecraft:oak_planks", 1);
            return slots;
        }
        MinecraftItemStack[] slots = Slots(before), expected = Slots(after);
        var stack = new MinecraftItemStack("minecraft:oak_planks", count);
        Assert.Equal(remainder, MinecraftCrafting.Insert(slots, stack, mode, selected));
        Assert.Equal(count, stack.count);
        Assert.Equal(expected.Select(s => s.IsEmpty ? "" : s.id + s.count), slots.Select(s => s.IsEmpty ? "" : s.id + s.count));
        Assert.DoesNotContain(stack, slots);
    }
}
