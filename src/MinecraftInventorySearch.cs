/*
 * Edits a single-line search field, holding its text, caret and selection anchor; the selection is
 * the range between cursor and anchor in either order. Insert replaces the selection and caps the
 * text at 50 characters. Key and Delete/Backspace, cut and paste all route through it. Key handles
 * keyboard events. Draw handles mouse focus and caret placement, horizontal scrolling, and
 * painting selection, text and a blinking caret with MinecraftGuiFont. Draw uses Event.current and
 * GUI groups, so it must run during an IMGUI pass.
 */
using System;
using System.Linq;
using UnityEngine;

// Shared single-line editor matching Minecraft's live search box behavior.
public sealed class MinecraftInventorySearch {
    public string text = "";
    public int cursor, anchor;
    public bool focused;
    /// <summary>
    /// Horizontal scroll in unscaled font units.
    /// </summary>
    float scroll;

    /// <summary>
    /// Places the caret at the end with no selection.
    /// </summary>
    public void Set(string value) {
        text = value ?? "";
        cursor = anchor = text.Length;
        scroll = 0f;
    }

    void Insert(string value) {
        // Drops control characters, DEL and the section sign before inserting.
        value = new string(value.Where(c => c >= ' ' && c != 127 && c != '\u00a7').ToArray());
        int selection = Math.Min(cursor, anchor);
        int ending = Math.Max(cursor, anchor);
        // Room left is 50 minus the characters outside the selection. For example, 48 characters
        // with 3 selected allow 50 - 45 = 5 new characters.
        int limit = 50 - (text.Length - ending + selection);
        if (value.Length > limit) value = value.Substring(0, Math.Max(0, limit));
        text = text.Substring(0, selection) + value + text.Substring(ending);
        cursor = anchor = selection + value.Length;
    }

    /// <summary>
    /// Leftward it skips spaces, then a word, landing at that word's start; rightward it skips a
    /// word, then trailing spaces. In "ab cd", going left from 5 gives 3.
    /// </summary>
    int Word(int from, int direction) {
        if (direction < 0) {
            while (from > 0 && text[from - 1] == ' ') from--;
            while (from > 0 && text[from - 1] != ' ') from--;
        } else {
            while (from < text.Length && text[from] != ' ') from++;
            while (from < text.Length && text[from] == ' ') from++;
        }
        return from;
    }

    public bool Key(Event e) {
        if (!focused || e.type != EventType.KeyDown) return false;
        bool word = e.control || e.command;
        bool handled = true;
        if (word && e.keyCode == KeyCode.A) {
            anchor = 0;
            cursor = text.Length;
        } else if (word && (e.keyCode == KeyCode.C || e.keyCode == KeyCode.X)) {
            GUIUtility.systemCopyBuffer = text.Substring(
                Math.Min(cursor, anchor), Math.Abs(cursor - anchor));
            // Cut removes the selection by inserting nothing.
            if (e.keyCode == KeyCode.X) Insert("");
        } else if (word && e.keyCode == KeyCode.V) {
            Insert(GUIUtility.systemCopyBuffer);
        } else switch (e.keyCode) {
            case KeyCode.LeftArrow:
                cursor = word ? Word(cursor, -1) : Math.Max(0, cursor - 1);
                if (!e.shift) anchor = cursor;
                break;
            case KeyCode.RightArrow:
                cursor = word ? Word(cursor, 1) : Math.Min(text.Length, cursor + 1);
                if (!e.shift) anchor = cursor;
                break;
            case KeyCode.Home:
                cursor = 0;
                if (!e.shift) anchor = cursor;
                break;
            case KeyCode.End:
                cursor = text.Length;
                if (!e.shift) anchor = cursor;
                break;
            case KeyCode.Backspace:
                // With no selection, the anchor is pulled back one character or one word, so the
                // empty Insert deletes that span.
                if (cursor == anchor) anchor = word ? Word(cursor, -1) : Math.Max(0, cursor - 1);
                Insert("");
                break;
            case KeyCode.Delete:
                if (cursor == anchor) anchor = word ? Word(cursor, 1) : Math.Min(text.Length, cursor + 1);
                Insert("");
                break;
            case KeyCode.Escape:
                // Escape is left unconsumed so the caller can react to it.
                handled = false;
                break;
            default:
                // Other Ctrl/Cmd combinations and non-printing keys are not consumed.
                if (!word && e.character >= ' ' && e.character != 127) Insert(e.character.ToString());
                else handled = false;
                break;
        }
        // Consumed events are marked used so other IMGUI controls ignore them.
        if (handled) e.Use();
        return handled;
    }

    public void Draw(Rect rect, float scale, bool permanentFocus = false) {
        if (permanentFocus) focused = true;
        Event e = Event.current;
        if (e.type == EventType.MouseDown) {
            if (rect.Contains(e.mousePosition)) {
                focused = true;
                // Converts the click to unscaled text units including scroll. The loop stops at
                // the first prefix whose width reaches that point, placing the caret there.
                float x = (e.mousePosition.x - rect.x) / scale + scroll;
                int index = 0;
                while (index < text.Length &&
                       MinecraftGuiFont.Width(text.Substring(0, index + 1)) < x) index++;
                cursor = index;
                if (!e.shift) anchor = cursor;
                e.Use();
            } else if (!permanentFocus) focused = false;
        }
        float cursorX = MinecraftGuiFont.Width(text.Substring(0, cursor));
        float visibleChars = rect.width / scale;
        // Keeps the caret inside the visible width with a one-unit margin, then clamps scroll at
        // 0.
        if (cursorX - scroll > visibleChars - 1)
            scroll = cursorX - visibleChars + 1;
        if (cursorX - scroll < 0) scroll = cursorX;
        scroll = Mathf.Max(0f, scroll);
        GUI.BeginGroup(rect);
        if (cursor != anchor) {
            float a = MinecraftGuiFont.Width(text.Substring(0, Math.Min(cursor, anchor)));
            float b = MinecraftGuiFont.Width(text.Substring(0, Math.Max(cursor, anchor)));
            // The selection highlight spans the 9-unit line height between the two prefix widths.
            MinecraftInventoryUI.Fill(new Rect((a - scroll) * scale, 0,
                (b - a) * scale, 9 * scale), new Color(0f, 0f, .8f, .8f));
        }
        MinecraftGuiFont.Draw(text, -scroll * scale, 0, scale, Color.white);
        // The caret blinks, toggling every 0.3 s while focused.
        if (focused && (int)(Time.unscaledTime / .3f) % 2 == 0)
            MinecraftInventoryUI.Fill(new Rect((cursorX - scroll) * scale, 0, scale, 9 * scale), Color.white);
        GUI.EndGroup();
    }
}
