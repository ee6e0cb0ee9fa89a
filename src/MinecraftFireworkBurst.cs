/*
 * Reads firework explosion data from an item's "minecraft:fireworks" component and plays it back
 * as a burst object. Read turns the component's map text into Explosion records and a flight
 * duration, and Create spawns a GameObject carrying those records. Update then advances fixed 0.05
 * s ticks: it plays a blast sound on the first tick, emits one explosion every second tick, and
 * destroys the object once the lifetime set in Create has passed. Emit chooses a particle pattern
 * from each explosion's shape, and Particle picks a random colour and fade colour from that
 * explosion's lists.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class MinecraftFireworkBurst : MonoBehaviour
{
    static readonly Vector2[] star = { new Vector2(0, 1), new Vector2(.3455f, .309f), new Vector2(.9511f, .309f), new Vector2(.37959185f, -.1265306f), new Vector2(.6122449f, -.8040816f), new Vector2(0, -.35918367f) };
    static readonly Vector2[] creeper = { new Vector2(0, .2f), new Vector2(.2f, .2f), new Vector2(.2f, .6f), new Vector2(.6f, .6f), new Vector2(.6f, .2f), new Vector2(.2f, .2f), new Vector2(.2f, 0), new Vector2(.4f, 0), new Vector2(.4f, -.6f), new Vector2(.2f, -.6f), new Vector2(.2f, -.4f), new Vector2(0, -.4f) };
    List<Explosion> explosions; Vector3 movement; int life, lifetime; float accumulator; bool twinkle;
    public sealed class Explosion { public string shape = "small_ball"; public int[] colors = { 0x1E1B1B }; public int[] fade = System.Array.Empty<int>(); public bool trail, twinkle; }

    /// <summary>
    /// flight is reset to 0 only when the fireworks component exists, so a stack without it leaves
    /// the caller's value unchanged. Defaults stay in place for any missing key, and a colours list
    /// that parses empty keeps the single default colour.
    /// </summary>
    public static List<Explosion> Read(MinecraftItemStack stack, ref int flight)
    {
        List<Explosion> result = new List<Explosion>();
        if (!stack.components.TryGetValue("minecraft:fireworks", out string raw)) return result;
        Dictionary<string, string> root = MinecraftCommandDispatcher.ComponentMap(raw); flight = 0;
        if (root.TryGetValue("flight_duration", out string f) && MinecraftCommandDispatcher.TrySnbtInt(f, out int time)) flight = Mathf.Clamp(time, 0, 255);
        // The first and last characters are dropped as the list brackets, so anything shorter than
        // two characters yields no explosions.
        if (!root.TryGetValue("explosions", out string all) || all.Length < 2) return result;
        foreach (string item in MinecraftCommandReader.SplitTopLevel(all.Substring(1, all.Length - 2), ','))
        {
            if (string.IsNullOrWhiteSpace(item)) continue; Dictionary<string, string> body = MinecraftCommandDispatcher.ComponentMap(item);
            Explosion value = new Explosion(); if (body.TryGetValue("shape", out string shape)) value.shape = MinecraftCommandReader.Unquote(shape);
            if (body.TryGetValue("colors", out string colors)) { int[] parsed = Ints(colors); if (parsed.Length > 0) value.colors = parsed; }
            if (body.TryGetValue("fade_colors", out string fade)) value.fade = Ints(fade);
            value.trail = body.TryGetValue("has_trail", out string trail) && (trail == "true" || trail == "1b");
            value.twinkle = body.TryGetValue("has_twinkle", out string twinkle) && (twinkle == "true" || twinkle == "1b");
            result.Add(value);
        }
        return result;
    }
    /// <summary>
    /// Parses a bracketed SNBT int list and drops an "I;" typed-array prefix. For example,
    /// "[I;1,2]" gives {1, 2}. Entries that fail to parse are skipped instead of failing the whole
    /// list.
    /// </summary>
    static int[] Ints(string raw)
    {
        List<int> values = new List<int>(); if (raw.Length < 2) return values.ToArray(); raw = raw.Substring(1, raw.Length - 2); if (raw.StartsWith("I;", System.StringComparison.OrdinalIgnoreCase)) raw = raw.Substring(2);
        foreach (string item in MinecraftCommandReader.SplitTopLevel(raw, ',')) if (MinecraftCommandDispatcher.TrySnbtInt(item, out int value)) values.Add(value); return values.ToArray();
    }
    public static void Create(Vector3 point, Vector3 movement, List<Explosion> explosions)
    {
        if (explosions.Count == 0) return;
        MinecraftFireworkBurst burst = new GameObject("Minecraft firework burst") { transform = { position = point } }.AddComponent<MinecraftFireworkBurst>();
        // Lifetime gives two ticks per explosion and adds 15 when any explosion twinkles. For 3
        // explosions without twinkle, emits happen at life 0, 2 and 4, and the object is removed
        // when life reaches 6. The movement is divided by 2.5 here, and Particle multiplies it
        // back by 2.5.
        burst.explosions = explosions; burst.movement = movement / 2.5f; burst.twinkle = explosions.Exists(e => e.twinkle); burst.lifetime = explosions.Count * 2 - 1 + (burst.twinkle ? 15 : 0);
    }
    /// <summary>
    /// A squared distance of 1600 is 40 units, which selects the "_far" sound variants.
    /// </summary>
    bool Far => MinecraftIntegrationManager.Instance?.minecraftCamera != null && (MinecraftIntegrationManager.Instance.minecraftCamera.transform.position - transform.position).sqrMagnitude >= 1600f;
    void Update()
    {
        MinecraftIntegrationManager manager = MinecraftIntegrationManager.Instance;
        if (manager == null || !manager.isMinecraftMode) { Destroy(gameObject); return; }
        if (manager.WorldPaused) return;
        // Time is consumed in fixed 0.05 s steps, so a long frame runs several ticks and a short
        // frame may run none.
        for (accumulator += Time.deltaTime; accumulator >= .05f; accumulator -= .05f)
        {
            if (life == 0)
            {
                bool large = explosions.Count >= 3 || explosions.Exists(e => e.shape == "large_ball");
                MinecraftAudio.PlayAt("entity.firework_rocket." + (large ? "large_blast" : "blast") + (Far ? "_far" : ""), transform.position, 20, .95f + Random.value * .1f);
            }
            if (life % 2 == 0 && life / 2 < explosions.Count) Emit(explosions[life / 2]);
            if (++life > lifetime)
            {
                if (twinkle) MinecraftAudio.PlayAt("entity.firework_rocket.twinkle" + (Far ? "_far" : ""), transform.position, 20, .9f + Random.value * .15f);
                Destroy(gameObject); return;
            }
        }
    }
    /// <summary>
    /// A Box-Muller standard normal sample. The 1e-7 floor keeps Log away from zero.
    /// </summary>
    static float Gaussian() => Mathf.Sqrt(-2f * Mathf.Log(Mathf.Max(1e-7f, Random.value))) * Mathf.Cos(Mathf.PI * 2f * Random.value);
    void Particle(Explosion e, Vector3 velocity)
    {
        Color color = MinecraftItemTintTextures.ColorOf(e.colors[Random.Range(0, e.colors.Length)]); color.a = .99f;
        MinecraftVisualEffects.SourceParticle("firework", transform.position, velocity * 2.5f, 0, color, 1, e.fade.Length == 0 ? (Color?)null : MinecraftItemTintTextures.ColorOf(e.fade[Random.Range(0, e.fade.Length)]), e.trail, e.twinkle);
    }
    void Emit(Explosion e)
    {
        // Each explosion begins with one flash tinted by its first colour, so colors must never be
        // empty.
        MinecraftVisualEffects.SourceParticle("flash", transform.position, Vector3.zero, 0, MinecraftItemTintTextures.ColorOf(e.colors[0]), 1, null, false, false);
        if (e.shape == "star" || e.shape == "creeper")
        {
            // Star and creeper are one outline, walked point to point. Each segment is sampled at
            // 4 steps and mirrored by sign, over 3 spokes: 5×4×2×3 = 120 particles plus one for
            // the star, and 11×4×2×3 = 264 plus one for the creeper.
            Vector2[] points = e.shape == "star" ? star : creeper; Particle(e, new Vector3(points[0].x, points[0].y, 0) * .5f);
            // The outline's x is turned into the xz plane by the spoke angle. Creeper's small
            // factor keeps its three spokes almost at the same angle, while star's spread them
            // apart.
            float rotation = Random.value * Mathf.PI, outward = e.shape == "creeper" ? .034f : .34f;
            for (int spoke = 0; spoke < 3; spoke++)
            {
                float angle = rotation + spoke * Mathf.PI * outward;
                for (int i = 1; i < points.Length; i++) for (int j = 1; j <= 4; j++)
                {
                    Vector2 value = Vector2.Lerp(points[i - 1], points[i], j / 4f) * .5f;
                    foreach (float sign in new[] { -1f, 1f }) Particle(e, new Vector3(value.x * Mathf.Cos(angle) * sign, value.y, value.x * Mathf.Sin(angle) * sign));
                }
            }
            return;
        }
        if (e.shape == "burst")
        {
            // One Gaussian offset is shared by all 70 particles, so the whole spray leans the same
            // way. Each particle adds its own spread and an upward speed of 0 to 0.5.
            float x = Gaussian() * .05f, z = Gaussian() * .05f;
            for (int i = 0; i < 70; i++) Particle(e, movement * .5f + new Vector3(Gaussian() * .15f + x, Random.value * .5f, Gaussian() * .15f + z));
            return;
        }
        int radius = e.shape == "large_ball" ? 4 : 2; float threshold = e.shape == "large_ball" ? .5f : .25f;
        for (int y = -radius; y <= radius; y++) for (int x = -radius; x <= radius; x++) for (int z = -radius; z <= radius; z++)
        {
            // Each grid point is jittered by a difference of two uniforms, which stays within
            // ±0.5.
            Vector3 raw = new Vector3(x + (Random.value - Random.value) * .5f, y + (Random.value - Random.value) * .5f, z + (Random.value - Random.value) * .5f);
            // Dividing by the scaled length sets the speed near threshold. For example, a radius-2
            // point at length 2 with threshold .25 gives value 8, so the speed is about .25 plus
            // noise.
            float value = raw.magnitude / threshold + Gaussian() * .05f; if (Mathf.Abs(value) > 1e-7f) Particle(e, raw / value);
            // On rows away from the x and y faces, this jumps z from -radius to +radius. Only the
            // cube's surface is visited: 98 of 125 points for radius 2.
            if (y != -radius && y != radius && x != -radius && x != radius) z += radius * 2 - 1;
        }
    }
}
