// Mobs: summoned mobs fight, lay and hatch eggs, live in bee nests, go into buckets and barter.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SchoolMinecraft;
using Xunit;
using static ProgramHost;

/// <summary>
/// Each test enters the school afresh and checks mob behaviour through the components on the
/// returned object, through entity lookups, and through the items on the floor and in the hotbar.
/// </summary>
public class MobTests
{
    // The last click of the way in was at 640 126: clicking there again does not turn the view; 640 285 looks about 32 degrees down.
    const string Use = "click 640 126 1", Attack = "click 640 126", LookDown = "move 640 285", UseDown = "click 640 285 1";

    // What lies on the floor and what the player holds in the hotbar.
    static List<MinecraftItemStack> Items(MinecraftIntegrationManager m) => MinecraftDroppedItem.All.Select(d => d.stack).Concat(Enumerable.Range(0, 9).Select(i => Slot(m, i))).Where(s => !s.IsEmpty).ToList();
    /// <summary>
    /// Components are sorted by key so stacks compare as strings whatever the dictionary order; for
    /// example, b=2 and a=1 give "a=1;b=2".
    /// </summary>
    static string Data(MinecraftItemStack s) => string.Join(";", s.components.OrderBy(c => c.Key).Select(c => c.Key + "=" + c.Value));

    // A bee nest one block up, two ahead (in the line of sight), and a bee carrying nectar beside it.
    static (MinecraftPlacedBlock nest, MinecraftEntityWorld.Actor bee) NestWithBee(MinecraftIntegrationManager m)
    {
        var world = m.GetComponent<MinecraftEntityWorld>();
        Say("/fill ~ ~1 ~2 ~ ~1 ~2 minecraft:bee_nest", "/summon minecraft:bee ~1 ~1 ~2");
        var bee = world.FindActor(Newest("minecraft:bee"));
        // Nectar makes the bee head for the nest to store it.
        world.SetWildPassiveData(bee, nectar: true);
        // Single throws unless exactly one bee nest was placed.
        return (m.GetComponent<MinecraftBlockWorld>().PlacedBlocks.Single(b => b.blockId == "minecraft:bee_nest"), bee);
    }

    [Fact]
    public void ZombieWalksToASurvivalPlayerHurtsItAndDiesToASword()
    {
        var m = ProgramHost.EnterSchool();
        var stats = m.GetComponent<MinecraftPlayerStats>();
        var combat = m.GetComponent<MinecraftCombat>();
        Say("/gamemode survival", "/summon minecraft:zombie ~ ~ ~3");
        var zombie = Newest("minecraft:zombie");
        // The starting distance is kept to show later that the zombie walked closer.
        float start = Vector3.Distance(zombie.FeetPosition, m.transform.position);
        // Player health starts at 20, so any drop within 600 shows a hit.
        Assert.True(ProgramHost.WaitFor(() => stats.health < 20, 600));
        Assert.True(Vector3.Distance(zombie.FeetPosition, m.transform.position) < start);
        Say("/give @s minecraft:diamond_sword");
        for (int i = 0; i < 1200 && !zombie.IsDead; i++)
            ProgramHost.Input(combat.AttackStrength >= 1 && Vector3.Distance(zombie.FeetPosition, m.transform.position) < 2 * 2.5f ? Attack : "wait 1");
        Assert.True(zombie.IsDead);
    }

    [Fact]
    public void ChickenLaysAnEggAndThrownEggsHatchChicks()
    {
        var m = ProgramHost.EnterSchool();
        var world = m.GetComponent<MinecraftEntityWorld>();
        Say("/summon minecraft:chicken ~ ~ ~2");
        // Setting eggTime to 1 makes the chicken lay almost at once.
        world.FindActor(Newest("minecraft:chicken")).eggTime = 1;
        // Walking forward onto the egg picks it up into slot 0.
        ProgramHost.Input("wait 10", "down W", "wait 40", "up W", "wait 20");
        Assert.Equal("minecraft:egg", Slot(m, 0).id);
        Say("/give @s minecraft:egg 15");
        // Sixteen uses throw the laid egg plus the 15 given.
        for (int i = 0; i < 16; i++) ProgramHost.Input(Use, "wait 6");
        ProgramHost.Input("wait 60");
        // An empty slot shows that every egg was thrown.
        Assert.True(Slot(m, 0).IsEmpty);
        Assert.Contains(Living("minecraft:chicken"), c => world.FindActor(c).IsBaby);
    }

    [Theory]
    [InlineData(1, 0, 0)]
    [InlineData(0, 1, 1)]
    [InlineData(0, 0, 4)]
    public void AnEggHatchesOneChickInEightAndFourInTwoHundredFiftySix(int firstRoll, int secondRoll, int chicks)
    {
        // A nonzero first roll hatches nothing, a zero first roll with a nonzero second roll
        // hatches one chick, and two zeros hatch four.
        Assert.Equal(chicks, MinecraftEntityWorld.EggHatchCount(firstRoll, secondRoll));
    }

    [Fact]
    public void BeeWithNectarEntersAPlacedNestAndComesOutAddingHoney()
    {
        var m = ProgramHost.EnterSchool();
        var (nest, bee) = NestWithBee(m);
        // A bee inside the nest has its health object inactive.
        Assert.True(ProgramHost.WaitFor(() => !bee.health.gameObject.activeSelf, 600));
        // Waits up to 3 × 2400 + 300 = 7500 for the bee to come out again.
        Assert.True(ProgramHost.WaitFor(() => bee.health.gameObject.activeSelf, 3 * 2400 + 300));
        // One visit adds one level of honey.
        Assert.Equal("1", nest.state["honey_level"]);
    }

    [Fact]
    public void NestHoldsAtMostThreeBees()
    {
        var m = ProgramHost.EnterSchool();
        var world = m.GetComponent<MinecraftEntityWorld>();
        var (nest, first) = NestWithBee(m);
        // Three more nectar bees make four bees seeking a nest.
        for (int i = 0; i < 3; i++) { Say("/summon minecraft:bee ~-1 ~1 ~2"); world.SetWildPassiveData(world.FindActor(Newest("minecraft:bee")), nectar: true); }
        int most = 0;
        // Samples 60 times, every 20, and keeps the largest count of hidden bees.
        for (int i = 0; i < 60; i++) { ProgramHost.Input("wait 20"); most = Mathf.Max(most, Living("minecraft:bee").Count(b => !b.gameObject.activeSelf)); }
        // The peak must be exactly 3: none are turned away when there is room, and a fourth never
        // gets in.
        Assert.Equal(3, most);
    }

    [Theory]
    [InlineData("shears", 5, "minecraft:honeycomb", 3)]
    [InlineData("glass_bottle", 5, "minecraft:honey_bottle", 1)]
    [InlineData("shears", 4, null, 0)]
    public void HarvestingAFullNestTakesHoneyAndLetsAngryBeesOut(string tool, int honey, string taken, int count)
    {
        var m = ProgramHost.EnterSchool();
        var (nest, bee) = NestWithBee(m);
        Assert.True(ProgramHost.WaitFor(() => !bee.health.gameObject.activeSelf, 600));
        // The state is copied with the honey level overwritten, so the nest's own dictionary is
        // not edited in place.
        m.GetComponent<MinecraftBlockWorld>().UpdatePlacedState(nest, new Dictionary<string, string>(nest.state) { ["honey_level"] = honey.ToString() }, true);
        Say("/give @s minecraft:" + tool);
        ProgramHost.Input(Use, "wait 10");
        // Counts matches on the floor and in the hotbar; with no item expected, the sum is 0.
        Assert.Equal(count, Items(m).Where(s => s.id == taken).Sum(s => s.count));
        // A harvest empties the nest to 0, while level 4 is left untouched because nothing is
        // taken.
        Assert.Equal(taken == null ? honey.ToString() : "0", nest.state["honey_level"]);
        // Let out in front of the player, an angry bee stings at once.
        Assert.Equal(taken != null, bee.health.gameObject.activeSelf && (bee.HasPlayerTarget || m.GetComponent<MinecraftPlayerStats>().health < 20));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void BreakingANestTakesItsBeesAlongOnlyWithSilkTouch(bool silkTouch)
    {
        var m = ProgramHost.EnterSchool();
        var (nest, bee) = NestWithBee(m);
        Assert.True(ProgramHost.WaitFor(() => !bee.health.gameObject.activeSelf, 600));
        Say("/give @s minecraft:wooden_axe");
        if (silkTouch) Slot(m, 0).enchantments["minecraft:silk_touch"] = 1;
        // Holding the left button for 60 breaks the nest with the axe.
        ProgramHost.Input("down Mouse0", "wait 60", "up Mouse0", "wait 5");
        Assert.True(nest == null);
        var item = Items(m).Single(s => s.id == "minecraft:bee_nest");
        // The dropped nest's bees component keeps the nectar bee only with silk touch.
        Assert.Equal(silkTouch, item.components.TryGetValue("minecraft:bees", out string bees) && bees.Contains("\"HasNectar\":true"));
        // With silk touch the bee goes into the item, so its health object is destroyed.
        Assert.Equal(silkTouch, bee.health == null);
        // Let out without silk touch, the bee is angry or has already stung.
        if (!silkTouch) Assert.True(bee.health.gameObject.activeSelf && (bee.HasPlayerTarget || m.GetComponent<MinecraftPlayerStats>().health < 20));
    }

    [Fact]
    public void CodInWaterIsCaughtWithAWaterBucketAndPlacedAgain()
    {
        var m = ProgramHost.EnterSchool();
        Say("/fill ~ ~ ~2 ~ ~ ~2 minecraft:water", "/summon minecraft:cod ~ ~ ~2", "/give @s minecraft:water_bucket");
        var cod = Newest("minecraft:cod");
        ProgramHost.Input(LookDown, UseDown, "wait 5");
        // The caught cod is removed from the world.
        Assert.True(cod == null);
        Assert.Equal("minecraft:cod_bucket", Slot(m, 0).id);
        ProgramHost.Input(UseDown, "wait 5");
        // Pouring the fish out leaves an empty bucket.
        Assert.Equal("minecraft:bucket", Slot(m, 0).id);
        Assert.Single(Living("minecraft:cod"));
    }

    [Theory]
    [InlineData("cod", "{CustomName:\"Nemo\"}", "\"Nemo\"")]
    [InlineData("salmon", "{type:\"large\"}", "type:\"large\"")]
    [InlineData("tropical_fish", "{Variant:65536}", "Variant:65536")]
    public void BucketKeepsTheFishsVariantAndName(string fish, string data, string kept)
    {
        var m = ProgramHost.EnterSchool();
        // From the middle of a cell, the fish poured out again (in the middle of its cell) is in view.
        Say("/tp @s ~0.5 ~ ~", "/fill ~ ~ ~2 ~ ~ ~2 minecraft:water", "/summon minecraft:" + fish + " ~ ~ ~2 " + data, "/give @s minecraft:water_bucket 2");
        ProgramHost.Input(LookDown, UseDown, "wait 5");
        // The bucket's components are flattened, so they can be compared after the second catch.
        string first = Data(Slot(m, 0));
        Assert.Contains(kept, first);
        // Poured out again, the fish is the same when caught once more with the second bucket.
        ProgramHost.Input(UseDown, "wait 5");
        var again = Newest("minecraft:" + fish);
        // Alpha2 selects slot 1, which holds the second water bucket.
        ProgramHost.Input("key Alpha2", UseDown, "wait 5");
        Assert.True(again == null);
        Assert.Equal("minecraft:" + fish + "_bucket", Slot(m, 1).id);
        // Equal strings mean the fish kept every component through being poured out and caught
        // again.
        Assert.Equal(first, Data(Slot(m, 1)));
    }

    [Fact]
    public void PiglinGivenGoldBartersItemsFromTheTableInRange()
    {
        var m = ProgramHost.EnterSchool();
        Say("/summon minecraft:piglin ~ ~ ~2 {IsImmuneToZombification:1b}", "/give @s minecraft:gold_ingot 3");
        // JsonUtility reads the table into the serializable Table and Entry classes below.
        var table = JsonUtility.FromJson<Table>(Resources.Load<TextAsset>("MinecraftEntities/piglin-bartering").text).entries;
        var piglin = Newest("minecraft:piglin");
        for (int i = 0; i < 3; i++)
        {
            // The piglin is put back two ahead each round, in case it wandered out of the line of
            // sight.
            Say("/tp @e[type=minecraft:piglin] ~ ~ ~2");
            // Use hands over one gold ingot, and the wait lets the piglin finish bartering.
            ProgramHost.Input(Use, "wait 380");
        }
        var drops = Items(m);
        // All three ingots were given away, so exactly three barter results remain.
        Assert.Equal(3, drops.Count);
        foreach (var drop in drops)
            Assert.Contains(table, e => (e.id == drop.id || e.id == "minecraft:book" && drop.id == "minecraft:enchanted_book") && drop.count >= e.minimum && drop.count <= e.maximum);
        // The piglin is still a piglin, so the immunity tag kept it from turning.
        Assert.Equal("minecraft:piglin", piglin.EntityId);
    }

    /// <summary>
    /// JsonUtility fills only serializable classes with public fields, hence these plain types.
    /// </summary>
    [System.Serializable] class Table { public Entry[] entries; }
    [System.Serializable] class Entry { public string id; public int weight, minimum, maximum; }
}
