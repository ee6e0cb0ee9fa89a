// Redstone and the blocks around it: a lamp powered down a line of redstone, pistons, doors, beds, signs, bells,
// note blocks, goat horns, sculk, dried ghasts, the debug stick, beacons and command blocks, each from blocks laid with
// /fill or placed from the hand and used with the start's clicks and typed text.
using System.Linq;
using UnityEngine;
using SchoolMinecraft;
using Xunit;
using static ProgramHost;

public class RedstoneTests
{
    // 640 285 looks about 32 degrees down, at the floor two cells ahead; the last click of the way in was at 640 126, level.
    const string UseDown = "click 640 285 1", Use = "click 640 126 1";
    // The sign editor's Done button, 200×20 at GUI scale 3, centred at x 640 and 204 + 10 GUI units down.
    const string SignDone = "click 640 642";
    // The command block editor at GUI scale 3: its Needs Redstone / Always Active button and its Done button.
    const string CommandAlwaysActive = "click 952 525", CommandDone = "click 403 606";
    // The beacon screen, 230×219 at GUI scale 3 from 295,31: the first hotbar slot, the payment slot, Speed and Done.
    const string BeaconHotbar0 = "click 427 640", BeaconPayment = "click 727 385", BeaconSpeed = "click 487 130", BeaconDone = "click 820 385";

    static MinecraftPlacedBlock At(MinecraftIntegrationManager m, string id) =>
        m.GetComponent<MinecraftBlockWorld>().PlacedBlocks.Single(b => b.blockId == "minecraft:" + id);
    static string State(MinecraftIntegrationManager m, string id, string key) => At(m, id).state[key];

    [Fact]
    public void LeverButtonAndRepeaterPowerALampDownALineOfRedstone()
    {
        var m = ProgramHost.EnterSchool();
        // From the middle of a cell, on the floor ahead: a lever, a wire, a repeater taking its input from the wire, a lamp.
        Say("/tp @s ~0.5 ~ ~", "/fill ~ ~ ~2 ~ ~ ~2 minecraft:lever[face=floor]", "/fill ~ ~ ~3 ~ ~ ~3 minecraft:redstone_wire",
            "/fill ~ ~ ~4 ~ ~ ~4 minecraft:repeater[facing=north]", "/fill ~ ~ ~5 ~ ~ ~5 minecraft:redstone_lamp");
        ProgramHost.Input(UseDown, "wait 20");
        Assert.Equal("true", State(m, "lever", "powered"));
        Assert.Equal("15", State(m, "redstone_wire", "power"));
        Assert.Equal("true", State(m, "redstone_lamp", "lit"));
        ProgramHost.Input(UseDown, "wait 20");
        Assert.Equal("false", State(m, "redstone_lamp", "lit"));
        // A stone button in the lever's place lights the lamp for a while, then lets it go out.
        Say("/fill ~ ~ ~2 ~ ~ ~2 minecraft:stone_button[face=floor]");
        ProgramHost.Input(UseDown, "wait 20");
        Assert.Equal("true", State(m, "redstone_lamp", "lit"));
        ProgramHost.Input("wait 60");
        Assert.Equal("false", State(m, "stone_button", "powered"));
        Assert.Equal("false", State(m, "redstone_lamp", "lit"));
    }

    [Fact]
    public void BellRingsNoteBlockStepsItsNoteAndGoatHornSoundsThenWaitsOutItsCooldown()
    {
        var m = ProgramHost.EnterSchool();
        // A bell standing on a stone, its side in the line of sight.
        Say("/tp @s ~0.5 ~ ~", "/fill ~ ~ ~2 ~ ~ ~2 minecraft:stone", "/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:bell[facing=north]");
        int played = MinecraftAudio.PlayedCount;
        ProgramHost.Input(Use, "wait 2");
        Assert.True(m.GetComponent<MinecraftDecorations>().GetRing(At(m, "bell").cell).shaking);
        Assert.True(MinecraftAudio.PlayedCount > played);

        Say("/fill ~ ~ ~2 ~ ~1 ~2 minecraft:air", "/fill ~ ~ ~2 ~ ~ ~2 minecraft:note_block");
        ProgramHost.Input(UseDown, "wait 2");
        Assert.Equal("1", State(m, "note_block", "note"));

        Say("/fill ~ ~ ~2 ~ ~ ~2 minecraft:air", "/give @s minecraft:goat_horn");
        var use = m.GetComponent<MinecraftItemUse>();
        var horn = m.GetComponent<MinecraftInventory>().Held;
        played = MinecraftAudio.PlayedCount;
        ProgramHost.Input(Use, "wait 2");
        Assert.Equal(played + 1, MinecraftAudio.PlayedCount);
        Assert.True(use.InstrumentCooldownFraction(horn) > 0.9f);
        // Blown again while cooling down, the horn stays silent; seven seconds later it sounds again.
        ProgramHost.Input(Use, "wait 2");
        Assert.Equal(played + 1, MinecraftAudio.PlayedCount);
        ProgramHost.Input("wait 420", Use, "wait 2");
        Assert.Equal(played + 2, MinecraftAudio.PlayedCount);
    }

    [Theory]
    [InlineData("creative", "z")]
    [InlineData("survival", "y")]
    public void DebugStickCyclesALogsAxisOnlyInCreative(string mode, string axis)
    {
        var m = ProgramHost.EnterSchool();
        Say("/tp @s ~0.5 ~ ~", "/gamemode " + mode, "/fill ~ ~ ~2 ~ ~ ~2 minecraft:oak_log", "/give @s minecraft:debug_stick");
        ProgramHost.Input(UseDown, "wait 2");
        Assert.Equal(axis, State(m, "oak_log", "axis"));
    }

    [Theory]
    [InlineData("stone", true)]
    [InlineData("chest", false)]
    public void LeverPoweredPistonPushesAStoneAndRetractsButLeavesAChest(string pushed, bool moves)
    {
        var m = ProgramHost.EnterSchool();
        var world = m.GetComponent<MinecraftBlockWorld>();
        var start = MinecraftBlockWorld.WorldCell(m.transform.position);
        Say("/tp @s ~0.5 ~ ~", "/fill ~ ~ ~2 ~ ~ ~2 minecraft:lever[face=floor]", "/fill ~ ~ ~3 ~ ~ ~3 minecraft:piston[facing=south]",
            "/fill ~ ~ ~4 ~ ~ ~4 minecraft:" + pushed);
        ProgramHost.Input(UseDown, "wait 20");
        Assert.Equal(moves ? "true" : "false", State(m, "piston", "extended"));
        Assert.Equal(start + new Vector3Int(0, 0, moves ? 5 : 4), At(m, pushed).cell);
        Assert.Equal(moves, world.PlacedBlocks.Any(b => b.blockId == "minecraft:piston_head"));
        ProgramHost.Input(UseDown, "wait 20");
        Assert.Equal("false", State(m, "piston", "extended"));
        Assert.DoesNotContain(world.PlacedBlocks, b => b.blockId == "minecraft:piston_head");
        Assert.Equal(start + new Vector3Int(0, 0, moves ? 5 : 4), At(m, pushed).cell);
    }

    [Fact]
    public void DoorAndBedPlaceTheirTwoHalvesAndTheDoorOpensAndCloses()
    {
        var m = ProgramHost.EnterSchool();
        var world = m.GetComponent<MinecraftBlockWorld>();
        // Near the west side of the cell, the ray meets the door both shut and swung open on its right hinge.
        Say("/tp @s ~0.1 ~ ~", "/give @s minecraft:oak_door", "/give @s minecraft:red_bed");
        ProgramHost.Input(UseDown, "wait 20");
        var halves = world.PlacedBlocks.Where(b => b.blockId == "minecraft:oak_door").OrderBy(b => b.cell.y).ToArray();
        Assert.Equal(new[] { "lower", "upper" }, halves.Select(b => b.state["half"]));
        Assert.Equal(halves[0].cell + Vector3Int.up, halves[1].cell);
        foreach (string open in new[] { "true", "false" })
        {
            ProgramHost.Input(UseDown, "wait 20");
            Assert.All(halves, b => Assert.Equal(open, b.state["open"]));
        }
        // The bed's foot goes where the floor was clicked and its head one cell further on.
        Say("/fill ~ ~ ~2 ~ ~1 ~2 minecraft:air");
        ProgramHost.Input("key Alpha2", UseDown, "wait 20");
        var bed = world.PlacedBlocks.Where(b => b.blockId == "minecraft:red_bed").ToDictionary(b => b.state["part"]);
        Assert.Equal(bed["foot"].cell + new Vector3Int(0, 0, 1), bed["head"].cell);
    }

    [Theory]
    [InlineData("oak_trapdoor")]
    [InlineData("oak_fence_gate")]
    public void TrapdoorAndGateOpenAndClose(string id)
    {
        var m = ProgramHost.EnterSchool();
        Say("/tp @s ~0.5 ~ ~", "/fill ~ ~ ~2 ~ ~ ~2 minecraft:" + id + "[facing=south]");
        foreach (string open in new[] { "true", "false" })
        {
            ProgramHost.Input(UseDown, "wait 20");
            Assert.Equal(open, State(m, id, "open"));
        }
    }

    [Fact]
    public void PlacedSignTakesTypedTextAndItsDoneButtonAnswersAClickWhereItIsDrawn()
    {
        var m = ProgramHost.EnterSchool();
        var signs = m.GetComponent<MinecraftSigns>();
        Say("/tp @s ~0.5 ~ ~", "/give @s minecraft:oak_sign");
        // Placed, the sign opens its editor; a click on its first line (GUI y 70 to 80) puts the caret there.
        ProgramHost.Input(UseDown, "wait 5", "click 640 225", "type Hello", "wait 2");
        Assert.True(signs.IsEditing);
        // A click beside the button leaves the editor open.
        ProgramHost.Input("click 640 600", "wait 2");
        Assert.True(signs.IsEditing);
        ProgramHost.Input(SignDone, "wait 2");
        Assert.False(signs.IsEditing);
        Assert.Equal("Hello", MinecraftSigns.ReadFace(At(m, "oak_sign"), true).lines[0]);
    }

    [Fact]
    public void SignPlacedOnTheFloorTakesTypedTextOnItsFirstLine()
    {
        var m = ProgramHost.EnterSchool();
        Say("/tp @s ~0.5 ~ ~", "/give @s minecraft:oak_sign");
        // The right click that places it reaches the editor where the locked pointer stands, at the screen's centre, on no line.
        ProgramHost.Input(UseDown, "wait 5", "type Hello", SignDone, "wait 2");
        Assert.Equal("Hello", MinecraftSigns.ReadFace(At(m, "oak_sign"), true).lines[0]);
    }

    [Fact]
    public void ShiftClickOnAShorterLineStartsNoSelectionFromTheLongerLine()
    {
        var m = ProgramHost.EnterSchool();
        Say("/tp @s ~0.5 ~ ~", "/give @s minecraft:oak_sign");
        // The caret ends the first line; a shift-click on the empty second line (GUI y 80 to 90) moves it there.
        string[] errors = ProgramHost.Errors(() => ProgramHost.Input(UseDown, "wait 5", "click 640 225", "type Hello world",
            "down LeftShift", "click 640 255", "up LeftShift", "wait 2", "type X", SignDone, "wait 2"));
        Assert.Empty(errors);
        var lines = MinecraftSigns.ReadFace(At(m, "oak_sign"), true).lines;
        Assert.Equal(new[] { "Hello world", "X" }, lines.Take(2));
    }

    [Fact]
    public void OpeningAChestActivatesASculkSensorAndTheShriekerBesideItShrieks()
    {
        var m = ProgramHost.EnterSchool();
        Say("/tp @s ~0.5 ~ ~", "/fill ~ ~ ~2 ~ ~ ~2 minecraft:chest", "/fill ~2 ~ ~3 ~2 ~ ~3 minecraft:sculk_sensor",
            "/fill ~3 ~ ~3 ~3 ~ ~3 minecraft:sculk_shrieker");
        ProgramHost.Input(UseDown, "wait 15");
        Assert.Equal("active", State(m, "sculk_sensor", "sculk_sensor_phase"));
        Assert.Equal("true", State(m, "sculk_shrieker", "shrieking"));
    }

    [Fact]
    public void WetFullyHydratedDriedGhastHatchesAHappyGhast()
    {
        var m = ProgramHost.EnterSchool();
        Say("/tp @s ~0.5 ~ ~", "/fill ~ ~ ~2 ~ ~ ~2 minecraft:dried_ghast[hydration=3,waterlogged=true]");
        // The random tick that finds it wet schedules the hatching 5000 ticks on.
        m.GetComponent<MinecraftDriedGhasts>().RandomTick(At(m, "dried_ghast").cell);
        ProgramHost.Input("wait 15100");
        Assert.DoesNotContain(m.GetComponent<MinecraftBlockWorld>().PlacedBlocks, b => b.blockId == "minecraft:dried_ghast");
        Assert.Contains(MinecraftNpcHealth.All, n => n != null && n.EntityId == "minecraft:happy_ghast" && !n.IsDead);
    }

    [Theory]
    [InlineData("iron_block", 1)]
    [InlineData("stone", 0)]
    public void BeaconOnAnIronBaseTakesADiamondAndGivesTheChosenEffect(string floor, int levels)
    {
        var m = ProgramHost.EnterSchool();
        var beacons = m.GetComponent<MinecraftBeacons>();
        // The school's ceiling tile over the beacon would stop its beam: a command takes it away first.
        Say("/tp @s ~0.5 ~ ~", "/fill ~ ~3 ~2 ~ ~4 ~2 minecraft:air", "/fill ~-1 ~ ~1 ~1 ~ ~3 minecraft:" + floor, "/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:beacon", "/give @s minecraft:diamond");
        ProgramHost.Input("wait 300", Use, "wait 2");
        Assert.True(beacons.IsOpen);
        Assert.Equal(levels, beacons.ActiveLevels);
        // On a stone base no power can be chosen, so Done stays greyed out and the screen stays open.
        ProgramHost.Input(BeaconHotbar0, BeaconPayment, BeaconSpeed, BeaconDone, "wait 300");
        Assert.Equal(levels == 0, beacons.IsOpen);
        Assert.True(m.GetComponent<MinecraftInventory>().GetSlot(0).IsEmpty);
        Assert.Equal(levels == 1, m.GetComponent<MinecraftPlayerEffects>().Has("speed"));
    }

    [Theory]
    [InlineData("creative", 1)]
    [InlineData("survival", 0)]
    public void AlwaysActiveCommandBlockGivesADiamondAndOpensOnlyInCreative(string mode, int diamonds)
    {
        var m = ProgramHost.EnterSchool();
        var commands = m.GetComponent<MinecraftCommandBlockEntities>();
        Say("/tp @s ~0.5 ~ ~", "/gamemode " + mode, "/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:command_block");
        ProgramHost.Input(Use, "wait 2");
        Assert.Equal(diamonds == 1, commands.IsEditing);
        ProgramHost.Input("type /give @p minecraft:diamond", CommandAlwaysActive, CommandDone, "wait 10");
        Assert.False(commands.IsEditing);
        var inventory = m.GetComponent<MinecraftInventory>();
        Assert.Equal(diamonds, Enumerable.Range(0, 36).Select(inventory.GetSlot).Where(s => s.id == "minecraft:diamond").Sum(s => s.count));
    }

    [Fact]
    public void AlwaysActiveCommandBlockTeleportsTheNearestPlayer()
    {
        var m = ProgramHost.EnterSchool();
        Say("/tp @s ~0.5 ~ ~", "/gamemode creative", "/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:command_block");
        Vector3 block = MinecraftBlockWorld.CellOrigin(At(m, "command_block").cell);
        ProgramHost.Input(Use, "wait 2", "type /tp @p ~ ~-1 ~-3", CommandAlwaysActive, CommandDone, "wait 10");
        float unit = m.minecraftController.unitsPerBlock;
        Assert.Equal(block.z - 2.5f * unit, m.transform.position.z, 0.1f);
    }
}
