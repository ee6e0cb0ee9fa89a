/*
 * Carries damage details from the code that deals damage to the code that handles the death,
 * builds localized death text, and records recent damaging hits. A caller runs Record just before
 * applying damage, and the damage path runs Consume to take that source back out. Each event is
 * passed to MinecraftDeathTracker.Accept. On death, Message picks a language key from the recorded
 * entries, and MinecraftDeathLanguage fills in its placeholders.
 */
using System.Collections.Generic;
using UnityEngine;

// Bridges the world/simulation code with the lower-level health service. At
// most one source is outstanding, matching the immediate call pattern in
// MinecraftPlayerStats.Damage.
public static class MinecraftDeathMessageContext
{
    public sealed class Source
    {
        public string type;
        public string attackerName;
        public string directEntityName;
        public MinecraftItemStack weapon;
    }

    /// <summary>
    /// Holds a single slot, so a second Record before Consume overwrites the first.
    /// </summary>
    private static Source pending;

    public static void Record(string damageType, string attackerName = null, string directEntityName = null, MinecraftItemStack weapon = null)
    {
        pending = new Source
        {
            type = MinecraftItemRegistry.NormalizeId(damageType),
            attackerName = attackerName,
            directEntityName = directEntityName,
            weapon = weapon != null ? weapon.Clone() : null,
        };
    }

    /// <summary>
    /// Always empties the slot, and never returns null: when the normalized type does not match, it
    /// returns a fresh Source that carries only that type.
    /// </summary>
    public static Source Consume(string damageType)
    {
        Source source = pending;
        pending = null;
        return source != null && source.type == MinecraftItemRegistry.NormalizeId(damageType)
            ? source : new Source { type = MinecraftItemRegistry.NormalizeId(damageType) };
    }

    public static void Clear() { pending = null; }
}

public static class MinecraftDeathLanguage
{
    [System.Serializable]
    private sealed class Entry { public string key, value; }

    [System.Serializable]
    private sealed class Data { public Entry[] entries; }

    private static Dictionary<string, string> values;

    public static string Text(string key, params string[] args) => Text(ref values, "MinecraftUI/death_language", key, args);

    /// <summary>
    /// Text from the language file at path (read once into values), shared with MinecraftCommandLanguage.
    /// </summary>
    internal static string Text(ref Dictionary<string, string> values, string path, string key, string[] args)
    {
        // The file is read only once; if the asset is missing, the dictionary stays empty and
        // every key renders as itself.
        if (values == null)
        {
            values = new Dictionary<string, string>(System.StringComparer.Ordinal);
            TextAsset asset = Resources.Load<TextAsset>(path);
            if (asset != null)
                foreach (Entry entry in JsonUtility.FromJson<Data>(asset.text).entries) values[entry.key] = entry.value;
        }
        string pattern;
        if (!values.TryGetValue(key, out pattern)) pattern = key;
        // Positional placeholders come first, so "%2$s" takes args[1], and a null argument becomes
        // an empty string.
        for (int i = 0; i < args.Length; i++) pattern = pattern.Replace("%" + (i + 1) + "$s", args[i] ?? "");
        int sequential = 0;
        // Any plain "%s" placeholders are then filled left to right; for example, "%s hit %s" with
        // ("A","B") gives "A hit B". Placeholders left over once the args run out stay in the
        // text.
        while (pattern.Contains("%s") && sequential < args.Length)
        {
            int index = pattern.IndexOf("%s", System.StringComparison.Ordinal);
            pattern = pattern.Substring(0, index) + args[sequential++] + pattern.Substring(index + 2);
        }
        return pattern;
    }
}

// Records the recent damage events that carried damage, for the death message.
public sealed class MinecraftDeathTracker
{
    private sealed class Entry
    {
        public MinecraftDeathMessageContext.Source source;
        public MinecraftDamageTypes.Definition damageType;
        public float damage;
        public float fallDistance;
        public string fallLocation;
    }

    private readonly System.Collections.Generic.List<Entry> entries = new System.Collections.Generic.List<Entry>();
    /// <summary>
    /// lastDamageTick and lastAttackerTick are the ticks of the latest recorded damage and the
    /// latest named attacker, and they drive the expiry in Tick.
    /// </summary>
    private int lastDamageTick;
    private int lastAttackerTick;
    private bool combat;
    private string lastAttacker;

    public void Clear() { entries.Clear(); combat = false; lastAttacker = null; }

    public void Tick(int tick)
    {
        // A named attacker is remembered for 100 ticks after their last hit.
        if (lastAttacker != null && tick - lastAttackerTick > 100) lastAttacker = null;
        if (entries.Count == 0) return;
        // The history clears after 100 ticks without damage, or after 300 ticks once combat is
        // set.
        if (tick - lastDamageTick > (combat ? 300 : 100)) { entries.Clear(); combat = false; }
    }

    public void Accept(MinecraftDeathMessageContext.Source source, MinecraftDamageTypes.Definition type, float damage, float fallDistance, string fallLocation, int tick, bool aliveAfter)
    {
        // Expiry runs first, so old entries are dropped before this event is judged.
        Tick(tick);
        if (!string.IsNullOrEmpty(source.attackerName))
        {
            lastAttacker = source.attackerName;
            lastAttackerTick = tick;
            // combat is set only when the victim survives a named attacker's hit, which extends
            // the history window to 300 ticks.
            if (aliveAfter) combat = true;
        }
        // A hit with zero damage still updates the attacker but adds no entry.
        if (damage <= 0) return;
        entries.Add(new Entry { source = source, damageType = type, damage = damage, fallDistance = fallDistance, fallLocation = fallLocation });
        lastDamageTick = tick;
    }

    /// <summary>
    /// A weapon counts as named only when it carries a minecraft:custom_name component.
    /// </summary>
    private static bool NamedWeapon(MinecraftDeathMessageContext.Source source)
    {
        return source.weapon != null && !source.weapon.IsEmpty && source.weapon.components != null &&
            source.weapon.components.ContainsKey("minecraft:custom_name");
    }

    private static string Weapon(MinecraftDeathMessageContext.Source source)
    {
        // The whole rendered item name is wrapped in the display-name brackets.
        return "[" + source.weapon.DisplayName + "]";
    }

    public string Message(string victim)
    {
        if (entries.Count == 0) return MinecraftDeathLanguage.Text("death.attack.generic", victim);
        Entry latest = entries[entries.Count - 1];
        var source = latest.source;
        // The fall branch runs only when the final hit was a fall or an ender pearl; otherwise the
        // generic key below applies.
        if (latest.damageType.id == "minecraft:fall" || latest.damageType.id == "minecraft:ender_pearl")
        {
            // Vanilla chooses the most significant contained fall, then attaches
            // the nearest assistance entry, rather than the most recent source.
            Entry qualifyingFall = null, fallLocationEntry = null;
            float mostSignificant = 0, locationDamage = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                bool significant = entry.damageType.Has("always_most_significant_fall");
                // Damage tagged always_most_significant_fall counts as an infinitely long fall, so
                // it outranks any measured distance.
                float fall = significant ? float.MaxValue : entry.fallDistance;
                if ((entry.damageType.Has("is_fall") || significant) && fall > 0 &&
                    (qualifyingFall == null || fall > mostSignificant))
                {
                    // The entry recorded is the one just before the fall, which is the hit that
                    // caused it, unless the fall is the first entry.
                    qualifyingFall = i > 0 ? entries[i - 1] : entry;
                    mostSignificant = fall;
                }
                // Separately, the entry with the largest damage among those that have a fall
                // location is kept as the fallback.
                if (entry.fallLocation != null && (fallLocationEntry == null || entry.damage > locationDamage))
                {
                    fallLocationEntry = entry;
                    locationDamage = entry.damage;
                }
            }
            // The fall is used when its distance is over 5; otherwise the location entry is used
            // when its damage is over 5. With a fall of 3 and a location hit of 6 damage, the
            // location entry is chosen.
            Entry fallEntry = mostSignificant > 5 && qualifyingFall != null ? qualifyingFall
                : locationDamage > 5 ? fallLocationEntry : null;
            if (fallEntry != null)
            {
                // When the chosen entry is itself a fall, the message is an accident keyed by its
                // location, for example death.fell.accident.generic when no location was recorded.
                if (fallEntry.damageType.Has("is_fall") || fallEntry.damageType.Has("always_most_significant_fall"))
                    return MinecraftDeathLanguage.Text("death.fell.accident." + (fallEntry.fallLocation ?? "generic"), victim);
                var fallSource = fallEntry.source;
                // When someone other than the final attacker caused the fall, they are credited as
                // assisting it.
                if (!string.IsNullOrEmpty(fallSource.attackerName) && fallSource.attackerName != source.attackerName)
                    return MinecraftDeathLanguage.Text(NamedWeapon(fallSource) ? "death.fell.assist.item" : "death.fell.assist", victim, fallSource.attackerName, NamedWeapon(fallSource) ? Weapon(fallSource) : "");
                if (!string.IsNullOrEmpty(source.attackerName))
                    return MinecraftDeathLanguage.Text(NamedWeapon(source) ? "death.fell.finish.item" : "death.fell.finish", victim, source.attackerName, NamedWeapon(source) ? Weapon(source) : "");
                return MinecraftDeathLanguage.Text("death.fell.killer", victim);
            }
        }
        string key = "death.attack." + latest.damageType.messageId;
        if (latest.damageType.id == "minecraft:bad_respawn_point")
            return MinecraftDeathLanguage.Text(key + ".message", victim, "[" + MinecraftDeathLanguage.Text(key + ".link") + "]");
        string attacker = source.attackerName ?? source.directEntityName;
        // With no attacker on the final hit, a recently remembered attacker is credited through
        // the ".player" variant of the key.
        if (attacker == null) return lastAttacker == null ? MinecraftDeathLanguage.Text(key, victim)
            : MinecraftDeathLanguage.Text(key + ".player", victim, lastAttacker);
        return NamedWeapon(source) ? MinecraftDeathLanguage.Text(key + ".item", victim, attacker, Weapon(source))
            : MinecraftDeathLanguage.Text(key, victim, attacker);
    }
}
