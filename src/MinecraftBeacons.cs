/*
 * Tracks every beacon block in the block world and turns each into a coloured beam, a set of
 * player effects and a power-selection panel. Block changes flow through Index, which keeps
 * per-column height sets and the beacons dictionary in step and marks affected beacons dirty. Tick
 * then walks each beacon's column ten cells at a time, commits the finished beam sections,
 * recounts the pyramid every 80 ticks and rebuilds meshes that LateUpdate animates. While a
 * session is open, Update and DrawGUI run the panel and hold the payment item until Confirm
 * consumes it or CloseSession drops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

public sealed class MinecraftBeacons : MonoBehaviour
{
    /// <summary>
    /// Row index plus one is the pyramid level a power needs (see RequiredLevel); DrawGUI shows
    /// only the first three rows as primaries, so regeneration is only offered as a secondary.
    /// </summary>
    static readonly string[][] Effects = {
        new[] { "speed", "haste" },
        new[] { "resistance", "jump_boost" },
        new[] { "strength" },
        new[] { "regeneration" },
    };
    /// <summary>
    /// Compared without the "minecraft:" prefix; the order matches the icon positions in DrawGUI's
    /// paymentX.
    /// </summary>
    static readonly string[] PaymentIds = { "netherite_ingot", "emerald", "diamond", "gold_ingot", "iron_ingot" };
    readonly Dictionary<Vector3Int, Beacon> beacons = new Dictionary<Vector3Int, Beacon>();
    /// <summary>
    /// Y values of placed blocks per x/z column; the maximum bounds how high a beacon scan has to
    /// go.
    /// </summary>
    readonly Dictionary<Vector2Int, SortedSet<int>> columnHeights = new Dictionary<Vector2Int, SortedSet<int>>();
    /// <summary>
    /// Null results are cached as well, so a missing resource is looked up once.
    /// </summary>
    readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    MinecraftIntegrationManager manager;
    MinecraftBlockWorld world;
    MinecraftInventory inventory;
    MinecraftInventoryUI ui;
    /// <summary>
    /// Beacon whose panel is open, or null when no panel is open.
    /// </summary>
    Beacon session;
    string selectedPrimary, selectedSecondary;
    /// <summary>
    /// The single item in the payment slot, held here rather than in the inventory until Confirm or
    /// CloseSession.
    /// </summary>
    MinecraftItemStack payment = new MinecraftItemStack();
    bool initialized;
    /// <summary>
    /// Advances only in Tick while the world runs, so effect pulses and beam animation pause with
    /// it.
    /// </summary>
    long ticks;
    public bool IsOpen => session != null;
    public int ActiveLevels => session?.levels ?? 0;

    void Awake()
    {
        Resolve();
        // Changed ignores events until Initialize has run, so subscribing this early is harmless.
        if (world != null) world.Changed += Changed;
    }

    /// <summary>
    /// Fills only references that are still null, so every entry point calls it before use.
    /// </summary>
    void Resolve()
    {
        if (manager == null) manager = GetComponent<MinecraftIntegrationManager>();
        if (world == null) world = GetComponent<MinecraftBlockWorld>();
        if (inventory == null) inventory = GetComponent<MinecraftInventory>();
        if (ui == null) ui = GetComponent<MinecraftInventoryUI>();
    }

    /// <summary>
    /// One-time full index of existing blocks; after it, Changed, OnCellChanged and OnPlaced keep
    /// the indexes current one cell at a time.
    /// </summary>
    void Initialize()
    {
        Resolve();
        if (initialized) return;
        initialized = true;
        foreach (var block in world.PlacedBlocks) if (block != null) Index(block.cell, block);
    }

    /// <summary>
    /// A null block means the cell is now empty. Beacons are created, replaced or removed here, and
    /// every beacon in the same column is marked dirty so its next scan recomputes its top.
    /// </summary>
    void Index(Vector3Int cell, MinecraftPlacedBlock block)
    {
        var column = new Vector2Int(cell.x, cell.z);
        if (!columnHeights.TryGetValue(column, out var heights)) columnHeights[column] = heights = new SortedSet<int>();
        if (block == null) heights.Remove(cell.y); else heights.Add(cell.y);
        if (block != null && block.blockId == "minecraft:beacon")
        {
            // A different block object at a known beacon cell counts as a new beacon, discarding
            // the old levels, powers and beam.
            if (!beacons.TryGetValue(cell, out var reusable) || reusable.block != block)
            {
                if (reusable != null) { Sound(cell, "block.beacon.deactivate"); Dispose(reusable); }
                beacons[cell] = new Beacon { block = block };
            }
        }
        else if (beacons.TryGetValue(cell, out var removed))
        {
            if (session == removed) inventory.Close();
            Sound(cell, "block.beacon.deactivate");
            Dispose(removed);
            beacons.Remove(cell);
        }
        // Also marks the beacon just indexed, since its own column has changed.
        foreach (var pair in beacons) if (pair.Key.x == cell.x && pair.Key.z == cell.z) pair.Value.columnDirty = true;
    }

    /// <summary>
    /// Event path that does nothing before initialization; the public methods below force
    /// initialization first.
    /// </summary>
    void Changed(Vector3Int cell) { if (initialized) Index(cell, world.BlockAt(cell)); }
    public void OnCellChanged(Vector3Int cell) { Initialize(); Index(cell, world.BlockAt(cell)); }
    public void OnPlaced(MinecraftPlacedBlock block) { if (block != null) { Initialize(); Index(block.cell, block); } }

    /// <summary>
    /// Removes beacons whose block no longer sits at its cell and advances the scan of the rest. It
    /// works on a snapshot because entries are removed during the loop.
    /// </summary>
    public void Tick()
    {
        Resolve();
        if (manager == null || !manager.isMinecraftMode || manager.WorldPaused) return;
        Initialize();
        ticks++;
        foreach (var beacon in beacons.Values.ToArray())
        {
            if (beacon.block == null || world.BlockAt(beacon.block.cell) != beacon.block)
            {
                // Collects every key that points at this beacon object, so each removed cell gets
                // its own sound.
                var cells = beacons.Where(p => p.Value == beacon).Select(p => p.Key).ToArray();
                if (session == beacon) inventory.Close();
                Dispose(beacon);
                foreach (var cell in cells) { Sound(cell, "block.beacon.deactivate"); beacons.Remove(cell); }
            }
            else Scan(beacon);
        }
    }

    /// <summary>
    /// Scans incrementally, at most 10 cells per call. The column is rebuilt into checking and
    /// copied to sections only when the pass reaches top. Example: a beacon at y 10 with the
    /// highest block at y 40 scans 31 cells over four ticks (10, 10, 10, 1).
    /// </summary>
    void Scan(Beacon beacon)
    {
        var cell = beacon.block.cell;
        if (beacon.columnDirty)
        {
            beacon.columnDirty = false;
            beacon.nativeCeiling = NativeCeiling(cell);
            // Top is the highest placed block in the column but never below the beacon itself.
            beacon.top = columnHeights.TryGetValue(new Vector2Int(cell.x, cell.z), out var heights) && heights.Count > 0 ? Math.Max(cell.y, heights.Max) : cell.y;
            // Raises top to the ceiling so the pass is sure to reach it and stop there.
            if (beacon.nativeCeiling != int.MaxValue) beacon.top = Math.Max(beacon.top, beacon.nativeCeiling);
            beacon.lastY = cell.y - 1;
        }
        int y;
        // lastY below the beacon starts a new pass at the beacon's own cell, which TryBeamColor
        // treats as white.
        if (beacon.lastY < cell.y) { y = cell.y; beacon.checking = new List<Section>(); beacon.lastY = y - 1; } else y = beacon.lastY + 1;
        var current = beacon.checking.Count == 0 ? null : beacon.checking[beacon.checking.Count - 1];
        for (int scanned = 0; scanned < 10 && y <= beacon.top; scanned++)
        {
            var block = world.BlockAt(new Vector3Int(cell.x, y, cell.z));
            // A ceiling above the beacon blocks the beam, so the pass ends with no sections.
            if (y >= beacon.nativeCeiling) { beacon.checking.Clear(); beacon.lastY = beacon.top; break; }
            // The first cell (the beacon) opens a white section, and the first glass opens a
            // section of its own colour unblended. Later glass extends a same-coloured section or
            // opens one with the averaged colour. Example: beacon, red, blue gives white, red,
            // then the red/blue average.
            if (TryBeamColor(block, out var color))
            {
                if (beacon.checking.Count <= 1) beacon.checking.Add(current = new Section { color = color });
                else if (current.color == color) current.height++;
                else beacon.checking.Add(current = new Section { color = Average(current.color, color) });
            }
            else
            {
                // Air and see-through blocks lengthen the current section; a full opaque block
                // ends the pass with an empty beam.
                if (current == null || StopsBeam(block)) { beacon.checking.Clear(); beacon.lastY = beacon.top; break; }
                current.height++;
            }
            y++; beacon.lastY++;
        }
        int previousLevels = beacon.levels;
        // Levels are recounted only while committed sections exist, so a beacon without a beam
        // keeps its last level count.
        if (ticks % 80 == 0)
        {
            if (beacon.sections.Count > 0) beacon.levels = PyramidLevels(cell);
            if (beacon.levels > 0 && beacon.sections.Count > 0) { ApplyEffects(beacon); Sound(cell, "block.beacon.ambient"); }
        }
        // A level change mid-pass redraws the committed beam now; otherwise the end-of-pass branch
        // below rebuilds it.
        if (previousLevels != beacon.levels && beacon.lastY < beacon.top) RebuildBeam(beacon);
        if (beacon.lastY >= beacon.top)
        {
            // Resetting below any cell y makes the next call start a fresh pass.
            beacon.lastY = -65;
            bool changed = beacon.sections.Count != beacon.checking.Count;
            for (int i = 0; !changed && i < beacon.sections.Count; i++) changed = beacon.sections[i].color != beacon.checking[i].color || beacon.sections[i].height != beacon.checking[i].height;
            beacon.sections = beacon.checking;
            if (changed || previousLevels != beacon.levels) RebuildBeam(beacon);
            if (previousLevels == 0 && beacon.levels > 0) Sound(cell, "block.beacon.activate");
            else if (previousLevels > 0 && beacon.levels == 0) Sound(cell, "block.beacon.deactivate");
        }
    }

    /// <summary>
    /// Casts up from just above the floor at the centre of the cell, up to y 320 in 2.5-unit cells.
    /// It ignores placed blocks and returns the lowest cell hit on a recognised tile, or
    /// int.MaxValue if none. Example: a hit at world y 27.6 gives floor(11.04) = 11.
    /// </summary>
    int NativeCeiling(Vector3Int cell)
    {
        const float unit = 2.5f;
        var origin = MinecraftBlockWorld.CellOrigin(cell) + new Vector3(.5f, .001f, .5f) * unit;
        int result = int.MaxValue;
        var tiles = GetComponent<MinecraftSchoolTiles>();
        foreach (var hit in Physics.RaycastAll(origin, Vector3.up, Mathf.Max(0, (320 - cell.y) * unit), ~0, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<MinecraftPlacedBlock>() != null) continue;
            if (tiles != null && tiles.TryGetTarget(hit, out _)) result = Math.Min(result, Mathf.FloorToInt(hit.point.y / unit));
        }
        return result;
    }

    /// <summary>
    /// Bedrock, unknown blocks, non-occluding blocks, leaves and any block with a non-solid face
    /// let the beam through; tinted glass and fully solid blocks stop it.
    /// </summary>
    static bool StopsBeam(MinecraftPlacedBlock block)
    {
        if (block == null || block.blockId == "minecraft:bedrock") return false;
        var definition = MinecraftBlockCatalog.Get(block.blockId);
        if (definition == null) return false;
        if (definition.blockClass == "TintedGlassBlock") return true;
        if (definition.noOcclusion || MinecraftBlockCatalog.HasTag(block.blockId, "leaves")) return false;
        foreach (var side in new[] { Vector3Int.down, Vector3Int.up, Vector3Int.left, Vector3Int.right, Vector3Int.back, Vector3Int.forward })
            if (!MinecraftBlockConnections.IsFaceSolid(block.blockId, block.state, side)) return false;
        return true;
    }

    /// <summary>
    /// Only the beacon itself and stained glass or panes colour the beam; the dye name is the id
    /// with its suffix removed (19 or 14 characters), for example "red_stained_glass_pane" gives
    /// "red".
    /// </summary>
    static bool TryBeamColor(MinecraftPlacedBlock block, out Color color)
    {
        color = Color.white;
        if (block == null) return false;
        if (block.blockId == "minecraft:beacon") { color = MinecraftBanner.DyeColor("white"); return true; }
        var id = block.blockId.Replace("minecraft:", "");
        string dye = null;
        if (id.EndsWith("_stained_glass_pane", StringComparison.Ordinal)) dye = id.Substring(0, id.Length - 19);
        else if (id.EndsWith("_stained_glass", StringComparison.Ordinal)) dye = id.Substring(0, id.Length - 14);
        if (dye == null) return false;
        color = MinecraftBanner.DyeColor(dye);
        return true;
    }

    /// <summary>
    /// Each channel is the floored mean in 8-bit steps, and alpha stays 1. Example: red 1 and 0
    /// gives floor(127.5)/255 = 127/255.
    /// </summary>
    static Color Average(Color a, Color b) => new Color(Mathf.Floor((a.r + b.r) * 255f / 2f) / 255f, Mathf.Floor((a.g + b.g) * 255f / 2f) / 255f, Mathf.Floor((a.b + b.b) * 255f / 2f) / 255f);

    /// <summary>
    /// Layer i below the beacon is a (2i+1)×(2i+1) square of base blocks. Counting stops at the
    /// first incomplete layer or below y -64. Example: full 3×3 and 5×5 layers with one gap in the
    /// 7×7 give 2.
    /// </summary>
    int PyramidLevels(Vector3Int cell)
    {
        int level = 0;
        for (int i = 1; i <= 4; i++)
        {
            if (cell.y - i < -64) break;
            bool full = true;
            for (int x = -i; x <= i && full; x++)
                for (int z = -i; z <= i; z++)
                {
                    var block = world.BlockAt(cell + new Vector3Int(x, -i, z));
                    // The break only leaves the z loop; the x loop stops because its condition
                    // checks full.
                    if (block == null || !MinecraftBlockCatalog.HasTag(block.blockId, "beacon_base_blocks")) { full = false; break; }
                }
            if (!full) break;
            level = i;
        }
        return level;
    }

    /// <summary>
    /// Range is 10 cells per level plus 10, and the box reaches 384 cells above the beacon. The
    /// player is a 0.6-wide column in cell units, so its world position is divided by 2.5. Duration
    /// is (9 + 2 × levels) × 20 ticks, for example 340 at level 4.
    /// </summary>
    void ApplyEffects(Beacon beacon)
    {
        if (beacon.primary == null) return;
        var controller = manager.minecraftController;
        if (controller == null || controller.Simulation == null) return;
        float range = beacon.levels * 10 + 10, scale = 2.5f;
        var start = (Vector3)beacon.block.cell - Vector3.one * range;
        var end = (Vector3)beacon.block.cell + Vector3.one * (range + 1) + Vector3.up * 384;
        var bounds = new Bounds(controller.transform.position / scale + Vector3.up * controller.Simulation.Height / 2f, new Vector3(.6f, controller.Simulation.Height, .6f));
        if (!new Bounds((start + end) / 2, end - start).Intersects(bounds)) return;
        int duration = (9 + beacon.levels * 2) * 20;
        var effects = GetComponent<MinecraftPlayerEffects>();
        // The primary gets amplifier 1 only at level 4 with the secondary set to the same power.
        effects.Give(beacon.primary, duration, beacon.levels < 4 || beacon.primary != beacon.secondary ? 0 : 1);
        if (beacon.levels >= 4 && beacon.secondary != null && beacon.secondary != beacon.primary) effects.Give(beacon.secondary, duration);
    }

    /// <summary>
    /// Indexes the clicked block first so beacons[block.cell] exists, then reopens the inventory
    /// with this beacon as the session and its current powers preselected.
    /// </summary>
    public bool TryInteract(MinecraftPlacedBlock block)
    {
        Resolve();
        if (block == null || block.blockId != "minecraft:beacon" || manager == null || !manager.isMinecraftMode || manager.InputBlocked || manager.isSpectator) return false;
        Initialize(); Index(block.cell, block);
        inventory.Close();
        session = beacons[block.cell];
        selectedPrimary = session.primary;
        selectedSecondary = session.secondary;
        inventory.Open();
        ui?.SetRecipeBook(false);
        return true;
    }

    /// <summary>
    /// The slot is emptied before the drop, so the payment item goes to the inventory's Drop.
    /// </summary>
    public void CloseSession()
    {
        session = null; selectedPrimary = selectedSecondary = null;
        if (!payment.IsEmpty) { var stack = payment; payment = new MinecraftItemStack(); inventory?.Drop(stack); }
    }

    public void ExitMode()
    {
        CloseSession();
        // Only hides beams; the meshes and materials stay for when the mode resumes.
        foreach (var beacon in beacons.Values) SetBeamVisible(beacon, false);
    }

    /// <summary>
    /// Closes the panel when the mode ends, the inventory closes, the block vanishes, or the eye
    /// (in cell units) is at least range + 4 from the nearest point of the beacon's cube.
    /// </summary>
    void Update()
    {
        if (!IsOpen) return;
        Resolve();
        if (!manager.isMinecraftMode || !inventory.IsOpen || session.block == null || world.BlockAt(session.block.cell) != session.block)
        {
            inventory.Close(); return;
        }
        var controller = manager.minecraftController;
        var eye = controller.transform.position / 2.5f + Vector3.up * controller.EyeHeight;
        var bounds = new Bounds((Vector3)session.block.cell + Vector3.one * .5f, Vector3.one);
        float range = world.EffectiveInteractionRange + 4;
        if ((bounds.ClosestPoint(eye) - eye).sqrMagnitude >= range * range) inventory.Close();
    }

    /// <summary>
    /// Immediate-mode panel of 230×219 units scaled and centred on screen; R converts panel
    /// coordinates to screen pixels.
    /// </summary>
    public void DrawGUI()
    {
        Resolve();
        if (session == null) return;
        float scale = MinecraftDeathScreen.GuiScale(Screen.width, Screen.height);
        float x = Mathf.Floor((Screen.width - 230 * scale) / 2), y = Mathf.Floor((Screen.height - 219 * scale) / 2);
        Rect R(float left, float top, float w, float h) => new Rect(x + left * scale, y + top * scale, w * scale, h * scale);
        MinecraftInventoryUI.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, .6f));
        var texture = Texture("beacon");
        // Shows the top-left 230×219 pixels of a 256-pixel sheet; UVs start at the bottom, so v
        // starts at 37/256.
        if (texture != null) GUI.DrawTextureWithTexCoords(R(0, 0, 230, 219), texture, new Rect(0, .14453125f, .8984375f, .85546875f));
        CenterText("Primary Power", x + 62 * scale, y + 10 * scale, scale, new Color(.88f, .88f, .88f));
        CenterText("Secondary Power", x + 169 * scale, y + 10 * scale, scale, new Color(.88f, .88f, .88f));
        string tooltip = null;
        for (int row = 0; row < 3; row++)
        {
            // Buttons are 22 wide with 2 gaps, centred on x 76. Example: two choices make width
            // 46, placing them at 53 and 77.
            var choices = Effects[row]; int width = choices.Length * 22 + (choices.Length - 1) * 2;
            for (int i = 0; i < choices.Length; i++)
            {
                var id = choices[i]; bool unlocked = row < session.levels;
                // A power unlocks when its row is below the pyramid level. Choosing a primary
                // keeps the secondary only if it already equals that power.
                if (Button(R(76 + i * 24 - width / 2, 22 + row * 25, 22, 22), id, unlocked, selectedPrimary == id, scale, ref tooltip, EffectName(id)))
                { selectedPrimary = id; if (selectedSecondary != id) selectedSecondary = null; }
            }
        }
        if (Button(R(144, 47, 22, 22), "regeneration", session.levels >= 4, selectedSecondary == "regeneration", scale, ref tooltip, "Regeneration")) selectedSecondary = "regeneration";
        // Picking the primary as secondary is the "II" upgrade that ApplyEffects turns into
        // amplifier 1.
        if (selectedPrimary != null && Button(R(168, 47, 22, 22), selectedPrimary, session.levels >= 4, selectedSecondary == selectedPrimary, scale, ref tooltip, EffectName(selectedPrimary) + " II")) selectedSecondary = selectedPrimary;
        var paymentX = new[] { 20f, 41f, 63f, 86f, 108f };
        // Payment icons are display only and never take input.
        for (int i = 0; i < PaymentIds.Length; i++) MinecraftInventoryUI.DrawStack(new MinecraftItemStack(PaymentIds[i], 1), R(paymentX[i], 109, 16, 16), scale, false);
        var slot = R(136, 110, 16, 16); MinecraftInventoryUI.DrawStack(payment, slot, scale, true);
        if (slot.Contains(Event.current.mousePosition)) { MinecraftInventoryUI.Fill(slot, new Color(1, 1, 1, .35f)); if (!payment.IsEmpty) tooltip = payment.DisplayName; HandlePayment(); }
        // Return skips the rest of the frame once the panel has been closed.
        if (Button(R(164, 107, 22, 22), "confirm", !payment.IsEmpty && selectedPrimary != null, false, scale, ref tooltip, "Done")) { Confirm(); inventory.Close(); return; }
        if (Button(R(190, 107, 22, 22), "cancel", true, false, scale, ref tooltip, "Cancel")) { inventory.Close(); return; }
        int hovered = ui.DrawPlayerSlots(x + 28 * scale, y + 53 * scale, scale);
        var evt = Event.current;
        bool outsidePanel = !R(0, 0, 230, 219).Contains(evt.mousePosition);
        // Shift-click puts a single payment item into an empty slot; otherwise it moves the stack
        // between the hotbar (0–8) and the main inventory (9–35).
        if (hovered >= 0 && evt.type == EventType.MouseDown && evt.shift)
        {
            var stack = inventory.GetSlot(hovered);
            if (payment.IsEmpty && IsPayment(stack) && stack.count == 1) payment = inventory.Remove(hovered, 1);
            else MoveStack(stack, hovered < 9 ? Enumerable.Range(9, 27) : Enumerable.Range(0, 9));
            inventory.NotifyChanged();
            evt.Use();
        }
        else if (hovered >= 0 && evt.type == EventType.MouseDown && evt.clickCount == 2 && !inventory.carried.IsEmpty)
        {
            var stack = inventory.carried;
            // Double-click gathers matching items from slots 0–35 into the carried stack up to its
            // maximum, then takes back the payment item if it still matches.
            for (int i = 0; i < 36 && stack.count < stack.MaxStack; i++)
            {
                var candidate = inventory.GetSlot(i);
                if (candidate.CanStackWith(stack)) stack.count += inventory.Remove(i, stack.MaxStack - stack.count).count;
            }
            if (payment.CanStackWith(stack) && stack.count < stack.MaxStack) { stack.count++; payment = new MinecraftItemStack(); }
            inventory.NotifyChanged();
            evt.Use();
        }
        ui.HandlePlayerSlots(hovered, outsidePanel);
        if (!inventory.carried.IsEmpty) MinecraftInventoryUI.DrawStack(inventory.carried, new Rect(evt.mousePosition.x - 8 * scale, evt.mousePosition.y - 8 * scale, 16 * scale, 16 * scale), scale, true);
        else
        {
            // Tooltips show only when nothing is being carried; a hovered inventory slot overrides
            // a button label.
            if (hovered >= 0 && !inventory.GetSlot(hovered).IsEmpty) tooltip = MinecraftInventoryUI.BasicTooltip(inventory.GetSlot(hovered));
            if (tooltip != null) Tooltip(tooltip, evt.mousePosition, scale);
        }
        inventory.TextFieldFocused = false;
    }

    static bool IsPayment(MinecraftItemStack stack) => stack != null && !stack.IsEmpty && PaymentIds.Contains(stack.id.Replace("minecraft:", ""));

    /// <summary>
    /// Runs only while the mouse is over the payment slot. Each mouse or key action is consumed
    /// even when it changes nothing.
    /// </summary>
    void HandlePayment()
    {
        var evt = Event.current;
        if (evt.type == EventType.MouseDown && (evt.button == 0 || evt.button == 1))
        {
            if (evt.shift)
            {
                // Shift-click moves the payment into slots 0–35; any part that does not fit stays
                // in the slot.
                if (!payment.IsEmpty) { MoveStack(payment, Enumerable.Range(0, 36)); if (payment.IsEmpty) payment = new MinecraftItemStack(); }
            }
            else if (inventory.carried.IsEmpty) (inventory.carried, payment) = (payment, new MinecraftItemStack());
            else if (IsPayment(inventory.carried) && payment.IsEmpty)
            {
                // Places exactly one item from the cursor stack.
                payment = inventory.carried.Clone(); payment.count = 1; inventory.carried.count--;
                if (inventory.carried.IsEmpty) inventory.carried = new MinecraftItemStack();
            }
            else if (IsPayment(inventory.carried) && inventory.carried.count == 1) (inventory.carried, payment) = (payment, inventory.carried);
            inventory.NotifyChanged(); evt.Use(); return;
        }
        if (evt.type == EventType.MouseDown && evt.button == 2 && manager.isCreative && !payment.IsEmpty && inventory.carried.IsEmpty)
        {
            inventory.carried = payment.Clone(); inventory.carried.count = payment.MaxStack; inventory.NotifyChanged(); evt.Use(); return;
        }
        if (evt.type != EventType.KeyDown) return;
        if (MinecraftOptions.MatchesKey("drop", evt.keyCode))
        {
            if (!payment.IsEmpty) { inventory.Drop(payment); payment = new MinecraftItemStack(); }
            evt.Use(); return;
        }
        // Hotbar keys target slots 0–8 and the offhand key targets 40; an empty or single-payment
        // slot is swapped outright.
        int hotbar = MinecraftOptions.HotbarIndex(evt.keyCode);
        int target = hotbar >= 0 ? hotbar : MinecraftOptions.MatchesKey("swap_offhand", evt.keyCode) ? 40 : -1;
        if (target >= 0)
        {
            var occupied = inventory.GetSlot(target);
            if (occupied.IsEmpty || IsPayment(occupied) && occupied.count == 1)
            {
                inventory.SetSlotFromCommand(target, payment);
                payment = occupied;
            }
            else if (IsPayment(occupied))
            {
                var displaced = payment;
                payment = inventory.Remove(target, 1);
                if (!displaced.IsEmpty)
                {
                    int left = inventory.Add(displaced);
                    if (left > 0) { displaced.count = left; inventory.Drop(displaced); }
                }
            }
            evt.Use();
        }
    }

    /// <summary>
    /// Works in two passes so existing matching stacks fill before empty slots. It lowers
    /// stack.count in place, so callers check IsEmpty afterward. Example: 40 items with a 50/64
    /// slot adds 14, and the remaining 26 go to the first empty slot.
    /// </summary>
    void MoveStack(MinecraftItemStack stack, IEnumerable<int> targetSlots)
    {
        if (stack.IsEmpty) return; var slots = targetSlots.ToArray();
        foreach (var i in slots)
        {
            var slot = inventory.GetSlot(i);
            if (!slot.IsEmpty && slot.CanStackWith(stack))
            {
                int add = Math.Min(stack.count, slot.MaxStack - slot.count);
                slot.count += add; stack.count -= add;
                if (stack.IsEmpty) break;
            }
        }
        foreach (var i in slots) if (!stack.IsEmpty && inventory.GetSlot(i).IsEmpty)
        {
            var placed = stack.Clone(); placed.count = Math.Min(stack.count, stack.MaxStack); inventory.SetSlotFromCommand(i, placed); stack.count -= placed.count;
        }
    }

    /// <summary>
    /// Rejects a primary above the pyramid level and regeneration as primary (required level 4). A
    /// secondary needs level 4 and must be regeneration or the primary. On success the payment item
    /// is consumed.
    /// </summary>
    void Confirm()
    {
        if (session == null || payment.IsEmpty || selectedPrimary == null || RequiredLevel(selectedPrimary) > session.levels || RequiredLevel(selectedPrimary) >= 4) return;
        if (selectedSecondary != null && (session.levels < 4 || selectedSecondary != "regeneration" && selectedSecondary != selectedPrimary)) return;
        session.primary = selectedPrimary; session.secondary = selectedSecondary; payment = new MinecraftItemStack();
        if (session.sections.Count > 0) Sound(session.block.cell, "block.beacon.power_select");
        inventory.NotifyChanged();
    }

    /// <summary>
    /// Unknown powers return int.MaxValue so Confirm refuses them; null needs no level.
    /// </summary>
    static int RequiredLevel(string effect)
    {
        if (effect == null) return 0;
        for (int i = 0; i < Effects.Length; i++) if (Effects[i].Contains(effect)) return i + 1;
        return int.MaxValue;
    }

    Texture2D Texture(string name)
    {
        // Point filtering keeps the pixel-art textures sharp when scaled.
        if (!textures.TryGetValue(name, out var texture)) { texture = Resources.Load<Texture2D>("MinecraftBeacons/" + name); if (texture != null) texture.filterMode = FilterMode.Point; textures[name] = texture; }
        return texture;
    }

    /// <summary>
    /// Hover sets the tooltip even when disabled. A left click on an enabled button is consumed,
    /// but it reports true only if the button was not already selected.
    /// </summary>
    bool Button(Rect bounds, string icon, bool enabled, bool selected, float scale, ref string tooltip, string label)
    {
        var mouse = Event.current.mousePosition;
        bool hovered = bounds.Contains(mouse);
        var bg = Texture(enabled ? (selected ? "button_selected" : hovered ? "button_highlighted" : "button") : "button_disabled");
        if (bg != null) GUI.DrawTexture(bounds, bg);
        var image = Texture(icon);
        if (image != null) GUI.DrawTexture(new Rect(bounds.x + 2 * scale, bounds.y + 2 * scale, 18 * scale, 18 * scale), image);
        if (hovered) tooltip = label;
        if (enabled && hovered && Event.current.type == EventType.MouseDown && Event.current.button == 0)
        {
            MinecraftAudio.PlayAt("ui.button.click", manager.minecraftCamera != null ? manager.minecraftCamera.transform.position : transform.position);
            Event.current.Use();
            return !selected;
        }
        return false;
    }

    /// <summary>
    /// Other ids only get their first letter capitalised, for example "haste" becomes "Haste".
    /// </summary>
    static string EffectName(string id) => id == "jump_boost" ? "Jump Boost" : char.ToUpperInvariant(id[0]) + id.Substring(1);
    static void CenterText(string text, float x, float y, float scale, Color color) => MinecraftGuiFont.Draw(text, x - MinecraftGuiFont.Width(text, scale) / 2, y, scale, color, false);
    /// <summary>
    /// Placed right of and above the cursor and pushed back onto the screen; each line adds 9 units
    /// to a 5-unit base.
    /// </summary>
    static void Tooltip(string text, Vector2 mouse, float scale)
    {
        float width = MinecraftGuiFont.Width(text, scale);
        int lines = text.Count(c => c == '\n') + 1;
        float height = (5 + 9 * lines) * scale;
        var rect = new Rect(Mathf.Min(mouse.x + 12 * scale, Screen.width - width - 8 * scale), Mathf.Clamp(mouse.y - 12 * scale, 2 * scale, Mathf.Max(2 * scale, Screen.height - height - 2 * scale)), width + 6 * scale, height);
        MinecraftInventoryUI.Fill(rect, new Color(.05f, 0, .1f, .95f)); MinecraftGuiFont.Draw(text, rect.x + 3 * scale, rect.y + 3 * scale, scale, Color.white, true);
    }

    /// <summary>
    /// Plays at the cell centre, offset 1.25 world units on each axis from its origin.
    /// </summary>
    static void Sound(Vector3Int cell, string id) => MinecraftAudio.PlayAt(id, MinecraftBlockWorld.CellOrigin(cell) + Vector3.one * 2.5f / 2);

    /// <summary>
    /// Replaces all meshes with one core and one glow per section, stacked by section height. The
    /// last section is stretched to 2048 cells so the beam reaches the sky. Nothing is drawn
    /// without levels, sections or the shader.
    /// </summary>
    void RebuildBeam(Beacon beacon)
    {
        foreach (var visual in beacon.visuals) Dispose(visual); beacon.visuals.Clear();
        if (beacon.levels <= 0 || beacon.sections.Count == 0) return;
        var shader = Resources.Load<Shader>("MinecraftBeaconBeam"); if (shader == null) return;
        var texture = Texture("beacon_beam"); if (texture != null) { texture.wrapMode = TextureWrapMode.Repeat; texture.filterMode = FilterMode.Point; }
        int start = 0;
        for (int index = 0; index < beacon.sections.Count; index++)
        {
            var section = beacon.sections[index]; int height = index == beacon.sections.Count - 1 ? 2048 : section.height;
            var visual = new BeamVisual
            {
                innerMaterial = new Material(shader) { mainTexture = texture, color = section.color, renderQueue = 2450 },
                glowMaterial = new Material(shader) { mainTexture = texture, color = new Color(section.color.r, section.color.g, section.color.b, 32f / 255f), renderQueue = 3000 },
                innerMesh = BeamMesh(height, .2f, true), glowMesh = BeamMesh(height, .25f, false),
            };
            // Blend values follow Unity's BlendMode: One/Zero makes the core opaque and writing
            // depth, while SrcAlpha/OneMinusSrcAlpha blends the glow at alpha 32/255.
            visual.innerMaterial.SetFloat("_ZWrite", 1); visual.innerMaterial.SetFloat("_SrcBlend", 1); visual.innerMaterial.SetFloat("_DstBlend", 0);
            visual.glowMaterial.SetFloat("_ZWrite", 0); visual.glowMaterial.SetFloat("_SrcBlend", 5); visual.glowMaterial.SetFloat("_DstBlend", 10);
            visual.inner = BeamObject(beacon.block.transform, visual.innerMesh, visual.innerMaterial, start, "Beacon beam core");
            visual.glow = BeamObject(beacon.block.transform, visual.glowMesh, visual.glowMaterial, start, "Beacon beam glow");
            beacon.visuals.Add(visual); start += section.height;
        }
    }

    static GameObject BeamObject(Transform parent, Mesh mesh, Material material, int start, string name)
    {
        // Parented to the beacon block and placed at the centre of the cell footprint, start cells
        // up, at 2.5 world units per cell.
        var beam = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)); beam.transform.SetParent(parent, false); beam.transform.localPosition = new Vector3(.5f, start, .5f) * 2.5f;
        beam.GetComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = (Renderer)beam.GetComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; return beam;
    }

    /// <summary>
    /// Four side quads around the axis: a diamond of radius 0.2 for the core and a square of
    /// half-width 0.25 for the glow.
    /// </summary>
    static Mesh BeamMesh(int height, float radius, bool inner)
    {
        Vector2[] corners = inner ? new[] { new Vector2(0, radius), new Vector2(radius, 0), new Vector2(0, -radius), new Vector2(-radius, 0) } : new[] { new Vector2(-radius, -radius), new Vector2(radius, -radius), new Vector2(radius, radius), new Vector2(-radius, radius) };
        var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>(); float scale = 2.5f;
        for (int index = 0; index < 4; index++)
        {
            int offset = vertices.Count; var a = corners[index]; var b = corners[(index + 1) % 4];
            vertices.Add(new Vector3(a.x, height, a.y) * scale); vertices.Add(new Vector3(a.x, 0, a.y) * scale); vertices.Add(new Vector3(b.x, 0, b.y) * scale); vertices.Add(new Vector3(b.x, height, b.y) * scale);
            // The core's texture repeats 0.5/radius times per cell, so 10 cells at radius 0.2 give
            // v 24; the glow repeats once per cell.
            float v = height * (inner ? 0.5f / radius : 1) - 1;
            uv.Add(new Vector2(1, v)); uv.Add(new Vector2(1, -1)); uv.Add(new Vector2(0, -1)); uv.Add(new Vector2(0, v));
            // The two corner lists turn in opposite directions, so the glow's index order is
            // reversed to keep both facing the same way.
            triangles.AddRange(inner ? new[] { offset, offset + 1, offset + 2, offset, offset + 2, offset + 3 } : new[] { offset, offset + 2, offset + 1, offset, offset + 3, offset + 2 });
        }
        return new Mesh { name = "Java beacon beam", vertices = vertices.ToArray(), uv = uv.ToArray(), triangles = triangles.ToArray() };
    }

    void LateUpdate()
    {
        if (manager == null || !manager.isMinecraftMode) return;
        // Phase loops every 40 ticks and adds the controller's interpolation so motion is smooth
        // between ticks.
        float ticks = this.ticks % 40 + (manager.minecraftController != null ? manager.minecraftController.RenderAlpha : 0);
        float offset = Mathf.Repeat(-ticks * .2f - Mathf.Floor(-ticks * .1f), 1);
        foreach (var beacon in beacons.Values)
        {
            // Visibility is reapplied every frame, which also restores beams hidden by ExitMode.
            SetBeamVisible(beacon, beacon.levels > 0 && beacon.sections.Count > 0);
            if (beacon.block == null) continue;
            Vector3 toCamera = manager.minecraftCamera != null ? manager.minecraftCamera.transform.position - beacon.block.transform.position : Vector3.zero; toCamera.y = 0;
            // Beyond 96 cells of horizontal camera distance the beam widens in proportion, for
            // example 2× at 192 cells. The core's texture scale divides by the same factor to keep
            // its pattern.
            float scale = Mathf.Max(1, toCamera.magnitude / 2.5f / 96);
            foreach (var visual in beacon.visuals)
            {
                if (visual.inner == null) continue;
                // The core turns 2.25 degrees per tick from a 45-degree start; the glow does not
                // rotate.
                visual.inner.transform.localRotation = Quaternion.Euler(0, -(ticks * 2.25f - 45f), 0);
                visual.inner.transform.localScale = visual.glow.transform.localScale = new Vector3(scale, 1, scale);
                visual.innerMaterial.mainTextureScale = new Vector2(1, 1 / scale); visual.innerMaterial.mainTextureOffset = new Vector2(0, offset - 1 + 1 / scale);
                visual.glowMaterial.mainTextureOffset = new Vector2(0, offset);
            }
        }
    }

    static void SetBeamVisible(Beacon beacon, bool visible)
    {
        foreach (var visual in beacon.visuals)
        {
            if (visual.inner != null) visual.inner.SetActive(visible); if (visual.glow != null) visual.glow.SetActive(visible);
        }
    }

    /// <summary>
    /// Objects, meshes and materials are all created per beam in RebuildBeam, so each is destroyed
    /// here.
    /// </summary>
    static void Dispose(BeamVisual visual)
    {
        if (visual.inner != null) Destroy(visual.inner); if (visual.glow != null) Destroy(visual.glow);
        if (visual.innerMesh != null) Destroy(visual.innerMesh); if (visual.glowMesh != null) Destroy(visual.glowMesh);
        if (visual.innerMaterial != null) Destroy(visual.innerMaterial); if (visual.glowMaterial != null) Destroy(visual.glowMaterial);
    }

    static void Dispose(Beacon beacon)
    {
        foreach (var visual in beacon.visuals) Dispose(visual); beacon.visuals.Clear();
    }

    void OnDestroy()
    {
        if (world != null) world.Changed -= Changed;
        foreach (var beacon in beacons.Values) Dispose(beacon);
    }

    /// <summary>
    /// Height starts at 1 for the cell that opened the section.
    /// </summary>
    sealed class Section { public Color color; public int height = 1; }
    sealed class BeamVisual { public GameObject inner, glow; public Mesh innerMesh, glowMesh; public Material innerMaterial, glowMaterial; }
    sealed class Beacon
    {
        public MinecraftPlacedBlock block;
        public int levels;
        /// <summary>
        /// lastY -65 (below the lowest cell) means the next scan starts a new pass, and
        /// nativeCeiling int.MaxValue means no ceiling was found.
        /// </summary>
        public int top, lastY = -65, nativeCeiling = int.MaxValue;
        public string primary, secondary;
        public bool columnDirty = true;
        /// <summary>
        /// sections is the committed beam that drawing and effects use; checking is the pass still
        /// being built.
        /// </summary>
        public List<Section> sections = new List<Section>(), checking = new List<Section>();
        public readonly List<BeamVisual> visuals = new List<BeamVisual>();
    }
}
