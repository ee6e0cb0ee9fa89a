/*
 * Produces block item visuals for the inventory GUI: per-stack variant state, a cache key, item
 * geometry and rendered icon textures. Icon builds a key with Key and returns the renderer's
 * cached texture when there is one. Otherwise it builds geometry through Geometry and State, gives
 * each material an icon shader while keeping its textures, and renders. Stacks whose geometry
 * fails are remembered in a static set until Invalidate or a session reset clears them. A small
 * JSON reader turns text into dictionaries, lists, strings, doubles, booleans and nulls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

public static class MinecraftBlockItemVisuals
{
    // Icon materials, keyed by the model material they were derived from.
    static readonly Dictionary<Material, Material> iconMaterials = new Dictionary<Material, Material>();

    // Stack keys for which no item geometry could be built.
    static readonly HashSet<string> missing = new HashSet<string>();

    /// <summary>
    /// Created lazily by CopyGuiTexture; destroyed and cleared on session reset.
    /// </summary>
    static Material straightAlpha;

    /// <summary>
    /// Counts rendered icons, not cache hits; the timing properties describe only the most recent
    /// render.
    /// </summary>
    public static int GeneratedIconCount { get; private set; }
    public static int RendererBuildCount { get { return MinecraftGuiIconRenderer.ResourceBuildCount; } }
    public static double LastGeometryMilliseconds { get; private set; }

    public static double LastRenderMilliseconds { get; private set; }

    public static double LastCopyMilliseconds { get; private set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetSession()
    {
        foreach (Material material in iconMaterials.Values)
            if (material != null) UnityEngine.Object.Destroy(material);
        iconMaterials.Clear(); missing.Clear();
        if (straightAlpha != null) UnityEngine.Object.Destroy(straightAlpha);
        straightAlpha = null; GeneratedIconCount = 0;
    }
    /// <summary>
    /// Extracts the state that changes a stack's model, checked in this order: pot decorations,
    /// copper statue block state, banner data, school tile UV. The first match wins, and null means
    /// the default model.
    /// </summary>
    public static Dictionary<string, string> State(MinecraftItemStack stack)
    {
        string pot;
        if (stack != null && MinecraftDecoratedPotModels.Supports(stack.id)
            && stack.components.TryGetValue("minecraft:pot_decorations", out pot))
            return new Dictionary<string, string> { { "minecraft:pot_decorations", pot } };
        string copper;
        if (stack != null && MinecraftCopperStatueModels.Supports(stack.id)
            && stack.components.TryGetValue("minecraft:block_state", out copper))
        {
            // Convert the stored SNBT block state values to plain strings.
            Dictionary<string, string> variant = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> pair in MinecraftCommandDispatcher.ComponentMap(copper))
                variant[pair.Key] = MinecraftCommandDispatcher.SnbtString(pair.Value, false);
            return variant;
        }
        if (stack != null && MinecraftBanner.IsBanner(stack.id))
        {
            Dictionary<string, string> banner = new Dictionary<string, string>();
            MinecraftBanner.CopyToState(stack, banner);
            return banner;
        }
        string sourceUv;
        if (stack != null && stack.components != null && stack.components.TryGetValue("school:tile_uv", out sourceUv))
            return new Dictionary<string, string> { { "school_uv", sourceUv } };
        return null;
    }

    /// <summary>
    /// Builds the cache key from the id and whichever component alters the model, with fallbacks so
    /// a stack without that component shares the default key. Example: a banner without patterns
    /// keys as its id followed by :[]. Other items also append the tint appearance key.
    /// </summary>
    public static string Key(MinecraftItemStack stack)
    {
        if (stack == null) return "minecraft:air";
        string potKey;
        if (MinecraftDecoratedPotModels.Supports(stack.id))
            return stack.id + ':' + (stack.components.TryGetValue("minecraft:pot_decorations", out potKey) ? potKey : "{}");
        string copper;
        if (MinecraftCopperStatueModels.Supports(stack.id))
            return stack.id + ':' + (stack.components.TryGetValue("minecraft:block_state", out copper) ? copper : "");
        if (MinecraftBanner.IsBanner(stack.id))
        {
            string banner;
            return stack.id + ':' + (stack.components != null && stack.components.TryGetValue("minecraft:banner_patterns", out banner) ? banner : "[]");
        }
        string uv;
        return stack.id + (stack.components != null && stack.components.TryGetValue("school:tile_uv", out uv) ? ':' + uv : "")
            + MinecraftItemTintTextures.AppearanceKey(stack);
    }

    public static MinecraftBlockModels.Geometry Geometry(MinecraftItemStack stack)
    {
        if (stack == null || stack.IsEmpty) return null;
        // School furniture geometry takes precedence over catalog blocks. Null means no item
        // geometry: an unknown id, a SchoolDoor, or an empty built model.
        MinecraftBlockModels.Geometry classroom = MinecraftSchoolFurniture.ItemGeometry(stack.id);
        if (classroom != null) return classroom;
        MinecraftBlockDefinition definition = MinecraftBlockCatalog.Get(stack.id);
        // Doors get no item model geometry; every other catalog block uses the item model.
        if (definition == null || definition.blockClass == "SchoolDoor") return null;
        Dictionary<string, string> state = State(stack);
        MinecraftBlockModels.Geometry geometry = MinecraftBlockModels.BuildItem(stack.id, state);
        if (!geometry.IsEmpty) return geometry;
        return null;
    }

    public static Texture Icon(MinecraftItemStack stack, int pixels = 0)
    {
        // Stacks that are not catalog blocks return null before any work.
        if (stack == null || stack.IsEmpty || MinecraftBlockCatalog.Get(stack.id) == null) return null;
        string key = Key(stack);
        // A key recorded as missing returns null at once, so a failing model is built only once
        // until Invalidate removes it.
        if (missing.Contains(key)) return null;

        Texture cached;
        // Icons are stored and looked up under the same block| prefixed key.
        if (MinecraftGuiIconRenderer.TryGet("block|" + key, out cached, pixels)) return cached;
        Stopwatch stopwatch = Stopwatch.StartNew();
        MinecraftBlockModels.Geometry geometry = Geometry(stack);
        if (geometry == null)
        {
            missing.Add(key);
            return null;
        }
        // Measures only geometry building; the stopwatch is restarted before rendering.
        LastGeometryMilliseconds = stopwatch.Elapsed.TotalMilliseconds;

        // Keep the model's textures and UVs while replacing only the shader.
        Material[] iconMaterials = new Material[geometry.materials.Length];
        Shader iconShader = Resources.Load<Shader>("MinecraftBlock");
        for (int i = 0; i < iconMaterials.Length; i++)
        {
            Material source = geometry.materials[i];
            if (source == null) continue;
            // Materials already on a Minecraft/SourceBlock shader keep it; the rest switch to the
            // MinecraftBlock resource shader, or keep their own if that resource fails to load.
            Shader shader = source.shader != null && source.shader.name.StartsWith("Minecraft/SourceBlock")
                ? source.shader : iconShader != null ? iconShader : source.shader;
            // One icon material is created per source material and reused. Texture, tiling, offset
            // and color are copied on every call, so later changes to the source are picked up.
            // The local array hides the static dictionary, hence the class-qualified name.
            if (!MinecraftBlockItemVisuals.iconMaterials.TryGetValue(source, out iconMaterials[i]) || iconMaterials[i] == null)
            {
                iconMaterials[i] = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                MinecraftBlockItemVisuals.iconMaterials[source] = iconMaterials[i];
            }
            iconMaterials[i].mainTexture = source.mainTexture;
            iconMaterials[i].mainTextureScale = source.mainTextureScale;
            iconMaterials[i].mainTextureOffset = source.mainTextureOffset;
            if (source.HasProperty("_Color")) iconMaterials[i].color = source.color;
        }
        // The translation by -0.5 on each axis centers the 0 to 1 block cube on the origin before
        // the item's GUI transform applies.
        Matrix4x4 view = MinecraftBlockModels.GetGuiTransform(stack.id)
            * Matrix4x4.Translate(-Vector3.one * 0.5f);
        stopwatch.Restart();
        cached = MinecraftGuiIconRenderer.Render("block|" + key, geometry.mesh, iconMaterials, view, true, pixels);
        LastRenderMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
        LastCopyMilliseconds = 0;
        GeneratedIconCount++;
        return cached;
    }

    /// <summary>
    /// Blits source through the straight-alpha material into a new point-filtered ARGB32 texture of
    /// the same size. The result uses HideAndDontSave and is not destroyed here, so releasing it is
    /// left to whoever receives it.
    /// </summary>
    public static RenderTexture CopyGuiTexture(RenderTexture source, string name)
    {
        if (straightAlpha == null)
            straightAlpha = new Material(Resources.Load<Shader>("MinecraftIconStraightAlpha")) { hideFlags = HideFlags.HideAndDontSave };
        RenderTexture output = new RenderTexture(source.width, source.height, 0, RenderTextureFormat.ARGB32)
            { name = name, filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave };
        Graphics.Blit(source, output, straightAlpha);
        return output;
    }

    // Drops cached icons and models for a block id so they are rebuilt.
    public static void Invalidate(string id)
    {
        // Clears failure marks for the bare id and for every variant key that starts with the id
        // and a colon, so those stacks are built again.
        missing.RemoveWhere(key => key == id || key.StartsWith(id + ':'));
        MinecraftGuiIconRenderer.Invalidate(id);
        MinecraftBlockModels.Invalidate(id);
    }

}

// Minimal JSON parser for stored data component payloads.
internal sealed class MinecraftBlockJson
{
    /// <summary>
    /// The text being parsed and the index of the next unread character.
    /// </summary>
    readonly string source;
    int cursor;

    MinecraftBlockJson(string value) { source = value; }

    /// <summary>
    /// Parses one complete value; whitespace may follow it, but any other trailing text throws
    /// FormatException. Example: [1, true] yields a List&lt;object&gt; holding 1.0 and true.
    /// </summary>
    public static object Read(string value)
    {
        MinecraftBlockJson parser = new MinecraftBlockJson(value);
        object result = parser.Value();
        parser.Space();
        if (parser.cursor != value.Length) throw new FormatException("Trailing JSON data");
        return result;
    }

    void Space()
    {
        while (cursor < source.Length && char.IsWhiteSpace(source[cursor])) cursor++;
    }

    char Take()
    {
        if (cursor >= source.Length) throw new FormatException("Unexpected end of JSON");
        return source[cursor++];
    }

    /// <summary>
    /// Dispatches on the next character: objects become Dictionary&lt;string, object&gt;, where a
    /// repeated key overwrites the earlier value, and arrays become List&lt;object&gt;.
    /// </summary>
    object Value()
    {
        Space();
        if (cursor >= source.Length) throw new FormatException("Expected JSON value");
        char c = source[cursor];
        if (c == '{')
        {
            cursor++;
            Dictionary<string, object> result = new Dictionary<string, object>();
            Space();
            if (source[cursor] == '}') { cursor++; return result; }
            while (true)
            {
                Space();
                string key = Quoted();
                Space();
                if (Take() != ':') throw new FormatException("Expected colon");
                result[key] = Value();
                Space();
                c = Take();
                if (c == '}') return result;
                if (c != ',') throw new FormatException("Expected comma");
            }
        }
        if (c == '[')
        {
            cursor++;
            List<object> result = new List<object>();
            Space();
            if (source[cursor] == ']') { cursor++; return result; }
            while (true)
            {
                result.Add(Value());
                Space();
                c = Take();
                if (c == ']') return result;
                if (c != ',') throw new FormatException("Expected comma");
            }
        }
        if (c == '"') return Quoted();
        // Literals match by prefix only, so text right after a word is left for the caller, which
        // rejects it as a missing comma or trailing data.
        foreach (string word in new[] { "true", "false", "null" })
        {
            if (source.Substring(cursor).StartsWith(word, StringComparison.Ordinal))
            {
                cursor += word.Length;
                return word == "null" ? null : (object)(word == "true");
            }
        }
        int start = cursor;
        while (cursor < source.Length && "0123456789eE+-.".IndexOf(source[cursor]) >= 0) cursor++;
        double number;
        if (start == cursor || !double.TryParse(source.Substring(start, cursor - start),
            NumberStyles.Integer | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture, out number)) throw new FormatException("Invalid JSON value");
        return number;
    }

    string Quoted()
    {
        // Returns the unescaped contents; reaching the end before a closing quote throws from
        // Take.
        if (Take() != '"') throw new FormatException("Expected string");
        StringBuilder result = new StringBuilder();
        while (true)
        {
            char c = Take();
            if (c == '"') return result.ToString();
            if (c == '\\')
            {
                c = Take();
                switch (c)
                {
                    case '"': case '\\': case '/': result.Append(c); break;
                    case 'b': result.Append('\b'); break;
                    case 'f': result.Append('\f'); break;
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    case 'u':
                        result.Append((char)int.Parse(source.Substring(cursor, 4),
                            NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        cursor += 4;
                        break;
                    default: throw new FormatException("Invalid JSON escape");
                }
            }
            else result.Append(c);
        }
    }
}
