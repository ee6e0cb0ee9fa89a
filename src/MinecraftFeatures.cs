/*
 * Drives an enchanting table. A JSON catalog is loaded lazily from Resources and supplies
 * enchantment rules, item enchantability, word lists, glyph widths and block sets. From a seed and
 * a shelf count, three offers are built, and each offer's enchantments are drawn by weighted
 * random choice using a 48-bit generator that matches java.util.Random. Offer names are made of
 * random words trimmed to a pixel width. A book model floats over placed tables and animates
 * toward the nearest player each tick, and a separate preview renders the same book offscreen into
 * a RenderTexture for the GUI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

/// <summary>
/// Every public entry reaches Load first, directly or through Enchantability, so the static caches
/// below are filled before use.
/// </summary>
public static class MinecraftEnchanting
{
    [Serializable]
    public sealed class Enchantment
    {
        public string id;
        /// <summary>
        /// Relative chance in Weighted; a higher weight is picked more often.
        /// </summary>
        public int weight;
        public int maxLevel;
        /// <summary>
        /// A level L is possible when the final cost lies in [minBase + minPerLevel*(L-1), maxBase
        /// + maxPerLevel*(L-1)].
        /// </summary>
        public int minBase;
        public int minPerLevel;
        public int maxBase;
        public int maxPerLevel;
        /// <summary>
        /// Item ids this enchantment may roll on; books skip this check.
        /// </summary>
        public string[] primary;
        /// <summary>
        /// Ids that cannot be combined with this one; Select checks it in both directions.
        /// </summary>
        public string[] exclusive;
    }

    [Serializable]
    public sealed class Item
    {
        public string id;
        /// <summary>
        /// Default enchantability for the item id, used when the stack has no enchantable
        /// component.
        /// </summary>
        public int value;
    }

    [Serializable]
    private sealed class Data
    {
        public Enchantment[] enchantments;
        public Item[] items;
        public string[] words;
        public string[] providers;
        public string[] transmitters;
        /// <summary>
        /// Indexed by character code; a char beyond the array falls back to width 6.
        /// </summary>
        public int[] glyphWidths;
    }

    public sealed class Offer
    {
        public int cost;
        public int clueLevel;
        public string clue;
        public List<KeyValuePair<string, int>> enchantments = new List<KeyValuePair<string, int>>();
    }

    /// <summary>
    /// Filled once by Load and shared by every caller; null means not yet loaded.
    /// </summary>
    private static Data data;
    private static Dictionary<string, int> enchantability;
    private static HashSet<string> providers;
    private static HashSet<string> transmitters;

    private static void Load()
    {
        if (data != null) return;
        var asset = Resources.Load<TextAsset>("MinecraftEnchanting/catalog");
        // Without the asset there are no enchantments, so every Select returns an empty list, and
        // all glyphs measure zero except spaces.
        data = asset == null ? new Data
        {
            enchantments = Array.Empty<Enchantment>(), items = Array.Empty<Item>(), words = new[] { "enchant" },
            glyphWidths = new int[256], providers = new[] { "minecraft:bookshelf" }, transmitters = new[] { "minecraft:air" }
        } : JsonUtility.FromJson<Data>(asset.text);
        // ToDictionary throws if the catalog lists the same item id twice.
        enchantability = data.items.ToDictionary(x => x.id, x => x.value);
        providers = new HashSet<string>(data.providers);
        transmitters = new HashSet<string>(data.transmitters);
    }

    public static IEnumerable<Enchantment> All { get { Load(); return data.enchantments; } }
    public static bool ProvidesPower(string id) { Load(); return providers.Contains(id); }
    public static bool TransmitsPower(string id) { Load(); return transmitters.Contains(id); }

    public static int Enchantability(MinecraftItemStack stack)
    {
        Load();
        if (stack == null || stack.IsEmpty) return 0;
        // The component may be a bare integer or a map with a "value" key; negatives clamp to 0,
        // and an unparsable map falls through to the table.
        if (stack.components.TryGetValue("minecraft:enchantable", out var component))
        {
            if (int.TryParse(component, out int simple)) return Math.Max(0, simple);
            try
            {
                var map = MinecraftCommandDispatcher.ComponentMap(component);
                if (map.TryGetValue("value", out var value) && int.TryParse(value, out int parsed)) return Math.Max(0, parsed);
            }
            catch (MinecraftCommandException) { }
        }
        return enchantability.TryGetValue(stack.id, out int standard) ? standard : 0;
    }

    public static bool CanEnchant(MinecraftItemStack stack)
    {
        // Only stacks with positive enchantability and no existing enchantments qualify.
        return stack != null && !stack.IsEmpty && Enchantability(stack) > 0 && MinecraftAnvil.Enchantments(stack).Count == 0;
    }

    public static Offer[] Offers(MinecraftItemStack stack, int shelves, int seed)
    {
        var result = new[] { new Offer(), new Offer(), new Offer() };
        if (!CanEnchant(stack)) return result;
        // Shelves clamp to 0..15, so the slot 2 floor below peaks at 30.
        shelves = Math.Min(15, Math.Max(0, shelves));
        var random = new JavaRandom(seed);
        for (int slot = 0; slot < 3; slot++)
        {
            // With 15 shelves, value is 1..8 + 7 + 0..15, giving 8..30; for value 20 the slots
            // cost 6, 14 and max(20, 30) = 30.
            int value = random.NextInt(8) + 1 + (shelves >> 1) + random.NextInt(shelves + 1);
            int cost = slot switch { 0 => Math.Max(value / 3, 1), 1 => value * 2 / 3 + 1, _ => Math.Max(value, shelves * 2) };
            // A cost below slot+1 zeroes the slot; for example, value 1 gives slot 1 a cost of
            // 0*2/3+1 = 1 < 2, which disables it.
            result[slot].cost = cost < slot + 1 ? 0 : cost;
        }
        for (int slot = 0; slot < 3; slot++)
        {
            var offer = result[slot];
            if (offer.cost == 0) continue;
            // Reseeding with seed+slot makes each slot's enchantments independent of the cost
            // draws above.
            random.SetSeed(seed + slot);
            offer.enchantments = Select(stack, offer.cost, random);
            // Books lose one randomly chosen enchantment when they would get more than one.
            if (stack.id == "minecraft:book" && offer.enchantments.Count > 1) offer.enchantments.RemoveAt(random.NextInt(offer.enchantments.Count));
            if (offer.enchantments.Count == 0) continue;
            // The clue shown before purchase is one entry of the final list, drawn with the same
            // generator.
            var clue = offer.enchantments[random.NextInt(offer.enchantments.Count)];
            offer.clue = clue.Key; offer.clueLevel = clue.Value;
        }
        return result;
    }

    public static List<KeyValuePair<string, int>> EnchantAtLevel(MinecraftItemStack stack, int cost, int seed)
    {
        Load();
        // Seeds the generator with seed directly and skips the existing-enchantment check; it
        // reproduces Offers' slot s when given seed+s, except for the book removal.
        return Enchantability(stack) > 0 ? Select(stack, cost, new JavaRandom(seed)) : new List<KeyValuePair<string, int>>();
    }

    private sealed class Candidate
    {
        public Enchantment enchantment;
        public int level;
    }

    private static List<KeyValuePair<string, int>> Select(MinecraftItemStack stack, int cost, JavaRandom random)
    {
        int enchantability = Enchantability(stack);
        // Adds 1 plus two draws of 0..enchantability/4; for example, enchantability 10 adds 1..5.
        cost += 1 + random.NextInt(enchantability / 4 + 1) + random.NextInt(enchantability / 4 + 1);
        // The sum of two uniform floats minus 1 gives a triangular spread of roughly ±15% centred
        // on zero.
        float variation = (random.NextFloat() + random.NextFloat() - 1f) * 0.15f;
        // Rounds to nearest with a minimum of 1; for example, cost 20 with variation 0.1 gives
        // floor(22.5) = 22.
        cost = Math.Max(1, (int)System.Math.Floor(cost + cost * variation + 0.5f));
        var choices = new List<Candidate>();
        foreach (var candidate in data.enchantments)
        {
            if (stack.id != "minecraft:book" && !candidate.primary.Contains(stack.id)) continue;
            // Scanning from maxLevel downward keeps only the highest level whose window contains
            // the cost, so each enchantment contributes at most one candidate.
            for (int level = candidate.maxLevel; level >= 1; level--)
            {
                if (cost < candidate.minBase + candidate.minPerLevel * (level - 1) || cost > candidate.maxBase + candidate.maxPerLevel * (level - 1)) continue;
                choices.Add(new Candidate { enchantment = candidate, level = level });
                break;
            }
        }
        var result = new List<Candidate>();
        if (choices.Count > 0)
        {
            result.Add(Weighted(choices, random));
            // NextInt(50) <= cost succeeds with chance min(cost+1, 50)/50, and cost halves after
            // each extra pick, so long lists grow rare.
            while (random.NextInt(50) <= cost)
            {
                var previous = result[result.Count - 1].enchantment;
                // Removes the pick itself and anything exclusive with it in either direction; only
                // the latest pick is compared, since earlier ones were already filtered.
                choices.RemoveAll(c => c.enchantment.id == previous.id || previous.exclusive.Contains(c.enchantment.id) || c.enchantment.exclusive.Contains(previous.id));
                if (choices.Count == 0) break;
                result.Add(Weighted(choices, random));
                cost /= 2;
            }
        }
        return result.Select(c => new KeyValuePair<string, int>(c.enchantment.id, c.level)).ToList();
    }

    private static Candidate Weighted(List<Candidate> choices, JavaRandom random)
    {
        // Draws in [0, total weight) and subtracts weights until negative; weights 10, 5, 1 with a
        // draw of 12 give 2, then -3, which selects the second. A total of zero makes NextInt
        // throw.
        int remaining = random.NextInt(choices.Sum(c => c.enchantment.weight));
        foreach (var choice in choices)
        {
            remaining -= choice.enchantment.weight;
            if (remaining < 0) return choice;
        }
        return choices[choices.Count - 1];
    }

    /// <summary>
    /// Uses its own generator from seed, separate from Offers, and expects three offers; a disabled
    /// slot gets an empty name.
    /// </summary>
    public static string[] Names(int seed, Offer[] offers)
    {
        Load();
        var random = new JavaRandom(seed);
        var names = new string[3];
        for (int i = 0; i < 3; i++)
        {
            if (offers[i].cost == 0) { names[i] = ""; continue; }
            // Three or four words per name.
            int count = random.NextInt(2) + 3;
            var words = new List<string>();
            for (int w = 0; w < count; w++) words.Add(data.words[random.NextInt(data.words.Length)]);
            // The name fits in 86 pixels minus the width of the cost text.
            float width = 86f - MinecraftGuiFont.Width(offers[i].cost.ToString(), 1f);
            var text = string.Join(" ", words); names[i] = "";
            int used = 0;
            // Trims character by character, stopping at the first glyph that would exceed the
            // width.
            foreach (char c in text)
            {
                int advance = GlyphWidth(c);
                if (used + advance > width) break;
                used += advance; names[i] += c;
            }
        }
        return names;
    }

    public static int GlyphWidth(char c)
    {
        // Spaces are always 4 wide.
        Load(); return c == ' ' ? 4 : c < data.glyphWidths.Length ? data.glyphWidths[c] : 6;
    }

    /// <summary>
    /// Reproduces java.util.Random's 48-bit linear congruential generator, so the same seed gives
    /// the same sequence.
    /// </summary>
    public sealed class JavaRandom
    {
        private const long Mask = (1L << 48) - 1; private long state;
        public JavaRandom(int seed) { SetSeed(seed); }
        /// <summary>
        /// Scrambles the seed with the multiplier and keeps 48 bits, as java.util.Random does.
        /// </summary>
        public void SetSeed(long seed) { state = (seed ^ 25214903917L) & Mask; }
        /// <summary>
        /// Advances the state and returns its top `bits` bits; for 32 bits, the int cast yields the
        /// signed value.
        /// </summary>
        private int Next(int bits) { state = state * 25214903917L + 11 & Mask; return (int)((long)((ulong)state >> 48 - bits)); }
        public int NextInt() => Next(32);
        public int NextInt(int bound)
        {
            if (bound <= 0) throw new ArgumentOutOfRangeException(nameof(bound));
            // For power-of-two bounds the result is scaled from the high bits, which are the more
            // random ones in this generator.
            if ((bound & -bound) == bound) return (int)((bound * (long)Next(31)) >> 31);
            int bits, value;
            // Overflow to negative marks a draw in the incomplete last bucket; rejecting it keeps
            // the modulo result uniform.
            do { bits = Next(31); value = bits % bound; } while (bits - value + bound - 1 < 0);
            return value;
        }
        /// <summary>
        /// Top 24 bits over 2^24 give a float in [0, 1).
        /// </summary>
        public float NextFloat() => Next(24) / (float)(1 << 24);
    }
}

/// <summary>
/// Builds and animates a seven-part book mesh; it floats over a placed enchanting table or serves
/// the GUI preview.
/// </summary>
public sealed class MinecraftEnchantingBook : MonoBehaviour
{
    /// <summary>
    /// These four arrays are parallel; index i is the same part throughout, and Pose's switch
    /// relies on this order.
    /// </summary>
    private static readonly string[] names = { "left_lid", "right_lid", "seam", "left_pages", "right_pages", "flip_page1", "flip_page2" };
    private static readonly Vector3[] minima = { new Vector3(-6, -5, -0.005f), new Vector3(0, -5, -0.005f), new Vector3(-1, -5, 0), new Vector3(0, -4, -0.99f), new Vector3(0, -4, -0.01f), new Vector3(0, -4, 0), new Vector3(0, -4, 0) };
    private static readonly Vector3[] sizes = { new Vector3(6, 10, .005f), new Vector3(6, 10, .005f), new Vector3(2, 10, .005f), new Vector3(5, 8, 1), new Vector3(5, 8, 1), new Vector3(5, 8, .005f), new Vector3(5, 8, .005f) };
    private static readonly Vector2[] uvs = { new Vector2(0, 0), new Vector2(16, 0), new Vector2(12, 0), new Vector2(0, 10), new Vector2(12, 10), new Vector2(24, 10), new Vector2(24, 10) };
    private static Mesh[] meshes;
    private static Material material;
    private readonly Transform[] parts = new Transform[7];
    private MinecraftPlacedBlock block;
    private MinecraftIntegrationManager manager;
    private bool preview;
    /// <summary>
    /// Each animated value keeps an old copy from the previous 20 Hz tick so Update can interpolate
    /// between ticks.
    /// </summary>
    private float time, open, oldOpen, flip, oldFlip, flipTarget, flipSpeed, rotation, oldRotation, targetRotation, accumulator;

    public float Open => open;

    public static void Attach(MinecraftPlacedBlock placed)
    {
        if (placed == null || placed.blockId != "minecraft:enchanting_table") return;
        var book = Create(placed.transform, false);
        book.block = placed;
        book.transform.localScale = Vector3.one * 2.5f;
        // Centres the book above the table at 0.85 of its height, scaled by the same 2.5 factor as
        // the block.
        book.transform.localPosition = new Vector3(0.5f, .85f, .5f) * 2.5f;
        book.transform.localRotation = WorldRotation(0);
    }

    public static MinecraftEnchantingBook Create(Transform parent, bool forPreview)
    {
        EnsureResources();
        var root = new GameObject("Enchanting book"); root.transform.SetParent(parent, false);
        var book = root.AddComponent<MinecraftEnchantingBook>(); book.preview = forPreview;
        for (int i = 0; i < 7; i++)
        {
            // Preview parts go on layer 31, the only layer the preview camera's int.MinValue
            // culling mask sees.
            var part = new GameObject(names[i]); part.transform.SetParent(root.transform, false); part.layer = forPreview ? 31 : root.layer;
            part.AddComponent<MeshFilter>().sharedMesh = meshes[i];
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            book.parts[i] = part.transform;
        }
        // Starts closed, with spread 0.
        book.Pose(0, 0, 0);
        return book;
    }

    private static float[] V(Vector3 p) { return new[] { p.x, p.y, p.z }; }
    private static void EnsureResources()
    {
        // Meshes and material are static and built once for all books.
        if (meshes != null) return;
        meshes = new Mesh[7];
        var model = new MinecraftEntityModels.Model { id = "enchanting_book", width = 64, height = 32 };
        for (int i = 0; i < 7; i++)
            meshes[i] = MinecraftEntityModels.Build(model, new MinecraftEntityModels.Part { name = names[i], cubes = new[] { new MinecraftEntityModels.Cube { uv = new[] { uvs[i].x, uvs[i].y }, min = V(minima[i]), size = V(sizes[i]) } } });
        material = new Material(Resources.Load<Shader>("MinecraftEntity")) { name = "26.3 enchanting book", mainTexture = Resources.Load<Texture2D>("MinecraftEnchanting/book") };
    }

    public void Pose(float age, float pageFlip, float openness)
    {
        // Opening angle in radians; it breathes slightly with age and is 0 when openness is 0.
        float spread = (Mathf.Sin(age * 0.02f) * 0.1f + 1.25f) * openness;
        // The two flipping pages run half a cycle apart; at pageFlip 0 the left ramp is
        // 0.25*1.6-0.3 = 0.1 and the right is 0.75*1.6-0.3 = 0.9, each clamped to 0..1.
        float left = Mathf.Clamp01(Mathf.Repeat(pageFlip + 0.25f, 1) * 1.6f - 0.3f), right = Mathf.Clamp01(Mathf.Repeat(pageFlip + 0.75f, 1) * 1.6f - 0.3f);
        for (int i = 0; i < 7; i++)
        {
            // A flipping page's angle moves from spread to -spread as its ramp goes from 0 to 1,
            // crossing from one side to the other.
            float angle = i switch { 0 => 3.1415927f + spread, 1 => -spread, 2 => 1.5707964f, 3 => spread, 4 => -spread, 5 => spread - spread * 2 * left, _ => spread - spread * 2 * right };
            parts[i].localRotation = Quaternion.AngleAxis(-angle * Mathf.Rad2Deg, Vector3.up);
            // Lids sit 1/16 forward and back, the seam sits at the origin, and pages shift right
            // by sin(spread)/16 as the book opens.
            parts[i].localPosition = i < 2 ? i == 0 ? Vector3.forward / 16 : Vector3.back / 16 : i < 3 ? Vector3.zero : Vector3.right * (Mathf.Sin(spread) / 16f);
        }
    }

    /// <summary>
    /// Yaw is in degrees; the fixed 80° and 180° turns lay the model in its resting orientation.
    /// </summary>
    private static Quaternion WorldRotation(float yaw) { return Quaternion.AngleAxis(-yaw, Vector3.up) * Quaternion.AngleAxis(80, Vector3.forward) * Quaternion.AngleAxis(180, Vector3.right); }
    private void Update()
    {
        if (preview || block == null) return;
        if (manager == null) manager = FindObjectOfType<MinecraftIntegrationManager>();
        if (manager == null || !manager.isMinecraftMode || manager.WorldPaused) return;
        accumulator += Time.deltaTime;
        // Runs fixed 0.05 s ticks (20 per second); the leftover fraction becomes alpha for
        // interpolation.
        while (accumulator >= .05f) { accumulator -= .05f; TickWorld(); }
        float alpha = accumulator / .05f, renderTime = time + alpha;
        transform.localPosition = new Vector3(.5f, .85f + Mathf.Sin(renderTime * .1f) * .01f, .5f) * 2.5f;
        transform.localRotation = WorldRotation(Mathf.LerpAngle(oldRotation * Mathf.Rad2Deg, rotation * Mathf.Rad2Deg, alpha));
        Pose(renderTime, Mathf.Lerp(oldFlip, flip, alpha), Mathf.Lerp(oldOpen, open, alpha));
    }

    private void TickWorld()
    {
        oldOpen = open; oldRotation = rotation; oldFlip = flip; time++;
        // 1.25 is half the 2.5 scale, the table's centre; 56.25 is 7.5 squared, so a player within
        // 7.5 units triggers the book.
        var center = MinecraftBlockWorld.CellOrigin(block.cell) + Vector3.one * 1.25f; var delta = manager.transform.position - center;
        if (delta.sqrMagnitude < 56.25f)
        {
            // Faces the player and opens by 0.1 per tick, taking 10 ticks to open fully.
            targetRotation = Mathf.Atan2(delta.z, delta.x); open += .1f;
            // While less than half open, or with a 1-in-40 chance per tick, it picks a new flip
            // target that differs from the old one.
            if (open < .5f || UnityEngine.Random.Range(0, 40) == 0) { float previous = flipTarget; do flipTarget += UnityEngine.Random.Range(0, 4) - UnityEngine.Random.Range(0, 4); while (previous == flipTarget); }
        }
        else { targetRotation += .02f; open -= .1f; }
        // Turns 40% of the shortest angular gap each tick, so it never spins the long way around.
        rotation += Mathf.DeltaAngle(rotation * Mathf.Rad2Deg, targetRotation * Mathf.Rad2Deg) * Mathf.Deg2Rad * .4f; open = Mathf.Clamp01(open);
        // Flip speed eases toward a velocity clamped to ±0.2 per tick, giving smooth page turns.
        float index = Mathf.Clamp((flipTarget - flip) * .4f, -.2f, .2f); flipSpeed += (index - flipSpeed) * .9f;
        flip += flipSpeed;
    }
}

/// <summary>
/// Renders a standalone book offscreen into a texture for the enchanting GUI; call Dispose to free
/// the objects and the texture.
/// </summary>
public sealed class MinecraftEnchantingBookPreview : IDisposable
{
    private GameObject root;
    private MinecraftEnchantingBook book;
    private Transform pivot;
    private Camera camera;
    private RenderTexture target;
    private MinecraftItemStack previous;
    private float accumulator, lastRender = -1, open, oldOpen, flip, oldFlip, flipTarget, flipSpeed;

    public Texture Render(MinecraftItemStack item, bool shouldOpen)
    {
        if (root == null) Build();
        // Counts as changed when either stack is non-empty and the count or stackability differs;
        // two empty stacks never trigger a flip.
        if (previous == null || (!previous.IsEmpty || !item.IsEmpty) && (previous.count != item.count || !previous.CanStackWith(item)))
        {
            previous = item.Clone();
            // Moves the flip target until it is more than one page away from the current flip, so
            // a change always animates.
            do flipTarget += UnityEngine.Random.Range(0, 4) - UnityEngine.Random.Range(0, 4); while (flip <= flipTarget + 1 && flip >= flipTarget - 1);
        }
        // Unscaled time keeps the preview animating while the game is paused.
        accumulator += Time.unscaledDeltaTime;
        while (accumulator >= .05f)
        {
            accumulator -= .05f; oldOpen = open; oldFlip = flip;
            // Opens or closes fully in 5 ticks.
            open = Mathf.Clamp01(open + (shouldOpen ? .2f : -.2f));
            float index = Mathf.Clamp((flipTarget - flip) * .4f, -.2f, .2f); flipSpeed += (index - flipSpeed) * .9f;
            flip += flipSpeed;
        }
        // Caps rendering at 30 frames per second and returns the last texture between renders.
        if (Time.unscaledTime - lastRender < 1f / 30) return target;
        lastRender = Time.unscaledTime;
        float alpha = accumulator / .05f, renderOpen = Mathf.Lerp(oldOpen, open, alpha);
        pivot.localRotation = Quaternion.AngleAxis(-180, Vector3.up) * Quaternion.AngleAxis(25, Vector3.right);
        // As it closes, the book slides aside and turns up to a further 90°.
        book.transform.localPosition = new Vector3((1 - renderOpen) * .2f, -(1 - renderOpen) * .1f, -(1 - renderOpen) * .25f);
        book.transform.localRotation = Quaternion.AngleAxis((1 - renderOpen) * 90 + 90, Vector3.up) * Quaternion.AngleAxis(180, Vector3.right);
        book.Pose(0, Mathf.Lerp(oldFlip, flip, alpha), renderOpen);
        camera.Render();
        return target;
    }

    private void Build()
    {
        root = new GameObject("Enchanting book GUI") { hideFlags = HideFlags.HideAndDontSave };
        // Placed far from the scene so its objects stay out of normal views.
        root.transform.position = Vector3.one * 22000;
        pivot = new GameObject("Book pose").transform; pivot.SetParent(root.transform, false);
        book = MinecraftEnchantingBook.Create(pivot, true);
        var cameraObject = new GameObject("Book camera"); cameraObject.transform.SetParent(root.transform, false);
        // The camera is disabled so it renders only through the explicit Render call.
        camera = cameraObject.AddComponent<Camera>(); camera.enabled = false; camera.orthographic = true; camera.orthographicSize = .3875f; camera.nearClipPlane = .01f; camera.farClipPlane = 8; camera.cullingMask = int.MinValue; camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = Color.clear;
        camera.transform.localPosition = new Vector3(0, .0375f, 3); camera.transform.localRotation = Quaternion.Euler(0, 180, 0);
        // 152×124 with a 16-bit depth buffer and point filtering for crisp pixels.
        target = new RenderTexture(152, 124, 16, RenderTextureFormat.ARGB32) { name = "Enchanting book", filterMode = FilterMode.Point };
        camera.targetTexture = target;
    }

    public void Dispose()
    {
        // Detaches the texture before releasing it.
        if (camera != null) camera.targetTexture = null;
        if (target != null) { target.Release(); UnityEngine.Object.DestroyImmediate(target); }
        if (root != null) UnityEngine.Object.DestroyImmediate(root);
        // Clearing root makes the next Render rebuild everything.
        root = null; target = null; previous = null;
    }
}
