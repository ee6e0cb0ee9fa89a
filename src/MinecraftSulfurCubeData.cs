/*
 * Builds physics and damage profiles for items from a JSON catalog of archetypes, loaded once from
 * Resources. Load runs at the start of every public method and substitutes an empty catalog when
 * the asset is missing. For merges every archetype that lists an item and caches the result per
 * id, so later calls return the same Profile instance. Swallowable tells whether any archetype
 * lists an id, and Immune checks a normalized type against the catalog's immune list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class MinecraftSulfurCubeData
{
    [Serializable] public sealed class Modifier { public string attribute, operation; public float amount; }
    [Serializable] public sealed class Knockback { public float horizontal_power = .33f, vertical_power = .06f; }
    /// <summary>
    /// Defaults used when a profile matches no archetype.
    /// </summary>
    [Serializable] public sealed class Sounds { public string hit_sound = "entity.sulfur_cube.regular.hit", push_sound = "entity.sulfur_cube.regular.push"; public float push_sound_cooldown = .5f, push_sound_impulse_threshold = .2f; }
    public sealed class Profile
    {
        /// <summary>
        /// Multiplicative factors start at 1 and additive values at 0, so an item without modifiers
        /// keeps neutral values.
        /// </summary>
        public float bounce, friction = 1, drag = 1, resistance, explosionResistance;
        public bool buoyant;
        public Explosion explosion;
        public readonly List<Contact> contacts = new List<Contact>();
        public Knockback knockback = new Knockback();
        public Sounds sounds = new Sounds();
    }
    [Serializable] public sealed class Explosion { public float power; public int fuse; public bool causes_fire; }
    [Serializable] public sealed class Contact { public float amount; public string damage_type; public bool attribute_to_source; }
    [Serializable] public sealed class Archetype
    {
        public string id;
        public string[] items;
        public Modifier[] attribute_modifiers;
        public bool buoyant;
        public Explosion explosion;
        public Contact contact_damage;
        public Knockback knockback_modifiers;
        public Sounds sound_settings;
    }
    [Serializable] sealed class Catalog { public Archetype[] archetypes; public string[] immune; }
    static Catalog catalog;
    static HashSet<string> immune;

    static void Load()
    {
        if (catalog != null) return;
        var asset = Resources.Load<TextAsset>("MinecraftEntities/sulfur-cube-data");
        catalog = asset == null ? new Catalog { archetypes = new Archetype[0], immune = new string[0] }
            : JsonUtility.FromJson<Catalog>(asset.text);
        // The immune entries are stored as written; only the queried type is normalized.
        immune = new HashSet<string>(catalog.immune);
    }

    public static bool Swallowable(string id)
    {
        Load();
        if (string.IsNullOrEmpty(id)) return false;
        foreach (var archetype in catalog.archetypes)
            if (Array.IndexOf(archetype.items, id) >= 0) return true;
        return false;
    }

    public static bool Immune(string type)
    {
        Load();
        return immune.Contains(MinecraftItemRegistry.NormalizeId(type));
    }

    public static Profile For(string id)
    {
        Load();
        // A null id is cached under the empty string.
        if (profiles.TryGetValue(id ?? "", out var cached)) return cached;
        var result = new Profile();
        foreach (var archetype in catalog.archetypes)
        {
            if (Array.IndexOf(archetype.items, id) < 0) continue;
            // Buoyancy is true if any matching archetype sets it; explosion settings come from the
            // last matching archetype with positive power, and every positive contact damage is
            // collected.
            result.buoyant |= archetype.buoyant;
            if (archetype.explosion != null && archetype.explosion.power > 0) result.explosion = archetype.explosion;
            if (archetype.contact_damage != null && archetype.contact_damage.amount > 0) result.contacts.Add(archetype.contact_damage);
            // Knockback and sounds come from the last matching archetype, replacing the defaults.
            result.knockback = archetype.knockback_modifiers;
            result.sounds = archetype.sound_settings;
            // Modifiers are applied in catalog order, and unknown attribute names are ignored.
            foreach (var modifier in archetype.attribute_modifiers)
                switch (modifier.attribute)
                {
                    case "minecraft:bounciness": Apply(ref result.bounce, modifier); break;
                    case "minecraft:friction_modifier": Apply(ref result.friction, modifier); break;
                    case "minecraft:air_drag_modifier": Apply(ref result.drag, modifier); break;
                    case "minecraft:knockback_resistance": Apply(ref result.resistance, modifier); break;
                    case "minecraft:explosion_knockback_resistance": Apply(ref result.explosionResistance, modifier); break;
                }
        }
        profiles[id ?? ""] = result;
        return result;
    }

    static void Apply(ref float value, Modifier modifier)
    {
        // Order matters: starting from friction 1, adding 0.5 and then applying
        // add_multiplied_total with −0.5 gives 0.75, but the reverse order gives 1.
        if (modifier.operation == "add_multiplied_total") value *= 1 + modifier.amount;
        else value += modifier.amount;
    }

    static readonly Dictionary<string, Profile> profiles = new Dictionary<string, Profile>();
}
