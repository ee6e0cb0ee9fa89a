// Mobs and rides: loot, spawn eggs, animal care, trading, leads, bosses, paintings, frames, crystals, cushions, boats, minecarts, horses.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SchoolMinecraft;
using Xunit;
using static ProgramHost;

/// <summary>
/// Each test enters the school afresh, builds its scene with chat commands through Say, drives the
/// player with scripted input strings, and then checks state through components on the returned
/// object or on the entities it finds.
/// </summary>
public class MobRideTests
{
    // The last click of the way in was at 640 126: clicking there again does not turn the view; 640 285 looks about 32 degrees down.
    const string Use = "click 640 126 1", Attack = "click 640 126", LookDown = "move 640 285", UseDown = "click 640 285 1";

    [Fact]
    public void AKilledZombiesRottenFleshIsHeldAndThePlayerStillAttacks()
    {
        var m = ProgramHost.EnterSchool();
        // Killed where the player stands, the zombies drop their flesh at its feet.
        Say("/summon minecraft:zombie", "/summon minecraft:zombie", "/summon minecraft:zombie", "/kill @e[type=minecraft:zombie]");
        // Slot 0 holding rotten flesh shows that the drops were picked up, and WaitFor allows up
        // to 200 for this to happen.
        Assert.True(ProgramHost.WaitFor(() => Slot(m, 0).id == "minecraft:rotten_flesh", 200));
        ProgramHost.Input("wait 60");
        // Two blocks ahead is in the line of sight at 640 126, so Attack aims at this zombie.
        Say("/summon minecraft:zombie ~ ~ ~2");
        var zombie = Newest("minecraft:zombie");
        ProgramHost.Input(Attack, "wait 5");
        // Health below maximum shows that the click still struck while the hand held flesh.
        Assert.True(zombie.Health < zombie.MaxHealth);
    }

    /// <summary>
    /// Each row runs once, and the name builds both the egg's item id and the entity id checked
    /// afterwards.
    /// </summary>
    [Theory]
    [InlineData("zombie")]
    [InlineData("cow")]
    public void ASpawnEggPlacesItsMobOnTheFloor(string mob)
    {
        var m = ProgramHost.EnterSchool();
        Say("/give @s minecraft:" + mob + "_spawn_egg");
        // Looking down puts the floor in reach, so the egg has a block to place its mob on.
        ProgramHost.Input(LookDown, UseDown, "wait 5");
        // Single also fails if the egg placed more than one mob.
        Assert.Single(Living("minecraft:" + mob));
    }

    [Fact]
    public void ASpawnEggUsedWithNothingInReachIsKeptAndPlacesNothing()
    {
        var m = ProgramHost.EnterSchool();
        // In survival a successful use spends the egg, so a count still at 1 shows that the use
        // did nothing.
        Say("/gamemode survival", "/give @s minecraft:cow_spawn_egg");
        ProgramHost.Input(Use, "wait 5");
        Assert.Empty(Living("minecraft:cow"));
        Assert.Equal(1, Slot(m, 0).count);
    }

    [Fact]
    public void TwoCowsFedWheatBreedACalf()
    {
        var m = ProgramHost.EnterSchool();
        var world = m.GetComponent<MinecraftEntityWorld>();
        // Two wheat give one feed per cow, and the first cow stands two blocks ahead.
        Say("/give @s minecraft:wheat 2", "/summon minecraft:cow ~ ~ ~2");
        ProgramHost.Input(LookDown, UseDown, "wait 5");
        // The second cow stands one block ahead, nearer than the first, so the same downward click
        // now feeds it.
        Say("/summon minecraft:cow ~ ~ ~1");
        ProgramHost.Input(UseDown, "wait 5");
        // Any cow turning baby within 600 counts as the calf.
        Assert.True(ProgramHost.WaitFor(() => Living("minecraft:cow").Any(c => world.FindActor(c).IsBaby), 600));
    }

    [Fact]
    public void BonesTameAWolf()
    {
        var m = ProgramHost.EnterSchool();
        Say("/summon minecraft:wolf ~ ~ ~2", "/give @s minecraft:bone 64");
        var wolf = Newest("minecraft:wolf");
        ProgramHost.Input(LookDown);
        // A bone may not tame at once, so the loop feeds up to 20 times and stops as soon as max
        // health reaches 40, which the assertion takes as the mark of a tamed wolf.
        for (int i = 0; i < 20 && wolf.MaxHealth < 40; i++) ProgramHost.Input(UseDown, "wait 2");
        Assert.Equal(40, wolf.MaxHealth);
    }

    [Fact]
    public void ANamedNameTagNamesAMob()
    {
        var m = ProgramHost.EnterSchool();
        Say("/summon minecraft:cow ~ ~ ~2", "/give @s minecraft:name_tag[custom_name=\"Daisy\"]");
        ProgramHost.Input(LookDown, UseDown, "wait 5");
        Assert.Equal("Daisy", Newest("minecraft:cow").CustomName);
    }

    [Fact]
    public void AFarmerVillagerTradesAnEmeraldForWheat()
    {
        var m = ProgramHost.EnterSchool();
        // The NBT sets the farmer profession, so wheat appears among the offers.
        Say("/summon minecraft:villager ~ ~ ~2 {VillagerData:{profession:\"minecraft:farmer\"}}", "/give @s minecraft:wheat 20");
        ProgramHost.Input(Use, "wait 5");
        var menu = m.GetComponent<MinecraftPassiveMobMenu>();
        Assert.True(menu.IsOpen);
        // Selects offer 0 and then offer 1, stopping at the first whose payment slot 0 holds
        // wheat; First throws if neither does, and the matching offer is left selected.
        int offer = Enumerable.Range(0, 2).First(i => { menu.SelectOffer(i); return menu.Payment(0).id == "minecraft:wheat"; });
        menu.Trade(offer, false);
        // The emerald goes onto the cursor stack, not into a slot.
        Assert.Equal("minecraft:emerald", m.GetComponent<MinecraftInventory>().carried.id);
        // The trade used up the wheat placed in the payment slot.
        Assert.True(menu.Payment(0).IsEmpty);
    }

    [Fact]
    public void TheWanderingTraderOffersItsWares()
    {
        var m = ProgramHost.EnterSchool();
        Say("/summon minecraft:wandering_trader ~ ~ ~2", "/give @s minecraft:emerald 5");
        ProgramHost.Input(Use, "wait 5");
        var menu = m.GetComponent<MinecraftPassiveMobMenu>();
        Assert.True(menu.IsOpen);
        menu.SelectOffer(0);
        // Selecting an offer fills the output slot, so a non-empty output shows that the trader
        // has wares.
        Assert.False(menu.Output.IsEmpty);
    }

    [Fact]
    public void ALeadTiesACowThatThePlayerPullsAlong()
    {
        var m = ProgramHost.EnterSchool();
        Say("/summon minecraft:cow ~ ~ ~2", "/give @s minecraft:lead");
        var cow = Newest("minecraft:cow");
        ProgramHost.Input(LookDown, UseDown, "wait 5");
        Assert.True(MinecraftLeads.IsLeashed(cow));
        float start = cow.FeetPosition.z;
        // Holding S for 240 walks the player back toward negative z, dragging the leashed cow.
        ProgramHost.Input("down S", "wait 240", "up S", "wait 20");
        // For example, a cow starting at z = 2 must end below z = -3, at least 5 units back.
        Assert.True(cow.FeetPosition.z < start - 2 * 2.5f);
    }

    [Fact]
    public void ASummonedWitherShowsItsBossBarAndLogsNoError()
    {
        var m = ProgramHost.EnterSchool();
        var errors = new List<string>();
        // Keeps errors, asserts and exceptions, and ignores plain logs and warnings.
        Application.LogCallback log = (text, trace, type) => { if (type != LogType.Log && type != LogType.Warning) errors.Add(text); };
        // The handler is removed in finally, so an assertion that throws does not leave it
        // attached for later tests.
        Application.logMessageReceived += log;
        try
        {
            Say("/summon minecraft:wither ~ ~ ~6");
            ProgramHost.Input("wait 30");
            // The boss bar counts as shown once a texture with this name has been drawn.
            Assert.Contains(GUI.DrawnTextures, d => d.image != null && d.image.name == "boss_purple_progress");
            Assert.Empty(errors);
        }
        finally { Application.logMessageReceived -= log; }
    }

    [Fact]
    public void APaintingHangsOnAWall()
    {
        var m = ProgramHost.EnterSchool();
        // One stone block, one up and two ahead, is the wall that Use aims at.
        Say("/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:stone", "/give @s minecraft:painting");
        ProgramHost.Input(Use, "wait 5");
        Assert.Equal(1, GameObject.Find("Minecraft paintings").transform.childCount);
    }

    [Fact]
    public void TwoPaintingsHangSideBySide()
    {
        var m = ProgramHost.EnterSchool();
        // From the middle of a cell, then of the next one, each painting goes on its own cell of the wall.
        Say("/tp @s ~0.5 ~ ~", "/fill ~ ~1 ~2 ~1 ~1 ~2 minecraft:stone", "/give @s minecraft:painting[painting/variant=\"minecraft:kebab\"] 2");
        ProgramHost.Input(Use, "wait 5");
        // Moving one block along x puts the next cell of the wall in front of the player.
        Say("/tp @s ~1 ~ ~");
        ProgramHost.Input(Use, "wait 5");
        Assert.Equal(2, GameObject.Find("Minecraft paintings").transform.childCount);
    }

    [Fact]
    public void AnItemFrameHungOnAWallShowsTheItemPutInIt()
    {
        var m = ProgramHost.EnterSchool();
        // From the middle of a cell, the frame in the middle of the wall's face is in the line of sight.
        Say("/tp @s ~0.5 ~ ~", "/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:stone", "/give @s minecraft:item_frame", "/give @s minecraft:stone");
        // The first Use hangs the frame, Alpha2 selects hotbar slot 2 where the stone went, and
        // the second Use puts the stone into the frame.
        ProgramHost.Input(Use, "wait 5", "key Alpha2", Use, "wait 5");
        // The framed item appears as a child named after it.
        Assert.NotNull(GameObject.Find("Item Frame").transform.Find("Framed Stone"));
    }

    [Fact]
    public void AnEndCrystalPlacedOnObsidianExplodesWhenHit()
    {
        var m = ProgramHost.EnterSchool();
        // In creative the blast does not kill the player.
        Say("/gamemode creative", "/tp @s ~0.5 ~ ~", "/fill ~ ~ ~2 ~ ~ ~2 minecraft:obsidian", "/summon minecraft:cow ~2 ~ ~2", "/give @s minecraft:end_crystal");
        var cow = Newest("minecraft:cow");
        // Looking down aims at the obsidian top, where the crystal is placed.
        ProgramHost.Input(LookDown, UseDown, "wait 5");
        var crystal = GameObject.Find("End Crystal");
        Assert.NotNull(crystal);
        // Turning back to level view aims at the standing crystal before the hit.
        ProgramHost.Input("move 640 126", Attack, "wait 5");
        // Unity's overloaded equality makes a destroyed object compare equal to null, so this
        // shows the crystal is gone.
        Assert.True(crystal == null);
        // The blast hurts the cow beside it.
        Assert.True(cow.Health < cow.MaxHealth);
    }

    [Fact]
    public void ACushionPlacedOnTheFloorIsSatOn()
    {
        var m = ProgramHost.EnterSchool();
        Say("/give @s minecraft:red_cushion");
        ProgramHost.Input(LookDown, UseDown, "wait 5");
        // An empty slot shows that the cushion left the hand and was placed.
        Assert.True(Slot(m, 0).IsEmpty);
        // Using again on the placed cushion seats the player on it.
        ProgramHost.Input(UseDown, "wait 5");
        Assert.True(m.GetComponent<MinecraftCushions>().IsRiding);
    }

    [Fact]
    public void ABoatPlacedOnWaterIsRidden()
    {
        var m = ProgramHost.EnterSchool();
        var boats = m.GetComponent<MinecraftBoats>();
        // Water fills x-1 to x+1 and z+1 to z+4, so the floor ahead under the downward look is
        // water.
        Say("/tp @s ~0.5 ~ ~", "/fill ~-1 ~ ~1 ~1 ~ ~4 minecraft:water", "/give @s minecraft:oak_boat");
        ProgramHost.Input(LookDown, UseDown, "wait 5");
        // Single both checks that exactly one boat was placed and returns it.
        var boat = Assert.Single(boats.Boats);
        ProgramHost.Input(UseDown, "wait 5");
        Assert.True(boats.IsRiding);
        var start = boat.position;
        ProgramHost.Input("down W", "wait 30", "up W");
        // Forward movement is expected to carry the boat toward positive z.
        Assert.True(boat.position.z > start.z);
    }

    [Fact]
    public void AMinecartPlacedOnRailsRunsAlongThem()
    {
        var m = ProgramHost.EnterSchool();
        // Nine rails run straight from z+1 to z+9 under the player's line of sight.
        Say("/tp @s ~0.5 ~ ~", "/fill ~ ~ ~1 ~ ~ ~9 minecraft:rail", "/give @s minecraft:minecart");
        ProgramHost.Input(LookDown, UseDown, "wait 5");
        // Single also fails if the click placed no cart or more than one.
        var cart = Object.FindObjectsOfType<MinecraftMinecart>().Single().Data;
        var start = cart.position;
        // Riding it, the player's forward key slowly sets it rolling down the track.
        ProgramHost.Input(UseDown, "wait 5", "down W", "wait 240", "up W");
        Assert.True(m.GetComponent<MinecraftRails>().IsRiding);
        // The cart must be more than 1.5 blocks further along the track.
        Assert.True(cart.position.z > start.z + 1.5);
        // An x unchanged to 3 decimal places shows the cart stayed on the straight rails.
        Assert.Equal(start.x, cart.position.x, 3);
    }

    [Fact]
    public void ASaddledTameHorseIsRiddenAndSteered()
    {
        var m = ProgramHost.EnterSchool();
        var world = m.GetComponent<MinecraftEntityWorld>();
        // The Tame flag makes the horse accept a saddle at once.
        Say("/summon minecraft:horse ~ ~ ~2 {Tame:1b}", "/give @s minecraft:saddle");
        var horse = Newest("minecraft:horse");
        ProgramHost.Input(LookDown, UseDown, "wait 5");
        // A set mountSaddle flag shows the saddle was put on.
        Assert.True(world.FindActor(horse).mountSaddle);
        // Using a saddled horse mounts it.
        ProgramHost.Input(UseDown, "wait 5");
        Assert.True(world.IsRidingAnimal);
        var start = horse.FeetPosition;
        ProgramHost.Input("down W", "wait 60", "up W", "wait 20");
        // Holding W for 60 must carry the horse more than 2.5 blocks toward positive z.
        Assert.True(horse.FeetPosition.z > start.z + 2.5f);
        // Turned to the right, the horse goes off along +x.
        start = horse.FeetPosition;
        // Moving the pointer right to x 900 turns the view, and forward then follows the new
        // heading.
        ProgramHost.Input("move 900 285", "wait 5", "down W", "wait 60", "up W", "wait 20");
        Assert.True(horse.FeetPosition.x > start.x + 2.5f);
    }

    [Fact]
    public void ASaddleOnAnUntamedHorseIsKeptAndNotPutOn()
    {
        var m = ProgramHost.EnterSchool();
        var world = m.GetComponent<MinecraftEntityWorld>();
        // Without the Tame flag the horse is untamed.
        Say("/summon minecraft:horse ~ ~ ~2", "/give @s minecraft:saddle");
        var horse = Newest("minecraft:horse");
        ProgramHost.Input(LookDown, UseDown, "wait 5");
        Assert.False(world.FindActor(horse).mountSaddle);
        // The saddle still in slot 0 shows it was not spent.
        Assert.Equal("minecraft:saddle", Slot(m, 0).id);
        Assert.False(world.IsRidingAnimal);
    }
}
