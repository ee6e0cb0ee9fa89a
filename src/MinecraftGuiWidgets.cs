/*
 * Draws button and text-field sprites with nine-slice scaling through immediate-mode GUI, and
 * turns clicks, keys and scroll-wheel moves into button results. Textures load lazily on first use
 * and are set to point filtering and clamping. Button paints only during Repaint, then tests the
 * same event for activation, consumes it and plays a click sound. Labels wider than the button
 * slide back and forth inside a clipping group.
 */
using System;
using UnityEngine;

/// <summary>Vanilla button and text field sprites with nine-slice rendering.</summary>
public static class MinecraftGuiWidgets
{
    private static Texture2D normal, highlighted, disabled, textField, textFieldHighlighted;
    private static void Load()
    {
        // normal serves as the loaded flag, so if that texture is missing, every call loads again.
        if (normal != null) return;
        normal = Resources.Load<Texture2D>("MinecraftUI/death_button");
        highlighted = Resources.Load<Texture2D>("MinecraftUI/death_button_highlighted");
        disabled = Resources.Load<Texture2D>("MinecraftUI/death_button_disabled");
        textField = Resources.Load<Texture2D>("MinecraftUI/text_field");
        textFieldHighlighted = Resources.Load<Texture2D>("MinecraftUI/text_field_highlighted");
        foreach (Texture2D texture in new[] { normal, highlighted, disabled, textField, textFieldHighlighted })
            if (texture != null) { texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp; }
    }

    /// <summary>
    /// Converts a top-left pixel rectangle into bottom-left UVs; on a 200x20 texture, source
    /// (0,0,3,20) becomes uv (0, 0, 0.015, 1).
    /// </summary>
    private static void Slice(Texture2D texture, Rect destination, Rect source)
    {
        if (destination.width <= 0 || destination.height <= 0 || source.width <= 0 || source.height <= 0) return;
        GUI.DrawTextureWithTexCoords(destination, texture, new Rect(source.x / texture.width,
            1f - source.yMax / texture.height, source.width / texture.width, source.height / texture.height));
    }

    /// <summary>
    /// Repeats the source at its native size and clips the last tile from its start; a 50-wide
    /// target with a 194-wide source draws a single 50-pixel piece.
    /// </summary>
    private static void Tile(Texture2D texture, Rect destination, Rect source)
    {
        if (source.width <= 0 || source.height <= 0) return;
        for (float y = 0; y < destination.height; y += source.height)
            for (float x = 0; x < destination.width; x += source.width)
            {
                float width = Mathf.Min(source.width, destination.width - x);
                float height = Mathf.Min(source.height, destination.height - y);
                Slice(texture, new Rect(destination.x + x, destination.y + y, width, height),
                    new Rect(source.x, source.y, width, height));
            }
    }

    /// <summary>Nine-sliced sprite drawing with tiled edges and centre.</summary>
    public static void NineSlice(Texture2D texture, Rect bounds, int border)
    {
        // Draws only on Repaint; layout and input events draw nothing.
        if (texture == null || bounds.width <= 0 || bounds.height <= 0 || Event.current.type != EventType.Repaint) return;
        float w = texture.width, h = texture.height;
        // Caps the border at half the bounds so opposite corners never overlap; a 5-wide button
        // with border 3 uses 2.
        float left = Mathf.Min(border, Mathf.Floor(bounds.width / 2f));
        float top = Mathf.Min(border, Mathf.Floor(bounds.height / 2f));
        // An exact size is drawn in one piece, and a match on only one axis slices the other axis
        // into ends plus a tiled middle.
        if (bounds.width == w && bounds.height == h) { Slice(texture, bounds, new Rect(0, 0, w, h)); return; }
        if (bounds.height == h)
        {
            Slice(texture, new Rect(bounds.x, bounds.y, left, h), new Rect(0, 0, left, h));
            Tile(texture, new Rect(bounds.x + left, bounds.y, bounds.width - 2 * left, h), new Rect(left, 0, w - 2 * left, h));
            Slice(texture, new Rect(bounds.xMax - left, bounds.y, left, h), new Rect(w - left, 0, left, h));
            return;
        }
        if (bounds.width == w)
        {
            Slice(texture, new Rect(bounds.x, bounds.y, w, top), new Rect(0, 0, w, top));
            Tile(texture, new Rect(bounds.x, bounds.y + top, w, bounds.height - 2 * top), new Rect(0, top, w, h - 2 * top));
            Slice(texture, new Rect(bounds.x, bounds.yMax - top, w, top), new Rect(0, h - top, w, top));
            return;
        }
        // Corners are drawn once, while edges and the centre are tiled between these cut lines.
        float[] x = { bounds.x, bounds.x + left, bounds.xMax - left, bounds.xMax };
        float[] y = { bounds.y, bounds.y + top, bounds.yMax - top, bounds.yMax };
        float[] sx = { 0, left, w - left, w }, sy = { 0, top, h - top, h };
        for (int row = 0; row < 3; row++)
            for (int column = 0; column < 3; column++)
            {
                Rect rect = new Rect(x[column], y[row], x[column + 1] - x[column], y[row + 1] - y[row]);
                Rect sprite = new Rect(sx[column], sy[row], sx[column + 1] - sx[column], sy[row + 1] - sy[row]);
                if (row == 1 || column == 1) Tile(texture, rect, sprite);
                else Slice(texture, rect, sprite);
            }
    }

    public static void TextField(Rect bounds, bool focused)
    {
        Load();
        NineSlice(focused ? textFieldHighlighted : textField, bounds, 1);
    }

    private static void Label(Rect bounds, string text, bool enabled)
    {
        // available leaves a 2-pixel margin on each side.
        float width = MinecraftGuiFont.Width(text), available = bounds.width - 4;
        // Centres one text line vertically with a 1-pixel drop; a 20-high button gives floor(11/2)
        // + 1 = 6.
        float y = Mathf.Floor((bounds.height - MinecraftGuiFont.LineHeight) / 2f) + 1;
        Color color = enabled ? Color.white : (Color)new Color32(160, 160, 160, 255);
        if (width <= available)
        {
            MinecraftGuiFont.Draw(text, Mathf.Floor(bounds.center.x - width / 2f), bounds.y + y, 1f, color);
            return;
        }
        // The slide period is half the overflow in seconds, at least 3; the cosine and sine ease
        // the offset between 0 and the full excess, so 20 pixels of overflow take 10 seconds per
        // cycle.
        double excess = width - available;
        double duration = Math.Max(excess * .5, 3);
        double phase = Math.Cos(2 * Math.PI * Time.unscaledTimeAsDouble / duration);
        double interpolation = Math.Sin(.5 * Math.PI * phase) * .5 + .5;
        // The group clips to the inner area and makes coordinates local, so a negative x slides
        // the text left.
        GUI.BeginGroup(new Rect(bounds.x + 2, bounds.y, available, bounds.height));
        try { MinecraftGuiFont.Draw(text, -(int)(interpolation * excess), y, 1f, color); }
        finally { GUI.EndGroup(); }
    }

    public static bool Button(Rect bounds, string text, bool enabled = true, bool focused = false)
    {
        Load();
        // A button is active only when both the caller and GUI.enabled allow it.
        enabled = enabled && GUI.enabled;
        Event current = Event.current;
        bool hover = bounds.Contains(current.mousePosition);
        if (current.type == EventType.Repaint)
        {
            Color oldColour = GUI.color;
            GUI.color = Color.white;
            // Disabled takes priority over highlighted, which covers both hover and focus.
            Texture2D texture = !enabled ? disabled :
                hover || focused ? highlighted : normal;
            NineSlice(texture, bounds, 3);
            Label(bounds, text, enabled);
            GUI.color = oldColour;
        }
        // A left mouse down inside the bounds, or Return, KeypadEnter or Space while focused,
        // activates the button.
        bool clicked = enabled && ((hover && current.type == EventType.MouseDown && current.button == 0) ||
            (focused && current.type == EventType.KeyDown && (current.keyCode == KeyCode.Return ||
            current.keyCode == KeyCode.KeypadEnter || current.keyCode == KeyCode.Space)));
        if (clicked)
        {
            // Consuming the event stops later controls from reacting to the same click or key.
            current.Use();
            MinecraftAudio.PlayAt("ui.button.click",
                MinecraftIntegrationManager.Instance != null ? MinecraftIntegrationManager.Instance.transform.position : Vector3.zero);
        }
        return clicked;
    }

    /// <summary>Button that also reacts to the mouse wheel. Returns -1/+1 for the cycle direction, 0 otherwise.</summary>
    public static int CycleButton(Rect bounds, string text, bool enabled = true, bool focused = false)
    {
        Event current = Event.current;
        // Shift reverses the direction for clicks and keys.
        int direction = current.shift ? -1 : 1;
        if (enabled && GUI.enabled && current.type == EventType.ScrollWheel && bounds.Contains(current.mousePosition) &&
            current.delta.y != 0)
        {
            // Scrolling down, with a positive delta, gives +1; the event is consumed and returns
            // before Button runs, so no click sound plays.
            direction = current.delta.y > 0 ? 1 : -1;
            current.Use();
            return direction;
        }
        return Button(bounds, text, enabled, focused) ? direction : 0;
    }
}
