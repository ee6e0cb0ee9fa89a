/*
 * Runs an in-game chat box. Update opens it on the chat or command key when Minecraft mode is on
 * and no sign editor, command block editor, open inventory, pause or death blocks it. OnGUI feeds
 * key, wheel and mouse events to the line editor and draws the message log, the input line and the
 * suggestion panel. Every edit goes through Insert or SetInput, which call Edited to refresh
 * suggestions and syntax state, so the drawn text, caret and hints stay in step. Submit normalises
 * the text, records it in history, and then either runs a slash command through the dispatcher or
 * posts a player line.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>Chat input and message display that hands slash commands to the command dispatcher.</summary>
[DefaultExecutionOrder(-50)]
public class MinecraftChatSystem : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this object, so an older
    /// instance being destroyed does not clear a newer one.
    /// </summary>
    public static MinecraftChatSystem Instance;
    public string playerName = "Player";
    /// <summary>
    /// When saveChatDrafts is true, CloseChat keeps unsent text in savedDraft and the chat key
    /// reopens with it.
    /// </summary>
    public bool isChatOpen, saveChatDrafts;
    /// <summary>
    /// Unscaled time of the last close, or -1 until the chat has closed once.
    /// </summary>
    public float lastCloseTime = -1;
    /// <summary>
    /// Capped at 100 lines by AddMessage; each line keeps the unscaled time it arrived, which
    /// drives fading.
    /// </summary>
    private readonly List<Line> messages = new List<Line>();
    /// <summary>
    /// Capped at 100 entries; Submit skips a value equal to the newest entry.
    /// </summary>
    private readonly List<string> history = new List<string>();
    /// <summary>
    /// historyDraft holds what was typed before browsing history and is restored when stepping past
    /// the newest entry.
    /// </summary>
    private string input = "", historyDraft = "", savedDraft = "";
    /// <summary>
    /// cursor and anchor are the two ends of the selection, and they are equal when nothing is
    /// selected. historyIndex equals history.Count when not browsing. scroll counts wrapped lines
    /// back from the newest.
    /// </summary>
    private int cursor, anchor, historyIndex, scroll = 0, openedFrame;
    /// <summary>
    /// -1 means nothing chosen yet; readers treat it as 0 through Mathf.Max.
    /// </summary>
    private int suggestionIndex = -1;
    /// <summary>
    /// Snapshot of the input taken when a completion cycle starts; non-null means a cycle is
    /// active, and Edited clears it.
    /// </summary>
    private string completionInput;
    private MinecraftCommandSuggestionList suggestions, completionSuggestions;
    /// <summary>
    /// tabCycles is true after a completion, so the next Tab advances; arrow, wheel and click
    /// selection clear it so the next Tab applies the highlighted entry without skipping it.
    /// </summary>
    private bool suggestionsHidden, tabCycles;
    private MinecraftCommandResult syntax;
    /// <summary>
    /// True only for slash input in Minecraft mode; syntax is read only when this is set.
    /// </summary>
    private bool syntaxChecked;
    private MinecraftIntegrationManager manager;
    /// <summary>
    /// A 1x1 white texture created lazily in OnGUI and tinted by Fill; destroyed in OnDestroy.
    /// </summary>
    private Texture2D background;
    struct Line { public string text; public float time; }
    public string InputText  { get { return input; } }
    public int   Cursor      { get { return cursor; } }
    public IReadOnlyList<string> SentHistory { get { return history; } }
    void Awake() { Instance = this; manager = GetComponent<MinecraftIntegrationManager>(); }
    void OnDestroy() { if (Instance == this) Instance = null; if (background) Destroy(background); }
    void Update()
    {
        // Awake may run before the manager component exists, so the lookup is retried here.
        if (manager == null) manager = GetComponent<MinecraftIntegrationManager>();
        // Leaving Minecraft mode forces an open chat to close.
        if (manager == null || !manager.isMinecraftMode)
        {
            if (isChatOpen) CloseChat();
            return;
        }
        var signs = GetComponent<MinecraftSigns>();
        // Sign and command block editors own the keyboard while editing, so chat keys are ignored.
        if (signs != null && signs.IsEditing) return;
        var entities = GetComponent<MinecraftCommandBlockEntities>();
        if (entities != null && entities.IsEditing) return;
        var inv = GetComponent<MinecraftInventory>();
        if (manager.WorldPaused || GetComponent<MinecraftPlayerStats>().IsDead || (inv != null && inv.IsOpen))
            return;
        // Update only opens the chat; typing is handled in OnGUI. The command key opens with "/"
        // already typed.
        if (!isChatOpen && MinecraftOptions.GetKeyDown("chat")) OpenChat(saveChatDrafts ? savedDraft : "");
        else if (!isChatOpen && MinecraftOptions.GetKeyDown("command")) OpenChat("/");
    }
    public void OpenChat(string initial = "")
    {
        var signs = GetComponent<MinecraftSigns>();
        if (signs != null && signs.IsEditing) return;
        var entities = GetComponent<MinecraftCommandBlockEntities>();
        if (entities != null && entities.IsEditing) return;
        var inv = GetComponent<MinecraftInventory>();
        // Repeats the guards because callers can open the chat directly; with no manager, only the
        // inventory check applies.
        if ((manager != null && (!manager.isMinecraftMode || manager.WorldPaused)) || (inv != null && inv.IsOpen)) return;
        isChatOpen = true;
        SetInput(initial, -1);
        // Index at history.Count means not browsing, and the draft is the opening text, so Down
        // past the newest entry returns to it.
        historyIndex = history.Count;
        historyDraft = input;
        scroll = 0;
        // OnGUI uses this to swallow the same keypress that opened the chat, so it is not typed
        // into the box.
        openedFrame = Time.frameCount;
        CursorState(false);
    }
    static void CursorState(bool locked)
    {
        UnityEngine.Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;
        UnityEngine.Cursor.visible = !locked;
    }
    public void CloseChat()
    {
        if (!isChatOpen) return;
        if (manager != null) manager.ConsumeGuiCloseInput();
        // Keeps the unsent text only when drafts are enabled; otherwise the draft is emptied.
        savedDraft = saveChatDrafts ? input : "";
        isChatOpen = false;
        lastCloseTime = Time.unscaledTime;
        scroll = 0;
        // Dropping the snapshot stops a reopened chat from resuming an old Tab cycle.
        completionInput = null;
        CursorState(true);
    }
    public void SetInput(string value, int caret = -1)
    {
        // Null becomes empty and text is capped at 256 characters, the same limit Insert keeps.
        input = value ?? ""; if (input.Length > 256) input = input.Substring(0, 256);
        // A negative caret places it at the end; otherwise it is clamped, so SetInput("/give", 10)
        // gives cursor 5.
        cursor = anchor = caret < 0 ? input.Length : Mathf.Clamp(caret, 0, input.Length); Edited();
    }
    void Edited()
    {
        completionInput = null; suggestionIndex = -1; suggestionsHidden = false; tabCycles = false;
        // Suggestions are recomputed at the caret after every edit and caret move, which also ends
        // any completion cycle.
        suggestions = MinecraftCommandSuggestions.Get(input, cursor, false);
        CheckSyntax();
    }
    void CheckSyntax()
    {
        syntaxChecked = input.StartsWith("/") && manager != null && manager.isMinecraftMode;
        if (syntaxChecked) syntax = new MinecraftCommandDispatcher(manager).ValidateCommandSyntax(input);
    }
    public void AddMessage(string text)
    {
        // CR is dropped and each newline starts a separate line with the same timestamp, so
        // "a\r\nb" adds two lines; null adds one empty line.
        foreach (var line in (text ?? "").Replace("\r", "").Split('\n'))
            messages.Add(new Line { text = line, time = Time.unscaledTime });
        while (messages.Count > 100) messages.RemoveAt(0);
        // A message arriving while closed resets scroll so the newest lines show.
        if (!isChatOpen) scroll = 0;
    }
    public MinecraftCommandResult ExecuteCommand(string command)
    {
        var result = new MinecraftCommandDispatcher(manager).Execute(command);
        if (!result.success)
        {
            // Errors get the "§c" formatting prefix, the same code ColorSyntax uses for bad input.
            AddMessage("§c" + result.message);
            if (result.cursor >= 0)
            {
                int start = Mathf.Clamp(result.cursor, 0, command.Length);
                // Shows up to 10 characters before the error. For "/give @p stone 65" with cursor
                // 15, this is "..." + " @p stone ", followed by "65" and the marker.
                string prefix = (start > 10 ? "..." : "") + command.Substring(Mathf.Max(0, start - 10), Mathf.Min(start, 10));
                AddMessage("§7" + prefix + "§c" + command.Substring(start) + "§c<--[HERE]");
            }
        }
        else if (MinecraftCommandRules.GetBool("send_command_feedback") && !string.IsNullOrEmpty(result.message))
            AddMessage(result.message);
        return result;
    }
    public void Submit()
    {
        // Trims and collapses whitespace runs, so "  /tp   a  " becomes "/tp a".
        string value = Regex.Replace(input.Trim(), @"\s+", " ");
        if (value.Length > 256) value = value.Substring(0, 256);
        if (value.Length > 0)
        {
            if (history.Count == 0 || history[history.Count - 1] != value) history.Add(value);
            while (history.Count > 100) history.RemoveAt(0);
            if (value.StartsWith("/")) ExecuteCommand(value);
            else AddMessage("<" + playerName + "> " + value);
        }
        // Empty input still closes the chat; clearing input first means no draft is saved.
        input = ""; savedDraft = ""; CloseChat();
    }
    /// <summary>
    /// Negative amounts move to older entries. The index is clamped to 0..history.Count, where the
    /// last slot is the draft. With 3 entries at index 3, Up saves the draft and shows history[2].
    /// </summary>
    void MoveHistory(int amount)
    {
        int target = Mathf.Clamp(historyIndex + amount, 0, history.Count);
        if (target == historyIndex) return;
        if (historyIndex == history.Count) historyDraft = input;
        historyIndex = target;
        // SetInput puts the caret at the end and runs Edited.
        SetInput(target == history.Count ? historyDraft : history[target]);
    }
    /// <summary>
    /// The first call snapshots the input and suggestion list. Later calls with tabCycles set step
    /// the index, backwards on Shift. Returns false only when no cycle is active and nothing is
    /// suggested.
    /// </summary>
    public bool Complete(bool backwards = false)
    {
        if (completionInput == null)
        {
            suggestions = MinecraftCommandSuggestions.Get(input, cursor, false);
            if (suggestions.values.Count == 0)
                return false;
            completionInput = input;
            completionSuggestions = suggestions;
            // Keeps an entry already chosen by arrows or wheel; -1 becomes 0.
            suggestionIndex = Mathf.Max(0, suggestionIndex);
        }
        else if (tabCycles)
            suggestionIndex = (suggestionIndex + (backwards ? -1 : 1) + completionSuggestions.values.Count) % completionSuggestions.values.Count;
        var completed = completionSuggestions;
        string replacement = completed.values[suggestionIndex];
        // Splices into the snapshot rather than the current text, so each Tab replaces the
        // previous completion. Edited is not called, so the cycle survives.
        input = completionInput.Substring(0, completed.start) + replacement + completionInput.Substring(completed.end);
        cursor = anchor = completed.start + replacement.Length;
        suggestions = completed;
        suggestionsHidden = false;
        tabCycles = true;
        CheckSyntax();
        return true;
    }
    /// <summary>
    /// Escape hides the list without clearing it.
    /// </summary>
    bool SuggestionsVisible { get { return !suggestionsHidden && suggestions != null && suggestions.values.Count > 0; } }
    void NavigateSuggestions(int delta)
    {
        // Callers check SuggestionsVisible first, so the count is non-zero. Since -1 counts as 0
        // and row 0 is already highlighted, the first Down selects row 1 and the first Up selects
        // the last row.
        suggestionIndex = (Mathf.Max(0, suggestionIndex) + delta + suggestions.values.Count) % suggestions.values.Count;
        tabCycles = false;
    }
    void Insert(string value)
    {
        // Drops control characters, DEL, newlines and the § formatting marker, so typed or pasted
        // text cannot inject colour codes.
        value = new string(value.Where(c => c >= 32 && c != 127 && c != '§' && c != '\r' && c != '\n').ToArray());
        int first = Mathf.Min(cursor, anchor), last = Mathf.Max(cursor, anchor);
        // The selected span counts as freed; with 250 characters and 4 selected, room is 10.
        int room = 256 - (input.Length - (last - first));
        if (value.Length > room) value = value.Substring(0, Mathf.Max(0, room));
        input = input.Substring(0, first) + value + input.Substring(last);
        // The selection is replaced and the caret collapses after the inserted text.
        cursor = anchor = first + value.Length; Edited();
    }
    void Delete(bool backwards, bool word)
    {
        // With a selection, only the selection is removed.
        if (cursor != anchor) { Insert(""); return; }
        if (backwards && cursor == 0 || !backwards && cursor == input.Length) return;
        // Moves the anchor to the other end of the span to delete, then reuses Insert("") to
        // remove it.
        anchor = word ? Word(cursor, backwards ? -1 : 1) : cursor + (backwards ? -1 : 1);
        Insert("");
    }
    /// <summary>
    /// Going left, this skips spaces, then non-spaces. Going right, it skips non-spaces, then
    /// spaces. In "/tp  me", left from 7 gives 5, and right from 0 gives 5.
    /// </summary>
    int Word(int from, int direction)
    {
        int i = from;
        if (direction < 0) { while (i > 0 && input[i - 1] == ' ') i--; while (i > 0 && input[i - 1] != ' ') i--; }
        else { while (i < input.Length && input[i] != ' ') i++; while (i < input.Length && input[i] == ' ') i++; }
        return i;
    }
    void Key(Event e)
    {
        // Command counts as Ctrl so macOS shortcuts work.
        bool ctrl = e.control || e.command;
        switch (e.keyCode)
        {
            case KeyCode.Return:
            case KeyCode.KeypadEnter:
                Submit(); e.Use(); break;
            case KeyCode.Escape:
                // The first Escape only hides suggestions; a second one closes the chat.
                if (SuggestionsVisible) { suggestionsHidden = true; completionInput = null; }
                else CloseChat();
                e.Use(); break;
            case KeyCode.Tab:
                Complete(e.shift); e.Use(); break;
            case KeyCode.UpArrow:
                if (SuggestionsVisible) NavigateSuggestions(-1);
                else MoveHistory(-1);
                e.Use();
                break;
            case KeyCode.DownArrow:
                if (SuggestionsVisible) NavigateSuggestions(1);
                else MoveHistory(1);
                e.Use();
                break;
            case KeyCode.PageUp:
                // Pages by 19 wrapped lines; DrawMessages clamps the upper bound.
                scroll += 19; e.Use(); break;
            case KeyCode.PageDown:
                scroll = Mathf.Max(0, scroll - 19); e.Use(); break;
            case KeyCode.Home:
                cursor = 0;
                // Shift leaves the anchor in place, which extends the selection.
                if (!e.shift) anchor = cursor; Edited(); e.Use(); break;
            case KeyCode.End:
                cursor = input.Length;
                if (!e.shift) anchor = cursor; Edited(); e.Use(); break;
            case KeyCode.LeftArrow:
                cursor = ctrl ? Word(cursor, -1) : Mathf.Max(0, cursor - 1);
                if (!e.shift) anchor = cursor; Edited(); e.Use(); break;
            case KeyCode.RightArrow:
                // Right at the end of the text accepts the current suggestion instead of moving.
                if (cursor == input.Length && !e.shift && !ctrl && suggestions != null && suggestions.values.Count > 0)
                    Complete();
                else
                {
                    cursor = ctrl ? Word(cursor, 1) : Mathf.Min(input.Length, cursor + 1);
                    if (!e.shift) anchor = cursor; Edited();
                }
                e.Use(); break;
            case KeyCode.Backspace:
                Delete(true, ctrl); e.Use(); break;
            case KeyCode.Delete:
                Delete(false, ctrl); e.Use(); break;
            default:
                if (ctrl)
                {
                    // Select-all sets the ends without calling Edited, so suggestions and any
                    // cycle stay as they were.
                    if (e.keyCode == KeyCode.A) { anchor = 0; cursor = input.Length; e.Use(); }
                    else if (e.keyCode == KeyCode.C || e.keyCode == KeyCode.X)
                    {
                        // Copies only a selection; Ctrl+X then removes it through Insert("").
                        if (cursor != anchor) GUIUtility.systemCopyBuffer = input.Substring(Mathf.Min(cursor, anchor), Mathf.Abs(cursor - anchor));
                        if (e.keyCode == KeyCode.X) Insert("");
                        e.Use();
                    }
                    else if (e.keyCode == KeyCode.V) { Insert(GUIUtility.systemCopyBuffer); e.Use(); }
                }
                else if (e.character >= 32 && e.character != 127) { Insert(e.character.ToString()); e.Use(); }
                break;
        }
    }
    void OnGUI()
    {
        // While the game controller reports IsLearningActive, nothing is drawn or handled, even
        // with the chat open.
        if (manager == null || !manager.isMinecraftMode || (manager.GameController != null && manager.GameController.IsLearningActive)) return;
        GUI.depth = -1500;
        int guiScale = MinecraftVideoOptions.GetGuiScale(Screen.width, Screen.height);
        // Layout is done in scaled units, and the matrix maps them to pixels; the old matrix is
        // restored at the end.
        float width = Screen.width / (float)guiScale, height = Screen.height / (float)guiScale;
        var oldMatrix = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(guiScale, guiScale, 1));
        if (!background)
        {
            background = new Texture2D(1, 1);
            background.SetPixel(0, 0, Color.white);
            background.Apply();
        }
        var e = Event.current;
        if (isChatOpen && e.type == EventType.KeyDown)
        {
            // Only the opening frame's chat or command key is swallowed; later presses of those
            // keys type normally.
            if (Time.frameCount == openedFrame && (MinecraftOptions.MatchesKey("chat", e.keyCode) || MinecraftOptions.MatchesKey("command", e.keyCode)))
                e.Use();
            else
                Key(e);
        }
        if (isChatOpen && e.type == EventType.ScrollWheel)
        {
            // The wheel moves the suggestion selection when it is shown; otherwise it scrolls 7
            // lines, or 1 with Shift.
            if (SuggestionsVisible) NavigateSuggestions((int)Mathf.Sign(e.delta.y));
            else scroll = Mathf.Max(0, scroll - (int)Mathf.Sign(e.delta.y) * (e.shift ? 1 : 7));
            e.Use();
        }
        // Shows 20 lines when open and 10 when closed, at most 320 units wide.
        DrawMessages(Mathf.Min(320, width - 4), height - 40, isChatOpen ? 20 : 10);
        if (isChatOpen)
        {
            float y = height - 12;
            Fill(new Rect(2, height - 14, width - 4, 12), new Color(0, 0, 0, .5f));
            string visible = input;
            int first = 0;
            float budget = width - 8;
            while (first < cursor && MinecraftGuiFont.Width(input.Substring(first, cursor - first)) > budget - 3) first++;
            visible = input.Substring(first);
            while (visible.Length > 0 && MinecraftGuiFont.Width(visible) > budget) visible = visible.Substring(0, visible.Length - 1);
            // Clips the selection highlight to the visible window.
            int low = Mathf.Max(first, Mathf.Min(cursor, anchor)), high = Mathf.Min(first + visible.Length, Mathf.Max(cursor, anchor));
            if (high > low) Fill(new Rect(4 + MinecraftGuiFont.Width(input.Substring(first, low - first)), y - 1, MinecraftGuiFont.Width(input.Substring(low, high - low)), 10), new Color(.2f, .3f, .8f, .7f));
            MinecraftGuiFont.Draw(ColorSyntax(first, visible.Length), 4, y, 1, Color.white, true);
            // Blinks the caret, toggling every half second of unscaled time.
            if (((int)(Time.unscaledTime * 2) & 1) == 0)
            {
                float caretX = 4 + MinecraftGuiFont.Width(input.Substring(first, cursor - first));
                Fill(new Rect(caretX, y - 1, 1, 9), Color.white);
            }
            // A click on the input row sets the caret. A left drag anywhere keeps the anchor, so
            // it extends the selection.
            if ((e.type == EventType.MouseDown && e.mousePosition.y >= height - 15) || (e.type == EventType.MouseDrag && e.button == 0))
            {
                int caret = first; float local = e.mousePosition.x - 4;
                // Picks the last character boundary whose prefix width does not pass the click
                // position.
                for (int i = first; i <= first + visible.Length; i++) { if (MinecraftGuiFont.Width(input.Substring(first, i - first)) > local) break; caret = i; }
                cursor = caret; if (e.type == EventType.MouseDown && !e.shift) anchor = cursor; Edited(); e.Use();
            }
            DrawSuggestions(width, height, first);
        }
        GUI.color = Color.white;
        GUI.matrix = oldMatrix;
    }
    void DrawMessages(float maxWidth, float bottom, int count)
    {
        // Wraps every message each frame, so scroll is clamped against the wrapped count.
        var wrapped = new List<Line>();
        foreach (var line in messages)
            foreach (var part in MinecraftGuiFont.Wrap(line.text, maxWidth - 4))
                wrapped.Add(new Line { text = part, time = line.time });
        scroll = Mathf.Clamp(scroll, 0, Mathf.Max(0, wrapped.Count - count));
        int shown = 0;
        // Walks newest-first, skipping scroll lines, and stops after count lines.
        for (int i = wrapped.Count - 1 - scroll; i >= 0 && shown < count; i--)
        {
            var line = wrapped[i];
            float age = Time.unscaledTime - line.time;
            if (!isChatOpen && age >= 10) continue;
            // Full opacity until 9 seconds, then it fades over the last second; at age 9.5, alpha
            // is 0.5 and is squared to 0.25.
            float alpha = isChatOpen ? 1 : Mathf.Clamp01((1 - age / 10) * 10), y = bottom - shown * 9;
            alpha *= alpha;
            Fill(new Rect(0, y - 1, maxWidth + 4, 9), new Color(0, 0, 0, .5f * alpha));
            MinecraftGuiFont.Draw(line.text, 2, y, 1, new Color(1, 1, 1, alpha), true);
            shown++;
        }
        if (isChatOpen && wrapped.Count > count)
        {
            // The thumb is proportional; with 20 lines shown of 40, the track is 180 and the thumb
            // 90.
            float track = count * 9, thumb = track * count / wrapped.Count;
            // scroll 0 puts the thumb at the bottom of the track.
            Fill(new Rect(maxWidth + 4, bottom - track + 9 + track * (1 - scroll / (float)Mathf.Max(1, wrapped.Count - count)) - thumb, 2, thumb), new Color(.8f, .8f, .8f, .7f));
        }
    }
    /// <summary>
    /// Takes the word after "/" up to the first space and accepts it when any usage key starts with
    /// it, ignoring case, so a partial name like "/gi" counts as known.
    /// </summary>
    static bool KnownCommand(string value)
    {
        int end = value.IndexOf(' ');
        string command = end < 0 ? value.Substring(1) : value.Substring(1, end - 1);
        return MinecraftCommandDispatcher.Usage.Keys.Any(k => k.StartsWith(command, System.StringComparison.OrdinalIgnoreCase));
    }
    string ColorSyntax(int first, int length)
    {
        // Plain chat is drawn without colour codes.
        if (!input.StartsWith("/")) return input.Substring(first, length);
        List<MinecraftCommandToken> tokens;
        // If tokenizing fails, the whole visible text is marked with the error code.
        try { tokens = MinecraftCommandReader.Tokenize(input, true); }
        catch (MinecraftCommandException) { return "§c" + input.Substring(first, length); }
        var builder = new System.Text.StringBuilder();
        // Tokens after the command name take these codes in turn; the name and the gaps between
        // tokens keep 'f'.
        const string palette = "bead6";
        char current = '\0';
        for (int i = first; i < first + length; i++)
        {
            char index = 'f';
            for (int token = 1; token < tokens.Count; token++)
                if (i >= tokens[token].start && i < tokens[token].end)
                { index = palette[(token - 1) % palette.Length]; break; }
            // Everything from the reported syntax error position onward gets the error code.
            if (syntaxChecked && !syntax.success && syntax.cursor >= 0 && i >= syntax.cursor) index = 'c';
            if (!KnownCommand(input)) index = 'c';
            // A code is emitted only when the colour changes.
            if (index != current)
            {
                builder.Append('§').Append(index);
                current = index;
            }
            builder.Append(input[i]);
        }
        return builder.ToString();
    }
    void DrawSuggestions(float width, float height, int first)
    {
        // The panel is shown only for slash input.
        if (suggestionsHidden || suggestions == null || !input.StartsWith("/")) return;
        int shown = Mathf.Min(10, suggestions.values.Count);
        // Aligns the panel under the start of the text being completed, in the visible window's
        // coordinates.
        float x = Mathf.Max(2, 4 + MinecraftGuiFont.Width(input.Substring(first, Mathf.Max(0, Mathf.Min(suggestions.start, input.Length) - first))));
        // With no suggestions, shows the syntax error in red if validation failed, otherwise the
        // usage hint in gray.
        if (shown == 0)
        {
            bool red = syntaxChecked && !syntax.success;
            string usage = red ? syntax.message : suggestions.usage;
            if (string.IsNullOrEmpty(usage)) return;
            Fill(new Rect(2, height - 28, Mathf.Min(width - 4, MinecraftGuiFont.Width(usage) + 4), 12), new Color(0, 0, 0, .7f));
            MinecraftGuiFont.Draw(usage, 4, height - 26, 1, red ? new Color(1, .33f, .33f) : Color.gray, true);
            return;
        }
        // Keeps the selected row in view; with index 12 and 10 rows, rows 3 to 12 are shown.
        int scroll = Mathf.Max(0, suggestionIndex - shown + 1);
        float panelWidth = Mathf.Min(width - 4, suggestions.values.Skip(scroll).Take(shown).Max(v => MinecraftGuiFont.Width(v)) + 4);
        // Shifts the panel left so it stays on screen.
        x = Mathf.Min(x, width - panelWidth - 2);
        float y = height - 16 - shown * 12;
        Fill(new Rect(x, y, panelWidth, shown * 12), new Color(0, 0, 0, .8f));
        for (int i = 0; i < shown; i++)
        {
            int index = i + scroll;
            // With -1, the first row is highlighted.
            bool selected = index == Mathf.Max(0, suggestionIndex);
            Rect row = new Rect(x, y + i * 12, panelWidth, 12);
            if (selected) Fill(row, new Color(.25f, .25f, .25f, 1));
            MinecraftGuiFont.Draw(suggestions.values[index], x + 2, row.y + 2, 1, selected ? Color.yellow : new Color(.67f, .67f, .67f), false);
            if (Event.current.type == EventType.MouseDown && row.Contains(Event.current.mousePosition))
            {
                // A visible row is an exact target; use the same completion as Tab.
                completionInput = completionInput ?? input; completionSuggestions = suggestions; suggestionIndex = index; tabCycles = false;
                // Clearing tabCycles makes Complete apply the clicked index rather than advance
                // past it; an existing snapshot is kept so the splice uses it.
                Complete(); Event.current.Use();
            }
        }
    }
    /// <summary>
    /// Tints the shared white texture, then resets GUI.color for later drawing.
    /// </summary>
    void Fill(Rect rect, Color color) { GUI.color = color; GUI.DrawTexture(rect, background); GUI.color = Color.white; }
}
