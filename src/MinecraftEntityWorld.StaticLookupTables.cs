/*
 * Fills the static lookup tables for the partial MinecraftEntityWorld class once, in its static
 * constructor. The tables include sample offsets, fish variant codes, copper-golem stage and pose
 * strings, per-entity Definition records, spawn pools with weights, block-to-block and
 * block-to-job maps, direction vectors and panda gene names. Nothing here reads or changes
 * instance state. The C# runtime runs the static constructor once, before the class's first use,
 * so every table is filled before any instance or static member reads it.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    /// <summary>
    /// Assigns each table in a single pass. If any initializer here throws, for example because a
    /// dictionary gets a duplicate key, the runtime raises TypeInitializationException and the
    /// whole class becomes unusable.
    /// </summary>
    static MinecraftEntityWorld()
    {
        // Five normalized points: four corners pulled 0.05 inside the unit square, such as (0.05,
        // 0.05) and (0.95, 0.95), plus the centre (0.5, 0.5).
        EndermanSupportSamples = new[] { new Vector2(0.05f, 0.05f), new Vector2(0.95f, 0.05f), new Vector2(0.05f, 0.95f), new Vector2(0.95f, 0.95f), new Vector2(0.5f, 0.5f) };
        // Same five-point layout as the support samples, but the corners sit exactly on the unit
        // square at 0 and 1, with the centre at (0.5, 0.5).
        EndermanInteriorSamples = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one, new Vector2(0.5f, 0.5f) };
        // Twenty-two packed integer variant codes kept as raw values. Edit entries only as whole
        // numbers, because each code is used as a single unit.
        commonFishVariants = new[] { 117506305, 117899265, 185008129, 117441793, 118161664, 65536, 50726144, 67764993, 234882305, 67110144, 117441025, 16778497, 101253888, 50660352, 918529, 235340288, 918273, 67108865, 917504, 459008, 67699456, 67371009 };
        // Four prefixes in a fixed order, indexed by stage. Only the last three carry text, each
        // ending in an underscore so it can be placed directly before another name.
        CopperStages = new[] { "", "exposed_", "weathered_", "oxidized_" };
        // Four pose names in a fixed order, so code that picks a pose by index depends on this
        // ordering.
        CopperPoses = new[] { "standing", "sitting", "running", "star" };
        // One Definition per entity. The id has no namespace prefix and is followed by a display
        // name and numeric fields. Calls take nine, ten or eleven arguments, so the trailing
        // booleans are optional. Some sizes are computed inline: elder_guardian gets 0.85 × 2.35 =
        // 1.9975 for both dimensions, and spider gets a width of 0.7 × 2 = 1.4. Three entries set
        // model through an object initializer. tropical_fish and pufferfish use "_small" models,
        // and trader_llama reuses "llama". Every other entry keeps the default model from the
        // Definition type.
        Definitions = new[]
        {
            new Definition("copper_golem", "Copper Golem", 0.49f, 0.98f, 12f, 0.2f, 0, 0, 0), new Definition("sulfur_cube", "Sulfur Cube", 0.98f, 0.98f, 8f, 0.4f, 0, 0, 1), new Definition("creaking", "Creaking", 0.9f, 2.7f, 1f, 0.4f, 3, 0, 0, true), new Definition("breeze", "Breeze", 0.6f, 1.77f, 30f, 0.63f, 3, 0, 10, true), new Definition("shulker", "Shulker", 1f, 1f, 30f, 0f, 4, 20, 5, true),
            new Definition("piglin", "Piglin", 0.6f, 1.95f, 16f, 0.35f, 5, 0, 5, true), new Definition("piglin_brute", "Piglin Brute", 0.6f, 1.95f, 50f, 0.35f, 7, 0, 20, true),
            new Definition("zombified_piglin", "Zombified Piglin", 0.6f, 1.95f, 20f, 0.23f, 5, 2, 5, true, true), new Definition("drowned", "Drowned", 0.6f, 1.95f, 20f, 0.23f, 3, 2, 5, true, true), new Definition("phantom", "Phantom", 0.9f, 0.5f, 20f, 0.1f, 6, 0, 5, true, true),
            new Definition("parched", "Parched", 0.6f, 1.99f, 16f, 0.25f, 2, 0, 5, true, true), new Definition("evoker", "Evoker", 0.6f, 1.95f, 24f, 0.5f, 0, 0, 10, true), new Definition("vex", "Vex", 0.4f, 0.8f, 14f, 0.3f, 9, 0, 3, true), new Definition("ravager", "Ravager", 1.95f, 2.2f, 100f, 0.3f, 12, 0, 20, true), new Definition("horse", "Horse", 1.3964844f, 1.6f, 53f, 0.225f, 0, 0, 1),
            new Definition("donkey", "Donkey", 1.3964844f, 1.5f, 53f, 0.175f, 0, 0, 1), new Definition("mule", "Mule", 1.3964844f, 1.6f, 53f, 0.175f, 0, 0, 1), new Definition("skeleton_horse", "Skeleton Horse", 1.3964844f, 1.6f, 15f, 0.2f, 0, 0, 1, false, true), new Definition("zombie_horse", "Zombie Horse", 1.3964844f, 1.6f, 25f, 0.225f, 0, 0, 1, true, true), new Definition("camel", "Camel", 1.7f, 2.375f, 32f, 0.09f, 0, 0, 1),
            new Definition("camel_husk", "Camel Husk", 1.7f, 2.375f, 32f, 0.09f, 0, 0, 1, true, true), new Definition("strider", "Strider", 0.9f, 1.7f, 20f, 0.175f, 0, 0, 1), new Definition("axolotl", "Axolotl", 0.75f, 0.42f, 14f, 1f, 2, 0, 1), new Definition("dolphin", "Dolphin", 0.9f, 0.6f, 10f, 1.2f, 3, 0, 1), new Definition("frog", "Frog", 0.5f, 0.5f, 10f, 1f, 10, 0, 1), new Definition("tadpole", "Tadpole", 0.4f, 0.3f, 6f, 1f, 0, 0, 0), new Definition("turtle", "Turtle", 1.2f, 0.4f, 30f, 0.25f, 0, 0, 1), new Definition("nautilus", "Nautilus", 0.875f, 0.95f, 15f, 1f, 3, 0, 1), new Definition("zombie_nautilus", "Zombie Nautilus", 0.875f, 0.95f, 15f, 1.1f, 3, 0, 5, false, true), new Definition("bat", "Bat", 0.5f, 0.9f, 6f, 0.1f, 0, 0, 0), new Definition("silverfish", "Silverfish", 0.4f, 0.3f, 8f, 0.25f, 1, 0, 5, true),
            new Definition("bogged", "Bogged", 0.6f, 1.99f, 16f, 0.25f, 2, 0, 5, true, true), new Definition("pillager", "Pillager", 0.6f, 1.95f, 24f, 0.35f, 5, 0, 5, true), new Definition("vindicator", "Vindicator", 0.6f, 1.95f, 24f, 0.35f, 13, 0, 5, true),
            new Definition("hoglin", "Hoglin", 1.3964844f, 1.4f, 40f, 0.3f, 6, 0, 5, true), new Definition("zoglin", "Zoglin", 1.3964844f, 1.4f, 40f, 0.3f, 6, 0, 5, true, true),
            new Definition("cod", "Cod", 0.5f, 0.3f, 3f, 0.7f, 0, 0, 1), new Definition("salmon", "Salmon", 0.7f, 0.4f, 3f, 0.7f, 0, 0, 1), new Definition("tropical_fish", "Tropical Fish", 0.5f, 0.4f, 3f, 0.7f, 0, 0, 1) { model = "tropical_fish_small" }, new Definition("pufferfish", "Pufferfish", 0.7f, 0.7f, 3f, 0.7f, 0, 0, 1) { model = "pufferfish_small" }, new Definition("squid", "Squid", 0.8f, 0.8f, 10f, 0.7f, 0, 0, 1), new Definition("glow_squid", "Glow Squid", 0.8f, 0.8f, 10f, 0.7f, 0, 0, 1), new Definition("guardian", "Guardian", 0.85f, 0.85f, 30f, 0.5f, 6, 0, 10, true), new Definition("elder_guardian", "Elder Guardian", 0.85f * 2.35f, 0.85f * 2.35f, 80f, 0.3f, 8, 0, 10, true), new Definition("wolf", "Wolf", 0.6f, 0.85f, 8f, 0.3f, 4, 0, 1), new Definition("cat", "Cat", 0.6f, 0.7f, 10f, 0.3f, 3, 0, 1), new Definition("ocelot", "Ocelot", 0.6f, 0.7f, 10f, 0.3f, 3, 0, 1),
            new Definition("rabbit", "Rabbit", 0.49f, 0.6f, 3f, 0.3f, 3, 0, 1), new Definition("creeper", "Creeper", 0.6f, 1.7f, 20f, 0.25f, 0, 0, 5, true), new Definition("zombie", "Zombie", 0.6f, 1.95f, 20f, 0.23f, 3, 2, 5, true, true), new Definition("skeleton", "Skeleton", 0.6f, 1.99f, 20f, 0.25f, 2, 0, 5, true, true), new Definition("villager", "Villager", 0.6f, 1.95f, 20f, 0.5f, 0, 0, 0),
            new Definition("cow", "Cow", 0.9f, 1.4f, 10f, 0.2f, 0, 0, 1), new Definition("pig", "Pig", 0.9f, 0.9f, 10f, 0.25f, 0, 0, 1), new Definition("sheep", "Sheep", 0.9f, 1.3f, 8f, 0.23f, 0, 0, 1), new Definition("chicken", "Chicken", 0.4f, 0.7f, 4f, 0.25f, 0, 0, 1),
            new Definition("warden", "Warden", 0.9f, 2.9f, 500f, 0.3f, 30, 0, 5, true), new Definition("iron_golem", "Iron Golem", 1.4f, 2.7f, 100f, 0.25f, 15, 0, 0), new Definition("enderman", "Enderman", 0.6f, 2.9f, 40f, 0.3f, 7, 0, 5, true), new Definition("endermite", "Endermite", 0.4f, 0.3f, 8f, 0.25f, 2, 0, 3, true), new Definition("ghast", "Ghast", 4f, 4f, 10f, 0.1f, 6, 0, 5, true), new Definition("happy_ghast", "Happy Ghast", 4f, 4f, 20f, 0.05f, 0, 0, 1), new Definition("witch", "Witch", 0.6f, 1.95f, 26f, 0.25f, 0, 0, 5, true), new Definition("zombie_villager", "Zombie Villager", 0.6f, 1.95f, 20f, 0.23f, 3, 2, 5, true, true), new Definition("husk", "Husk", 0.6f, 1.95f, 20f, 0.23f, 3, 2, 5, true, true), new Definition("stray", "Stray", 0.6f, 1.99f, 20f, 0.25f, 2, 0, 5, true, true), new Definition("spider", "Spider", 0.7f * 2f, 0.9f, 16f, 0.3f, 2, 0, 5, true), new Definition("cave_spider", "Cave Spider", 0.7f, 0.5f, 12f, 0.3f, 2, 0, 5, true),
            new Definition("wither", "Wither", 0.9f, 3.5f, 300f, 0.6f, 0, 4, 50, true, true), new Definition("ender_dragon", "Ender Dragon", 16f, 8f, 200f, 0.7f, 10, 0, 0, true), new Definition("slime", "Slime", 0.52f, 0.52f, 1f, 0.3f, 1, 0, 1, true), new Definition("magma_cube", "Magma Cube", 0.52f, 0.52f, 1f, 0.3f, 3, 3, 1, true),
            new Definition("blaze", "Blaze", 0.6f, 1.8f, 20f, 0.23f, 6, 0, 10, true), new Definition("wither_skeleton", "Wither Skeleton", 0.7f, 2.4f, 20f, 0.25f, 7, 0, 5, true, true), new Definition("snow_golem", "Snow Golem", 0.7f, 1.9f, 4f, 0.2f, 0, 0, 0),
            new Definition("llama", "Llama", 0.9f, 1.87f, 53f, 0.175f, 1, 0, 1), new Definition("trader_llama", "Trader Llama", 0.9f, 1.87f, 53f, 0.175f, 1, 0, 1) { model = "llama" }, new Definition("wandering_trader", "Wandering Trader", 0.6f, 1.95f, 20f, 0.5f, 0, 0, 0), new Definition("mooshroom", "Mooshroom", 0.9f, 1.4f, 10f, 0.2f, 0, 0, 1), new Definition("goat", "Goat", 0.9f, 1.3f, 10f, 0.2f, 2, 0, 1), new Definition("sniffer", "Sniffer", 1.9f, 1.75f, 14f, 0.1f, 0, 0, 1), new Definition("allay", "Allay", 0.35f, 0.6f, 20f, 0.1f, 2, 0, 0), new Definition("armadillo", "Armadillo", 0.7f, 0.65f, 12f, 0.14f, 0, 0, 1), new Definition("bee", "Bee", 0.55f, 0.5f, 10f, 0.3f, 2, 0, 1), new Definition("fox", "Fox", 0.6f, 0.7f, 10f, 0.3f, 2, 0, 1), new Definition("panda", "Panda", 1.3f, 1.25f, 20f, 0.15f, 6, 0, 1), new Definition("polar_bear", "Polar Bear", 1.4f, 1.4f, 30f, 0.25f, 6, 0, 1), new Definition("parrot", "Parrot", 0.5f, 0.9f, 6f, 0.2f, 3, 0, 1)
        };
        // Eight ids in the "school:" namespace. Unlike the vanilla ids below, these use their own
        // prefix.
        SchoolIds = new[] { "school:baldi", "school:baldi_tutor", "school:principal", "school:playtime", "school:bully", "school:first_prize", "school:sweep", "school:crafters" };
        // Sixteen colour names in a fixed order, so an index from 0 to 15 selects one colour.
        HarnessColors = new[] { "white", "orange", "magenta", "light_blue", "yellow", "lime", "pink", "gray", "light_gray", "cyan", "purple", "blue", "brown", "green", "red", "black" };
        // Fully prefixed "minecraft:" ids, unlike the bare ids in Definitions. They pair by index
        // with NaturalSchoolWeights.
        NaturalSchoolMobs = new[] { "minecraft:zombie", "minecraft:skeleton", "minecraft:spider", "minecraft:creeper", "minecraft:witch", "minecraft:zombie_villager", "minecraft:husk", "minecraft:stray" };
        // Weights that match NaturalSchoolMobs one for one. Both arrays hold eight entries, and
        // the weights add up to 100. For example, zombie's 35 is 35 out of 100, and husk's and
        // stray's 1 is 1 out of 100 each. Adding a mob means adding a weight at the same index.
        NaturalSchoolWeights = new[] { 35, 25, 20, 12, 3, 3, 1, 1 };
        // Maps seven plain stone-type block ids to their "infested_" counterparts. A block that is
        // not a key has no entry here. Collection-initializer keys must be unique, or Add throws
        // while the class initializes.
        silverfishHosts = new Dictionary<string, string> { { "minecraft:stone", "minecraft:infested_stone" }, { "minecraft:cobblestone", "minecraft:infested_cobblestone" }, { "minecraft:stone_bricks", "minecraft:infested_stone_bricks" }, { "minecraft:mossy_stone_bricks", "minecraft:infested_mossy_stone_bricks" }, { "minecraft:cracked_stone_bricks", "minecraft:infested_cracked_stone_bricks" }, { "minecraft:chiseled_stone_bricks", "minecraft:infested_chiseled_stone_bricks" }, { "minecraft:deepslate", "minecraft:infested_deepslate" } };
        // The six axis-aligned unit steps, listed as down, up, back, forward, left, right.
        wildlifeDirections = new[] { Vector3Int.down, Vector3Int.up, Vector3Int.back, Vector3Int.forward, Vector3Int.left, Vector3Int.right };
        // Holds the same six vectors in the same order as wildlifeDirections. Unity defines
        // Vector3Int.back as (0, 0, -1), so the explicit vector in third place equals back.
        shulkerFaces = new[] { Vector3Int.down, Vector3Int.up, new Vector3Int(0, 0, -1), Vector3Int.forward, Vector3Int.left, Vector3Int.right };
        // Maps workstation block names to profession names. Keys have no "minecraft:" prefix,
        // unlike silverfishHosts. Four cauldron variants all map to "leatherworker", so values may
        // repeat but keys may not.
        villagerJobs = new Dictionary<string, string>
        {
            { "blast_furnace", "armorer" }, { "smoker", "butcher" }, { "cartography_table", "cartographer" }, { "brewing_stand", "cleric" },
            { "composter", "farmer" }, { "barrel", "fisherman" }, { "fletching_table", "fletcher" },
            { "cauldron", "leatherworker" }, { "water_cauldron", "leatherworker" }, { "lava_cauldron", "leatherworker" }, { "powder_snow_cauldron", "leatherworker" },
            { "lectern", "librarian" }, { "stonecutter", "mason" }, { "loom", "shepherd" }, { "smithing_table", "toolsmith" }, { "grindstone", "weaponsmith" }
        };
        // Seven gene names in a fixed order, so code that picks a gene by index depends on this
        // ordering.
        PandaGenes = new[] { "normal", "lazy", "worried", "playful", "brown", "weak", "aggressive" };
    }
}
