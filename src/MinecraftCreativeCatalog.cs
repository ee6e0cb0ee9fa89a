using UnityEngine;

/// <summary>
/// Static catalogue of the Creative screen: tabs ("categories"), the items each holds, and
/// the rarity labels the screen colours. A data source, nothing more; the screen draws what
/// is here.
///
/// The catalogue is a fixed list loaded from resources. Items that are not in the item
/// registry are skipped. Non-"search" tabs show only their own items, and the search tab
/// reads the whole catalogue at once; the search and functional-blocks tabs also get the
/// registry's school items appended. Item keys cover their full component state (two
/// potions of different contents are different picks).
/// </summary>
public static class MinecraftCreativeCatalog
{
    static readonly System.Collections.Generic.Dictionary<string,string> rarities =
        new System.Collections.Generic.Dictionary<string,string>();
    static readonly System.Collections.Generic.Dictionary<string,string> potionNames =
        new System.Collections.Generic.Dictionary<string,string>();

    [System.Serializable]
    class Rarity { public string id; public string value; }

    [System.Serializable]
    class File { public Tab[] tabs; public Rarity[] rarities; }

    static File data;
    static Tab[] regularTabs;

    // Only the operator tab is gated behind player commands.
    public static Tab[] Tabs { get { Load(); return
        MinecraftSessionOptions.CanUsePlayerCommands ? data.tabs : regularTabs; } }

    /// <summary>
    /// Loads once; later calls return at once. Only the data reference is checked, so a failure
    /// partway through building the lookups is not retried.
    /// </summary>
    static void Load()
    {
        if (data != null) return;
        data = JsonUtility.FromJson<File>(Resources.Load<TextAsset>("MinecraftUI/creative/catalog").text);
        // Copy of the tabs without the operator tab, handed out by Tabs when player commands are
        // off.
        regularTabs = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(data.tabs, t => t.id != "op_blocks"));
        foreach (var r in data.rarities) rarities[r.id] = r.value;
        foreach (Tab tab in data.tabs) foreach (Entry e in tab.items) {
            // Precomputed with the catalogue label, so a labelled entry is searchable by that
            // label rather than the registry display name.
            searchTexts[e.Stack] = SearchText(e.Stack, e.label);
            string c, p;
            // Only labelled potion entries are indexed, under "item id:potion id", the key
            // VariantName rebuilds from a stack.
            if (!string.IsNullOrEmpty(e.label) &&
                e.Stack.components.TryGetValue("minecraft:potion_contents", out c) &&
                MinecraftItemUse.PotionContents(c).TryGetValue("potion", out p))
                potionNames[e.id + ":" + MinecraftCommandDispatcher.SnbtString(p)] = e.label;
        }
    }

    // The catalogue label of a potion pick ("Potion of Swiftness"); null for anything else.
    public static string VariantName(MinecraftItemStack stack)
    {
        string c;
        // Stacks without potion contents return before Load, so most items never touch the
        // catalogue.
        if (stack.components == null || !stack.components.TryGetValue("minecraft:potion_contents", out c)) return null;
        Load();
        try
        {
            string p;
            string effect;
            // The potion id is normalized here but not when the index is built, so only entries
            // written in normalized form in the catalogue can match.
            return MinecraftItemUse.PotionContents(c).TryGetValue("potion", out p)
                && potionNames.TryGetValue(stack.id + ":" + MinecraftItemRegistry.NormalizeId(
                    MinecraftCommandDispatcher.SnbtString(p)), out effect) ? effect : null;
        }
        catch (MinecraftCommandException) { return null; }
    }

    public static Color RarityColor(MinecraftItemStack stack)
    {
        Load();
        // Catalogue rarity by item id, defaulting to "common"; a rarity component on the stack
        // overrides it, with surrounding quotes stripped.
        string rarity = rarities.TryGetValue(stack.id, out var registryRarity) ? registryRarity : "common";
        string stackRarity;
        if (stack.components != null && stack.components.TryGetValue("minecraft:rarity", out stackRarity))
            rarity = stackRarity.Trim('"', '\'');
        // Enchanting bumps one step: common and uncommon become rare, rare becomes epic, epic and
        // unknown values stay.
        if (stack.enchantments != null && stack.enchantments.Count > 0)
            rarity = rarity == "common" || rarity == "uncommon" ? "rare" : rarity == "rare" ? "epic" : rarity;
        // Unknown rarity names fall through to white.
        return rarity == "uncommon" ? new Color(1f, 1f, 1f / 3f)
            : rarity == "rare" ? new Color(1f / 3f, 1f, 1f)
            : rarity == "epic" ? new Color(1f, 1f / 3f, 1f) : Color.white;
    }

    static readonly System.Collections.Generic.Dictionary<string,System.Collections.Generic.List<MinecraftItemStack>> categories =
        new System.Collections.Generic.Dictionary<string,System.Collections.Generic.List<MinecraftItemStack>>();
    static readonly System.Collections.Generic.Dictionary<MinecraftItemStack,string> searchTexts =
        new System.Collections.Generic.Dictionary<MinecraftItemStack,string>();
    /// <summary>
    /// Starts at -1 so the first Items call always clears and rebuilds the cache.
    /// </summary>
    static int revision = -1;
    // The operator tab is gated in Tabs, but a category it feeds could already be cached;
    // a permission change has to drop that cache too.
    static bool cachedOperators, categoryPermissionKnown;

    /// <summary>
    /// Components and enchantments are sorted ordinally so the same stack always gives the same key
    /// whatever the dictionary order. Example: id "minecraft:potion", damage 0 and one component
    /// give "minecraft:potion:0;minecraft:potion_contents=...".
    /// </summary>
    public static string StackKey(MinecraftItemStack stack)
    {
        string key = stack.id + ":" + stack.damage;
        if (stack.components != null) foreach (var pair in System.Linq.Enumerable.OrderBy(stack.components, p => p.Key, System.StringComparer.Ordinal))
            key += ";" + pair.Key + "=" + pair.Value;
        if (stack.enchantments != null) foreach (var pair in System.Linq.Enumerable.OrderBy(stack.enchantments, p => p.Key, System.StringComparer.Ordinal))
            key += ";e:" + pair.Key + "=" + pair.Value;
        return key;
    }

    public static System.Collections.Generic.List<MinecraftItemStack> Items(string tabId, string search = "")
    {
        Load();
        bool operators = MinecraftSessionOptions.CanUsePlayerCommands;
        // A registry revision change or a permission flip drops every cached tab, since either can
        // change what a tab lists.
        if (revision != MinecraftItemRegistry.Revision || !categoryPermissionKnown
            || operators != cachedOperators) { categories.Clear(); revision = MinecraftItemRegistry.Revision; cachedOperators = operators; categoryPermissionKnown = true; }
        if (!categories.TryGetValue(tabId, out var selected))
        {
            selected = new System.Collections.Generic.List<MinecraftItemStack>();
            var seen = new System.Collections.Generic.HashSet<string>();
            foreach (Tab tab in data.tabs)
            {
                // Checked again here because the search tab walks all tabs, not just the Tabs
                // list.
                if (tab.id == "op_blocks" && !operators) continue;
                if (tabId != "search" && tab.id != tabId) continue;
                foreach (Entry entry in tab.items)
                {
                    // Search hides "parent" entries and other tabs hide "search" entries; entries
                    // whose id is missing from the registry are skipped.
                    if (entry.visibility == (tabId == "search" ? "parent" : "search")
                        || MinecraftItemRegistry.Get(entry.id) == null) continue;
                    MinecraftItemStack stack = entry.Stack;
                    // The same pick in several tabs appears once, first occurrence wins.
                    if (seen.Add(entry.Key)) selected.Add(stack);
                }
            }
            // Registry items with ids starting with "school:" are appended in ordinal id order,
            // without the duplicate check.
            if (tabId == "search" || tabId == "functional_blocks")
                foreach (MinecraftItemDefinition definition in System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Where(MinecraftItemRegistry.All, x => x.id.StartsWith("school:", System.StringComparison.Ordinal)), x => x.id, System.StringComparer.Ordinal))
                    selected.Add(new MinecraftItemStack(definition.id));
            // The unfiltered list is cached; search terms filter a fresh list each call, and an
            // empty term returns the cached list itself, so callers must not modify it.
            categories[tabId] = selected;
        }
        if (string.IsNullOrEmpty(search)) return selected;
        string term = search.Trim().ToLowerInvariant();
        // A "#" term matches items in any tag whose id contains the rest, case-insensitively; "#"
        // alone matches every tag.
        if (term.StartsWith("#"))
        {
            var matching = new System.Collections.Generic.HashSet<string>(System.Linq.Enumerable.SelectMany(
                System.Linq.Enumerable.Where(MinecraftCommandRegistry.ItemTags, t => t.id.IndexOf(term.Substring(1), System.StringComparison.OrdinalIgnoreCase) >= 0), t => t.values));
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(selected, x => matching.Contains(x.id)));
        }
        // Every space-separated token must appear somewhere in id, name or component values.
        string[] tokens = term.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(selected, x =>
            System.Linq.Enumerable.All(tokens, t => CachedSearchText(x).IndexOf(t, System.StringComparison.OrdinalIgnoreCase) >= 0)));
    }

    static string SearchText(MinecraftItemStack item, string label = null) =>
        item.id + "\n" + (label ?? item.Definition?.displayName ?? item.id) + "\n" + string.Join("\n", item.components.Values);

    static string CachedSearchText(MinecraftItemStack item)
    {
        // Appended stacks not built from an entry get their text on first search and are kept.
        if (!searchTexts.TryGetValue(item, out string text)) searchTexts[item] = text = SearchText(item);
        return text;
    }

    [System.Serializable]
    public sealed class Component
    {
        public string key;
        public string value;
    }

    [System.Serializable]
    public sealed class Entry
    {
        public string id;
        public string label;
        public string visibility;      // "search" or "parent": shown only in the search tab, or only in its own tab
        public MinecraftCreativeCatalog.Component[] components; // explicit pick pieces the generic item cannot carry
        [System.NonSerialized] MinecraftItemStack cached;
        [System.NonSerialized] string key;
        /// <summary>Index-free identity, cached with the stack so building a page does not rebuild every key.</summary>
        public string Key { get { return key ?? (key = MinecraftCreativeCatalog.StackKey(Stack)); } }

        public MinecraftItemStack Stack
        {
            get
            {
                // Built once; later reads return the same instance, so changes to it are seen by
                // every tab and key.
                if (cached != null) return cached;
                cached = new MinecraftItemStack(id);
                foreach (var component in components ?? new MinecraftCreativeCatalog.Component[0])
                    cached.components[component.key] = component.value;
                return cached;
            }
        }
    }

    [System.Serializable]
    public sealed class Tab
    {
        public string id;
        public string title;
        public string icon;
        public int row;
        public int column;
        public bool alignedRight;
        public MinecraftCreativeCatalog.Entry[] items;

        [System.NonSerialized] MinecraftItemStack iconStack;
        /// <summary>Cached icon stack of the tab.</summary>
        public MinecraftItemStack IconStack { get { return iconStack ?? (iconStack = new MinecraftItemStack(icon)); } }
    }
}
