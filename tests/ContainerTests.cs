// Containers and workstations (issue 14): each block placed in the school, used as a user would (a right click on it, the
// container screen's shift-clicks, the workstation screens' public actions), then the refusals that the jobs rest on.
using System.Linq;
using UnityEngine;
using Xunit;

public class ContainerTests
{
    // The way in ends looking at 640 126: a block set one up and two ahead is in the line of sight.
    const string Use = "click 640 126 1";

    static MinecraftItemStack Slot(MinecraftIntegrationManager m, int slot) => m.GetComponent<MinecraftInventory>().GetSlot(slot);
    static int Count(MinecraftIntegrationManager m, string id) =>
        Enumerable.Range(0, 36).Select(i => Slot(m, i)).Where(s => s.id == "minecraft:" + id).Sum(s => s.count);
    static void Say(params string[] commands) { foreach (string command in commands) ProgramHost.Chat(command); }

    /// <summary>Fills the block in one up and two ahead and opens it with a right click.</summary>
    static MinecraftContainers Open(MinecraftIntegrationManager m, string block)
    {
        Say("/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:" + block);
        ProgramHost.Input(Use, "wait 2");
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
        furnace.QuickMove(0); furnace.QuickMove(1);
        Assert.Equal("minecraft:cod", furnace.GetSlot(0).id);
        Assert.Equal("minecraft:coal", furnace.GetSlot(1).id);
        ProgramHost.Input("wait 1850");
        Assert.Equal(3, furnace.GetSlot(2).count);
        Assert.Equal("minecraft:cooked_cod", furnace.GetSlot(2).id);
        furnace.QuickMove(41 + 2);
        ProgramHost.Input("wait 120");
        Assert.Equal(3, Count(m, "cooked_cod"));
        Assert.True(m.GetComponent<MinecraftExperience>().Total > 0);
    }
}
