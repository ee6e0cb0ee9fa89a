// Combat, effects and the HUD: ranged weapons, armour, the elytra, wear, named potions, effect names,
// the hearts, food and hotbar frame, the death screen, and the mouse wheel.
using System.Linq;
using UnityEngine;
using Xunit;
using static ProgramHost;

public class CombatTests
{
    [Fact]
    public void HudHeartsAndFoodFollowDamageAndEatingAndTheFrameFollowsKeyAndWheel()
    {
        var m = ProgramHost.EnterSchool();
        var stats = m.GetComponent<MinecraftPlayerStats>();
        // In creative the bars are hidden.
        Say("/gamemode creative");
        // Concat joins both rows, so a single enabled heart or food icon fails the check.
        Assert.DoesNotContain(stats.heartImages.Concat(stats.hungerImages), i => i.enabled);
        Say("/gamemode survival", "/damage @s 5", "/give @s minecraft:bread");
        // 15 health: seven full hearts, a half, two gone.
        Assert.Equal(7, stats.heartImages.Count(h => h.enabled && h.sprite == stats.HeartFullSprite));
        Assert.True(stats.heartImages[7].enabled && stats.heartImages[7].sprite == stats.HeartHalfSprite);
        // The ninth heart is hidden outright rather than drawn empty, so what is gone is checked
        // through enabled, not through the sprite.
        Assert.False(stats.heartImages[8].enabled);
        // Hungry (eating needs room), the player eats the bread.
        stats.hunger = 11;
        // The right button is held through 110 frames of waiting, which the eating needs. Two more
        // frames let the new hunger reach the icons.
        ProgramHost.Input("down Mouse1", "wait 110", "up Mouse1", "wait 2");
        // Bread gives 5: 16 food is eight full icons.
        Assert.Equal(8, stats.hungerImages.Count(h => h.enabled && h.sprite == stats.foodFull));
        // first is the frame's x on the first slot, where the player starts, as the wrap check
        // below proves. Later positions step from it by 80 units a slot.
        float first = stats.hotbarSelectionRect.anchoredPosition.x;
        ProgramHost.Input("key Alpha3", "wait 1");
        // Alpha3 is index 2, so the frame sits 2 × 80 = 160 units right of first.
        Assert.Equal(first + 2 * 80, stats.hotbarSelectionRect.anchoredPosition.x);
        // A notch down moves one slot right; one up from the first slot wraps to the last.
        ProgramHost.Input("scroll -1", "wait 1");
        Assert.Equal(first + 3 * 80, stats.hotbarSelectionRect.anchoredPosition.x);
        ProgramHost.Input("key Alpha1", "scroll 1", "wait 1");
        // Alpha1 goes back to index 0 in the same batch, so the notch up wraps to index 8, which
        // is 8 × 80 = 640 units right.
        Assert.Equal(first + 8 * 80, stats.hotbarSelectionRect.anchoredPosition.x);
    }

    // The font's glyphs drawn this frame whose tops are at GUI row y (shadows are one unit lower): they spell text, centred on middle.
    static void Shows(string text, float middle, float y, float size = 1)
    {
        // One GUI unit is gui pixels, so GUI rows and columns are multiplied by it to compare with
        // drawn rects.
        int gui = MinecraftDeathScreen.GuiScale(Screen.width, Screen.height);
        // Every glyph is matched by the texture of 'A', so all glyphs are taken to share one font
        // texture. The exact row test leaves out the shadow pass.
        var glyphs = GUI.DrawnTextures.Where(d => d.image == MinecraftGuiFont.GetBitmapGlyph('A').texture && d.rect.y == y * gui).ToArray();
        // A colour code (§ plus the next character) and a space draw no glyph. So "Score: §e0§r"
        // leaves "Score:0", which is seven glyphs.
        Assert.Equal(System.Text.RegularExpressions.Regex.Replace(text, "§.| ", "").Length, glyphs.Length);
        // The leftmost glyph must start at middle minus half the text width, floored to a whole
        // GUI unit before scaling. Width takes the size, so the larger title is centred by its own
        // width.
        Assert.Equal(Mathf.Floor(middle - MinecraftGuiFont.Width(text, size) / 2f) * gui, glyphs.Min(d => d.rect.x));
    }

    [Fact]
    public void DeathScreenShowsItsTitleScoreAndButtonsInWords()
    {
        ProgramHost.EnterSchool();
        Say("/gamemode survival", "/kill @s");
        ProgramHost.Input("wait 30");
        int gui = MinecraftDeathScreen.GuiScale(Screen.width, Screen.height);
        // The screen size in GUI units is rounded up, and the centre is half of it rounded down.
        // For example, a 1280-pixel width at scale 2 gives 640 and a centre of 320.
        float width = Mathf.Ceil((float)Screen.width / gui), height = Mathf.Ceil((float)Screen.height / gui);
        Shows("You Died!", Mathf.Floor(width / 2f), 60, 2);
        Shows("Score: §e0§r", Mathf.Floor(width / 2f), 100);
        Rect respawn = MinecraftDeathScreen.RespawnBounds(width, height), title = MinecraftDeathScreen.TitleBounds(width, height);
        // Button labels sit 6 GUI units below the button's top and are centred on its middle.
        Shows("Respawn", respawn.center.x, respawn.y + 6);
        Shows("Title Screen", title.center.x, title.y + 6);
        // The buttons take input only a second in: Respawn answers a click where it is drawn after that, not before.
        var stats = MinecraftIntegrationManager.Instance.GetComponent<MinecraftPlayerStats>();
        // The Respawn button's centre is turned from GUI units into screen pixels by gui.
        string click = "click " + (int)(respawn.center.x * gui) + " " + (int)(respawn.center.y * gui);
        ProgramHost.Input(click, "wait 2");
        // Two frames after the first click, the player is still dead.
        Assert.True(stats.IsDead);
        ProgramHost.Input("wait 40", click, "wait 2");
        // The same click after 40 more frames respawns the player with the full 20 health.
        Assert.False(stats.IsDead);
        Assert.Equal(20, stats.health);
    }

    [Fact]
    public void PoisonShowsByNameWithItsIconInTheHarmfulRow()
    {
        ProgramHost.EnterSchool();
        Assert.Contains("Applied effect Poison to Player", ProgramHost.Chat("/effect give @s minecraft:poison 10"));
        int gui = MinecraftDeathScreen.GuiScale(Screen.width, Screen.height);
        // Single proves that the icon texture named poison is drawn exactly once.
        Rect icon = Assert.Single(GUI.DrawnTextures.Where(d => d.image.name == "poison")).rect;
        // 30 GUI units down is the row where the harmful effect's icon must be.
        Assert.Equal(30 * gui, icon.y);
    }

    [Fact]
    public void PoisonDoesNotHurtAnInvulnerableMobWhileThePlayerIsInCreative()
    {
        ProgramHost.EnterSchool();
        Say("/gamemode creative", "/summon minecraft:pig ~ ~ ~2 {Invulnerable:1b}", "/effect give @e[type=minecraft:pig] minecraft:poison 10 1");
        var pig = Newest("minecraft:pig");
        ProgramHost.Input("wait 60");
        // After 60 frames with poison on, the pig must still be at full health.
        Assert.Equal(pig.MaxHealth, pig.Health);
    }

    [Fact]
    public void NamedSwiftnessPotionGivesSpeedWhenDrunkAndAnUnknownOneIsRefused()
    {
        var m = ProgramHost.EnterSchool();
        var inventory = m.GetComponent<MinecraftInventory>();
        // The unknown name is refused with an error, and the empty slot 0 proves that nothing was
        // given.
        Assert.Contains("Unknown potion 'minecraft:quickness'", string.Join("\n", ProgramHost.Chat("/give @s minecraft:potion[potion_contents={potion:\"minecraft:quickness\"}]")));
        Assert.True(inventory.GetSlot(0).IsEmpty);
        Say("/give @s minecraft:potion[potion_contents={potion:\"minecraft:swiftness\"}]");
        ProgramHost.Input("down Mouse1", "wait 110", "up Mouse1", "wait 2");
        // The effect is asked for by its bare name, speed, while CommandTests asks with the
        // minecraft: namespace, so both forms must find it.
        Assert.True(m.GetComponent<MinecraftPlayerEffects>().Has("speed"));
        // The drunk potion leaves a glass bottle in the same slot.
        Assert.Equal("minecraft:glass_bottle", inventory.GetSlot(0).id);
    }

    static MinecraftNpcHealth Zombie(string where = "~ ~ ~4")
    {
        // NoAI:1b keeps the zombie where it was summoned, four blocks ahead by default, in line
        // with the player's view.
        Say("/summon minecraft:zombie " + where + " {NoAI:1b}");
        // Last picks the zombie just summoned. The null check skips entries whose objects have
        // been destroyed.
        return MinecraftNpcHealth.All.Last(n => n != null && n.EntityId == "minecraft:zombie");
    }

    /// <summary>
    /// All 41 slots are summed, which takes in slot 38, where the tests below find worn chest
    /// armour.
    /// </summary>
    static int Count(MinecraftIntegrationManager m, string id) => Enumerable.Range(0, 41).Select(m.GetComponent<MinecraftInventory>().GetSlot).Where(s => s.id == id).Sum(s => s.count);

    [Fact]
    public void DrawnAndReleasedBowShootsAnArrowThatHurtsAZombie()
    {
        var m = ProgramHost.EnterSchool();
        Say("/gamemode survival", "/give @s minecraft:bow", "/give @s minecraft:arrow 3");
        var zombie = Zombie();
        // The bow is drawn for 70 frames, then the arrow gets 60 frames of flight. One of the
        // three arrows is spent.
        ProgramHost.Input("down Mouse1", "wait 70", "up Mouse1", "wait 60");
        Assert.True(zombie.Health < zombie.MaxHealth);
        Assert.Equal(2, Count(m, "minecraft:arrow"));
    }

    [Fact]
    public void BowWithoutAnArrowDoesNotDraw()
    {
        var m = ProgramHost.EnterSchool();
        Say("/gamemode survival", "/give @s minecraft:bow");
        ProgramHost.Input("down Mouse1", "wait 10");
        // With no arrow, holding the right button must not start a use.
        Assert.False(m.GetComponent<MinecraftCombat>().IsUsing);
        ProgramHost.Input("up Mouse1");
    }

    [Fact]
    public void HeldCrossbowLoadsAnArrowAndFiresIt()
    {
        var m = ProgramHost.EnterSchool();
        Say("/gamemode survival", "/give @s minecraft:crossbow", "/give @s minecraft:arrow");
        var zombie = Zombie();
        // Held, it loads in 25 ticks; the use then ends, and the held key's repeated use fires the loaded arrow.
        ProgramHost.Input("down Mouse1", "wait 90", "up Mouse1", "wait 30");
        Assert.Equal(0, Count(m, "minecraft:arrow"));
        Assert.True(zombie.Health < zombie.MaxHealth);
        var crossbow = m.GetComponent<MinecraftInventory>().GetSlot(0);
        // After the shot, the crossbow holds no charged_projectiles component, and the whole load
        // and fire has cost one point of wear.
        Assert.False(crossbow.components.ContainsKey("minecraft:charged_projectiles"));
        Assert.Equal(1, crossbow.damage);
    }

    [Fact]
    public void ThrownTridentHurtsAZombie()
    {
        var m = ProgramHost.EnterSchool();
        Say("/gamemode survival", "/give @s minecraft:trident");
        var zombie = Zombie();
        ProgramHost.Input("down Mouse1", "wait 40", "up Mouse1", "wait 60");
        // The thrown trident is still away from the inventory 60 frames later.
        Assert.Equal(0, Count(m, "minecraft:trident"));
        Assert.True(zombie.Health < zombie.MaxHealth);
    }

    [Fact]
    public void ThrownSnowballFliesAway()
    {
        var m = ProgramHost.EnterSchool();
        Say("/give @s minecraft:snowball 2");
        ProgramHost.Input("click 640 126 1", "wait 2");
        var snowball = Object.FindObjectsOfType<MinecraftProjectile>().Single(p => p.name == "Minecraft snowball");
        float first = Vector3.Distance(snowball.transform.position, m.transform.position);
        ProgramHost.Input("wait 10");
        // Within 10 frames the snowball must get more than two blocks farther away. unitsPerBlock
        // turns blocks into world units.
        Assert.True(Vector3.Distance(snowball.transform.position, m.transform.position) > first + 2 * m.GetComponent<MinecraftPlayerController>().unitsPerBlock);
        Assert.Equal(1, Count(m, "minecraft:snowball"));
    }

    [Fact]
    public void SwordLosesDurabilityWhenItHits()
    {
        var m = ProgramHost.EnterSchool();
        Say("/gamemode survival", "/give @s minecraft:diamond_sword");
        // The zombie is two blocks ahead here, not four, for a melee hit.
        var zombie = Zombie("~ ~ ~2");
        ProgramHost.Input("wait 30", "click 640 126", "wait 2");
        Assert.True(zombie.Health < zombie.MaxHealth);
        // One hit adds one point of damage to the sword.
        Assert.Equal(1, m.GetComponent<MinecraftInventory>().GetSlot(0).damage);
    }

    [Fact]
    public void IronArmourPutOnWithARightClickLowersTheDamageTaken()
    {
        var m = ProgramHost.EnterSchool();
        var stats = m.GetComponent<MinecraftPlayerStats>();
        Say("/gamemode survival", "/damage @s 4", "/give @s minecraft:iron_chestplate");
        // 4 of the 20 health is lost before the armour goes on, leaving 16.
        Assert.Equal(16, stats.health);
        ProgramHost.Input("click 640 126 1", "wait 2");
        Assert.Equal("minecraft:iron_chestplate", m.GetComponent<MinecraftInventory>().GetSlot(38).id);
        Assert.Equal(6, stats.armor);
        ProgramHost.Input("wait 30");
        Say("/damage @s 4");
        // With armour, the same 4 damage must take more than 0.1 and less than 3.9, so it is
        // lowered but not cancelled.
        Assert.InRange(stats.health, 12.1f, 15.9f);
    }

    [Fact]
    public void ElytraWornAndOpenedInAFallGlidesAndOnlyThen()
    {
        var m = ProgramHost.EnterSchool();
        var physics = m.GetComponent<MinecraftPlayerController>().Simulation;
        Say("/gamemode survival", "/give @s minecraft:elytra", "/tp @s ~ ~5 ~");
        ProgramHost.Input("wait 6", "down Space", "wait 4", "up Space");
        // The elytra is only carried, not worn, so the jump in mid-air must not start a glide.
        Assert.False(physics.onGround);
        Assert.False(physics.gliding);
        ProgramHost.Input("wait 120", "click 640 126 1", "wait 2");
        Say("/tp @s ~ ~5 ~");
        Assert.Equal("minecraft:elytra", m.GetComponent<MinecraftInventory>().GetSlot(38).id);
        // After the fresh 5-block lift, Space in the air opens the worn elytra. The 10 frames
        // after it must bring horizontal speed.
        ProgramHost.Input("wait 6", "down Space", "wait 4", "up Space", "wait 10");
        Assert.True(physics.gliding);
        Assert.True(physics.velocity.HorizontalSquared > 0);
    }
}
