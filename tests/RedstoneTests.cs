// Redstone and the blocks around it (issue 13): levers, buttons and repeaters power a lamp down a line of redstone.
using System.Linq;
using UnityEngine;
using SchoolMinecraft;
using Xunit;

public class RedstoneTests
{
    // 640 285 looks about 32 degrees down, at the floor two cells ahead; the last click of the way in was at 640 126, level.
    const string UseDown = "click 640 285 1";

    static void Say(params string[] commands) { foreach (string command in commands) ProgramHost.Chat(command); }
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
}
