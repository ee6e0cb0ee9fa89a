/*
 * Runs one workstation session at a time on the player object: an anvil, stonecutter, enchanting
 * table or loom, or a crafting table that only widens the crafting grid. TryInteract picks the
 * kind from the clicked block's id and resets per-kind state. Update closes the inventory when the
 * block changes or the player moves out of reach, and CloseSession then hands the inputs back.
 * Click, swap, quick-move and drop calls edit the shared Inputs array and go through Changed.
 * Changed drops the anvil cache and refreshes the stonecutter, enchanting or loom results, which
 * the result getters also rebuild on demand. Take and EnchantOption charge levels and consume
 * inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

/// <summary>Workstation sessions: crafting table, anvil, stonecutter, enchanting table and loom.</summary>
public sealed class MinecraftWorkstations : MonoBehaviour
{
    /// <summary>
    /// None means no session is open; every other value maps to one block id checked in TryInteract
    /// and Update.
    /// </summary>
    public enum Kind { None, CraftingTable, Anvil, Stonecutter, EnchantingTable, Loom }
    /// <summary>
    /// Sibling components on the same GameObject, fetched lazily by Resolve, so public entry points
    /// call Resolve before using them.
    /// </summary>
    private MinecraftIntegrationManager manager;
    private MinecraftInventory inventory;
    private MinecraftCrafting crafting;
    private MinecraftExperience experience;
    private MinecraftBlockWorld world;
    /// <summary>
    /// Copies of the inputs from the last anvil evaluation; null forces Recompute to evaluate
    /// again.
    /// </summary>
    private MinecraftItemStack[] snapshot;
    /// <summary>
    /// Name and creative flag used for the cached anvil result, compared in Recompute together with
    /// snapshot.
    /// </summary>
    private string previousName;
    private bool previousCreative;
    public Kind Current { get; private set; }
    public bool IsOpen => Current != Kind.None;
    public bool IsAnvil => Current == Kind.Anvil;
    public Vector3Int Cell { get; private set; }
    /// <summary>
    /// Number of usable input slots for the current kind: the loom uses three, the stonecutter one,
    /// and the others two. Click, QuickMoveInput, SwapInput and DropInput treat an index equal to
    /// this value as the result slot.
    /// </summary>
    public int InputCount => IsAnvil ? 2 : IsStonecutter ? 1 : IsEnchanting ? 2 : IsLoom ? 3 : 2;
    /// <summary>
    /// One array shared by every workstation kind; Resolve keeps it at three non-null stacks, so
    /// code can index 0 to 2 without null checks.
    /// </summary>
    public MinecraftItemStack[] Inputs = { new MinecraftItemStack(), new MinecraftItemStack(), new MinecraftItemStack() };
    public string Name { get; private set; } = "";
    /// <summary>
    /// Bumped whenever Name is reset from the first input or the session opens or closes; SetName
    /// changes Name without bumping it.
    /// </summary>
    public int NameRevision { get; private set; }
    public int LastPaidLevels { get; private set; }
    private MinecraftAnvil.Result result = new MinecraftAnvil.Result();
    /// <summary>
    /// Reading this property re-evaluates the anvil whenever the cache in Recompute is stale, so it
    /// can be read freely.
    /// </summary>
    public MinecraftAnvil.Result AnvilResult { get { Recompute(); return result; } }
    /// <summary>
    /// A result is takeable only in an anvil session, with a non-empty output and a positive cost
    /// that the player can pay, or in creative mode.
    /// </summary>
    public bool CanTake => IsAnvil && !AnvilResult.stack.IsEmpty && AnvilResult.cost > 0 &&
                           (manager.isCreative || experience.Level >= AnvilResult.cost);
    /// <summary>
    /// Idempotent setup run from most entry points: fetches missing components and repairs Inputs,
    /// for example a serialized array with fewer than three entries or null elements.
    /// </summary>
    private void Resolve()
    {
        if (manager == null) manager = GetComponent<MinecraftIntegrationManager>();
        if (inventory == null) inventory = GetComponent<MinecraftInventory>();
        if (crafting == null) crafting = GetComponent<MinecraftCrafting>();
        if (experience == null) experience = GetComponent<MinecraftExperience>();
        if (world == null) world = GetComponent<MinecraftBlockWorld>();
        if (Inputs.Length < 3) Array.Resize(ref Inputs, 3);
        for (int i = 0; i < Inputs.Length; i++) if (Inputs[i] == null) Inputs[i] = new MinecraftItemStack();
    }
    /// <summary>
    /// All three damage stages count as an anvil, so a session survives the block being swapped for
    /// a more damaged one.
    /// </summary>
    public static bool IsAnvilId(string id) => id == "minecraft:anvil" ||
        id == "minecraft:chipped_anvil" || id == "minecraft:damaged_anvil";
    public bool TryInteract(MinecraftPlacedBlock block)
    {
        Resolve();
        // Interaction is refused outside Minecraft mode or in spectator mode, so the block's
        // default handling applies.
        if (block == null || manager == null || !manager.isMinecraftMode || manager.isSpectator) return false;
        Kind workstation = block.blockId == "minecraft:crafting_table" ? Kind.CraftingTable :
                           IsAnvilId(block.blockId) ? Kind.Anvil :
                           block.blockId == "minecraft:stonecutter" ? Kind.Stonecutter :
                           block.blockId == "minecraft:enchanting_table" ? Kind.EnchantingTable :
                           block.blockId == "minecraft:loom" ? Kind.Loom : Kind.None;
        if (workstation == Kind.None) return false;
        // Closes any open inventory view before the new kind and cell are stored; the inventory is
        // only opened again after all per-kind state is reset.
        inventory.Close(); Current = workstation; Cell = block.cell;
        crafting.SetGridWidth(workstation == Kind.CraftingTable ? 3 : 2);
        // Clears the rename text, the anvil cache and the stonecutter, enchanting and loom state
        // so nothing leaks from an earlier session, then opens the inventory with the recipe book
        // turned off.
        Name = ""; NameRevision++; snapshot = null; ResetStonecutter(); ResetEnchanting(); ResetLoom(); inventory.Open(); GetComponent<MinecraftInventoryUI>()?.SetRecipeBook(false);
        return true;
    }
    private void Update()
    {
        if (!IsOpen) return;
        Resolve();
        // Leaving Minecraft mode or closing the inventory ends the session, which returns the
        // inputs to the player.
        if (!manager.isMinecraftMode || !inventory.IsOpen) { CloseSession(); return; }
        MinecraftPlacedBlock block = world.BlockAt(Cell);
        // The session is valid only while the cell still holds the matching block; any anvil
        // damage stage is accepted for an anvil.
        bool valid = block != null &&
            (IsAnvil ? IsAnvilId(block.blockId) : block.blockId == (IsStonecutter ? "minecraft:stonecutter" : IsEnchanting ? "minecraft:enchanting_table" : IsLoom ? "minecraft:loom" : "minecraft:crafting_table"));
        var controller = manager.minecraftController;
        // Player position is taken in block units from the controller simulation, or from the
        // transform scaled by 2.5 units per block when there is no controller; eye height defaults
        // to 1.62.
        double size = controller != null ? controller.unitsPerBlock : 2.5;
        var sim = controller != null ? controller.Simulation : null;
        double px = sim != null ? sim.position.x : transform.position.x / size;
        double py = (sim != null ? sim.position.y : transform.position.y / size) +
                    (controller != null ? controller.EyeHeight : 1.62f);
        double pz = sim != null ? sim.position.z : transform.position.z / size;
        // Per-axis distance from the eye to the cell's unit cube, zero when inside it. Example:
        // Cell.x 5 and px 7.3 give max(-2.3, 1.3, 0) = 1.3.
        double dx = Math.Max(Math.Max(Cell.x - px, px - (Cell.x + 1)), 0);
        double dy = Math.Max(Math.Max(Cell.y - py, py - (Cell.y + 1)), 0);
        double dz = Math.Max(Math.Max(Cell.z - pz, pz - (Cell.z + 1)), 0);
        // Squared distance is compared against the squared limit, which is the interaction range
        // plus 4 blocks, so no square root is needed; reaching or passing the limit closes the
        // inventory.
        double maxRange = world.EffectiveInteractionRange + 4;
        if (!valid || dx * dx + dy * dy + dz * dz >= maxRange * maxRange) inventory.Close();
    }
    public void CloseSession()
    {
        if (!IsOpen) return;
        // Current is cleared first, so IsOpen guards against a second call; the crafting grid is
        // closed and put back to width 2.
        Resolve(); Current = Kind.None; crafting.Close(); crafting.SetGridWidth(2);
        for (int i = 0; i < Inputs.Length; i++)
        {
            // Each slot is emptied before its stack goes back to the inventory; whatever Add
            // cannot fit is dropped as a separate clone holding only the remainder.
            MinecraftItemStack moved = Inputs[i]; Inputs[i] = new MinecraftItemStack();
            if (moved.IsEmpty) continue; int remainder = inventory.Add(moved);
            if (remainder > 0) { moved = moved.Clone(); moved.count = remainder; inventory.Drop(moved); }
        }
        // Mirrors the resets in TryInteract so the next session starts clean, including a fresh
        // anvil result.
        Name = ""; NameRevision++; snapshot = null; result = new MinecraftAnvil.Result(); ResetStonecutter(); ResetEnchanting(); ResetLoom();
    }
    public MinecraftItemStack GetSlot(int index)
    {
        Resolve();
        // Slot layout depends on the kind: loom inputs 0 to 2 with the result at 3, stonecutter
        // input 0 with the result at 1, otherwise inputs 0 and 1 with the anvil result at 2. Any
        // other index yields a new empty stack.
        return IsLoom ? index == 3 ? LoomResult : index >= 0 && index < 3 ? Inputs[index] : new() :
               IsStonecutter && index == 1 ? StonecutterResult :
            index == 2 ? AnvilResult.stack : (index >= 0 && index < 2) ? Inputs[index] : new MinecraftItemStack();
    }
    public void SetSlot(int index, MinecraftItemStack stack)
    {
        // Out-of-range indices throw, unlike Click and the other slot handlers, which return
        // silently.
        if (index < 0 || index >= InputCount) throw new ArgumentOutOfRangeException(nameof(index));
        Resolve(); if (!CanPlaceInput(index, stack)) return;
        Inputs[index] = stack == null ? new MinecraftItemStack() : stack.Clone();
        // Stores a clone, then clamps its count to the slot limit. Example: three books set into
        // enchanting slot 0 are stored as one.
        Inputs[index].count = Math.Min(Inputs[index].count, InputLimit(index, Inputs[index]));
        Changed(index == 0);
    }
    public void SetName(string value)
    {
        // Invalid or unchanged names are ignored; a valid name only drops the anvil cache and
        // notifies the inventory.
        string next = MinecraftAnvil.ValidName(value); if (next == null || next == Name) return;
        Name = next; snapshot = null; inventory?.NotifyChanged();
    }
    public void NotifyInputsChanged(bool firstInputChanged = false) => Changed(firstInputChanged);
    private void Changed(bool inputChanged = false)
    {
        // Changing the first input resets the rename text to that item's display name, or to empty
        // when the slot is cleared.
        if (inputChanged) { Name = Inputs[0].IsEmpty ? "" : Inputs[0].DisplayName; NameRevision++; }
        snapshot = null;
        // Each refresh returns early unless its kind is active, so only the open workstation does
        // any work.
        if (IsStonecutter) RefreshStonecutter();
        if (IsEnchanting) RefreshEnchanting(true);
        if (IsLoom) RefreshLoom();
        inventory?.NotifyChanged();
    }
    /// <summary>
    /// Stacks match when both are empty, or when they have equal counts and can stack together.
    /// </summary>
    private static bool Same(MinecraftItemStack a, MinecraftItemStack b) => (a.IsEmpty && b.IsEmpty) ||
        (a.count == b.count && a.CanStackWith(b));
    public void Recompute()
    {
        Resolve(); bool creative = manager != null && manager.isCreative;
        // Cache hit only when both anvil inputs, the name and the creative flag all match the last
        // evaluation; the third input plays no part.
        if (snapshot != null && Name == previousName && creative == previousCreative && Same(Inputs[0], snapshot[0]) && Same(Inputs[1], snapshot[1])) return;
        result = MinecraftAnvil.Evaluate(Inputs[0], Inputs[1], Name, creative);
        // Cloned snapshot, so later in-place count changes on Inputs still register as
        // differences.
        snapshot = Inputs.Select(s => s.Clone()).ToArray(); previousName = Name; previousCreative = creative;
    }
    public void Click(int index, bool right)
    {
        // The result slot index routes to Take; other indices outside the input range are ignored.
        Resolve(); if (index == InputCount) { Take(false); return; } if (index < 0 || index >= InputCount) return;
        MinecraftItemStack slot = Inputs[index], carried = inventory.carried;
        if (carried.IsEmpty)
        {
            if (slot.IsEmpty) return;
            // With an empty hand, a right click takes half rounded up. Example: 5 items give 3 to
            // the cursor and leave 2 in the slot.
            int amount = right ? (slot.count + 1) / 2 : slot.count;
            inventory.carried = slot.Clone(); inventory.carried.count = amount; slot.count -= amount;
        }
        else if (!CanPlaceInput(index, carried)) return;
        else if (slot.IsEmpty || slot.CanStackWith(carried))
        {
            // Moves at most the room left under the slot limit, and only 1 on a right click.
            // Example: limit 64, slot 60, 10 carried on a left click moves min(10, 4) = 4.
            int amount = Math.Min(right ? 1 : carried.count, Math.Max(0, InputLimit(index, carried) - (slot.IsEmpty ? 0 : slot.count)));
            if (slot.IsEmpty) { Inputs[index] = carried.Clone(); Inputs[index].count = 0; }
            Inputs[index].count += amount; carried.count -= amount;
        }
        else if (carried.count <= InputLimit(index, carried)) { Inputs[index] = carried; inventory.carried = slot; }
        // Stacks that dropped to zero are replaced with fresh empty stacks so later checks see a
        // clean empty item.
        if (Inputs[index].IsEmpty) Inputs[index] = new MinecraftItemStack();
        if (inventory.carried.IsEmpty) inventory.carried = new MinecraftItemStack();
        Changed(index == 0);
    }
    public void QuickMoveInput(int index)
    {
        Resolve(); if (index == InputCount) { Take(true); return; }
        if (index < 0 || index >= InputCount || Inputs[index].IsEmpty) return;
        // Moves the input stack into the player inventory in place; the returned remainder becomes
        // its new count.
        MinecraftItemStack stack = Inputs[index]; stack.count = MinecraftCrafting.Insert(inventory.slots, stack, 2, inventory.selected);
        // The slot is cleared only when everything moved, but Changed runs either way, since a
        // partial move also changes the count.
        if (stack.IsEmpty) Inputs[index] = new MinecraftItemStack(); Changed(index == 0);
    }
    public void QuickMovePlayer(int slot)
    {
        Resolve(); if (IsLoom) { QuickMoveLoomPlayer(slot); return; }
        if (IsStonecutter) { QuickMoveStonecutterPlayer(slot); return; }
        if (IsEnchanting) { QuickMoveEnchantingPlayer(slot); return; }
        // Old first input is saved to decide whether Changed should reset the rename text.
        MinecraftItemStack moved = inventory.GetSlot(slot); if (moved.IsEmpty) return; int before = moved.count;
        MinecraftItemStack old = Inputs[0].Clone(); MinecraftItemStack[] grid = IsAnvil ? Inputs : crafting.Grid;
        // First pass merges into matching non-empty cells, either the two anvil inputs or the
        // whole crafting grid, up to each stack's maximum.
        foreach (MinecraftItemStack target in grid.Take(IsAnvil ? 2 : grid.Length))
        {
            if (target.IsEmpty || !target.CanStackWith(moved)) continue; int move = Math.Min(moved.count, target.MaxStack - target.count);
            if (move > 0) { target.count += move; moved.count -= move; }
        }
        // Second pass fills empty cells in order, each capped at one maximum stack.
        for (int i = 0; i < (IsAnvil ? 2 : grid.Length) && !moved.IsEmpty; i++)
            if (grid[i].IsEmpty) { grid[i] = moved.Clone(); grid[i].count = Math.Min(moved.count, moved.MaxStack); moved.count -= grid[i].count; }
        // When nothing reached the crafting grid, the stack moves between the hotbar (0 to 8) and
        // the main inventory (9 to 35), merging first and then filling empty slots. Anvil sessions
        // skip this.
        if (moved.count == before && !IsAnvil)
        {
            IEnumerable<int> main = slot < 9 ? Enumerable.Range(9, 27) : Enumerable.Range(0, 9);
            foreach (int i in main)
                if (!inventory.slots[i].IsEmpty && inventory.slots[i].CanStackWith(moved))
                {
                    int amount = Math.Min(moved.count, Math.Max(0, moved.MaxStack - inventory.slots[i].count));
                    inventory.slots[i].count += amount; moved.count -= amount;
                }
            foreach (int i in main) if (!moved.IsEmpty && inventory.slots[i].IsEmpty) { inventory.slots[i] = moved.Clone(); inventory.slots[i].count = Math.Min(moved.count, moved.MaxStack); moved.count -= inventory.slots[i].count; }
        }
        if (moved.IsEmpty) inventory.slots[slot] = new MinecraftItemStack();
        // An anvil session refreshes through Changed; a crafting table recomputes the crafting
        // output instead.
        if (IsAnvil) Changed(!Same(old, Inputs[0])); else { crafting.Recompute(); inventory.NotifyChanged(); }
    }
    public void SwapInput(int index, int slot)
    {
        Resolve(); if (index == InputCount) { TakeToSlot(slot); return; }
        // Player slots 0 to 40 are accepted.
        if (index < 0 || index >= InputCount || slot < 0 || slot >= 41) return;
        // Both the enchanting table and the loom use the limit-aware swap, so an oversized stack
        // is split rather than swapped whole.
        if (IsEnchanting || IsLoom) { SwapEnchantingInput(index, slot); return; }
        // Plain exchange between the input and the player slot, with no placement or count checks.
        MinecraftItemStack old = Inputs[index]; Inputs[index] = inventory.GetSlot(slot); inventory.SetSlotFromCommand(slot, old); Changed(index == 0);
    }
    public void DropInput(int index, bool all)
    {
        // Dropping from the result slot works only with an empty hand, through Take with
        // destination -2.
        if (index == InputCount) { if (inventory.carried.IsEmpty) Take(false, -2); return; }
        if (index < 0 || index >= InputCount || Inputs[index].IsEmpty) return; MinecraftItemStack moved = Inputs[index].Clone();
        // Drops one item or the whole stack as a clone and reduces the input by the same amount.
        moved.count = all ? moved.count : 1; Inputs[index].count -= moved.count; inventory.Drop(moved); Changed(index == 0);
    }
    public bool TakeToSlot(int slot)
    {
        // Result shortcuts may target only hotbar slots 0 to 8 or slot 40, and only when that slot
        // is empty.
        Resolve(); return (slot == 40 || (slot >= 0 && slot < 9)) && inventory.GetSlot(slot).IsEmpty && Take(false, slot);
    }
    /// <summary>
    /// Destination -1 means the cursor or a quick move, -2 means drop into the world, and 0 or more
    /// means a player slot. The loom and stonecutter have their own take logic.
    /// </summary>
    public bool Take(bool quickMove = false, int destination = -1)
    {
        Resolve(); if (IsLoom) return TakeLoom(quickMove, destination);
        if (IsStonecutter) return TakeStonecutter(quickMove, destination);
        // LastPaidLevels is cleared first, so a failed take reports zero levels paid.
        LastPaidLevels = 0; if (!CanTake) return false;
        MinecraftItemStack moved = AnvilResult.stack.Clone(); MinecraftAnvil.Result used = AnvilResult;
        // Placement is tried on cloned slots and a cloned cursor stack, so any failure returns
        // before the inventory, levels or inputs change.
        MinecraftItemStack[] simulated = inventory.slots.Select(s => s.Clone()).ToArray();
        MinecraftItemStack carried = inventory.carried.Clone(); MinecraftItemStack dropped = null;
        if (destination >= 0) { if (!simulated[destination].IsEmpty) return false; simulated[destination] = moved.Clone(); }
        else if (destination == -2) dropped = moved.Clone();
        else if (quickMove) { int remainder = MinecraftCrafting.Insert(simulated, moved, 1, inventory.selected); if (remainder == moved.count) return false; if (remainder > 0) { dropped = moved.Clone(); dropped.count = remainder; } }
        else
        {
            // The cursor must take the whole result: a different item, or too little room up to
            // its maximum stack, rejects the take.
            if (!carried.IsEmpty && (!carried.CanStackWith(moved) || carried.MaxStack - carried.count < moved.count))
                return false;
            if (carried.IsEmpty)
                carried = moved.Clone();
            else
                carried.count += moved.count;
        }
        // Levels are charged only outside creative, and only after placement is known to succeed.
        if (!manager.isCreative) { experience.AddLevels(-used.cost); LastPaidLevels = used.cost; }
        Inputs[0] = new MinecraftItemStack();
        // A repair removes only the counted repair items from the second input; a pure rename
        // keeps it; any other combination uses it up.
        if (used.repairItemCount > 0) { Inputs[1].count -= used.repairItemCount; if (Inputs[1].IsEmpty) Inputs[1] = new MinecraftItemStack(); }
        else if (!used.onlyRenaming) Inputs[1] = new MinecraftItemStack();
        // Commits the simulated slots and cursor, then runs Changed with the first input flagged
        // so the name resets and the cache clears.
        inventory.slots = simulated; inventory.carried = carried; Changed(true);
        if (dropped != null) inventory.Drop(dropped);
        CompleteAnvilUse(UnityEngine.Random.value);
        return true;
    }
    /// <summary>
    /// The roll comes in as a parameter, so callers decide the random value; Take passes a uniform
    /// value in [0, 1).
    /// </summary>
    public void CompleteAnvilUse(float roll)
    {
        Resolve();
        MinecraftPlacedBlock block = world != null ? world.BlockAt(Cell) : null;
        if (block == null || !IsAnvilId(block.blockId)) return;
        string sound = "block.anvil.use";
        // Outside creative, a roll below 0.12 damages the anvil by one stage: anvil to chipped,
        // chipped to damaged, damaged destroyed.
        if (!manager.isCreative && roll < 0.12f)
        {
            string next = block.blockId == "minecraft:anvil" ? "minecraft:chipped_anvil" :
                          block.blockId == "minecraft:chipped_anvil" ? "minecraft:damaged_anvil" : null;
            // The block state is copied before removal so the replacement anvil can be placed with
            // the same state.
            var state = new Dictionary<string, string>(block.state);
            world.RemoveForPriming(block, true, true);
            if (next != null) world.PlaceFromFalling(Cell, next, state);
            else sound = "block.anvil.destroy";
        }
        MinecraftAudio.PlayAt(sound, MinecraftBlockWorld.CellOrigin(Cell), 1f, 1f);
    }
    // ---------- Enchanting table ----------
    [SerializeField] private int enchantmentSeed;
    /// <summary>
    /// Marks whether the seed has been created; both fields are serialized so the seed survives
    /// with the component.
    /// </summary>
    [SerializeField] private bool enchantmentSeedInitialized;
    /// <summary>
    /// Copy of the first input used for the current offers; null forces the next refresh to
    /// rebuild.
    /// </summary>
    private MinecraftItemStack enchantingInput;
    /// <summary>
    /// Always three offers, indexed 0 to 2, matching the option indices accepted by
    /// CanEnchantOption.
    /// </summary>
    private MinecraftEnchanting.Offer[] enchantingOffers = { new MinecraftEnchanting.Offer(), new MinecraftEnchanting.Offer(), new MinecraftEnchanting.Offer() };
    public bool IsEnchanting => Current == Kind.EnchantingTable;
    public int EnchantmentSeed => enchantmentSeed;
    public int BookshelfCount { get; private set; }
    public int EnchantingRevision { get; private set; }
    /// <summary>
    /// Reading the offers rebuilds them only when the first input has changed since the last build.
    /// </summary>
    public MinecraftEnchanting.Offer[] EnchantingOffers { get { RefreshEnchanting(false); return enchantingOffers; } }
    private void ResetEnchanting()
    {
        enchantingInput = null; if (IsEnchanting) RefreshEnchanting();
    }
    private void RefreshEnchanting(bool force = false)
    {
        if (!IsEnchanting) return; Resolve();
        // Seed is created lazily from the current UTC ticks combined with the instance id.
        if (!enchantmentSeedInitialized) { enchantmentSeed = unchecked((int)DateTime.UtcNow.Ticks) ^ GetInstanceID(); enchantmentSeedInitialized = true; }
        // Unless forced, offers are rebuilt only when the first input differs from the cached
        // copy; callers pass force to pick up a new seed or new surroundings.
        if (!force && enchantingInput != null && Same(Inputs[0], enchantingInput)) return;
        // Non-enchantable items skip the bookshelf scan and count zero.
        enchantingInput = Inputs[0].Clone(); BookshelfCount = MinecraftEnchanting.CanEnchant(Inputs[0]) ? CountBookshelves() : 0;
        enchantingOffers = MinecraftEnchanting.Offers(Inputs[0], BookshelfCount, enchantmentSeed); EnchantingRevision++;
    }
    private int CountBookshelves()
    {
        // Block lookups run inside a command batch; the finally block ends it even if a lookup
        // throws.
        if (world == null) return 0; int shelves = 0; world.BeginCommandBatch(true);
        try
        {
            // Scans a 5 by 5 ring two blocks out on the table's level and one above, which is 16
            // positions per layer and 32 in all.
            for (int y = 0; y <= 1; y++) for (int z = -2; z <= 2; z++) for (int x = -2; x <= 2; x++)
            {
                // Skips the inner 3 by 3 so only the outer ring is checked.
                if (Math.Abs(x) != 2 && Math.Abs(z) != 2) continue;
                if (!MinecraftEnchanting.ProvidesPower(world.CommandBlockAt(Cell + new Vector3Int(x, y, z)).id)) continue;
                // The block halfway between is found by integer division. Example: shelf offset
                // (2, 0, 1) checks (1, 0, 0); it must transmit power or the shelf is not counted.
                if (MinecraftEnchanting.TransmitsPower(world.CommandBlockAt(Cell + new Vector3Int(x / 2, y, z / 2)).id)) shelves++;
            }
        }
        finally { world.EndCommandBatch(false); }
        return shelves;
    }
    /// <summary>
    /// Only loom and enchanting slots are restricted: loom slots follow CanPlaceLoom, and
    /// enchanting slot 1 accepts only lapis lazuli. Empty or null stacks always pass those checks.
    /// </summary>
    public bool CanPlaceInput(int index, MinecraftItemStack stack) => index >= 0 && index < InputCount &&
        (!IsLoom || CanPlaceLoom(index, stack)) &&
        (!IsEnchanting || index == 0 || stack == null || stack.IsEmpty || stack.id == "minecraft:lapis_lazuli");
    /// <summary>
    /// Enchanting slot 0 holds a single item; every other slot allows the item's maximum stack.
    /// </summary>
    public int InputLimit(int index, MinecraftItemStack stack) => IsEnchanting && index == 0 ? 1 : stack.MaxStack;
    public bool CanEnchantOption(int index)
    {
        RefreshEnchanting(); if (!IsEnchanting || index < 0 || index > 2) return false;
        MinecraftEnchanting.Offer offer = enchantingOffers[index];
        // Outside creative, an option needs levels at least equal to both its cost and its option
        // number, plus that many lapis. Example: option index 2 needs level 3 and 3 lapis.
        return offer.cost > 0 && offer.enchantments.Count > 0 && !Inputs[0].IsEmpty &&
               (manager.isCreative || (experience.Level >= offer.cost && experience.Level >= index + 1 &&
               Inputs[1].id == "minecraft:lapis_lazuli" && Inputs[1].count >= index + 1));
    }
    public bool EnchantOption(int index)
    {
        Resolve(); if (!CanEnchantOption(index)) return false;
        MinecraftEnchanting.Offer offer = enchantingOffers[index]; MinecraftItemStack target = Inputs[0]; int lapis = index + 1;
        // Outside creative, the levels deducted and the lapis consumed both equal the option
        // number (index plus one), not the offer cost.
        LastPaidLevels = 0; if (!manager.isCreative) { experience.AddLevels(-lapis); LastPaidLevels = lapis; }
        if (!manager.isCreative) { Inputs[1].count -= lapis; if (Inputs[1].IsEmpty) Inputs[1] = new MinecraftItemStack(); }
        if (target.id == "minecraft:book")
        {
            target.id = "minecraft:enchanted_book";
            // A plain book becomes an enchanted book and stores the offer as a stored-enchantments
            // component text of the form {"key":level,...}.
            target.components["minecraft:stored_enchantments"] = "{" + string.Join(",", offer.enchantments.Select(p => "\"" + p.Key + "\":" + p.Value)) + "}";
        }
        else foreach (var pair in offer.enchantments) target.enchantments[pair.Key] = pair.Value;
        // An existing enchantments component is rewritten from the enchantments map so both stay
        // in step.
        if (target.components.ContainsKey("minecraft:enchantments")) target.components["minecraft:enchantments"] = "{" + string.Join(",", target.enchantments.Select(p => "\"" + p.Key + "\":" + p.Value)) + "}";
        // Reseeds from the old seed and the current time, then forces a rebuild so the next offers
        // differ.
        enchantmentSeed = new MinecraftEnchanting.JavaRandom(enchantmentSeed ^ unchecked((int)DateTime.UtcNow.Ticks)).NextInt();
        RefreshEnchanting(true); inventory.NotifyChanged(); MinecraftAudio.PlayAt("block.enchantment_table.use", MinecraftBlockWorld.CellOrigin(Cell), 1, 0.9f + UnityEngine.Random.value * 0.1f);
        return true;
    }
    private void QuickMoveEnchantingPlayer(int slot)
    {
        MinecraftItemStack moved = inventory.GetSlot(slot); if (moved.IsEmpty) return; int target = moved.id == "minecraft:lapis_lazuli" ? 1 : 0;
        // Because && binds tighter than ||, this returns when slot 0 is already occupied, or when
        // the target holds a stack that cannot merge.
        MinecraftItemStack stack = Inputs[target]; if (target == 0 && !stack.IsEmpty || !stack.IsEmpty && !stack.CanStackWith(moved)) return;
        // Moves only what fits under the slot limit. Example: lapis 60 in slot 1 and 10 moved
        // gives 4.
        int amount = Math.Min(moved.count, InputLimit(target, moved) - (stack.IsEmpty ? 0 : stack.count));
        if (amount <= 0) return; if (stack.IsEmpty) { Inputs[target] = moved.Clone(); Inputs[target].count = amount; } else stack.count += amount;
        moved.count -= amount; if (moved.IsEmpty) inventory.SetSlotFromCommand(slot, new MinecraftItemStack()); Changed(target == 0);
    }
    /// <summary>
    /// When the incoming stack exceeds the slot limit, only the limit moves in; the old input goes
    /// back through Add and any overflow is dropped. Otherwise the two stacks simply swap. Example:
    /// three books into slot 0 move one book and reduce the incoming count to two.
    /// </summary>
    private void SwapEnchantingInput(int index, int slot) { MinecraftItemStack incoming = inventory.GetSlot(slot); if (!CanPlaceInput(index, incoming)) return; MinecraftItemStack old = Inputs[index]; if (!incoming.IsEmpty && incoming.count > InputLimit(index, incoming)) { Inputs[index] = incoming.Clone(); Inputs[index].count = InputLimit(index, incoming); incoming.count -= Inputs[index].count; if (!old.IsEmpty) { int remainder = inventory.Add(old); if (remainder > 0) { old = old.Clone(); old.count = remainder; inventory.Drop(old); } } } else { Inputs[index] = incoming; inventory.SetSlotFromCommand(slot, old); } Changed(index == 0); }

    // ---------- Loom ----------
    [Serializable] private sealed class LoomPatternItem { public string item; public string[] patterns; }
    /// <summary>
    /// Pattern catalog shape read by JsonUtility: the basic patterns plus the patterns each pattern
    /// item unlocks.
    /// </summary>
    [Serializable] private sealed class LoomCatalog { public string[] basic; public LoomPatternItem[] items; }
    private static LoomCatalog loomCatalog;
    /// <summary>
    /// Loaded once from the loom resource text and cached statically for every instance.
    /// </summary>
    private static LoomCatalog LoomData => loomCatalog ?? (loomCatalog = JsonUtility.FromJson<LoomCatalog>(Resources.Load<TextAsset>("MinecraftBanners/loom").text));
    /// <summary>
    /// Text key of the three inputs used for the current loom state; null forces a rebuild.
    /// </summary>
    private string loomKey;
    public bool IsLoom => Current == Kind.Loom;
    public int LoomRevision { get; private set; }
    public int LoomSelection { get; private set; } = -1;
    private string[] loomPatterns = Array.Empty<string>();
    public IReadOnlyList<string> LoomPatterns { get { RefreshLoom(); return loomPatterns; } }
    private MinecraftItemStack loomResult = new MinecraftItemStack();
    public MinecraftItemStack LoomResult { get { RefreshLoom(); return loomResult; } }
    /// <summary>
    /// A banner that already has six or more pattern layers cannot take another.
    /// </summary>
    public bool LoomAtLimit => !Inputs[0].IsEmpty && MinecraftBanner.ParsePatterns(MinecraftBanner.PatternKey(Inputs[0].components)).Count >= 6;
    /// <summary>
    /// Tick of the last take sound, so repeated takes in one tick play it once.
    /// </summary>
    private long lastLoomSound = -1;
    private static string Dye(MinecraftItemStack stack)
    {
        if (stack == null || stack.IsEmpty) return null;
        // A dye component wins; otherwise an id ending in _dye is cut down to its color. Example:
        // minecraft:red_dye drops the 10-character prefix and 4-character suffix, giving red.
        if (stack.components.TryGetValue("minecraft:dye", out string c)) return MinecraftBanner.ParseColor(c);
        return stack.id.EndsWith("_dye", StringComparison.Ordinal) ? stack.id.Substring(10, stack.id.Length - 14) : null;
    }
    private static string[] Patterns(MinecraftItemStack stack)
    {
        // An empty pattern slot offers the basic patterns from the catalog.
        if (stack == null || stack.IsEmpty) return LoomData.basic;
        if (stack.components.TryGetValue("minecraft:provides_banner_patterns", out string tag))
        {
            tag = MinecraftCommandReader.Unquote(tag);
            // A pattern-item tag maps to a catalog item. Example: #minecraft:pattern_item/flower,
            // with its 24-character prefix removed, gives minecraft:flower_banner_pattern.
            if (tag.StartsWith("#minecraft:pattern_item/", StringComparison.Ordinal))
            {
                string pattern = "minecraft:" + tag.Substring(24) + "_banner_pattern";
                return LoomData.items.FirstOrDefault(p => p.item == pattern)?.patterns ?? Array.Empty<string>();
            }
        }
        // Without the component, the item id itself is looked up; unknown items offer no patterns.
        return LoomData.items.FirstOrDefault(p => p.item == stack.id)?.patterns ?? Array.Empty<string>();
    }
    /// <summary>
    /// Slot 0 takes banners, slot 1 dyes, and slot 2 items that unlock at least one pattern; empty
    /// stacks are always allowed.
    /// </summary>
    public static bool CanPlaceLoom(int index, MinecraftItemStack stack) => stack == null || stack.IsEmpty ||
        (index == 0 && MinecraftBanner.IsBanner(stack.id)) || (index == 1 && Dye(stack) != null) || (index == 2 && Patterns(stack).Length > 0);
    private void ResetLoom() { loomKey = null; LoomSelection = -1; loomPatterns = Array.Empty<string>(); loomResult = new MinecraftItemStack(); LoomRevision++; }
    private void RefreshLoom()
    {
        // The key joins id, count and key-sorted components of all three inputs, so any change in
        // count or components triggers a rebuild.
        if (!IsLoom) return; Resolve(); string key = string.Join("|", Inputs.Select(s => s.id + ":" + s.count + ":" + string.Join(";", s.components.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value))));
        // Remembers the selected pattern name so the choice survives when the list is rebuilt.
        if (key == loomKey) return; loomKey = key; string old = LoomSelection >= 0 && LoomSelection < loomPatterns.Length ? loomPatterns[LoomSelection] : null;
        // Patterns are listed only when a banner and a dye are both present.
        loomPatterns = CanPlaceLoom(0, Inputs[0]) && !Inputs[0].IsEmpty && Dye(Inputs[1]) != null ? Patterns(Inputs[2]) : Array.Empty<string>();
        // A single pattern is chosen automatically; otherwise the old pattern is found again by
        // name, giving -1 when it is gone. A banner at the limit clears the choice.
        LoomSelection = loomPatterns.Length == 1 ? 0 : Array.IndexOf(loomPatterns, old); if (LoomAtLimit) LoomSelection = -1;
        BuildLoomResult(); LoomRevision++;
    }
    private void BuildLoomResult()
    {
        // No result without a valid selection, a banner, a dye and room for another layer.
        loomResult = new MinecraftItemStack(); if (LoomSelection < 0 || LoomSelection >= loomPatterns.Length || Inputs[0].IsEmpty || Dye(Inputs[1]) == null || LoomAtLimit) return;
        // Result is one copy of the banner with its existing layers parsed, then the new layer
        // appended at the end.
        loomResult = Inputs[0].Clone(); loomResult.count = 1; var layers = MinecraftBanner.ParsePatterns(MinecraftBanner.PatternKey(loomResult.components));
        layers.Add(new MinecraftBanner.Layer { pattern = loomPatterns[LoomSelection], color = Dye(Inputs[1]) });
        // Layers are written back as a list text of the form [{pattern:"...",color:"..."},...].
        loomResult.components["minecraft:banner_patterns"] = "[" + string.Join(",", layers.Select(p => "{pattern:\"" + p.pattern + "\",color:\"" + p.color + "\"}")) + "]";
    }
    public bool SelectLoomPattern(int index)
    {
        // Fails without changing anything when the banner is at the limit or the index is outside
        // the list.
        RefreshLoom(); if (!IsLoom || LoomAtLimit || index < 0 || index >= loomPatterns.Length) return false;
        LoomSelection = index; BuildLoomResult(); inventory.NotifyChanged();
        MinecraftAudio.PlayAt("ui.loom.select_pattern", MinecraftBlockWorld.CellOrigin(Cell)); return true;
    }
    private bool TakeLoom(bool quickMove, int destination)
    {
        bool any = false;
        do
        {
            // LoomResult is rebuilt on each pass, so the loop stops once the banner or the dye
            // runs out.
            MinecraftItemStack result = LoomResult; if (result.IsEmpty) break; MinecraftItemStack dropped = null;
            if (destination >= 0) { if (!inventory.GetSlot(destination).IsEmpty) break; inventory.SetSlot(destination, result.Clone()); }
            else if (destination == -2) dropped = result.Clone();
            else if (quickMove) { if (MinecraftCrafting.Insert(inventory.slots, result, 1, inventory.selected) > 0) break; }
            else { MinecraftItemStack carried = inventory.carried; if (!carried.IsEmpty && (!carried.CanStackWith(result) || carried.count >= carried.MaxStack)) break;
                if (carried.IsEmpty) inventory.carried = result.Clone(); else carried.count++; }
            // Each result uses one banner and one dye; the pattern item in slot 2 is kept.
            for (int i = 0; i < 2; i++) { Inputs[i].count--; if (Inputs[i].IsEmpty) Inputs[i] = new MinecraftItemStack(); }
            any = true;
            // The world tick is used when a controller exists, otherwise the frame count.
            long tick = manager.minecraftController != null ? manager.minecraftController.WorldTickCount : Time.frameCount;
            if (lastLoomSound != tick)
            {
                lastLoomSound = tick;
                MinecraftAudio.PlayAt("ui.loom.take_result", MinecraftBlockWorld.CellOrigin(Cell));
            }
            Changed(); if (dropped != null) inventory.Drop(dropped);
        } while (destination == -1 && quickMove);
        return any;
    }
    private void QuickMoveLoomPlayer(int slot)
    {
        MinecraftItemStack moved = inventory.GetSlot(slot); if (moved.IsEmpty) return;
        // The first loom slot that accepts the item is chosen; items none of them accept move
        // between the hotbar and the main inventory.
        int target = CanPlaceLoom(0, moved) ? 0 : CanPlaceLoom(1, moved) ? 1 : CanPlaceLoom(2, moved) ? 2 : -1;
        if (target >= 0)
        {
            MinecraftItemStack stack = Inputs[target]; if (!stack.IsEmpty && !stack.CanStackWith(moved)) return;
            // Input slots are capped at the item's maximum stack; a full slot leaves everything in
            // place.
            int amount = Math.Min(moved.count, moved.MaxStack - (stack.IsEmpty ? 0 : stack.count)); if (amount == 0) return;
            if (stack.IsEmpty) { Inputs[target] = moved.Clone(); Inputs[target].count = 0; }
            Inputs[target].count += amount; moved.count -= amount;
        }
        else
        {
            // Hotbar slots 0 to 8 send to main slots 9 to 35, and main slots send to the hotbar.
            IEnumerable<int> main = slot < 9 ? Enumerable.Range(9, 27) : Enumerable.Range(0, 9);
            foreach (int i in main) if (!inventory.slots[i].IsEmpty && inventory.slots[i].CanStackWith(moved)) { int amount = Math.Min(moved.count, Math.Max(0, moved.MaxStack - inventory.slots[i].count)); inventory.slots[i].count += amount; moved.count -= amount; }
            foreach (int i in main) if (!moved.IsEmpty && inventory.slots[i].IsEmpty) { inventory.slots[i] = moved.Clone(); inventory.slots[i].count = Math.Min(moved.count, moved.MaxStack); moved.count -= inventory.slots[i].count; }
        }
        if (moved.IsEmpty)
            inventory.slots[slot] = new MinecraftItemStack();
        Changed();
    }

    // ---------- Stonecutter ----------
    private string stonecutterInput;
    public bool IsStonecutter => Current == Kind.Stonecutter;
    public int StonecutterSelection { get; private set; } = -1;
    public int StonecutterRevision { get; private set; }

    private int lastStonecutterSound = -1;

    private IReadOnlyList<MinecraftStonecutterData.Recipe> stonecutterRecipes = Array.Empty<MinecraftStonecutterData.Recipe>();
    public IReadOnlyList<MinecraftStonecutterData.Recipe> StonecutterRecipes { get { RefreshStonecutter(); return stonecutterRecipes; } }
    /// <summary>
    /// Empty unless a recipe is selected and the input is present; the selected recipe's output is
    /// returned as it is, not cloned.
    /// </summary>
    public MinecraftItemStack StonecutterResult { get { RefreshStonecutter(); return StonecutterSelection < 0 || StonecutterSelection >= stonecutterRecipes.Count || Inputs[0].IsEmpty ? new MinecraftItemStack() : stonecutterRecipes[StonecutterSelection].Output; } }
    private void RefreshStonecutter()
    {
        Resolve();
        // Only the input id is tracked, so count changes keep the recipe list and the selection.
        string key = Inputs[0].IsEmpty ? null : Inputs[0].id;
        if (key == stonecutterInput) return;
        stonecutterInput = key;
        stonecutterRecipes = MinecraftStonecutterData.ForInput(Inputs[0]);
        // A new input clears the selection, so a result needs a fresh choice.
        StonecutterSelection = -1;
        StonecutterRevision++;
    }
    private void ResetStonecutter()
    {
        stonecutterInput = null;
        stonecutterRecipes = Array.Empty<MinecraftStonecutterData.Recipe>();
        StonecutterSelection = -1;
        StonecutterRevision++;
    }
    public bool SelectStonecutterRecipe(int index)
    {
        RefreshStonecutter();
        // Selecting the recipe already chosen returns false and plays no sound.
        if (!IsStonecutter || index < 0 || index >= stonecutterRecipes.Count || index == StonecutterSelection) return false;
        StonecutterSelection = index;
        inventory.NotifyChanged();
        MinecraftAudio.PlayAt("ui.stonecutter.select_recipe", MinecraftBlockWorld.CellOrigin(Cell));
        return true;
    }
    private bool TakeStonecutter(bool quickMove = false, int destination = -1)
    {
        Resolve(); bool taken = false;
        while (true)
        {
            // The loop stops when the session kind changes or the result becomes empty.
            MinecraftItemStack moved = StonecutterResult; if (!IsStonecutter || moved.IsEmpty) break; MinecraftItemStack dropped = null;
            if (destination >= 0) { if (!inventory.GetSlot(destination).IsEmpty) break; inventory.SetSlot(destination, moved.Clone()); }
            else if (destination == -2) dropped = moved.Clone();
            else if (quickMove) { int remainder = MinecraftCrafting.Insert(inventory.slots, moved, 1, inventory.selected); if (remainder == moved.count) break; if (remainder > 0) { dropped = moved.Clone(); dropped.count = remainder; } }
            else
            {
                MinecraftItemStack carried = inventory.carried;
                if (!carried.IsEmpty && (!carried.CanStackWith(moved) || carried.MaxStack - carried.count < moved.count)) break;
                if (carried.IsEmpty) inventory.carried = moved.Clone(); else carried.count += moved.count;
            }
            // Each take consumes exactly one input item, whatever the output count.
            Inputs[0].count--; if (Inputs[0].IsEmpty) Inputs[0] = new MinecraftItemStack(); taken = true;
            // The simulation tick gives one take sound per tick; the frame count is used without a
            // simulation.
            int tick = manager.minecraftController?.Simulation != null ? manager.minecraftController.Simulation.ticks : Time.frameCount;
            if (lastStonecutterSound != tick)
            {
                lastStonecutterSound = tick;
                MinecraftAudio.PlayAt("ui.stonecutter.take_result", MinecraftBlockWorld.CellOrigin(Cell));
            }
            if (dropped != null) inventory.Drop(dropped);
            // Only a quick move to the inventory with no leftover repeats; any other destination,
            // or a drop, ends after one take.
            RefreshStonecutter(); inventory.NotifyChanged(); if (!quickMove || destination != -1 || dropped != null) break;
        }
        return taken;
    }
    private void QuickMoveStonecutterPlayer(int slot)
    {
        MinecraftItemStack moved = inventory.GetSlot(slot); if (moved.IsEmpty) return;
        // Items with at least one stonecutter recipe go to the input slot; when that slot is empty
        // the whole stack moves without a cap.
        if (MinecraftStonecutterData.ForInput(moved).Count > 0)
        {
            if (Inputs[0].IsEmpty) { Inputs[0] = moved.Clone(); inventory.slots[slot] = new MinecraftItemStack(); }
            else if (Inputs[0].CanStackWith(moved)) { int amount = Math.Min(moved.count, Inputs[0].MaxStack - Inputs[0].count); Inputs[0].count += amount; moved.count -= amount; if (moved.IsEmpty) inventory.slots[slot] = new MinecraftItemStack(); }
        }
        else
        {
            // Other items move between the hotbar and the main inventory, merging first and then
            // filling empty slots.
            IEnumerable<int> main = slot < 9 ? Enumerable.Range(9, 27) : Enumerable.Range(0, 9);
            foreach (int i in main) if (!inventory.slots[i].IsEmpty && inventory.slots[i].CanStackWith(moved)) { int amount = Math.Min(moved.count, Math.Max(0, moved.MaxStack - inventory.slots[i].count)); inventory.slots[i].count += amount; moved.count -= amount; }
            foreach (int i in main) if (!moved.IsEmpty && inventory.slots[i].IsEmpty) { inventory.slots[i] = moved.Clone(); inventory.slots[i].count = Math.Min(moved.count, moved.MaxStack); moved.count -= inventory.slots[i].count; }
            if (moved.IsEmpty)
                inventory.slots[slot] = new MinecraftItemStack();
        }
        // Refreshes the recipe list, which only rebuilds when the input id changed, then notifies
        // the inventory.
        RefreshStonecutter(); inventory.NotifyChanged();
    }
}
