// Containers and workstations: each block placed in the school, used as a user would (a right click on it, the
// container screen's shift-clicks, the workstation screens' public actions), then the refusals that the jobs rest on.
using System.Linq;
using UnityEngine;
using Xunit;
using static ProgramHost;

public class ContainerTests
{
    // The way in ends looking at 640 126: a block set one up and two ahead is in the line of sight.
    const string Use = "click 640 126 1";

    static int Count(MinecraftIntegrationManager m, string id) =>
        Enumerable.Range(0, 36).Select(i => Slot(m, i)).Where(s => s.id == "minecraft:" + id).Sum(s => s.count);
    /// <summary>
    /// Single fails unless exactly one stack of the item is in the main slots.
    /// </summary>
    static MinecraftItemStack Find(MinecraftIntegrationManager m, string id) => Enumerable.Range(0, 36).Select(i => Slot(m, i)).Single(s => s.id == "minecraft:" + id);
    static MinecraftItemStack[] Contents(MinecraftIntegrationManager m, string block) =>
        m.GetComponent<MinecraftBlockWorld>().PlacedBlocks.Single(b => b.blockId == "minecraft:" + block).GetComponent<MinecraftContainerBlock>().items;

    /// <summary>Fills the block in one up and two ahead and opens it with a right click.</summary>
    static MinecraftContainers Open(MinecraftIntegrationManager m, string block)
    {
        Say("/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:" + block);
        ProgramHost.Input(Use, "wait 2");
        // One container component on the manager serves every container, and its Current shows
        // which kind is open.
        return m.GetComponent<MinecraftContainers>();
    }

    [Fact]
    public void AFurnaceCooksRawCodWithCoalAndPaysExperience()
    {
        var m = ProgramHost.EnterSchool();
        Say("/give @s minecraft:cod 3", "/give @s minecraft:coal 1", "/give @s minecraft:cobblestone 1");
        var furnace = Open(m, "furnace");
        Assert.Equal(MinecraftContainers.Kind.Furnace, furnace.Current);
        Assert.False(furnace.CanPlace(1, Slot(m, 2)));   // cobblestone is no fuel
        // QuickMove numbers the player's slots first and the container's from 41. Player slots 0
        // and 1 send the cod to input slot 0 and the coal to fuel slot 1.
        furnace.QuickMove(0); furnace.QuickMove(1);
        Assert.Equal("minecraft:cod", furnace.GetSlot(0).id);
        Assert.Equal("minecraft:coal", furnace.GetSlot(1).id);
        // Closed, it cooks on; the school's Gotta Sweep may carry the player off meanwhile, so he comes back to it.
        Vector3 start = m.transform.position;
        // E closes the screen, and 1850 frames let one coal cook all three cod into output slot 2.
        ProgramHost.Input("key E", "wait 1850");
        Assert.Equal(3, Contents(m, "furnace")[2].count);
        Assert.Equal("minecraft:cooked_cod", Contents(m, "furnace")[2].id);
        // Dividing the position by 2.5 gives the block coordinates the teleport takes. Invariant
        // formatting keeps a point as the decimal separator.
        ProgramHost.Chat(System.FormattableString.Invariant($"/tp @s {start.x / 2.5f:F2} {start.y / 2.5f:F2} {start.z / 2.5f:F2}"));
        ProgramHost.Input(Use, "wait 2");
        // 41 + 2 is the furnace's output slot, moved to the player.
        furnace.QuickMove(41 + 2);
        ProgramHost.Input("wait 120");
        Assert.Equal(3, Count(m, "cooked_cod"));
        // Experience must have been paid once the cooked cod has been taken.
        Assert.True(m.GetComponent<MinecraftExperience>().Total > 0);
    }

    [Fact]
    public void ABarrelKeepsItsItems()
    {
        var m = ProgramHost.EnterSchool();
        Say("/give @s minecraft:stone 5");
        var barrel = Open(m, "barrel");
        Assert.Equal(MinecraftContainers.Kind.Barrel, barrel.Current);
        barrel.QuickMove(0);
        // After 10 frames closed, the right click reopens the barrel, which must still hold the
        // five stones.
        ProgramHost.Input("key E", "wait 10", Use, "wait 2");
        Assert.Equal(MinecraftContainers.Kind.Barrel, barrel.Current);
        Assert.Equal(5, barrel.GetSlot(0).count);
        Assert.Equal(0, Count(m, "stone"));
    }

    [Fact]
    public void ABrokenShulkerBoxDropsItselfWithItsContents()
    {
        var m = ProgramHost.EnterSchool();
        Say("/give @s minecraft:dirt 2");
        var box = Open(m, "shulker_box");
        Assert.Equal(MinecraftContainers.Kind.Shulker, box.Current);
        box.QuickMove(0);
        ProgramHost.Input("key E", "wait 10");
        Say("/gamemode survival");
        // The switch to survival comes first, then the left button is held for 240 frames to break
        // the box.
        ProgramHost.Input("down Mouse0", "wait 240", "up Mouse0", "wait 10");
        var drop = MinecraftDroppedItem.All.Single().stack;
        Assert.Equal("minecraft:shulker_box", drop.id);
        // The drop carries its contents in the minecraft:container component, parsed here for 27
        // slots. The dirt is in slot 0.
        var inside = MinecraftContainerContents.Parse(drop.components["minecraft:container"], 27)[0];
        Assert.Equal(("minecraft:dirt", 2), (inside.id, inside.count));
    }

    [Fact]
    public void AHopperOnAChestMovesItsItemsIntoTheChestWhichStillOpens()
    {
        var m = ProgramHost.EnterSchool();
        // The chest is filled at ground level, two ahead, so the hopper that Open places one up
        // sits on top of it.
        Say("/give @s minecraft:stone 5", "/fill ~ ~ ~2 ~ ~ ~2 minecraft:chest");
        var hopper = Open(m, "hopper");
        Assert.Equal(MinecraftContainers.Kind.Hopper, hopper.Current);
        hopper.QuickMove(0);
        // 150 frames let the hopper pass all five stones down.
        ProgramHost.Input("key E", "wait 150");
        Assert.Equal(5, Contents(m, "chest").Where(s => s.id == "minecraft:stone").Sum(s => s.count));
        Assert.All(Contents(m, "hopper"), s => Assert.True(s.IsEmpty));
        // The hopper on it does not keep the chest shut: a right click on the chest opens it on the stone.
        Assert.True(hopper.TryInteract(m.GetComponent<MinecraftBlockWorld>().PlacedBlocks.Single(b => b.blockId == "minecraft:chest")));
        Assert.Equal(MinecraftContainers.Kind.Chest, hopper.Current);
        // The stones may be spread over the chest's 27 slots, so they are summed.
        Assert.Equal(5, Enumerable.Range(0, 27).Select(hopper.GetSlot).Where(s => s.id == "minecraft:stone").Sum(s => s.count));
    }

    [Fact]
    public void APoweredDispenserFiresAnArrow()
    {
        var m = ProgramHost.EnterSchool();
        Say("/give @s minecraft:arrow 3");
        var dispenser = Open(m, "dispenser");
        Assert.Equal(MinecraftContainers.Kind.Dispenser, dispenser.Current);
        dispenser.QuickMove(0);
        ProgramHost.Input("key E", "wait 10");
        Assert.Empty(Object.FindObjectsOfType<MinecraftProjectile>());
        // A lever on top, flipped as a right click on it flips it.
        Say("/fill ~ ~2 ~2 ~ ~2 ~2 minecraft:lever[face=floor]");
        Assert.True(m.GetComponent<MinecraftRedstoneWorld>().TryInteract(m.GetComponent<MinecraftBlockWorld>().PlacedBlocks.Single(b => b.blockId == "minecraft:lever")));
        // Frames are waited one at a time, at most 30, until the dispenser's count drops below 3.
        for (int i = 0; i < 30 && Contents(m, "dispenser").Sum(s => s.count) == 3; i++) ProgramHost.Input("wait 1");
        Assert.Equal(2, Contents(m, "dispenser").Sum(s => s.count));
        Assert.Single(Object.FindObjectsOfType<MinecraftProjectile>());
    }

    [Fact]
    public void ADiscPlaysInAJukeboxAndComesBackOut()
    {
        var m = ProgramHost.EnterSchool();
        Say("/gamemode survival", "/give @s minecraft:music_disc_13");
        // Alpha2 holds an empty slot, so Open's right click reaches the jukebox with nothing in
        // hand.
        ProgramHost.Input("key Alpha2");
        Open(m, "jukebox");
        Assert.True(Contents(m, "jukebox")[0].IsEmpty);   // an empty hand puts nothing in
        // Alpha1 takes up the disc, and after 10 frames the right click puts it in.
        ProgramHost.Input("key Alpha1", "wait 10", Use, "wait 2");
        Assert.Equal("minecraft:music_disc_13", Contents(m, "jukebox")[0].id);
        Assert.True(Slot(m, 0).IsEmpty);
        Assert.Contains(School.Program.ChatLines(), l => l.Contains("Now playing: 13"));
        // A second right click ejects the disc as a dropped item.
        ProgramHost.Input("wait 10", Use, "wait 2");
        Assert.True(Contents(m, "jukebox")[0].IsEmpty);
        Assert.Contains(MinecraftDroppedItem.All, d => d.stack.id == "minecraft:music_disc_13");
    }

    [Fact]
    public void ADecoratedPotAShelfAndAChiseledBookshelfTakeAndGiveBackItems()
    {
        var m = ProgramHost.EnterSchool();
        Say("/gamemode survival", "/give @s minecraft:book 2");
        // Open's click comes with the two books held in slot 0, so the bookshelf takes one of
        // them.
        Open(m, "chiseled_bookshelf");
        Assert.Equal(1, Contents(m, "chiseled_bookshelf").Count(s => s.id == "minecraft:book"));
        Assert.Equal(1, Count(m, "book"));
        // With the empty second slot held, the click takes the book back, leaving the shelf empty.
        ProgramHost.Input("key Alpha2", "wait 10", Use, "wait 2");
        Assert.Equal(2, Count(m, "book"));
        Assert.All(Contents(m, "chiseled_bookshelf"), s => Assert.True(s.IsEmpty));

        // A shelf swaps the held item with the one it shows.
        ProgramHost.Input("key Alpha1");
        // The one-cell fill replaces the bookshelf with the shelf, and Open's click leaves one
        // book on show.
        Open(m, "oak_shelf");
        Assert.Equal(1, Contents(m, "oak_shelf").Count(s => s.id == "minecraft:book"));
        ProgramHost.Input("wait 10", Use, "wait 2");
        // The second click, 10 frames later, leaves both books with the player again.
        Assert.Equal(2, Count(m, "book"));

        // The pot is narrower than its cell: the view turns a little to the right of the cell's edge.
        Say("/give @s minecraft:stone 3", "/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:decorated_pot");
        // The view turns to 680 first so that the clicks hit the pot. Each right click there puts
        // one stone in, which makes two of the three.
        ProgramHost.Input("key Alpha2", "move 680 126", "click 680 126 1", "wait 10", "click 680 126 1", "wait 2");
        Assert.Equal(2, Contents(m, "decorated_pot")[0].count);
        // Breaking the pot with 30 frames of the left button drops its two stones and the pot
        // itself.
        ProgramHost.Input("down Mouse0", "wait 30", "up Mouse0", "wait 10");
        Assert.Contains(MinecraftDroppedItem.All, d => d.stack.id == "minecraft:stone" && d.stack.count == 2);
        Assert.Contains(MinecraftDroppedItem.All, d => d.stack.id == "minecraft:decorated_pot");
    }

    [Fact]
    public void AWaterBottleAndNetherWartWithBlazePowderBrewAnAwkwardPotion()
    {
        var m = ProgramHost.EnterSchool();
        Say("/give @s minecraft:potion", "/give @s minecraft:nether_wart", "/give @s minecraft:blaze_powder", "/give @s minecraft:dirt");
        var stand = Open(m, "brewing_stand");
        Assert.Equal(MinecraftContainers.Kind.Brewing, stand.Current);
        Assert.False(stand.CanPlace(3, Slot(m, 3)));   // dirt is no reagent
        for (int slot = 0; slot < 3; slot++) stand.QuickMove(slot);
        // The three moves fill different slots: the bottle goes to 0, the nether wart to reagent
        // slot 3 and the blaze powder to 4.
        Assert.Equal(new[] { "minecraft:potion", "minecraft:nether_wart", "minecraft:blaze_powder" }, new[] { 0, 3, 4 }.Select(i => stand.GetSlot(i).id));
        // 1230 frames cover the brew, after which the bottle in slot 0 reads as awkward and the
        // reagent is used up.
        ProgramHost.Input("wait 1230");
        Assert.Equal("minecraft:awkward", MinecraftProjectile.PotionId(stand.GetSlot(0)));
        Assert.True(stand.GetSlot(3).IsEmpty);
    }

    [Fact]
    public void AStonecutterTurnsStoneIntoEachOfItsResultsAndListsNothingForDirt()
    {
        var m = ProgramHost.EnterSchool();
        Say("/give @s minecraft:dirt", "/give @s minecraft:stone 3", "/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:stonecutter");
        ProgramHost.Input(Use, "wait 2");
        var cutter = m.GetComponent<MinecraftWorkstations>();
        // A stonecutter opens the workstation component, not the container screen.
        Assert.Equal(MinecraftWorkstations.Kind.Stonecutter, cutter.Current);
        // SwapInput(0, 0) swaps input slot 0 with player slot 0, which holds the dirt. The second
        // swap puts it back.
        cutter.SwapInput(0, 0);
        Assert.Empty(cutter.StonecutterRecipes);
        cutter.SwapInput(0, 0);
        // QuickMovePlayer(1) sends the three stones from player slot 1 into the cutter.
        cutter.QuickMovePlayer(1);
        Assert.Equal(3, cutter.StonecutterRecipes.Count);
        // Each recipe is selected in turn, and its result is taken straight into player slots 2, 3
        // and 4. Each take uses one stone.
        for (int i = 0; i < 3; i++) { Assert.True(cutter.SelectStonecutterRecipe(i)); Assert.True(cutter.TakeToSlot(2 + i)); }
        // Substring(10) cuts "minecraft:" off the id. One stone each gives two slabs, one stairs
        // and one bricks, and then the input is empty.
        Assert.Equal(new[] { "stone_slab2", "stone_stairs1", "stone_bricks1" }, new[] { 2, 3, 4 }.Select(i => Slot(m, i).id.Substring(10) + Slot(m, i).count));
        Assert.True(cutter.GetSlot(0).IsEmpty);
    }

    [Fact]
    public void AnAnvilRenamesASwordForALevelAndRepairsADamagedPickaxeWithPlanks()
    {
        var m = ProgramHost.EnterSchool();
        var experience = m.GetComponent<MinecraftExperience>();
        Say("/gamemode survival", "/experience add @s 5 levels", "/give @s minecraft:wooden_sword", "/give @s minecraft:wooden_pickaxe[damage=40]", "/give @s minecraft:oak_planks 2");
        Say("/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:anvil");
        ProgramHost.Input(Use, "wait 2");
        var anvil = m.GetComponent<MinecraftWorkstations>();
        Assert.Equal(MinecraftWorkstations.Kind.Anvil, anvil.Current);
        // The sword goes into the first input. Renaming alone costs 1 level, taking the player
        // from 5 to 4.
        anvil.QuickMovePlayer(0);
        anvil.SetName("Blade");
        Assert.Equal(1, anvil.AnvilResult.cost);
        Assert.True(anvil.Take(true));
        Assert.Equal("Blade", Find(m, "wooden_sword").DisplayName);
        Assert.Equal(4, experience.Level);

        // The pickaxe and the planks go in as item and material. The result repairs part of the 40
        // damage and costs levels.
        anvil.QuickMovePlayer(1); anvil.QuickMovePlayer(2);
        Assert.False(anvil.AnvilResult.stack.IsEmpty);
        Assert.True(anvil.Take(true));
        Assert.True(Find(m, "wooden_pickaxe").damage < 40);
        Assert.True(experience.Level < 4);
    }

    [Fact]
    public void AnAnvilRefusesARepairWithTheWrongMaterialAndATakeWithoutLevels()
    {
        var m = ProgramHost.EnterSchool();
        Say("/gamemode survival", "/give @s minecraft:wooden_pickaxe[damage=40]", "/give @s minecraft:dirt 2", "/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:anvil");
        ProgramHost.Input(Use, "wait 2");
        var anvil = m.GetComponent<MinecraftWorkstations>();
        // Dirt as the material gives no result, and QuickMoveInput(1) sends the dirt back.
        anvil.QuickMovePlayer(0); anvil.QuickMovePlayer(1);
        Assert.True(anvil.AnvilResult.stack.IsEmpty);
        anvil.QuickMoveInput(1);
        // Renaming alone gives a result, but with no levels the take fails, and the pickaxe stays
        // in input 0 with 40 damage.
        anvil.SetName("Pick");
        Assert.False(anvil.AnvilResult.stack.IsEmpty);
        Assert.False(anvil.Take(true));
        Assert.Equal(40, anvil.GetSlot(0).damage);
    }

    [Fact]
    public void AnEnchantingTableWithLapisAndLevelsEnchantsASword()
    {
        var m = ProgramHost.EnterSchool();
        var experience = m.GetComponent<MinecraftExperience>();
        Say("/gamemode survival", "/experience add @s 10 levels", "/give @s minecraft:wooden_sword", "/give @s minecraft:lapis_lazuli 3", "/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:enchanting_table");
        ProgramHost.Input(Use, "wait 2");
        var table = m.GetComponent<MinecraftWorkstations>();
        Assert.Equal(MinecraftWorkstations.Kind.EnchantingTable, table.Current);
        // The sword and the lapis go in, and the first offer must cost something.
        table.QuickMovePlayer(0); table.QuickMovePlayer(1);
        Assert.True(table.EnchantingOffers[0].cost > 0);
        Assert.True(table.EnchantOption(0));
        // Option 0 took one level (10 to 9) and one lapis (3 to 2).
        Assert.Equal(9, experience.Level);
        Assert.Equal(2, table.GetSlot(1).count);
        // Closing with E returns the sword to slot 0, now enchanted.
        ProgramHost.Input("key E", "wait 2");
        Assert.NotEmpty(Slot(m, 0).enchantments);
    }

    [Fact]
    public void EnchantCommandEnchantsTheHeldSwordAndRefusesWhatCannotTakeIt()
    {
        var m = ProgramHost.EnterSchool();
        Say("/give @s minecraft:diamond_sword");
        Assert.Contains("Applied enchantment", ProgramHost.Chat("/enchant @s minecraft:sharpness 2")[0]);
        Assert.Equal(2, Slot(m, 0).GetEnchantment("sharpness"));
        // Efficiency cannot go on a sword, and sharpness 6 is above its maximum.
        Assert.Contains("cannot support", ProgramHost.Chat("/enchant @s minecraft:efficiency")[0]);
        Assert.Contains("higher than the maximum", ProgramHost.Chat("/enchant @s minecraft:sharpness 6")[0]);
        // Smite is refused with the same message once sharpness is on, so sharpness stays the only
        // enchantment.
        Assert.Contains("cannot support", ProgramHost.Chat("/enchant @s minecraft:smite")[0]);
        Assert.Single(Slot(m, 0).enchantments);
    }

    [Fact]
    public void ALoomPutsAPatternOnABannerAndTakesNoDirt()
    {
        var m = ProgramHost.EnterSchool();
        Say("/gamemode survival", "/give @s minecraft:dirt", "/give @s minecraft:white_banner", "/give @s minecraft:red_dye", "/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:loom");
        ProgramHost.Input(Use, "wait 2");
        var loom = m.GetComponent<MinecraftWorkstations>();
        Assert.Equal(MinecraftWorkstations.Kind.Loom, loom.Current);
        loom.QuickMovePlayer(0);
        // The loom takes no dirt, so all its inputs stay empty.
        Assert.All(loom.Inputs, s => Assert.True(s.IsEmpty));
        loom.QuickMovePlayer(1); loom.QuickMovePlayer(2);
        Assert.True(loom.SelectLoomPattern(0));
        Assert.True(loom.Take(true));
        // Pattern 0 is a red stripe_bottom, stored in the banner_patterns component as shown. The
        // single dye is used up.
        Assert.Equal("[{pattern:\"minecraft:stripe_bottom\",color:\"red\"}]", Find(m, "white_banner").components["minecraft:banner_patterns"]);
        Assert.Equal(0, Count(m, "red_dye"));
    }
}
