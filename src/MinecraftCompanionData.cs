/*
 * Reads a companion catalog of variants, sounds and foods from a JSON resource and answers lookups
 * by family. It also maps dye item names to their index in Dyes and combines two indices into one
 * collar value.
 */
using System;
using System.Linq;
using UnityEngine;

public static class MinecraftCompanionData
{
    static Catalog catalog;
    static Catalog Data
    {
        get
        {
            // The catalog is loaded once and cached. A missing asset gives empty arrays, so
            // lookups return empty results or null, although Validate then throws.
            if (catalog == null)
            {
                TextAsset asset = Resources.Load<TextAsset>("MinecraftEntities/companions26_3");
                catalog = asset == null ? new Catalog { variants = new Variant[0], sounds = new Voice[0], foods = new Food[0] } : JsonUtility.FromJson<Catalog>(asset.text);
            }
            return catalog;
        }
    }

    public static string[] Variants(string family) { return Data.variants.Where(v => v.family == family).Select(v => v.id).ToArray(); }
    public static string[] Voices(string family) { return Data.sounds.Where(v => v.family == family).Select(v => v.id).Distinct().ToArray(); }
    public static string Validate(string family, string id, bool sound = false)
    {
        // Every "minecraft:" occurrence is removed, and the stripped id is what gets returned.
        id = (id ?? "").Replace("minecraft:", "");
        if (!(sound ? Voices(family) : Variants(family)).Contains(id))
            throw new MinecraftCommandException("Unknown " + family + (sound ? " sound" : "") + " variant '" + id + "'", -1);
        return id;
    }

    public static bool IsFood(string entity, string item)
    {
        // Families are stored without prefix, so entity must carry "minecraft:" to match, while
        // item is compared as given.
        Food foods = Data.foods.FirstOrDefault(f => "minecraft:" + f.family == entity);
        return foods != null && foods.items.Contains(item);
    }

    public static string Sound(string family, string variant, bool baby, string action)
    {
        // Returns the first entry matching all four fields, or null when none does.
        Voice voice = Data.sounds.FirstOrDefault(v => v.family == family && v.id == variant && v.baby == baby && v.action == action);
        return voice == null ? null : voice.@event;
    }

    public static readonly string[] Dyes = { "white", "orange", "magenta", "light_blue", "yellow", "lime", "pink", "gray", "light_gray", "cyan", "purple", "blue", "brown", "green", "red", "black" };

    public static int Dye(string item)
    {
        // "minecraft:red_dye" becomes "red" and yields its index 14; unknown names give -1.
        return Array.IndexOf(Dyes, (item ?? "").Replace("minecraft:", "").Replace("_dye", ""));
    }

    public static int MixedCollar(int a, int b)
    {
        if (a == b)
            return a;
        int low = Math.Min(a, b), high = Math.Max(a, b);
        // Lookup is order-independent: (11,0) becomes "0,11" and returns 3. Unlisted pairs return
        // a or b at random.
        switch (low + "," + high)
        {
            case "0,11": return 3;
            case "0,13": return 5;
            case "0,14": return 6;
            case "0,15": return 7;
            case "0,7": case "0,8": return 8;
            case "4,14": return 1;
            case "6,10": case "3,14": return 2;
            case "11,13": return 9;
            case "11,14": return 10;
            default: return UnityEngine.Random.value < 0.5f ? a : b;
        }
    }

    [Serializable] public sealed class Variant { public string family; public string id; }
    [Serializable] public sealed class Voice { public string family; public string id; public string action; public string @event; public bool baby; }
    [Serializable] public sealed class Food { public string family; public string[] items; }
    [Serializable] sealed class Catalog { public Variant[] variants; public Voice[] sounds; public Food[] foods; }
}
