// Blocks and the world: fences, walls and panes join, gravel falls, lava flows, fire burns, TNT explodes,
// crops grow, and blocks and the menu play their sounds, each from the start in the school in the block mode; blocks build
// their faces, a small block lets the crosshair pass beside it, and tools mine the blocks that their tags name.
using System.Linq;
using SchoolMinecraft;
using UnityEngine;
using Xunit;
using static ProgramHost;

public class BlockWorldTests
{
    // The last click of the way in was at 640 126: 640 285 looks about 32 degrees down, at the floor two cells ahead (or the
    // side of a block standing there); 640 200 looks about 14 degrees down, at the top of that block.
    const string LookDown = "move 640 285", UseDown = "click 640 285 1", LookAtTop = "move 640 200", UseTop = "click 640 200 1";

    [Fact]
    public void FencesWallsAndPanesSideBySideJoin()
    {
        var m = ProgramHost.EnterSchool();
        var world = m.GetComponent<MinecraftBlockWorld>();
        // A fence placed on the floor two cells ahead, another put beside it to the east; walls and panes two by two beside them.
        Say("/give @s minecraft:oak_fence");
        ProgramHost.Input(LookDown, UseDown, "wait 5");
        Say("/fill ~1 ~ ~2 ~1 ~ ~2 minecraft:oak_fence", "/fill ~3 ~ ~2 ~4 ~ ~2 minecraft:cobblestone_wall", "/fill ~6 ~ ~2 ~7 ~ ~2 minecraft:glass_pane");
        ProgramHost.Input("wait 5");
        foreach (var (id, x, joined, apart) in new[] { ("oak_fence", 0, "true", "false"), ("cobblestone_wall", 3, "low", "none"), ("glass_pane", 6, "true", "false") })
        {
            var west = world.BlockAt(new Vector3Int(x, 0, 2)); var east = world.BlockAt(new Vector3Int(x + 1, 0, 2));
            Assert.Equal("minecraft:" + id, west.blockId);
            Assert.Equal((joined, apart), (west.state["east"], west.state["west"]));
            Assert.Equal((joined, apart), (east.state["west"], east.state["east"]));
            Assert.Equal(apart, west.state["north"]);
        }
    }

    [Fact]
    public void GravelPlacedOnABlockFallsWhenTheBlockBelowIsBroken()
    {
        var m = ProgramHost.EnterSchool();
        var world = m.GetComponent<MinecraftBlockWorld>();
        // Gravel put on the top of a dirt block two cells ahead stays there; the dirt broken from its side, the gravel falls in its place.
        Say("/fill ~ ~ ~2 ~ ~ ~2 minecraft:dirt", "/give @s minecraft:gravel");
        ProgramHost.Input(LookAtTop, UseTop, "wait 20");
        Assert.Equal("minecraft:gravel", world.BlockAt(new Vector3Int(0, 1, 2))?.blockId);
        Say("/gamemode creative");
        ProgramHost.Input(LookDown, "click 640 285", "wait 40");
        Assert.Equal("minecraft:gravel", world.BlockAt(new Vector3Int(0, 0, 2))?.blockId);
        Assert.Null(world.BlockAt(new Vector3Int(0, 1, 2)));
    }

    [Fact]
    public void TheMenuPlaysItsTrackAndAPlacedBlockItsPlaceSoundUnderTheirSliders()
    {
        // The menu: its track starts a few seconds after the disclaimer, under the Music slider.
        ProgramHost.Boot();
        ProgramHost.Input("wait 300", "click 640 666", "wait 400");
        AudioSource music = Object.FindObjectOfType<MinecraftMenuMusic>().transform.Find("Minecraft menu music").GetComponent<AudioSource>();
        Assert.True(music.isPlaying);
        Assert.Equal(MinecraftSoundOptions.Category.Music, music.GetComponent<MinecraftSoundSource>().Category);

        // On into the school as ProgramHost.EnterSchool goes (Play, Allow Cheats, Story Mode), where planks put on the floor
        // play the wood place event, under the Blocks slider.
        ProgramHost.Input("click 640 354", "wait 10", "click 877 432", "click 640 126", "wait 120");
        Assert.False(music.isPlaying);
        Say("/give @s minecraft:oak_planks");
        int played = MinecraftAudio.PlayedCount;
        ProgramHost.Input(LookDown, UseDown);
        Assert.Equal(played + 1, MinecraftAudio.PlayedCount);
        Assert.Equal("block.wood.place", MinecraftAudio.BlockEvent("minecraft:oak_planks", "place"));
        AudioSource sound = Object.FindObjectsOfType<AudioSource>().Single(a => a.isPlaying && a.GetComponent<MinecraftSoundSource>()?.Category == MinecraftSoundOptions.Category.Blocks);
        MinecraftSoundOptions.SetVolume(MinecraftSoundOptions.Category.Blocks, 0);
        ProgramHost.Input("wait 1");
        Assert.Equal(0, sound.volume);
        MinecraftSoundOptions.SetVolume(MinecraftSoundOptions.Category.Blocks, 1);
    }

    [Fact]
    public void ALavaBucketPlacesLavaThatFlowsAnEmptyBucketTakesItBackAndWaterTurnsItToObsidian()
    {
        var m = ProgramHost.EnterSchool();
        var fluids = m.GetComponent<MinecraftFluids>();
        var inventory = m.GetComponent<MinecraftInventory>();
        Vector3Int source = new Vector3Int(0, 0, 2);
        Say("/give @s minecraft:lava_bucket");
        // Poured on the floor two cells ahead, it spreads one cell each way, two levels down; scooped, it goes.
        ProgramHost.Input(LookDown, UseDown, "wait 100");
        Assert.True(fluids.At(source).Source);
        Assert.Equal("minecraft:bucket", inventory.GetSlot(0).id);
        Assert.Equal(("minecraft:lava", 2), (fluids.At(source + Vector3Int.right).kind, fluids.At(source + Vector3Int.right).level));
        ProgramHost.Input(UseDown, "wait 5");
        Assert.True(fluids.At(source).Empty);
        Assert.Equal("minecraft:lava_bucket", inventory.GetSlot(0).id);
        // Poured again, with water beside it: at its next turn the source becomes obsidian.
        ProgramHost.Input(UseDown, "wait 5");
        Say("/fill ~1 ~ ~2 ~1 ~ ~2 minecraft:water");
        ProgramHost.Input("wait 100");
        Assert.Equal("minecraft:obsidian", m.GetComponent<MinecraftBlockWorld>().BlockAt(source)?.blockId);
    }

    [Fact]
    public void FlintAndSteelLightsFireOnPlanksThatBurnsThemAway()
    {
        var m = ProgramHost.EnterSchool();
        var world = m.GetComponent<MinecraftBlockWorld>();
        // Planks two cells ahead, lit on their top.
        Say("/fill ~ ~ ~2 ~ ~ ~2 minecraft:oak_planks", "/give @s minecraft:flint_and_steel");
        ProgramHost.Input(LookAtTop, UseTop, "wait 2");
        Assert.Equal("minecraft:fire", world.BlockAt(new Vector3Int(0, 1, 2))?.blockId);
        Assert.Equal(1, m.GetComponent<MinecraftInventory>().GetSlot(0).damage);
        Assert.True(ProgramHost.WaitFor(() => world.BlockAt(new Vector3Int(0, 0, 2)) == null, 2000));
    }

    [Fact]
    public void FlintAndSteelOnASpotThatCannotBurnChangesNothing()
    {
        var m = ProgramHost.EnterSchool();
        var world = m.GetComponent<MinecraftBlockWorld>();
        // Stone hanging one cell up, two ahead: the spot before its face has nothing under it and nothing beside it that burns.
        Say("/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:stone", "/give @s minecraft:flint_and_steel");
        ProgramHost.Input("move 640 143", "click 640 143 1", "wait 40");
        Assert.Equal("minecraft:stone", Assert.Single(world.PlacedBlocks).blockId);
        Assert.Equal(0, m.GetComponent<MinecraftInventory>().GetSlot(0).damage);
    }

    [Fact]
    public void FlintAndSteelLightsTntThatExplodesBreakingBlocksAndHurtingThePlayer()
    {
        var m = ProgramHost.EnterSchool();
        var world = m.GetComponent<MinecraftBlockWorld>();
        var stats = m.GetComponent<MinecraftPlayerStats>();
        // TNT two cells ahead with stone beside it; lit, it goes after its fuse of four seconds, while the player backs off.
        Say("/fill ~ ~ ~2 ~ ~ ~2 minecraft:tnt", "/fill ~1 ~ ~2 ~1 ~ ~2 minecraft:stone", "/give @s minecraft:flint_and_steel");
        ProgramHost.Input(LookDown, UseDown, "wait 2");
        Assert.Null(world.BlockAt(new Vector3Int(0, 0, 2)));
        Assert.Equal(1, m.GetComponent<MinecraftExplosives>().PrimedCount);
        Assert.Equal(20, stats.health);
        ProgramHost.Input("down S", "wait 60", "up S", "wait 200");
        Assert.Equal(0, m.GetComponent<MinecraftExplosives>().PrimedCount);
        Assert.Null(world.BlockAt(new Vector3Int(1, 0, 2)));
        Assert.InRange(stats.health, 1, 19);
    }

    [Fact]
    public void AHoeTillsDirtBesideATorchWhereSeedsGrowWithBoneMealAndWithTime()
    {
        var m = ProgramHost.EnterSchool();
        var world = m.GetComponent<MinecraftBlockWorld>();
        Vector3Int soil = new Vector3Int(0, 0, 2), crop = soil + Vector3Int.up;
        // Dirt two cells ahead with a torch on the floor beside it (the school's own light is too dim for crops), used on its top.
        Say("/fill ~ ~ ~2 ~ ~ ~2 minecraft:dirt", "/fill ~1 ~ ~2 ~1 ~ ~2 minecraft:torch", "/give @s minecraft:wooden_hoe", "/give @s minecraft:wheat_seeds", "/give @s minecraft:bone_meal");
        ProgramHost.Input(LookAtTop, UseTop, "wait 20");
        Assert.Equal("minecraft:farmland", world.BlockAt(soil).blockId);
        ProgramHost.Input("key Alpha2", UseTop, "wait 20");
        Assert.Equal("0", world.BlockAt(crop).state["age"]);
        ProgramHost.Input("key Alpha3", UseTop, "wait 20");
        Assert.InRange(int.Parse(world.BlockAt(crop).state["age"]), 2, 5);
        // Time: with the random ticks sped up, the crop grows to its last age.
        Say("/gamerule random_tick_speed 1000");
        Assert.True(ProgramHost.WaitFor(() => world.BlockAt(crop).state["age"] == "7", 1200));
    }

    [Fact]
    public void SeedsOnUntilledDirtOrOnFarmlandInTheDarkChangeNothing()
    {
        var m = ProgramHost.EnterSchool();
        var world = m.GetComponent<MinecraftBlockWorld>();
        // Seeds on dirt beside a torch, then on farmland with the torch gone.
        Say("/fill ~ ~ ~2 ~ ~ ~2 minecraft:dirt", "/fill ~1 ~ ~2 ~1 ~ ~2 minecraft:torch", "/give @s minecraft:wheat_seeds");
        ProgramHost.Input(LookAtTop, UseTop, "wait 20");
        Assert.Equal(2, world.PlacedCount);
        Say("/fill ~1 ~ ~2 ~1 ~ ~2 minecraft:air", "/fill ~ ~ ~2 ~ ~ ~2 minecraft:farmland");
        ProgramHost.Input(UseTop, "wait 20");
        Assert.Equal("minecraft:farmland", Assert.Single(world.PlacedBlocks).blockId);
        Assert.Equal(1, m.GetComponent<MinecraftInventory>().GetSlot(0).count);
    }

    [Fact]
    public void EachBlockBuildsItsFacesAndALeverOnTheFloorLetsTheCrosshairPassToTheStoneBehind()
    {
        var m = ProgramHost.EnterSchool();
        var world = m.GetComponent<MinecraftBlockWorld>();
        bool Built() => world.BlockAt(new Vector3Int(0, 0, 2)).GetComponentInChildren<MeshFilter>().sharedMesh?.vertexCount > 0;
        // A door and a bed placed from the hand on the floor two cells ahead, then each other block laid there in turn.
        Say("/give @s minecraft:oak_door", "/give @s minecraft:red_bed");
        ProgramHost.Input(LookDown, UseDown, "wait 20");
        Assert.True(Built());
        Say("/fill ~ ~ ~2 ~ ~1 ~2 minecraft:air");
        ProgramHost.Input("key Alpha2", UseDown, "wait 20");
        Assert.True(Built());
        foreach (string id in new[] { "beacon", "bell", "chain_command_block", "command_block", "dried_ghast", "iron_block", "lever[face=floor]", "note_block",
            "oak_fence_gate", "oak_sign", "piston", "redstone_wire", "redstone_lamp", "repeater", "repeating_command_block", "sculk_sensor", "sculk_shrieker" })
        {
            Say("/fill ~ ~ ~2 ~ ~ ~3 minecraft:air", "/fill ~ ~ ~2 ~ ~ ~2 minecraft:" + id);
            Assert.True(Built(), id);
        }
        // Looking level again, then about 16 degrees down: over the lever's handle, at the side of the stone one cell further on.
        Say("/fill ~ ~ ~3 ~ ~ ~3 minecraft:stone");
        ProgramHost.Input("move 640 126", "move 640 204", "wait 2");
        Assert.Equal("minecraft:stone", world.FindTarget()?.itemId);
    }

    [Fact]
    public void APickaxeMinesIronAndAnAxeADoorFasterThanTheHandAndIronBrokenByHandDropsNothing()
    {
        var m = ProgramHost.EnterSchool();
        var world = m.GetComponent<MinecraftBlockWorld>();
        // Held for a while on its block, one up and two ahead in the line of sight, each tool gets further than the hand (an empty slot).
        float Mined(string slot) { ProgramHost.Input(slot, "down Mouse0", "wait 20"); float progress = world.MiningProgress; ProgramHost.Input("up Mouse0", "wait 2"); return progress; }
        Say("/gamemode survival", "/give @s minecraft:wooden_pickaxe", "/give @s minecraft:wooden_axe", "/give @s minecraft:oak_door", "/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:iron_block");
        Assert.True(Mined("key Alpha1") > Mined("key Alpha4"));
        // A door placed from the hand on the floor two cells ahead: its upper half is in the line of sight.
        Say("/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:air");
        ProgramHost.Input("key Alpha3", LookDown, UseDown, "wait 20", "move 640 126", "wait 2");
        Assert.True(Mined("key Alpha2") > Mined("key Alpha4"));
        // The iron block broken by hand, with haste so that it goes in a few seconds, drops nothing.
        Say("/fill ~ ~ ~2 ~ ~1 ~2 minecraft:air", "/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:iron_block", "/effect give @s minecraft:haste 60 44");
        ProgramHost.Input("key Alpha4", "down Mouse0");
        Assert.True(ProgramHost.WaitFor(() => world.PlacedCount == 0, 600));
        ProgramHost.Input("up Mouse0", "wait 60");
        Assert.Empty(MinecraftDroppedItem.All);
    }
}
