/*
 * Routes player interaction and inventory handling according to whether the integration manager
 * exists and is in Minecraft mode. MinecraftInteract's static helpers fall back to the legacy door
 * trigger, input action, distance check and single raycast when that mode is off or the manager is
 * missing. MinecraftInventory keeps 41 slot stacks plus a carried cursor stack. Its Update reads
 * keys to open the menu, pick a hotbar slot, scroll, swap hands and drop items. Its mutating
 * methods end by raising Changed through NotifyChanged. Close and DropAllOnDeath end sessions on
 * sibling components before they touch any stacks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public static class MinecraftInteract
{
    /// <summary>
    /// In legacy mode only the door's trigger counts as a hit. In Minecraft mode the barrier
    /// colliders count too, because Raycast there returns the nearest non-self collider, which may
    /// be a barrier rather than the trigger.
    /// </summary>
    public static bool HitsDoor(RaycastHit hit, DoorScript door)
    {
        MinecraftIntegrationManager manager = MinecraftIntegrationManager.Instance;
        if (manager == null || !manager.isMinecraftMode) return hit.collider == door.trigger;
        return hit.collider == door.trigger || hit.collider == door.barrier || hit.collider == door.invisibleBarrier;
    }

    /// <summary>
    /// True only when Minecraft mode is on, the sneak key is held, and the main hand or the offhand
    /// holds something. It returns false if the manager has no inventory component.
    /// </summary>
    public static bool SneakHoldingItem()
    {
        MinecraftIntegrationManager manager = MinecraftIntegrationManager.Instance;
        if (manager == null || !manager.isMinecraftMode || !MinecraftOptions.GetKey("sneak")) return false;
        MinecraftInventory inventory = manager.GetComponent<MinecraftInventory>();
        return inventory != null && (!inventory.Held.IsEmpty || !inventory.Offhand.IsEmpty);
    }

    /// <summary>
    /// In Minecraft mode the distance is not checked at all and the result is always true. In
    /// legacy mode, with a distance of exactly 3 and a range of 3, the result is true only when
    /// inclusive is set.
    /// </summary>
    public static bool WithinLegacyRange(Vector3 origin, Vector3 target, float range, bool inclusive = false)
    {
        MinecraftIntegrationManager manager = MinecraftIntegrationManager.Instance;
        if (manager != null && manager.isMinecraftMode) return true;
        float distance = Vector3.Distance(origin, target);
        return inclusive ? distance <= range : distance < range;
    }

    /// <summary>
    /// The held flag selects a continuous key check instead of a press on this frame. In Minecraft
    /// mode the input is refused while actions are blocked, for spectators, or when
    /// MinecraftItemUse already handled a school pickup this frame, so one press does not trigger
    /// two actions.
    /// </summary>
    public static bool InteractPressed(bool held = false)
    {
        MinecraftIntegrationManager manager = MinecraftIntegrationManager.Instance;
        if (manager != null && manager.isMinecraftMode)
        {
            MinecraftItemUse use = manager.GetComponent<MinecraftItemUse>();
            return !manager.ActionInputBlocked && !manager.isSpectator &&
                (use == null || !use.SchoolPickupHandledThisFrame) &&
                (held ? MinecraftOptions.GetKey("use") : MinecraftOptions.GetKeyDown("use"));
        }
        return held ? InputManager.Instance.GetActionKey(InputAction.Interact) : InputManager.Instance.GetActionKeyDown(InputAction.Interact);
    }

    /// <summary>
    /// In Minecraft mode this casts from the Minecraft camera's interaction ray when that camera
    /// exists, and returns no hit while actions are blocked or the player is spectating.
    /// </summary>
    public static bool Raycast(Ray originalRay, out RaycastHit hit)
    {
        if (MinecraftIntegrationManager.Instance != null && MinecraftIntegrationManager.Instance.isMinecraftMode)
        {
            MinecraftIntegrationManager manager = MinecraftIntegrationManager.Instance;
            if (manager.ActionInputBlocked || manager.isSpectator)
            {
                hit = default(RaycastHit);
                return false;
            }
            MinecraftPlayerController controller = manager.minecraftController;
            MinecraftCamera minecraftCamera = manager.minecraftCamera != null ? manager.minecraftCamera.GetComponent<MinecraftCamera>() : null;
            Ray ray = minecraftCamera != null ? minecraftCamera.InteractionRay() : originalRay;
            MinecraftBlockWorld world = manager.GetComponent<MinecraftBlockWorld>();
            // Range is given in blocks and converted to world units. For example, a survival
            // player with no block world and unitsPerBlock of 2 gets 4.5 × 2 = 9 units. This line
            // dereferences manager.minecraftController without a check, so the controller must be
            // set whenever Minecraft mode is on.
            float range = (world != null ? world.EffectiveInteractionRange : (manager.isCreative ? 5f : 4.5f)) * controller.unitsPerBlock;
            // Triggers are included on purpose, so door triggers can be hit. The results come back
            // unordered, hence the sort below.
            RaycastHit[] hits = Physics.RaycastAll(ray, range, Physics.AllLayers, QueryTriggerInteraction.Collide);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit candidate in hits)
            {
                // Skips the player's own colliders and anything whose root object is named
                // MinecraftRig, so the ray never stops on the player.
                if (controller.IsSelf(candidate.collider) || candidate.collider.transform.root.name == "MinecraftRig") continue;
                // Trigger volumes that carry a MinecraftEnvironmentVolume are passed through.
                // Other triggers still count as hits.
                if (candidate.collider.isTrigger && candidate.collider.GetComponent<MinecraftEnvironmentVolume>() != null) continue;
                hit = candidate;
                return true;
            }
            hit = default(RaycastHit);
            return false;
        }
        // The legacy path uses a single raycast with unlimited distance and the default query
        // settings.
        return Physics.Raycast(originalRay, out hit);
    }
}

/// <summary>
/// The negative execution order runs this component's Awake and Update before components that use
/// the default order.
/// </summary>
[DefaultExecutionOrder(-50)]
public class MinecraftInventory : MonoBehaviour
{
    /// <summary>
    /// Slot layout: 0–35 are main inventory, of which 0–8 are the hotbar; 36 is boots, 37 legs, 38
    /// chest, 39 helmet, and 40 is the offhand.
    /// </summary>
    public const int InventorySize = 36, HotbarSize = 9, BootsSlot = 36, LegsSlot = 37, ChestSlot = 38, HelmetSlot = 39, OffhandSlot = 40;
    /// <summary>
    /// The length must be OffhandSlot + 1 (41). EnsureSlots and GetSlot resize the array when it is
    /// anything else.
    /// </summary>
    public MinecraftItemStack[] slots = new MinecraftItemStack[41];
    /// <summary>
    /// This is the stack on the mouse cursor while the menu is open. Close returns it to the
    /// inventory or drops it.
    /// </summary>
    public MinecraftItemStack carried = new MinecraftItemStack();
    /// <summary>
    /// Hotbar index, kept in the range 0–8 by the key and scroll handling in Update.
    /// </summary>
    public int selected = 0;
    public bool IsOpen { get; private set; }
    public bool TextFieldFocused;
    /// <summary>
    /// Unscaled time of the last real close. It stays at -1 until the first close.
    /// </summary>
    public float lastCloseTime = -1f;
    private MinecraftIntegrationManager manager;
    /// <summary>
    /// Makes the school item import in EnterMode happen at most once for the life of this
    /// component.
    /// </summary>
    private bool importedSchoolItems;

    /// <summary>
    /// Clamping means that an out-of-range selected value reads slot 0 or slot 8 instead of an
    /// armor slot.
    /// </summary>
    public MinecraftItemStack Held { get { return GetSlot(Mathf.Clamp(selected, 0, 8)); } }
    public MinecraftItemStack Offhand { get { return GetSlot(OffhandSlot); } }
    public event Action Changed;
    public bool Creative { get { return manager != null && manager.isCreative; } }
    public bool Active { get { return manager != null && manager.isMinecraftMode; } }

    /// <summary>
    /// Adds the inventory UI, crafting and selected-name components to this object if they are
    /// missing.
    /// </summary>
    void Awake()
    {
        manager = GetComponent<MinecraftIntegrationManager>();
        EnsureSlots();
        if (GetComponent<MinecraftInventoryUI>() == null) gameObject.AddComponent<MinecraftInventoryUI>();
        if (GetComponent<MinecraftCrafting>() == null) gameObject.AddComponent<MinecraftCrafting>();
        if (GetComponent<MinecraftSelectedItemName>() == null) gameObject.AddComponent<MinecraftSelectedItemName>();
    }

    /// <summary>
    /// Array.Resize also creates the array when it is null. Null slots and unsupported spawn eggs
    /// are replaced with empty stacks, so such eggs disappear from the inventory and from the
    /// carried stack.
    /// </summary>
    public void EnsureSlots()
    {
        if (slots == null || slots.Length != OffhandSlot + 1) Array.Resize(ref slots, OffhandSlot + 1);
        for (int i = 0; i < slots.Length; i++)
            if (slots[i] == null || MinecraftItemRegistry.IsUnsupportedSpawnEgg(slots[i].id)) slots[i] = new MinecraftItemStack();
        if (carried == null || MinecraftItemRegistry.IsUnsupportedSpawnEgg(carried.id)) carried = new MinecraftItemStack();
    }

    public MinecraftItemStack GetSlot(int slot)
    {
        if (slots == null || slots.Length != OffhandSlot + 1) EnsureSlots();
        if (carried == null) carried = new MinecraftItemStack();
        // An out-of-range index returns a fresh empty stack that is not stored, so any change made
        // to it is lost.
        if (slot < 0 || slot > OffhandSlot) return new MinecraftItemStack();
        if (slots[slot] == null || MinecraftItemRegistry.IsUnsupportedSpawnEgg(slots[slot].id)) slots[slot] = new MinecraftItemStack();
        return slots[slot];
    }

    public void NotifyChanged() { if (Changed != null) Changed(); }

    /// <summary>
    /// School items are imported only when there is no universe state or it is not initialized yet.
    /// Each positive school item becomes one stack of count 1 and goes through Add.
    /// </summary>
    public void EnterMode()
    {
        EnsureSlots();
        if (!importedSchoolItems)
        {
            GameControllerScript gc = manager != null ? manager.GameController : null;
            MinecraftUniverseState state = GetComponent<MinecraftUniverseState>();
            if (gc != null && (state == null || !state.Initialized))
                for (int i = 0; i < gc.item.Length; i++)
                    if (gc.item[i] > 0) Add(new MinecraftItemStack(MinecraftItemRegistry.FromSchoolItem(gc.item[i]), 1));
            importedSchoolItems = true;
        }
        IsOpen = false;
        NotifyChanged();
    }

    public void ExitMode() { Close(); }

    /// <summary>
    /// Unlocks and shows the cursor for the menu. It does nothing outside Minecraft mode or for
    /// spectators.
    /// </summary>
    public void Open()
    {
        if (!Active || manager.isSpectator) return;
        IsOpen = true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>
    /// Workstation, container, beacon, mob menu and crafting sessions are closed every time. The
    /// rest runs only if the menu was open or something is carried.
    /// </summary>
    public void Close()
    {
        MinecraftWorkstations workstations = GetComponent<MinecraftWorkstations>();
        if (workstations != null) workstations.CloseSession();
        MinecraftContainers containers = GetComponent<MinecraftContainers>();
        if (containers != null) containers.CloseSession();
        MinecraftBeacons beacons = GetComponent<MinecraftBeacons>();
        if (beacons != null) beacons.CloseSession();
        MinecraftPassiveMobMenu passive = GetComponent<MinecraftPassiveMobMenu>();
        if (passive != null) passive.CloseSession();
        MinecraftCrafting crafting = GetComponent<MinecraftCrafting>();
        if (crafting != null) crafting.Close();
        if (!IsOpen && carried.IsEmpty) return;
        if (manager != null) manager.ConsumeGuiCloseInput();
        IsOpen = false;
        lastCloseTime = Time.unscaledTime;
        TextFieldFocused = false;
        if (!carried.IsEmpty)
        {
            int remaining = Add(carried);
            // Whatever Add cannot place is dropped. For example, 20 carried items with room for 12
            // puts 12 back and drops 8.
            if (remaining > 0) { MinecraftItemStack rest = carried.Clone(); rest.count = remaining; Drop(rest); }
            carried = new MinecraftItemStack();
        }
        NotifyChanged();
    }

    /// <summary>
    /// Leaving Minecraft mode closes an open menu. While a sign or a command block is being edited,
    /// every key here is ignored.
    /// </summary>
    void Update()
    {
        if (!Active) { if (IsOpen) Close(); return; }
        MinecraftSigns signs = GetComponent<MinecraftSigns>();
        if (signs != null && signs.IsEditing) return;
        MinecraftCommandBlockEntities commandBlockUi = GetComponent<MinecraftCommandBlockEntities>();
        if (commandBlockUi != null && commandBlockUi.IsEditing) return;
        bool chatOpen = MinecraftChatSystem.Instance != null && MinecraftChatSystem.Instance.isChatOpen;
        if (IsOpen)
        {
            // While the menu is open, only close keys are handled. Escape closes it even when a
            // text field has focus, but the inventory key does not.
            if ((!TextFieldFocused && MinecraftOptions.GetKeyDown("inventory")) || Input.GetKeyDown(KeyCode.Escape)) Close();
            return;
        }
        // Chat, world pause or death blocks opening the menu and all hotbar keys. This line
        // assumes a MinecraftPlayerStats component is present.
        if (chatOpen || manager.WorldPaused || manager.GetComponent<MinecraftPlayerStats>().IsDead) return;
        if (MinecraftOptions.GetKeyDown("inventory"))
        {
            MinecraftBoats boats = GetComponent<MinecraftBoats>();
            MinecraftEntityWorld entities = GetComponent<MinecraftEntityWorld>();
            // A boat, a ridden animal or a ridden llama inventory takes priority. The player
            // inventory opens only if none of them opened.
            if (((boats != null && boats.OpenRidingInventory()) || (entities != null && entities.OpenRidingAnimalInventory()) || (entities != null && entities.OpenRidingLlamaInventory())) == false)
                Open();
            return;
        }
        for (int i = 0; i < 9; i++)
        {
            if (MinecraftOptions.GetKeyDown("hotbar_" + (i + 1)))
            {
                // In creative mode, holding the save or load toolbar key turns the number key into
                // a saved-hotbar action instead of a slot selection.
                if (Creative && MinecraftOptions.GetKey("save_toolbar")) MinecraftSavedHotbars.Save(i, this);
                else if (Creative && MinecraftOptions.GetKey("load_toolbar")) MinecraftSavedHotbars.Load(i, this);
                else selected = i;
            }
        }
        int scrollSteps = MinecraftControlOptions.ScrollSteps(Input.GetAxis("Mouse ScrollWheel"));
        // C# % can return a negative number, hence the + 9. For example, selected 0 with one step
        // gives (-1 % 9 + 9) % 9 = 8.
        if (scrollSteps != 0) selected = ((selected - scrollSteps) % 9 + 9) % 9;
        if (MinecraftOptions.GetKeyDown("swap_offhand")) SwapOffhand();
        if (MinecraftOptions.GetKeyDown("drop") && !manager.isSpectator)
            DropSlot(selected, Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
    }

    /// <summary>
    /// Only armor slots 36–39 can be locked, and only by binding_curse, which creative mode
    /// ignores.
    /// </summary>
    public bool CanTake(int slot) { return slot < 36 || slot > HelmetSlot || Creative || GetSlot(slot).GetEnchantment("binding_curse") == 0; }
    /// <summary>
    /// An empty stack fits anywhere. Main and offhand slots accept any supported item. Armor slots
    /// need a definition whose equipmentSlot equals the slot index.
    /// </summary>
    public bool CanPlace(int slot, MinecraftItemStack stack)
    {
        if (slot < 0 || slot > OffhandSlot) return false;
        if (stack != null && !stack.IsEmpty && MinecraftItemRegistry.IsUnsupportedSpawnEgg(stack.id)) return false;
        if (stack == null || stack.IsEmpty || slot < 36 || slot == OffhandSlot) return true;
        return stack.Definition != null && stack.Definition.equipmentSlot == slot;
    }
    /// <summary>
    /// Armor slots hold one item. The main and offhand slots hold up to the item's MaxStack.
    /// </summary>
    private int Capacity(int slot, MinecraftItemStack stack) { return slot < 36 || slot >= OffhandSlot ? stack.MaxStack : 1; }
    /// <summary>
    /// Throws on a bad index or a wrong equipment slot. It stores a clone, with the count clamped
    /// to the slot's capacity.
    /// </summary>
    public void SetSlot(int slot, MinecraftItemStack stack)
    {
        if (slot < 0 || slot > OffhandSlot) throw new ArgumentOutOfRangeException("slot");
        if (!CanPlace(slot, stack)) throw new ArgumentException("Item cannot be placed in this equipment slot.");
        EnsureSlots();
        slots[slot] = stack == null || stack.IsEmpty ? new MinecraftItemStack() : stack.Clone();
        if (!slots[slot].IsEmpty) slots[slot].count = Math.Min(slots[slot].count, Capacity(slot, slots[slot]));
        NotifyChanged();
    }
    /// <summary>
    /// Unlike SetSlot, this skips the equipment-slot check and the capacity clamp, so a command can
    /// put 64 of any item into the helmet slot.
    /// </summary>
    public void SetSlotFromCommand(int slot, MinecraftItemStack stack)
    {
        if (slot < 0 || slot > OffhandSlot) throw new ArgumentOutOfRangeException("slot");
        if (stack != null && !stack.IsEmpty && MinecraftItemRegistry.IsUnsupportedSpawnEgg(stack.id))
            throw new ArgumentException("This spawn egg's entity is not implemented in the school.");
        EnsureSlots();
        slots[slot] = stack == null || stack.IsEmpty ? new MinecraftItemStack() : stack.Clone();
        NotifyChanged();
    }

    /// <summary>
    /// Removes at most what is there. Removing 15 from a stack of 10 returns 10 and leaves the slot
    /// as a fresh empty stack.
    /// </summary>
    public MinecraftItemStack Remove(int slot, int count = 1)
    {
        MinecraftItemStack stack = GetSlot(slot);
        if (count <= 0 || stack.IsEmpty) return new MinecraftItemStack();
        MinecraftItemStack removed = stack.Clone();
        removed.count = Math.Min(count, stack.count);
        stack.count -= removed.count;
        if (stack.IsEmpty) slots[slot] = new MinecraftItemStack();
        NotifyChanged();
        return removed;
    }

    /// <summary>
    /// Returns the count that did not fit. An unsupported spawn egg returns its whole count.
    /// Stacking order is the selected slot, then the offhand, then the other main slots, then empty
    /// main slots. The argument's count is never decremented here.
    /// </summary>
    public int Add(MinecraftItemStack stack)
    {
        EnsureSlots();
        if (stack == null || stack.IsEmpty) return 0;
        MinecraftBlockCatalog.NormalizeSchoolTile(stack);
        if (MinecraftItemRegistry.IsUnsupportedSpawnEgg(stack.id)) return stack.count;
        int remaining = stack.count;
        MergeInto(selected, stack, ref remaining); MergeInto(OffhandSlot, stack, ref remaining);
        for (int i=0;i<36&&remaining>0;i++) if (i!=selected) MergeInto(i, stack, ref remaining);
        // For example, 100 items with MaxStack 64 and no partial stacks fill the first empty slot
        // with 64 and the next with 36.
        for (int i=0;i<36&&remaining>0;i++) if (slots[i].IsEmpty) { slots[i]=stack.Clone(); slots[i].count=Math.Min(stack.MaxStack,remaining); remaining-=slots[i].count; }
        NotifyChanged(); return remaining;
    }

    /// <summary>
    /// Tops up only non-empty, stackable targets. Math.Max(0, …) keeps the accepted count from
    /// going negative when a target is already over capacity, for example after SetSlotFromCommand.
    /// </summary>
    private void MergeInto(int slot, MinecraftItemStack stack, ref int remaining)
    {
        MinecraftItemStack target = slots[slot];
        if (remaining <= 0 || target.IsEmpty || !target.CanStackWith(stack)) return;
        int accepted = Math.Min(remaining, Math.Max(0, Capacity(slot, stack)-target.count));
        target.count += accepted; remaining -= accepted;
    }

    /// <summary>
    /// maxCount below 0 removes every matching item. Exactly 0 only counts them, changing nothing
    /// and raising no event. A positive value caps the removal: with a cap of 10 and matching
    /// stacks of 6 and 8, it takes 6, then 4, then stops.
    /// </summary>
    public int Clear(Predicate<MinecraftItemStack> filter, int maxCount = -1)
    {
        EnsureSlots();
        int removed = 0;
        for (int i=0;i<slots.Length;i++)
        {
            MinecraftItemStack stack = slots[i];
            if(!stack.IsEmpty&&(filter==null||filter(stack)))
            {
                int count=maxCount<=0?stack.count:Math.Min(stack.count,maxCount-removed);
                if(maxCount!=0) { stack.count-=count; if(stack.IsEmpty) slots[i]=new MinecraftItemStack(); }
                removed+=count; if(maxCount>0&&removed>=maxCount) break;
            }
        }
        // The carried stack is cleared last and only if the cap is not reached yet. It keeps its
        // object even when its count reaches 0.
        if(!carried.IsEmpty&&(filter==null||filter(carried))&&(maxCount<=0||removed<maxCount))
        {
            int count=maxCount<=0?carried.count:Math.Min(carried.count,maxCount-removed);
            if(maxCount!=0) carried.count-=count;
            removed+=count;
        }
        if(maxCount!=0) NotifyChanged();
        return removed;
    }

    /// <summary>
    /// Swaps the two stack objects, so it also works when either hand is empty.
    /// </summary>
    public void SwapOffhand() { MinecraftItemStack held=Held; slots[selected]=Offhand; slots[OffhandSlot]=held; NotifyChanged(); }

    public void SwapWithHotbar(int slot, int hotbar)
    {
        if (slot < 0 || slot > OffhandSlot || hotbar < 0 || hotbar >= 9 || !CanTake(slot) || !CanPlace(slot, GetSlot(hotbar))) return;
        // Armor slots hold one item, so a hotbar stack of more than one is refused.
        if (slot >= 36 && slot < OffhandSlot && GetSlot(hotbar).count > 1) return;
        MinecraftItemStack stack = slots[slot];
        slots[slot] = slots[hotbar];
        slots[hotbar] = stack;
        NotifyChanged();
    }

    public void Click(int slot, bool right, bool shift = false)
    {
        EnsureSlots();
        // A click outside the slots drops the carried stack, or a single item on a right click.
        if (slot < 0) { if (!carried.IsEmpty) { MinecraftItemStack loose = carried.Clone(); loose.count = right ? 1 : carried.count; carried.count -= loose.count; Drop(loose); } NotifyChanged(); return; }
        if (slot > OffhandSlot) return;
        if (shift) { QuickMove(slot); return; }
        MinecraftItemStack stack = slots[slot];
        if (carried.IsEmpty)
        {
            if (stack.IsEmpty || !CanTake(slot)) return;
            // A right click picks up half, rounded up: 7 gives 4 and leaves 3.
            carried = Remove(slot, right ? (stack.count + 1) / 2 : stack.count);
        }
        else if (stack.IsEmpty || stack.CanStackWith(carried))
        {
            if (!CanPlace(slot, carried)) return;
            // A right click places one item. A left click places as many as fit. For example,
            // carrying 40 onto 50 of MaxStack 64 places 14.
            int amount = Math.Min(right ? 1 : carried.count, Math.Max(0, Capacity(slot, carried) - stack.count));
            if (stack.IsEmpty) { slots[slot] = carried.Clone(); slots[slot].count = 0; }
            slots[slot].count += amount; carried.count -= amount;
        }
        else if (CanTake(slot) && CanPlace(slot, carried) && carried.count <= Capacity(slot, carried)) { slots[slot] = carried; carried = stack; }
        if (carried.IsEmpty) carried = new MinecraftItemStack();
        NotifyChanged();
    }

    public void QuickMove(int slot)
    {
        if (!CanTake(slot)) return;
        MinecraftItemStack stack = GetSlot(slot);
        if (stack.IsEmpty) return;
        MinecraftItemDefinition definition = stack.Definition;
        int equipment = definition != null ? definition.equipmentSlot : -1;
        // Armor and other equippable items in the main inventory go into their empty equipment
        // slot first, one item at a time.
        if (slot < 36 && equipment >= 36 && equipment <= OffhandSlot && GetSlot(equipment).IsEmpty) { slots[equipment] = Remove(slot, 1); NotifyChanged(); return; }
        // The target range depends on the source: hotbar 0–8 goes to 9–35, main 9–35 goes to 0–8,
        // and armor or offhand goes to 0–35.
        int start = slot < 9 ? 9 : 0, end = slot < 9 ? 36 : (slot < 36 ? 9 : 36);
        int remaining = stack.count;
        for (int i=start;i<end&&remaining>0;i++) MergeInto(i, stack, ref remaining);
        for (int i=start;i<end&&remaining>0;i++) if (slots[i].IsEmpty) { slots[i]=stack.Clone(); slots[i].count=Math.Min(stack.MaxStack,remaining); remaining-=slots[i].count; }
        stack.count = remaining;
        if (stack.IsEmpty) slots[slot] = new MinecraftItemStack();
        NotifyChanged();
    }

    public void CollectMatching()
    {
        if (carried.IsEmpty) return;
        // Pulls matching items from every slot that can be taken from, until the carried stack
        // reaches MaxStack.
        for (int i=0;i<slots.Length&&carried.count<carried.MaxStack;i++) if(CanTake(i)&&slots[i].CanStackWith(carried)) carried.count+=Remove(i,carried.MaxStack-carried.count).count;
        NotifyChanged();
    }

    public void Distribute(IList<int> targets, bool oneEach)
    {
        if (carried.IsEmpty || targets.Count == 0) return;
        // The split is even and rounds down. 10 items over 3 slots gives 3 each and keeps 1
        // carried. With fewer items than targets, each is 0 and nothing moves.
        int each = oneEach ? 1 : carried.count / targets.Count;
        if (each == 0) return;
        foreach (int slot in targets) if (!carried.IsEmpty&&CanPlace(slot,carried)) {
            MinecraftItemStack stack=GetSlot(slot);
            if(stack.IsEmpty||stack.CanStackWith(carried)) {
                // When capacity minus the existing count is 0 or less, moved is not positive and
                // the slot is skipped.
                int moved=Math.Min(carried.count,Math.Min(each,Capacity(slot,carried)-stack.count));
                if(moved>0) { if(stack.IsEmpty) { slots[slot]=carried.Clone(); slots[slot].count=0; } slots[slot].count+=moved; carried.count-=moved; }
            }
        }
        if (carried.IsEmpty) carried = new MinecraftItemStack();
        NotifyChanged();
    }

    /// <summary>
    /// Only armor worn in its own equipment slot counts, so pieces placed by a command into the
    /// wrong slot add nothing. The same applies to Toughness and KnockbackResistance.
    /// </summary>
    public float Armor { get { float value=0; for(int i=36;i<OffhandSlot;i++) if(!GetSlot(i).IsEmpty&&slots[i].Definition!=null&&slots[i].Definition.equipmentSlot==i) value+=slots[i].Definition.armor; return value; } }
    public float Toughness { get { float value=0; for(int i=36;i<OffhandSlot;i++) if(!GetSlot(i).IsEmpty&&slots[i].Definition!=null&&slots[i].Definition.equipmentSlot==i) value+=slots[i].Definition.toughness; return value; } }
    public float KnockbackResistance { get { float value=0; for(int i=36;i<OffhandSlot;i++) if(!GetSlot(i).IsEmpty&&slots[i].Definition!=null&&slots[i].Definition.equipmentSlot==i) value+=slots[i].Definition.knockbackResistance; return value; } }
    /// <summary>
    /// sum adds the level from every armor slot. Otherwise it returns the highest single level.
    /// </summary>
    public int GetArmorEnchantment(string id,bool sum=true) { int value=0; for(int i=36;i<OffhandSlot;i++) value=sum?value+GetSlot(i).GetEnchantment(id):Math.Max(value,GetSlot(i).GetEnchantment(id)); return value; }
    /// <summary>
    /// Each damage point is rolled on its own against the unbreaking negation chance. For
    /// unbreaking 3, a tool ignores a point with chance 3/4 and armor with 6/20. When damage
    /// reaches MaxDamage, one item is consumed and damage resets. Returns the damage applied.
    /// </summary>
    public int DamageSlot(int slot,int amount=1)
    {
        MinecraftItemStack stack=GetSlot(slot); if(amount<=0||stack.IsEmpty||stack.MaxDamage<=0||stack.Unbreakable||Creative) return 0;
        int damage = 0; int unbreaking = stack.GetEnchantment("unbreaking");
        for (int i=0;i<amount;i++)
        {
            float negation = stack.Definition!=null&&stack.Definition.armor>0 ? 2f*unbreaking/(5f*unbreaking+5f): (float)unbreaking/(unbreaking+1);
            if (unbreaking <= 0 || UnityEngine.Random.value >= negation) damage++;
        }
        stack.damage+=damage; if(stack.damage>=stack.MaxDamage){stack.count--;stack.damage=0;if(stack.IsEmpty)slots[slot]=new MinecraftItemStack();}
        NotifyChanged(); return damage;
    }

    public void DropSlot(int slot, bool entireStack)
    {
        if (!CanTake(slot)) return;
        MinecraftItemStack stack = GetSlot(slot);
        if (stack.IsEmpty) return;
        Drop(Remove(slot, entireStack ? stack.count : 1));
        // The arm swing plays only when dropping through the hotbar key, not from the open menu.
        if (!IsOpen) { MinecraftPlayerController controller = GetComponent<MinecraftPlayerController>(); if (controller != null) controller.TriggerSwing(); }
    }

    public void Drop(MinecraftItemStack stack)
    {
        if (stack == null || stack.IsEmpty) return;
        int remaining = stack.count;
        // The stack is split into MaxStack-sized entities. For example, 150 items with MaxStack 64
        // spawn 64, 64 and 22.
        while (remaining > 0) { MinecraftItemStack part = stack.Clone(); part.count = Math.Min(stack.MaxStack, remaining); remaining -= part.count; MinecraftDroppedItem.Spawn(this, part); }
    }
    public void DropStack(MinecraftItemStack stack) { Drop(stack); }

    /// <summary>
    /// Closes the same sessions as Close. It drops every slot and the carried stack regardless of
    /// binding_curse, deletes items with vanishing_curse, and sets IsOpen false directly without
    /// Close's input and time handling.
    /// </summary>
    public void DropAllOnDeath()
    {
        MinecraftWorkstations workstations = GetComponent<MinecraftWorkstations>();
        if (workstations != null) workstations.CloseSession();
        MinecraftContainers containers = GetComponent<MinecraftContainers>();
        if (containers != null) containers.CloseSession();
        MinecraftBeacons beacons = GetComponent<MinecraftBeacons>();
        if (beacons != null) beacons.CloseSession();
        MinecraftPassiveMobMenu passive = GetComponent<MinecraftPassiveMobMenu>();
        if (passive != null) passive.CloseSession();
        MinecraftCrafting crafting = GetComponent<MinecraftCrafting>();
        if (crafting != null) crafting.Close();
        for (int i=0;i<slots.Length;i++)
        {
            MinecraftItemStack stack=slots[i];
            if (!stack.IsEmpty) { if (stack.GetEnchantment("vanishing_curse")==0) Drop(stack); slots[i]=new MinecraftItemStack(); }
        }
        if (!carried.IsEmpty&&carried.GetEnchantment("vanishing_curse")==0) Drop(carried);
        carried=new MinecraftItemStack(); IsOpen=false; NotifyChanged();
    }
}
