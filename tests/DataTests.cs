// The data files under src/Resources: each loads through the class that reads it, and the block mode's jobs run
// on them from the start, in the school in the block mode, with no load logging an error or throwing.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class DataTests
{
    static string Resource(string file) => Path.ChangeExtension(Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "Resources"), file), null).Replace('\\', '/');

    [Fact]
    public void EveryShippedFileLoadsThroughTheClassThatReadsIt()
    {
        MinecraftIntegrationManager manager = null;
        Assert.Empty(ProgramHost.Errors(() => manager = ProgramHost.EnterSchool()));
        Assert.Equal(1.5f, MinecraftBlockCatalog.Get("minecraft:stone").hardness);
        Assert.True(MinecraftBlockModels.HasGeometry("minecraft:stone"));
        Assert.Equal("minecraft:stone", Assert.Single(MinecraftBlockLoot.GetDrops("minecraft:stone", new MinecraftItemStack("minecraft:wooden_pickaxe", 1))).id);
        Assert.Equal("Diamond Sword", MinecraftItemRegistry.Get("minecraft:diamond_sword").displayName);
        Assert.True(MinecraftDamageTypes.Get("fall").Has("is_fall"));
        Assert.Contains(MinecraftCreativeCatalog.Items("building_blocks"), s => s.id == "minecraft:stone");
        foreach (string dye in new[] { "white", "orange", "magenta", "light_blue", "yellow", "lime", "pink", "gray", "light_gray", "cyan", "purple", "blue", "brown", "green", "red", "black" })
            Assert.Equal(dye, MinecraftBanner.ParseColor(dye));
        Assert.NotNull(MinecraftBanner.ClothTexture(new MinecraftItemStack("minecraft:red_banner", 1)));
        var shield = new MinecraftItemStack("minecraft:shield", 1);
        shield.components["minecraft:base_color"] = "red";
        Assert.NotNull(MinecraftItemTintTextures.ShieldTexture(shield));
        Assert.Equal("ascii", MinecraftGuiFont.GetBitmapGlyph('A').texture.name);
        Assert.NotEmpty(MinecraftEntityModels.Get("zombie").parts);
        Assert.Equal("Player was shot by Skeleton", MinecraftDeathLanguage.Text("death.attack.arrow", "Player", "Skeleton"));
        Assert.True(MinecraftAudio.HasEvent("item.totem.use"));
        Assert.Contains(manager.GetComponent<MinecraftCrafting>().Recipes, r => r.output.id == "minecraft:oak_planks");
        Assert.Equal("Gave 3 [Stone] to Player", MinecraftCommandLanguage.Text("commands.give.success.single", 3, "Stone", "Player"));
        Assert.Equal("Speed", MinecraftEffectDisplay.Name(new MinecraftPlayerEffects.Effect { id = "speed" }));
        // The barter table, read in the shape that MinecraftEntityWorld reads it.
        Type barter = typeof(MinecraftEntityWorld).GetNestedType("PiglinBarterCatalog", BindingFlags.NonPublic);
        var entries = (Array)barter.GetField("entries").GetValue(JsonUtility.FromJson(Resources.Load<TextAsset>("MinecraftEntities/piglin-bartering").text, barter));
        Assert.NotEmpty(entries);

        // Each loot table belongs to a block; each image, shader and clip loads as what its callers ask for.
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Resources"), "*", SearchOption.AllDirectories))
        {
            string path = Resource(file);
            if (path.StartsWith("MinecraftBlocks/Loot/")) Assert.Contains(MinecraftBlockCatalog.All, b => b.lootResource == path);
            else if (file.EndsWith(".png")) Assert.True(Resources.Load<Texture2D>(path).width > 0, path);
            else if (file.EndsWith(".shader")) Assert.True(Resources.Load<Shader>(path).isSupported, path);
            else if (file.EndsWith(".wav")) Assert.NotNull(Resources.Load<AudioClip>(path));
        }
    }

    static int Count(MinecraftInventory inventory, string id) => Enumerable.Range(0, 36).Select(inventory.GetSlot).Where(s => s.id == id).Sum(s => s.count);

    // The font atlas's glyphs drawn this frame on the text line whose top is at y (screen pixels), with their shadows one GUI unit lower.
    static int GlyphsOnLine(float y, int scale) =>
        GUI.DrawnTextures.Count(d => d.image == MinecraftGuiFont.GetBitmapGlyph('A').texture && d.rect.y >= y && d.rect.y <= y + scale);

    [Theory]
    [InlineData("minecraft:wooden_pickaxe", "minecraft:stone")]
    [InlineData("minecraft:stick", null)]
    public void StonePlacedOnTheFloorBreaksIntoItsDropWhichIsPickedUp(string tool, string drop)
    {
        MinecraftIntegrationManager manager = ProgramHost.EnterSchool();
        var inventory = manager.GetComponent<MinecraftInventory>();
        var world = manager.GetComponent<MinecraftBlockWorld>();
        string[] errors = ProgramHost.Errors(() =>
        {
            ProgramHost.Chat("/give @s minecraft:stone 1");
            ProgramHost.Chat("/give @s " + tool);
            // 1st Prize, wandering by, would carry the player off from the stone before a stick breaks it.
            ProgramHost.Chat("/kill @e[type=school:first_prize]");
            // Look 45 degrees down (225 pixels at the default sensitivity) onto the floor two blocks ahead, and use the stone.
            ProgramHost.Input("move 640 126", "move 640 351", "wait 2", "click 640 351 1", "wait 2");
        });
        Assert.Empty(errors);
        var cell = new Vector3Int(0, 0, 1);
        Assert.Equal("minecraft:stone", world.BlockAt(cell).blockId);
        Assert.Equal(0, Count(inventory, "minecraft:stone"));
        errors = ProgramHost.Errors(() =>
        {
            ProgramHost.Input("key Alpha2", "down Mouse0");
            for (int frame = 0; frame < 600 && world.BlockAt(cell) != null; frame++) ProgramHost.Input("wait 1");
            // Walk onto the drop.
            ProgramHost.Input("up Mouse0", "down W", "wait 20", "up W", "wait 20");
        });
        Assert.Empty(errors);
        Assert.Null(world.BlockAt(cell));
        Assert.Equal(drop == null ? 0 : 1, Count(inventory, drop ?? "minecraft:stone"));
        Assert.Empty(MinecraftDroppedItem.All);
    }

    [Fact]
    public void HeldDiamondSwordShowsItsNameInTheFontsGlyphs()
    {
        MinecraftIntegrationManager manager = ProgramHost.EnterSchool();
        Assert.Empty(ProgramHost.Errors(() => ProgramHost.Chat("/give @s minecraft:diamond_sword")));
        Assert.Equal("Diamond Sword", manager.GetComponent<MinecraftSelectedItemName>().CurrentName);
        // Above the survival hotbar, 59 GUI units up from the bottom, with its shadow: two glyphs a letter.
        int scale = MinecraftDeathScreen.GuiScale(Screen.width, Screen.height);
        Assert.Equal(2 * "DiamondSword".Length, GlyphsOnLine(Screen.height - 59 * scale, scale));
    }

    [Theory]
    [InlineData("minecraft:fall", "Player hit the ground too hard")]
    [InlineData("minecraft:lava", "Player tried to swim in lava")]
    [InlineData("minecraft:drown", "Player drowned")]
    public void DamageHurtsAndKillsWithItsDeathMessage(string type, string message)
    {
        MinecraftIntegrationManager manager = ProgramHost.EnterSchool();
        var stats = manager.GetComponent<MinecraftPlayerStats>();
        string[] errors = ProgramHost.Errors(() =>
        {
            ProgramHost.Chat("/damage @s 5 " + type);
            Assert.Equal(15f, stats.health);
            Assert.Contains(message, ProgramHost.Chat("/damage @s 100 " + type));
            ProgramHost.Input("wait 30");
        });
        Assert.Empty(errors);
        Assert.True(stats.IsDead);
        Assert.Equal(message, stats.DeathScreen.Cause);
    }

    [Fact]
    public void SummonedZombieHasItsModel()
    {
        MinecraftIntegrationManager manager = ProgramHost.EnterSchool();
        Assert.Empty(ProgramHost.Errors(() => Assert.Contains("Summoned new Zombie", ProgramHost.Chat("/summon minecraft:zombie ~ ~ ~5"))));
        var zombie = manager.GetComponent<MinecraftEntityWorld>().Actors.Single(a => a.definition.id == "minecraft:zombie");
        Assert.Contains(zombie.pose.GetComponentsInChildren<MeshFilter>(), f => f.sharedMesh != null && f.sharedMesh.vertexCount > 0);
    }
}
