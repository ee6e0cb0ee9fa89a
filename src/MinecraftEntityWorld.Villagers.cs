/*
 * Runs villager behaviour on each tick. TickVillager chooses one activity from panic, trading,
 * night rest, the day schedule and job state, then passes a desired direction on to movement, door
 * handling and head look. The helpers it calls change per-actor fields such as partner links,
 * breed and harvest timers, gossip arrays and home and job cells, and edit beds, crops and
 * composters through MinecraftBlockWorld. Sleep state changes only through SetVillagerSleeping,
 * which keeps bed occupancy, collider size and position in step, so the removal and panic paths
 * call it to release the bed. Farm work crafts bread and fills the composter, and a composter left
 * at level 7 is raised to 8 by a later TickVillager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;
using UnityEngine.AI;

public sealed partial class MinecraftEntityWorld
{
    /// <summary>
    /// Runs only when the villager's age is a multiple of 20, and never while it sleeps or is the
    /// actor shown in the passive-mob menu. It pairs with the first awake, visible villager in
    /// range. It swaps gossip when both have waited 1200 village ticks since their last swap, then
    /// may throw one food gift toward that partner.
    /// </summary>
    void VillagerSocial(Actor a)
    {
        if (a.age % 20 != 0 || a.VillagerSleeping || GetComponent<MinecraftPassiveMobMenu>()?.Actor == a) return;
        // This is a squared-distance limit of 5 square blocks, so the partner must be within about
        // 2.24 blocks. It is compared against sqrMagnitude.
        float reach = 5f * motor.unitsPerBlock * motor.unitsPerBlock;
        Actor partner = actors.FirstOrDefault(v => v != a && v.definition.id == "minecraft:villager" && v.health != null && v.health.IsAvailable
            && !v.VillagerSleeping && (v.health.FeetPosition - a.health.FeetPosition).sqrMagnitude <= reach
            && Visible(a, v.health.FeetPosition + Vector3.up * motor.unitsPerBlock));
        if (partner == null) return;
        if (villageTicks >= a.villagerGossipTime + 1200 && villageTicks >= partner.villagerGossipTime + 1200)
        {
            // The weights bias which gossip category is passed on. A category with a zero value
            // weighs nothing, and when all values are zero the total stays 0 and no draws happen.
            int[] weights = { 5, 1, 1, 5, 1 };
            int[] caps = { 10, 20, 5, 20, 20 };
            int total = 0;
            for (int i = 0; i < 5; i++) total += weights[i] * partner.villagerGossip[i];
            HashSet<int> transfer = new HashSet<int>();
            // Makes up to ten weighted draws with replacement. The HashSet merges repeated picks,
            // so at most five categories transfer.
            for (int i = 0; i < 10 && total > 0; i++)
            {
                // Walks the cumulative weights. With partner values {2,0,0,1,0} the total is 15,
                // and a pick of 11 leaves 1 after category 0 and goes negative at category 3.
                int pick = UnityEngine.Random.Range(0, total);
                for (int g = 0; g < 5; g++)
                {
                    pick -= weights[g] * partner.villagerGossip[g];
                    if (pick < 0) { transfer.Add(g); break; }
                }
            }
            foreach (int category in transfer)
            {
                // The received value is the partner's value minus that category's entry in caps.
                // It only raises the listener's value, and only when it is at least 2; for
                // example, a partner value of 25 with a cap of 20 gives 5.
                int received = partner.villagerGossip[category] - caps[category];
                if (received >= 2) a.villagerGossip[category] = Math.Max(a.villagerGossip[category], received);
            }
            // Both timers restart together, so neither villager swaps gossip with anyone for
            // another 1200 village ticks.
            a.villagerGossipTime = partner.villagerGossipTime = villageTicks;
        }

        bool farmer = a.VillagerProfession == "farmer";
        // Sharing needs at least 24 food points of the villager's own. Farmers then always share,
        // while others share only when the partner has fewer than 12.
        bool needsFood = FoodPoints(a) >= 24 && (farmer || FoodPoints(partner) < 12);
        foreach (MinecraftItemStack food in a.villagerInventory)
        {
            // A stack qualifies if it is edible food while sharing applies, or if it is wheat
            // while the farmer holds more than 32 wheat across all stacks.
            if ((needsFood && VillagerNutrition(food) > 0)
                || (farmer && food.id == "minecraft:wheat" && a.villagerInventory.Where(s => s.id == "minecraft:wheat").Sum(s => s.count) > 32))
            {
                // Large stacks are halved, and smaller ones give only what exceeds 24. With a
                // MaxStack of 64, 40 items give 20, 30 give 6, and 20 give 0, so that stack is
                // skipped.
                int amount = food.count > food.MaxStack / 2 ? food.count / 2 : Math.Max(0, food.count - 24);
                if (amount == 0) continue;
                MinecraftItemStack gift = food.Clone();
                gift.count = amount;
                food.count -= amount;
                // The throw starts 0.3 blocks below eye height and aims at the partner's feet at
                // 0.3 units with a small upward lift.
                Vector3 origin = a.health.FeetPosition + Vector3.up * (SimpleMobEyeHeight(a) - 0.3f) * motor.unitsPerBlock;
                MinecraftDroppedItem drop = MinecraftDroppedItem.SpawnAt(inventory, gift, origin, 10);
                Vector3 v = (partner.health.FeetPosition - origin).normalized * 0.3f;
                if (drop == null) break;
                drop.SetVelocity(new DVec(v.x, v.y + 0.1f, v.z));
                // Only one gift is thrown per social check.
                break;
            }
        }
    }

    /// <summary>
    /// Returns true when it either steers the farmer toward a target cell or acts on that cell this
    /// tick; false lets TickVillager try other activities. Only farmers scan, only with
    /// mob_griefing on, and only once 20 ticks of age have passed since the last scan.
    /// </summary>
    bool VillagerHarvest(Actor a, out Vector3 desired)
    {
        desired = Vector3.zero;
        if (a.VillagerProfession != "farmer" || !MinecraftCommandRules.GetBool("mob_griefing") || a.age < a.villagerHarvestCheck) return false;
        a.villagerHarvestCheck = a.age + 20;
        MinecraftBlockWorld world = GetComponent<MinecraftBlockWorld>();
        Vector3Int center = MinecraftBlockWorld.WorldCell(a.health.FeetPosition);
        List<Vector3Int> options = new List<Vector3Int>();
        // Scans the 27 cells around the feet cell. A crop whose age state equals its maximum is a
        // harvest option. An empty cell above farmland is a planting option if any carried item
        // maps to a crop.
        for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++) for (int z = -1; z <= 1; z++)
        {
            Vector3Int cell = center + new Vector3Int(x, y, z);
            MinecraftPlacedBlock block = world.BlockAt(cell);
            string text; int age;
            if (block != null && CropAge(block) > 0 && block.state.TryGetValue("age", out text) && int.TryParse(text, out age) && age == CropAge(block)) options.Add(cell);
            else if (block == null && world.BlockAt(cell + Vector3Int.down)?.blockId == "minecraft:farmland" && a.villagerInventory.Any(s => !s.IsEmpty && SeedCrop(s.id) != null)) options.Add(cell);
        }
        if (options.Count == 0) return false;
        Vector3Int target = options[UnityEngine.Random.Range(0, options.Count)];
        Vector3 origin = MinecraftBlockWorld.CellOrigin(target) + Vector3.one * motor.unitsPerBlock * 0.5f;
        // If the target is more than one block from the cell centre, the villager moves toward it.
        // The check time is reset so the scan repeats next tick, which may pick a different random
        // option.
        if ((origin - a.health.FeetPosition).sqrMagnitude > motor.unitsPerBlock * motor.unitsPerBlock)
        {
            desired = Direction(a, origin); a.villagerHarvestCheck = a.age; return true;
        }
        MinecraftPlacedBlock grown = world.BlockAt(target);
        // Block edits are batched, and the finally block closes the batch even if a set call
        // throws.
        world.BeginCommandBatch(false);
        try
        {
            // A non-null block here was chosen as a mature crop, so it is replaced by air.
            if (grown != null) world.SetBlockFromCommand(target, "minecraft:air", null, true, false);
            else foreach (MinecraftItemStack seed in a.villagerInventory)
            {
                string crop = SeedCrop(seed.id);
                if (seed.IsEmpty || crop == null) continue;
                if (world.SetBlockFromCommand(target, crop, null, false, false)) { seed.count--; MinecraftAudio.PlayAt("item.crop.plant", origin, 1f, 1f); MinecraftSculk.Emit(15, origin, false, false, a.health, false); }
                break;
            }
        }
        finally { world.EndCommandBatch(true); }
        return true;
    }

    /// <summary>
    /// Gives each crop's maximum growth age. A result of 0 marks a block that is not a harvestable
    /// crop, which the scan uses to skip it.
    /// </summary>
    static int CropAge(MinecraftPlacedBlock b) => b.blockId == "minecraft:beetroots" ? 3 : b.blockId == "minecraft:wheat" || b.blockId == "minecraft:carrots" || b.blockId == "minecraft:potatoes" ? 7 : 0;
    /// <summary>
    /// Maps a carried item to the crop block it plants; carrots and potatoes plant directly. Any
    /// other item gives null.
    /// </summary>
    static string SeedCrop(string id) => id == "minecraft:wheat_seeds" ? "minecraft:wheat" : id == "minecraft:beetroot_seeds" ? "minecraft:beetroots" : id == "minecraft:carrot" ? "minecraft:carrots" : id == "minecraft:potato" ? "minecraft:potatoes" : null;

    /// <summary>
    /// Returns true while breeding controls the villager. Each side of a pair runs this on its own
    /// tick with its own countdown. The first side to reach zero while close makes the baby and
    /// clears both links, so the other side then has no partner and no second baby is made.
    /// </summary>
    bool VillagerBreeding(Actor a, out Vector3 desired)
    {
        desired = Vector3.zero;
        // A villager that cannot breed drops any partner link and countdown.
        if (!VillagerCanBreed(a)) { a.villagerPartner = null; a.villagerBreedTicks = 0; return false; }
        if (a.villagerPartner != null && !VillagerCanBreed(a.villagerPartner)) { a.villagerPartner = null; a.villagerBreedTicks = 0; }
        float scale = motor.unitsPerBlock;
        // The partner search runs every 20 ticks within 8 blocks (64 squared) among unpaired,
        // breedable, visible villagers. A match links both sides with a shared countdown of 275 to
        // 324 ticks.
        if (a.villagerPartner == null && a.age % 20 == 0)
        {
            a.villagerPartner = actors.FirstOrDefault(v => v != a && v.definition.id == "minecraft:villager" && v.villagerPartner == null
                && VillagerCanBreed(v) && (v.health.FeetPosition - a.health.FeetPosition).sqrMagnitude <= 64f * scale * scale
                && Visible(a, v.health.FeetPosition + Vector3.up * scale));
            if (a.villagerPartner != null)
            {
                a.villagerPartner.villagerPartner = a;
                a.villagerPartner.villagerBreedTicks = a.villagerBreedTicks = 275 + UnityEngine.Random.Range(0, 50);
                AnimalHearts(a, 7); AnimalHearts(a.villagerPartner, 7);
            }
        }
        Actor partner = a.villagerPartner;
        if (partner == null) return false;
        SetGoal(a, "villager_breed");
        desired = Direction(a, partner.health.FeetPosition);
        // If the pair is more than about 2.24 blocks apart, the villager keeps walking. If the
        // countdown runs out while they are apart, both links are broken.
        if ((partner.health.FeetPosition - a.health.FeetPosition).sqrMagnitude > 5f * scale * scale)
        {
            if (--a.villagerBreedTicks <= 0) { a.villagerPartner = null; partner.villagerPartner = null; }
            return true;
        }
        desired = Vector3.zero;
        // When the pair is close, the villager stands still and shows hearts on roughly one tick
        // in 35.
        if (UnityEngine.Random.Range(0, 35) == 0) AnimalHearts(a, 1);
        if (--a.villagerBreedTicks > 0) return true;
        VillagerDigest(a); VillagerDigest(partner);
        a.villagerPartner = partner.villagerPartner = null;
        partner.villagerBreedTicks = 0;
        // A baby needs a free head half of a bed that this villager can reach. Without one, both
        // parents show angry particles and no baby spawns, even though VillagerDigest has already
        // run for both and the pair is unlinked.
        MinecraftPlacedBlock destination = NearbyVillagePois(a)
            .Where(b => MinecraftBlockCatalog.HasTag(b.blockId, "beds") && b.state.TryGetValue("part", out string part) && part == "head" && VillagerPoiFree(b.cell, null, true))
            .FirstOrDefault(b => VillagerCanReach(a, b.cell));
        if (destination == null) { VillagerParticles(a, "angry_villager", 5); VillagerParticles(partner, "angry_villager", 5); return true; }
        GameObject spawned = Summon("minecraft:villager", a.health.FeetPosition, false, "temperate");
        Actor baby = spawned != null ? FindActor(spawned.GetComponent<MinecraftNpcHealth>()) : null;
        if (baby == null) return true;
        // Parent and baby ages are set only after the baby actor is found; if the summon fails,
        // none are set.
        SetAge(a, 6000); SetAge(partner, 6000); SetAge(baby, -24000);
        // A draw of 0 to 3 picks the baby's type: 0 or 1 gives plains, 2 gives this villager's
        // type and 3 gives the partner's, so plains comes up half the time.
        int type = UnityEngine.Random.Range(0, 4); baby.VillagerType = type < 2 ? "plains" : type == 2 ? a.VillagerType : partner.VillagerType;
        // The bed found above becomes the baby's home.
        baby.villagerHome = destination.cell;
        AnimalHearts(baby, 7);
        return true;
    }

    /// <summary>
    /// This is the only path that changes sleep state. It keeps the sleep flag, the occupied state
    /// of both bed halves, collider size and position in agreement. Calling it again with the
    /// current value does nothing.
    /// </summary>
    void SetVillagerSleeping(Actor a, bool asleep)
    {
        if (a.VillagerSleeping == asleep) return;
        MinecraftBlockWorld world = GetComponent<MinecraftBlockWorld>();
        MinecraftPlacedBlock bed = a.villagerHome.HasValue ? world.BlockAt(a.villagerHome.Value) : null;
        // Falling asleep is refused when there is no home bed, when the villager woke within the
        // last 100 village ticks, or when the bed reads occupied. In that case the flag stays
        // false.
        if (asleep && (bed == null || villageTicks - a.villagerLastWoken < 100 || (bed.state.TryGetValue("occupied", out string occupied) && occupied == "true"))) return;
        a.VillagerSleeping = asleep;
        float scale = motor.unitsPerBlock;
        BoxCollider box = a.body.GetComponent<BoxCollider>();
        // Occupied is written on this bed block and on its paired half if one is found, so both
        // halves report the same value.
        if (bed != null)
        {
            var state = new Dictionary<string, string>(bed.state) { ["occupied"] = asleep ? "true" : "false" };
            world.UpdatePlacedState(bed, state, false);
            MinecraftPlacedBlock other = GetComponent<MinecraftPairedBlocks>()?.OtherHalf(bed);
            if (other != null) { var otherState = new Dictionary<string, string>(other.state) { ["occupied"] = state["occupied"] }; world.UpdatePlacedState(other, otherState, false); }
        }
        if (asleep)
        {
            // A missing facing defaults to north, which maps to Vector3.back; south maps to
            // forward.
            string facing = bed.state.TryGetValue("facing", out string value) ? value : "north";
            a.VillagerBedDirection = facing == "south" ? Vector3.forward : facing == "west" ? Vector3.left : facing == "east" ? Vector3.right : Vector3.back;
            // Shrinks the collider to a 0.2-block cube and pins the villager at a fixed height
            // over the bed cell centre with all velocity cleared.
            box.size = Vector3.one * 0.2f * scale; box.center = Vector3.up * 0.1f * scale;
            a.health.transform.position = MinecraftBlockWorld.CellOrigin(bed.cell) + new Vector3(0.5f, 0.6875f, 0.5f) * scale;
            a.vx = a.vz = a.vertical = 0f;
            a.villagerLastSlept = villageTicks;
        }
        else
        {
            // Restores the collider to baby or adult dimensions, centred at half height.
            Vector2 size = a.IsBaby ? BabyDimensions(a.definition.id) : new Vector2(a.definition.width, a.definition.height);
            box.size = new Vector3(size.x, size.y, size.x) * scale; box.center = Vector3.up * size.y * scale * 0.5f;
            a.villagerLastWoken = villageTicks;
            if (bed != null)
            {
                Vector3 bedPos = MinecraftBlockWorld.CellOrigin(bed.cell) + new Vector3(0.5f, 0f, 0.5f) * scale;
                Vector3 destination = bedPos + Vector3.up * 1.1f * scale;
                // Tries the four side neighbours and then the four diagonals one block from the
                // bed centre. It takes the first NavMesh point within 0.51 blocks that
                // SafeDestination accepts, and otherwise places the villager 1.1 blocks above the
                // bed centre.
                foreach (Vector3 direction in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back, new Vector3(1, 0, 1), new Vector3(-1, 0, 1), new Vector3(1, 0, -1), new Vector3(-1, 0, -1) })
                    if (NavMesh.SamplePosition(bedPos + direction * scale, out NavMeshHit hit, 0.51f * scale, NavMesh.AllAreas) && SafeDestination(a, hit.position)) { destination = hit.position; break; }
                a.health.transform.position = destination;
            }
        }
        // After the teleport, body dimensions are refreshed, motionReady is cleared and
        // interpolation is reset.
        a.health.RefreshBodyDimensions(); a.motionReady = false; ResetInterpolation(a);
    }

    /// <summary>
    /// Releases the bed and closes the menu if it shows this villager; other actor kinds are
    /// ignored.
    /// </summary>
    void RemoveVillager(Actor a)
    {
        if (a.definition.id != "minecraft:villager") return;
        SetVillagerSleeping(a, false);
        if (GetComponent<MinecraftPassiveMobMenu>()?.Actor == a) inventory.Close();
    }

    /// <summary>
    /// Returns false for anything that is not a villager and true otherwise. Activities are chosen
    /// in this order: panic, trading, night rest, then the day schedule. The chosen direction then
    /// passes through the physics override, social checks, doors, movement and rotation.
    /// </summary>
    bool TickVillager(Actor a)
    {
        if (a.definition.id != "minecraft:villager") return false;
        if (a.villagerUnhappy > 0) a.villagerUnhappy--;
        // Riding wakes the villager and skips every other step this tick.
        if (a.health.IsMounted) { SetVillagerSleeping(a, false); a.Goal = "riding"; return true; }
        MinecraftBlockWorld world = GetComponent<MinecraftBlockWorld>();
        // Job presence is recorded before VillagerPois refreshes the links, so a lost job site can
        // be detected.
        bool hadJob = a.villagerJob.HasValue;
        VillagerPois(a);
        if (!a.villagerHome.HasValue && a.VillagerSleeping) SetVillagerSleeping(a, false);
        // A villager that lost its job site, has no XP, is level 1 or below and is not a nitwit
        // goes back to no profession.
        if (hadJob && !a.villagerJob.HasValue && a.VillagerXp == 0 && a.VillagerLevel <= 1 && a.VillagerProfession != "nitwit") SetVillagerData(a, "none");
        if (a.age % 10 == 0) VillagerPickup(a);
        // Farm work sets this timer when the composter reaches level 7. Once it passes, a
        // composter still at 7 becomes 8 and a ready sound plays.
        if (a.villagerCompostReady > 0 && a.age >= a.villagerCompostReady)
        {
            a.villagerCompostReady = 0;
            MinecraftPlacedBlock composter = a.villagerJob.HasValue ? world.BlockAt(a.villagerJob.Value) : null;
            if (composter != null && composter.blockId == "minecraft:composter" && composter.state.TryGetValue("level", out string level) && level == "7")
            {
                var state = new Dictionary<string, string>(composter.state) { ["level"] = "8" }; world.UpdatePlacedState(composter, state, true);
                MinecraftAudio.PlayAt("block.composter.ready", composter.transform.position, 1f, 1f);
            }
        }
        // Gossip decays once per elapsed day by each category's rate times the number of days
        // passed, and values below 2 become 0. For example, 25 in category 0 falls to 5 after two
        // days, while category 3 never decays.
        long day = villageTicks / 24000L;
        if (day > a.villagerGossipDay)
        {
            int[] decay = { 10, 20, 1, 0, 2 };
            for (int i = 0; i < 5; i++) { a.villagerGossip[i] = Math.Max(0, a.villagerGossip[i] - decay[i] * (int)(day - a.villagerGossipDay)); if (a.villagerGossip[i] < 2) a.villagerGossip[i] = 0; }
            a.villagerGossipDay = day;
        }
        Vector3 desired = Vector3.zero;
        float speed = 0.5f;
        // Gives the time of day in ticks, from 0 to 23999, which drives the schedule below.
        long time = villageTicks % 24000L;
        bool trading = GetComponent<MinecraftPassiveMobMenu>()?.Actor == a;
        bool panic = VillagerPanic(a, out Vector3 threatAway) || a.health.IsBurning;
        // Panic wakes the villager and closes trading. It flees from the threat or wanders, at
        // speed 0.75 instead of 0.5.
        if (panic) { SetVillagerSleeping(a, false); if (trading) inventory.Close(); desired = threatAway.sqrMagnitude > 0f ? threatAway : MountWander(a, 8, true); speed = 0.75f; }
        else if (trading) SetGoal(a, "trading");
        else if (a.villagerHome.HasValue && (time >= 12000L || time < 10L))
        {
            SetGoal(a, "rest");
            Vector3 bed = MinecraftBlockWorld.CellOrigin(a.villagerHome.Value) + new Vector3(0.5f, 0f, 0.5f) * motor.unitsPerBlock;
            Vector3 delta = a.health.FeetPosition - bed;
            // Within 2 blocks of the bed column, the villager tries to sleep and stands still. If
            // SetVillagerSleeping refuses, it simply stays beside the bed.
            if (delta.sqrMagnitude < 4f * motor.unitsPerBlock * motor.unitsPerBlock) { SetVillagerSleeping(a, true); a.vx = a.vz = 0f; }
            else { SetVillagerSleeping(a, false); desired = Direction(a, bed); }
        }
        else
        {
            SetVillagerSleeping(a, false);
            // A job site with no profession yet comes before breeding and work. Arriving within 2
            // blocks sets the profession from the block, clears offers and shows happy particles.
            if (a.villagerJob.HasValue && a.VillagerProfession == "none")
            {
                SetGoal(a, "acquire_job_site");
                Vector3 job = MinecraftBlockWorld.CellOrigin(a.villagerJob.Value) + Vector3.one * motor.unitsPerBlock * 0.5f;
                Vector3 delta = job - a.health.FeetPosition;
                if (delta.sqrMagnitude < 4f * motor.unitsPerBlock * motor.unitsPerBlock) { a.VillagerProfession = VillagerJobFor(world.BlockAt(a.villagerJob.Value)); a.traderOffers = null; a.villagerOffersLevel = 0; VillagerParticles(a, "happy_villager", 5); }
                else desired = Direction(a, job);
            }
            else if (VillagerBreeding(a, out desired)) speed = 0.5f;
            else if (time >= 2000L && time < 9000L && VillagerHarvest(a, out desired)) { SetGoal(a, "harvest_farmland"); speed = 0.5f; }
            else if (a.villagerJob.HasValue && !a.IsBaby && time >= 2000L && time < 9000L)
            {
                // Work runs from tick 2000 to 9000 for adults with a job site.
                MinecraftPlacedBlock device = world.BlockAt(a.villagerJob.Value);
                Vector3 job = MinecraftBlockWorld.CellOrigin(a.villagerJob.Value) + Vector3.one * motor.unitsPerBlock * 0.5f;
                SetGoal(a, "work");
                Vector3 delta = job - a.health.FeetPosition;
                if (delta.sqrMagnitude <= 4f * motor.unitsPerBlock * motor.unitsPerBlock && a.VillagerProfession == "none") { a.VillagerProfession = VillagerJobFor(device); a.traderOffers = null; a.villagerOffersLevel = 0; VillagerParticles(a, "happy_villager", 5); }
                delta = job - a.health.FeetPosition;
                // Beyond about 1.73 blocks, the villager walks to the site. Once there, it
                // performs a work action (sound, restock, farm work) at most every 300 ticks of
                // age, and then only on a coin flip.
                if (delta.sqrMagnitude > 1.73f * 1.73f * motor.unitsPerBlock * motor.unitsPerBlock) desired = Direction(a, job);
                else if (a.age - a.villagerWorkCheck >= 300 && UnityEngine.Random.Range(0, 2) == 0)
                { a.villagerWorkCheck = a.age; MinecraftAudio.PlayAt("entity.villager.work_" + a.VillagerProfession, a.health.FeetPosition, 1f, 1f); VillagerRestock(a); VillagerFarmWork(a); }
            }
            else if (!a.IsBaby && time >= 9000L && time < 11000L)
            {
                // From tick 9000 to 11000, adults gather at the first nearby bell and stop within
                // 2 blocks of it. If there is no bell, they wander.
                MinecraftPlacedBlock bell = NearbyVillagePois(a).FirstOrDefault(b => b.blockId == "minecraft:bell");
                if (bell != null) { SetGoal(a, "meet"); Vector3 delta = bell.transform.position - a.health.FeetPosition; desired = delta.sqrMagnitude > 4f * motor.unitsPerBlock * motor.unitsPerBlock ? Direction(a, bell.transform.position) : Vector3.zero; }
                else { SetGoal(a, "idle"); desired = MountWander(a, 6, false); }
            }
            else { SetGoal(a, a.IsBaby && ((time >= 3000L && time < 6000L) || (time >= 10000L && time < 12000L)) ? "play" : "idle"); desired = MountWander(a, 6, false); }
        }
        // When physics owns the motion, steering is dropped, velocity is cleared and the villager
        // is woken.
        if (a.health.PhysicsOwnsMotion) { desired = Vector3.zero; a.vx = a.vz = a.vertical = 0f; SetVillagerSleeping(a, false); }
        // Social checks are skipped while panicking.
        if (!panic) VillagerSocial(a);
        VillagerDoors(a, desired);
        // The speed factor is 1 + 0.2 × (speed amplifier + 1) − 0.15 × (slowness amplifier + 1),
        // never below 0. An amplifier of -1 adds nothing, so speed 1 with slowness -1 gives 1.4.
        if (!a.VillagerSleeping) Move(a, desired, speed * a.definition.speed * Mathf.Max(0f, 1f + 0.2f * (a.health.Amplifier("speed") + 1) - 0.15f * (a.health.Amplifier("slowness") + 1)), false);
        // Turns at most 30 degrees per tick toward the direction of travel. Near-zero directions
        // are skipped because LookRotation needs a non-zero vector.
        if (desired.sqrMagnitude > 0.0001f) a.health.transform.rotation = Quaternion.RotateTowards(a.health.transform.rotation, Quaternion.LookRotation(desired), 30f);
        // Only the root transform turns, and the body is held at identity world rotation.
        a.body.rotation = Quaternion.identity;
        // While trading, the head follows this component's position over a wider angle (45 instead
        // of 10).
        if (!a.VillagerSleeping) UpdateMobHeadLook(a, trading ? (Vector3?)transform.position : null, trading ? 45 : 10);
        // Gives a 50% chance of an ambient sound every 160 ticks of age while awake.
        if (a.age % 160 == 0 && !a.VillagerSleeping && UnityEngine.Random.value < 0.5f) Sound(a, "ambient");
        return true;
    }

    /// <summary>
    /// This is the farmer-only work action. It crafts bread, empties a full composter into one bone
    /// meal, then feeds seeds into it.
    /// </summary>
    void VillagerFarmWork(Actor a)
    {
        if (a.VillagerProfession != "farmer") return;
        VillagerBread(a);
        if (!a.villagerJob.HasValue) return;
        MinecraftBlockWorld world = GetComponent<MinecraftBlockWorld>();
        MinecraftPlacedBlock composter = world.BlockAt(a.villagerJob.Value);
        if (composter == null || composter.blockId != "minecraft:composter") return;
        // A missing or unreadable level counts as 0.
        int level = composter.state.TryGetValue("level", out string text) && int.TryParse(text, out int parsed) ? parsed : 0;
        int originalLevel = level;
        if (level == 8)
        {
            level = 0;
            MinecraftDroppedItem.SpawnAt(inventory, new MinecraftItemStack("bone_meal", 1), composter.transform.position + Vector3.up * motor.unitsPerBlock, 10);
            MinecraftAudio.PlayAt("block.composter.empty", composter.transform.position, 1f, 1f);
        }
        int maxItems = 20;
        Dictionary<string, int> offeredSeeds = new Dictionary<string, int>();
        // Walks slots 7 down to 0, so the inventory needs at least eight slots. It feeds at most
        // 20 seeds per call and stops at level 7. offeredSeeds totals each seed type over the
        // slots seen so far, so 10 of each type are kept: with 6 wheat seeds in slot 7 and 8 in
        // slot 6, slot 7 gives none and slot 6 gives 4.
        for (int i = 7; i >= 0 && maxItems > 0 && level < 7; i--)
        {
            MinecraftItemStack stack = a.villagerInventory[i];
            if (stack.IsEmpty || (stack.id != "minecraft:wheat_seeds" && stack.id != "minecraft:beetroot_seeds")) continue;
            int total = stack.count + (offeredSeeds.TryGetValue(stack.id, out int seenCount) ? seenCount : 0);
            offeredSeeds[stack.id] = total;
            int calculated = Math.Min(Math.Min(total - 10, maxItems), stack.count);
            if (calculated <= 0) continue;
            for (int processed = 0; processed < calculated && level < 7; processed++)
            {
                stack.count--;
                maxItems--;
                // The first item into an empty composter always raises the level; each later item
                // raises it with a 30% chance.
                if (level == 0 || UnityEngine.Random.value < 0.3f) level++;
            }
        }
        // State, sound and the ready timer are updated only when the level changed, which includes
        // emptying with no seeds added.
        if (level != originalLevel)
        {
            var state = new Dictionary<string, string>(composter.state) { ["level"] = level.ToString() };
            world.UpdatePlacedState(composter, state, true);
            MinecraftAudio.PlayAt("block.composter.fill_success", composter.transform.position, 1f, 1f);
            // Reaching level 7 schedules the step to level 8 in TickVillager, 20 ticks later.
            if (level == 7) a.villagerCompostReady = a.age + 20;
        }
    }

    /// <summary>
    /// Turns wheat into bread three wheat at a time, at most three bread per call. It does nothing
    /// once more than 36 bread is carried. For example, 10 wheat gives 3 bread using 9, and 7 wheat
    /// gives 2 using 6.
    /// </summary>
    void VillagerBread(Actor a)
    {
        if (a.villagerInventory.Where(s => s.id == "minecraft:bread").Sum(s => s.count) > 36) return;
        int wheat = a.villagerInventory.Where(s => s.id == "minecraft:wheat").Sum(s => s.count);
        int crafted = Math.Min(3, wheat / 3);
        if (crafted <= 0) return;
        int used = crafted * 3;
        // Wheat is removed from stacks in slot order until the amount used is covered.
        foreach (MinecraftItemStack stack in a.villagerInventory)
        {
            if (stack.id != "minecraft:wheat") continue;
            int take = Math.Min(used, stack.count);
            stack.count -= take; used -= take;
        }
        MinecraftItemStack bread = new MinecraftItemStack("bread", crafted);
        // Bread first tops up matching stacks to MaxStack, and fills empty slots by replacing them
        // with new stacks in the array. Any bread left over is dropped one block above the feet.
        foreach (MinecraftItemStack stack in a.villagerInventory)
        {
            if (!stack.IsEmpty && !stack.CanStackWith(bread)) continue;
            int moved = Math.Min(bread.count, bread.MaxStack - (stack.IsEmpty ? 0 : stack.count));
            if (stack.IsEmpty) a.villagerInventory[Array.IndexOf(a.villagerInventory, stack)] = new MinecraftItemStack("bread", moved);
            else stack.count += moved;
            bread.count -= moved;
            if (bread.IsEmpty) break;
        }
        if (!bread.IsEmpty) MinecraftDroppedItem.SpawnAt(inventory, bread, a.health.FeetPosition + Vector3.up * motor.unitsPerBlock, 10);
    }
}
