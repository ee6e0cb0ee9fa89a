// Switching between the school's own mode and the block mode: each mode keeps its own state.
using System.Linq;
using UnityEngine;
using Xunit;

public class ModeSwitchTests
{
    /// <summary>
    /// Counts cameras that are active, enabled and tagged MainCamera; each switch expects exactly
    /// one, so the two modes' cameras never render together and neither mode is left without one.
    /// </summary>
    static int LiveMainCameras() => Camera.allCameras.Count(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

    [Fact]
    public void SwitchingOutAndBackKeepsEachModesOwnState()
    {
        var manager = ProgramHost.EnterSchool();
        var gc = manager.GameController;
        var inventory = manager.GetComponent<MinecraftInventory>();
        var stats = manager.GetComponent<MinecraftPlayerStats>();
        var world = manager.GetComponent<MinecraftBlockWorld>();
        var cc = manager.GetComponent<CharacterController>();
        GameObject itemSlots = GameObject.Find("Hud").transform.Find("ItemSlots").gameObject;
        // The school's notebook count and position are taken before any block-mode change, as the
        // baseline each switch back must restore.
        int schoolCount = gc.notebooks;
        Vector3 schoolPosition = manager.transform.position;

        // The block mode's own state: progress, inventory, health, a block, a mob and a place of its own.
        manager.SetGameMode("creative");
        // With regeneration off, health stays at 15 until the later check.
        stats.naturalRegeneration = false;
        stats.health = 15;
        inventory.SetSlot(0, new MinecraftItemStack("minecraft:diamond_sword", 1));
        // Two notebooks collected in block mode, counted apart from the school's.
        gc.CollectNotebook();
        gc.CollectNotebook();
        var cell = new Vector3Int(8000, 0, 8000);
        Assert.True(world.Place(cell, "minecraft:stone"));
        // The zombie and the stone block must be hidden in school mode and shown again in block
        // mode.
        var zombie = manager.GetComponent<MinecraftEntityWorld>().Summon("minecraft:zombie", schoolPosition + Vector3.forward * 10, true, "temperate");
        // The offset (20, 0, -20) is about 28.3 units away, so it clears the 10-unit distance
        // check.
        manager.minecraftController.Teleport(schoolPosition + new Vector3(20, 0, -20));
        ProgramHost.Input("wait 2");
        Vector3 blockPosition = manager.transform.position;
        Assert.True(Vector3.Distance(blockPosition, schoolPosition) > 10f);

        manager.SetMinecraftMode(false);
        ProgramHost.Input("wait 1");
        // Back in school mode, the notebook count and position are the school's own, within 0.05
        // units.
        Assert.Equal(schoolCount, gc.notebooks);
        Assert.True(Vector3.Distance(manager.transform.position, schoolPosition) < 0.05f);
        Assert.False(zombie.activeInHierarchy);
        Assert.False(world.BlockAt(cell).gameObject.activeInHierarchy);
        Assert.True(itemSlots.activeSelf && cc.enabled && manager.CompareTag("Player"));
        Assert.Equal(1, LiveMainCameras());

        // The school moves on while the block mode waits.
        gc.CollectNotebook();
        // Moving in school mode changes the school's saved position, which the final switch
        // checks.
        manager.transform.position += new Vector3(5, 0, 0);
        schoolPosition = manager.transform.position;

        manager.SetMinecraftMode(true);
        ProgramHost.Input("wait 1");
        // The block count is schoolCount + 2, and the school count is schoolCount + 1; neither
        // count changes the other.
        Assert.Equal(schoolCount + 2, gc.notebooks);
        Assert.Equal("minecraft:diamond_sword", inventory.GetSlot(0).id);
        Assert.Equal(15f, stats.health, 2);
        Assert.True(zombie.activeInHierarchy && world.BlockAt(cell).gameObject.activeInHierarchy);
        Assert.True(Vector3.Distance(manager.transform.position, blockPosition) < 0.05f);
        // In block mode the item-slot HUD and the CharacterController are both off.
        Assert.False(itemSlots.activeSelf || cc.enabled);
        Assert.Equal(1, LiveMainCameras());

        manager.SetMinecraftMode(false);
        ProgramHost.Input("wait 1");
        Assert.Equal(schoolCount + 1, gc.notebooks);
        Assert.True(Vector3.Distance(manager.transform.position, schoolPosition) < 0.05f);
        Assert.Equal(1, LiveMainCameras());
    }
}
