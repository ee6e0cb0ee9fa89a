// Part of MinecraftEntityWorld: bee hives and nests. Bees with nectar fly home, stay hidden inside,
// add honey and come out again; harvesting or breaking a hive lets them out.
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    public static bool IsBeeHive(MinecraftPlacedBlock block) => block != null && (block.blockId == "minecraft:beehive" || block.blockId == "minecraft:bee_nest");

    static int HoneyLevel(MinecraftPlacedBlock hive) => int.TryParse(MinecraftBlockConnections.Value(hive.state, "honey_level", "0"), out int level) ? level : 0;

    void SetHoneyLevel(MinecraftPlacedBlock hive, int level)
    {
        var state = new Dictionary<string, string>(hive.state); state["honey_level"] = level.ToString();
        GetComponent<MinecraftBlockWorld>().UpdatePlacedState(hive, state, true);
    }

    int HiveOccupants(MinecraftPlacedBlock hive) => actors.Count(a => a.beeStored && a.beeHive == hive);

    /// <summary>
    /// Hides the bee inside the hive. It stays 2400 ticks with nectar or 600 without.
    /// </summary>
    void EnterBeeHive(Actor a, MinecraftPlacedBlock hive)
    {
        a.beeStored = true; a.beeHive = hive; a.beeHiveCell = hive.cell;
        a.beeHiveTicks = 0; a.beeHiveMinimum = a.beeNectar ? 2400 : 600;
        a.HasPlayerTarget = false; a.mobTarget = null; a.beeFlower = null; a.specialVelocity = Vector3.zero;
        a.health.gameObject.SetActive(false);
        MinecraftAudio.PlayAt("block.beehive.enter", hive.transform.position);
    }

    /// <summary>
    /// Lets a stored bee out in front of its hive, or at the hive's cell when the hive is gone. An
    /// ordinary exit waits while the front is blocked and turns nectar into one honey level; an
    /// emergency exit goes out regardless and keeps the nectar.
    /// </summary>
    bool ReleaseBee(Actor a, bool emergency)
    {
        MinecraftPlacedBlock hive = IsBeeHive(a.beeHive) && GetComponent<MinecraftBlockWorld>().BlockAt(a.beeHiveCell) == a.beeHive ? a.beeHive : null;
        Vector3Int exit = hive != null ? a.beeHiveCell + MinecraftRedstoneWorld.Direction(MinecraftBlockConnections.Value(hive.state, "facing", "south")) : a.beeHiveCell;
        if (!emergency && motor.World != null)
        {
            var box = new DBox(new DVec(exit.x, exit.y, exit.z), new DVec(exit.x + 1, exit.y + 1, exit.z + 1)).Deflate(.001);
            beeExitShapes.Clear(); motor.World.GetShapes(box, beeExitShapes);
            if (beeExitShapes.Any(shape => box.Intersects(shape))) return false;
        }
        float scale = motor.unitsPerBlock;
        a.health.gameObject.SetActive(true);
        a.health.TeleportFeet(MinecraftBlockWorld.CellOrigin(exit) + new Vector3(.5f, .5f - a.Height * .5f, .5f) * scale);
        a.motionReady = false; ResetInterpolation(a);
        a.beeStored = false; a.beeHiveCooldown = 400; a.Goal = "idle";
        if (hive != null && !emergency && a.beeNectar) { a.beeNectar = false; if (HoneyLevel(hive) < 5) SetHoneyLevel(hive, HoneyLevel(hive) + 1); }
        MinecraftAudio.PlayAt("block.beehive.exit", a.health.FeetPosition);
        return true;
    }

    void AngerBee(Actor a)
    {
        if (manager.isCreative || manager.isSpectator || stats.IsDead) return;
        a.HasPlayerTarget = true; a.wildAngryTicks = UnityEngine.Random.Range(400, 781);
    }

    /// <summary>
    /// Runs a stored bee's stay, or takes a calm bee carrying nectar home. Returns true when it
    /// handled the tick.
    /// </summary>
    bool TickBeeHive(Actor a)
    {
        var world = GetComponent<MinecraftBlockWorld>(); float scale = motor.unitsPerBlock;
        bool hiveGone = !IsBeeHive(a.beeHive) || world.BlockAt(a.beeHiveCell) != a.beeHive;
        if (a.beeStored)
        {
            a.Goal = "in_hive";
            if (hiveGone || ++a.beeHiveTicks >= a.beeHiveMinimum) ReleaseBee(a, hiveGone);
            return true;
        }
        if (hiveGone) a.beeHive = null;
        if (a.beeHiveCooldown > 0) a.beeHiveCooldown--;
        // A homeless bee looks for a hive with room within 20 blocks every 20 ticks.
        if (a.beeHive == null && --a.beeHiveSearch <= 0)
        {
            a.beeHiveSearch = 20;
            float best = 400f * scale * scale;
            foreach (MinecraftPlacedBlock block in world.PlacedBlocks)
                if (IsBeeHive(block) && (block.transform.position - a.health.FeetPosition).sqrMagnitude < best && HiveOccupants(block) < 3)
                { best = (block.transform.position - a.health.FeetPosition).sqrMagnitude; a.beeHive = block; a.beeHiveCell = block.cell; }
        }
        if (a.beeHive == null || !a.beeNectar || a.beeStung || a.beeHiveCooldown > 0 || a.HasPlayerTarget || a.mobTarget != null) return false;
        if (HiveOccupants(a.beeHive) >= 3) { a.beeHive = null; return false; }
        Vector3 center = MinecraftBlockWorld.CellOrigin(a.beeHiveCell) + Vector3.one * .5f * scale;
        // The bee goes in once its body is within 2 blocks of the hive's centre.
        if ((a.health.BodyBounds.center - center).sqrMagnitude < 4f * scale * scale) { EnterBeeHive(a, a.beeHive); return true; }
        a.Goal = "enter_hive";
        Vector3Int front = MinecraftRedstoneWorld.Direction(MinecraftBlockConnections.Value(a.beeHive.state, "facing", "south"));
        WildFly(a, center + (Vector3)front * scale - Vector3.up * a.Height * .5f * scale, .6f);
        return true;
    }

    /// <summary>
    /// Shears take three honeycombs and a glass bottle takes a honey bottle from a full hive. Unless
    /// a lit campfire is up to 5 blocks below, the bees inside come out angry.
    /// </summary>
    public bool TryUseBeeHive(MinecraftPlacedBlock block, int slot)
    {
        Resolve();
        if (!active || !IsBeeHive(block) || HoneyLevel(block) < 5) return false;
        MinecraftItemStack held = inventory.GetSlot(slot);
        if (held.id == "minecraft:shears")
        {
            MinecraftDroppedItem.SpawnAt(inventory, new MinecraftItemStack("honeycomb", 3), block.transform.position + Vector3.one * MinecraftBlockWorld.BlockSize / 2f);
            if (!manager.isCreative) inventory.DamageSlot(slot, 1);
            MinecraftAudio.PlayAt("block.beehive.shear", block.transform.position);
        }
        else if (held.id == "minecraft:glass_bottle")
        {
            var honey = new MinecraftItemStack("honey_bottle", 1);
            if (!manager.isCreative) inventory.Remove(slot, 1);
            if (!manager.isCreative && inventory.GetSlot(slot).IsEmpty) inventory.SetSlot(slot, honey);
            else if (inventory.Add(honey) > 0) inventory.Drop(honey);
            MinecraftAudio.PlayAt("item.bottle.fill", block.transform.position);
        }
        else return false;
        SetHoneyLevel(block, 0);
        var world = GetComponent<MinecraftBlockWorld>(); bool smoked = false;
        for (int below = 1; below <= 5; below++)
        { var b = world.BlockAt(block.cell + Vector3Int.down * below); if (b != null && b.blockId.EndsWith("campfire", System.StringComparison.Ordinal) && MinecraftBlockConnections.Value(b.state, "lit", "true") == "true") smoked = true; }
        if (!smoked) foreach (Actor a in actors.Where(x => x.beeStored && x.beeHive == block).ToList()) if (ReleaseBee(a, true)) AngerBee(a);
        motor.TriggerSwing();
        return true;
    }

    /// <summary>
    /// With silk touch the hive item keeps its honey level and the bees inside, which leave the
    /// world with it. Otherwise the bees come out angry.
    /// </summary>
    public void CollectHiveDrops(MinecraftPlacedBlock block, List<MinecraftItemStack> drops, bool silkTouch)
    {
        if (!IsBeeHive(block)) return;
        List<Actor> inside = actors.Where(a => a.beeStored && a.beeHive == block).ToList();
        if (!silkTouch) { foreach (Actor a in inside) if (ReleaseBee(a, true)) AngerBee(a); return; }
        MinecraftItemStack item = drops.FirstOrDefault(d => d.id == block.blockId);
        if (item == null) drops.Add(item = new MinecraftItemStack(block.blockId, 1));
        item.components["minecraft:block_state"] = "{honey_level:\"" + HoneyLevel(block) + "\"}";
        if (inside.Count == 0) return;
        string json = JsonUtility.ToJson(new HiveData { occupants = inside.Select(a => new HiveOccupant { entity_data = new HiveBeeEntity { Health = a.health.Health, CustomName = a.health.CustomName, Age = a.growingAge, HasNectar = a.beeNectar, HasStung = a.beeStung, PersistenceRequired = a.health.PersistenceRequired, CustomNameVisible = a.health.CustomNameVisible }, ticks_in_hive = a.beeHiveTicks, min_ticks_in_hive = a.beeHiveMinimum }).ToArray() });
        // OnBeeHivePlaced reads the bare occupants array back.
        item.components["minecraft:bees"] = json.Substring(json.IndexOf('['), json.LastIndexOf(']') - json.IndexOf('[') + 1);
        foreach (Actor a in inside) Remove(a.health);
    }
}
