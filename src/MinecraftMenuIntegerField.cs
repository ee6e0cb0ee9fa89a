/*
 * A one-line numeric text box built entirely from code. Create assembles the border, background,
 * selection highlight, label and caret under one rect and returns the field. While the field is
 * selected, OnUpdateSelected polls the keyboard every frame to edit a digit-only buffer, using a
 * cursor and an anchor to bound the selection. After each change, Refresh reparses the buffer and
 * reports any valid value at or above the minimum through the callback. Finish runs on deselect,
 * disable or Enter and restores the text to the last accepted value, while LateUpdate blinks the
 * caret during editing.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Numeric edit field for the world creation sizes.
/// </summary>
public sealed class MinecraftMenuIntegerField : Selectable, IUpdateSelectedHandler
{
    private MinecraftMenuText label;
    private Image border, selection, caret;
    private string buffer;
    /// <summary>
    /// cursor and anchor are character indices into buffer, and the text between them is selected
    /// when they differ. acceptedValue is the last parsed value that passed the minimum check.
    /// </summary>
    private int cursor, anchor, minimum, acceptedValue;
    private Action<int> changed;
    private bool editing;
    private float blinkStart;

    public static MinecraftMenuIntegerField Create(
        Transform parent, string name, Rect bounds, int value, int minimum, Action<int> changed)
    {
        RectTransform root = MinecraftMenuWidgets.Rect(parent, name + " value", bounds);
        Image border = root.gameObject.AddComponent<Image>();
        border.color = new Color(0.45f, 0.45f, 0.45f);
        MinecraftMenuIntegerField field = root.gameObject.AddComponent<MinecraftMenuIntegerField>();
        field.transition = Transition.None;
        field.targetGraphic = border;
        field.border = border;
        // The background is inset by one unit on each side, so the border image shows as a
        // one-unit frame around it.
        Image background = MinecraftMenuWidgets.Rect(root, "Background", new Rect(1, 1, bounds.width - 2, bounds.height - 2)).gameObject.AddComponent<Image>();
        background.color = Color.black;
        background.raycastTarget = false;
        field.selection = MinecraftMenuWidgets.Rect(root, "Selection", new Rect(4, 4, 0, 12)).gameObject.AddComponent<Image>();
        field.selection.color = new Color(0.2f, 0.3f, 0.8f, 0.7f);
        field.selection.raycastTarget = false;
        field.label = MinecraftMenuWidgets.Label(root, "Number", new Rect(4, 0, bounds.width - 8, bounds.height), "", TextAnchor.MiddleLeft);
        field.caret = MinecraftMenuWidgets.Rect(root, "Caret", new Rect(4, 5, 1, 10)).gameObject.AddComponent<Image>();
        field.caret.color = Color.white;
        field.caret.raycastTarget = false;
        field.minimum = minimum;
        field.acceptedValue = value;
        field.changed = changed;
        field.buffer = value.ToString(CultureInfo.InvariantCulture);
        // Starting with the caret at the end and the selection collapsed means typing continues
        // after the last digit.
        field.anchor = field.cursor = field.buffer.Length;
        field.Refresh();
        return field;
    }

    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);
        editing = true;
        blinkStart = Time.unscaledTime;
        Refresh();
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        Finish();
        base.OnDeselect(eventData);
    }

    protected override void OnDisable()
    {
        Finish();
        base.OnDisable();
    }

    /// <summary>
    /// Rewrites the buffer from acceptedValue, so leaving the field drops any unparsable or
    /// below-minimum text and shows the last accepted number again. The null check covers calls
    /// made before Create has set the buffer.
    /// </summary>
    private void Finish()
    {
        editing = false;
        if (buffer == null)
            return;
        buffer = acceptedValue.ToString(CultureInfo.InvariantCulture);
        cursor = anchor = buffer.Length;
        Refresh();
    }

    public override void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left || !IsInteractable())
            return;
        base.OnPointerDown(eventData);
        if (buffer == null)
            return;
        Vector2 local;
        RectTransform rect = (RectTransform)transform;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                rect, eventData.position, eventData.pressEventCamera, out local))
            return;
        // Converts the click into an x offset from the start of the text, which sits 4 units
        // inside the left edge to match the label inset.
        float target = local.x - rect.rect.xMin - 4f;
        int result = buffer.Length;
        // Picks the first character boundary whose midpoint lies to the right of the click. If the
        // first digit spans 0 to 6, a click at 2 gives index 0 and a click at 4 gives index 1 or
        // later. A click past the last midpoint leaves the caret at the end.
        for (int i = 0; i < buffer.Length; i++)
            if (target < (Width(i) + Width(i + 1)) * 0.5f)
            {
                result = i;
                break;
            }
        cursor = result;
        // Shift-click keeps the existing anchor, so the selection is extended instead of
        // collapsed.
        if (!Shift)
            anchor = cursor;
        blinkStart = Time.unscaledTime;
        Refresh();
    }

    private static bool Shift =>
        Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    private static bool Control =>
        Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ||
        Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);

    public void OnUpdateSelected(BaseEventData eventData)
    {
        if (!editing || buffer == null || !Application.isPlaying)
            return;

        // changedText records that the buffer, caret or selection may have changed, so that
        // Refresh runs and the event is consumed once at the end.
        bool changedText = false;
        if (Control && Input.GetKeyDown(KeyCode.A))
        {
            anchor = 0;
            cursor = buffer.Length;
            changedText = true;
        }
        if (Control && (Input.GetKeyDown(KeyCode.C) || Input.GetKeyDown(KeyCode.X)))
        {
            // Copy and cut take the text between cursor and anchor. With no selection nothing is
            // copied and cut deletes nothing.
            if (cursor != anchor)
                GUIUtility.systemCopyBuffer = buffer.Substring(
                    Mathf.Min(cursor, anchor), Mathf.Abs(cursor - anchor));
            if (Input.GetKeyDown(KeyCode.X))
                DeleteSelection();
            changedText = true;
        }
        if (Control && Input.GetKeyDown(KeyCode.V))
        {
            // Insert rejects the whole pasted string if any character in it is not a digit.
            Insert(GUIUtility.systemCopyBuffer);
            changedText = true;
        }
        if (Input.GetKeyDown(KeyCode.LeftArrow))
        {
            // With a selection and no Shift, the arrow collapses the caret onto the selection's
            // left edge instead of stepping. Otherwise Move steps one character and clamps.
            Move(cursor != anchor && !Shift ? Mathf.Min(cursor, anchor) : cursor - 1);
            changedText = true;
        }
        if (Input.GetKeyDown(KeyCode.RightArrow))
        {
            Move(cursor != anchor && !Shift ? Mathf.Max(cursor, anchor) : cursor + 1);
            changedText = true;
        }
        if (Input.GetKeyDown(KeyCode.Home)) { Move(0); changedText = true; }
        if (Input.GetKeyDown(KeyCode.End)) { Move(buffer.Length); changedText = true; }
        // Remembering that the Backspace key fired stops the '\b' that arrives through
        // Input.inputString in the same frame from deleting a second character.
        bool backspace = Input.GetKeyDown(KeyCode.Backspace);
        if (backspace)
        {
            Backspace();
            changedText = true;
        }
        if (Input.GetKeyDown(KeyCode.Delete))
        {
            if (!DeleteSelection() && cursor < buffer.Length)
                buffer = buffer.Remove(cursor, 1);
            changedText = true;
        }
        // Typed characters are skipped while Control is held, so characters arriving alongside
        // shortcuts are not inserted.
        if (!Control)
            foreach (char input in Input.inputString)
            {
                if (input >= '0' && input <= '9') { Insert(input.ToString()); changedText = true; }
                else if (input == '\b' && !backspace) { Backspace(); changedText = true; }
            }
        // Enter restores the buffer to the last accepted value and clears the selected object,
        // which sends this field OnDeselect as well.
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            Finish();
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(null);
            eventData.Use();
            return;
        }
        if (changedText)
        {
            blinkStart = Time.unscaledTime;
            Refresh();
            eventData.Use();
        }
    }

    private void Move(int next)
    {
        // Clamping keeps the caret inside the buffer, so Left at index 0 or Right at the end
        // leaves it in place.
        cursor = Mathf.Clamp(next, 0, buffer.Length);
        if (!Shift)
            anchor = cursor;
    }

    private bool DeleteSelection()
    {
        if (cursor == anchor)
            return false;
        int start = Mathf.Min(cursor, anchor);
        buffer = buffer.Remove(start, Mathf.Abs(cursor - anchor));
        cursor = anchor = start;
        return true;
    }

    private void Backspace()
    {
        if (!DeleteSelection() && cursor > 0)
        {
            buffer = buffer.Remove(cursor - 1, 1);
            cursor--;
            anchor = cursor;
        }
    }

    private void Insert(string text)
    {
        if (string.IsNullOrEmpty(text))
            return;
        foreach (char character in text)
            if (character < '0' || character > '9')
                return;
        // Caps the result at ten digits and counts the selected text that will be replaced. A
        // 9-digit buffer with 2 digits selected accepts up to 3 new digits. Ten digits can still
        // exceed int.MaxValue, and such text then fails to parse.
        if (buffer.Length - Mathf.Abs(cursor - anchor) + text.Length > 10)
            return;
        DeleteSelection();
        buffer = buffer.Insert(cursor, text);
        cursor += text.Length;
        anchor = cursor;
    }

    /// <summary>
    /// Text width of the first count characters, used to place the caret and the selection and to
    /// map clicks to indices.
    /// </summary>
    private float Width(int count) => MinecraftGuiFont.Width(buffer.Substring(0, count));

    private void Refresh()
    {
        if (label == null || border == null || selection == null || caret == null || buffer == null)
            return;
        // NumberStyles.None accepts digits only, so an empty buffer fails to parse, as does any
        // value above int.MaxValue. In either case the text turns red and acceptedValue keeps its
        // last value.
        bool valid = int.TryParse(buffer, NumberStyles.None, CultureInfo.InvariantCulture, out int value)
                     && value >= minimum;
        // The callback fires only when a valid value differs from the accepted one, so refreshing
        // the same text does not report it again.
        if (valid && value != acceptedValue)
        {
            acceptedValue = value;
            changed?.Invoke(value);
        }
        label.SetText(buffer);
        label.SetColor(valid ? Color.white : new Color(1f, 0.3f, 0.3f));
        border.color = editing ? Color.white : new Color(0.45f, 0.45f, 0.45f);
        // The highlight runs from the left selection boundary to the right one, offset 4 units to
        // line up with the label.
        bool hasSelection = editing && cursor != anchor;
        selection.enabled = hasSelection;
        RectTransform selectionRect = selection.rectTransform;
        selectionRect.anchoredPosition = new Vector2(4f + Width(Mathf.Min(cursor, anchor)), -4f);
        selectionRect.sizeDelta = new Vector2(Mathf.Abs(Width(cursor) - Width(anchor)), 12f);
        caret.rectTransform.anchoredPosition = new Vector2(4f + Width(cursor), -5f);
        UpdateBlink();
    }

    private void LateUpdate()
    {
        if (editing)
            UpdateBlink();
    }

    private void UpdateBlink()
    {
        // The caret shows only while editing with no selection. It is visible for the first half
        // of each second since blinkStart, which each edit or click resets.
        if (caret != null)
            caret.enabled = editing && cursor == anchor && (Time.unscaledTime - blinkStart) % 1f < .5f;
    }
}
