/*
 * Builds meshes for up to four lines of sign text from bitmap font providers. The providers come
 * from a JSON resource that is loaded once into a shared character-to-glyph table. Build trims and
 * centres each line, then looks up each character's glyph, falling back to '?'. It groups quads by
 * atlas material, so each material used yields one mesh. Quad turns a glyph's cell in its atlas
 * into four transformed vertices with UVs, a colour and two triangles.
 */
using System.Collections.Generic;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

/// <summary>Sign text built from bitmap font providers and their atlases.</summary>
internal static class MinecraftSignFont
{
    [System.Serializable] sealed class FontData { public Provider[] providers; }
    [System.Serializable] sealed class Provider
    {
        public string texture; public string chars; public int columns; public int rows; public int height; public int ascent;
        public float width; public int[] advances;
        [System.NonSerialized] public Texture2D image; [System.NonSerialized] public Material material;
    }
    struct Glyph { public Provider provider; public int index; }
    /// <summary>
    /// Filled once by Load and shared by every Build call; the first provider to list a character
    /// keeps it.
    /// </summary>
    static readonly Dictionary<char, Glyph> glyphs = new Dictionary<char, Glyph>();
    static bool loaded;

    static void Load()
    {
        if (loaded) return;
        // Set before loading, so a missing font file is not looked for again.
        loaded = true;
        var file = Resources.Load<TextAsset>("MinecraftUI/font");
        if (!file) return;
        foreach (var provider in JsonUtility.FromJson<FontData>(file.text).providers)
        {
            provider.image = Resources.Load<Texture2D>("MinecraftUI/" + provider.texture);
            if (provider.image)
            {
                provider.image.filterMode = FilterMode.Point;
                provider.material = new Material(Resources.Load<Shader>("MinecraftBlock"))
                {
                    name = "Minecraft sign font " + provider.texture,
                    mainTexture = provider.image
                };
            }
            for (var i = 0; i < provider.chars.Length; i++)
            {
                var character = provider.chars[i];
                // Characters 0 and 0xffff are skipped, as are any already claimed by an earlier
                // provider.
                if (character > 0 && character != 0xffff && !glyphs.ContainsKey(character))
                    glyphs[character] = new Glyph { provider = provider, index = i };
            }
        }
    }

    public sealed class Result { public Mesh mesh; public Material material; }
    sealed class Batch
    {
        public Material material;
        public List<Vector3> vertices = new List<Vector3>();
        public List<Vector2> uv = new List<Vector2>();
        public List<Color> colors = new List<Color>();
        public List<int> indices = new List<int>();
    }

    /// <summary>
    /// text.lines must hold at least four entries; the result has one mesh and material pair per
    /// atlas touched, or is empty if nothing was drawn.
    /// </summary>
    public static List<Result> Build(MinecraftSigns.FaceText text, int lineHeight, int maxWidth, Matrix4x4 matrix)
    {
        Load();
        var batches = new Dictionary<Material, Batch>();
        for (var line = 0; line < 4; line++)
        {
            var value = text.lines[line];
            while (value.Length > 0 && MinecraftGuiFont.Width(value, 1f) > maxWidth) value = value.Substring(0, value.Length - 1);
            var x = -MinecraftGuiFont.Width(value, 1f) / 2f;
            // Lines sit at -2, -1, 0 and +1 times lineHeight, so with lineHeight 10 they start at
            // y -20, -10, 0 and 10.
            var y = line * lineHeight - 2 * lineHeight;
            foreach (var character in value)
            {
                // If '?' is also missing, glyph stays default with a null provider, so nothing is
                // drawn and the advance is 6.
                if (!glyphs.TryGetValue(character, out var glyph)) glyphs.TryGetValue('?', out glyph);
                var provider = glyph.provider;
                if (character != ' ' && provider != null && provider.image)
                {
                    if (!batches.TryGetValue(provider.material, out var batch))
                    {
                        batch = new Batch { material = provider.material };
                        batches.Add(provider.material, batch);
                    }
                    // Glow draws eight copies offset by one unit around the glyph at z -0.01, in
                    // the glow colour, before the main quad.
                    if (text.glowing)
                        for (var ox = -1; ox <= 1; ox++)
                            for (var oy = -1; oy <= 1; oy++)
                                if (ox != 0 || oy != 0)
                                    Quad(batch, provider, glyph.index, x + ox, y + 7 - provider.ascent + oy, -.01f,
                                        MinecraftSigns.TextColor(text, true), matrix);
                    Quad(batch, provider, glyph.index, x, y + 7 - provider.ascent, 0,
                        MinecraftSigns.TextColor(text, false), matrix);
                }
                // Spaces advance 4 units and drawn glyphs advance by their provider's per-index
                // advance.
                x += character == ' ' ? 4 : provider != null ? provider.advances[glyph.index] : 6;
            }
        }
        var result = new List<Result>();
        foreach (var batch in batches.Values)
        {
            var mesh = new Mesh { name = "Minecraft sign text" };
            // Switches to 32-bit indices above 65535 vertices, the limit of 16-bit indices.
            if (batch.vertices.Count > 65535) mesh.indexFormat = Rendering.IndexFormat.UInt32;
            mesh.SetVertices(batch.vertices);
            mesh.SetUVs(0, batch.uv);
            mesh.SetColors(batch.colors);
            mesh.SetTriangles(batch.indices, 0);
            mesh.RecalculateBounds();
            result.Add(new Result { mesh = mesh, material = batch.material });
        }
        return result;
    }

    static void Quad(Batch batch, Provider p, int glyph, float x, float y, float z, Color color, Matrix4x4 matrix)
    {
        var start = batch.vertices.Count;
        // Atlas cells are numbered row by row from the top, while UV v runs upward; with 16
        // columns and 16 rows, index 5 gives u 5/16 and v 15/16.
        var u = (float)(glyph % p.columns) / p.columns;
        var v = 1 - (glyph / p.columns + 1f) / p.rows;
        var du = 1f / p.columns;
        var dv = 1f / p.rows;
        // Local y grows downward through the glyph, so the vertex at y takes the cell's top edge
        // (v + dv).
        batch.vertices.Add(matrix.MultiplyPoint3x4(new Vector3(x, y, z)));
        batch.vertices.Add(matrix.MultiplyPoint3x4(new Vector3(x, y + p.height, z)));
        batch.vertices.Add(matrix.MultiplyPoint3x4(new Vector3(x + p.width, y + p.height, z)));
        batch.vertices.Add(matrix.MultiplyPoint3x4(new Vector3(x + p.width, y, z)));
        batch.uv.Add(new Vector2(u, v + dv)); batch.uv.Add(new Vector2(u, v));
        batch.uv.Add(new Vector2(u + du, v)); batch.uv.Add(new Vector2(u + du, v + dv));
        for (var i = 0; i < 4; i++) batch.colors.Add(color);
        batch.indices.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
    }
}
