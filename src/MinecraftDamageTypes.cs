/*
 * Loads the damage type catalog from a JSON text resource on first use and looks up definitions by
 * namespaced id. Callers turn a player damage kind into an id with ForKind and then fetch its
 * definition with Get. The Ids property runs Get once so that the catalog is loaded before it
 * exposes the keys.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Every entry comes from the extracted 26.3 damage type registry resource.
public static class MinecraftDamageTypes
{
    /// <summary>
    /// JsonUtility fills this definition from the catalog, and any field absent from the JSON keeps
    /// its default, so tags may be null.
    /// </summary>
    [Serializable]
    public sealed class Definition
    {
        public string id;
        public string scaling;
        public string messageId;
        public float exhaustion;
        public string[] tags;

        public bool Has(string tag)
        {
            // Returns false when tags is null and otherwise needs an exact, case-sensitive match
            // on the whole tag string.
            return tags != null && Array.IndexOf(tags, tag) >= 0;
        }
    }

    /// <summary>
    /// Stays null until the first Get, which fills it with ordinal (case-sensitive) keys.
    /// </summary>
    private static Dictionary<string, Definition> entries;

    public static Definition Get(string id)
    {
        if (entries == null)
        {
            entries = new Dictionary<string, Definition>(StringComparer.Ordinal);
            var catalog = Resources.Load<TextAsset>("MinecraftDamageTypes26_3");
            // entries is assigned before this check, so a call made after this throw finds an
            // empty dictionary and returns null instead of throwing again.
            if (catalog == null) throw new InvalidOperationException("Missing extracted 26.3 damage type registry.");
            // If two entries share an id, the later one replaces the earlier.
            foreach (var e in JsonUtility.FromJson<Catalog>(catalog.text).entries) entries[e.id] = e;
        }
        // A bare id takes the minecraft namespace, so "fall" becomes "minecraft:fall"; any id that
        // already has a colon is used as given.
        if (!id.Contains(":")) id = "minecraft:" + id;
        Definition definition;
        // An unknown id gives null, not an exception.
        return entries.TryGetValue(id, out definition) ? definition : null;
    }

    /// <summary>
    /// Every damage type id, loading the catalog as Get does.
    /// </summary>
    public static IEnumerable<string> Ids { get { Get("generic"); return entries.Keys; } }

    /// <summary>
    /// Any kind not listed here, including ones added to the enum later, maps to minecraft:generic.
    /// </summary>
    public static string ForKind(MinecraftPlayerStats.DamageKind kind)
    {
        switch (kind)
        {
            case MinecraftPlayerStats.DamageKind.Fall: return "minecraft:fall";
            case MinecraftPlayerStats.DamageKind.Drowning: return "minecraft:drown";
            case MinecraftPlayerStats.DamageKind.Starvation: return "minecraft:starve";
            case MinecraftPlayerStats.DamageKind.Fire: return "minecraft:on_fire";
            case MinecraftPlayerStats.DamageKind.FireContact: return "minecraft:in_fire";
            case MinecraftPlayerStats.DamageKind.Lava: return "minecraft:lava";
            case MinecraftPlayerStats.DamageKind.Freeze: return "minecraft:freeze";
            case MinecraftPlayerStats.DamageKind.Void: return "minecraft:out_of_world";
            case MinecraftPlayerStats.DamageKind.Suffocation: return "minecraft:in_wall";
            case MinecraftPlayerStats.DamageKind.Magic: return "minecraft:magic";
            case MinecraftPlayerStats.DamageKind.Wither: return "minecraft:wither";
            case MinecraftPlayerStats.DamageKind.Melee: return "minecraft:mob_attack";
            case MinecraftPlayerStats.DamageKind.Projectile: return "minecraft:arrow";
            case MinecraftPlayerStats.DamageKind.Explosion: return "minecraft:explosion";
            default: return "minecraft:generic";
        }
    }

    [Serializable]
    private sealed class Catalog { public Definition[] entries; }
}
