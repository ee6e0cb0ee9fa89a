/*
 * Tracks command blocks in the block world and runs them on game ticks. Each block's settings live
 * in a Data record that is mirrored into the block's state dictionary. EnterMode builds records
 * for every command block, world Changed events re-sample redstone power through RefreshPower, and
 * Schedule marks a block due on the next tick. Tick runs due impulse and repeating blocks in
 * due/order sequence under a shared work budget, and each one then walks the chain blocks ahead of
 * it along their facing. TryInteract opens an editor whose draft fields are drawn and edited by
 * OnGUI and Keys, and CloseEditor(true) alone applies them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SchoolMinecraft;
using UnityEngine;

/// <summary>
/// Command block scheduling, chaining, execution and editor screen.
/// Block data is stored in the placed block's state.
/// </summary>
public sealed class MinecraftCommandBlockEntities : MonoBehaviour
{
    /// <summary>
    /// GetMode and BlockId map Sequence to chain blocks, Auto to repeating blocks and Redstone to
    /// plain command blocks. The editor cycles modes by integer value modulo 3, so the member order
    /// matters.
    /// </summary>
    public enum Mode
    {
        Sequence,
        Auto,
        Redstone
    }

    const string Prefix = "school:command_";
    /// <summary>
    /// Budget shared by Tick and ExecuteChain. Each head block run and each chain step consumes one
    /// unit, and work left over when it runs out resumes next tick.
    /// </summary>
    const int WorkPerTick = 65536;
    /// <summary>
    /// The six face-adjacent offsets that Changed re-checks, so a change beside a command block
    /// re-samples that block's power.
    /// </summary>
    static readonly Vector3Int[] neighbours =
    {
        Vector3Int.up, Vector3Int.down, Vector3Int.left, Vector3Int.right, Vector3Int.back, Vector3Int.forward
    };

    /// <summary>
    /// In-memory settings for one placed block. GetData reads them from block.state under Prefix
    /// keys and Save writes them back.
    /// </summary>
    public sealed class Data
    {
        public MinecraftPlacedBlock block;
        public string command = "";
        public string name = "@";
        public string lastOutput = "";
        public bool automatic;
        public bool powered;
        public bool trackOutput = true;
        public bool updateLastExecution = true;
        public int successCount;
        /// <summary>
        /// -1 means not scheduled; otherwise it is the tick at or after which Tick runs the block.
        /// </summary>
        public int due = -1;
        /// <summary>
        /// Tick of the last Perform, used to refuse a second run in the same tick; it stays -1 when
        /// updateLastExecution is off.
        /// </summary>
        public int lastExecution = -1;
        public bool conditionMet;
        /// <summary>
        /// Tie-breaker for blocks due on the same tick, taken from nextOrder in Schedule so
        /// earlier-scheduled blocks run first.
        /// </summary>
        internal long order;
    }

    /// <summary>
    /// Keyed by cell. A record is reused only while it points at the same block object that now
    /// occupies the cell.
    /// </summary>
    readonly Dictionary<Vector3Int, Data> blocks = new Dictionary<Vector3Int, Data>();
    MinecraftIntegrationManager manager;
    MinecraftBlockWorld world;
    MinecraftRedstoneWorld redstone;
    /// <summary>
    /// ticking blocks re-entrant Tick calls, for example from a command that ticks the world.
    /// </summary>
    bool active, subscribed, ticking;
    int ticks, remainingWork;
    /// <summary>
    /// Keys ignores key events from the frame in which the editor opened, so the key that opened it
    /// is not typed.
    /// </summary>
    int openedFrame;
    long nextOrder;
    Data editing;
    /// <summary>
    /// completionInput snapshots the text when a completion cycle starts, and each cycle step
    /// rebuilds from it so suggestions replace one another instead of stacking.
    /// </summary>
    string input = "", completionInput;
    bool draftAutomatic, draftConditional, draftOutput;
    Mode draftMode;
    int cursor, anchor, firstVisible, focusedControl;
    /// <summary>
    /// completion is the active cycle's list; cachedSuggestions memoizes Suggestions for the text
    /// and cursor stored in suggestionInput and suggestionCursor.
    /// </summary>
    MinecraftCommandSuggestionList completion, cachedSuggestions;
    string suggestionInput;
    int suggestionCursor = -1;
    int suggestionIndex = -1;
    /// <summary>
    /// Unscaled time of the last editor close, -1 until the first close.
    /// </summary>
    public float lastCloseTime = -1f;

    public bool IsEditing => editing != null;
    public int ExecutedThisTick { get; private set; }

    public static bool IsCommandBlock(string id)
    {
        return id == "minecraft:command_block" || id == "minecraft:repeating_command_block" || id == "minecraft:chain_command_block";
    }
    public static Mode GetMode(string id)
    {
        return id == "minecraft:repeating_command_block" ? Mode.Auto : id == "minecraft:chain_command_block" ? Mode.Sequence : Mode.Redstone;
    }
    static string BlockId(Mode mode)
    {
        return mode == Mode.Auto ? "minecraft:repeating_command_block" : mode == Mode.Sequence ? "minecraft:chain_command_block" : "minecraft:command_block";
    }

    /// <summary>
    /// A null block or a missing key yields the fallback.
    /// </summary>
    static string Value(MinecraftPlacedBlock block, string key, string fallback = "")
    {
        string value;
        return block != null && block.state.TryGetValue(key, out value) ? value : fallback;
    }
    /// <summary>
    /// Only the exact text "true" counts as set, so "True" reads as false; a missing key uses the
    /// fallback.
    /// </summary>
    static bool Flag(MinecraftPlacedBlock block, string key, bool fallback = false)
    {
        return Value(block, key, fallback ? "true" : "false") == "true";
    }
    /// <summary>
    /// Missing or unparsable values yield the fallback; parsing uses the invariant culture.
    /// </summary>
    static int Number(MinecraftPlacedBlock block, string key, int fallback = 0)
    {
        int value;
        return int.TryParse(Value(block, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
    }

    /// <summary>
    /// Follows the redstone clock when present so schedules line up with redstone ticks; otherwise
    /// it uses the local counter advanced in Tick.
    /// </summary>
    int CurrentTick => redstone != null ? redstone.TickCount : ticks;
    /// <summary>
    /// Fails once the block was removed, replaced by another object at the same cell, or changed to
    /// a non-command block.
    /// </summary>
    bool Valid(Data data)
    {
        return data != null && data.block != null && world.BlockAt(data.block.cell) == data.block && IsCommandBlock(data.block.blockId);
    }

    /// <summary>
    /// Lazy component lookup called from the entry points; the Changed handler is attached only
    /// once.
    /// </summary>
    void Resolve()
    {
        if (manager == null) manager = GetComponent<MinecraftIntegrationManager>();
        if (world == null) world = GetComponent<MinecraftBlockWorld>();
        if (redstone == null) redstone = GetComponent<MinecraftRedstoneWorld>();
        if (world != null && !subscribed) { world.Changed += Changed; subscribed = true; }
    }

    void Awake() { Resolve(); }
    void OnDestroy() { if (subscribed && world != null) world.Changed -= Changed; }

    /// <summary>
    /// active is set before GetData so newly built records for automatic blocks get scheduled, then
    /// every valid record re-samples its power.
    /// </summary>
    public void EnterMode()
    {
        Resolve();
        active = true;
        foreach (MinecraftPlacedBlock block in world.PlacedBlocks)
            if (IsCommandBlock(block.blockId)) GetData(block);
        foreach (Data data in blocks.Values.ToArray()) if (Valid(data)) RefreshPower(data);
    }
    public void ExitMode()
    {
        CloseEditor();
        active = false;
    }

    /// <summary>
    /// Returns the cached record when it still belongs to this block object, otherwise rebuilds it
    /// from state. Chain blocks default to automatic, and output tracking defaults to the
    /// send_command_feedback rule.
    /// </summary>
    public Data GetData(MinecraftPlacedBlock block)
    {
        if (block == null || !IsCommandBlock(block.blockId)) return null;
        Data data;
        if (blocks.TryGetValue(block.cell, out data) && data.block == block) return data;
        data = new Data
        {
            block = block,
            command = Value(block, Prefix + "text"), name = Value(block, Prefix + "name", "@"),
            lastOutput = Value(block, Prefix + "output"),
            automatic = Flag(block, Prefix + "auto", GetMode(block.blockId) == Mode.Sequence),
            powered = Flag(block, Prefix + "powered"),
            conditionMet = Flag(block, Prefix + "condition_met"),
            trackOutput = Flag(block, Prefix + "track_output", MinecraftCommandRules.GetBool("send_command_feedback")),
            updateLastExecution = Flag(block, Prefix + "update_last_execution", true),
            successCount = Number(block, Prefix + "success"), lastExecution = Number(block, Prefix + "last_execution", -1)
        };
        blocks[block.cell] = data;
        // Only while active: an impulse or repeating block that is automatic, or a repeating block
        // that is powered, is queued for the next tick. Chain blocks are never queued and run only
        // from ExecuteChain.
        if (active && GetMode(block.blockId) != Mode.Sequence && (data.automatic || GetMode(block.blockId) == Mode.Auto && data.powered)) Schedule(data, true);
        RefreshPower(data);
        return data;
    }

    /// <summary>
    /// Output text is stored only while tracking is on; flags are written as "true"/"false" and
    /// numbers in the invariant culture.
    /// </summary>
    static void Save(Data data)
    {
        if (data.block == null) return;
        var state = data.block.state;
        state[Prefix + "text"] = data.command;
        state[Prefix + "name"] = data.name;
        state[Prefix + "output"] = data.trackOutput ? data.lastOutput : "";
        state[Prefix + "auto"] = data.automatic ? "true" : "false";
        state[Prefix + "powered"] = data.powered ? "true" : "false";
        state[Prefix + "condition_met"] = data.conditionMet ? "true" : "false";
        state[Prefix + "track_output"] = data.trackOutput ? "true" : "false";
        state[Prefix + "update_last_execution"] = data.updateLastExecution ? "true" : "false";
        state[Prefix + "success"] = data.successCount.ToString(CultureInfo.InvariantCulture);
        state[Prefix + "last_execution"] = data.lastExecution.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A cell that no longer holds a command block loses its record. The six neighbours are
    /// re-sampled because their signal may come from the changed cell.
    /// </summary>
    void Changed(Vector3Int cell)
    {
        var block = world.BlockAt(cell);
        if (block != null && IsCommandBlock(block.blockId)) RefreshPower(GetData(block));
        else blocks.Remove(cell);
        foreach (Vector3Int direction in neighbours)
        {
            var neighbour = world.BlockAt(cell + direction);
            if (neighbour != null && IsCommandBlock(neighbour.blockId)) RefreshPower(GetData(neighbour));
        }
    }


    /// <summary>
    /// Acts only on a change in power. A rising edge queues a non-automatic impulse or repeating
    /// block; a falling edge is only saved, and a repeating block then stops re-queuing itself in
    /// Tick once it is neither powered nor automatic.
    /// </summary>
    void RefreshPower(Data data)
    {
        if (!active || !Valid(data)) return;
        bool powered = redstone != null && redstone.GetSignal(data.block.cell) > 0;
        if (powered == data.powered) return;
        data.powered = powered;
        if (powered && !data.automatic && GetMode(data.block.blockId) != Mode.Sequence) Schedule(data, true);
        Save(data);
    }

    /// <summary>
    /// Unconditional blocks always pass. A conditional block looks at the cell behind it, its cell
    /// minus its facing direction, and passes only if that cell holds a command block whose
    /// successCount is above 0. The result is stored and returned.
    /// </summary>
    bool MarkCondition(Data data)
    {
        data.conditionMet = true;
        if (Flag(data.block, "conditional"))
        {
            var previous = world.BlockAt(data.block.cell - MinecraftRedstoneWorld.Direction(Value(data.block, "facing", "north")));
            data.conditionMet = previous != null && IsCommandBlock(previous.blockId) && GetData(previous).successCount > 0;
        }
        return data.conditionMet;
    }

    /// <summary>
    /// A block already due keeps its due tick and order, so repeated calls neither delay nor
    /// reorder it. sampleCondition captures the condition at scheduling time.
    /// </summary>
    void Schedule(Data data, bool sampleCondition)
    {
        if (sampleCondition) MarkCondition(data);
        if (data.due < 0) { data.due = CurrentTick + 1; data.order = nextOrder++; }
    }

    /// <summary>
    /// Negative counts clamp to 0, and comparators are notified only when the stored count actually
    /// changes.
    /// </summary>
    void Success(Data data, int count)
    {
        count = Math.Max(0, count);
        if (data.successCount == count) return;
        data.successCount = count;
        if (redstone != null) redstone.NotifyAnalogChanged();
    }

    /// <summary>
    /// Comparator strength is the success count clamped to 0..15; for example 20 successes give 15.
    /// </summary>
    public int ComparatorOutput(MinecraftPlacedBlock block)
    {
        Resolve();
        var data = GetData(block);
        return data != null ? Mathf.Clamp(data.successCount, 0, 15) : 0;
    }

    public void Tick()
    {
        Resolve();
        // Does nothing outside active Minecraft mode, while paused, or when re-entered.
        if (!active || manager == null || !manager.isMinecraftMode || manager.WorldPaused || ticking) return;
        ticks = redstone != null ? redstone.TickCount : ticks + 1;
        remainingWork = WorkPerTick;
        ExecutedThisTick = 0;
        ticking = true;
        try
        {
            // Due records are sorted by due tick then order, and the array snapshot lets stale
            // records be removed inside the loop.
            foreach (var data in blocks.Values.Where(d => d.due >= 0 && d.due <= ticks).OrderBy(d => d.due).ThenBy(d => d.order).ToArray())
            {
                if (remainingWork <= 0) break;
                if (!Valid(data)) { if (data.block != null) blocks.Remove(data.block.cell); continue; }
                remainingWork--;
                // Cleared before running so a Schedule during execution can queue the block again.
                data.due = -1;
                var mode = GetMode(data.block.blockId);
                // Uses the condition sampled when the block was scheduled. MarkCondition then
                // re-samples it for a repeating block's next run.
                bool conditioned = data.conditionMet;
                if (mode == Mode.Auto)
                {
                    MarkCondition(data);
                    // A conditional block whose condition failed resets its success count so
                    // comparators read 0.
                    if (conditioned) ExecuteHead(data); else if (Flag(data.block, "conditional")) Success(data, 0);
                    // A repeating block re-queues itself each tick while powered or automatic; the
                    // condition was just sampled, so it is not sampled again.
                    if (Valid(data) && (data.powered || data.automatic)) Schedule(data, false);
                }
                else if (mode == Mode.Redstone)
                {
                    if (conditioned) ExecuteHead(data); else if (Flag(data.block, "conditional")) Success(data, 0);
                }
                Save(data);
            }
            if (remainingWork <= 0) Debug.LogWarning("Command blocks reached the per-tick work limit; pending blocks resume next tick.");
        }
        finally { ticking = false; }
    }

    /// <summary>
    /// The chain walk always starts from the head's cell along its facing, even when the head's
    /// command is empty; an empty command only resets the success count.
    /// </summary>
    void ExecuteHead(Data data)
    {
        var origin = data.block.cell;
        var direction = MinecraftRedstoneWorld.Direction(Value(data.block, "facing", "north"));
        if (string.IsNullOrEmpty(data.command)) Success(data, 0);
        else Perform(data);
        ExecuteChain(origin, direction);
    }

    /// <summary>
    /// Each step moves one cell and stops at the first block that is not a chain block. A chain
    /// block runs only when powered or automatic, and its facing becomes the next step's direction,
    /// so chains can turn. A Perform that returns false because the block already ran this tick
    /// ends the chain, which stops a looped chain from repeating within a tick.
    /// </summary>
    void ExecuteChain(Vector3Int cell, Vector3Int direction)
    {
        int maximum = MinecraftCommandRules.GetInt("max_command_sequence_length"), iterations = 0;
        while (iterations < maximum && remainingWork > 0)
        {
            iterations++;
            remainingWork--;
            cell += direction;
            var block = world.BlockAt(cell);
            if (block == null || GetMode(block.blockId) != Mode.Sequence || !IsCommandBlock(block.blockId)) return;
            var data = GetData(block);
            var next = MinecraftRedstoneWorld.Direction(Value(block, "facing", "north"));
            if (data.powered || data.automatic)
            {
                if (MarkCondition(data)) { if (!Perform(data)) return; }
                else if (Flag(block, "conditional")) Success(data, 0);
                Save(data);
            }
            direction = next;
        }
        // Reached only when the iteration limit or the work budget ran out, not when the chain
        // ended on a non-chain block.
        if (maximum > 0) Debug.LogWarning("Command block chain reached its maximum length (" + maximum + ").");
    }

    /// <summary>
    /// Returns false when the block already ran at the current tick, which never happens while
    /// lastExecution is kept at -1.
    /// </summary>
    bool Perform(Data data)
    {
        if (data.lastExecution == ticks) return false;
        // This exact command, ignoring case, skips dispatch, sets a fixed output text and reports
        // one success.
        if (string.Equals(data.command, "Searge", StringComparison.OrdinalIgnoreCase))
        {
            data.lastOutput = "#itzlipofutzli";
            Success(data, 1);
            Save(data);
            return true;
        }
        int oldCount = data.successCount;
        // The count restarts at 0 and CaptureResult increments it once per successful result;
        // oldCount limits the comparator notification to a real change.
        data.successCount = 0;
        if (!string.IsNullOrEmpty(data.command))
        {
            data.lastOutput = "";
            ExecutedThisTick++;
            string facing = Value(data.block, "facing", "north");
            // Facing maps to yaw: south 0, west 90, north 180, anything else 270. The value is
            // negated when assigned to the source.
            float yaw = facing == "south" ? 0 : facing == "west" ? 90 : facing == "north" ? 180 : 270;
            var source = new MinecraftCommandSource
            {
                Position = MinecraftBlockWorld.CellOrigin(data.block.cell) + Vector3.one * (2.5f / 2f), Yaw = -yaw, Pitch = 0f, Name = data.name, PermissionLevel = 2,
                ResultCallback = result => CaptureResult(data, result),
                MessageSink = message => MinecraftChatSystem.Instance?.AddMessage(message)
            };
            // An exception becomes a failed result, so its message is recorded as output and the
            // remaining blocks in the tick still run.
            try { new MinecraftCommandDispatcher(manager, source).Execute(data.command); }
            catch (Exception exception) { CaptureResult(data, new MinecraftCommandResult(false, "Command execution failed: " + exception.Message, 0, -1)); Debug.LogException(exception); }
        }
        if (oldCount != data.successCount && redstone != null) redstone.NotifyAnalogChanged();
        data.lastExecution = data.updateLastExecution ? ticks : -1;
        Save(data);
        return true;
    }

    /// <summary>
    /// May run several times for one command. Successes increment the count, stopping at
    /// int.MaxValue. Failures are always recorded while tracking is on, successes only under the
    /// send_command_feedback rule, each prefixed with the local time. Chat echo covers successes
    /// only, under the command_block_output rule.
    /// </summary>
    void CaptureResult(Data data, MinecraftCommandResult result)
    {
        if (result.success && data.successCount < int.MaxValue) data.successCount++;
        if (!data.trackOutput || string.IsNullOrEmpty(result.message)) return;
        if (!result.success || MinecraftCommandRules.GetBool("send_command_feedback")) data.lastOutput = "[" + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "] " + result.message;
        if (result.success && MinecraftCommandRules.GetBool("command_block_output"))
            MinecraftChatSystem.Instance?.AddMessage("§7[" + data.name + ": " + result.message + "]");
    }

    public bool TryInteract(MinecraftPlacedBlock block, int requestedSlot = -1)
    {
        Resolve();
        // Refused outside Minecraft mode, for spectators, or when the session disallows
        // game-master blocks.
        if (block == null || !IsCommandBlock(block.blockId) || manager == null || !manager.isMinecraftMode || !MinecraftSessionOptions.CanUseGameMasterBlocks(manager) || manager.isSpectator) return false;
        // Another click while the editor is open keeps the current edit and still consumes the
        // interaction.
        if (IsEditing) return true;
        GetComponent<MinecraftInventory>()?.Close();
        GetComponent<MinecraftSigns>()?.CloseEditor();
        MinecraftChatSystem.Instance?.CloseChat();
        editing = GetData(block);
        // Drafts are copies, so Cancel leaves the record untouched; the text is truncated to 32500
        // characters, the same limit Insert enforces.
        input = editing.command.Length > 32500 ? editing.command.Substring(0, 32500) : editing.command;
        draftAutomatic = editing.automatic;
        draftConditional = Flag(block, "conditional");
        draftOutput = editing.trackOutput;
        draftMode = GetMode(block.blockId);
        cursor = anchor = input.Length; firstVisible = 0; focusedControl = 0;
        openedFrame = Time.frameCount;
        Edited();
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        return true;
    }

    void Update()
    {
        if (!IsEditing) return;
        Resolve();
        // Closes without saving once the block is gone, or the player leaves creative, becomes a
        // spectator, or pauses.
        if (!Valid(editing) || manager == null || !manager.isMinecraftMode || !manager.isCreative || manager.isSpectator || manager.WorldPaused) CloseEditor();
    }

    /// <summary>
    /// editing is cleared before anything else, so drafts are discarded unless save is true, the
    /// block is still valid and the player is in creative. Saving applies the command, output
    /// tracking and automatic flags, and resets the success count.
    /// </summary>
    public void CloseEditor(bool save = false)
    {
        if (editing == null) return;
        manager?.ConsumeGuiCloseInput();
        var data = editing;
        editing = null;
        lastCloseTime = Time.unscaledTime;
        if (!save || !Valid(data) || manager == null || !manager.isCreative) return;
        var oldMode = GetMode(data.block.blockId);
        bool oldAutomatic = data.automatic;
        int oldLast = data.lastExecution, oldDue = data.due;
        long oldOrder = data.order;
        data.command = input;
        data.trackOutput = draftOutput;
        data.automatic = draftAutomatic;
        if (!data.trackOutput) data.lastOutput = "";
        Success(data, 0);
        Save(data);
        var state = new Dictionary<string, string>(data.block.state);
        state["conditional"] = draftConditional ? "true" : "false";
        var cell = data.block.cell;
        // A mode change swaps the block itself, so GetData builds a fresh record; its schedule is
        // cleared and its last execution tick is carried over. Otherwise the state is updated in
        // place and the earlier due tick and order are restored.
        if (oldMode != draftMode)
        {
            world.SetBlockFromCommand(cell, BlockId(draftMode), state, false, false);
            data = GetData(world.BlockAt(cell));
            if (data == null) return;
            data.due = -1;
            data.lastExecution = oldLast;
        }
        else
        {
            world.UpdatePlacedState(data.block, state, true);
            data.due = oldDue;
            data.order = oldOrder;
        }
        // Queues the block when it was switched to always active while unpowered in a non-chain
        // mode, or switched to repeating while powered or automatic.
        if (((!oldAutomatic && data.automatic && !data.powered && draftMode != Mode.Sequence) ||
             (oldMode != draftMode && draftMode == Mode.Auto && (data.powered || data.automatic)))) Schedule(data, true);
        Save(data);
        if (!string.IsNullOrEmpty(input)) MinecraftChatSystem.Instance?.AddMessage("Command set: " + input);
    }

    /// <summary>
    /// Any text or caret change ends the current completion cycle.
    /// </summary>
    void Edited()
    {
        completion = null; suggestionIndex = -1; completionInput = null;
    }

    /// <summary>
    /// The anchor follows the caret unless a selection is being extended.
    /// </summary>
    void Caret(int value, bool selecting)
    {
        cursor = Mathf.Clamp(value, 0, input.Length);
        if (!selecting) anchor = cursor;
    }

    /// <summary>
    /// Replaces the selection with the text after removing control characters, DEL and the section
    /// sign used for chat formatting. It then trims the text to fit 32500 characters: with 32490
    /// characters and 5 selected, 32500 - (32490 - 5) = 15 characters fit.
    /// </summary>
    void Insert(string text)
    {
        var safe = new StringBuilder();
        foreach (char c in text ?? "") if (c >= 32 && c != 127 && c != 167) safe.Append(c);
        int start = Math.Min(cursor, anchor), end = Math.Max(cursor, anchor);
        string value = safe.ToString();
        int allowed = 32500 - (input.Length - end + start);
        if (value.Length > allowed) value = value.Substring(0, allowed);
        input = input.Substring(0, start) + value + input.Substring(end);
        Caret(start + value.Length, false);
        Edited();
    }

    /// <summary>
    /// Backward skips spaces and then a word, forward skips a word and then spaces. For "say  hi"
    /// with the caret at 7, moving backward lands on 5.
    /// </summary>
    int WordEnd(int value, int direction)
    {
        if (direction < 0) { while (value > 0 && input[value - 1] == ' ') value--; while (value > 0 && input[value - 1] != ' ') value--; }
        else { while (value < input.Length && input[value] != ' ') value++; while (value < input.Length && input[value] == ' ') value++; }
        return value;
    }

    /// <summary>
    /// The suggester expects a leading slash, so one is added and the cursor shifted by 1, and the
    /// returned range is shifted back. For "tp" with cursor 2, it queries "/tp" at 3.
    /// </summary>
    MinecraftCommandSuggestionList Suggestions()
    {
        if (cachedSuggestions != null && suggestionInput == input && suggestionCursor == cursor) return cachedSuggestions;
        bool prefixed = input.StartsWith("/", StringComparison.Ordinal);
        var result = MinecraftCommandSuggestions.Get(prefixed ? input : "/" + input, cursor + (prefixed ? 0 : 1), true);
        if (!prefixed) { result.start = Math.Max(0, result.start - 1); result.end = Math.Max(0, result.end - 1); }
        suggestionInput = input;
        suggestionCursor = cursor;
        cachedSuggestions = result;
        return result;
    }

    /// <summary>
    /// The first call snapshots the list and the text. Backwards starts the index at Count so the
    /// first step picks the last entry, forwards starts at -1 to pick entry 0, and later steps wrap
    /// modulo Count.
    /// </summary>
    void Complete(bool backwards)
    {
        if (completion == null)
        {
            completion = Suggestions();
            completionInput = input;
            suggestionIndex = backwards ? completion.values.Count : -1;
        }
        if (completion.values.Count == 0) return;
        suggestionIndex = (suggestionIndex + (backwards ? -1 : 1) + completion.values.Count) % completion.values.Count;
        string value = completion.values[suggestionIndex];
        input = completionInput.Substring(0, completion.start) + value + completionInput.Substring(completion.end);
        Caret(completion.start + value.Length, false);
    }

    /// <summary>
    /// Tab order of the editor controls; 3 to 5 form the button row and 6 to 7 the bottom row.
    /// </summary>
    const int TextControl = 0, OutputControl = 1, TrackControl = 2, ModeControl = 3, ConditionalControl = 4, AutomaticControl = 5, DoneControl = 6, CancelControl = 7;
    const int ControlCount = 8;

    void Keys(Event e)
    {
        if (e.type != EventType.KeyDown || Time.frameCount == openedFrame) return;
        bool shortcut = e.control || e.command;
        if (e.keyCode == KeyCode.Escape)
        {
            CloseEditor(false);
            e.Use();
            return;
        }
        if (e.keyCode == KeyCode.Tab)
        {
            // Tab completes when the text field has suggestions; otherwise it moves focus, and
            // Shift adds ControlCount - 1, which steps back one modulo 8.
            if (focusedControl == TextControl && Suggestions().values.Count > 0) Complete(e.shift); else focusedControl = (focusedControl + (e.shift ? ControlCount - 1 : 1)) % ControlCount;
            e.Use();
            return;
        }
        if (focusedControl >= TrackControl)
        {
            if (e.keyCode == KeyCode.LeftArrow || e.keyCode == KeyCode.RightArrow)
            {
                int delta = e.keyCode == KeyCode.LeftArrow ? -1 : 1;
                // Left and right wrap within the Done/Cancel pair or the
                // Mode/Conditional/Automatic row; Track has no partner. For example, Automatic (5)
                // moving right gives 3 + (2 + 1 + 3) % 3 = 3, Mode.
                focusedControl = focusedControl >= DoneControl ? DoneControl + (focusedControl - DoneControl + delta + 2) % 2
                    : focusedControl >= ModeControl ? ModeControl + (focusedControl - ModeControl + delta + 3) % 3 : focusedControl;
                e.Use();
            }
            else if (e.keyCode == KeyCode.UpArrow || e.keyCode == KeyCode.DownArrow)
            {
                bool down = e.keyCode == KeyCode.DownArrow;
                // Down goes from Track to Automatic, from the row to Done, and from the bottom row
                // to Text. Up goes from the bottom row to Mode, from the row to Track, and from
                // Track to Output.
                focusedControl = down ? (focusedControl == TrackControl ? AutomaticControl : focusedControl <= AutomaticControl ? DoneControl : TextControl)
                    : focusedControl >= DoneControl ? ModeControl : focusedControl >= ModeControl ? TrackControl : OutputControl;
                e.Use();
            }
            return;
        }
        if (focusedControl == OutputControl)
        {
            // Copies the shown output, or "-" while tracking is off.
            if (shortcut && e.keyCode == KeyCode.C) GUIUtility.systemCopyBuffer = draftOutput ? editing.lastOutput : "-";
            else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) CloseEditor(true);
            e.Use();
            return;
        }
        if (e.keyCode == KeyCode.Escape) CloseEditor(false);
        else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) CloseEditor(true);
        else if (e.keyCode == KeyCode.Tab) Complete(e.shift);
        else if (shortcut && e.keyCode == KeyCode.A) { anchor = 0; cursor = input.Length; }
        else if (shortcut && (e.keyCode == KeyCode.C || e.keyCode == KeyCode.X))
        {
            GUIUtility.systemCopyBuffer = input.Substring(Math.Min(cursor, anchor), Math.Abs(cursor - anchor));
            if (e.keyCode == KeyCode.X) Insert("");
        }
        else if (shortcut && e.keyCode == KeyCode.V) Insert(GUIUtility.systemCopyBuffer);
        else if (e.keyCode == KeyCode.LeftArrow || e.keyCode == KeyCode.RightArrow)
        {
            int direction = e.keyCode == KeyCode.LeftArrow ? -1 : 1;
            // A plain arrow with a selection collapses it to that side, Ctrl or Cmd jumps by word,
            // and Shift extends the selection.
            Caret(shortcut ? WordEnd(cursor, direction) : (!e.shift && cursor != anchor ? (direction < 0 ? Math.Min(cursor, anchor) : Math.Max(cursor, anchor)) : cursor + direction), e.shift);
            Edited();
        }
        else if (e.keyCode == KeyCode.Home || e.keyCode == KeyCode.End) { Caret(e.keyCode == KeyCode.Home ? 0 : input.Length, e.shift); Edited(); }
        else if (e.keyCode == KeyCode.Backspace || e.keyCode == KeyCode.Delete)
        {
            // With no selection, Backspace or Delete first selects one character or one word, and
            // Insert("") then removes it.
            if (cursor == anchor) anchor = shortcut ? WordEnd(cursor, e.keyCode == KeyCode.Backspace ? -1 : 1) :
                Mathf.Clamp(cursor + (e.keyCode == KeyCode.Backspace ? -1 : 1), 0, input.Length);
            Insert("");
        }
        else if (!shortcut && e.character >= 32 && e.character != 127) Insert(e.character.ToString());
        e.Use();
    }

    static void Fill(Rect rect, Color color)
    {
        var old = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = old;
    }

    /// <summary>
    /// Caps the text at 256 characters, then trims its end until it fits the width.
    /// </summary>
    static string Fit(string text, float width)
    {
        if (text.Length > 256) text = text.Substring(0, 256);
        while (text.Length > 0 && MinecraftGuiFont.Width(text, 1f) > width) text = text.Substring(0, text.Length - 1);
        return text;
    }

    void OnGUI()
    {
        if (!IsEditing || manager == null || !manager.isMinecraftMode) return;
        Event e = Event.current;
        // Keys runs first and may close the editor, so the editor is checked again before drawing.
        // All coordinates below are in GUI-scaled units, and depth and matrix are restored in
        // finally.
        Keys(e);
        if (!IsEditing) return;
        int oldDepth = GUI.depth;
        Matrix4x4 oldMatrix = GUI.matrix;
        GUI.depth = -410;
        float scale = MinecraftVideoOptions.GetGuiScale(Screen.width, Screen.height);
        float width = Screen.width / scale, height = Screen.height / scale;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        try
        {
            Fill(new Rect(0f, 0f, width, height), new Color(0f, 0f, 0f, 0.7f));
            string title = "Set Console Command for Block";
            float left = width / 2f - 150f;
            Color label = new Color32(160, 160, 160, 255);
            MinecraftGuiFont.Draw(title, (width - MinecraftGuiFont.Width(title, 1f)) / 2f, 20f, 1f, Color.white, true);
            MinecraftGuiFont.Draw("Console Command", left + 1f, 40f, 1f, label, false);

            var field = new Rect(left, 50f, 300f, 20f);
            MinecraftGuiWidgets.TextField(field, focusedControl == TextControl);
            // Keeps firstVisible at most 256 characters behind the cursor, then advances it until
            // the text up to the cursor fits in 288 units, so the caret stays visible.
            firstVisible = Mathf.Clamp(firstVisible, Math.Max(0, cursor - 256), cursor);
            while (firstVisible < cursor && MinecraftGuiFont.Width(input.Substring(firstVisible, cursor - firstVisible), 1f) > 288f) firstVisible++;
            string visible = Fit(input.Substring(firstVisible), 290f);
            // Clips the selection highlight to the visible span.
            int selectionStart = Math.Max(firstVisible, Math.Min(cursor, anchor));
            int selectionEnd = Math.Min(firstVisible + visible.Length, Math.Max(cursor, anchor));
            if (selectionEnd > selectionStart)
                Fill(new Rect(left + 4f + MinecraftGuiFont.Width(input.Substring(firstVisible, selectionStart - firstVisible), 1f), 55f,
                    MinecraftGuiFont.Width(input.Substring(selectionStart, selectionEnd - selectionStart), 1f), 9f), new Color(0.25f, 0.35f, 0.9f));
            MinecraftGuiFont.Draw(visible, left + 4f, 56f, 1f, new Color32(224, 224, 224, 255), true);
            // The caret blinks every half second while the text field has focus.
            if (focusedControl == TextControl && ((int)(Time.unscaledTime * 2f) & 1) == 0)
                Fill(new Rect(left + 4f + MinecraftGuiFont.Width(input.Substring(firstVisible, cursor - firstVisible), 1f), 55f, 1f, 9f), Color.white);
            if (e.type == EventType.MouseDown && field.Contains(e.mousePosition))
            {
                focusedControl = TextControl;
                int position = firstVisible;
                while (position < firstVisible + visible.Length && left + 4f + MinecraftGuiFont.Width(input.Substring(firstVisible, position - firstVisible + 1), 1f) <= e.mousePosition.x) position++;
                Caret(position, e.shift);
                Edited();
                e.Use();
            }

            var outputField = new Rect(left, 135f, 276f, 20f);
            MinecraftGuiFont.Draw("Previous Output", left + 1f, 125f, 1f, label, false);
            MinecraftGuiWidgets.TextField(outputField, focusedControl == OutputControl);
            MinecraftGuiFont.Draw(Fit(draftOutput ? editing.lastOutput : "-", 268f), left + 4f, 141f, 1f, new Color32(112, 112, 112, 255), true);
            if (e.type == EventType.MouseDown && outputField.Contains(e.mousePosition))
            {
                focusedControl = OutputControl;
                e.Use();
            }

            // CycleButton returns nonzero when clicked; only the draft changes until Done.
            if (MinecraftGuiWidgets.CycleButton(new Rect(width / 2f + 130f, 135f, 20f, 20f), draftOutput ? "O" : "X", true, focusedControl == TrackControl) != 0)
            {
                focusedControl = TrackControl;
                draftOutput = !draftOutput;
            }
            int modeStep = MinecraftGuiWidgets.CycleButton(new Rect(width / 2f - 154f, 165f, 100f, 20f),
                draftMode == Mode.Sequence ? "Chain" : draftMode == Mode.Auto ? "Repeat" : "Impulse", true, focusedControl == ModeControl);
            if (modeStep != 0)
            {
                focusedControl = ModeControl;
                // The step may be negative, and adding 3 keeps the modulo non-negative; for
                // example, Sequence (0) stepped by -1 gives 2, Redstone.
                draftMode = (Mode)(((int)draftMode + modeStep + 3) % 3);
            }
            if (MinecraftGuiWidgets.CycleButton(new Rect(width / 2f - 50f, 165f, 100f, 20f), draftConditional ? "Conditional" : "Unconditional", true, focusedControl == ConditionalControl) != 0)
            {
                focusedControl = ConditionalControl;
                draftConditional = !draftConditional;
            }
            if (MinecraftGuiWidgets.CycleButton(new Rect(width / 2f + 54f, 165f, 100f, 20f), draftAutomatic ? "Always Active" : "Needs Redstone", true, focusedControl == AutomaticControl) != 0)
            {
                focusedControl = AutomaticControl;
                draftAutomatic = !draftAutomatic;
            }

            // Each button returns right after closing, since editing is null from then on.
            float buttonY = height / 4f + 132f;
            if (MinecraftGuiWidgets.Button(new Rect(width / 2f - 154f, buttonY, 150f, 20f), "Done", true, focusedControl == DoneControl))
            {
                CloseEditor(true);
                return;
            }
            if (MinecraftGuiWidgets.Button(new Rect(width / 2f + 4f, buttonY, 150f, 20f), "Cancel", true, focusedControl == CancelControl))
            {
                CloseEditor(false);
                return;
            }

            // During a completion cycle its own list is drawn so the highlight matches the index.
            // Up to five rows are shown, scrolled so the selected entry is the last visible one;
            // for example, index 7 starts the view at entry 3.
            var suggestions = completion ?? Suggestions();
            int rows = focusedControl == TextControl ? Math.Min(5, suggestions.values.Count) : 0;
            if (rows > 0)
            {
                int first = Math.Max(0, suggestionIndex - rows + 1);
                float listWidth = Math.Min(290f, suggestions.values.Skip(first).Take(rows).Max(s => MinecraftGuiFont.Width(s, 1f)) + 4f);
                Fill(new Rect(left + 4f, 72f, listWidth, rows * 10), new Color(0f, 0f, 0f, 0.95f));
                for (int i = 0; i < rows; i++)
                    MinecraftGuiFont.Draw(Fit(suggestions.values[first + i], listWidth - 4f), left + 6f, 73 + i * 10, 1f,
                        first + i == suggestionIndex ? Color.yellow : new Color(0.7f, 0.7f, 0.7f), false);
            }
        }
        finally
        {
            GUI.depth = oldDepth;
            GUI.matrix = oldMatrix;
        }
    }
}
