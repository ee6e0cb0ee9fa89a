/*
 * Runs every container block in the world and the container screen the player has open. OnPlaced
 * attaches a MinecraftContainerBlock to a placed block, sizes its slots and records it in a shared
 * set. Tick then drives each block by kind: furnace cooking, hopper transfers, brewing, dispenser
 * firing, shelf power, jukebox playback and shulker lids. TryInteract or OpenExternal fill the
 * session state, which the inventory UI reads and edits through flat slot indices (GetSlot, Click,
 * QuickMove, Swap); Update and CloseSession tear it down. Removal drops, pick-block copies and
 * comparator output read the same per-block slot arrays.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Globalization;
using SchoolMinecraft;
using UnityEngine;

/// <summary>
/// One component serves every container in the scene. Sibling components are found lazily by
/// Resolve, so public entry points call Resolve before using manager, inventory, world or redstone.
/// Most methods expect OnPlaced to have attached a MinecraftContainerBlock to a block before they
/// work on it.
/// </summary>
public sealed class MinecraftContainers : MonoBehaviour
{
    /// <summary>
    /// GetKind maps block ids onto these values. None means the block is not a container, and
    /// nearly every entry point returns early on it.
    /// </summary>
    public enum Kind { None, Chest, EnderChest, Barrel, Shulker, Hopper, Dispenser, Dropper, Furnace, Jukebox, Pot, Bookshelf, Shelf, Brewing }

    /// <summary>
    /// Matches needs a non-empty stack whose id is listed in items. When potions is null or empty,
    /// any potion id is accepted; otherwise the stack's potion id must also be listed.
    /// </summary>
    [Serializable] private sealed class BrewIngredient {
        public string[] items; public string[] potions;
        public bool Matches(MinecraftItemStack stack, string potion) { return stack != null && !stack.IsEmpty && Array.IndexOf(items, stack.id) >= 0 && (potions == null || potions.Length == 0 || Array.IndexOf(potions, potion) >= 0); }
    }
    /// <summary>
    /// result is not read from JSON. LoadBrewing decodes it once from output, and brewing hands out
    /// clones of it.
    /// </summary>
    [Serializable] private sealed class BrewRecipe { public string id, output; public BrewIngredient input, reagent; [NonSerialized] public MinecraftItemStack result; }
    [Serializable] private sealed class BrewCatalog { public BrewRecipe[] recipes; }
    /// <summary>
    /// Stays null until LoadBrewing runs, and LoadBrewing uses that null as its only "not loaded
    /// yet" test.
    /// </summary>
    private static BrewRecipe[] brewingRecipes;
    /// <summary>
    /// Keyed by input item id plus a newline plus reagent item id. A key can hold several recipes
    /// because RecipeFor still has to check potion contents, and the first recipe that matches
    /// wins.
    /// </summary>
    private static readonly Dictionary<string, List<BrewRecipe>> brewByInput = new Dictionary<string, List<BrewRecipe>>();
    private static readonly HashSet<string> brewingReagents = new HashSet<string>();
    /// <summary>
    /// Starts with the bottle ids. LoadBrewing adds every recipe input id, so bottle slots also
    /// accept any item the catalog uses as an input.
    /// </summary>
    private static readonly HashSet<string> brewingInputs = new HashSet<string> { "minecraft:potion", "minecraft:splash_potion", "minecraft:lingering_potion", "minecraft:glass_bottle" };
    private readonly HashSet<MinecraftContainerBlock> blocks = new HashSet<MinecraftContainerBlock>();
    /// <summary>
    /// A single 27-slot array that every ender chest shares while it is open through this
    /// component. SessionSlot routes to it, and StorageSlots and InsertAutomation never touch it,
    /// so hoppers and comparators ignore ender chests.
    /// </summary>
    private readonly MinecraftItemStack[] ender = MinecraftContainerContents.Empty(27);
    /// <summary>
    /// These four fields are set together in OpenExternal and cleared together in CloseSession.
    /// While externalItems is non-null it takes priority over session in IsOpen, Current,
    /// SlotCount, Title and SessionSlot.
    /// </summary>
    private MinecraftItemStack[] externalItems;
    private string externalTitle;
    private Func<Vector3> externalPosition;
    private Func<bool> externalValid;
    /// <summary>
    /// The blocks currently open, in display order. For a double chest the half whose partner is
    /// typed "left" goes first, matching GolemHalves and StorageSlots, so flat slot 0-26 is one
    /// half and 27-53 the other.
    /// </summary>
    private readonly List<MinecraftContainerBlock> session = new List<MinecraftContainerBlock>();
    private MinecraftIntegrationManager manager;
    private MinecraftInventory inventory;
    private MinecraftBlockWorld world;
    private MinecraftRedstoneWorld redstone;
    /// <summary>
    /// Counts ticks that Tick actually ran. HopperTick stamps it into ticked, and InsertAutomation
    /// compares the two to choose a hopper cooldown.
    /// </summary>
    private int ticks;

    // Dispenser/Dropper behavior: redstone wakeups, facing item handlers, projectile spread,
    // spawn eggs, liquids, boats, minecarts and equipment placement.
    private void DispenserTick(MinecraftContainerBlock d) {
        // Power is read at the block's own cell and also at the cell above it.
        bool powered = redstone != null && (redstone.GetSignal(d.Block.cell) > 0 || redstone.GetSignal(d.Block.cell + Vector3Int.up) > 0);
        // Only the rising edge schedules a shot, four ticks ahead, and sets the triggered
        // property. Staying powered never reschedules, and the falling edge only clears the
        // property.
        if (powered && !d.powered) { d.scheduled = 4; Change(d, "triggered", "true"); }
        else if (!powered && d.powered) Change(d, "triggered", "false");
        d.powered = powered;
        // A value of -1 means idle. Trace after an edge sets 4: the next four calls count
        // 4→3→2→1→0 and return; the fifth sees 0, fails the post-decrement test and dispenses.
        if (d.scheduled < 0) return;
        if (d.scheduled-- > 0) return;
        d.scheduled = -1;
        Dispense(d);
    }

    private void Dispense(MinecraftContainerBlock d) {
        int  chosen = -1, seen = 0;
        // Reservoir sampling picks one non-empty slot uniformly. The n-th non-empty slot replaces
        // the choice with chance 1/n, so with three filled slots each ends up chosen with
        // probability 1/3.
        for (int i = 0; i < d.items.Length; i++) if (!d.items[i].IsEmpty && UnityEngine.Random.Range(0, ++seen) == 0) chosen = i;
        // Nothing is chosen when every slot is empty. Only the fail sound plays, and NotifyChanged
        // is not called.
        if (chosen < 0) { MinecraftAudio.PlayAt("block.dispenser.fail", d.transform.position); return; }
        MinecraftItemStack item = d.items[chosen];
        // Unknown or missing facing falls back to "north", which Direction maps to
        // Vector3Int.back.
        Vector3Int direction = Direction(State(d.Block, "facing", "north"));
        Vector3Int front = d.Block.cell + direction;
        // The launch point is the block centre moved 0.7 blocks along the facing, then scaled by
        // 2.5 into world position, as cell positions are elsewhere in this class.
        Vector3  muzzle = ((Vector3)d.Block.cell + Vector3.one * 0.5f + (Vector3)direction * 0.7f) * 2.5f;
        bool     dropper = GetKind(d.Block.blockId) == Kind.Dropper;
        // A dropper with a container in front always returns inside this branch. One item goes
        // through the face opposite the facing and is removed only if fully accepted; if the
        // target is full nothing moves, but the dispense sound still plays. With no container in
        // front the switch below is skipped, so the item is ejected.
        if (dropper) {
            MinecraftContainerBlock target = At(front);
            if (target != null) { var moved = item.Clone(); moved.count = 1; if (InsertAutomation(target, moved, -direction) == 0) item.count--; MinecraftAudio.PlayAt("block.dispenser.dispense", d.transform.position); NotifyChanged(); return; }
        }
        // ok means one item is consumed. projectile means a behaviour handled the item, so it is
        // not ejected even when that behaviour failed. playSound picks a launch or dispense sound
        // over the fail sound. returned names an item that comes back, such as an empty bucket.
        bool ok = false, playSound = true, projectile = false; string returned = null;
        if (!dropper) switch (item.id) {
            case "minecraft:arrow": case "minecraft:tipped_arrow": case "minecraft:spectral_arrow":
            case "minecraft:snowball": case "minecraft:splash_potion": case "minecraft:lingering_potion":
                // The shot starts slightly above the muzzle, and success depends on what
                // MinecraftCombat reports.
                projectile = ok = GetComponent<MinecraftCombat>().DispenseProjectile(item, new Ray(muzzle + Vector3.up * 0.1f * 2.5f, direction));
                break;
            case "minecraft:egg": case "minecraft:blue_egg": case "minecraft:brown_egg":
                // Each axis gets its own Spread(6) jitter; the result is then scaled by 1.1 into
                // the egg's velocity.
                Vector3 eggDirection = (Vector3)direction + new Vector3(Spread(6), Spread(6), Spread(6));
                GetComponent<MinecraftEntityWorld>().SpawnEggProjectile(muzzle + Vector3.up * 0.1f * 2.5f, new SchoolMinecraft.DVec(eggDirection.x, eggDirection.y, eggDirection.z) * 1.1, item, false);
                projectile = ok = true;
                break;
            default:
                if (item.id.EndsWith("_spawn_egg", StringComparison.Ordinal)) {
                    // Strips the ten-character "_spawn_egg" suffix, so "minecraft:pig_spawn_egg"
                    // becomes the entity id "minecraft:pig".
                    string kind = item.id.Substring(0, item.id.Length - 10);
                    var entity = GetComponent<MinecraftEntityWorld>().Summon(kind, ((Vector3)front + new Vector3(0.5f, 0, 0.5f)) * 2.5f, true, "temperate");
                    // projectile is set before the outcome is known. A failed summon keeps the egg
                    // in the slot and plays the fail sound rather than ejecting it.
                    projectile = true;
                    playSound = ok = entity != null;
                } else if (item.id == "minecraft:tnt") { projectile = true; playSound = ok = MinecraftExplosives.Prime(((Vector3)front + new Vector3(0.5f, 0, 0.5f)) * 2.5f, 80) != null; }
                else if (item.id == "minecraft:water_bucket" || item.id == "minecraft:lava_bucket") { var fluids = GetComponent<MinecraftFluids>(); if (fluids != null && fluids.PlaceSource(front, item.id == "minecraft:water_bucket" ? "minecraft:water" : "minecraft:lava")) { projectile = ok = true; returned = "minecraft:bucket"; MinecraftAudio.PlayAt(item.id == "minecraft:water_bucket" ? "item.bucket.empty" : "item.bucket.empty_lava", muzzle); } }
                else if (item.id == "minecraft:bucket") { var fluids = GetComponent<MinecraftFluids>(); if (fluids != null && fluids.ScoopSource(front, out string fluid)) { projectile = ok = true; returned = fluid == "minecraft:water" ? "minecraft:water_bucket" : "minecraft:lava_bucket"; MinecraftAudio.PlayAt(fluid == "minecraft:water" ? "item.bucket.fill" : "item.bucket.fill_lava", muzzle); } }
                else if (item.id == "minecraft:flint_and_steel") {
                    // Flint and steel is never ejected and never counted down through ok. Its use
                    // only costs durability, and a failed ignition plays the fail sound.
                    projectile = true;
                    var target = world.BlockAt(front);
                    // A TNT block in front is primed with fuse 80. Anything else is handed to
                    // MinecraftFire.Ignite, and a missing fire component counts as failure.
                    playSound = target != null && target.blockId == "minecraft:tnt"
                        ? MinecraftExplosives.PrimeBlock(target, 80, true) != null
                        : GetComponent<MinecraftFire>()?.Ignite(front) == true;
                    // Damage is taken with chance 1/(unbreaking+1); with Unbreaking III that is 1
                    // in 4. Reaching MaxDamage removes the item by lowering its count.
                    if (playSound && !item.Unbreakable && UnityEngine.Random.Range(0, item.GetEnchantment("unbreaking") + 1) == 0) { item.damage++; if (item.damage >= item.MaxDamage) item.count--; }
                } else if (MinecraftBoats.IsBoat(item.id)) {
                    var fluids = GetComponent<MinecraftFluids>();
                    var liquid = fluids.At(front);
                    // surface is non-empty water in the front cell. The other case is an empty
                    // front cell with water one cell below. If neither holds, projectile stays
                    // false and the boat is ejected as an item.
                    bool surface = liquid.kind == "minecraft:water" && !liquid.Empty, ice = world.BlockAt(front) == null && fluids.At(front + Vector3Int.down).kind == "minecraft:water";
                    if (surface || ice) {
                        Vector3 center = (Vector3)d.Block.cell + Vector3.one * 0.5f;
                        const float distance = 1.25f;
                        // The boat is set 1.25 blocks out horizontally, 1.125 blocks per unit of
                        // vertical facing, and raised one more block when placed on surface water.
                        Vector3 position = new Vector3(center.x + direction.x * distance, center.y + direction.y * 1.125f + (surface ? 1 : 0), center.z + direction.z * distance) * 2.5f;
                        // The yaw is taken from the facing with Atan2(x, z), so a south-facing
                        // dispenser (0,0,1) gives 0 degrees.
                        GetComponent<MinecraftBoats>().Spawn(item.id, position, Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg);
                        projectile = ok = true;
                    }
                } else if (item.id == "minecraft:minecart") {
                    var atFront = world.BlockAt(front);
                    var below = world.BlockAt(front + Vector3Int.down);
                    bool direct = atFront != null && MinecraftRails.IsRail(atFront.blockId);
                    // A cart can be dropped onto a rail one cell below when the front cell is
                    // empty. A rail inside the front cell is used directly.
                    bool droppedOntoRail = atFront == null && below != null && MinecraftRails.IsRail(below.blockId);
                    if (direct || droppedOntoRail) {
                        bool ascending = MinecraftRails.Shape(direct ? atFront : below).StartsWith("ascending_", StringComparison.Ordinal);
                        // Direct rail: +0.6 if ascending, else +0.1. Rail below: -0.4 when
                        // ascending and the dispenser does not face down, else -0.9. For example,
                        // an east-facing dispenser onto a flat rail in front spawns at cell.y +
                        // 0.1.
                        float verticalOffset = direct ? ascending ? 0.6f : 0.1f : direction != Vector3Int.down && ascending ? -0.4f : -0.9f;
                        Vector3 center = (Vector3)d.Block.cell + Vector3.one * 0.5f;
                        Vector3 position = new Vector3(center.x + direction.x * 1.125f, d.Block.cell.y + direction.y + verticalOffset, center.z + direction.z * 1.125f) * 2.5f;
                        GetComponent<MinecraftRails>().SpawnCart(position);
                        projectile = ok = true;
                    }
                } else if (item.Definition != null && item.Definition.equipmentSlot >= 36 &&
                           item.Definition.equipmentSlot <= 39) {
                    int equipmentSlot = item.Definition.equipmentSlot;
                    var player = manager.minecraftController.Simulation;
                    Vector3 playerPosition = manager.minecraftController.ToWorld(player.position);
                    Bounds playerBounds = new Bounds(playerPosition + Vector3.up * (float)player.Height * 0.5f * 2.5f, new Vector3(.6f, (float)player.Height, .6f) * 2.5f);
                    // Despite its name, this box is the front cell, not the dispenser's own cell.
                    Bounds dispenser = new Bounds((front + Vector3.one * .5f) * 2.5f, Vector3.one * 2.5f);
                    // Equips only when that player slot is empty and the player's body box
                    // overlaps the front cell. Otherwise projectile stays false and the item is
                    // ejected.
                    if (inventory.GetSlot(equipmentSlot).IsEmpty && playerBounds.Intersects(dispenser)) {
                        MinecraftItemStack equipped = item.Clone(); equipped.count = 1;
                        inventory.SetSlot(equipmentSlot, equipped); projectile = ok = true;
                    }
                } else if (IsShulker(item.id)) {
                    projectile = true;
                    var kindState = MinecraftBlockCatalog.State(item.id);
                    // A vertical dispenser places the box facing its own direction. A horizontal
                    // one uses its own facing when the cell under the target is empty, otherwise
                    // "up".
                    kindState["facing"] = direction == Vector3Int.down ? "down" : direction == Vector3Int.up ? "up" : world.BlockAt(front + Vector3Int.down) == null ? State(d.Block, "facing", "north") : "up";
                    // PlaceFromFalling reports success. On success, OnPlaced applies the item's
                    // stored contents and name to the new box; on failure the item stays and the
                    // fail sound plays.
                    playSound = world.PlaceFromFalling(front, item.id, kindState);
                    if (playSound) { OnPlaced(world.BlockAt(front), item); ok = true; }
                }
                break;
        }
        // Any item no branch claimed is ejected one at a time. This also covers dropper output
        // with no container in front.
        if (!projectile) { var drop = item.Clone(); drop.count = 1; EjectItem(drop, muzzle, direction); ok = true; }
        // If consuming one item empties the slot, the returned item takes that slot. Otherwise it
        // is pushed into the dispenser's own slots, and whatever does not fit is ejected.
        if (ok) { item.count--; if (returned != null) { var result = new MinecraftItemStack(returned, 1); if (item.IsEmpty) d.items[chosen] = result; else { InsertAutomation(d, result, Vector3Int.zero); if (!result.IsEmpty) EjectItem(result, muzzle, direction); } } }
        // Normalises a slot emptied above into a fresh empty stack.
        if (d.items[chosen].IsEmpty) d.items[chosen] = new MinecraftItemStack();
        MinecraftAudio.PlayAt(playSound ? projectile ? "block.dispenser.launch" : "block.dispenser.dispense" : "block.dispenser.fail", d.transform.position);
        NotifyChanged();
    }

    /// <summary>
    /// The difference of two Random.value draws lies in (-1, 1) and clusters around 0. It is scaled
    /// by the uncertainty and a fixed factor.
    /// </summary>
    private static float Spread(float uncertainty) { return 0.0172275f * uncertainty * (UnityEngine.Random.value - UnityEngine.Random.value); }
    private void EjectItem(MinecraftItemStack item, Vector3 muzzle, Vector3Int direction) {
        // Horizontal speed is 0.2 to 0.3 along the facing. The vertical speed is always 0.2 plus
        // jitter, so up and down dispensers eject with no horizontal push beyond the jitter.
        float speed = UnityEngine.Random.value * .1f + .2f;
        // The spawn point sits slightly lower for horizontal facings than for vertical ones.
        var entity = MinecraftDroppedItem.SpawnAt(inventory, item, muzzle - Vector3.up * (direction.y == 0 ? .15625f : .125f) * 2.5f, 10);
        entity.SetVelocity(new SchoolMinecraft.DVec(direction.x * speed + Spread(6), .2 + Spread(6), direction.z * speed + Spread(6)));
    }

    /// <summary>
    /// Loads once per process into the static tables; every brewing lookup calls this first. A
    /// missing resource leaves an empty recipe array, so nothing can brew.
    /// </summary>
    private static void LoadBrewing() {
        if (brewingRecipes != null) return;
        var text = Resources.Load<TextAsset>("MinecraftData/brewing26_3");
        brewingRecipes = text == null ? Array.Empty<BrewRecipe>() : JsonUtility.FromJson<BrewCatalog>(text.text).recipes;
        // Every pairing of an input id with a reagent id gets its own key. A recipe with inputs
        // [potion, splash_potion] and reagents [x] is filed under two keys. The input and reagent
        // sets feed slot acceptance.
        foreach (var recipe in brewingRecipes) { recipe.result = MinecraftContainerContents.DecodeItem(recipe.output); foreach (var input in recipe.input.items) { brewingInputs.Add(input); foreach (var reagent in recipe.reagent.items) { var key = input + "\n" + reagent; if (!brewByInput.TryGetValue(key, out var list)) brewByInput[key] = list = new List<BrewRecipe>(); list.Add(recipe); } } foreach (var reagent in recipe.reagent.items) brewingReagents.Add(reagent); }
    }

    private static BrewRecipe RecipeFor(MinecraftItemStack bottle, MinecraftItemStack ingredient) {
        LoadBrewing();
        // Returns null for empty stacks or when no recipe is filed under this exact item-id pair.
        if (bottle == null || bottle.IsEmpty || ingredient == null || ingredient.IsEmpty || !brewByInput.TryGetValue(bottle.id + "\n" + ingredient.id, out var options)) return null;
        var potion = MinecraftProjectile.PotionId(bottle); var reagent = MinecraftProjectile.PotionId(ingredient);
        // Narrows by potion contents. The first recipe in catalog order whose input and reagent
        // both match wins.
        foreach (var recipe in options) if (recipe.input.Matches(bottle, potion) && recipe.reagent.Matches(ingredient, reagent)) return recipe;
        return null;
    }
    private static bool IsBrewingInput(MinecraftItemStack stack) { LoadBrewing(); return stack != null && !stack.IsEmpty && brewingInputs.Contains(stack.id); }
    private static bool IsBrewingReagent(MinecraftItemStack stack) { LoadBrewing(); return stack != null && !stack.IsEmpty && brewingReagents.Contains(stack.id); }
    // minecraft:brewing_fuel component: uses and speed_multiplier are both required.
    public static void DecodeBrewingFuel(string raw, out int uses, out float speed) {
        // The component text is parsed into a key/value map before either field is read.
        var values = MinecraftCommandDispatcher.ComponentMap(raw);
        // A fuel component that lacks either key is rejected by throwing. BrewingFuel catches this
        // and treats the stack as no fuel.
        if (!values.TryGetValue("uses", out string rawUses) || !values.TryGetValue("speed_multiplier", out string rawSpeed)) throw new MinecraftCommandException("Brewing fuel requires uses and speed_multiplier");
        // uses accepts an SNBT integer. Otherwise it is read as an id: the named default id gives
        // 20, and any other text gives 0.
        if (!MinecraftCommandDispatcher.TrySnbtInt(rawUses, out uses)) { string textUses = MinecraftCommandReader.NormalizeId(MinecraftCommandDispatcher.SnbtString(rawUses, false)); uses = textUses == "minecraft:brewing/uses_default" ? 20 : 0; }
        // Trailing f, F, d or D suffixes are trimmed and the value is parsed in the invariant
        // culture, so "1.5f" gives 1.5. Text that does not parse falls back to a speed of 1.
        if (!float.TryParse(rawSpeed.TrimEnd('f', 'F', 'd', 'D'), NumberStyles.Float, CultureInfo.InvariantCulture, out speed)) { MinecraftCommandReader.NormalizeId(MinecraftCommandDispatcher.SnbtString(rawSpeed, false)); speed = 1; }
        // Runs after the fallback, so only a parsed NaN or infinite value is rejected.
        if (float.IsNaN(speed) || float.IsInfinity(speed)) throw new MinecraftCommandException("Brewing speed must be finite");
    }
    private static bool BrewingFuel(MinecraftItemStack stack, out int uses, out float speed) {
        // Defaults are 20 uses at speed 1; empty or null stacks are not fuel.
        uses = 20; speed = 1; if (stack == null || stack.IsEmpty) return false;
        // A brewing_fuel component overrides the item id. A malformed component makes the stack
        // not fuel, even for blaze powder.
        if (stack.components.TryGetValue("minecraft:brewing_fuel", out string raw)) try { DecodeBrewingFuel(raw, out uses, out speed); return true; } catch (MinecraftCommandException) { return false; }
        // Blaze powder without the component uses the defaults set above.
        return stack.id == "minecraft:blaze_powder";
    }
    private void InitializeBrewing(MinecraftContainerBlock data, bool first, bool applying) {
        if (GetKind(data.Block.blockId) != Kind.Brewing) return;
        // Totals are seeded only on first registration. They are used for progress display values
        // and are overwritten when fuel is used or brewing starts.
        if (first) { data.totalBrewTime = 400; data.totalBrewFuel = 20; data.brewSpeed = 1; }
        // The bottle properties must follow the slots after items are allocated or replaced from
        // an item's container component.
        if (first || applying) UpdateBrewingBottles(data);
    }
    private void UpdateBrewingBottles(MinecraftContainerBlock data) {
        Dictionary<string,string> state = null;
        // Slots 0 to 2 are the bottle slots. The state dictionary is copied only at the first
        // differing has_bottle_N property, so unchanged bottles cause no state update.
        for (int i = 0; i < 3; i++) { string key = "has_bottle_" + i, value = data.items[i].IsEmpty ? "false" : "true"; if (State(data.Block, key, "") != value) { (state ??= new Dictionary<string,string>(data.Block.state))[key] = value; } }
        if (state != null) world.UpdatePlacedState(data.Block, state, true);
    }
    private void BrewTick(MinecraftContainerBlock data) {
        // Refuels only when the fuel counter is spent, consuming one item from slot 4. Negative
        // uses from a component are clamped to 0.
        if (data.brewFuel <= 0 && BrewingFuel(data.items[4], out int uses, out float speed)) { data.brewFuel = Math.Max(0, uses); data.totalBrewFuel = data.brewFuel; data.brewSpeed = speed; ConsumeBrewingItem(data, 4); NotifyChanged(); }
        bool brewing = false;
        // Brewing can go ahead if any bottle slot has a recipe with the ingredient in slot 3.
        for (int i = 0; i < 3; i++) if (RecipeFor(data.items[i], data.items[3]) != null) { brewing = true; break; }
        if (data.brewTime > 0) {
            data.brewTime--;
            // When the timer reaches 0 while brewing is still possible, every bottle with a recipe
            // is replaced by a clone of its result, and one ingredient is consumed.
            if (data.brewTime == 0 && brewing) {
                for (int i = 0; i < 3; i++) { var recipe = RecipeFor(data.items[i], data.items[3]); if (recipe != null) data.items[i] = recipe.result.Clone(); }
                ConsumeBrewingItem(data, 3);
                MinecraftAudio.PlayAt("block.brewing_stand.brew", data.transform.position + Vector3.one * 1.25f);
                NotifyChanged(); redstone?.NotifyAnalogChanged();
            } else if (!brewing || data.items[3].id != data.brewIngredient) data.brewTime = 0;
        } else if (brewing && data.brewFuel > 0) { data.brewFuel--; data.brewTime = Mathf.CeilToInt(400 / (data.brewSpeed > 0 ? data.brewSpeed : 1)); data.totalBrewTime = data.brewTime; data.brewIngredient = data.items[3].id; }
        UpdateBrewingBottles(data);
    }
    private void ConsumeBrewingItem(MinecraftContainerBlock data, int slot) {
        // Dragon's breath leaves a glass bottle. Other items leave the cooking-fuel remainder, if
        // they have one, such as a bucket.
        var stack = data.items[slot]; string remainder = stack.id == "minecraft:dragon_breath" ? "minecraft:glass_bottle" : MinecraftContainerData.CookingFuel(stack)?.remainder;
        stack.count--; if (stack.IsEmpty) data.items[slot] = new MinecraftItemStack();
        // The remainder goes back into the same slot if consuming emptied it. Otherwise it is
        // dropped above the stand.
        if (!string.IsNullOrEmpty(remainder)) { var result = new MinecraftItemStack(remainder, 1); if (data.items[slot].IsEmpty) data.items[slot] = result; else MinecraftDroppedItem.SpawnAt(inventory, result, data.transform.position + Vector3.one * 1.25f, 10); }
    }
    private bool AcceptsBrewing(MinecraftContainerBlock data, int index, MinecraftItemStack stack, Vector3Int? face) {
        // When face is set, the item is coming in through that face. The top only feeds slot 3,
        // the bottom never feeds slot 4, and the sides never feed slot 3. A null face means the
        // player's own screen.
        if (face.HasValue) { if (face.Value == Vector3Int.up && index != 3) return false; if (face.Value == Vector3Int.down && index == 4) return false; if (face.Value.y == 0 && index == 3) return false; }
        if (index == 4) return BrewingFuel(stack, out _, out _);
        if (index == 3) return IsBrewingReagent(stack);
        // Bottle slots take brewing inputs. Automation only fills empty bottle slots, while the
        // player may place onto an occupied one.
        return IsBrewingInput(stack) && (!face.HasValue || data.items[index].IsEmpty);
    }
    private static bool ExtractsBrewing(int index, MinecraftItemStack stack, Vector3Int face) {
        // face is the side the item leaves through. Upward, only a glass bottle left in the
        // ingredient slot may leave.
        if (face == Vector3Int.up) return index == 3 && stack.id == "minecraft:glass_bottle";
        if (face == Vector3Int.down) return index < 3 || (index == 3 && stack.id == "minecraft:glass_bottle");
        // Sideways, bottles and the fuel slot may leave.
        return index < 3 || index == 4;
    }
    /// <summary>
    /// Gives the target slot order for shift-clicking into a stand. An item that is both fuel and
    /// reagent tries fuel first, then slot 3. An empty array makes QuickMove fall back to shuffling
    /// inside the player inventory.
    /// </summary>
    private int[] BrewingQuickMove(MinecraftItemStack item) { if (BrewingFuel(item, out _, out _)) return IsBrewingReagent(item) ? new[] { 4, 3 } : new[] { 4 }; if (IsBrewingReagent(item)) return new[] { 3 }; return IsBrewingInput(item) ? new[] { 0, 1, 2 } : new int[0]; }

    private int ContainerCapacity(MinecraftContainerBlock data, int slot, MinecraftItemStack item) {
        // Jukebox and bookshelf slots and the three bottle slots hold one item. Everything else
        // holds the item's own stack size, capped at 64. External sessions pass a null data and
        // get the default.
        return (data == null ? Kind.None : GetKind(data.Block.blockId)) switch { Kind.Jukebox => 1, Kind.Bookshelf => 1, Kind.Brewing when slot < 3 => 1, _ => Math.Min(64, item.MaxStack) };
    }
    /// <summary>
    /// Runs after any slot edit, so shelf display, bottle properties and comparator signals all
    /// follow.
    /// </summary>
    private void ContainerSlotChanged(MinecraftContainerBlock data, int index) { if (data == null || data.Block == null) return; ShelfContentsChanged(data, index); if (GetKind(data.Block.blockId) == Kind.Brewing) UpdateBrewingBottles(data); redstone?.NotifyAnalogChanged(); }

    // Double chests expose both 27-slot halves. Opening either half
    // also occupies the partner half and plays the lid sound.
    public IEnumerable<MinecraftContainerBlock> GolemContainers => blocks;
    /// <summary>
    /// Yields nothing for missing or removed blocks. For a double chest the partner of a "left"
    /// half comes first, the same order as the session and StorageSlots.
    /// </summary>
    public IEnumerable<MinecraftContainerBlock> GolemHalves(MinecraftContainerBlock d) {
        if (d == null || d.removed || d.Block == null) yield break;
        var other = Partner(d);
        if (other != null && State(d.Block, "type", "") == "left") { yield return other; yield return d; }
        else { yield return d; if (other != null) yield return other; }
    }
    /// <summary>
    /// Reachable only if neither this half nor its partner is blocked above or in front.
    /// </summary>
    public bool GolemCanReach(MinecraftContainerBlock d) => d != null && !d.removed && d.Block != null
        && !Blocked(d) && GolemHalves(d).All(h => !Blocked(h));
    /// <summary>
    /// Busy while any half is held open by the player or another opener.
    /// </summary>
    public bool GolemBusy(MinecraftContainerBlock d) => GolemHalves(d).Any(h => h.openers > 0);
    public bool GolemMatches(MinecraftContainerBlock d, MinecraftItemStack held) {
        var slots = GolemHalves(d).SelectMany(h => h.items);
        // With an item in hand, the chest must be totally empty or already hold that id. With an
        // empty hand, it must hold something.
        if (held != null && !held.IsEmpty) return !slots.Any(s => !s.IsEmpty) || slots.Any(s => !s.IsEmpty && s.id == held.id);
        return slots.Any(s => !s.IsEmpty);
    }
    public void GolemOpen(MinecraftContainerBlock d, bool opening) {
        // The halves are copied to an array first. Each half's opener count is clamped at 0;
        // OpenSound keeps the double chest to one sound.
        foreach (var half in GolemHalves(d).ToArray()) {
            half.openers = Mathf.Max(0, half.openers + (opening ? 1 : -1));
            OpenSound(half, opening);
        }
        // One vibration per open or close, at the half that was asked for.
        if (d != null && d.Block != null) MinecraftSculk.Emit(opening ? 10 : 9, d.Block.transform.position + Vector3.one * 1.25f, false);
    }
    public MinecraftItemStack GolemTransfer(MinecraftContainerBlock d, MinecraftItemStack hand) {
        if (!GolemMatches(d, hand)) return hand;
        var halves = GolemHalves(d).ToArray();
        if (hand == null || hand.IsEmpty) {
            foreach (var half in halves)
                for (int i = 0; i < half.items.Length; i++) if (!half.items[i].IsEmpty) {
                    // An empty hand takes up to 16 items from the first non-empty slot in half
                    // order. A slot of 40 is left with 24.
                    var taken = half.items[i].Clone(); taken.count = Mathf.Min(16, taken.count);
                    half.items[i].count -= taken.count; if (half.items[i].IsEmpty) half.items[i] = new MinecraftItemStack();
                    world.NotifyChanged(half.Block.cell); return taken;
                }
            return new MinecraftItemStack();
        }
        foreach (var half in halves)
            for (int i = 0; i < half.items.Length; i++) {
                var slot = half.items[i];
                // Slots are visited in order. An empty slot met before any stackable one takes the
                // whole hand, so the hand is not spread across existing stacks first.
                if (slot.IsEmpty) { half.items[i] = hand.Clone(); world.NotifyChanged(half.Block.cell); return new MinecraftItemStack(); }
                // A matching stack is topped up to its MaxStack. For example, with 10 in hand and
                // a slot at 60/64, 4 move and the loop keeps looking for room.
                if (slot.CanStackWith(hand) && slot.count < slot.MaxStack) {
                    int moved = Mathf.Min(hand.count, slot.MaxStack - slot.count);
                    slot.count += moved; hand.count -= moved; world.NotifyChanged(half.Block.cell);
                    if (hand.IsEmpty) return new MinecraftItemStack();
                }
            }
        // Returns what could not be placed; the caller's stack has already been reduced in place.
        return hand;
    }

    public bool IsOpen => externalItems != null || session.Count > 0;
    /// <summary>
    /// External sessions always report Chest. Otherwise the kind comes from the first session
    /// block.
    /// </summary>
    public Kind Current => externalItems == null ? session.Count > 0 ? GetKind(session[0].Block.blockId) : Kind.None : Kind.Chest;
    public MinecraftContainerBlock Active => session.Count > 0 ? session[0] : null;
    /// <summary>
    /// An ender chest session always exposes 27 slots of the shared array. A double chest sums both
    /// halves, 27 + 27 = 54.
    /// </summary>
    public int SlotCount => externalItems == null ? IsOpen ? Current == Kind.EnderChest ? 27 : session.Sum(b => b.items.Length) : 0 : externalItems.Length;
    /// <summary>
    /// A custom name on the first session block wins. Otherwise the title is "Large Chest" for two
    /// blocks, "Ender Chest", the registry display name, or "Container".
    /// </summary>
    public string Title => externalItems != null ? externalTitle : IsOpen
        ? string.IsNullOrEmpty(Active.customName)
          ? session.Count == 2 ? "Large Chest" : Current == Kind.EnderChest ? "Ender Chest" : MinecraftItemRegistry.Get(Active.Block.blockId)?.displayName ?? "Container"
          : Active.customName
        : "";

    public bool OpenExternal(string title, MinecraftItemStack[] items, Func<Vector3> position, Func<bool> valid) {
        Resolve();
        // Spectators cannot open it, and neither can a caller whose items, position or validity
        // callback is missing or already reports invalid.
        if (manager == null || manager.isSpectator || items == null || position == null || valid == null || !valid()) return false;
        inventory.Close();
        externalItems = items; externalTitle = title; externalPosition = position; externalValid = valid;
        // Null entries in the caller's array are replaced in place, so later slot code can assume
        // non-null stacks.
        for (int i = 0; i < items.Length; i++) if (items[i] == null) items[i] = new MinecraftItemStack();
        MinecraftAudio.PlayAt("block.chest.open", position());
        inventory.Open();
        GetComponent<MinecraftInventoryUI>()?.SetRecipeBook(false);
        // If the inventory screen did not open, the external fields just installed are cleared
        // again.
        if (!inventory.IsOpen) CloseSession();
        return inventory.IsOpen;
    }

    private void Resolve() {
        // Each reference is fetched only while still null. A missing component stays null, which
        // is why callers test manager after Resolve.
        if (manager == null) manager = GetComponent<MinecraftIntegrationManager>();
        if (inventory == null) inventory = GetComponent<MinecraftInventory>();
        if (world == null) world = GetComponent<MinecraftBlockWorld>();
        if (redstone == null) redstone = GetComponent<MinecraftRedstoneWorld>();
    }

    /// <summary>
    /// Matches the plain box and every id ending in "_shulker_box", compared ordinally.
    /// </summary>
    public static bool IsShulker(string id) => id == "minecraft:shulker_box" || id.EndsWith("_shulker_box", StringComparison.Ordinal);
    public static Kind GetKind(string id) {
        if (string.IsNullOrEmpty(id)) return Kind.None;
        if (id == "minecraft:decorated_pot") return Kind.Pot;
        if (id == "minecraft:chiseled_bookshelf") return Kind.Bookshelf;
        if (id.EndsWith("_shelf", StringComparison.Ordinal)) return Kind.Shelf;
        if (id == "minecraft:brewing_stand") return Kind.Brewing;
        if (IsShulker(id)) return Kind.Shulker;
        if (id == "minecraft:ender_chest") return Kind.EnderChest;
        // Copper chests are matched by the "_copper_chest" suffix as well as the plain copper
        // chest id, and count as ordinary chests for pairing and sounds.
        if (id == "minecraft:chest" || id == "minecraft:trapped_chest" || id.EndsWith("_copper_chest", StringComparison.Ordinal) || id == "minecraft:copper_chest") return Kind.Chest;
        return id switch { "minecraft:barrel" => Kind.Barrel, "minecraft:hopper" => Kind.Hopper, "minecraft:dispenser" => Kind.Dispenser,
            "minecraft:dropper" => Kind.Dropper, "minecraft:furnace" or "minecraft:smoker" or "minecraft:blast_furnace" => Kind.Furnace,
            "minecraft:jukebox" => Kind.Jukebox, _ => Kind.None };
    }
    /// <summary>
    /// North and any unrecognised value fall through to back, (0,0,-1); south is forward, (0,0,1).
    /// </summary>
    public static Vector3Int Direction(string value) => value switch { "south" => Vector3Int.forward, "east" => Vector3Int.right, "west" => Vector3Int.left, "up" => Vector3Int.up, "down" => Vector3Int.down, _ => Vector3Int.back };
    /// <summary>
    /// Returns the fallback when the block state has no such property.
    /// </summary>
    public static string State(MinecraftPlacedBlock b, string key, string fallback = "") => b.state.TryGetValue(key, out string value) ? value : fallback;

    public void OnPlaced(MinecraftPlacedBlock block, MinecraftItemStack source = null, bool updateConnections = true) {
        Resolve();
        if (block == null) return;
        var kind = GetKind(block.blockId);
        if (kind == Kind.None) return;
        // The container data lives on the block's GameObject and is added on first sight. Later
        // calls reuse it, so this method can be called repeatedly.
        if (!block.TryGetComponent(out MinecraftContainerBlock data)) data = block.gameObject.AddComponent<MinecraftContainerBlock>();
        data.Owner = this; data.Block = block; blocks.Add(data);
        // Slots are allocated once per block. Dispensers and droppers get 9, hoppers and brewing
        // stands 5, furnaces and shelves 3, chiseled bookshelves 6, jukeboxes and pots 1, and
        // every other kind 27.
        bool first = !data.initialized; if (first) { data.initialized = true; data.items = MinecraftContainerContents.Empty(kind switch { Kind.Dispenser or Kind.Dropper => 9, Kind.Hopper => 5, Kind.Brewing => 5, Kind.Furnace or Kind.Shelf => 3, Kind.Bookshelf => 6, Kind.Jukebox or Kind.Pot => 1, _ => 27 }); }
        // An item's data is applied at most once per block, even if OnPlaced runs again with a
        // source.
        bool applying = source != null && !data.sourceApplied;
        if (applying) {
            data.sourceApplied = true;
            // Ender chests ignore stored contents. A malformed container component is logged and
            // the existing empty slots are kept.
            if (source.components.TryGetValue("minecraft:container", out string raw) && kind != Kind.EnderChest) { try { data.items = MinecraftContainerContents.Parse(raw, data.items.Length); } catch (MinecraftCommandException e) { Debug.LogWarning("Container component: " + e.Message); } }
            // A custom name that fails to parse clears the name rather than keeping the raw text.
            if (source.components.TryGetValue("minecraft:custom_name", out string name)) { try { data.customName = MinecraftCommandDispatcher.TextComponent(name); } catch (MinecraftCommandException) { data.customName = null; } }
        }
        // Pairing happens only on first registration, and callers can turn it off with
        // updateConnections.
        if (first && updateConnections && kind == Kind.Chest) PairChest(data);
        // Per-kind setup runs after items are final, because each step reads the slots.
        if ((first || applying) && kind == Kind.Jukebox && !data.items[0].IsEmpty) StartMusic(data);
        if (kind == Kind.Bookshelf || kind == Kind.Shelf) InitializeShelf(data, first, applying);
        if (kind == Kind.Pot) InitializePot(data, source, first, applying);
        if (kind == Kind.Brewing) InitializeBrewing(data, first, applying);
    }

    /// <summary>
    /// Unregisters the block and closes the container screen if the block is part of the open
    /// session.
    /// </summary>
    public void Forget(MinecraftContainerBlock data) { blocks.Remove(data); if (session.Contains(data)) inventory?.Close(); }
    private MinecraftContainerBlock At(Vector3Int cell) {
        // Returns container data for a cell, registering the block through OnPlaced if it was
        // never seen. Returns null for empty cells and non-container blocks.
        var b = world.BlockAt(cell); if (b == null || GetKind(b.blockId) == Kind.None) return null;
        var d = b.GetComponent<MinecraftContainerBlock>(); if (d == null) { OnPlaced(b); d = b.GetComponent<MinecraftContainerBlock>(); } return d;
    }
    private void Change(MinecraftContainerBlock d, string key, string value) {
        // Writing the same value again is skipped, so per-tick callers such as HopperTick do not
        // cause repeated state updates.
        if (d == null || d.Block == null || State(d.Block, key, "") == value) return;
        var state = new Dictionary<string, string>(d.Block.state) { [key] = value };
        world.UpdatePlacedState(d.Block, state, true);
    }
    /// <summary>
    /// left is the facing turned to (-z, 0, x). For a chest facing north, left is (1,0,0), so a
    /// "left" half's partner sits at x+1 and a "right" half's partner at x-1.
    /// </summary>
    private Vector3Int Connected(MinecraftContainerBlock d) { var facing = Direction(State(d.Block, "facing", "north")); var left = new Vector3Int(-facing.z, 0, facing.x); return d.Block.cell + (State(d.Block, "type", "single") == "left" ? left : -left); }
    private MinecraftContainerBlock Partner(MinecraftContainerBlock d) {
        // Only chest blocks typed left or right can have a partner.
        if (GetKind(d.Block.blockId) != Kind.Chest || State(d.Block, "type", "single") == "single") return null;
        var other = At(Connected(d));
        // The partner must be the same block id with the same facing and the opposite, non-single
        // type. A half left over after its partner changed returns null.
        return other != null && other.Block.blockId == d.Block.blockId && State(other.Block, "facing", "") == State(d.Block, "facing", "") && State(other.Block, "type", "single") != State(d.Block, "type", "single") && State(other.Block, "type", "single") != "single" ? other : null;
    }
    private void PairChest(MinecraftContainerBlock d) {
        // Only the neighbour is retyped here. The new chest's own type was already chosen by
        // ResolveChestPlacement.
        string type = State(d.Block, "type", "single"); if (type == "single") return;
        // The neighbour must be a single chest of the same id and facing; anything else leaves
        // both blocks as they are.
        var other = world.BlockAt(Connected(d)); if (other == null || other.blockId != d.Block.blockId || State(other, "type", "single") != "single" || State(other, "facing", "") != State(d.Block, "facing", "")) return;
        var state = new Dictionary<string, string>(other.state) { ["type"] = type == "left" ? "right" : "left" };
        world.UpdatePlacedState(other, state, true);
        // Registers the neighbour if it had no container data yet, without pairing it again.
        if (other.GetComponent<MinecraftContainerBlock>() == null) OnPlaced(other);
    }
    public static void ResolveChestPlacement(MinecraftBlockWorld world, string id, Dictionary<string, string> state, Vector3Int cell, string face, bool secondary) {
        if (world == null || GetKind(id) != Kind.Chest) return;
        // state must already hold "facing" (the indexer throws otherwise). The type is reset to
        // single before any pairing is tried.
        string facing = state["facing"]; state["type"] = "single";
        MinecraftPlacedBlock Available(Vector3Int offset) { var b = world.BlockAt(cell + offset); return b != null && b.blockId == id && State(b, "type", "single") == "single" ? b : null; }
        // Placing against the side of a single chest joins it when the chest's facing is
        // perpendicular to the offset toward it. The new chest then takes the neighbour's facing,
        // and its type is "right" when the neighbour lies at -left, else "left".
        if (secondary && face is not "up" and not "down") { var toward = -Direction(face); var support = Available(toward); if (support != null) { var supportFacing = Direction(State(support, "facing", "north")); if ((supportFacing.x == 0) != (toward.x == 0)) { facing = State(support, "facing", "north"); state["facing"] = facing; var left = new Vector3Int(-supportFacing.z, 0, supportFacing.x); state["type"] = toward == -left ? "right" : "left"; } } }
        if (state["type"] == "single" && !secondary) {
            var fwd = Direction(facing); var left = new Vector3Int(-fwd.z, 0, fwd.x);
            var l = Available(left); var r = Available(-left);
            // A normal placement prefers a single same-facing chest at +left, giving "left", over
            // one at -left, giving "right".
            if (l != null && State(l, "facing", "") == facing) state["type"] = "left"; else if (r != null && State(r, "facing", "") == facing) state["type"] = "right";
        }
    }

    private bool Blocked(MinecraftContainerBlock d) {
        // Only chests, ender chests and shulker boxes can be blocked from opening.
        var kind = GetKind(d.Block.blockId); if (kind is not Kind.Chest and not Kind.EnderChest and not Kind.Shulker) return false;
        var cell = d.Block.cell; Vector3 center; Vector3 size;
        // A shulker tests a box 0.75 blocks out along its facing, thinned by 0.25 on that axis.
        // Other kinds test the cell directly above. The sizes are half-extents, so 0.49 gives a
        // 0.98-wide box.
        if (kind == Kind.Shulker) { var open = (Vector3)Direction(State(d.Block, "facing", "up")); center = cell + Vector3.one * .5f + open * .75f; size = Vector3.one * .49f; size -= new Vector3(Mathf.Abs(open.x), Mathf.Abs(open.y), Mathf.Abs(open.z)) * .25f; }
        else { center = cell + new Vector3(.5f, 1.5f, .5f); size = Vector3.one * .49f; }
        // Colliders of this block, of the player and of NPCs never block.
        foreach (var c in Physics.OverlapBox(center * 2.5f, size * 2.5f, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
            if (c.GetComponentInParent<MinecraftContainerBlock>() != d && !manager.minecraftController.IsSelf(c) && c.GetComponentInParent<MinecraftNpcHealth>() == null) {
                if (kind != Kind.Shulker) {
                    var block = c.GetComponentInParent<MinecraftPlacedBlock>();
                    // For chests, a block blocks only when it has a catalog definition, is not
                    // marked noOcclusion, and has a collision box covering the full cube. Other
                    // colliders always count.
                    if (block != null) { var definition = MinecraftBlockCatalog.Get(block.blockId); if (definition == null || definition.noOcclusion) continue;
                        if (!MinecraftBlockCatalog.GetCollisionBoxes(block.blockId, block.state).Any(b => b.size.x >= .999f && b.size.y >= .999f && b.size.z >= .999f)) continue; }
                }
                // Disabled colliders and inactive objects are ignored.
                if (c.enabled && c.gameObject.activeInHierarchy) return true;
            }
        return false;
    }

    public bool TryInteract(MinecraftPlacedBlock block, int requestedSlot = -1) {
        Resolve();
        // Returns false when not in container-capable mode, so the caller can fall back to other
        // handling.
        if (block == null || manager == null || !manager.isMinecraftMode || manager.isSpectator) return false;
        var kind = GetKind(block.blockId); if (kind == Kind.None) return false;
        OnPlaced(block); var data = block.GetComponent<MinecraftContainerBlock>();
        // Shelves, pots and jukeboxes are handled in place and never open the container screen.
        if (kind == Kind.Bookshelf || kind == Kind.Shelf) return InteractShelf(data, requestedSlot);
        if (kind == Kind.Pot) return InteractPot(data, requestedSlot);
        // A jukebox with a record ejects it. Otherwise one copy of a song item from the requested
        // or selected slot is inserted; creative mode keeps the player's item.
        if (kind == Kind.Jukebox) { if (!data.items[0].IsEmpty) { EjectRecord(data); return true; } int slot = requestedSlot < 0 ? inventory.selected : requestedSlot; var inserted = inventory.GetSlot(slot); if (MinecraftContainerData.GetSong(inserted) == null) return false; data.items[0] = inserted.Clone(); data.items[0].count = 1; if (!manager.isCreative) inventory.Remove(slot, 1); StartMusic(data); return true; }
        var other = Partner(data);
        // A blocked chest still reports true, so the click is used up even though nothing opens.
        if (Blocked(data) || (other != null && Blocked(other))) return true;
        if (MinecraftBlockCatalog.HasTag(block.blockId, "minecraft:guarded_by_piglins"))
            GetComponent<MinecraftEntityWorld>()?.AngerPiglinsAtPlayer(transform.position, true);
        inventory.Close();
        // Same order as GolemHalves: the partner of a "left" half comes first.
        if (other != null && State(data.Block, "type", "") == "left") { session.Add(other); session.Add(data); } else { session.Add(data); if (other != null) session.Add(other); }
        // Each session block counts one more opener, which drives the lid animation and
        // trapped-chest signal. Barrels also change their open property.
        foreach (var d in session) { d.openers++; OpenSound(d, true); if (GetKind(d.Block.blockId) == Kind.Barrel) Change(d, "open", "true"); }
        MinecraftSculk.Emit(10, block.transform.position + Vector3.one * 1.25f, true);
        inventory.Open(); GetComponent<MinecraftInventoryUI>()?.SetRecipeBook(false); return true;
    }

    private void OpenSound(MinecraftContainerBlock d, bool opening) {
        var kind = GetKind(d.Block.blockId);
        // The "left" half of a double chest is silent, so a double chest plays one sound, from the
        // other half.
        if (kind == Kind.Chest && State(d.Block, "type", "") == "left") return;
        // Ids containing "copper" use the copper chest sounds; kinds without a prefix play
        // nothing.
        string prefix = kind switch { Kind.Chest => d.Block.blockId.Contains("copper") ? "block.copper_chest." : "block.chest.", Kind.Barrel => "block.barrel.", Kind.Shulker => "block.shulker_box.", Kind.EnderChest => "block.ender_chest.", _ => null };
        if (prefix != null) MinecraftContainerData.Play(prefix + (opening ? "open" : "close"), d.transform.position + Vector3.one * 1.25f);
    }

    public void CloseSession() {
        // The close sound plays only while the external source is still valid; all four external
        // fields are cleared either way.
        if (externalItems != null) { if (externalValid != null && externalValid()) MinecraftAudio.PlayAt("block.chest.close", externalPosition()); externalItems = null; externalTitle = null; externalPosition = null; externalValid = null; }
        if (!IsOpen) return;
        // The list is copied and cleared before the per-block work, so IsOpen is false while the
        // blocks are closed.
        var closed = session.ToArray(); session.Clear();
        // Removed blocks get no sound or state change. Opener counts never drop below 0.
        foreach (var d in closed) if (d != null && !d.removed) { d.openers = Math.Max(0, d.openers - 1); OpenSound(d, false); MinecraftSculk.Emit(9, d.transform.position + Vector3.one * 1.25f, true); if (GetKind(d.Block.blockId) == Kind.Barrel) Change(d, "open", "false"); }
    }
    /// <summary>
    /// Music is paused, not stopped; Update resumes it later.
    /// </summary>
    public void ExitMode() { CloseSession(); foreach (var b in blocks) if (b != null && b.music != null) b.music.Pause(); }

    private void Update() {
        Resolve(); if (manager == null) return;
        // Runs every frame. Playing jukeboxes pause while out of mode or paused and resume
        // afterwards.
        foreach (var b in blocks) if (b != null && b.music != null && b.playing) { if (!manager.isMinecraftMode || manager.WorldPaused) b.music.Pause(); else if (!b.music.isPlaying) b.music.UnPause(); }
        if (!IsOpen) return;
        // External sessions close when the screen closes, the source becomes invalid, or its
        // position is more than 20 units away (400 squared).
        if (externalItems != null) { if (!manager.isMinecraftMode || !inventory.IsOpen || !externalValid() || (externalPosition() - transform.position).sqrMagnitude > 400) inventory.Close(); return; }
        // A block session closes if any block was removed or replaced by a different block at its
        // cell.
        if (!manager.isMinecraftMode || !inventory.IsOpen || session.Any(d => d == null || d.removed || d.Block == null || world.BlockAt(d.Block.cell) != d.Block)) { inventory.Close(); return; }
        var player = manager.minecraftController; var p = player.Simulation.position; double px = p.x, py = p.y + player.EyeHeight, pz = p.z; var c = Active.Block.cell;
        // Per-axis distance from the eye point to the first session block's unit cube, 0 inside
        // the cube's span. For example px = c.x + 1.5 gives dx = 0.5.
        double dx = Math.Max(Math.Max(c.x - px, px - c.x - 1), 0), dy = Math.Max(Math.Max(c.y - py, py - c.y - 1), 0), dz = Math.Max(Math.Max(c.z - pz, pz - c.z - 1), 0);
        double range = world.EffectiveInteractionRange + 4f;
        // The session closes at 4 blocks beyond the effective interaction range.
        if (dx * dx + dy * dy + dz * dz >= range * range) inventory.Close();
    }

    public void CollectRemovalDrops(MinecraftPlacedBlock block, List<MinecraftItemStack> drops, bool creative, bool allowDrops = true) {
        Resolve(); var data = block.GetComponent<MinecraftContainerBlock>(); if (data == null || data.removed) return;
        // The screen is closed before the contents are taken, so nothing is edited while being
        // dropped.
        if (session.Contains(data)) inventory.Close();
        // The other half of a double chest is retyped single, so it stands alone afterwards.
        var other = Partner(data); if (other != null) Change(other, "type", "single");
        if (GetKind(block.blockId) is Kind.Shelf or Kind.Bookshelf) BeforeShelfRemoval(data);
        if (GetKind(block.blockId) == Kind.Pot) CollectPotDrop(data, drops, creative, allowDrops);
        // Marked removed and unregistered before drops are built; any playing record is stopped.
        data.removed = true; blocks.Remove(data); StopMusic(data);
        var kind = GetKind(block.blockId);
        // Ender chest contents belong to the shared array, so they are never dropped.
        if (allowDrops && kind != Kind.EnderChest) {
            if (kind == Kind.Shulker) {
                // The box item may already be in drops. A new one is added outside creative, or in
                // creative when the box holds something.
                bool full = data.items.Any(s => !s.IsEmpty); var drop = drops.FirstOrDefault(s => s.id == block.blockId);
                if (drop == null && (!creative || full)) { drop = new MinecraftItemStack(block.blockId); drops.Add(drop); }
                // Contents and custom name are written onto the box item instead of being
                // scattered.
                if (drop != null) { if (full) drop.components["minecraft:container"] = MinecraftContainerContents.Encode(data.items); if (!string.IsNullOrEmpty(data.customName)) drop.components["minecraft:custom_name"] = MinecraftContainerContents.Quote(data.customName); }
            } else foreach (var s in data.items) if (!s.IsEmpty) drops.Add(s.Clone());
            // Furnaces also pay out their stored experience on removal.
            if (kind == Kind.Furnace) AwardExperience(data);
        }
        // Slots are cleared even when allowDrops is false, so the contents are gone.
        data.items = MinecraftContainerContents.Empty(data.items.Length);
    }
    public void CopyPick(MinecraftPlacedBlock block, MinecraftItemStack item, bool includeData = false) {
        // Ender chests copy nothing. Pots always copy decorations.
        var data = block.GetComponent<MinecraftContainerBlock>(); if (data == null || GetKind(block.blockId) == Kind.EnderChest) return;
        if (GetKind(block.blockId) == Kind.Pot) CopyPotDecorations(data, item);
        if (!includeData) return;
        // Contents and name are copied only when includeData is set.
        if (data.items.Any(s => !s.IsEmpty)) item.components["minecraft:container"] = MinecraftContainerContents.Encode(data.items);
        if (!string.IsNullOrEmpty(data.customName)) item.components["minecraft:custom_name"] = MinecraftContainerContents.Quote(data.customName);
    }

    /// <summary>
    /// Ender chests give 0, jukeboxes give the song's signal, and shelves have their own rule.
    /// Otherwise each non-empty slot adds count / min(64, MaxStack); the total over all slots is
    /// scaled to 14, floored, and 1 is added when anything is present. Example: a hopper with one
    /// slot at 32/64 gives floor(0.5/5*14) + 1 = 2, while a completely full container gives 15.
    /// </summary>
    public int ComparatorOutput(MinecraftPlacedBlock block, Vector3Int? towards = null) { Resolve(); var d = block.GetComponent<MinecraftContainerBlock>(); if (d == null || d.removed) return 0; var kind = GetKind(block.blockId); if (kind == Kind.EnderChest) return 0; if (kind == Kind.Jukebox) return MinecraftContainerData.GetSong(d.items[0])?.signal ?? 0; if (kind is Kind.Bookshelf or Kind.Shelf) return ShelfComparator(d, towards); var slots = Storage(d); float ratio = 0; int used = 0; foreach (var s in slots) if (!s.IsEmpty) { used++; ratio += s.count / (float)Math.Min(64, s.MaxStack); } return Mathf.FloorToInt(ratio / slots.Count * 14) + (used > 0 ? 1 : 0); }
    /// <summary>
    /// A playing jukebox gives 15. A trapped chest gives its opener count, capped at 15.
    /// </summary>
    public int DirectSignal(MinecraftPlacedBlock block) { var d = block.GetComponent<MinecraftContainerBlock>(); if (d == null) return 0; return GetKind(block.blockId) == Kind.Jukebox && d.playing ? 15 : block.blockId == "minecraft:trapped_chest" ? Math.Min(15, d.openers) : 0; }

    public void Tick() {
        // Runs only in mode and while unpaused. ticks counts only the ticks that run.
        Resolve(); if (manager == null || !manager.isMinecraftMode || manager.WorldPaused) return; ticks++;
        // Iterates a copy, because handlers can register blocks through At and dead entries are
        // removed during the loop.
        foreach (var d in blocks.ToArray()) {
            if (d == null || d.removed || d.Block == null) { blocks.Remove(d); continue; }
            // The lid moves 0.1 per tick, so opening takes 10 ticks. previousOpen lets the shulker
            // code see movement.
            d.previousOpen = d.open; d.open = Mathf.MoveTowards(d.open, d.openers > 0 ? 1 : 0, .1f);
            var kind = GetKind(d.Block.blockId);
            if (kind == Kind.Shulker) UpdateShulkerCollision(d);
            else if (kind == Kind.Furnace) Cook(d);
            else if (kind == Kind.Hopper) HopperTick(d);
            else if (kind == Kind.Shelf) TickShelf(d);
            else if (kind == Kind.Brewing) BrewTick(d);
            else if (kind is Kind.Dispenser or Kind.Dropper) DispenserTick(d);
            else if (kind == Kind.Jukebox && d.playing) { var song = MinecraftContainerData.GetSong(d.items[0]); if (song == null || d.songTicks >= Mathf.CeilToInt(song.seconds * 20) + 20) StopMusic(d); else { if (d.songTicks % 20 == 0) MinecraftSculk.Emit(10, d.transform.position + Vector3.one * 1.25f, false); d.songTicks++; } }
        }
    }

    private void StartMusic(MinecraftContainerBlock d) {
        // Always restarts from scratch, and has_record follows whether the slot holds anything.
        StopMusic(d); var song = MinecraftContainerData.GetSong(d.items[0]); Change(d, "has_record", (!d.items[0].IsEmpty).ToString().ToLowerInvariant()); if (song == null) return;
        // playing is set even when the clip later proves null, so signals and the song timer still
        // run. The 3D AudioSource is created once per block and reused.
        d.playing = true; d.songTicks = 0; if (d.music == null) { d.music = d.gameObject.AddComponent<AudioSource>(); d.music.playOnAwake = false; d.music.dopplerLevel = 0; d.music.spatialBlend = 1; d.music.rolloffMode = AudioRolloffMode.Linear; d.music.minDistance = 10; d.music.maxDistance = 160; }
        // The song's event is looked up as a sound, and both clip and pitch come from it.
        var sound = MinecraftContainerData.GetSound(song.@event); d.music.clip = MinecraftContainerData.Clip(sound);
        MinecraftSoundOptions.SetSource(d.music, MinecraftSoundOptions.Category.Records, 1); d.music.pitch = sound != null ? sound.pitch : 1;
        if (d.music.clip != null) d.music.Play();
        GetComponent<MinecraftChatSystem>()?.AddMessage("Now playing: " + song.title);
    }
    private void StopMusic(MinecraftContainerBlock d) { d.playing = false; if (d.music != null) d.music.Stop(); }
    /// <summary>
    /// The slot is cleared and music stopped before the record entity spawns just above the block.
    /// </summary>
    private void EjectRecord(MinecraftContainerBlock d) {
        if (d.items[0].IsEmpty) return;
        var stack = d.items[0]; d.items[0] = new MinecraftItemStack(); StopMusic(d); Change(d, "has_record", "false");
        MinecraftDroppedItem.SpawnAt(inventory, stack, ((Vector3)d.Block.cell + new Vector3(.5f, 1.01f, .5f)) * 2.5f, 10);
    }
    private void UpdateShulkerCollision(MinecraftContainerBlock d) {
        // Skips work while the lid is still, once the collider exists.
        if (Mathf.Approximately(d.open, d.previousOpen) && d.extension != null) return;
        var player = manager.minecraftController;
        // The lid extends up to half a block: moving = open × 0.5.
        var facing = (Vector3)Direction(State(d.Block, "facing", "up")); float moving = d.open * .5f;
        if (d.open > d.previousOpen) {
            float old = d.previousOpen * .5f, delta = moving - old;
            var axes = new Vector3(Mathf.Abs(facing.x), Mathf.Abs(facing.y), Mathf.Abs(facing.z));
            // While opening, this box covers only the strip between the old and new lid positions
            // beyond the face, one block wide on the other axes.
            var extension = new Bounds((d.Block.cell + Vector3.one * .5f + facing * (.5f + (moving + old) * .5f)) * 2.5f, (Vector3.one - axes + axes * delta) * 2.5f);
            // Overlapping bodies are pushed along the facing by the step plus 0.01. The player
            // receives block units; NPCs receive the push scaled by 2.5.
            var push = facing * (delta + .01f);
            var q = player.Simulation;
            var playerBounds = new Bounds(player.ToWorld(q.position) + Vector3.up * (float)q.Height * .5f * player.unitsPerBlock, new Vector3(.6f, (float)q.Height, .6f) * player.unitsPerBlock);
            if (extension.Intersects(playerBounds)) player.ApplyPistonPush(new SchoolMinecraft.DVec(push.x, push.y, push.z));
            foreach (var npc in MinecraftNpcHealth.All) if (npc != null && npc.IsAvailable && extension.Intersects(npc.BodyBounds)) npc.PushByPiston(push * 2.5f);
        }
        // The lid collider is a child object created once and reused.
        if (d.extension == null) { var child = new GameObject("Shulker lid collision"); child.transform.SetParent(d.transform, false); d.extension = child.AddComponent<BoxCollider>(); }
        var a = new Vector3(Mathf.Abs(facing.x), Mathf.Abs(facing.y), Mathf.Abs(facing.z));
        d.extension.center = (Vector3.one * .5f + facing * (.5f + moving * .5f)) * 2.5f;
        // Its thickness has a small minimum to avoid a zero size. Example: facing up with open 0.4
        // gives moving 0.2, centre y 1.1 and thickness 0.2, spanning 1.0 to 1.2.
        d.extension.size = (Vector3.one - a + a * Mathf.Max(.0001f, moving)) * 2.5f;
        // Disabled when fully closed. The player world is told about the collider change.
        d.extension.enabled = moving > 0; player.World?.UpdateCollider(d.extension);
    }

    private void InitializePot(MinecraftContainerBlock data, MinecraftItemStack source, bool first, bool applying) {
        if (applying || first) {
            // An item without decoration data places a plain brick-faced pot. A freshly registered
            // pot with no item parses its stored decorations, or "{}" when it has none.
            string raw = State(data.Block, "minecraft:pot_decorations", "{}"); bool legacy = applying && !source.components.TryGetValue("minecraft:pot_decorations", out raw);
            // Parsing and re-encoding normalises the text, so the comparison below does not see
            // cosmetic differences.
            string value = MinecraftPotDecorations.Encode(legacy ? MinecraftPotDecorations.Parse("{back:'minecraft:brick',left:'minecraft:brick',right:'minecraft:brick',front:'minecraft:brick'}") : MinecraftPotDecorations.Parse(raw));
            // The block state is written only when the normalised decorations differ.
            if (State(data.Block, "minecraft:pot_decorations", "") != value) { var state = new Dictionary<string, string>(data.Block.state) { ["minecraft:pot_decorations"] = value }; world.UpdatePlacedState(data.Block, state, false); }
        }
    }
    private bool InteractPot(MinecraftContainerBlock data, int requestedSlot) {
        int slot = requestedSlot < 0 ? inventory.selected : requestedSlot; var inserted = inventory.GetSlot(slot); var current = data.items[0];
        // Insertion needs a held item and an empty pot, or a matching stack below its MaxStack.
        bool insert = !inserted.IsEmpty && (current.IsEmpty || current.CanStackWith(inserted) && current.count < current.MaxStack);
        var center = ((Vector3)data.Block.cell + new Vector3(.5f, 1.2f, .5f)) * 2.5f;
        if (insert) {
            // An empty pot gets a zero-count copy of the held item, and the increment below brings
            // it to 1.
            if (current.IsEmpty) { current = inserted.Clone(); current.count = 0; data.items[0] = current; }
            current.count++; if (!manager.isCreative) inventory.Remove(slot, 1);
            // Pitch rises with fill: 0.7 + 0.5 × count / MaxStack, so 32 of 64 plays at 0.95.
            MinecraftAudio.PlayAt("block.decorated_pot.insert", center, 1, .7f + .5f * current.count / current.MaxStack);
            for (int i = 0; i < 7; i++) MinecraftVisualEffects.SourceParticle("dust_plume", center, Vector3.zero, 0);
            NotifyChanged();
        } else MinecraftAudio.PlayAt("block.decorated_pot.insert_fail", center);
        data.Block.GetComponentInChildren<MinecraftDecoratedPotVisual>()?.Wobble(insert);
        // Always reports the click as handled, even when insertion failed.
        MinecraftSculk.Emit(10, center, true); return true;
    }
    /// <summary>
    /// Pots without stored decorations copy "{}".
    /// </summary>
    private static void CopyPotDecorations(MinecraftContainerBlock data, MinecraftItemStack item) => item.components["minecraft:pot_decorations"] = State(data.Block, "minecraft:pot_decorations", "{}");
    private static void CollectPotDrop(MinecraftContainerBlock data, List<MinecraftItemStack> drops, bool creative, bool allowDrops) {
        // Creative breaks and removals without drops change nothing.
        if (!allowDrops || creative) return;
        // A cracked pot drops its decoration items instead of the pot item.
        if (State(data.Block, "cracked", "false") == "true") { drops.RemoveAll(s => s.id == "minecraft:decorated_pot"); foreach (var s in MinecraftPotDecorations.Parse(State(data.Block, "minecraft:pot_decorations", "{}"))) if (!s.IsEmpty) drops.Add(s.Clone()); return; }
        // An intact pot keeps its decorations on the pot item it drops.
        var drop = drops.FirstOrDefault(s => s.id == "minecraft:decorated_pot"); if (drop != null) CopyPotDecorations(data, drop);
    }
    public static void PreparePotBreak(MinecraftPlacedBlock block, MinecraftItemStack tool) {
        // Silk Touch, a missing tool, or any other block leaves the pot intact.
        if (block == null || block.blockId != "minecraft:decorated_pot" || tool == null || tool.GetEnchantment("silk_touch") > 0) return;
        string id = tool.id; var d = tool.Definition;
        // Swords, axes, tridents and maces are recognised by definition, and pickaxes, shovels and
        // hoes by id suffix. The flag is written straight into the state for CollectPotDrop to
        // read.
        if ((d != null && (d.sword || d.axe || d.trident || d.mace)) || id.EndsWith("_pickaxe", StringComparison.Ordinal) || id.EndsWith("_shovel", StringComparison.Ordinal) || id.EndsWith("_hoe", StringComparison.Ordinal)) block.state["cracked"] = "true";
    }
    private static bool ImpactProjectile(string id) => id is "minecraft:arrow" or "minecraft:tipped_arrow" or "minecraft:spectral_arrow" or
        "minecraft:snowball" or "minecraft:egg" or "minecraft:trident" or "minecraft:firework_rocket" or "minecraft:fireball" or
        "minecraft:small_fireball" or "minecraft:dragon_fireball" or "minecraft:wither_skull" or "minecraft:wind_charge" or
        "minecraft:breeze_wind_charge";
    private static bool CanBreakPot(MinecraftItemStack source, MinecraftPlacedBlock block) {
        if (source == null || !source.components.TryGetValue("minecraft:can_break", out string raw)) return false;
        // The can_break component may be one predicate or a bracketed list of them.
        raw = raw.Trim(); var entries = raw.StartsWith("[", StringComparison.Ordinal) ? MinecraftCommandReader.SplitTopLevel(raw[1..^1]) : new List<string> { raw };
        foreach (var entry in entries) {
            var m = MinecraftCommandDispatcher.ComponentMap(entry); bool ok = true;
            if (m.TryGetValue("blocks", out string blocks)) {
                // If a blocks key is present, the entry fails unless one listed id, or "#tag",
                // matches this block.
                var ids = blocks.StartsWith("[", StringComparison.Ordinal) ? MinecraftCommandReader.SplitTopLevel(blocks[1..^1]) : new List<string> { blocks }; ok = false;
                foreach (var specText in ids) { var spec = MinecraftCommandDispatcher.SnbtString(specText); if (spec.StartsWith("#", StringComparison.Ordinal) ? MinecraftBlockCatalog.HasTag(block.blockId, spec[1..]) : MinecraftItemRegistry.NormalizeId(spec) == block.blockId) { ok = true; break; } }
            }
            // State predicates match a value exactly or, when written as {min,max}, as a numeric
            // range. A property the block lacks reads as "" and fails both kinds of test.
            if (ok && m.TryGetValue("state", out string rawState)) foreach (var predicate in MinecraftCommandDispatcher.ComponentMap(rawState)) { var actual = State(block, predicate.Key); if (predicate.Value.StartsWith("{", StringComparison.Ordinal)) { var bounds = MinecraftCommandDispatcher.ComponentMap(predicate.Value); if (!double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || (bounds.TryGetValue("min", out var lo) && value < double.Parse(MinecraftCommandDispatcher.SnbtString(lo), CultureInfo.InvariantCulture)) || (bounds.TryGetValue("max", out var hi) && value > double.Parse(MinecraftCommandDispatcher.SnbtString(hi), CultureInfo.InvariantCulture))) ok = false; } else if (actual != MinecraftCommandDispatcher.SnbtString(predicate.Value)) ok = false; }
            // An entry that also asks for nbt, components or predicates never passes. Any single
            // passing entry is enough.
            if (ok && !m.ContainsKey("nbt") && !m.ContainsKey("components") && !m.ContainsKey("predicates")) return true;
        }
        return false;
    }
    public bool PotProjectileHit(MinecraftPlacedBlock block, bool mob, string projectileId = "minecraft:arrow", MinecraftItemStack source = null, bool playerOwned = true) {
        // Requires the projectiles_can_break_blocks rule; mob projectiles also need mob_griefing.
        Resolve(); if (block == null || block.blockId != "minecraft:decorated_pot" || !MinecraftCommandRules.GetBool("projectiles_can_break_blocks") || (mob && !MinecraftCommandRules.GetBool("mob_griefing"))) return false;
        // Mob projectiles, and player projectiles in adventure mode, need a can_break component
        // that allows this block.
        if (!ImpactProjectile(projectileId) || ((mob || (playerOwned && manager.isAdventure)) && !CanBreakPot(source, block))) return false;
        // The block is registered first, and cracked is set so the removal drops sherds.
        OnPlaced(block); block.state["cracked"] = "true";
        var target = new MinecraftBlockWorld.Target { placed = block, itemId = block.blockId, bounds = new Bounds(block.transform.position + Vector3.one * 2.5f * .5f, Vector3.one * 2.5f) };
        GetComponent<MinecraftTerrainParticles>()?.Emit(target, true); MinecraftAudio.PlayBlock(block.blockId, "break", target.bounds.center, block.state);
        // Returns whether the world accepted the removal.
        return world.RemoveForPriming(block, true, true);
    }

    /// <summary>
    /// Only these five book ids fit a chiseled bookshelf.
    /// </summary>
    public static bool IsBookshelfBook(MinecraftItemStack item) => item != null && !item.IsEmpty && item.id is "minecraft:book" or "minecraft:written_book" or "minecraft:enchanted_book" or "minecraft:writable_book" or "minecraft:knowledge_book";
    /// <summary>
    /// Bookshelves sync their slot properties. Shelves get a display component, read powered from
    /// their state on first registration, connect to neighbours if powered, and refresh the
    /// display.
    /// </summary>
    private void InitializeShelf(MinecraftContainerBlock data, bool first, bool applying) { var kind = GetKind(data.Block.blockId); if (kind != Kind.Bookshelf && kind != Kind.Shelf) return; if (kind == Kind.Bookshelf) { if (first || applying) UpdateBookshelfState(data, -1); return; } var display = data.GetComponent<MinecraftShelfDisplay>() ?? data.gameObject.AddComponent<MinecraftShelfDisplay>(); display.Container = data; if (first) { data.powered = State(data.Block, "powered", "") == "true"; if (data.powered) ConnectShelf(data); } if (first || applying) display.Refresh(); }
    /// <summary>
    /// Needs the player's target to be this block's front face (normal dot facing at least 0.9).
    /// The column is floor(x × 3) along the face and the row comes from the top. Example: a
    /// bookshelf facing north hit at local x 0.2, y 0.3 gives column 2, row 1, slot 5.
    /// </summary>
    private int ShelfHitSlot(MinecraftContainerBlock data, int rows) { var target = world.FindTarget(); if (target?.placed != data.Block) return -1; var facing = Direction(State(data.Block, "facing", "north")); if (Vector3.Dot(target.normal, (Vector3)facing) < .9f) return -1; var local = target.point / 2.5f - (Vector3)data.Block.cell; float x = facing == Vector3Int.back ? 1 - local.x : facing == Vector3Int.forward ? local.x : facing == Vector3Int.left ? local.z : 1 - local.z; return Mathf.Clamp(Mathf.FloorToInt(x * 3), 0, 2) + Mathf.Clamp(Mathf.FloorToInt((1 - local.y) * rows), 0, rows - 1) * 3; }
    private bool InteractShelf(MinecraftContainerBlock data, int requestedSlot) {
        // For shelves, player slot 40 is excluded.
        var kind = GetKind(data.Block.blockId); int slot = requestedSlot < 0 ? inventory.selected : requestedSlot; if (kind == Kind.Shelf && slot == 40) return false;
        int hit = ShelfHitSlot(data, kind == Kind.Bookshelf ? 2 : 1); if (hit < 0) return false;
        var held = inventory.GetSlot(slot); var current = data.items[hit];
        // An empty bookshelf slot takes one book; a non-book still counts as handled. Creative
        // keeps the player's book.
        if (kind == Kind.Bookshelf) { if (current.IsEmpty) { if (!IsBookshelfBook(held)) return true; data.items[hit] = held.Clone(); data.items[hit].count = 1; if (!manager.isCreative) inventory.Remove(slot, 1); ShelfSound(data, held.id == "minecraft:enchanted_book" ? "block.chiseled_bookshelf.insert.enchanted" : "block.chiseled_bookshelf.insert"); }
            else { data.items[hit] = new MinecraftItemStack(); int left = inventory.Add(current); if (left > 0) { var extra = current.Clone(); extra.count = left; inventory.Drop(extra); } ShelfSound(data, current.id == "minecraft:enchanted_book" ? "block.chiseled_bookshelf.pickup.enchanted" : "block.chiseled_bookshelf.pickup"); }
            UpdateBookshelfState(data, hit); manager.minecraftController.TriggerSwing(); return true; }
        // Brings the powered state up to date before choosing single or chain behaviour.
        TickShelf(data);
        if (State(data.Block, "powered", "") == "true") {
            var chain = ShelfChain(data); bool changed = false;
            // A powered chain swaps with player slots 0 to 8, ending at slot 8. A chain of 3 maps
            // its parts to 0-2, 3-5 and 6-8; a single shelf maps to 6-8.
            for (int i = 0; i < chain.Count; i++) { var part = chain[i]; for (int j = 0; j < 3; j++) { int playerSlot = 9 - (chain.Count - i) * 3 + j; MinecraftItemStack playerItem = inventory.GetSlot(playerSlot).Clone(), shelfItem = part.items[j]; if (playerItem.IsEmpty && shelfItem.IsEmpty) continue; part.items[j] = playerItem; inventory.SetSlotFromCommand(playerSlot, shelfItem); changed = true; } ShelfContentsChanged(part, -1); }
            if (!changed) return false; ShelfSound(data, "block.shelf.multi_swap");
        }
        else { if (current.IsEmpty && held.IsEmpty) return false; data.items[hit] = held.Clone(); inventory.SetSlotFromCommand(slot, manager.isCreative && current.IsEmpty ? held : current); ShelfSound(data, current.IsEmpty ? "block.shelf.place_item" : held.IsEmpty ? "block.shelf.take_item" : "block.shelf.single_swap"); ShelfContentsChanged(data, hit); }
        manager.minecraftController.TriggerSwing(); return true;
    }
    private static void ShelfSound(MinecraftContainerBlock data, string sound) => MinecraftAudio.PlayAt(sound, ((Vector3)data.Block.cell + Vector3.one * .5f) * 2.5f);
    /// <summary>
    /// lastInteractedSlot drives the bookshelf comparator. -1 means a sync that is not an
    /// interaction.
    /// </summary>
    private void UpdateBookshelfState(MinecraftContainerBlock data, int slot) { if (slot >= 0) data.lastInteractedSlot = slot;
        var state = new Dictionary<string, string>(data.Block.state); bool changed = false;
        // One occupied property per slot, slot_0 to slot_5. State is written once, only if any
        // value changed.
        for (int i = 0; i < 6; i++) { string key = "slot_" + i + "_occupied", value = data.items[i].IsEmpty ? "false" : "true"; if (!state.TryGetValue(key, out string old) || old != value) { state[key] = value; changed = true; } }
        // Comparators are always notified. A vibration is emitted only when the update came from
        // an interaction.
        if (changed) world.UpdatePlacedState(data.Block, state, true); redstone?.NotifyAnalogChanged(); if (slot >= 0) MinecraftSculk.Emit(11, data.transform.position + Vector3.one * 1.25f, true); }
    /// <summary>
    /// Bookshelves sync state. Shelves refresh their display, notify comparators and emit a
    /// vibration.
    /// </summary>
    private void ShelfContentsChanged(MinecraftContainerBlock data, int slot) { if (data == null || data.Block == null) return; var kind = GetKind(data.Block.blockId); if (kind == Kind.Bookshelf) { UpdateBookshelfState(data, slot); return; } if (kind == Kind.Shelf) { data.GetComponent<MinecraftShelfDisplay>()?.Refresh(); redstone?.NotifyAnalogChanged(); MinecraftSculk.Emit(10, data.transform.position + Vector3.one * 1.25f, true); } }
    /// <summary>
    /// A bookshelf gives last slot + 1, or 0 before any interaction. A shelf gives 0 unless read
    /// from behind; otherwise slot bits 1, 2 and 4 are added, so slots 0 and 2 filled give 5.
    /// </summary>
    private int ShelfComparator(MinecraftContainerBlock data, Vector3Int? towards = null) { if (GetKind(data.Block.blockId) == Kind.Bookshelf) return data.lastInteractedSlot + 1; if (towards.HasValue && towards.Value != -Direction(State(data.Block, "facing", "north"))) return 0; return (data.items[0].IsEmpty ? 0 : 1) | (data.items[1].IsEmpty ? 0 : 2) | (data.items[2].IsEmpty ? 0 : 4); }
    private static Vector3Int ShelfLeft(MinecraftContainerBlock data) { var f = Direction(State(data.Block, "facing", "north")); return new Vector3Int(-f.z, 0, f.x); }
    /// <summary>
    /// Only a powered shelf with the same facing, offset cells along ShelfLeft, counts as a
    /// neighbour.
    /// </summary>
    private MinecraftContainerBlock ShelfNeighbor(MinecraftContainerBlock data, int offset) { var block = world.BlockAt(data.Block.cell + ShelfLeft(data) * offset); if (block == null || GetKind(block.blockId) != Kind.Shelf || State(block, "powered", "") != "true" || State(block, "facing", "") != State(data.Block, "facing", "")) return null; return block.GetComponent<MinecraftContainerBlock>(); }
    private List<MinecraftContainerBlock> ShelfChain(MinecraftContainerBlock data) {
        var chain = new List<MinecraftContainerBlock> { data };
        // Walks up to two cells each way. Neighbours on the positive side go to the front of the
        // list and negative ones to the back, so the order follows the row.
        for (int direction = 1; direction >= -1; direction -= 2) for (int distance = 1; distance < 3; distance++) {
            var neighbor = ShelfNeighbor(data, direction * distance); if (neighbor == null) break; string part = State(neighbor.Block, "side_chain_part", "unconnected");
            // A neighbour joins if it is a centre part or the end that faces back toward this
            // shelf.
            if (part == "center" || part == (direction > 0 ? "left" : "right")) { if (direction > 0) chain.Insert(0, neighbor); else chain.Add(neighbor); }
            // The walk stops past any end part.
            if (part != "center") break;
        }
        return chain;
    }
    /// <summary>
    /// Only unconnected shelves connect.
    /// </summary>
    private void ConnectShelf(MinecraftContainerBlock data) { if (State(data.Block, "side_chain_part", "unconnected") != "unconnected") return;
        var right = ShelfNeighbor(data, 1); var left = ShelfNeighbor(data, -1);
        // Each side's chain length decides whether joining keeps the total at 3 or below.
        int rightSize = right == null ? 0 : ShelfChain(right).Count, leftSize = left == null ? 0 : ShelfChain(left).Count;
        int size = 1; string connection = "unconnected";
        // The +1 neighbour is tried first. For example, a +1 chain of 2 makes 3, after which a -1
        // chain of 1 would make 4 and is skipped, leaving this shelf as "right".
        if (rightSize > 0 && rightSize + size <= 3) { connection = "right"; ConnectShelfSide(right, false); size += rightSize; }
        // Joining both sides makes this shelf the centre.
        if (leftSize > 0 && leftSize + size <= 3) { connection = connection == "right" ? "center" : "left"; ConnectShelfSide(left, true); }
        Change(data, "side_chain_part", connection); }
    /// <summary>
    /// Marks the neighbour's side as taken: an unconnected or single-ended neighbour becomes an
    /// end, and one that already had the other end becomes centre.
    /// </summary>
    private void ConnectShelfSide(MinecraftContainerBlock data, bool left) { string current = State(data.Block, "side_chain_part", "unconnected"); Change(data, "side_chain_part", left ? (current == "unconnected" || current == "right") ? "right" : "center" : (current == "unconnected" || current == "left") ? "left" : "center"); }
    /// <summary>
    /// Reverses ConnectShelfSide: a centre drops back to the remaining end, and an end goes back to
    /// unconnected.
    /// </summary>
    private void DisconnectShelfSide(MinecraftContainerBlock data, bool left) { if (data == null) return; string current = State(data.Block, "side_chain_part", "unconnected"); Change(data, "side_chain_part", left ? (current == "unconnected" || current == "right") ? "unconnected" : "left" : (current == "unconnected" || current == "left") ? "unconnected" : "right"); }
    /// <summary>
    /// Runs before removal or loss of power so neighbours release this shelf.
    /// </summary>
    private void BeforeShelfRemoval(MinecraftContainerBlock data) { if (data == null || GetKind(data.Block.blockId) != Kind.Shelf) return; DisconnectShelfSide(ShelfNeighbor(data, 1), false); DisconnectShelfSide(ShelfNeighbor(data, -1), true); }
    private void TickShelf(MinecraftContainerBlock data) {
        bool powered = redstone != null && redstone.GetSignal(data.Block.cell) > 0;
        // Acts only when the redstone signal disagrees with the powered property.
        if ((State(data.Block, "powered", "") == "true") == powered) return;
        // Losing power releases the neighbours before this shelf's state is reset.
        if (!powered) BeforeShelfRemoval(data);
        // powered and an unconnected chain part are written in one state update.
        var state = new Dictionary<string, string>(data.Block.state) { ["powered"] = powered ? "true" : "false", ["side_chain_part"] = "unconnected" }; world.UpdatePlacedState(data.Block, state, true);
        // Gaining power reconnects to eligible neighbours.
        data.powered = powered; if (powered) ConnectShelf(data); ShelfSound(data, powered ? "block.shelf.activate" : "block.shelf.deactivate"); MinecraftSculk.Emit(powered ? 10 : 9, data.transform.position + Vector3.one * 1.25f, false);
    }

    /// <summary>
    /// A flat copy of the stacks in StorageSlots order, used for comparator fullness.
    /// </summary>
    private List<MinecraftItemStack> Storage(MinecraftContainerBlock data) => StorageSlots(data).Select(s => s.Value).ToList();
    private List<Slot> StorageSlots(MinecraftContainerBlock data) {
        // Ender chests expose no storage to automation.
        var result = new List<Slot>(); if (data == null || data.removed || GetKind(data.Block.blockId) == Kind.EnderChest) return result;
        // A double chest lists both halves, the partner of a "left" half first.
        var other = Partner(data); foreach (var block in other == null ? new[] { data } : State(data.Block, "type", "") == "left" ? new[] { other, data } : new[] { data, other })
            for (int i = 0; i < block.items.Length; i++) result.Add(new Slot { owner = block, items = block.items, index = i });
        return result;
    }
    private Slot SessionSlot(int index) {
        // External slots have no owner, so Accepts and ContainerCapacity use their defaults.
        if (externalItems != null) return new Slot { items = externalItems, index = index };
        // The owner is the ender chest block, but reads and writes go to the shared array.
        if (Current == Kind.EnderChest) return new Slot { items = ender, index = index, owner = Active };
        // Subtracts each block's size in turn; index 30 in a double chest becomes slot 3 of the
        // second block.
        foreach (var data in session) { if (index < data.items.Length) return new Slot { items = data.items, index = index, owner = data }; index -= data.items.Length; }
        // Public callers check against SlotCount first, so this is reached only for out-of-range
        // internal indices.
        throw new ArgumentOutOfRangeException(nameof(index));
    }

    /// <summary>
    /// Out-of-range indices return a new empty stack, not null.
    /// </summary>
    public MinecraftItemStack GetSlot(int index) => index >= 0 && index < SlotCount ? SessionSlot(index).Value : new MinecraftItemStack();
    public bool CanPlace(int index, MinecraftItemStack item) { if (index < 0 || index >= SlotCount) return false; var s = SessionSlot(index); return Accepts(s.owner, s.index, item); }
    public int SlotLimit(int index, MinecraftItemStack item) { if (index < 0 || index >= SlotCount) return 0; var s = SessionSlot(index); return ContainerCapacity(s.owner, s.index, item); }
    private bool Accepts(MinecraftContainerBlock d, int index, MinecraftItemStack item, Vector3Int? face = null) {
        // Empty stacks and ownerless external slots are always accepted.
        if (item == null || item.IsEmpty || d == null) return true;
        // Shulker boxes cannot hold other shulker boxes.
        var kind = GetKind(d.Block.blockId); if (kind == Kind.Shulker && IsShulker(item.id)) return false;
        // A jukebox takes a song into slot 0 only while it is empty.
        if (kind == Kind.Jukebox) return index == 0 && MinecraftContainerData.GetSong(item) != null && d.items[0].IsEmpty;
        if (kind == Kind.Bookshelf) return IsBookshelfBook(item);
        if (kind == Kind.Brewing) return AcceptsBrewing(d, index, item, face);
        // The furnace output slot never accepts. Automation from the top feeds only the input
        // slot, and from any other face only the fuel slot. The fuel slot takes fuel, or a bucket
        // when the fuel slot does not already hold one.
        if (kind == Kind.Furnace) { if (index == 2) return false; if (face.HasValue && index != (face.Value == Vector3Int.up ? 0 : 1)) return false; if (index == 1) return MinecraftContainerData.CookingFuel(item) != null || (item.id == "minecraft:bucket" && d.items[1].id != "minecraft:bucket"); }
        return true;
    }
    /// <summary>
    /// Furnaces give items only downward: the output, or a bucket or water bucket from the fuel
    /// slot. Jukeboxes and other kinds give anything.
    /// </summary>
    private bool CanExtract(Slot slot, Vector3Int face) { var kind = GetKind(slot.owner.Block.blockId); if (kind == Kind.Jukebox) return true; if (kind == Kind.Brewing) return ExtractsBrewing(slot.index, slot.Value, face); return kind != Kind.Furnace || (face == Vector3Int.down && (slot.index == 2 || (slot.index == 1 && (slot.Value.id == "minecraft:bucket" || slot.Value.id == "minecraft:water_bucket")))); }
    public void SetSlot(int index, MinecraftItemStack stack) {
        if (index < 0 || index >= SlotCount) return;
        // Refused stacks are silently ignored.
        var slot = SessionSlot(index); var old = slot.Value; if (stack != null && !stack.IsEmpty && !Accepts(slot.owner, slot.index, stack)) return;
        slot.Value = stack == null || stack.IsEmpty ? new MinecraftItemStack() : stack.Clone();
        // The stored count is capped at the slot's capacity.
        if (!slot.Value.IsEmpty) slot.Value.count = Math.Min(slot.Value.count, ContainerCapacity(slot.owner, slot.index, slot.Value));
        // Taking from a furnace's output slot pays out its stored experience.
        if (Current == Kind.Furnace && slot.index == 2 && old.count > slot.Value.count) AwardExperience(slot.owner);
        ContainerSlotChanged(slot.owner, slot.index);
        NotifyChanged();
    }
    public void NotifyChanged() { inventory?.NotifyChanged(); redstone?.NotifyAnalogChanged(); }

    public void Click(int index, bool right, bool shift = false) {
        // Shift-clicks are forwarded with a 41 offset, the form QuickMove uses for container
        // slots.
        if (index < 0 || index >= SlotCount) return; if (shift) { QuickMove(index + 41); return; }
        var slot = SessionSlot(index); var item = slot.Value; var carried = inventory.carried; bool changed = false;
        // An empty cursor picks up the whole stack, or half rounded up on a right-click; 5 gives
        // 3.
        if (carried.IsEmpty) { if (item.IsEmpty) return; int amount = right ? (item.count + 1) / 2 : item.count; inventory.carried = item.Clone(); inventory.carried.count = amount; item.count -= amount; changed = true; }
        else if (!CanPlace(index, carried)) { if (!item.IsEmpty && item.CanStackWith(carried) && item.count <= carried.MaxStack - carried.count) { carried.count += item.count; item.count = 0; changed = true; } }
        else if (item.IsEmpty || item.CanStackWith(carried)) { int moved = Math.Min(right ? 1 : carried.count, ContainerCapacity(slot.owner, slot.index, carried) - item.count); if (moved > 0) { if (item.IsEmpty) { item = carried.Clone(); item.count = 0; slot.Value = item; } item.count += moved; carried.count -= moved; } }
        else if (carried.count <= ContainerCapacity(slot.owner, slot.index, carried)) { slot.Value = carried; inventory.carried = item; changed = true; }
        if (slot.Value.IsEmpty) slot.Value = new MinecraftItemStack(); if (inventory.carried.IsEmpty) inventory.carried = new MinecraftItemStack();
        // changed only drives furnace experience; the slot hooks and notification run after any
        // click.
        if (changed && Current == Kind.Furnace && index == 2) AwardExperience(slot.owner); ContainerSlotChanged(slot.owner, slot.index); NotifyChanged();
    }
    public void QuickMove(int guiSlot) {
        if (guiSlot >= 41) {
            // Indices from 41 up are container slots and move into the player's slots 0 to 35.
            int index = guiSlot - 41; if (index < 0 || index >= SlotCount) return; var slot = SessionSlot(index); var item = slot.Value; if (item.IsEmpty) return; int before = item.count;
            int[] inventorySlots = Enumerable.Range(0, 36).ToArray();
            InsertPlayer(item, inventorySlots);
            // Moving anything out of a furnace's output pays experience.
            if (Current == Kind.Furnace && index == 2 && before != item.count) AwardExperience(slot.owner);
            if (item.IsEmpty) slot.Value = new MinecraftItemStack(); if (before != item.count) ContainerSlotChanged(slot.owner, slot.index); NotifyChanged(); return;
        }
        if (guiSlot < 0 || guiSlot >= 36) return; var source = inventory.GetSlot(guiSlot); if (source.IsEmpty) return; int old = source.count;
        IEnumerable<int> slots = Enumerable.Range(0, SlotCount);
        // Furnaces send cookable items to the input and fuel to the fuel slot; brewing uses its
        // own order; other kinds try every slot.
        if (Current == Kind.Furnace) { slots = MinecraftContainerData.Cooking(Active.Block.blockId, source) != null ? new[] { 0 } : MinecraftContainerData.CookingFuel(source) != null ? new[] { 1 } : Array.Empty<int>(); }
        else if (Current == Kind.Brewing) slots = BrewingQuickMove(source);
        InsertSession(source, slots.ToArray());
        // If nothing moved into a furnace or stand, the item shuffles between player slots 0-8 and
        // 9-35.
        if (old == source.count && (Current == Kind.Furnace || Current == Kind.Brewing)) InsertPlayer(source, guiSlot < 9 ? Enumerable.Range(9, 27).ToArray() : Enumerable.Range(0, 9).ToArray());
        if (source.IsEmpty) inventory.slots[guiSlot] = new MinecraftItemStack(); NotifyChanged();
    }
    private void InsertPlayer(MinecraftItemStack item, int[] order) {
        // The first pass tops up matching stacks in the given order.
        foreach (int i in order) { var target = inventory.slots[i]; if (!target.IsEmpty && target.CanStackWith(item)) { int moved = Math.Min(item.count, Math.Max(0, target.MaxStack - target.count)); target.count += moved; item.count -= moved; } }
        // The second pass fills empty slots, each with at most MaxStack.
        foreach (int i in order) if (!item.IsEmpty && inventory.slots[i].IsEmpty) { inventory.slots[i] = item.Clone(); inventory.slots[i].count = Math.Min(item.count, item.MaxStack); item.count -= inventory.slots[i].count; }
    }
    private void InsertSession(MinecraftItemStack item, int[] order) {
        // Pass 0 stacks onto matching slots and pass 1 fills empty ones, both honouring CanPlace
        // and slot capacity.
        for (int pass = 0; pass < 2; pass++) foreach (int i in order) if (!item.IsEmpty && CanPlace(i, item)) { var slot = SessionSlot(i); var target = slot.Value; if (pass == 0 && (target.IsEmpty || !target.CanStackWith(item))) continue; if (pass == 1 && !target.IsEmpty) continue; int moved = Math.Min(item.count, Math.Max(0, ContainerCapacity(slot.owner, slot.index, item) - target.count)); if (moved <= 0) continue; if (target.IsEmpty) { target = item.Clone(); target.count = 0; slot.Value = target; } target.count += moved; item.count -= moved; ContainerSlotChanged(slot.owner, slot.index); }
    }
    public void Swap(int index, int playerSlot) {
        // Player slots 0 to 40 may swap, and only with items the container slot accepts.
        if (index < 0 || index >= SlotCount || playerSlot < 0 || playerSlot >= 41) return; var slot = SessionSlot(index); var item = inventory.GetSlot(playerSlot); if (!CanPlace(index, item)) return; var old = slot.Value;
        // A stack larger than the slot's capacity moves only a capacity-sized part into an empty
        // slot. Swapping 10 glass bottles into an empty bottle slot moves 1 and leaves 9.
        if (!item.IsEmpty && item.count > ContainerCapacity(slot.owner, slot.index, item)) { if (!old.IsEmpty) return; var chunk = item.Clone(); chunk.count = ContainerCapacity(slot.owner, slot.index, item); slot.Value = chunk; inventory.Remove(playerSlot, chunk.count); }
        else { slot.Value = item; inventory.SetSlotFromCommand(playerSlot, old); }
        // Swapping out a furnace's output pays experience.
        if (Current == Kind.Furnace && index == 2 && !old.IsEmpty) AwardExperience(slot.owner); ContainerSlotChanged(slot.owner, slot.index); NotifyChanged();
    }
    public void DropSlot(int index, bool all) {
        if (index < 0 || index >= SlotCount) return; var slot = SessionSlot(index); var item = slot.Value; if (item.IsEmpty) return;
        // Drops one item, or the whole stack when all is set.
        var drop = item.Clone(); drop.count = all ? item.count : 1; item.count -= drop.count; if (item.IsEmpty) slot.Value = new MinecraftItemStack();
        inventory.Drop(drop); if (Current == Kind.Furnace && index == 2) AwardExperience(slot.owner); ContainerSlotChanged(slot.owner, slot.index); NotifyChanged();
    }
    public void CollectMatching() {
        // The player's own slots are gathered first, then container slots in order until the
        // cursor is full.
        inventory.CollectMatching(); var carried = inventory.carried; if (carried.IsEmpty) return;
        for (int i = 0; i < SlotCount && carried.count < carried.MaxStack; i++) {
            var slot = SessionSlot(i); var item = slot.Value;
            if (!item.IsEmpty && item.CanStackWith(carried)) { int moved = Math.Min(item.count, carried.MaxStack - carried.count); item.count -= moved; carried.count += moved; if (item.IsEmpty) slot.Value = new MinecraftItemStack(); if (moved > 0 && Current == Kind.Furnace && i == 2) AwardExperience(slot.owner); if (moved > 0) ContainerSlotChanged(slot.owner, slot.index); }
        }
        NotifyChanged();
    }

    private int InsertAutomation(MinecraftContainerBlock destination, MinecraftItemStack item, Vector3Int face) {
        // Returns the count left over. Ender chests accept nothing.
        if (destination == null || GetKind(destination.Block.blockId) == Kind.EnderChest) return item.count;
        var slots = StorageSlots(destination);
        bool allEmpty = slots.All(s => s.Value.IsEmpty);
        int before = item.count;
        void Move(bool stackablesOnly) {
            foreach (var slot in slots) {
                // Face rules apply through Accepts, so hoppers respect furnace and brewing sides.
                if (item.IsEmpty || !Accepts(slot.owner, slot.index, item, face)) continue;
                var target = slot.Value;
                if (stackablesOnly && (target.IsEmpty || !target.CanStackWith(item))) continue;
                if (!stackablesOnly && !target.IsEmpty) continue;
                int capacity = ContainerCapacity(slot.owner, slot.index, item);
                int moved = Math.Min(item.count, Math.Max(0, capacity - target.count));
                if (moved <= 0) continue;
                // The Slot copy shares the array, so setting Value through it stores the new stack
                // in the container.
                if (target.IsEmpty) { target = item.Clone(); target.count = 0; var copy = slot; copy.Value = target; }
                target.count += moved; item.count -= moved;
                // Inserting into a jukebox starts playback.
                if (GetKind(slot.owner.Block.blockId) == Kind.Jukebox) StartMusic(slot.owner);
                ContainerSlotChanged(slot.owner, slot.index);
            }
        }
        // Stacking first means items merge before filling empty slots.
        Move(true); Move(false);
        // Only a hopper that was empty and received items gets a cooldown: 7 if it already ticked
        // on this tick count, else 8. A longer cooldown is kept.
        if (before != item.count && allEmpty && GetKind(destination.Block.blockId) == Kind.Hopper) destination.cooldown = Math.Max(destination.cooldown, destination.ticked >= ticks ? 7 : 8);
        return item.count;
    }

    private void HopperTick(MinecraftContainerBlock d) {
        // The cooldown counts down on every tick, even while the hopper is disabled.
        d.ticked = ticks; d.cooldown--;
        // Any redstone signal disables the hopper; no redstone component leaves it enabled.
        bool enabled = redstone == null || redstone.GetSignal(d.Block.cell) == 0;
        Change(d, "enabled", enabled ? "true" : "false");
        if (d.cooldown > 0 || !enabled) return;
        bool changed = false; var facing = Direction(State(d.Block, "facing", "down"));
        var front = At(d.Block.cell + facing);
        // Pushes one item per tick: from the first slot whose single item fully fits the container
        // in front, through the face opposite the facing.
        if (front != null) foreach (var source in StorageSlots(d)) if (!source.Value.IsEmpty) {
            var item = source.Value.Clone(); item.count = 1;
            if (InsertAutomation(front, item, -facing) == 0) { source.Value.count--; changed = true; break; }
        }
        // Pulls only while some slot is empty or below its cap.
        if (!d.items.All(s => !s.IsEmpty && s.count >= Math.Min(64, s.MaxStack))) {
            var above = At(d.Block.cell + Vector3Int.up);
            if (above != null) {
                // Pulls one extractable item from the container above through its bottom face.
                foreach (var source in StorageSlots(above)) if (!source.Value.IsEmpty && CanExtract(source, Vector3Int.down)) {
                    var item = source.Value.Clone(); item.count = 1;
                    // Taking a record from a jukebox stops its music and clears has_record.
                    if (InsertAutomation(d, item, Vector3Int.up) == 0) { source.Value.count--; if (GetKind(source.owner.Block.blockId) == Kind.Jukebox) { StopMusic(source.owner); Change(source.owner, "has_record", "false"); } ContainerSlotChanged(source.owner, source.index); changed = true; break; }
                }
            }
            else {
                var block = world.BlockAt(d.Block.cell + Vector3Int.up);
                // With no container above, items are collected only when the block above lacks a
                // full-cube collision box.
                if (block == null || !MinecraftBlockCatalog.GetCollisionBoxes(block.blockId, block.state).Any(b => b.size.x >= .999f && b.size.y >= .999f && b.size.z >= .999f)) {
                    // The pickup area runs from 0.25 to 2.0 blocks above the hopper's base, one
                    // block wide.
                    var area = new Bounds(((Vector3)d.Block.cell + new Vector3(.5f, 1.125f, .5f)) * 2.5f,
                        new Vector3(1, 1.75f, 1) * 2.5f);
                    foreach (var dropped in MinecraftDroppedItem.All.ToArray())
                        if (dropped != null && !dropped.stack.IsEmpty && area.Intersects(new Bounds((dropped.transform.position + Vector3.up * .125f * 2.5f), Vector3.one * .25f * 2.5f))) {
                            // Each dropped item's stack is reduced in place; the loop stops after
                            // the first one that changed.
                            int before = dropped.stack.count; InsertAutomation(d, dropped.stack, Vector3Int.up); if (dropped.stack.count != before) changed = true;
                            // Emptied item entities are deactivated and destroyed.
                            if (dropped.stack.IsEmpty) { dropped.gameObject.SetActive(false); Destroy(dropped.gameObject); }
                            if (changed) break;
                        }
                }
            }
        }
        // Any move sets an 8-tick cooldown.
        if (changed) { d.cooldown = 8; NotifyChanged(); }
    }

    private void Cook(MinecraftContainerBlock d) {
        // Burn time drops at the start of each tick, before this tick's checks.
        bool wasBurning = d.burn > 0; if (wasBurning) d.burn--;
        var input = d.items[0]; var fuel = d.items[1]; var recipe = MinecraftContainerData.Cooking(d.Block.blockId, input);
        // A new recipe resets progress. Smokers and blast furnaces halve the time, rounded up: 200
        // becomes 100. No recipe uses 200.
        if (d.lastRecipe != recipe?.id) { d.lastRecipe = recipe?.id; d.cook = 0; d.cookTotal = recipe == null ? 200 : Mathf.CeilToInt(recipe.time / (d.Block.blockId == "minecraft:furnace" ? 1f : 2f)); }
        bool hasInput = !input.IsEmpty; bool hasFuel = !fuel.IsEmpty;
        if (d.burn > 0 || (hasInput && hasFuel)) {
            var result = recipe == null ? null : recipe.Result();
            var output = d.items[2];
            // Output must be empty or hold a matching stack with room for one full result.
            bool canProduce = result != null && (output.IsEmpty || (output.CanStackWith(result) && output.count + result.count <= Math.Min(64, result.MaxStack)));
            if (hasInput && canProduce) {
                // Fuel is lit only when there is input that can produce. Plain furnaces use the
                // fuel's normal time, others the fast one. The remainder goes into the fuel slot
                // when emptied, otherwise it is dropped.
                if (d.burn == 0) { var newFuel = MinecraftContainerData.CookingFuel(fuel); d.burn = d.burnTotal = newFuel == null ? 0 : d.Block.blockId == "minecraft:furnace" ? newFuel.normal : newFuel.fast; if (d.burn > 0) { fuel.count--; if (!string.IsNullOrEmpty(newFuel.remainder)) { var stack = new MinecraftItemStack(newFuel.remainder); if (fuel.IsEmpty) d.items[1] = stack; else MinecraftDroppedItem.SpawnAt(inventory, stack, d.transform.position + Vector3.one * 1.25f, 10); } else if (fuel.IsEmpty) d.items[1] = new MinecraftItemStack(); } }
                if (d.burn > 0) {
                    if (++d.cook >= d.cookTotal) {
                        d.cook = 0; if (output.IsEmpty) d.items[2] = result; else output.count += result.count;
                        // A wet sponge with a bucket in the fuel slot also fills that bucket with
                        // water.
                        if (input.id == "minecraft:wet_sponge" && d.items[1].id == "minecraft:bucket") d.items[1] = new MinecraftItemStack("minecraft:water_bucket");
                        // Experience is stored per recipe, along with the number of times each
                        // recipe was cooked.
                        input.count--; d.earnedExperience += recipe.experience; d.recipeExperience.TryGetValue(recipe.id, out float oldExp); d.recipeExperience[recipe.id] = oldExp + recipe.experience;
                        d.cookedRecipes.TryGetValue(recipe.id, out int old); d.cookedRecipes[recipe.id] = old + 1;
                        NotifyChanged();
                    }
                }
                else d.cook = 0;
            }
            else d.cook = 0;
        }
        else if (d.cook > 0) d.cook = Math.Max(0, d.cook - 2);
        // lit changes only on transitions.
        if (wasBurning != d.burn > 0) Change(d, "lit", d.burn > 0 ? "true" : "false");
    }
    private void AwardExperience(MinecraftContainerBlock d) {
        // Each recipe pays its whole points plus one more with the chance of its fraction; 2.1
        // gives 2, plus 1 with 10% chance.
        int points = 0; foreach (var recipe in d.recipeExperience) { int whole = Mathf.FloorToInt(recipe.Value); points += whole; if (UnityEngine.Random.value < recipe.Value - whole) points++; }
        // Stored experience is cleared even when no points result.
        d.earnedExperience = 0; d.recipeExperience.Clear(); d.cookedRecipes.Clear();
        if (points > 0) GetComponent<MinecraftCombat>()?.SpawnExperience(d.transform.position + Vector3.one * 1.25f, points);
    }

    /// <summary>
    /// A Slot copy points at the same array, so setting Value on any copy writes into the
    /// container.
    /// </summary>
    private struct Slot { public MinecraftItemStack[] items; public int index; public MinecraftContainerBlock owner; public MinecraftItemStack Value { get => items[index]; set => items[index] = value; } }
}
