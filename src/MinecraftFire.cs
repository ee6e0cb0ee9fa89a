/*
 * Runs fire blocks. It mirrors every fire cell in the block world into a map through the world's
 * Changed event and gives each one an update tick 30 to 39 ticks ahead. On each externally driven
 * Tick it sets fire to NPCs that overlap a fire, then ages each due fire, lets it burn its
 * neighbors, and spreads new fire into nearby empty cells. Burn and ignite weights come from a
 * JSON catalog. The catalog is loaded once into a static dictionary that all instances share.
 * EnterMode must run before Tick, TryUse or Ignite do anything, and ExitMode stops them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

public sealed class MinecraftFire : MonoBehaviour {
    /// <summary>
    /// ignite is the weight that lets adjacent fire catch on or spread next to this block, out of
    /// 300 or 250 in Tick. burn is the weight for fire consuming the block, out of 100 to 400
    /// scaled by height.
    /// </summary>
    [Serializable] public sealed class Rule { public string id; public int ignite; public int burn; }
    [Serializable] private sealed class Catalog { public Rule[] blocks; }
    static Dictionary<string, Rule> rules;

    static readonly Vector3Int[] directions = { Vector3Int.up, Vector3Int.down, Vector3Int.right, Vector3Int.left, Vector3Int.forward, Vector3Int.back };
    /// <summary>
    /// Loads the catalog lazily and caches it. If the asset is missing, an empty dictionary is
    /// cached, so every block gets zero odds. When an id appears more than once, the later entry
    /// wins.
    /// </summary>
    static Dictionary<string, Rule> Rules() {
        if (rules != null) return rules;
        rules = new Dictionary<string, Rule>();
        var text = Resources.Load<TextAsset>("MinecraftData/fire26_3");
        if (text != null) foreach (var rule in JsonUtility.FromJson<Catalog>(text.text).blocks) rules[rule.id] = rule;
        return rules;
    }
    public static bool IsFire(string id) { return id == "minecraft:fire" || id == "minecraft:soul_fire"; }
    /// <summary>
    /// Returns null for ids not in the catalog, and Odds treats those as not flammable.
    /// </summary>
    public static Rule GetRule(string id) { Rule rule; return Rules().TryGetValue(id, out rule) ? rule : null; }

    MinecraftIntegrationManager manager; MinecraftBlockWorld world;
    /// <summary>
    /// Maps each fire cell to the tick on which it next updates. Tick removes a cell's entry before
    /// processing it, and the closing Changed call gives it a fresh delay.
    /// </summary>
    readonly Dictionary<Vector3Int, int> scheduled = new Dictionary<Vector3Int, int>();
    /// <summary>
    /// Due cells are copied here first because the scheduled dictionary cannot be modified while it
    /// is being enumerated.
    /// </summary>
    readonly List<Vector3Int> scheduledWork = new List<Vector3Int>();
    readonly List<MinecraftNpcHealth> npcWork = new List<MinecraftNpcHealth>();
    readonly Dictionary<Vector3Int, MinecraftPlacedBlock> fires = new Dictionary<Vector3Int, MinecraftPlacedBlock>();
    /// <summary>
    /// A copy of fires that is rebuilt only when firesChanged is set. Tick can then iterate it
    /// while Changed mutates fires.
    /// </summary>
    MinecraftPlacedBlock[] fireSnapshot = new MinecraftPlacedBlock[0];
    bool firesChanged; int ticks; bool active;
    public int FireCount { get { return fires.Count; } }
    void Awake() { manager = GetComponent<MinecraftIntegrationManager>(); world = GetComponent<MinecraftBlockWorld>(); world.Changed += Changed; }
    void OnDestroy() { if (world != null) world.Changed -= Changed; }
    /// <summary>
    /// Clears the fire map, then replays Changed for every placed block to rebuild the map from the
    /// world. Entries in scheduled are kept with their old due ticks.
    /// </summary>
    public void EnterMode() {
        active = true;
        fires.Clear();
        firesChanged = true;
        foreach (var placed in world.PlacedBlocks) Changed(placed.cell);
    }
    public void ExitMode() { active = false; }
    /// <summary>
    /// If the cell now holds fire, the cell is recorded, replacing any different block object
    /// stored there, and is scheduled unless it already is. Any other content unregisters the cell.
    /// </summary>
    void Changed(Vector3Int cell) {
        var block = world.BlockAt(cell);
        if (block != null && IsFire(block.blockId)) {
            MinecraftPlacedBlock current;
            if (!fires.TryGetValue(cell, out current) || current != block) { fires[cell] = block; firesChanged = true; }
            if (!scheduled.ContainsKey(cell)) scheduled[cell] = ticks + UnityEngine.Random.Range(30, 40);
        } else { if (fires.Remove(cell)) firesChanged = true; scheduled.Remove(cell); }
    }

    /// <summary>
    /// Returns true only when something was actually lit. Only then does it consume a fire charge
    /// or wear the flint and steel, and creative mode skips both.
    /// </summary>
    public bool TryUse(int slot) {
        if (!active || manager.InputBlocked || manager.isSpectator || manager.isAdventure) return false;
        var inventory = GetComponent<MinecraftInventory>();
        var id = inventory.GetSlot(slot).id;
        if (id != "minecraft:flint_and_steel" && id != "minecraft:fire_charge") return false;
        var target = world.FindTarget();
        if (target == null) return false;
        bool changed = false;
        // Campfires and candles are lit in place by flipping their lit state. Any other target
        // places fire in the cell that PlacementCell returns.
        if (target.placed != null && (target.placed.blockId.EndsWith("campfire", StringComparison.Ordinal) || target.placed.blockId.Contains("candle"))) {
            var state = MinecraftBlockCatalog.State(target.placed.blockId, target.placed.state);
            string lit, waterlogged;
            // An already lit block, a block without a lit key, or a waterlogged block leaves
            // changed false.
            if (state.TryGetValue("lit", out lit) && lit == "false" && (!state.TryGetValue("waterlogged", out waterlogged) || waterlogged != "true")) { state["lit"] = "true"; changed = world.UpdatePlacedState(target.placed, state); }
        } else changed = Ignite(MinecraftBlockWorld.PlacementCell(target));
        if (!changed) return false;
        if (!manager.isCreative) {
            if (id == "minecraft:fire_charge") inventory.Remove(slot, 1); else inventory.DamageSlot(slot, 1);
        }
        manager.minecraftController.TriggerSwing();
        MinecraftAudio.PlayAt("item.flintandsteel.use", target.point);
        return true;
    }

    /// <summary>
    /// Places fire only into an empty or replaceable cell that is not already fire. The cell needs
    /// a collider directly below it or at least one flammable neighbor. Age is clamped to 0 through
    /// 15.
    /// </summary>
    public bool Ignite(Vector3Int cell, int age = 0) {
        if (!active || !manager.isMinecraftMode) return false;
        var occupant = world.BlockAt(cell);
        if (occupant != null && !MinecraftBlockCatalog.Get(occupant.blockId).replaceable) return false;
        if (occupant != null && IsFire(occupant.blockId)) return false;
        bool support = HasSupport(cell); bool fuel = HasFuel(cell);
        if (!support && !fuel) return false;
        var below = world.BlockAt(cell + Vector3Int.down);
        var id = below != null && (below.blockId == "minecraft:soul_sand" || below.blockId == "minecraft:soul_soil") ? "minecraft:soul_fire" : "minecraft:fire";
        var state = MinecraftBlockCatalog.State(id, null);
        state["age"] = Mathf.Clamp(age, 0, 15).ToString();
        // Unsupported fire clings to its flammable faces. north tests the -z neighbor, south tests
        // +z, east +x, west -x and up +y.
        if (!support) {
            state["north"] = CanBurn(cell + Vector3Int.back) ? "true" : "false";
            state["south"] = CanBurn(cell + Vector3Int.forward) ? "true" : "false";
            state["east"] = CanBurn(cell + Vector3Int.right) ? "true" : "false";
            state["west"] = CanBurn(cell + Vector3Int.left) ? "true" : "false";
            state["up"] = CanBurn(cell + Vector3Int.up) ? "true" : "false";
        }
        return world.PlaceFromFalling(cell, id, state);
    }
    /// <summary>
    /// Casts straight down from the cell's horizontal center. The offset is 1.25, 0.025, 1.25 units
    /// from CellOrigin, and the ray is 0.075 units long, so only colliders just below the cell's
    /// floor count. Triggers, the player's own colliders and NPC colliders are ignored.
    /// </summary>
    bool HasSupport(Vector3Int cell) {
        float unitsPerBlock = 2.5f;
        var origin = MinecraftBlockWorld.CellOrigin(cell) + new Vector3(0.5f, 0.01f, 0.5f) * unitsPerBlock;
        foreach (var hit in Physics.RaycastAll(origin, Vector3.down, 0.03f * unitsPerBlock, ~0, QueryTriggerInteraction.Ignore)) {
            if (!manager.minecraftController.IsSelf(hit.collider) && hit.collider.GetComponentInParent<MinecraftNpcHealth>() == null) return true;
        }
        return false;
    }
    bool CanBurn(Vector3Int cell) { return Odds(world.BlockAt(cell), false) > 0; }
    bool HasFuel(Vector3Int cell) { return directions.Any(d => CanBurn(cell + d)); }
    int Odds(MinecraftPlacedBlock block, bool burning) {
        string waterlogged;
        // Empty cells and waterlogged blocks never burn, whatever their catalog entry says.
        if (block == null || (block.state.TryGetValue("waterlogged", out waterlogged) && waterlogged == "true")) return 0;
        var rule = GetRule(block.blockId);
        return rule == null ? 0 : burning ? rule.burn : rule.ignite;
    }

    /// <summary>
    /// Order: quick reset when nothing is burning, snapshot rebuild, NPC contact damage,
    /// re-registration of fires that lost their schedule entry, collection of due cells, then the
    /// update of each due fire.
    /// </summary>
    public void Tick() {
        if (!active || manager.WorldPaused || !manager.isMinecraftMode) return;
        ticks++;
        if (fires.Count == 0 && scheduled.Count == 0) { fireSnapshot = Array.Empty<MinecraftPlacedBlock>(); firesChanged = false; npcWork.Clear(); scheduledWork.Clear(); return; }
        if (firesChanged) { fireSnapshot = fires.Values.ToArray(); firesChanged = false; }
        npcWork.Clear();
        if (fireSnapshot.Length != 0) { var npcs = MinecraftNpcHealth.All; for (int index = 0; index < npcs.Count; index++) npcWork.Add(npcs[index]); }
        foreach (var block in fireSnapshot) {
            // Skips snapshot entries that were removed or replaced after the snapshot was built.
            if (block == null || world.BlockAt(block.cell) != block) continue;
            // A cube centered half a block (1.25 units) from the block's position and 2.45 units
            // wide. The 98 percent size means merely touching the fire block does not count as
            // overlap.
            var bounds = new Bounds(block.transform.position + Vector3.one * 2.5f / 2f, Vector3.one * 2.5f * 0.98f);
            foreach (var health in npcWork) {
                // Every overlapping tick calls Ignite(160). Damage lands only on every 20th tick:
                // 2 for soul fire and 1 for normal fire.
                if (health != null && health.IsAvailable && health.BodyBounds.Intersects(bounds)) { health.Ignite(160); if (ticks % 20 == 0) health.DamageByType(block.blockId == "minecraft:soul_fire" ? 2 : 1, null, "minecraft:in_fire", false); }
            }
            if (ticks % 80 == 0 && UnityEngine.Random.value < 0.5f) MinecraftAudio.PlayAt("block.fire.ambient", bounds.center, 0.5f);
            if (!scheduled.ContainsKey(block.cell)) Changed(block.cell);
        }
        scheduledWork.Clear();
        if (scheduled.Count > 0) foreach (var item in scheduled) if (item.Value <= ticks) scheduledWork.Add(item.Key);
        foreach (var cell in scheduledWork) {
            scheduled.Remove(cell);
            var block = world.BlockAt(cell);
            if (block == null || !IsFire(block.blockId)) continue;
            var pos = block.cell;
            if (!HasSupport(pos) && !HasFuel(pos)) { Extinguish(block); continue; }
            // Soul fire never ages, burns or spreads. It is only rescheduled.
            if (block.blockId == "minecraft:soul_fire") { Changed(pos); continue; }
            string ageValue; int parsedAge;
            int age = block.state.TryGetValue("age", out ageValue) && int.TryParse(ageValue, out parsedAge) ? parsedAge : 0;
            var under = world.BlockAt(pos + Vector3Int.down);
            // Netherrack or magma below skips both burn-out checks that follow.
            bool infinite = under != null && (under.blockId == "minecraft:netherrack" || under.blockId == "minecraft:magma_block");
            var updated = new Dictionary<string, string>(block.state);
            // Random.Range(0, 3) / 2 gives 0, 0 or 1, so age rises by one with a 1 in 3 chance,
            // capped at 15. The local age keeps the old value for the checks below.
            updated["age"] = Mathf.Min(15, age + UnityEngine.Random.Range(0, 3) / 2).ToString();
            world.UpdatePlacedState(block, updated);
            // A fire without fuel goes out when unsupported or older than 3. Otherwise it is only
            // rescheduled.
            if (!infinite && !HasFuel(pos)) { if (!HasSupport(pos) || age > 3) Extinguish(block); else Changed(pos); continue; }
            // At age 15 there is a 1 in 4 chance of burning out, unless the block below can burn.
            if (!infinite && age == 15 && UnityEngine.Random.Range(0, 4) == 0 && !CanBurn(pos + Vector3Int.down)) { Extinguish(block); continue; }
            foreach (var direction in directions) {
                var neighbor = world.BlockAt(pos + direction);
                if (neighbor == null) continue;
                // Side neighbors burn with burn/300 odds and vertical neighbors with burn/250. For
                // example, burn 60 on a side gives 20 percent.
                if (UnityEngine.Random.Range(0, direction.y == 0 ? 300 : 250) >= Odds(neighbor, true)) continue;
                var at = neighbor.cell;
                // TNT is primed with 80 instead of being removed.
                if (neighbor.blockId == "minecraft:tnt") MinecraftExplosives.PrimeBlock(neighbor, 80, true); else world.RemoveForPriming(neighbor, true);
                // Replacement fire chance is 5/(age+10): 50 percent at age 0 and 20 percent at age
                // 15. The new age rises by one only when Range(0, 5) returns 4.
                if (UnityEngine.Random.Range(0, age + 10) < 5) Ignite(at, Mathf.Min(15, age + UnityEngine.Random.Range(0, 5) / 4));
            }
            // Spread volume is a 3x3 column running from one below to four above the fire.
            for (int ox = -1; ox <= 1; ox++) for (int oz = -1; oz <= 1; oz++) for (int oy = -1; oy <= 4; oy++) {
                var spread = pos + new Vector3Int(ox, oy, oz);
                if (spread == pos || world.BlockAt(spread) != null) continue;
                int best = 0; foreach (var d in directions) best = Mathf.Max(best, Odds(world.BlockAt(spread + d), false));
                // Integer math. With best 5, difficulty 2 and age 0, the result is (5+40+14)/30 =
                // 1. flameOdds is 100 up to oy 1 and then adds 100 per level, so oy 4 gives 400.
                // Range(0, 100) <= 1 succeeds 2 times in 100.
                var chance = (best + 40 + DifficultyId() * 7) / (age + 30);
                var flameOdds = 100 + (oy > 1 ? (oy - 1) * 100 : 0);
                if (best > 0 && chance > 0 && UnityEngine.Random.Range(0, flameOdds) <= chance) Ignite(spread, Mathf.Min(15, age + UnityEngine.Random.Range(0, 5) / 4));
            }
            Changed(pos);
        }
    }
    /// <summary>
    /// Unrecognized difficulty names count as 2. Each level adds 7 to the spread numerator.
    /// </summary>
    int DifficultyId() { switch (GetComponent<MinecraftPlayerStats>().difficulty.ToString().ToLowerInvariant()) { case "peaceful": return 0; case "easy": return 1; case "hard": return 3; default: return 2; } }
    public void Extinguish(MinecraftPlacedBlock block) {
        if (block == null) return;
        // The schedule entry is dropped first so no pending update runs for the removed cell.
        scheduled.Remove(block.cell);
        MinecraftAudio.PlayAt("block.fire.extinguish", block.transform.position);
        world.RemoveForPriming(block, true);
    }
}
