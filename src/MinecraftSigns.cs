// Sign and hanging sign blocks: placement, support checks, waxing, dyes, broken-support drops and the text editor.
using System;
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;

public sealed class MinecraftSigns : MonoBehaviour
{
    /// <summary>
    /// Text and styling for one side of a sign, kept as JSON in the block state. The lines array is
    /// expected to hold four entries, and color is a name from dyeNames.
    /// </summary>
    [Serializable] public sealed class FaceText { public bool glowing; public string[] lines = new[] { "", "", "", "" }; public string color = "black"; }

    /// <summary>
    /// Dye names paired by index with the RGB values in dyeColors. Index 15, "black", is the
    /// fallback used by ReadFace and TextColor.
    /// </summary>
    static readonly string[] dyeNames = { "white", "orange", "magenta", "light_blue", "yellow", "lime", "pink", "gray", "light_gray", "cyan", "purple", "blue", "brown", "green", "red", "black" };
    static readonly int[] dyeColors = { 0xffffff, 0xff681f, 0xff00ff, 0x9ac0cd, 0xffff00, 0xbfff00, 0xff69b4, 0x808080, 0xd3d3d3, 0x00ffff, 0xa020f0, 0x0000ff, 0x8b4513, 0x00ff00, 0xff0000, 0x000000 };
    /// <summary>
    /// The six face-adjacent offsets. Changed uses them to recheck every sign whose support may
    /// have moved.
    /// </summary>
    static readonly Vector3Int[] neighbours = { Vector3Int.up, Vector3Int.down, Vector3Int.left, Vector3Int.right, Vector3Int.back, Vector3Int.forward };

    MinecraftIntegrationManager manager; MinecraftBlockWorld world; MinecraftInventory inventory;
    /// <summary>
    /// Cells waiting for a support check and a visual rebuild in Update. The queued set mirrors
    /// this queue so a cell is enqueued at most once until it is dequeued.
    /// </summary>
    readonly Queue<Vector3Int> dirty = new Queue<Vector3Int>();
    readonly HashSet<Vector3Int> queued = new HashSet<Vector3Int>();
    /// <summary>
    /// Editor session state. editing is the sign being edited and draft is its working copy of the
    /// text. Nothing is written back to the block until CloseEditor.
    /// </summary>
    MinecraftPlacedBlock editing; FaceText draft; bool front; bool subscribed;
    /// <summary>
    /// line is the edited row (0 to 3), and cursor and anchor mark the selection on that row.
    /// openedFrame lets HandleKeys skip the key event from the frame the editor opened in.
    /// </summary>
    int line, cursor, anchor, openedFrame; bool doneFocused;
    readonly Dictionary<string, Texture2D> guiTextures = new Dictionary<string, Texture2D>();
    public float lastCloseTime = -1;
    public bool IsEditing => editing != null;

    /// <summary>
    /// A sign is any "minecraft:" id ending in "_sign". The other predicates refine it, so a wall
    /// hanging sign also counts as hanging.
    /// </summary>
    public static bool IsSign(string id) => !string.IsNullOrEmpty(id) && id.StartsWith("minecraft:", StringComparison.Ordinal) && id.EndsWith("_sign", StringComparison.Ordinal);
    public static bool IsHanging(string id) => IsSign(id) && id.EndsWith("_hanging_sign", StringComparison.Ordinal);
    public static bool IsWallHanging(string id) => IsHanging(id) && id.Contains("_wall_hanging_sign");
    public static bool IsWall(string id) => IsSign(id) && id.Contains("_wall_sign");
    static string Value(Dictionary<string, string> state, string key, string fallback) => state != null && state.TryGetValue(key, out var value) ? value : fallback;
    static string FaceKey(bool front) => front ? "school:sign_front" : "school:sign_back";
    public static int LineHeight(string id) => IsHanging(id) ? 9 : 10;
    public static int LineWidth(string id) => IsHanging(id) ? 60 : 90;
    static bool HasText(FaceText text) { foreach (string line in text.lines) if (!string.IsNullOrEmpty(line)) return true; return false; }

    /// <summary>
    /// Reads and normalises one face from the block state. A missing key or JSON that JsonUtility
    /// rejects with ArgumentException gives default black, unlit, empty text.
    /// </summary>
    public static FaceText ReadFace(MinecraftPlacedBlock block, bool front)
    {
        FaceText face = null;
        if (block != null && block.state.TryGetValue(FaceKey(front), out string json)) { try { face = JsonUtility.FromJson<FaceText>(json); } catch (ArgumentException) { } }
        if (face == null) face = new FaceText();
        // Makes sure there are exactly four non-null lines and a known colour, so callers can
        // index lines[0..3] without checks.
        if (face.lines == null) face.lines = new string[4];
        else if (face.lines.Length != 4) Array.Resize(ref face.lines, 4);
        for (int i = 0; i < 4; i++) face.lines[i] = face.lines[i] ?? "";
        if (Array.IndexOf(dyeNames, face.color) < 0) face.color = "black";
        return face;
    }

    public static Color TextColor(FaceText text, bool outline = false)
    {
        // An unknown colour falls back to index 15. For example, "red" maps to 0xff0000, and the
        // shifts split it into bytes 255, 0, 0.
        int index = Array.IndexOf(dyeNames, text.color), rgb = dyeColors[index < 0 ? 15 : index];
        // A glowing black outline would disappear, so it gets a fixed light colour instead.
        if (outline && text.glowing && rgb == 0) rgb = 0xf0ebcc;
        Color color = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        // Unlit text is dimmed to 40%, so red becomes about (0.4, 0, 0). Glowing text keeps full
        // brightness except in its outline, which is dimmed unless the colour is black.
        if (!text.glowing || outline && index != 15) color = new Color(color.r * 0.4f, color.g * 0.4f, color.b * 0.4f, 1);
        return color;
    }

    public static float Angle(string id, Dictionary<string, string> state)
    {
        // Wall variants turn their facing into a yaw: south 0, west 90, north 180 and any other
        // value 270. Standing and ceiling signs use the 16-step rotation property, so rotation 4
        // gives 90 degrees. A missing or unparsable value gives 0.
        if (IsWall(id) || IsWallHanging(id)) { string facing = Value(state, "facing", "north"); return facing == "south" ? 0 : facing == "west" ? 90 : facing == "north" ? 180 : 270; }
        int.TryParse(Value(state, "rotation", "0"), out int rotation); return rotation * 22.5f;
    }

    public static Matrix4x4 TextTransform(string id, Dictionary<string, string> state, bool front)
    {
        // Builds the local text matrix. It pivots at the block centre, or near the top for hanging
        // signs, and rotates by the sign's yaw.
        bool hanging = IsHanging(id); Matrix4x4 matrix = Matrix4x4.TRS(new Vector3(0.5f, hanging ? 15f / 16 : 0.5f, 0.5f), Quaternion.AngleAxis(-Angle(id, state), Vector3.up), Vector3.one);
        // Wall signs are pushed back toward the supporting block. Hanging signs are lowered onto
        // the board.
        if (hanging) matrix *= Matrix4x4.Translate(new Vector3(0, -5f / 16, 0)); else if (IsWall(id)) matrix *= Matrix4x4.Translate(new Vector3(0, -5f / 16, -7f / 16));
        // The back face is the same layout turned 180 degrees about the vertical axis.
        if (!front) matrix *= Matrix4x4.Rotate(Quaternion.AngleAxis(180, Vector3.up));
        matrix *= Matrix4x4.Translate(hanging ? new Vector3(0, -5.12f / 16, 1.168f / 16) : new Vector3(0, 5f / 15, 0.7f / 15));
        // Scales text units down to block units. The negative x and y scale flips the GUI-style
        // text coordinates, where y runs downward, into world orientation.
        float scale = hanging ? 0.9f / 64 : 1f / 96; return matrix * Matrix4x4.Scale(new Vector3(-scale, -scale, scale));
    }

    static bool FrontFacing(MinecraftPlacedBlock block, Vector3 position)
    {
        // Finds which side of the sign a world position is on. Positions are divided by 2.5 to
        // convert to block units. The centre is shifted like the wall sign's board before taking
        // the dot product with the sign's forward vector.
        Quaternion rotation = Quaternion.AngleAxis(-Angle(block.blockId, block.state), Vector3.up); Vector3 center = Vector3.one * 0.5f;
        if (IsWall(block.blockId)) center += rotation * new Vector3(0, 0, -7f / 16);
        return Vector3.Dot(position / 2.5f - block.cell - center, rotation * Vector3.forward) >= 0;
    }

    public static List<Bounds> CollisionBoxes(string id, Dictionary<string, string> state)
    {
        // Only wall hanging signs get a collision box: a 2/16-tall bar at the top of the cell,
        // running along the axis across the facing direction.
        if (!IsWallHanging(id)) return new List<Bounds>();
        bool zAxis = Value(state, "facing", "north") == "east" || Value(state, "facing", "north") == "west";
        return new List<Bounds> { new Bounds(new Vector3(0.5f, 15f / 16, 0.5f), new Vector3(zAxis ? 4f / 16 : 1, 2f / 16, zAxis ? 1 : 4f / 16)) };
    }

    static bool SideSupport(MinecraftBlockWorld world, Vector3Int cell, Vector3Int toward, string facing)
    {
        // A neighbouring wall hanging sign counts as side support only when its facing lies on the
        // same axis. This lets chains of them hold each other up.
        MinecraftPlacedBlock block = world.BlockAt(cell + toward);
        if (block != null && IsWallHanging(block.blockId)) return MinecraftPlacementStates.Axis(Value(block.state, "facing", "north")) == MinecraftPlacementStates.Axis(facing);
        return MinecraftDecorations.Support(world, cell, toward, false);
    }

    public static bool CanSurvive(MinecraftBlockWorld world, Vector3Int cell, string id, Dictionary<string, string> state)
    {
        // Non-sign ids and a missing world always count as surviving.
        if (!IsSign(id) || world == null) return true;
        // A wall hanging sign survives if either side perpendicular to its facing, found by
        // rotating the facing clockwise, gives support.
        if (IsWallHanging(id)) { string facing = Value(state, "facing", "north"); Vector3Int side = MinecraftPlacementStates.Direction(MinecraftPlacementStates.Clockwise(facing)); return SideSupport(world, cell, side, facing) || SideSupport(world, cell, -side, facing); }
        // A ceiling hanging sign can hang from another hanging sign or from support above. A wall
        // sign needs support behind, opposite its facing. A standing sign needs support below.
        if (IsHanging(id)) { MinecraftPlacedBlock above = world.BlockAt(cell + Vector3Int.up); return above != null && IsHanging(above.blockId) || MinecraftDecorations.Support(world, cell, Vector3Int.up, true); }
        return IsWall(id) ? MinecraftDecorations.Support(world, cell, -MinecraftPlacementStates.Direction(Value(state, "facing", "north")), true) : MinecraftDecorations.Support(world, cell, Vector3Int.down, true);
    }

    /// <summary>
    /// Turns the catalogue state into a placement state, or returns null when the sign cannot be
    /// placed there.
    /// </summary>
    public static Dictionary<string, string> ResolvePlacement(string id, Dictionary<string, string> state, Vector3 forward, Vector3 look, Vector3 hitNormal, Vector3Int cell, MinecraftBlockWorld world)
    {
        if (!IsSign(id)) return state;
        if (IsWallHanging(id))
        {
            // Starts from a fresh default state, then tries looking directions in order. It skips
            // vertical ones and those on the clicked face's axis. The first facing (opposite the
            // direction) that can survive wins.
            state = MinecraftBlockCatalog.State(id, null);
            string hitFacing = MinecraftPlacementStates.Face(hitNormal);
            foreach (string direction in MinecraftPlacementStates.NearestLookingDirections(look, hitFacing))
                if (MinecraftPlacementStates.Axis(direction) != "y" && MinecraftPlacementStates.Axis(direction) != MinecraftPlacementStates.Axis(hitFacing))
                {
                    state["facing"] = MinecraftPlacementStates.Opposite(direction);
                    if (CanSurvive(world, cell, id, state)) return state;
                }
            return null;
        }
        if (state == null) return null;
        if (IsHanging(id))
        {
            bool sneaking = world != null && world.GetComponent<MinecraftPlayerController>() != null && world.GetComponent<MinecraftPlayerController>().isSneaking;
            // A hanging sign is marked attached when the player is sneaking or when the support
            // check above fails.
            bool manuallyAttached = sneaking || !MinecraftDecorations.Support(world, cell, Vector3Int.up, false);
            string attachFacing = MinecraftPairedBlocks.Facing(forward);
            MinecraftPlacedBlock above = world.BlockAt(cell + Vector3Int.up);
            // Below another hanging sign, the new sign is not attached if the upper sign's yaw is
            // a multiple of 90 and its board axis matches the one from the player's facing. In
            // that case the rotation snaps to that facing.
            if (above != null && IsHanging(above.blockId) && !sneaking)
            {
                float angle = Angle(above.blockId, above.state);
                if (Mathf.Approximately(angle % 90, 0) && Mathf.Abs((Quaternion.AngleAxis(-angle, Vector3.up) * Vector3.forward).x) > 0.5f == (MinecraftPlacementStates.Axis(attachFacing) == "x")) manuallyAttached = false;
            }
            state["attached"] = manuallyAttached ? "true" : "false";
            // The rotation segment comes from the free look direction when attached, or from the
            // snapped cardinal direction otherwise, turned 180 degrees to face the player.
            state["rotation"] = MinecraftPlacementStates.RotationSegment(MinecraftPlacementStates.JavaYaw(manuallyAttached ? forward : (Vector3)MinecraftPlacementStates.Direction(attachFacing)) + 180).ToString();
        }
        return CanSurvive(world, cell, id, state) ? state : null;
    }

    /// <summary>
    /// Looks up sibling components lazily and subscribes to world changes only once. Both Awake and
    /// Update call it, so a late-added world still gets hooked up.
    /// </summary>
    void Resolve()
    {
        if (manager == null) manager = GetComponent<MinecraftIntegrationManager>();
        if (inventory == null) inventory = GetComponent<MinecraftInventory>();
        if (world == null) world = GetComponent<MinecraftBlockWorld>();
        if (world != null && !subscribed) { world.Changed += Changed; subscribed = true; }
    }
    void Awake() { Resolve(); }
    void OnDestroy() { if (subscribed && world != null) world.Changed -= Changed; }

    /// <summary>
    /// Rebuilds the text visual of every sign already in the world when the mode starts.
    /// </summary>
    public void EnterMode() { Resolve(); foreach (MinecraftPlacedBlock block in world.PlacedBlocks) if (IsSign(block.blockId)) BuildVisual(block); }
    public void ExitMode() { CloseEditor(); dirty.Clear(); queued.Clear(); }
    void Queue(Vector3Int cell) { MinecraftPlacedBlock block = world.BlockAt(cell); if (block != null && IsSign(block.blockId) && queued.Add(cell)) dirty.Enqueue(cell); }
    void Changed(Vector3Int cell) { Queue(cell); foreach (Vector3Int offset in neighbours) Queue(cell + offset); }

    void Update()
    {
        Resolve();
        if (manager == null || !manager.isMinecraftMode) { if (IsEditing) CloseEditor(); return; }
        if (IsEditing && (world.BlockAt(editing.cell) != editing || manager.WorldPaused || manager.isSpectator || GetComponent<MinecraftPlayerStats>().IsDead || Vector3.Distance(transform.position, editing.transform.position + Vector3.one * 2.5f / 2) > (world.EffectiveInteractionRange + 4) * 2.5f)) CloseEditor();
        if (manager.WorldPaused) return;
        // Handles at most 128 queued cells per frame. Any rest waits for later frames.
        for (int done = 0; done < 128 && dirty.Count > 0; done++)
        {
            Vector3Int cell = dirty.Dequeue(); queued.Remove(cell); MinecraftPlacedBlock block = world.BlockAt(cell);
            if (block == null || !IsSign(block.blockId)) continue;
            // A sign that lost its support is broken. Drops, the drop origin and the waterlogged
            // flag are read before removal, because the block and its state are gone afterwards.
            if (!CanSurvive(world, cell, block.blockId, block.state))
            {
                var drops = MinecraftBlockCatalog.GetDrops(block.blockId, new MinecraftItemStack(), block.state);
                Vector3 origin = block.transform.position + Vector3.one * 2.5f / 2;
                bool waterlogged = Value(block.state, "waterlogged", "false") == "true";
                world.RemoveForPriming(block, true, true);
                // A waterlogged sign leaves a water source block behind.
                if (waterlogged) world.PlaceFromFalling(cell, "minecraft:water", new Dictionary<string, string> { { "level", "0" } });
                if (MinecraftCommandRules.GetBool("block_drops")) foreach (var drop in drops) MinecraftDroppedItem.SpawnAt(inventory, drop, origin, 10);
                continue;
            }
            BuildVisual(block);
        }
    }

    public static void BuildVisual(MinecraftPlacedBlock block)
    {
        if (block == null || !IsSign(block.blockId)) return;
        MinecraftSignVisual visual = block.GetComponent<MinecraftSignVisual>();
        // Adds the visual component on first use, then refreshes it from the block's current
        // state.
        if (visual == null) visual = block.gameObject.AddComponent<MinecraftSignVisual>();
        visual.Refresh(block);
    }

    public void OnPlayerPlaced(MinecraftPlacedBlock block)
    {
        Resolve(); if (block == null || !IsSign(block.blockId)) return;
        BuildVisual(block);
        // A newly placed sign opens the editor on its front unless its state already says waxed.
        if (Value(block.state, "school:sign_waxed", "false") != "true") OpenEditor(block, true);
    }

    /// <summary>
    /// Returns true when the click was handled here: waxed feedback, a dye, ink or wax use, or
    /// opening the editor. Returns false to let the caller handle it.
    /// </summary>
    public bool TryInteract(MinecraftPlacedBlock block, int requestedSlot = -1)
    {
        Resolve(); if (block == null || !IsSign(block.blockId) || manager == null || !manager.isMinecraftMode || manager.isSpectator) return false;
        if (IsEditing) return true;
        int slot = requestedSlot < 0 ? inventory.selected : requestedSlot; MinecraftItemStack item = inventory.GetSlot(slot);
        // While holding a hanging sign aimed at this sign, some faces are left to the caller: for
        // a wall hanging sign, a face off its facing axis; otherwise the bottom face.
        if (IsHanging(item.id))
        {
            var target = world.FindTarget();
            if (target?.placed == block)
            {
                if (IsWallHanging(block.blockId)
                    ? MinecraftPlacementStates.Axis(MinecraftPlacementStates.Face(target.normal)) != MinecraftPlacementStates.Axis(Value(block.state, "facing", "north"))
                    : target.normal.y < -0.5f) return false;
            }
        }
        if (Value(block.state, "school:sign_waxed", "false") == "true")
        {
            MinecraftAudio.PlayAt(IsHanging(block.blockId) ? "block.hanging_sign.waxed_interact_fail" : "block.sign.waxed_interact_fail", block.transform.position);
            return true;
        }
        if (manager.isAdventure) return false;
        bool isFront = FrontFacing(block, transform.position);
        FaceText face = ReadFace(block, isFront);
        string consume = null;
        // Honeycomb waxes the sign whether or not it has text. Dyes and ink sacs apply only to a
        // face with text, and only when they would change it.
        if (item.id == "minecraft:honeycomb") { block.state["school:sign_waxed"] = "true"; consume = "item.honeycomb.wax_on"; }
        else if (HasText(face))
        {
            // Turns "minecraft:red_dye" into "red" by removing the 10-character prefix and the
            // 4-character "_dye" suffix.
            string dye = item.id.StartsWith("minecraft:", StringComparison.Ordinal) && item.id.EndsWith("_dye", StringComparison.Ordinal) ? item.id.Substring(10, item.id.Length - 14) : "";
            if (Array.IndexOf(dyeNames, dye) >= 0 && face.color != dye) { face.color = dye; consume = "item.dye.use"; }
            else if (item.id == "minecraft:glow_ink_sac" && !face.glowing) { face.glowing = true; consume = "item.glow_ink_sac.use"; }
            else if (item.id == "minecraft:ink_sac" && face.glowing) { face.glowing = false; consume = "item.ink_sac.use"; }
        }
        if (consume != null)
        {
            // An item is used up, unless in creative, only when one of the branches above actually
            // changed the sign. Otherwise the click falls through to the editor.
            block.state[FaceKey(isFront)] = JsonUtility.ToJson(face); BuildVisual(block);
            if (!manager.isCreative) inventory.Remove(slot, 1);
            MinecraftAudio.PlayAt(consume, block.transform.position); MinecraftSculk.Emit(11, block.transform.position, true);
            manager.minecraftController.TriggerSwing(); return true;
        }
        OpenEditor(block, isFront); return true;
    }

    void OpenEditor(MinecraftPlacedBlock block, bool isFront)
    {
        // The editor does not open in adventure, spectator or while paused. It closes the
        // inventory and chat, then reads a draft of the side the player faces.
        if (manager == null || manager.isAdventure || manager.isSpectator || manager.WorldPaused) return;
        inventory.Close(); MinecraftChatSystem.Instance?.CloseChat(); editing = block; front = isFront; draft = ReadFace(block, isFront);
        line = cursor = anchor = 0; doneFocused = false; openedFrame = Time.frameCount;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
    }
    public void CloseEditor()
    {
        if (editing == null) return; manager?.ConsumeGuiCloseInput();
        // The draft is saved only if the same block object still occupies its cell. Otherwise the
        // edits are dropped.
        if (world != null && world.BlockAt(editing.cell) == editing) { editing.state[FaceKey(front)] = JsonUtility.ToJson(draft); BuildVisual(editing); }
        editing = null; draft = null; lastCloseTime = Time.unscaledTime;
    }

    /// <summary>
    /// Clamps the caret to the current line. Without selecting, the anchor follows, collapsing any
    /// selection.
    /// </summary>
    void SetCaret(int value, bool selecting) { cursor = Mathf.Clamp(value, 0, draft.lines[line].Length); if (!selecting) anchor = cursor; }
    void Insert(string value)
    {
        // Replaces the selected range [start, end) with the filtered text. An empty value deletes
        // the selection.
        int start = Math.Min(cursor, anchor), end = Math.Max(cursor, anchor); string current = draft.lines[line];
        var valid = new System.Text.StringBuilder();
        string insertion;
        string text = value ?? "";
        for (int i = 0; i < text.Length; i++)
        {
            char character = text[i];
            // Drops control characters, DEL, the section sign and line breaks. A line therefore
            // never holds formatting codes or breaks.
            if (character >= ' ' && character != 127 && character != '§' && character != '\r' && character != '\n') valid.Append(character);
        }
        insertion = valid.ToString();
        while (insertion.Length > 0 && MinecraftGuiFont.Width(current.Substring(0, start) + insertion + current.Substring(end), 1) > LineWidth(editing.blockId)) insertion = insertion.Substring(0, insertion.Length - 1);
        draft.lines[line] = current.Substring(0, start) + insertion + current.Substring(end); SetCaret(start + insertion.Length, false);
    }
    int WordEnd(int at, int direction)
    {
        string text = draft.lines[line];
        // Moving left skips spaces and then a word, so "ab cd" from 5 goes to 3. Moving right
        // skips the word and then the spaces.
        if (direction < 0) { while (at > 0 && text[at - 1] == ' ') at--; while (at > 0 && text[at - 1] != ' ') at--; }
        else { while (at < text.Length && text[at] != ' ') at++; while (at < text.Length && text[at] == ' ') at++; }
        return at;
    }
    void HandleKeys(Event e)
    {
        if (e.type != EventType.KeyDown || Time.frameCount == openedFrame) return;
        if (e.keyCode == KeyCode.Tab) { doneFocused = true; e.Use(); return; }
        // With Done focused, Space is left unused, so the Done button can receive it.
        if (doneFocused && e.keyCode == KeyCode.Space) return;
        string text = draft.lines[line]; bool command = e.control || e.command;
        if (e.keyCode == KeyCode.Escape) { CloseEditor(); e.Use(); return; }
        // Up adds 3 and masks with 3, which wraps row 0 to row 3. Down and Enter add 1, which
        // wraps row 3 to row 0. The caret goes to the end of the new row.
        if (e.keyCode == KeyCode.UpArrow || e.keyCode == KeyCode.DownArrow || e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) { line = (line + (e.keyCode == KeyCode.UpArrow ? 3 : 1)) & 3; SetCaret(draft.lines[line].Length, false); }
        else if (command && e.keyCode == KeyCode.A) { anchor = 0; cursor = text.Length; }
        else if (command && (e.keyCode == KeyCode.C || e.keyCode == KeyCode.X)) { GUIUtility.systemCopyBuffer = text.Substring(Math.Min(cursor, anchor), Math.Abs(cursor - anchor)); if (e.keyCode == KeyCode.X) Insert(""); }
        else if (command && e.keyCode == KeyCode.V) Insert(GUIUtility.systemCopyBuffer);
        else if (e.keyCode == KeyCode.LeftArrow || e.keyCode == KeyCode.RightArrow) { int direction = e.keyCode == KeyCode.LeftArrow ? -1 : 1; SetCaret(command ? WordEnd(cursor, direction) : !e.shift && cursor != anchor ? direction < 0 ? Math.Min(cursor, anchor) : Math.Max(cursor, anchor) : cursor + direction, e.shift); }
        else if (e.keyCode == KeyCode.Home || e.keyCode == KeyCode.End) SetCaret(e.keyCode == KeyCode.Home ? 0 : text.Length, e.shift);
        else if (e.keyCode == KeyCode.Backspace || e.keyCode == KeyCode.Delete)
        {
            // With no selection, Backspace or Delete first stretches the anchor by one character,
            // or by one word with Ctrl or Cmd. Insert("") then removes that range.
            if (cursor == anchor) anchor = command ? WordEnd(cursor, e.keyCode == KeyCode.Backspace ? -1 : 1) : Mathf.Clamp(cursor + (e.keyCode == KeyCode.Backspace ? -1 : 1), 0, text.Length);
            Insert("");
        }
        else if (!command && e.character >= ' ' && e.character != 127) Insert(e.character.ToString());
        e.Use();
    }

    static void Fill(Rect rect, Color color) { Color old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old; }
    /// <summary>
    /// Gets the wood name for the GUI texture, for example "oak" from
    /// "minecraft:oak_wall_hanging_sign". Longer suffixes are removed first, so "_sign" does not
    /// cut them apart.
    /// </summary>
    static string Wood(string id) => id.Substring(10).Replace("_wall_hanging_sign", "").Replace("_hanging_sign", "").Replace("_wall_sign", "").Replace("_sign", "");
    void OnGUI()
    {
        // HandleKeys may close the editor through Escape, so editing is checked again before
        // drawing.
        if (!IsEditing || manager == null || !manager.isMinecraftMode) return; Event e = Event.current; HandleKeys(e); if (!IsEditing) return;
        int oldDepth = GUI.depth; GUI.depth = -400; Matrix4x4 oldMatrix = GUI.matrix; float scale = MinecraftVideoOptions.GetGuiScale(Screen.width, Screen.height), width = Screen.width / scale, height = Screen.height / scale;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
        try
        {
            Fill(new Rect(0, 0, width, height), new Color(0, 0, 0, 0.4f));
            bool hanging = IsHanging(editing.blockId); string title = hanging ? "Edit Hanging Sign Message" : "Edit Sign Message"; MinecraftGuiFont.Draw(title, (width - MinecraftGuiFont.Width(title, 1)) / 2, 40, 1, Color.white, true);
            string base_ = (hanging ? "hanging_signs/" : "signs/") + Wood(editing.blockId);
            // Texture lookups are cached, including failed ones that stored null, so
            // Resources.Load runs once per wood type.
            if (!guiTextures.TryGetValue(base_, out Texture2D texture)) { texture = Resources.Load<Texture2D>("MinecraftSigns/" + base_); guiTextures[base_] = texture; }
            float top = hanging ? 125 : 90, at = hanging ? 1 : 0.9765628f;
            if (texture != null)
            {
                // Signs show only the top rows of their 26-row texture: 12 for wall signs and all
                // 26 for standing ones, scaled by 3.9.
                if (hanging) GUI.DrawTexture(new Rect(width / 2 - 36, top - 49, 72, 72), texture);
                else { float visible = IsWall(editing.blockId) ? 12 : 26; GUI.DrawTextureWithTexCoords(new Rect(width / 2 - 46.8f, top - 23.7f, 93.6f, visible * 3.9f), texture, new Rect(0, 1 - visible / 26, 1, visible / 26)); }
            }
            int lineHeight = LineHeight(editing.blockId); Color color = TextColor(draft);
            // Centres each row, with row 0 at two line heights above top. It draws the selection,
            // the text and a caret that blinks every half second. A click inside a row's band
            // moves to that row. The caret goes after the last character whose right edge is left
            // of the mouse, and Shift extends a selection on the same row.
            for (int index = 0; index < 4; index++) { string text = draft.lines[index]; float x = width / 2f - MinecraftGuiFont.Width(text, at) / 2; float y = top + (index * lineHeight - 2 * lineHeight) * at; if (index == line && cursor != anchor) { int start = Math.Min(cursor, anchor), end = Math.Max(cursor, anchor); Fill(new Rect(x + MinecraftGuiFont.Width(text.Substring(0, start), at), y, MinecraftGuiFont.Width(text.Substring(start, end - start), at), 9 * at), new Color(0.25f, 0.35f, 0.9f, 0.55f)); } MinecraftGuiFont.Draw(text, x, y, at, color, false); if (index == line && ((int)(Time.unscaledTime * 2) & 1) == 0) Fill(new Rect(x + MinecraftGuiFont.Width(text.Substring(0, cursor), at), y, 1, 9 * at), color); if (e.type == EventType.MouseDown && new Rect(width / 2 - LineWidth(editing.blockId) / 2f, y, LineWidth(editing.blockId), lineHeight * at).Contains(e.mousePosition)) { doneFocused = false; bool selecting = e.shift && line == index; line = index; int col = 0; while (col < text.Length && x + MinecraftGuiFont.Width(text.Substring(0, col + 1), at) <= e.mousePosition.x) col++; SetCaret(col, selecting); e.Use(); } }
            if (MinecraftGuiWidgets.Button(new Rect(width / 2 - 100, height / 4 + 144, 200, 20), "Done", true, doneFocused)) CloseEditor();
        }
        finally { GUI.matrix = oldMatrix; GUI.depth = oldDepth; }
    }
}
