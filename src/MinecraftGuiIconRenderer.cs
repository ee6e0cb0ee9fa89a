/*
 * Renders meshes off-screen through one reusable CommandBuffer into per-key RenderTextures, and
 * keeps them in a recency-ordered cache limited to 64 MiB. Render first checks the cache; on a
 * miss it draws into a shared scratch target with depth for that resolution, blits the result into
 * a new colour-only texture through a straight-alpha material, puts the key at the front of the
 * recency list and trims the oldest entries. Callers keep icons alive with TryGet or Touch and
 * drop block icons with Invalidate. A session hook frees every texture, the buffer and the
 * material when a play session starts.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Bounded, session-owned icon atlas for command-buffer inventory models.</summary>
public static class MinecraftGuiIconRenderer
{
    /// <summary>
    /// node is the entry's place in the recency list, frame is the last frame it was used, and
    /// bytes is its share of the budget.
    /// </summary>
    private sealed class Entry
    {
        public RenderTexture texture;
        public LinkedListNode<string> node;
        public int frame;
        public long bytes;
    }

    private static readonly Dictionary<string, Entry> cache = new Dictionary<string, Entry>();
    /// <summary>
    /// One scratch target with 16-bit depth for each resolution, shared by all renders of that size
    /// and not counted in bytes.
    /// </summary>
    private static readonly Dictionary<int, RenderTexture> targets = new Dictionary<int, RenderTexture>();
    private static readonly LinkedList<string> recent = new LinkedList<string>();
    private static CommandBuffer commands;
    private static Material straightAlpha;
    private static long bytes;
    /// <summary>
    /// At 256 pixels an icon costs 256·256·4 = 262144 bytes, so the budget holds 256 of them, or
    /// 4096 at 64 pixels.
    /// </summary>
    private const long Budget = 64L * 1024L * 1024L;

    public static int Resolution
    {
        get
        {
            // GUI scale 3 gives 48 points, rounded up to 64; scale 5 gives 80, rounded up to 128;
            // the result is clamped to 64–256.
            int points = 16 * MinecraftDeathScreen.GuiScale(Screen.width, Screen.height);
            return Mathf.Clamp(Mathf.NextPowerOfTwo(points), 64, 256);
        }
    }
    public static long CachedBytes { get { return bytes; } }
    public static int CachedCount { get { return cache.Count; } }
    public static int DrawCount { get; private set; }
    public static int ResourceBuildCount { get; private set; }

    /// <summary>
    /// Runs before the first scene loads, so static state left by an earlier play session is
    /// released.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetSession()
    {
        if (commands != null) commands.Release();
        commands = null;
        foreach (var entry in cache.Values)
            if (entry.texture != null) { entry.texture.Release(); Object.Destroy(entry.texture); }
        foreach (var pair in targets)
            if (pair.Value != null) { pair.Value.Release(); Object.Destroy(pair.Value); }
        if (straightAlpha != null) Object.Destroy(straightAlpha);
        straightAlpha = null;
        cache.Clear(); recent.Clear(); targets.Clear(); bytes = 0;
        ResourceBuildCount = DrawCount = 0;
    }

    /// <summary>
    /// Records the frame and moves the key to the front, which protects the entry from Trim for
    /// three frames.
    /// </summary>
    public static void Touch(string key)
    {
        Entry entry;
        if (!cache.TryGetValue(key, out entry)) return;
        entry.frame = Time.frameCount;
        recent.Remove(entry.node);
        recent.AddFirst(entry.node);
    }

    public static bool TryGet(string key, out Texture icon, int pixels = 0)
    {
        icon = null;
        Entry entry;
        if (!cache.TryGetValue(key, out entry) || entry.texture == null || !entry.texture.IsCreated()) return false;
        Touch(key);
        icon = entry.texture;
        // icon is still set when this returns false, so a caller can show a smaller cached icon
        // while Render replaces it.
        return entry.texture.width >= (pixels > 0 ? pixels : Resolution);
    }

    private static void Ensure()
    {
        if (commands != null) return;
        ResourceBuildCount++;
        commands = new CommandBuffer { name = "Minecraft inventory icon draw" };
        Shader shader = Resources.Load<Shader>("MinecraftIconStraightAlpha");
        straightAlpha = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
    }

    /// <param name="javaView">Use standard world-space 3/4 view, reversing Unity's negative terrain scale.</param>
    public static Texture Render(string key, Mesh mesh, Material[] materials, Matrix4x4 pose, bool javaView = true, int pixels = 0)
    {
        // Rounds the request the same way as Resolution, so 100 becomes 128.
        pixels = pixels > 0 ? Mathf.Clamp(Mathf.NextPowerOfTwo(pixels), 64, 256) : Resolution;
        Texture existing;
        if (TryGet(key, out existing, pixels)) return existing;
        if (mesh == null || materials == null || materials.Length == 0) return null;
        // Builds the buffer and material once per session; ResourceBuildCount counts each build.
        Ensure();
        RenderTexture solid;
        if (!targets.TryGetValue(pixels, out solid) || solid == null)
        {
            solid = new RenderTexture(pixels, pixels, 16, RenderTextureFormat.ARGB32)
            { name = "Minecraft icon scratch " + pixels, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            targets[pixels] = solid;
            solid.Create();
        }
        // Render textures can lose their contents, so the scratch target is recreated when that
        // happens.
        if (!solid.IsCreated()) solid.Create();
        // The kept icon has no depth buffer; only the colour from the scratch target is copied
        // into it.
        RenderTexture held = new RenderTexture(pixels, pixels, 0, RenderTextureFormat.ARGB32)
        { name = "Minecraft GUI " + key, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
        held.Create();
        commands.Clear();
        commands.SetRenderTarget(solid);
        commands.ClearRenderTarget(true, true, Color.clear);
        // The camera sits 3 units back and sees a unit cube centred on the origin, so pose must
        // fit the model into -0.5..0.5; the non-java view mirrors z.
        Matrix4x4 view = javaView ? Matrix4x4.Translate(new Vector3(0f, 0f, -3f)) :
            Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.Translate(new Vector3(0f, 0f, 3f));
        commands.SetViewProjectionMatrices(view, Matrix4x4.Ortho(-.5f, .5f, -.5f, .5f, .01f, 10f));
        commands.SetInvertCulling(javaView);
        for (int i = 0; i < Mathf.Min(mesh.subMeshCount, materials.Length); i++)
            if (materials[i] != null) commands.DrawMesh(mesh, pose, materials[i], i, 0);
        // Restores the global culling setting so later draws in the buffer are not affected.
        commands.SetInvertCulling(GL.invertCulling);
        commands.Blit(solid, held, straightAlpha);
        commands.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.identity);
        RenderTexture previous = RenderTexture.active;
        // The active texture is restored and the buffer cleared on every path; on failure the new
        // texture is destroyed and the exception rethrown before anything is cached.
        try { Graphics.ExecuteCommandBuffer(commands); DrawCount++; }
        catch { held.Release(); Object.Destroy(held); throw; }
        finally { RenderTexture.active = previous; commands.Clear(); }
        // Drops any older icon for this key, for example a smaller one, so bytes stays equal to
        // the sum of the cached entries.
        Remove(key);
        LinkedListNode<string> node = recent.AddFirst(key);
        // Four bytes per ARGB32 pixel, so 128 pixels gives 65536 bytes.
        long size = (long)pixels * pixels * 4;
        cache[key] = new Entry { texture = held, node = node, frame = Time.frameCount, bytes = size };
        bytes += size;
        // The new entry carries the current frame, so Trim cannot evict it.
        Trim();
        return held;
    }
    private static void Trim()
    {
        // Walks from the least recently used entry; entries used in the last three frames are
        // skipped, so bytes can stay above Budget.
        for (LinkedListNode<string> node = recent.Last; bytes > Budget && node != null;)
        {
            LinkedListNode<string> next = node.Previous;
            // Icons used within the last few frames are kept.
            if (Time.frameCount - cache[node.Value].frame <= 3) { node = next; continue; }
            Remove(node.Value); node = next;
        }
    }

    private static void Remove(string key)
    {
        Entry entry;
        if (!cache.TryGetValue(key, out entry)) return;
        recent.Remove(entry.node);
        cache.Remove(key);
        bytes -= entry.bytes;
        if (entry.texture != null) Object.Destroy(entry.texture);
    }

    public static void Invalidate(string appearance)
    {
        // Keys are copied first because Remove changes the dictionary during the loop.
        List<string> keys = new List<string>(cache.Keys);
        foreach (string key in keys)
            if (key == "block|" + appearance || key.StartsWith("block|" + appearance + ":", System.StringComparison.Ordinal) ||
                key.StartsWith("block|" + appearance + "|", System.StringComparison.Ordinal))
                Remove(key);
    }
}
