/*
 * Tracks every dried ghast block by cell and drives its hydration. Random ticks sample cells in
 * 16-cell sections that hold a tracked ghast and schedule a step HydrationTickDelay ticks later.
 * Each due step raises hydration by one when the block is waterlogged, lowers it when dry, and
 * hatches a happy ghast once it is wet at hydration 3. Changed keeps the entries and section
 * counts in step with block edits. EnterMode must run before Tick so the components are resolved
 * and the listener is attached.
 */
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;

public sealed class MinecraftDriedGhasts : MonoBehaviour
{
    public const int HydrationTickDelay = 5000;

    private MinecraftBlockWorld world;
    private MinecraftEntityWorld entities;
    private MinecraftFluids fluids;
    private MinecraftIntegrationManager manager;
    private readonly Dictionary<Vector3Int, Entry> entries = new Dictionary<Vector3Int, Entry>();
    /// <summary>
    /// Counts tracked ghasts per section; a section is removed at zero so random ticks sample only
    /// occupied sections.
    /// </summary>
    private readonly Dictionary<Vector3Int, int> sections = new Dictionary<Vector3Int, int>();
    private readonly List<Vector3Int> pending = new List<Vector3Int>();
    private int ticks;
    private bool active;
    /// <summary>
    /// Prevents subscribing to Changed twice when EnterMode runs again.
    /// </summary>
    private bool listening;

    public int Count { get { return entries.Count; } }

    private void Resolve()
    {
        world = GetComponent<MinecraftBlockWorld>();
        entities = GetComponent<MinecraftEntityWorld>();
        fluids = GetComponent<MinecraftFluids>();
        manager = GetComponent<MinecraftIntegrationManager>();
        if (!listening && world != null)
        {
            world.Changed += Changed;
            listening = true;
        }
    }

    public void EnterMode()
    {
        Resolve();
        active = true;
        // Existing blocks are registered with sound off.
        foreach (MinecraftPlacedBlock block in world.PlacedBlocks)
            if (block.blockId == "minecraft:dried_ghast") Track(block, false);
    }

    public void ExitMode()
    {
        // Only ticking stops; the subscription stays, so entries keep tracking edits silently.
        active = false;
    }

    private void OnDestroy()
    {
        if (listening && world != null) world.Changed -= Changed;
    }

    private static Vector3Int Section(Vector3Int cell)
    {
        // An arithmetic shift floors, so cell -1 falls in section -1, not 0.
        return new Vector3Int(cell.x >> 4, cell.y >> 4, cell.z >> 4);
    }

    private static bool Wet(MinecraftPlacedBlock block)
    {
        return block.state.TryGetValue("waterlogged", out string value) && value == "true";
    }

    public static int Hydration(MinecraftPlacedBlock block)
    {
        if (block == null || !block.state.TryGetValue("hydration", out string value) || !int.TryParse(value, out int amount)) return 0;
        // A missing or unparsable value counts as 0; "7" clamps to 3.
        return Mathf.Clamp(amount, 0, 3);
    }

    private void Changed(Vector3Int cell)
    {
        MinecraftPlacedBlock block = world.BlockAt(cell);
        if (block != null && block.blockId == "minecraft:dried_ghast")
        {
            Track(block, active);
            return;
        }
        if (!entries.Remove(cell)) return;
        Vector3Int section = Section(cell);
        sections[section] = sections[section] - 1;
        if (sections[section] <= 0) sections.Remove(section);
    }

    private void Track(MinecraftPlacedBlock block, bool sound)
    {
        bool wet = Wet(block);
        // For the same block object only wetness is refreshed, and any pending schedule is kept;
        // the water sound plays only on a dry-to-wet change.
        if (entries.TryGetValue(block.cell, out Entry entry) && entry.block == block)
        {
            if (sound && wet && !entry.wet) Play(block.cell, "place_in_water");
            entry.wet = wet;
            return;
        }
        // Only a new cell raises the section count. A replaced block object gets a fresh Entry,
        // which drops its schedule.
        if (!entries.ContainsKey(block.cell))
        {
            Vector3Int section = Section(block.cell);
            sections.TryGetValue(section, out int count);
            sections[section] = count + 1;
        }
        entries[block.cell] = new Entry { block = block, wet = wet };
        if (sound) Play(block.cell, wet ? "place_in_water" : "place");
    }

    private void Play(Vector3Int cell, string sound)
    {
        float u = 2.5f;
        MinecraftAudio.PlayAt("block.dried_ghast." + sound, MinecraftBlockWorld.CellOrigin(cell) + Vector3.one * u * 0.5f);
    }

    public void Tick()
    {
        if (!active || manager == null || manager.WorldPaused) return;
        ticks++;
        // Due cells are collected first, because ScheduledTick can remove entries through Changed
        // while the dictionary is being enumerated.
        pending.Clear();
        foreach (KeyValuePair<Vector3Int, Entry> pair in entries)
            if (pair.Value.scheduledAt >= 0 && pair.Value.scheduledAt <= ticks) pending.Add(pair.Key);
        foreach (Vector3Int cell in pending) ScheduledTick(cell);

        // Falls back to 3 samples per section; 0 disables random ticks.
        int speed = fluids != null ? fluids.RandomTickSpeed : 3;
        if (speed > 0)
        {
            foreach (Vector3Int section in sections.Keys)
                for (int sample = 0; sample < speed; sample++)
                {
                    // section * 16 is the section's lowest corner; section (-1,0,0) covers x from
                    // -16 to -1. Samples that miss a ghast are ignored by RandomTick.
                    Vector3Int cell = (section * 16) + new Vector3Int(Random.Range(0, 16), Random.Range(0, 16), Random.Range(0, 16));
                    RandomTick(cell);
                }
        }
        if (ticks % 6 == 0) Animate();
    }

    public void RandomTick(Vector3Int cell)
    {
        if (!active || !entries.TryGetValue(cell, out Entry entry) || entry.block == null || entry.scheduledAt >= 0) return;
        // Only dry blocks at hydration 0 stay unscheduled; a tick at 100 makes the step due at
        // 5100.
        if (Wet(entry.block) || Hydration(entry.block) > 0) entry.scheduledAt = ticks + HydrationTickDelay;
    }

    private void ScheduledTick(Vector3Int cell)
    {
        if (!entries.TryGetValue(cell, out Entry entry)) return;
        entry.scheduledAt = -1;
        MinecraftPlacedBlock block = entry.block;
        // The cell no longer holds this block object, so Changed re-tracks or drops it.
        if (block == null || world.BlockAt(cell) != block)
        {
            Changed(cell);
            return;
        }
        int hydration = Hydration(block);
        bool wet = Wet(block);
        if (wet && hydration == 3)
        {
            string facing = MinecraftBlockConnections.Value(block.state, "facing", "north");
            // Maps south to 0, west to 90 and east to 270; north and any other value give 180.
            float yaw = facing == "south" ? 0 : facing == "west" ? 90 : facing == "east" ? 270 : 180;
            try { entities.HatchHappyGhast(MinecraftBlockWorld.CellOrigin(cell) + new Vector3(0.5f, 0, 0.5f) * 2.5f, yaw); }
            catch (MinecraftCommandException) { entry.scheduledAt = ticks + HydrationTickDelay; return; }
            world.RemoveForPriming(block, false, true);
            // The water source fills the cell the block was removed from.
            fluids?.PlaceSource(cell, "minecraft:water");
            return;
        }
        if (!wet && hydration == 0) return;

        Dictionary<string, string> state = new Dictionary<string, string>(block.state);
        // A dry block at 2 becomes 1, and a wet block at 2 becomes 3, which hatches on its next
        // scheduled step.
        state["hydration"] = (hydration + (wet ? 1 : -1)).ToString();
        if (wet) Play(cell, "transition");
        world.UpdatePlacedState(block, state, true);
        MinecraftSculk.Emit(11, MinecraftBlockWorld.CellOrigin(cell));
    }

    private void Animate()
    {
        float u = 2.5f;
        foreach (KeyValuePair<Vector3Int, Entry> pair in entries)
        {
            if (pair.Value.block == null) continue;
            Vector3 center = MinecraftBlockWorld.CellOrigin(pair.Key) + Vector3.one * 0.5f * u;
            // 1024 is 32 squared, so only ghasts within 32 cells of this object, at 2.5 units per
            // cell, get particles or sounds.
            if ((center - transform.position).sqrMagnitude > 1024f * u * u) continue;
            bool wet = Wet(pair.Value.block);
            if (wet) MinecraftVisualEffects.SourceParticle("happy_villager", center + new Vector3(Random.Range(-1f, 1f) / 3f, 0.4f, Random.Range(-1f, 1f) / 3f) * u, Vector3.up * Random.value * u);
            else MinecraftVisualEffects.SourceParticle("white_smoke", center, Vector3.up * 0.02f * u);
            // Each ghast has a 1 in 40 chance per animation pass, which Tick runs every sixth
            // tick, to play an ambient sound. A dry ghast plays one only above a block with the
            // tag.
            if (Random.Range(0, 40) == 0)
            {
                if (wet) Play(pair.Key, "ambient_water");
                else
                {
                    MinecraftPlacedBlock below = world.BlockAt(pair.Key + Vector3Int.down);
                    if (below != null && MinecraftBlockCatalog.HasTag(below.blockId, "triggers_ambient_dried_ghast_block_sounds")) Play(pair.Key, "ambient");
                }
            }
        }
    }

    private sealed class Entry
    {
        public MinecraftPlacedBlock block;
        public bool wet;
        public int scheduledAt = -1;
    }
}
