// The start: from "MainMenu" through the menu into the school in the block mode, and a typed command.
using System.Linq;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void MenuLeadsIntoTheSchoolInTheBlockModeStandingOnTheFloor()
    {
        var manager = ProgramHost.EnterSchool();
        Assert.NotNull(manager);
        Assert.Equal("School", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.True(manager.isMinecraftMode);
        Assert.True(Mathf.Abs(manager.transform.position.y) < 0.05f);
        string[] lines = ProgramHost.Chat("/give @s minecraft:stone 3");
        Assert.Contains(lines, l => l.Contains("Gave 3"));
        var inventory = manager.GetComponent<MinecraftInventory>();
        Assert.Equal(3, Enumerable.Range(0, 9).Where(i => inventory.GetSlot(i).id == "minecraft:stone").Sum(i => inventory.GetSlot(i).count));
    }
}
