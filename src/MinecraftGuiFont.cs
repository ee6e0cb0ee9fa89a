/*
 * Loads a JSON glyph description and its atlas textures once, builds a character-to-glyph map, and
 * uses it to measure, wrap and draw strings that contain §-prefixed formatting codes through
 * immediate-mode GUI calls. ReadFormat is the one parser shared by Width, Wrap and DrawPass, so
 * all three agree on which characters are codes and on the extra pixel that bold adds to each
 * advance. Wrap carries the codes still active at the end of each line into the start of the next.
 * Draw runs a darkened shadow pass and then the main pass, and restores GUI.color afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>Renders the bitmap glyph font described by MinecraftUI/font in OnGUI.</summary>
public static class MinecraftGuiFont
{
    /// <summary>
    /// Mirrors the JSON root for JsonUtility, so field names must match the keys in the asset.
    /// </summary>
    [Serializable]
    private sealed class FontData { public Provider[] providers; }
    [Serializable]
    private sealed class Provider
    {
        /// <summary>
        /// texture is a resource path under MinecraftUI/, and chars lists atlas cells row by row,
        /// so index i sits at column i % columns and row i / columns.
        /// </summary>
        public string texture, chars;
        public int columns, rows, height, ascent;
        public float width;
        /// <summary>
        /// Indexed by the same cell index as chars, so every lookup assumes it is at least as long
        /// as chars.
        /// </summary>
        public int[] advances;
        /// <summary>
        /// Skipped by JsonUtility and filled in after parsing.
        /// </summary>
        [NonSerialized] public Texture2D image;
    }
    /// <summary>
    /// A default value, with a null provider, means no glyph was found, and callers fall back to a
    /// 6-pixel advance.
    /// </summary>
    private struct Glyph
    {
        public Provider provider;
        public int index;
    }
    /// <summary>
    /// Set before the asset is read, so a missing font is not looked up again on every call and the
    /// map simply stays empty.
    /// </summary>
    private static bool loaded;
    private static readonly Dictionary<char, Glyph> glyphs = new Dictionary<char, Glyph>();
    public const float LineHeight = 9f;

    private static void Load()
    {
        if (loaded) return;
        loaded = true;
        TextAsset json = Resources.Load<TextAsset>("MinecraftUI/font");
        if (json == null) return;
        FontData data = JsonUtility.FromJson<FontData>(json.text);
        foreach (Provider p in data.providers)
        {
            p.image = Resources.Load<Texture2D>("MinecraftUI/" + p.texture);
            if (p.image != null) p.image.filterMode = FilterMode.Point;
            // The first provider that lists a character wins, and '\0' and 0xffff placeholder
            // cells are skipped.
            for (int i = 0; i < p.chars.Length; i++)
                if (p.chars[i] != '\0' && p.chars[i] != (char)0xffff && !glyphs.ContainsKey(p.chars[i]))
                    glyphs.Add(p.chars[i], new Glyph { provider = p, index = i });
        }
    }
    private static Glyph Find(char c)
    {
        Load();
        Glyph glyph;
        // Unknown characters use '?', and if '?' is also missing the default glyph with a null
        // provider is returned.
        if (!glyphs.TryGetValue(c, out glyph)) glyphs.TryGetValue('?', out glyph);
        return glyph;
    }

    public struct BitmapGlyph { public Texture2D texture; public Rect uv; public float width, height, ascent, advance; }

    /// <summary>Returns the atlas texture, UV rectangle and metrics of a glyph.</summary>
    public static BitmapGlyph GetBitmapGlyph(char character)
    {
        Glyph glyph = Find(character);
        Provider p = glyph.provider;
        // Without a provider only the advance is set (4 for space, else 6), and the texture stays
        // null.
        if (p == null)
            return new BitmapGlyph { advance = character == ' ' ? 4 : 6 };
        // Unity's V axis starts at the bottom, so row r maps to 1 - (r+1)/rows; with a 16x16 grid,
        // index 17 gives uv (0.0625, 0.875, 0.0625, 0.0625).
        return new BitmapGlyph
        {
            texture = p.image,
            width = p.width,
            height = p.height,
            ascent = p.ascent,
            advance = character == ' ' ? 4 : p.advances[glyph.index],
            uv = new Rect((glyph.index % p.columns) / (float)p.columns,
                1f - ((glyph.index / p.columns) + 1) / (float)p.rows,
                1f / p.columns, 1f / p.rows)
        };
    }

    /// <summary>Vanilla colour of a formatting code, keeping the fallback's alpha.</summary>
    public static Color BitmapColor(char code, Color fallback) { return Format(code, fallback); }

    private struct FormatState
    {
        /// <summary>
        /// Either "§x" for a palette code or "§#RRGGBB" for a hex colour, and null when no colour
        /// is set.
        /// </summary>
        public string color;
        public bool bold, italic, underlined, strikethrough, obfuscated;
        /// <summary>
        /// Rebuilds the active codes in a fixed order so Wrap can prefix them to the next line and
        /// reproduce the same state.
        /// </summary>
        public string Codes
        {
            get
            {
                return color + (bold ? "§l" : "") + (italic ? "§o" : "") + (underlined ? "§n" : "") +
                    (strikethrough ? "§m" : "") + (obfuscated ? "§k" : "");
            }
        }
    }

    /// <summary>
    /// On success i is left on the last character of the code, so the caller's loop increment steps
    /// past it; any § followed by a character counts as a code, and unknown letters are consumed
    /// with no effect, while a trailing § returns false and is drawn.
    /// </summary>
    private static bool ReadFormat(string text, ref int i, ref FormatState state)
    {
        if (text[i] != '§' || i + 1 >= text.Length) return false;
        char code = char.ToLowerInvariant(text[++i]);
        uint hex;
        // i + 6 < Length means the six hex digits exist; for "§#ff8800" i is 1 and Substring(2, 6)
        // is parsed, then i ends at 7; if the parse fails, only "§#" is consumed.
        if (code == '#' && i + 6 < text.Length && uint.TryParse(text.Substring(i + 1, 6), NumberStyles.HexNumber,
            CultureInfo.InvariantCulture, out hex))
        {
            // Colour codes start a fresh state, which clears bold, italic and the other styles, as
            // §r does.
            state = new FormatState { color = "§#" + text.Substring(i + 1, 6) };
            i += 6;
        }
        else if (code == 'r') state = new FormatState();
        else if ("0123456789abcdef".IndexOf(code) >= 0) state = new FormatState { color = "§" + code };
        else if (code == 'l') state.bold = true;
        else if (code == 'o') state.italic = true;
        else if (code == 'n') state.underlined = true;
        else if (code == 'm') state.strikethrough = true;
        else if (code == 'k') state.obfuscated = true;
        return true;
    }

    /// <summary>
    /// Returns the widest line of multi-line text, scaled, with one extra pixel per bold glyph;
    /// null counts as zero.
    /// </summary>
    public static float Width(string text, float scale = 1f)
    {
        if (text == null) return 0f;
        float width = 0f, widest = 0f;
        FormatState state = new FormatState();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (ReadFormat(text, ref i, ref state)) continue;
            // A newline closes the current line and starts the measurement of the next.
            if (c == '\n') { widest = Mathf.Max(widest, width); width = 0f; continue; }
            Glyph glyph = Find(c);
            width += (c == ' ' ? 4 : (glyph.provider != null ? glyph.provider.advances[glyph.index] : 6)) +
                (state.bold ? 1 : 0);
        }
        return Mathf.Max(widest, width) * scale;
    }

    /// <summary>
    /// Yields lines that fit within width, breaking after the last space or, failing that, before
    /// the overflowing character, and each yielded line is prefixed with the codes carried over
    /// from the previous line.
    /// </summary>
    public static IEnumerable<string> Wrap(string text, float width)
    {
        if (string.IsNullOrEmpty(text)) yield break;
        string carry = "";
        int start = 0;
        while (start < text.Length)
        {
            FormatState state = new FormatState();
            // Replays the carried codes so bold from an earlier line still widens glyphs here.
            for (int i = 0; i < carry.Length; i++) ReadFormat(carry, ref i, ref state);
            float lineWidth = 0f;
            int end = start, lastSpace = -1;
            bool newline = false;
            for (int i = start; i < text.Length; i++)
            {
                int before = i;
                // Codes move end forward, so they stay on this line instead of starting the next
                // one.
                if (ReadFormat(text, ref i, ref state)) { end = i + 1; continue; }
                char c = text[i];
                if (c == '\n') { end = i; newline = true; break; }
                Glyph glyph = Find(c);
                float advance = (c == ' ' ? 4 : (glyph.provider != null ? glyph.provider.advances[glyph.index] : 6)) +
                    (state.bold ? 1 : 0);
                // The lineWidth > 0 check lets a single glyph wider than width still be placed,
                // which keeps the loop progressing.
                if (lineWidth + advance > width && lineWidth > 0f)
                {
                    // A space break leaves the space out of this line, and the trimming loop below
                    // skips it; before is the index before ReadFormat could advance i.
                    end = lastSpace >= start ? lastSpace : before;
                    break;
                }
                if (c == ' ') lastSpace = i;
                lineWidth += advance;
                end = i + 1;
            }
            // Forces at least one character per line, so the loop always moves forward, for
            // example when the only space is at start.
            if (end <= start && !newline) end = start + 1;
            yield return carry + text.Substring(start, end - start);
            FormatState after = new FormatState();
            // Parsing the whole emitted line, carry included, yields the codes still active at its
            // end.
            string line = carry + text.Substring(start, end - start);
            for (int i = 0; i < line.Length; i++) ReadFormat(line, ref i, ref after);
            carry = after.Codes;
            start = end;
            // Skips the newline itself, and the loop below drops the next line's leading spaces.
            if (newline) start++;
            while (start < text.Length && text[start] == ' ') start++;
        }
    }

    /// <summary>
    /// Bits 2, 1 and 0 of the palette index give 170 each to red, green and blue, bit 3 adds 85 to
    /// all three, and index 6 gets 85 more red, so 'e' (14) gives (255, 255, 85) and '6' gives
    /// (255, 170, 0); non-palette characters return the fallback.
    /// </summary>
    private static Color Format(char c, Color fallback)
    {
        const string names = "0123456789abcdef";
        int value = names.IndexOf(char.ToLowerInvariant(c));
        if (value < 0) return fallback;
        int shade = ((value >> 3) & 1) * 85;
        return new Color((((value >> 2) & 1) * 170 + shade + (value == 6 ? 85 : 0)) / 255f,
            (((value >> 1) & 1) * 170 + shade) / 255f, ((value & 1) * 170 + shade) / 255f, fallback.a);
    }

    public static void Draw(string text, float x, float y, float scale, Color color, bool shadow = true)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Both passes overwrite GUI.color, so the caller's value is restored at the end.
        Color previous = GUI.color;
        // The shadow is drawn first and one scaled pixel down and right, so the main text covers
        // it.
        if (shadow) DrawPass(text, x + scale, y + scale, scale, color, true);
        DrawPass(text, x, y, scale, color, false);
        GUI.color = previous;
    }

    private static void DrawPass(string text, float startX, float y, float scale, Color initial, bool shadow)
    {
        float x = startX;
        Color color = initial;
        FormatState state = new FormatState();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (ReadFormat(text, ref i, ref state))
            {
                // The colour is rebuilt from state after every code, so style-only codes keep the
                // current colour.
                color = initial;
                if (state.color != null)
                {
                    Color parsed;
                    // "§#RRGGBB" is 8 characters, and Substring(1) gives "#RRGGBB" for
                    // ColorUtility; alpha always comes from the caller's colour.
                    if (state.color.Length == 8 && ColorUtility.TryParseHtmlString(state.color.Substring(1), out parsed))
                        color = new Color(parsed.r, parsed.g, parsed.b, initial.a);
                    else color = Format(state.color[1], initial);
                }
                continue;
            }
            if (c == '\n') { x = startX; y += 9f * scale; continue; }
            Glyph glyph = Find(c);
            Provider p = glyph.provider;
            float advance = ((c == ' ' ? 4 : (p != null ? p.advances[glyph.index] : 6)) + (state.bold ? 1 : 0)) * scale;
            // Swaps in a printable character from 33 to 126 with the same advance, so the layout
            // does not shift; the start offset changes with position and 20 times a second, and if
            // no match exists the real glyph stays.
            if (state.obfuscated && c != ' ' && p != null)
            {
                int offset = (i * 31 + Mathf.FloorToInt(Time.unscaledTime * 20f)) % 94;
                for (int k = 0; k < 94; k++)
                {
                    Glyph candidate = Find((char)(33 + (offset + k) % 94));
                    if (candidate.provider != null && candidate.provider.advances[candidate.index] == p.advances[glyph.index])
                    {
                        glyph = candidate;
                        p = glyph.provider;
                        break;
                    }
                }
            }
            if (c != ' ' && p != null && p.image != null)
            {
                GUI.color = shadow ? new Color(color.r * .25f, color.g * .25f, color.b * .25f, color.a) : color;
                // Glyph tops sit at 7 - ascent pixels below y, so ascent 7 puts the top at y.
                Rect r = new Rect(x, y + (7 - p.ascent) * scale, p.width * scale, p.height * scale);
                Rect uv = new Rect((glyph.index % p.columns) / (float)p.columns,
                    1f - ((glyph.index / p.columns) + 1) / (float)p.rows, 1f / p.columns, 1f / p.rows);
                Matrix4x4 oldMatrix = GUI.matrix;
                if (state.italic)
                {
                    Matrix4x4 skew = Matrix4x4.identity;
                    skew.m01 = -0.25f;
                    // Shears x by -0.25 per unit of y around the glyph's vertical centre, so the
                    // middle row stays put and the top leans right.
                    skew.m03 = 0.25f * (r.y + r.height * 0.5f);
                    GUI.matrix = oldMatrix * skew;
                }
                GUI.DrawTextureWithTexCoords(r, p.image, uv);
                // The second copy one scaled pixel to the right matches the extra pixel added to
                // the advance.
                if (state.bold) { r.x += scale; GUI.DrawTextureWithTexCoords(r, p.image, uv); }
                GUI.matrix = oldMatrix;
            }
            // Set even for spaces and missing glyphs, so underline and strikethrough run without
            // gaps.
            GUI.color = shadow ? new Color(color.r * .25f, color.g * .25f, color.b * .25f, color.a) : color;
            // Both lines are one scaled pixel thick and span the full advance, the underline at
            // row 8 and the strikethrough at 4.5.
            if (state.underlined) GUI.DrawTexture(new Rect(x, y + 8f * scale, advance, scale), Texture2D.whiteTexture);
            if (state.strikethrough) GUI.DrawTexture(new Rect(x, y + 4.5f * scale, advance, scale), Texture2D.whiteTexture);
            x += advance;
        }
    }
}
