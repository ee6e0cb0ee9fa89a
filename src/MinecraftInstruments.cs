/*
 * Checks instrument ids given as command text against a fixed list, and maps an item stack to an
 * instrument record read from a JSON text resource. Validate rejects blank or inline compound
 * input, unquotes and normalizes the id, then looks for it in Ids. Resolve passes a stack's
 * instrument component through Validate, or uses the ponder id for a goat horn without one, then
 * searches the catalog. The catalog loads once and stays cached.
 */
using System;
using UnityEngine;

/// <summary>Registered 26.3 instrument ids with their use duration and range.</summary>
public static class MinecraftInstruments
{
    [Serializable] private sealed class Catalog { public Instrument[] instruments; }
    [Serializable] public sealed class Instrument
    {
        public string id, sound, description;
        public float useDuration, range;
        public int durabilityDamage;
        /// <summary>
        /// Seconds become ticks at 20 per second, rounded down: 7 seconds gives 140, and 0.04 gives
        /// 0.
        /// </summary>
        public int DurationTicks { get { return Mathf.FloorToInt(useDuration * 20f); } }
    }
    public static readonly string[] Ids = { "minecraft:ponder_goat_horn", "minecraft:sing_goat_horn", "minecraft:seek_goat_horn", "minecraft:feel_goat_horn", "minecraft:admire_goat_horn", "minecraft:call_goat_horn", "minecraft:yearn_goat_horn", "minecraft:dream_goat_horn" };
    private static Catalog catalog;
    private static void Load()
    {
        if (catalog != null) return;
        TextAsset asset = Resources.Load<TextAsset>("MinecraftData/instruments26_3");
        // A missing resource leaves an empty catalog, so every later Resolve returns null instead
        // of loading again.
        catalog = asset == null ? new Catalog { instruments = new Instrument[0] } : JsonUtility.FromJson<Catalog>(asset.text);
    }
    public static string Validate(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw.TrimStart().StartsWith("{", StringComparison.Ordinal)) throw new MinecraftCommandException("Expected a registered instrument id; inline instruments are not supported");
        string id = MinecraftItemRegistry.NormalizeId(MinecraftCommandDispatcher.SnbtString(raw.Trim(), false));
        if (Array.IndexOf(Ids, id) < 0) throw new MinecraftCommandException("Unknown instrument '" + id + "'");
        return id;
    }
    public static Instrument Resolve(MinecraftItemStack stack)
    {
        if (stack == null || stack.IsEmpty) return null;
        string raw;
        string id;
        if (stack.components != null && stack.components.TryGetValue("minecraft:instrument", out raw))
        {
            try { id = Validate(raw); }
            catch (MinecraftCommandException) { return null; }
        }
        else if (stack.id == "minecraft:goat_horn") id = "minecraft:ponder_goat_horn";
        else return null;
        Load();
        // An id that passes Validate but has no catalog entry also gives null.
        return Array.Find(catalog.instruments, delegate(Instrument instrument) { return instrument.id == id; });
    }
}
