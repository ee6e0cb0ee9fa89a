/*
 * Runs the trading and mount-equipment screen for villagers, wandering traders, rideable animals
 * and other mobs with carpet and chest storage, and builds randomized trader offers and flower
 * stew effects from a JSON catalog loaded once from Resources. Open binds an actor and opens the
 * shared MinecraftInventory. Update and CloseSession end the session when that inventory closes,
 * the actor becomes unavailable or it is more than 20 units away, and any items left in the two
 * payment stacks go back to the player. On each GUI event DrawGUI draws every slot, records the
 * one under the mouse and passes it to HandleInput, which turns clicks, drags and keys into slot
 * operations. Those operations read and write through SlotItem, MayPlace and SetMenuSlot, and a
 * trade completes in TakeResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class MinecraftPassiveMobMenu : MonoBehaviour
{
    /// <summary>
    /// Parsed catalog shared by every menu instance. It stays null until the first Load call, and
    /// CreateTraderOffers and FlowerStew both call Load before reading it.
    /// </summary>
    private static Catalog data;
    /// <summary>
    /// Menu slot numbering used throughout: 0-40 are player inventory slots (0-8 hotbar, 9-35 main,
    /// 40 is the swap-offhand target), 41 and 42 are payments, 43 is the trade result, 44 holds
    /// carpet or armor, storage starts at 45, and 60 is the saddle.
    /// </summary>
    private const int PaymentA = 41;
    private const int PaymentB = 42;
    private const int Result = 43;
    private const int Carpet = 44;
    private const int Storage = 45;
    private const int Saddle = 60;
    /// <summary>
    /// Loads lazily and only once. If the asset is missing, both arrays are empty rather than null,
    /// so later loops simply see no groups and no flowers.
    /// </summary>
    private static void Load()
    {
        if (data != null) return;
        TextAsset asset = Resources.Load<TextAsset>("MinecraftPassiveMobs/catalog");
        data = asset ? JsonUtility.FromJson<Catalog>(asset.text) : new Catalog { groups = Array.Empty<Group>(), flowers = Array.Empty<Flower>() };
    }
    [Serializable] public sealed class ComponentValue { public string key, value; }
    [Serializable] public sealed class StackData { public string id; public int count = 1; public ComponentValue[] components; }
    [Serializable] public sealed class TradeData { public string id; public StackData want, wantB, give; public int maxUses, enchantMin, enchantMax; }
    [Serializable] public sealed class Group { public string name; public int count; public TradeData[] entries; }
    [Serializable] public sealed class Flower { public string id, effects; }
    [Serializable] private sealed class Catalog { public Group[] groups; public Flower[] flowers; }
    /// <summary>
    /// One trade in an actor's list. uses counts completed trades against maxUses, and costB
    /// defaults to an empty stack so single-item trades need no null checks.
    /// </summary>
    public sealed class Offer
    {
        public MinecraftItemStack cost, result;
        public int uses, maxUses, baseCost, xp, demand, specialPriceDiff, loadedSpecialPrice;
        public float priceMultiplier;
        public string sourceId;
        public MinecraftItemStack costB = new MinecraftItemStack();
        public bool rewardExp = true;
    }
    /// <summary>
    /// Converts catalog stack data into a live stack, copying each key/value pair into the stack's
    /// components. Missing data gives an empty stack, which Matches treats as "no item required".
    /// </summary>
    private static MinecraftItemStack Stack(StackData source)
    {
        if (source == null) return new MinecraftItemStack();
        var result = new MinecraftItemStack(source.id, source.count);
        foreach (var component in source.components ?? Array.Empty<ComponentValue>()) result.components[component.key] = component.value;
        return result;
    }
    /// <summary>
    /// Builds a fresh offer list for each call. Each catalog group contributes up to group.count
    /// distinct entries drawn at random without replacement, in group order.
    /// </summary>
    public static List<Offer> CreateTraderOffers()
    {
        Load();
        var result = new List<Offer>();
        foreach (var group in data.groups)
        {
            // Works on a copy so that removing drawn entries does not change the catalog. This
            // also stops the same entry from being chosen twice within a group.
            var possible = new List<TradeData>(group.entries);
            // The loop stops early when the group has fewer entries than group.count. For example,
            // count 3 with 2 entries yields 2 offers.
            for (int rolled = 0; rolled < group.count && possible.Count > 0; rolled++)
            {
                int selected = UnityEngine.Random.Range(0, possible.Count);
                var entry = possible[selected];
                possible.RemoveAt(selected);
                var offer = new Offer { cost = Stack(entry.want), costB = Stack(entry.wantB), result = Stack(entry.give), maxUses = entry.maxUses };
                if (entry.enchantMin > 0)
                {
                    // Range on ints excludes its upper bound, so the +1 makes enchantMax
                    // inclusive. For example, min 5 and max 19 rolls 5 through 19.
                    int level = UnityEngine.Random.Range(entry.enchantMin, entry.enchantMax + 1);
                    foreach (var enchantment in MinecraftEnchanting.EnchantAtLevel(offer.result, level, UnityEngine.Random.Range(0, int.MaxValue)))
                        offer.result.enchantments[enchantment.Key] = enchantment.Value;
                    // If enchanting produced nothing, this attempt is not counted. The entry has
                    // already been removed, so the retry draws a different entry or ends when none
                    // remain.
                    if (offer.result.enchantments.Count == 0) { rolled--; continue; }
                    // Enchanted results cost extra by the rolled level, capped at one stack. For
                    // example, 10 emeralds at level 30 becomes min(64, 40) = 40.
                    offer.cost.count = Mathf.Min(64, offer.cost.count + level);
                }
                result.Add(offer);
            }
        }
        return result;
    }
    /// <summary>
    /// Looks up a flower's stew effects by exact id and returns the first match. Unknown ids give
    /// false with null effects.
    /// </summary>
    public static bool FlowerStew(string id, out string effects)
    {
        Load();
        foreach (var flower in data.flowers) if (flower.id == id) { effects = flower.effects; return true; }
        effects = null;
        return false;
    }
    private MinecraftInventory inventory;
    private MinecraftIntegrationManager manager;
    private MinecraftEntityWorld world;
    public MinecraftEntityWorld.Actor Actor { get; private set; }
    public bool IsOpen { get { return Actor != null; } }
    /// <summary>
    /// Villagers are also traders, so Trader is true for both trader kinds. Code that must tell
    /// them apart checks Villager.
    /// </summary>
    private bool Villager { get { return Actor != null && Actor.definition.id == "minecraft:villager"; } }
    private bool Trader { get { return Actor != null && (Actor.definition.id == "minecraft:wandering_trader" || Villager); } }
    private bool Animal { get { return Actor != null && MinecraftEntityWorld.IsRideableAnimal(Actor.definition.id); } }
    /// <summary>
    /// Number of storage columns in the grid. Animals always use 5. Other mobs use their
    /// llamaStrength, which is also the column count that StorageCount multiplies by 3 rows.
    /// </summary>
    private int StorageColumns { get { return Animal ? 5 : Actor.llamaStrength; } }
    /// <summary>
    /// Traders have no storage. A chested animal gets a fixed 5x3 grid of 15 slots. Other mobs get
    /// strength x 3 slots, limited to the storage array's length; for example, strength 4 gives 12
    /// slots when the array holds at least 12.
    /// </summary>
    private int StorageCount { get { return Actor == null || Trader ? 0 : (Animal ? (Actor.mountChest && Actor.mountStorage != null ? 5 * 3 : 0) : (Actor.llamaChest && Actor.llamaStorage != null ? Math.Min(Actor.llamaStorage.Length, Actor.llamaStrength * 3) : 0)); } }
    /// <summary>
    /// The two payment stacks belong to this menu, not to the inventory. CloseSession must hand
    /// them back, or their items would be lost.
    /// </summary>
    private readonly MinecraftItemStack[] payments = { new MinecraftItemStack(), new MinecraftItemStack() };
    /// <summary>
    /// selected is the chosen offer index; index 0 also means automatic matching (see ActiveOffer).
    /// scrollRow is the first visible offer row, pressedSlot is the slot under the mouse when a
    /// drag began, and focusedOffer is a visible row index, with -1 meaning no row is focused.
    /// </summary>
    private int selected, scrollRow, pressedSlot, focusedOffer = -1;
    private bool dragging, dragRight, dragMoved, scrolling;
    private readonly List<int> dragSlots = new List<int>();
    private Texture2D merchantTexture, horseTexture;
    private string tooltip;
    private MinecraftMountPreview mountPreview;
    /// <summary>
    /// Fetches sibling components every time it is called rather than caching once, so calls made
    /// before Open, such as CloseSession or Update, still find them.
    /// </summary>
    private void Resolve() { inventory = GetComponent<MinecraftInventory>(); manager = GetComponent<MinecraftIntegrationManager>(); world = GetComponent<MinecraftEntityWorld>(); }
    public void Open(MinecraftEntityWorld.Actor actor)
    {
        Resolve();
        // Refuses to open for a missing or unavailable actor, or while the player is a spectator.
        if (actor?.health == null || !actor.health.IsAvailable || manager.isSpectator) return;
        // Closes the inventory before Actor is assigned, so any close handling from a previous
        // screen runs before this session starts.
        inventory.Close(); Actor = actor;
        if (Villager) world.PrepareVillagerTrades(actor);
        // Resets per-session UI state so no selection, focus, drag or scroller grab carries over
        // from a previous session.
        selected = scrollRow = 0; focusedOffer = -1; dragging = scrolling = false;
        // If the inventory did not actually open, the session is ended at once so that IsOpen does
        // not stay true with no visible screen.
        inventory.Open(); if (!inventory.IsOpen) CloseSession();
    }
    /// <summary>
    /// Ends the session and can be called more than once. Actor becomes null and each payment slot
    /// is swapped for an empty stack before its items are returned, so a second call has nothing to
    /// return.
    /// </summary>
    public void CloseSession()
    {
        if (inventory == null) Resolve();
        // The null-conditional skips this when the sibling world component was not found.
        world?.CloseVillagerTrades(Actor);
        Actor = null; dragging = scrolling = false; dragSlots.Clear(); if (mountPreview != null) mountPreview.Dispose(); mountPreview = null;
        for (int payment = 0; payment < 2; payment++)
        {
            var stack = payments[payment]; payments[payment] = new MinecraftItemStack();
            if (stack.IsEmpty || inventory == null) continue;
            // Items that do not fit in the inventory are dropped. For example, 20 emeralds with
            // room for 12 leaves rest = 8, and those 8 are dropped.
            int rest = inventory.Add(stack); if (rest > 0) { stack.count = rest; inventory.Drop(stack); }
        }
    }
    /// <summary>
    /// Watches the session each frame. Closing the inventory here leads back to CloseSession on a
    /// following frame through the first branch.
    /// </summary>
    private void Update()
    {
        if (!IsOpen) return; Resolve();
        // 400 is 20 squared, so the menu closes once the actor's feet are more than 20 units from
        // this object.
        if (!inventory.IsOpen) CloseSession();
        else if (Actor.health == null || !Actor.health.IsAvailable || manager.isSpectator || (Actor.health.FeetPosition - transform.position).sqrMagnitude > 400f) inventory.Close();
    }
    /// <summary>
    /// An empty cost matches only an empty stack. Otherwise the ids must match, and every component
    /// and enchantment named by the cost must be present with an equal value. Extra components or
    /// enchantments on the stack are allowed. Counts are checked separately in Satisfied.
    /// </summary>
    private static bool Matches(MinecraftItemStack stack, MinecraftItemStack cost)
    {
        if (cost == null || cost.IsEmpty) return stack == null || stack.IsEmpty;
        if (stack == null || stack.IsEmpty || stack.id != cost.id) return false;
        foreach (var component in cost.components)
            if (!stack.components.TryGetValue(component.Key, out var value) || !EqualCostComponent(component.Key, value, component.Value)) return false;
        foreach (var enchantment in cost.enchantments) if (stack.GetEnchantment(enchantment.Key) != enchantment.Value) return false;
        return true;
    }
    /// <summary>
    /// Components must normally be equal as exact strings. Only potion contents get a
    /// field-by-field comparison that ignores surrounding whitespace, SNBT quoting and id
    /// normalization, and they are treated as unequal if either value fails to parse.
    /// </summary>
    private static bool EqualCostComponent(string key, string actual, string expected)
    {
        if (actual == expected) return true;
        if (key != "minecraft:potion_contents") return false;
        try
        {
            var actualValues = MinecraftItemUse.PotionContents(actual);
            var expectedValues = MinecraftItemUse.PotionContents(expected);
            foreach (string field in new[] { "potion", "custom_color", "custom_effects", "custom_name" })
            {
                actualValues.TryGetValue(field, out string a); if (a != null) a = a.Trim();
                expectedValues.TryGetValue(field, out string b); if (b != null) b = b.Trim();
                // An absent, empty or "[ ]" effects list is treated as "[]", so a potion with no
                // custom effects matches one that lists an empty array.
                if (field == "custom_effects") { a = string.IsNullOrEmpty(a) || a == "[ ]" ? "[]" : a; b = string.IsNullOrEmpty(b) || b == "[ ]" ? "[]" : b; }
                else if (field == "potion") { if (a != null) a = MinecraftItemRegistry.NormalizeId(MinecraftCommandDispatcher.SnbtString(a, false)); if (b != null) b = MinecraftItemRegistry.NormalizeId(MinecraftCommandDispatcher.SnbtString(b, false)); }
                else if (field == "custom_name") { if (a != null) a = MinecraftCommandDispatcher.SnbtString(a, false); if (b != null) b = MinecraftCommandDispatcher.SnbtString(b, false); }
                if (a != b) return false;
            }
            return true;
        }
        catch (MinecraftCommandException) { return false; }
    }
    /// <summary>
    /// first says which payment slot holds the primary cost and the other slot is checked against
    /// costB. Both slots can hold more than the cost; only at least cost.count is required.
    /// </summary>
    private bool Satisfied(Offer offer, int first) { return Matches(payments[first], offer.cost) && payments[first].count >= offer.cost.count && Matches(payments[1 - first], offer.costB) && (offer.costB == null || offer.costB.IsEmpty || payments[1 - first].count >= offer.costB.count); }
    /// <summary>
    /// Finds the offer the current payments pay for. It tries payment order 0 and then order 1 and
    /// reports the order that matched in first, which TakeResult then uses to know which slot to
    /// charge.
    /// </summary>
    private Offer ActiveOffer(out int first)
    {
        first = 0;
        if (!Trader || Actor.traderOffers == null) return null;
        for (int attempt = 0; attempt < 2; attempt++)
        {
            first = attempt;
            // An explicit selection above 0 considers only that offer, and only while it has uses
            // left. Selection 0, or an index out of range, falls through to scanning every offer.
            if (selected > 0 && selected < Actor.traderOffers.Count)
            {
                var selectedOffer = Actor.traderOffers[selected];
                if (selectedOffer.uses < selectedOffer.maxUses && Satisfied(selectedOffer, first)) return selectedOffer;
            }
            else
            {
                foreach (var option in Actor.traderOffers)
                {
                    if (!Satisfied(option, first)) continue;
                    // The scan stops at the first matching offer. If that offer is exhausted,
                    // later matching offers are not tried in this order, and the loop moves on to
                    // the swapped order.
                    if (option.uses >= option.maxUses) break;
                    return option;
                }
            }
        }
        return null;
    }
    public MinecraftItemStack Payment(int index) { return index >= 0 && index < 2 ? payments[index] : new MinecraftItemStack(); }
    /// <summary>
    /// The result slot shows the active offer's result stack itself, or an empty stack when nothing
    /// is paid for.
    /// </summary>
    public MinecraftItemStack Output { get { int ignored; return ActiveOffer(out ignored)?.result ?? new MinecraftItemStack(); } }
    /// <summary>
    /// Maps a visiting order onto inventory indices. Without hotbarFirst, orders 0-26 visit main
    /// slots 9-35 and orders 27-35 visit hotbar slots 0-8.
    /// </summary>
    private int PlayerSlot(int order, bool hotbarFirst) { return hotbarFirst ? order : (order < 27 ? 9 + order : order - 27); }
    /// <summary>
    /// Total room for the stack across slots 0-35: a full stack for each empty slot plus free space
    /// in each compatible partial stack. It is used to refuse a shift-take that would not fully
    /// fit.
    /// </summary>
    private int CapacityInPlayer(MinecraftItemStack stack) { int capacity = 0; for (int i = 0; i < 36; i++) { var item = inventory.GetSlot(i); capacity += item.IsEmpty ? stack.MaxStack : (item.CanStackWith(stack) ? Math.Max(0, item.MaxStack - item.count) : 0); } return capacity; }
    /// <summary>
    /// Moves as much of the stack as fits and reduces stack.count in place, so any leftover stays
    /// in the caller's stack. area 1 allows only hotbar slots and area 2 only main slots.
    /// </summary>
    private void MoveToPlayer(MinecraftItemStack stack, bool hotbarFirst = false, int area = 0)
    {
        for (int pass = 0; pass < 2 && !stack.IsEmpty; pass++)
        {
            for (int order = 0; order < 36 && !stack.IsEmpty; order++)
            {
                int index = PlayerSlot(order, hotbarFirst); if (area == 1 && index >= 9 || area == 2 && index < 9) continue;
                var target = inventory.GetSlot(index);
                // Pass 0 only tops up compatible non-empty stacks, and pass 1 only fills empty
                // slots, so partial stacks are completed before new slots are used.
                if (pass == 0 ? target.IsEmpty || !target.CanStackWith(stack) : !target.IsEmpty) continue;
                int amount = Math.Min(stack.count, target.IsEmpty ? stack.MaxStack : Math.Max(0, target.MaxStack - target.count));
                if (amount <= 0) continue;
                // A new slot gets a zero-count clone so the item's id and components are kept when
                // the count is added on the next line.
                if (target.IsEmpty) { target = stack.Clone(); target.count = 0; inventory.slots[index] = target; }
                target.count += amount; stack.count -= amount;
            }
        }
    }
    /// <summary>
    /// Chooses an offer and refills the payments for it. The current payments are first moved back
    /// to the player with hotbar first; if either cannot be fully returned, the refill is skipped
    /// so no items are lost.
    /// </summary>
    public void SelectOffer(int index)
    {
        if (!Trader || index < 0 || index >= Actor.traderOffers.Count) return; selected = index;
        for (int i = 0; i < 2; i++) { MoveToPlayer(payments[i], true); if (!payments[i].IsEmpty) { inventory.NotifyChanged(); return; } payments[i] = new MinecraftItemStack(); }
        // The primary cost fills payment 0 and the secondary cost fills payment 1, matching order
        // 0 in ActiveOffer.
        var offer = Actor.traderOffers[index]; FillPayment(0, offer.cost); FillPayment(1, offer.costB); inventory.NotifyChanged();
    }
    /// <summary>
    /// Pulls matching items from main slots and then the hotbar into one payment slot, up to a full
    /// stack rather than just the cost. For example, a 5-emerald cost with 30 + 40 emeralds held
    /// takes all 30 and 34 more, giving 64.
    /// </summary>
    private void FillPayment(int payment, MinecraftItemStack cost)
    {
        if (cost == null || cost.IsEmpty) return;
        for (int order = 0; order < 36; order++)
        {
            int index = PlayerSlot(order, false); var item = inventory.GetSlot(index);
            if (!Matches(item, cost) || !(payments[payment].IsEmpty || payments[payment].CanStackWith(item))) continue;
            // The loop stops once the payment has no room left, because each later slot would also
            // find no room.
            int amount = Math.Min(item.count, item.MaxStack - payments[payment].count); if (amount <= 0) break;
            if (payments[payment].IsEmpty) { payments[payment] = item.Clone(); payments[payment].count = 0; }
            payments[payment].count += amount; item.count -= amount; if (item.IsEmpty) inventory.slots[index] = new MinecraftItemStack();
            if (payments[payment].count >= payments[payment].MaxStack) break;
        }
    }
    /// <summary>
    /// Completes one trade. The result goes into the player inventory (shift), onto the ground
    /// (drop), into an inventory slot (destination), or onto the cursor. Payments are charged only
    /// after the output has been placed.
    /// </summary>
    private bool TakeResult(bool shift = false, int destination = -1, bool drop = false)
    {
        int slot;
        var offer = ActiveOffer(out slot);
        if (offer == null) return false;
        // Clones the result so that placing it does not hand the offer's own stack to the player.
        var output = offer.result.Clone();
        if (shift)
        {
            // A shift-take happens only if the whole result fits, so MoveToPlayer never leaves a
            // partial result behind.
            if (CapacityInPlayer(output) < output.count) return false;
            MoveToPlayer(output, true);
        }
        else if (drop) inventory.Drop(output);
        else
        {
            var target = destination >= 0 ? inventory.GetSlot(destination) : inventory.carried;
            // The cursor or target slot must be empty, or compatible with room for the full
            // result. For example, 60 carried arrows cannot take a result of 8 arrows.
            if (!target.IsEmpty && (!target.CanStackWith(output) || target.count + output.count > target.MaxStack)) return false;
            if (target.IsEmpty) { if (destination >= 0) inventory.slots[destination] = output; else inventory.carried = output; } else target.count += output.count;
        }
        // slot is the order ActiveOffer matched, so the primary cost comes from that payment and
        // costB from the other.
        payments[slot].count -= offer.cost.count;
        if (offer.costB != null && !offer.costB.IsEmpty) payments[1 - slot].count -= offer.costB.count;
        // Stacks used up by the trade become fresh empty stacks.
        for (int i = 0; i < 2; i++) if (payments[i].IsEmpty) payments[i] = new MinecraftItemStack();
        // Villager experience comes from the world. Other traders give a random 3 to 6, because
        // the int Range excludes 7.
        offer.uses++; int xp = Villager ? world.VillagerTraded(Actor, offer) : UnityEngine.Random.Range(3, 7);
        // The orb spawns 1.25 units above the trader's feet.
        if (xp > 0) GetComponent<MinecraftCombat>()?.SpawnExperience(Actor.health.FeetPosition + Vector3.up * 2.5f * .5f, xp);
        MinecraftAudio.PlayAt(Villager ? "entity.villager.yes" : "entity.wandering_trader.yes", Actor.health.FeetPosition);
        return true;
    }
    /// <summary>
    /// Sets the selection and then trades once onto the cursor, or with repeat up to 64 times into
    /// the inventory. Repeating stops at the first trade that cannot complete.
    /// </summary>
    public void Trade(int index, bool repeat)
    {
        if (!Trader || index < 0 || index >= Actor.traderOffers.Count) return; selected = index;
        bool changed = false; for (int i = 0; i < (repeat ? 64 : 1) && TakeResult(repeat); i++) changed = true;
        if (changed) inventory.NotifyChanged();
    }
    /// <summary>
    /// Maps a menu slot to its stack. Inventory, payment, armor and storage slots return live
    /// stacks that callers may edit before writing back. Saddle and carpet are rebuilt from the
    /// actor each time, so changes to them count only through SetMenuSlot.
    /// </summary>
    private MinecraftItemStack SlotItem(int slot)
    {
        if (slot >= 0 && slot < 41) return inventory.GetSlot(slot);
        if (Trader) { if (slot == 41 || slot == 42) return payments[slot - 41]; if (slot == 43) return Output; }
        else
        {
            if (Animal && slot == 60) return Actor.mountSaddle ? new MinecraftItemStack("saddle", 1) : new MinecraftItemStack();
            if (Animal && slot == 44) return Actor.mountArmor;
            if (slot == 44) return string.IsNullOrEmpty(Actor.llamaCarpet) ? new MinecraftItemStack() : new MinecraftItemStack(Actor.llamaCarpet, 1);
            // Storage slots above StorageCount fall through and read as empty.
            if (slot >= 45 && slot < 45 + StorageCount) return Animal ? Actor.mountStorage[slot - 45] : Actor.llamaStorage[slot - 45];
        }
        return new MinecraftItemStack();
    }
    /// <summary>
    /// Decides whether an item may be put into a slot. Clicks can place into inventory slots 0-35,
    /// the payment slots of a trader, a saddle slot that takes only saddles, slot 44 (animal armor
    /// when the animal has an armor slot and it fits, otherwise wool carpets), and storage slots
    /// within StorageCount. The result slot never accepts items.
    /// </summary>
    private bool MayPlace(int slot, MinecraftItemStack item)
    {
        return slot >= 0 && slot < 36 || Trader && (slot == 41 || slot == 42) || !Trader && Animal && slot == 60 && (item == null || item.IsEmpty || item.id == "minecraft:saddle") || !Trader && slot == 44 && (Animal ? MinecraftEntityWorld.AnimalHasArmorSlot(Actor.definition.id) && MinecraftEntityWorld.AnimalArmorFits(Actor, item) : item == null || item.IsEmpty || MinecraftBlockCatalog.HasTag(item.id, "wool_carpets")) || !Trader && slot >= 45 && slot < 45 + StorageCount;
    }
    /// <summary>
    /// Saddle and armor/carpet slots hold a single item, and every other slot holds up to the
    /// item's max stack.
    /// </summary>
    private int SlotLimit(int slot, MinecraftItemStack stack) { return slot == 44 || slot == 60 ? 1 : stack.MaxStack; }
    /// <summary>
    /// Writes a stack back to the place SlotItem reads it from. Null or empty stacks are stored as
    /// a fresh empty stack. Writes to the result slot, or to slots the actor lacks, are ignored.
    /// </summary>
    private void SetMenuSlot(int slot, MinecraftItemStack stack)
    {
        if (stack == null || stack.IsEmpty) stack = new MinecraftItemStack();
        if (slot >= 0 && slot < 41) { inventory.slots[slot] = stack; return; }
        if (Trader && (slot == 41 || slot == 42)) { payments[slot - 41] = stack; return; }
        if (Animal && (slot == 44 || slot == 60))
        {
            // The change flag is computed before the update so that the equip sound plays only
            // when a non-empty item actually changes the equipment.
            bool changed = slot == 60 ? Actor.mountSaddle != !stack.IsEmpty : Actor.mountArmor.id != stack.id;
            // SetAnimalEquipment takes both saddle and armor, so the slot not being written passes
            // its current value through unchanged.
            world.SetAnimalEquipment(Actor, slot == 60 ? !stack.IsEmpty : Actor.mountSaddle, slot == 44 ? stack : Actor.mountArmor);
            if (changed && !stack.IsEmpty) MinecraftAudio.PlayAt(slot == 60 ? "entity.horse.saddle" : "entity.horse.armor", Actor.health.FeetPosition); return;
        }
        if (!Trader && slot == 44)
        {
            // The carpet is stored only as an item id, with null meaning none, so a carpet slot
            // never holds more than one item.
            bool changed = Actor.llamaCarpet != (stack.IsEmpty ? null : stack.id); Actor.llamaCarpet = stack.IsEmpty ? null : stack.id;
            if (changed && !stack.IsEmpty) MinecraftAudio.PlayAt("entity.llama.swag", Actor.health.FeetPosition);
        }
        else if (!Trader && slot >= 45 && slot < 45 + StorageCount) { if (Animal) Actor.mountStorage[slot - 45] = stack; else Actor.llamaStorage[slot - 45] = stack; }
    }
    /// <summary>
    /// Handles a plain or right click. Slot -1 is passed to the inventory as a click outside the
    /// panel. Clicking the result slot trades once onto the cursor.
    /// </summary>
    public void ClickSlot(int slot, bool right, bool shift = false)
    {
        if (!IsOpen) return;
        if (slot < 0) { inventory.Click(-1, right); return; }
        if (shift) { QuickMove(slot); return; }
        if (slot == 43 && Trader) { Trade(selected, false); return; }
        var item = SlotItem(slot); var carried = inventory.carried;
        if (carried.IsEmpty)
        {
            // With an empty cursor, a right click takes half, rounded up. For example, 5 items
            // gives 3 on the cursor and 2 left in the slot.
            if (item.IsEmpty) return; int take = right ? (item.count + 1) / 2 : item.count;
            inventory.carried = item.Clone(); inventory.carried.count = take; item.count -= take; SetMenuSlot(slot, item);
        }
        else if (MayPlace(slot, carried))
        {
            // Merges into an empty or compatible slot: a right click places one item, and a left
            // click places as many as the slot limit allows. Any excess stays on the cursor.
            if (item.IsEmpty || item.CanStackWith(carried)) { int room = Math.Min(right ? 1 : carried.count, Math.Max(0, SlotLimit(slot, carried) - item.count)); if (item.IsEmpty) { item = carried.Clone(); item.count = 0; } item.count += room; carried.count -= room; SetMenuSlot(slot, item); }
            else if (carried.count <= SlotLimit(slot, carried)) { SetMenuSlot(slot, carried); inventory.carried = item; }
        }
        // Normalizes an emptied cursor to a fresh empty stack before the inventory is notified.
        if (inventory.carried.IsEmpty) inventory.carried = new MinecraftItemStack(); inventory.NotifyChanged();
    }
    /// <summary>
    /// Shift-click moves a stack. Menu slots empty into the player inventory, main slots before
    /// hotbar. For non-traders, player items go first into an empty saddle slot, then into an empty
    /// slot 44, then into storage. Anything that moved nowhere is shifted between hotbar and main.
    /// </summary>
    private void QuickMove(int slot)
    {
        if (Trader && slot == 43) { Trade(selected, true); return; }
        var stack = SlotItem(slot); if (stack.IsEmpty) return;
        // Menu-side slots send their items back into the whole player inventory.
        if (slot >= 41) MoveToPlayer(stack, area: 0);
        else
        {
            int before = stack.count;
            if (!Trader)
            {
                // Saddle and armor/carpet slots take a single item from the stack, and the rest
                // stays in the clicked slot.
                if (Animal && SlotItem(60).IsEmpty && MayPlace(60, stack)) { var one = stack.Clone(); one.count = 1; SetMenuSlot(60, one); stack.count--; }
                else if (SlotItem(44).IsEmpty && MayPlace(44, stack)) { var one = stack.Clone(); one.count = 1; SetMenuSlot(44, one); stack.count--; }
                else for (int pass = 0; pass < 2 && !stack.IsEmpty; pass++) for (int i = 0; i < StorageCount && !stack.IsEmpty; i++) { int index = 45 + i; var target = SlotItem(index); if (pass == 0 ? target.IsEmpty || !target.CanStackWith(stack) : !target.IsEmpty) continue; int room = Math.Min(stack.count, target.IsEmpty ? stack.MaxStack : Math.Max(0, target.MaxStack - target.count)); if (target.IsEmpty) { target = stack.Clone(); target.count = 0; } target.count += room; stack.count -= room; SetMenuSlot(index, target); }
            }
            // This runs when no items were moved. The stack then crosses between areas: hotbar
            // items go to main slots, and main, armor or offhand items go to the hotbar.
            if (Trader || stack.count == before) MoveToPlayer(stack, area: slot < 9 ? 2 : 1);
        }
        // Writes back whatever is left, which becomes an empty stack if everything moved.
        SetMenuSlot(slot, stack); inventory.NotifyChanged();
    }
    /// <summary>
    /// Number-key and offhand-key swap between the hovered menu slot and a player inventory slot.
    /// Pressing it on the result slot performs a trade straight into that inventory slot.
    /// </summary>
    private void Swap(int slot, int destination)
    {
        if (slot == destination) return;
        if (Trader && slot == 43) { if (TakeResult(destination: destination)) MinecraftAudio.PlayAt("entity.wandering_trader.yes", Actor.health.FeetPosition); inventory.NotifyChanged(); return; }
        var source = SlotItem(slot); var target = inventory.GetSlot(destination); if (!MayPlace(slot, target)) return;
        // A target that fits the menu slot's limit is swapped whole. An oversized target into an
        // empty single-item slot only gives up one item. For example, 3 saddles leave 2 in the
        // inventory slot.
        if (target.IsEmpty || target.count <= SlotLimit(slot, target)) { SetMenuSlot(slot, target); inventory.slots[destination] = source; }
        else if (source.IsEmpty) { var stack = target.Clone(); stack.count = SlotLimit(slot, target); target.count -= stack.count; SetMenuSlot(slot, stack); }
        inventory.NotifyChanged();
    }
    /// <summary>
    /// Drops one item, or the whole stack when all is set. On the result slot it trades and drops
    /// the result instead.
    /// </summary>
    private void DropSlot(int slot, bool all)
    {
        if (Trader && slot == 43) { TakeResult(drop: true); inventory.NotifyChanged(); return; }
        var stack = SlotItem(slot); if (stack.IsEmpty) return; var dropped = stack.Clone(); dropped.count = all ? stack.count : 1; stack.count -= dropped.count; SetMenuSlot(slot, stack); inventory.Drop(dropped); inventory.NotifyChanged();
    }
    /// <summary>
    /// Slots searched when a double-click gathers items onto the cursor: the player inventory
    /// first, then payments for traders, or saddle, armor/carpet and storage for other mobs. The
    /// result slot is excluded.
    /// </summary>
    private IEnumerable<int> EditableSlots()
    {
        for (int i = 0; i < 36; i++) yield return i;
        if (Trader) { yield return 41; yield return 42; yield break; }
        if (Animal) yield return 60;
        if (!Animal || MinecraftEntityWorld.AnimalHasArmorSlot(Actor.definition.id)) yield return 44;
        for (int i = 0; i < StorageCount; i++) yield return 45 + i;
    }
    /// <summary>
    /// A slot can join a drag if it accepts the carried item, is empty or compatible, and is below
    /// its limit.
    /// </summary>
    private bool DragEligible(int slot)
    {
        return slot >= 0 && MayPlace(slot, inventory.carried) && (SlotItem(slot).IsEmpty || SlotItem(slot).CanStackWith(inventory.carried)) && SlotItem(slot).count < SlotLimit(slot, inventory.carried);
    }
    private void Distribute()
    {
        // A left drag splits the cursor evenly with floor division, and a right drag places one
        // item per slot. For example, 10 items over 3 slots puts 3 in each and keeps 1 on the
        // cursor.
        int each = dragRight ? 1 : inventory.carried.count / Math.Max(1, dragSlots.Count);
        foreach (var slot in dragSlots)
        {
            if (inventory.carried.IsEmpty) break;
            var item = SlotItem(slot);
            // Each slot is also limited by its own free room, so a nearly full slot takes less and
            // the remainder stays carried.
            int amount = Math.Min(inventory.carried.count, Math.Min(each, SlotLimit(slot, inventory.carried) - item.count));
            if (amount <= 0) continue;
            if (item.IsEmpty) { item = inventory.carried.Clone(); item.count = 0; }
            item.count += amount; inventory.carried.count -= amount; SetMenuSlot(slot, item);
        }
        if (inventory.carried.IsEmpty) inventory.carried = new MinecraftItemStack(); inventory.NotifyChanged();
    }
    /// <summary>
    /// hovered is the slot found while drawing this event, and outside means the pointer is off the
    /// panel. Each branch that acts calls Use so the event does not reach other GUI code.
    /// </summary>
    private void HandleInput(int hovered, bool outside)
    {
        var input = Event.current;
        if (input.type == EventType.KeyDown && hovered >= 0)
        {
            if (MinecraftOptions.HotbarIndex(input.keyCode) >= 0) { Swap(hovered, MinecraftOptions.HotbarIndex(input.keyCode)); input.Use(); }
            else if (MinecraftOptions.MatchesKey("swap_offhand", input.keyCode)) { Swap(hovered, 40); input.Use(); }
            else if (MinecraftOptions.MatchesKey("drop", input.keyCode)) { DropSlot(hovered, input.control); input.Use(); }
        }
        if (input.type == EventType.MouseDown && (input.button == 0 || input.button == 1))
        {
            if (input.shift && hovered >= 0) { QuickMove(hovered); input.Use(); return; }
            // A double-click with a carried item gathers compatible stacks from EditableSlots in
            // order until the cursor holds a full stack.
            if (input.clickCount == 2 && !inventory.carried.IsEmpty)
            {
                foreach (var slot in EditableSlots())
                {
                    var item = SlotItem(slot); if (!item.CanStackWith(inventory.carried)) continue;
                    int amount = Math.Min(item.count, inventory.carried.MaxStack - inventory.carried.count);
                    inventory.carried.count += amount; item.count -= amount; SetMenuSlot(slot, item); if (inventory.carried.count >= inventory.carried.MaxStack) break;
                }
                inventory.NotifyChanged(); input.Use(); return;
            }
            // A press over a slot, or outside the panel while carrying, is handled. A press
            // outside with an empty cursor is left for other handlers.
            if (hovered >= 0 || outside && !inventory.carried.IsEmpty)
            {
                // Pressing with a carried item starts a drag instead of clicking right away. The
                // result slot is excluded, so pressing it with a carried item trades immediately.
                if (!inventory.carried.IsEmpty && hovered >= 0 && (!Trader || hovered != 43))
                {
                    dragging = true; dragRight = input.button == 1; dragMoved = false; pressedSlot = hovered; dragSlots.Clear();
                    if (DragEligible(hovered)) dragSlots.Add(hovered);
                }
                else ClickSlot(hovered, input.button == 1);
                input.Use(); return;
            }
        }
        if (input.type == EventType.MouseDrag && dragging)
        {
            // A left drag adds slots only while each one can still get at least one item. For
            // example, 3 carried items allow at most 3 drag slots.
            if (hovered >= 0 && !dragSlots.Contains(hovered) && DragEligible(hovered) && (dragRight || inventory.carried.count > dragSlots.Count)) { dragSlots.Add(hovered); dragMoved = true; }
            input.Use();
        }
        else if (input.type == EventType.MouseUp && dragging)
        {
            // A press and release with no added slot acts as one ordinary click on the pressed
            // slot.
            if (dragMoved) Distribute(); else ClickSlot(pressedSlot, dragRight);
            dragging = false; dragSlots.Clear(); input.Use();
        }
        else if (input.type == EventType.MouseDown && input.button == 2 && manager.isCreative && hovered >= 0 && !SlotItem(hovered).IsEmpty && inventory.carried.IsEmpty) { inventory.carried = SlotItem(hovered).Clone(); inventory.carried.count = inventory.carried.MaxStack; input.Use(); }
    }
    /// <summary>
    /// Tints the white texture to fill a rectangle and restores GUI.color so that later drawing is
    /// not tinted.
    /// </summary>
    private static void Fill(Rect rect, Color color) { Color old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old; }
    private static void Text(float x, float y, string value, Color color) { MinecraftGuiFont.Draw(value, x, y, 1f, color, false); }
    /// <summary>
    /// Draws a stack and, when the mouse is over it, records its tooltip. DrawGUI shows that
    /// tooltip after the input has been handled.
    /// </summary>
    private void DrawItem(Rect rect, MinecraftItemStack stack)
    {
        MinecraftInventoryUI.DrawStack(stack, rect, 1f, true);
        if (rect.Contains(Event.current.mousePosition) && stack != null && !stack.IsEmpty) tooltip = MinecraftInventoryUI.BasicTooltip(stack);
    }
    /// <summary>
    /// Draws one 16x16 slot, optionally with a framed background, and sets hovered when the mouse
    /// is over it. This is how DrawGUI learns which slot HandleInput should act on.
    /// </summary>
    private void DrawSlot(int slot, float x, float y, ref int hovered, bool background = false)
    {
        var rect = new Rect(x, y, 16, 16);
        if (background) { Fill(new Rect(x - 1, y - 1, 18, 18), new Color(.22f, .22f, .22f)); Fill(rect, new Color(.55f, .55f, .55f)); }
        DrawItem(rect, SlotItem(slot));
        if (rect.Contains(Event.current.mousePosition)) { hovered = slot; Fill(rect, new Color(1, 1, 1, .3f)); }
    }
    /// <summary>
    /// Cache of merchant sprites by name. Failed loads are cached as null, so a missing texture is
    /// not loaded again on every repaint.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> merchantSprites = new Dictionary<string, Texture2D>();
    private static void MerchantSprite(string name, Rect rect)
    {
        // Draws only during Repaint, so layout and input events do not draw textures.
        if (Event.current.type != EventType.Repaint) return;
        Texture2D texture;
        if (!merchantSprites.TryGetValue(name, out texture)) { texture = Resources.Load<Texture2D>("MinecraftGUI/Merchant/" + name); merchantSprites[name] = texture; }
        if (texture != null) GUI.DrawTexture(rect, texture);
    }
    /// <summary>
    /// Draws the villager's level progress for levels below 5. The bar is 102 pixels wide; the
    /// current level's xp is drawn first, then the active offer's xp as a preview after it.
    /// </summary>
    private void DrawVillagerProgress(float left, float top)
    {
        if (!Villager || Actor.VillagerLevel >= 5) return;
        MerchantSprite("experience_bar_background", new Rect(left + 136, top + 16, 102, 5));
        int min = MinecraftVillagerTrades.MinimumXp(Actor.VillagerLevel); if (Actor.VillagerXp < min) return;
        // Pixels per xp within the current level. For example, a level from 10 to 70 xp gives 102
        // / 60 = 1.7, so 40 xp fills floor(30 x 1.7) = 51 pixels.
        float scale = 102f / (MinecraftVillagerTrades.MaximumXp(Actor.VillagerLevel) - min);
        int current = Math.Min(102, Mathf.FloorToInt((Actor.VillagerXp - min) * scale));
        DrawProgressSlice("experience_bar_current", left + 136, top + 16, 0, current);
        // The preview is capped to the space left on the bar, so it never runs past 102 pixels.
        int ignored; int result = Math.Min(102 - current, Mathf.FloorToInt((ActiveOffer(out ignored)?.xp ?? 0) * scale));
        DrawProgressSlice("experience_bar_result", left + 136, top + 16, current, result);
    }
    /// <summary>
    /// Draws a horizontal slice of a 102-pixel sprite using matching texture coordinates, so the
    /// slice shows the same columns of the sprite that it covers on screen.
    /// </summary>
    private static void DrawProgressSlice(string name, float left, float top, int offset, int width)
    {
        if (width <= 0 || Event.current.type != EventType.Repaint) return;
        Texture2D texture;
        if (!merchantSprites.TryGetValue(name, out texture)) { texture = Resources.Load<Texture2D>("MinecraftGUI/Merchant/" + name); merchantSprites[name] = texture; }
        if (texture != null) GUI.DrawTextureWithTexCoords(new Rect(left + offset, top, width, 5), texture, new Rect(offset / 102f, 0, width / 102f, 1));
    }
    /// <summary>
    /// Shows an offer's primary cost. When a villager's price differs from baseCost, the item is
    /// drawn as a single item with the base count struck through and the current count beside it.
    /// </summary>
    private void DrawOfferPrice(Offer offer, float x, float y)
    {
        if (!Villager || offer.baseCost == offer.cost.count) { DrawItem(new Rect(x, y, 16, 16), offer.cost); return; }
        var first = offer.cost.Clone(); first.count = 1;
        DrawItem(new Rect(x, y, 16, 16), first);
        string low = offer.baseCost.ToString(), high = offer.cost.count.ToString();
        MinecraftGuiFont.Draw(low, x + 17 - MinecraftGuiFont.Width(low), y + 9, 1f, Color.white, true);
        MinecraftGuiFont.Draw(high, x + 31 - MinecraftGuiFont.Width(high), y + 9, 1f, Color.white, true);
        MerchantSprite("discount_strikethrough", new Rect(x + 7, y + 12, 9, 2));
    }
    private string MerchantTitle()
    {
        if (!Villager) return Actor.health.DisplayName;
        string title = Actor.health.DisplayName;
        // A villager without a custom name and with a real profession is titled by its profession.
        // For example, "leather_worker" becomes "Leather Worker".
        if (string.IsNullOrEmpty(Actor.health.CustomName) && Actor.VillagerProfession != "none" && Actor.VillagerProfession != "nitwit") title = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Actor.VillagerProfession.Replace('_', ' '));
        string[] names = { "Novice", "Apprentice", "Journeyman", "Expert", "Master" };
        // Levels are clamped to 1-5 before indexing, so out-of-range levels still get a valid
        // name.
        return title + " - " + names[Mathf.Clamp(Actor.VillagerLevel, 1, 5) - 1];
    }
    /// <summary>
    /// Draws the scrollable offer list of 7 rows and handles its wheel, scroller drag, keyboard
    /// focus and row buttons before any slot input is processed.
    /// </summary>
    private void DrawOffers(float left, float top)
    {
        var offers = Actor.traderOffers; var input = Event.current;
        // maxRows is the largest scrollRow. For example, 10 offers give 3, so rows 0-6 through 3-9
        // can be shown.
        int maxRows = Math.Max(0, offers.Count - 7); scrollRow = Mathf.Clamp(scrollRow, 0, maxRows);
        var scroller = new Rect(left + 94, top + 18, 6, 140);
        if (input.type == EventType.ScrollWheel) { scrollRow = Mathf.Clamp(scrollRow + (int)input.delta.y, 0, maxRows); input.Use(); }
        if (input.type == EventType.MouseDown && scroller.Contains(input.mousePosition) && input.button == 0) { scrolling = maxRows > 0; input.Use(); }
        // Maps the mouse's height along the track to a row, rounded to the nearest. The 13.5
        // offset centers the 27-pixel scroller handle on the pointer.
        if (scrolling && input.type == EventType.MouseDrag) { scrollRow = Mathf.Clamp((int)((input.mousePosition.y - top - 18 - 13.5f) / 112 * maxRows + .5f), 0, maxRows); input.Use(); }
        if (input.type == EventType.MouseUp) scrolling = false;
        // Tab, the arrow keys and Shift+Tab move focus among the visible rows and wrap around.
        // With 7 visible rows and no focus (-1), Up gives (-1 - 1 + 7) % 7 = 5.
        if (input.type == EventType.KeyDown && (input.keyCode == KeyCode.Tab || input.keyCode == KeyCode.UpArrow || input.keyCode == KeyCode.DownArrow)) { int direction = input.keyCode == KeyCode.UpArrow || input.shift ? -1 : 1; int visible = Math.Min(7, offers.Count - scrollRow); if (visible > 0) { focusedOffer = (focusedOffer + direction + visible) % visible; input.Use(); } }
        // Pixel offset of the scroller handle, pinned to the bottom (113) on the last row. For
        // example, 10 offers give rows 4, free 8 and step 1 + 2 + 34 = 37, so rows 0-3 sit at 0,
        // 37, 74 and 113.
        int offset = 0; if (maxRows > 0) { int rows = offers.Count + 1 - 7; int free = 139 - (27 + (rows - 1) * 139 / rows); int step = 1 + free / rows + 139 / rows; offset = scrollRow == rows - 1 ? 113 : Math.Min(113, scrollRow * step); }
        MerchantSprite(maxRows > 0 ? "scroller" : "scroller_disabled", new Rect(left + 94, top + 18 + offset, 6, 27));
        for (int row = 0; row < 7 && row + scrollRow < offers.Count; row++)
        {
            int index = row + scrollRow; var offer = offers[index];
            var button = new Rect(left + 5, top + 18 + row * 20, 88, 20);
            // A press on a row also moves keyboard focus to it, so the button shows as focused.
            bool pressed = input.type == EventType.MouseDown && button.Contains(input.mousePosition); if (pressed) focusedOffer = row;
            if (MinecraftGuiWidgets.Button(button, "", true, focusedOffer == row)) SelectOffer(index);
            float rowTop = top + 19 + row * 20;
            DrawOfferPrice(offer, left + 10, rowTop);
            DrawItem(new Rect(left + 40, rowTop, 16, 16), offer.costB);
            DrawItem(new Rect(left + 73, rowTop, 16, 16), offer.result);
            // Exhausted offers show the out-of-stock arrow, but they can still be selected.
            MerchantSprite(offer.uses >= offer.maxUses ? "trade_arrow_out_of_stock" : "trade_arrow", new Rect(left + 60, rowTop + 3, 10, 9));
        }
    }
    /// <summary>
    /// Draws the whole screen in scaled GUI units, then handles input using the slot found under
    /// the mouse while drawing. The finally block restores the GUI matrix and depth even if drawing
    /// throws.
    /// </summary>
    public void DrawGUI()
    {
        if (!IsOpen || Actor.health == null) return; Resolve(); tooltip = null;
        // A strongly negative depth puts this GUI in front of other GUI scripts.
        int oldDepth = GUI.depth; GUI.depth = -600; float scale = MinecraftDeathScreen.GuiScale(Screen.width, Screen.height);
        var oldMatrix = GUI.matrix;
        try
        {
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
            // Screen size in scaled units, so the panel can be centered after the matrix scale.
            // Floor keeps the panel's position on whole units.
            float visibleWidth = Screen.width / scale, visibleHeight = Screen.height / scale;
            Fill(new Rect(0, 0, visibleWidth, visibleHeight), new Color(0f, 0f, 0f, .65f));
            // The trader panel is 100 units wider to leave room for the offer list on its left.
            float width = Trader ? 276 : 176, height = 166, left = Mathf.Floor((visibleWidth - width) / 2f), top = Mathf.Floor((visibleHeight - height) / 2f);
            var panel = new Rect(left, top, width, height);
            var darkText = new Color(.25f, .25f, .25f);
            if (Trader)
            {
                if (merchantTexture == null) merchantTexture = Resources.Load<Texture2D>("MinecraftGUI/merchant");
                // Uses the region of the texture that holds the panel. The color fill is drawn
                // only when the texture cannot be loaded.
                if (merchantTexture != null) GUI.DrawTextureWithTexCoords(panel, merchantTexture, new Rect(0, .3515625f, .5390625f, .6484375f));
                else Fill(panel, new Color(.78f, .78f, .78f));
            }
            else
            {
                if (horseTexture == null) horseTexture = Resources.Load<Texture2D>("MinecraftGUI/horse");
                if (horseTexture != null) GUI.DrawTextureWithTexCoords(panel, horseTexture, new Rect(0, .3515625f, .6875f, .6484375f));
                else Fill(panel, new Color(.78f, .78f, .78f));
            }
            // hovered starts at -1 and is set by DrawSlot, so it ends up as the slot drawn last
            // under the mouse.
            int hovered = -1; float playerX = left + (Trader ? 108 : 8);
            string title = Trader ? MerchantTitle() : Actor.health.DisplayName;
            Text(Trader ? left + 187 - MinecraftGuiFont.Width(title) / 2f : left + 8, top + 6, title, darkText);
            Text(playerX - 1, top + 72, "Inventory", darkText);
            if (Trader)
            {
                Text(left + 53 - MinecraftGuiFont.Width("Trades") / 2f, top + 6, "Trades", darkText);
                DrawOffers(left, top); DrawSlot(41, left + 136, top + 37, ref hovered); DrawSlot(42, left + 162, top + 37, ref hovered); DrawSlot(43, left + 220, top + 37, ref hovered);
                // Shows the out-of-stock sign when the selected offer, clamped into range, has
                // used up its uses.
                if (Actor.traderOffers.Count > 0 && Actor.traderOffers[Mathf.Clamp(selected, 0, Actor.traderOffers.Count - 1)].uses >= Actor.traderOffers[Mathf.Clamp(selected, 0, Actor.traderOffers.Count - 1)].maxUses) MerchantSprite("out_of_stock", new Rect(left + 182, top + 35, 28, 21));
            }
            if (Villager) DrawVillagerProgress(left, top);
            else if (!Trader)
            {
                if (Animal) DrawSlot(60, left + 8, top + 18, ref hovered, true);
                if (!Animal || MinecraftEntityWorld.AnimalHasArmorSlot(Actor.definition.id)) DrawSlot(44, left + 8, top + 36, ref hovered, true);
                // Lays storage out row by row, StorageColumns slots per row, 18 units apart. For
                // example, slot 45 + 7 with 5 columns sits at column 2 of row 1.
                for (int i = 0; i < StorageCount; i++) DrawSlot(45 + i, left + 80 + i % StorageColumns * 18, top + 18 + i / StorageColumns * 18, ref hovered, true);
                // The mount preview is created only once it is needed, rendered only during
                // Repaint, and faces toward the mouse position relative to its center.
                if (Event.current.type == EventType.Repaint && Actor.pose != null)
                {
                    if (mountPreview == null) mountPreview = new MinecraftMountPreview();
                    var previewRect = new Rect(left + 26, top + 18, 52, 52);
                    var preview = mountPreview.Render(Actor, Event.current.mousePosition - previewRect.center);
                    if (preview != null) GUI.DrawTexture(previewRect, preview, ScaleMode.StretchToFill, true);
                }
            }
            // Main inventory rows 9-35 are drawn first, then the hotbar 0-8 below them at top +
            // 142.
            for (int row = 0; row < 3; row++) for (int column = 0; column < 9; column++) DrawSlot(9 + row * 9 + column, playerX + column * 18, top + 84 + row * 18, ref hovered);
            for (int column = 0; column < 9; column++) DrawSlot(column, playerX + column * 18, top + 142, ref hovered);
            // Input runs after all slots are drawn so that hovered reflects this event's mouse
            // position.
            HandleInput(hovered, !panel.Contains(Event.current.mousePosition));
            var mouse = Event.current.mousePosition;
            // A carried stack follows the cursor and hides the tooltip. Otherwise the tooltip box
            // is 6 plus 9 units per line tall.
            if (!inventory.carried.IsEmpty) MinecraftInventoryUI.DrawStack(inventory.carried, new Rect(mouse.x - 8, mouse.y - 8, 16, 16));
            else if (tooltip != null) { float tooltipWidth = MinecraftGuiFont.Width(tooltip) + 8; int tooltipFontLines = tooltip.Count(value => value == '\n') + 1; Fill(new Rect(mouse.x + 10, mouse.y - 12, tooltipWidth, 6 + tooltipFontLines * 9), new Color(.08f, .02f, .15f, .95f)); Text(mouse.x + 14, mouse.y - 9, tooltip, Color.white); }
        }
        finally { GUI.matrix = oldMatrix; GUI.depth = oldDepth; }
    }
}
