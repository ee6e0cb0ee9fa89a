/*
 * Defines item definitions and item stacks, and a registry that loads the item and enchantment
 * catalog from JSON on first use. Disabled ids and spawn eggs with no matching entity are dropped
 * at load and refused in RegisterCustom. During an IMGUI event in play mode, icon requests are
 * only recorded and queued. ProcessGuiIcons later prepares their assets within a count and time
 * budget and caches each result, null included, in guiIcons. Outside such events, icons load
 * synchronously through a fixed order of sources.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// The field initializers are defaults for definitions built in code, such as those passed to
/// RegisterCustom.
/// </summary>
[Serializable]
public sealed class MinecraftItemDefinition
{
	public string id;
	public string displayName;
	public string icon;
	public string remainder;
	public string damageResistantTag;
	public string modelId;
	public int maxStack = 64;
	public int maxDamage;
	public int nutrition;
	public int equipmentSlot = -1;
	public int schoolItemId;
	public int useDurationTicks = 32;
	public float armor;
	public float toughness;
	public float knockbackResistance;
	public float attackDamage = 1f;
	public float attackSpeed = 4f;
	public float swapAnimationScale = 1f;
	public float saturationModifier;
	public float disableBlockingSeconds;
	public float minAttackCharge;
	public int durabilityPerAttack;
	public bool edible;
	public bool alwaysEdible;
	public bool sword, axe, shield, elytra, bow, crossbow, trident, mace, spear;
	public bool sourceProperties, equippable, damageOnHurt;
	public float[] spearParameters;

	/// <summary>
	/// These aliases read the same fields under other names.
	/// </summary>
	public bool alwaysEat { get { return alwaysEdible; } }
	public string useRemainder { get { return remainder; } }
}

/// <summary>
/// A new stack has id air and count 0, so it counts as empty until it is given an id and count.
/// </summary>
[Serializable] public sealed class MinecraftItemStack
{
	public string id = "minecraft:air";
	public int count;
	public int damage;
	public Dictionary<string, int> enchantments = new Dictionary<string, int>();
	public Dictionary<string, string> components = new Dictionary<string, string>();
	public MinecraftItemStack() {}
	/// <summary>
	/// The id is normalized and a negative amount is stored as 0.
	/// </summary>
	public MinecraftItemStack(string itemId, int amount = 1)
	{ id = MinecraftItemRegistry.NormalizeId(itemId); count = Math.Max(0, amount); }
	public bool IsEmpty { get { return count <= 0 || string.IsNullOrEmpty(id) || id == "minecraft:air"; } }
	public MinecraftItemDefinition Definition { get { return MinecraftItemRegistry.Get(id); } }
	public int MaxStack
	{
		get
		{
			string value;
			// A component override wins and is clamped to 1–99, so "200" gives 99 and "0" gives 1.
			// A value that does not parse falls back to the definition, or to 64 for an unknown
			// id.
			if (components != null && components.TryGetValue("minecraft:max_stack_size", out value) &&
				int.TryParse(value, out int declared)) return Math.Max(1, Math.Min(99, declared));
			return Definition == null ? 64 : Definition.maxStack;
		}
	}
	public int MaxDamage
	{
		get
		{
			string value;
			// An override is raised to at least 1, so "-5" gives 1, and an unknown id without one
			// gives 0.
			if (components != null && components.TryGetValue("minecraft:max_damage", out value) &&
				int.TryParse(value, out int declared)) return Math.Max(1, declared);
			return Definition == null ? 0 : Definition.maxDamage;
		}
	}
	public bool Unbreakable { get { return components != null && components.ContainsKey("minecraft:unbreakable"); } }
	public int GetEnchantment(string key)
	{
		if (enchantments == null) return 0;
		int value;
		// The normalized key is tried first and then the raw key, so "sharpness" finds an entry
		// stored as either "minecraft:sharpness" or "sharpness".
		return enchantments.TryGetValue(MinecraftItemRegistry.NormalizeId(key), out value) ||
			enchantments.TryGetValue(key, out value) ? value : 0;
	}
	public MinecraftItemStack Clone()
	{
		// The maps are copied into new dictionaries, so editing the clone's enchantments or
		// components leaves the original alone. The constructor normalizes the id and clamps the
		// count again.
		return new MinecraftItemStack(id, count)
		{
			damage = damage,
			enchantments = enchantments == null ? new Dictionary<string, int>() : new Dictionary<string, int>(enchantments),
			components = components == null ? new Dictionary<string, string>() : new Dictionary<string, string>(components)
		};
	}
	public bool CanStackWith(MinecraftItemStack other)
	{
		// The cheap checks run first. Both stacks then go through NormalizeSchoolTile before their
		// maps are compared, so the comparison sees whatever that call leaves in them.
		if (other == null || IsEmpty || other.IsEmpty || id != other.id || damage != other.damage) return false;
		MinecraftBlockCatalog.NormalizeSchoolTile(this);
		MinecraftBlockCatalog.NormalizeSchoolTile(other);
		return Same(enchantments, other.enchantments) && Same(components, other.components);
	}
	/// <summary>
	/// Null and empty maps compare equal. Once the counts match, finding every key of a in b with
	/// an equal value is enough for equality both ways.
	/// </summary>
	private static bool Same<T>(Dictionary<string, T> a, Dictionary<string, T> b)
	{
		int left = a == null ? 0 : a.Count, right = b == null ? 0 : b.Count;
		if (left != right) return false;
		if (left == 0) return true;
		foreach (var pair in a)
		{
			T other;
			if (!b.TryGetValue(pair.Key, out other) || !EqualityComparer<T>.Default.Equals(pair.Value, other)) return false;
		}
		return true;
	}
	public string DisplayName
	{
		get
		{
			// custom_name takes precedence over item_name. The value is rendered as a text
			// component, and if that throws, the raw text is used with surrounding quotes trimmed,
			// so "\"Blade\"" shows as Blade.
			if (components != null &&
				(components.TryGetValue("minecraft:custom_name", out string custom) ||
				components.TryGetValue("minecraft:item_name", out custom)))
			{
				try { return MinecraftCommandDispatcher.TextComponent(custom); }
				catch (Exception) { return custom.Trim('"', '\''); }
			}
			// Without a name component, a creative variant name comes next, then the definition's
			// display name, and the bare id last.
			string variant = MinecraftCreativeCatalog.VariantName(this);
			if (variant != null) return variant;
			return Definition == null ? id : Definition.displayName;
		}
	}
}

public static class MinecraftItemRegistry
{
	/// <summary>The longest name, in characters, that an anvil gives an item.</summary>
	public const int MaxAnvilNameLength = 50;

	[Serializable] private sealed class EnchantmentName
	{
		public string id;
		public string displayName;
		public int maxLevel;
	}

	/// <summary>
	/// Catalog matches the JSON resource's layout: items, enchantment names and a table of level
	/// numerals indexed by level.
	/// </summary>
	[Serializable] private sealed class Catalog
	{
		public MinecraftItemDefinition[] items;
		public EnchantmentName[] enchantments;
		public string[] levels;
	}

	private static bool loaded;
	private static string[] levelNames;
	private static readonly Dictionary<string, MinecraftItemDefinition> items = new Dictionary<string, MinecraftItemDefinition>(StringComparer.Ordinal);
	/// <summary>
	/// Flat icons are cached per definition id, and a failed load is kept as null.
	/// </summary>
	private static readonly Dictionary<string, Texture> icons = new Dictionary<string, Texture>();
	/// <summary>
	/// GUI icons are cached per MinecraftBlockItemVisuals.Key. A stored null marks a request that
	/// was processed and produced no icon.
	/// </summary>
	private static readonly Dictionary<string, Texture> guiIcons = new Dictionary<string, Texture>();
	/// <summary>
	/// frame is the last frame the icon was shown, warmUntil is the last frame a prewarm keeps it
	/// pending, and pixels is the largest resolution asked for. The two queued flags keep a key
	/// from entering a queue twice.
	/// </summary>
	private sealed class GuiRequest
	{
		public MinecraftItemStack stack;
		public int frame, warmUntil, pixels;
		public bool visibleQueued, warmQueued, geometry;
	}
	private static readonly Dictionary<string, GuiRequest> guiPending = new Dictionary<string, GuiRequest>();
	private static readonly Queue<string> guiQueue = new Queue<string>();
	private static readonly Queue<string> guiWarmQueue = new Queue<string>();
	public static int PendingGuiIcons { get { return guiPending.Count; } }
	/// <summary>
	/// SubsystemRegistration runs at the start of each play session, so the GUI caches and queues
	/// start empty even without a domain reload. The item and flat-icon tables are not cleared
	/// here.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetGuiSession()
	{
		guiIcons.Clear();
		guiPending.Clear();
		guiQueue.Clear();
		guiWarmQueue.Clear();
		LastGuiIconPumpCount = GuiIconsLoaded = 0;
		LastGuiIconPumpMilliseconds = 0d;
	}
	public static int GuiIconsLoaded { get; private set; }
	public static double LastGuiIconPumpMilliseconds { get; private set; }
	public static int LastGuiIconPumpCount { get; private set; }
	/// <summary>
	/// Revision is raised on each RegisterCustom call.
	/// </summary>
	public static int Revision { get; private set; }
	/// <summary>
	/// SourceCount counts catalog entries before disabled items and spawn eggs are dropped.
	/// </summary>
	public static int SourceCount { get; private set; }
	/// <summary>
	/// The cached value records whether the egg's entity exists.
	/// </summary>
	private static readonly Dictionary<string, bool> unsupportedEggs = new Dictionary<string, bool>();
	private static readonly Dictionary<string, EnchantmentName> enchantmentNames = new Dictionary<string, EnchantmentName>();

	public static IEnumerable<MinecraftItemDefinition> All { get { EnsureLoaded(); return items.Values; } }
	public static int Count { get { EnsureLoaded(); return items.Count; } }
	public static string NormalizeId(string id)
	{ return string.IsNullOrWhiteSpace(id) ? "minecraft:air" : (id.Contains(":") ? id : "minecraft:" + id); }

	public static bool IsUnsupportedSpawnEgg(string id)
	{
		id = NormalizeId(id);
		// Only minecraft ids ending in _spawn_egg are checked. The entity id is the id minus that
		// suffix, so "minecraft:pig_spawn_egg" looks up "minecraft:pig", and the answer is cached
		// per egg.
		if (!id.EndsWith("_spawn_egg", StringComparison.Ordinal) || !id.StartsWith("minecraft:", StringComparison.Ordinal)) return false;
		bool hasEntity;
		if (!unsupportedEggs.TryGetValue(id, out hasEntity))
		{
			hasEntity = MinecraftEntityWorld.GetDefinition(id.Substring(0, id.Length - "_spawn_egg".Length)) != null;
			unsupportedEggs[id] = hasEntity;
		}
		return !hasEntity;
	}

	public static bool IsDisabledItem(string id)
	{
		id = NormalizeId(id);
		return id == "minecraft:respawn_anchor" || id == "minecraft:map" ||
			id == "minecraft:filled_map" || id == "minecraft:daylight_detector";
	}

	public static MinecraftItemDefinition Get(string id)
	{ MinecraftItemDefinition value; return TryGet(id, out value) ? value : null; }
	public static bool TryGet(string id, out MinecraftItemDefinition definition)
	{ EnsureLoaded(); return items.TryGetValue(NormalizeId(id), out definition); }
	public static void RegisterCustom(MinecraftItemDefinition definition, Texture icon = null)
	{
		if (definition == null || string.IsNullOrWhiteSpace(definition.id)) throw new ArgumentException("Custom item requires an id.");
		if (IsDisabledItem(definition.id)) throw new ArgumentException("This item has been removed from the school.");
		if (IsUnsupportedSpawnEgg(definition.id)) throw new ArgumentException("This spawn egg's entity is not implemented in the school.");
		// The catalog is loaded before the insert, so a later first load cannot overwrite a custom
		// entry that has the same id. The passed definition's id is normalized in place, and any
		// existing entry is replaced.
		EnsureLoaded(); definition.id = NormalizeId(definition.id); items[definition.id] = definition;
		// A supplied icon replaces the cached one, and without one the flat and GUI cache entries
		// for the id are dropped, so the next request looks the icon up again.
		if (icon != null) icons[definition.id] = icon; else icons.Remove(definition.id); guiIcons.Remove(definition.id); ++Revision;
	}
	private static void EnsureLoaded()
	{
		// The flag is set first, so a missing asset is reported once and never looked for again.
		if (loaded) return; loaded = true;
		var asset = Resources.Load<TextAsset>("MinecraftData/items26_3");
		if (asset == null) { UnityEngine.Debug.LogError("Minecraft 26.3 item catalog is missing."); return; }
		var catalog = JsonUtility.FromJson<Catalog>(asset.text);
		SourceCount = catalog.items.Length;
		foreach (var item in catalog.items)
			if (!IsDisabledItem(item.id) && !IsUnsupportedSpawnEgg(item.id)) items[item.id] = item;
		if (catalog.enchantments != null)
		{
			foreach (var item in catalog.enchantments) enchantmentNames[item.id] = item;
		}
		levelNames = catalog.levels;
	}

	public static Texture Icon(string id)
	{
		// During a GUI event in play mode, this returns whatever the queued pipeline has so far,
		// which may be null until ProcessGuiIcons has run.
		if (Application.isPlaying && Event.current != null) return RequestGuiIcon(new MinecraftItemStack(id));
		return LoadIcon(id);
	}
	private static Texture LoadIcon(string id)
	{
		var definition = Get(id);
		if (definition == null) return null;
		// The order is tinted icon, block-item visual, school texture by number, then the item
		// texture from Resources.
		var tinted = MinecraftItemTintTextures.Icon(new MinecraftItemStack(definition.id), 0);
		if (tinted != null) return tinted;
		var blockIcon = MinecraftBlockItemVisuals.Icon(new MinecraftItemStack(definition.id), 0);
		if (blockIcon != null) return blockIcon;
		if (definition.schoolItemId > 0)
		{
			var integration = MinecraftIntegrationManager.Instance;
			var controller = integration != null ? integration.GameController : null;
			return controller != null && definition.schoolItemId < controller.itemTextures.Length
				? controller.itemTextures[definition.schoolItemId] : null;
		}
		Texture texture;
		if (!icons.TryGetValue(definition.id, out texture))
		{
			// A definition without an icon, or a failed load, is cached as null.
			texture = string.IsNullOrEmpty(definition.icon) ? null : Resources.Load<Texture2D>("MinecraftItems/" + definition.icon);
			if (texture != null) texture.filterMode = FilterMode.Point;
			icons[definition.id] = texture;
		}
		return texture;
	}

	public static string FromSchoolItem(int item)
	{
		string[] names = {"minecraft:air", "school:energy_bar", "school:yellow_door_lock", "school:key", "school:bsoda", "school:quarter", "school:tape", "school:alarm_clock", "school:wd_no_squee", "school:safety_scissors", "school:big_boots", "school:teleporter"};
		// The school item number indexes this table, and any number outside it gives air.
		return item < 0 || item >= names.Length ? "minecraft:air" : names[item];
	}

	public static string EnchantmentLabel(string id, int level)
	{
		EnsureLoaded();
		EnchantmentName name;
		// An unknown enchantment gives "id level". An enchantment with maximum level 1 at level 1
		// shows no numeral. Otherwise the catalog's numeral for that level is used, or
		// "enchantment.level.N" when the level is outside the table.
		if (!enchantmentNames.TryGetValue(NormalizeId(id), out name)) return id + " " + level;
		if (name.maxLevel == 1 && level == 1) return name.displayName;
		return name.displayName + " " + (levelNames != null && level >= 0 && level < levelNames.Length ? levelNames[level] : "enchantment.level." + level);
	}

	public static Texture Icon(MinecraftItemStack stack)
	{
		if (stack == null || stack.IsEmpty) return null;
		if (Application.isPlaying && Event.current != null) return RequestGuiIcon(stack);
		// The synchronous path follows the same order as LoadIcon, but it passes the stack itself
		// so its components reach the tint and block visuals.
		return MinecraftItemTintTextures.Icon(stack, 0) ??
			MinecraftBlockItemVisuals.Icon(stack, 0) ?? LoadIcon(stack.id);
	}
	/// <summary>
	/// World sprites skip the tint and block renderers. A cached RenderTexture is not reused, and a
	/// freshly loaded item texture is cached only when it exists.
	/// </summary>
	public static Texture WorldSprite(MinecraftItemStack stack)
	{
		if (stack == null || stack.IsEmpty) return null;
		var definition = stack.Definition; if (definition == null) return null;
		if (definition.schoolItemId > 0)
		{
			var controller = MinecraftIntegrationManager.Instance?.GameController;
			return controller != null && definition.schoolItemId < controller.itemTextures.Length
				? controller.itemTextures[definition.schoolItemId] : null;
		}
		Texture texture;
		if (icons.TryGetValue(definition.id, out texture) && texture != null && !(texture is RenderTexture)) return texture;
		if (string.IsNullOrEmpty(definition.icon)) return null;
		texture = Resources.Load<Texture2D>("MinecraftItems/" + definition.icon);
		if (texture != null) { texture.filterMode = FilterMode.Point; icons[definition.id] = texture; }
		return texture;
	}
	public static Texture RequestGuiIcon(MinecraftItemStack stack) { return RequestIcon(stack, true); }
	public static void PrewarmGuiIcon(MinecraftItemStack stack) { RequestIcon(stack, false); }
	private static Texture RequestIcon(MinecraftItemStack stack, bool visible)
	{
		if (stack == null || stack.IsEmpty) return null;
		string key = MinecraftBlockItemVisuals.Key(stack);
		Texture icon = null;
		int pixels = MinecraftGuiIconRenderer.Resolution;
		if (guiIcons.TryGetValue(key, out icon))
		{
			// A stored null is a processed miss and returns at once. A stored object that compares
			// equal to null but is not a null reference has been destroyed, so it is removed and
			// requested again.
			if (ReferenceEquals(icon, null)) return null; // A verified miss should not repeat each repaint.
			if (icon != null)
			{
				if (visible) { MinecraftGuiIconRenderer.Touch("block|" + key); MinecraftGuiIconRenderer.Touch("shield|" + MinecraftItemTintTextures.AppearanceKey(stack)); }
				var runtime = icon as RenderTexture;
				// A RenderTexture is reused only if it is still created and at least the current
				// resolution. Otherwise a new request is queued and the old texture is returned
				// meanwhile.
				if (runtime == null || runtime.IsCreated() && runtime.width >= pixels) return icon;
			}
			else guiIcons.Remove(key);
		}
		GuiRequest request;
		if (!guiPending.TryGetValue(key, out request))
			guiPending[key] = request = new GuiRequest{stack = stack.Clone(), frame = -1000, pixels = pixels};
		request.pixels = Math.Max(request.pixels, pixels);
		if (visible)
		{
			request.frame = Time.frameCount;
			if (!request.visibleQueued) { request.visibleQueued = true; guiQueue.Enqueue(key); }
		}
		else
		{
			// A prewarm keeps the request alive for 180 frames, and it is not added to the warm
			// queue if it already waits in the visible queue.
			request.warmUntil = Time.frameCount + 180;
			if (!request.visibleQueued && !request.warmQueued) { request.warmQueued = true; guiWarmQueue.Enqueue(key); }
		}
		return icon;
	}
	public static void ProcessGuiIcons(int maximum = 8, double budgetMilliseconds = 2.0)
	{
		var timer = Stopwatch.StartNew(); LastGuiIconPumpCount = 0;
		MinecraftBlockModels.PrepareCatalog();
		// The budgets are fixed from the queue sizes at the start, at most 128 visible and 32 warm
		// keys, so keys requeued in this call wait until the next one. Visible keys go first.
		int visibleBudget = Math.Min(guiQueue.Count, 128), warmBudget = Math.Min(guiWarmQueue.Count, 32);
		while (LastGuiIconPumpCount < maximum && timer.Elapsed.TotalMilliseconds < budgetMilliseconds &&
			(visibleBudget > 0 || warmBudget > 0))
		{
			bool visible = visibleBudget > 0;
			if (visible) --visibleBudget; else --warmBudget;
			string key = (visible ? guiQueue : guiWarmQueue).Dequeue();
			GuiRequest request;
			if (!guiPending.TryGetValue(key, out request)) continue;
			if (visible) request.visibleQueued = false; else request.warmQueued = false;
			// A request counts as visible if it was asked for within the last two frames. One that
			// is neither visible nor inside its warm window is dropped.
			bool visibleNow = Time.frameCount - request.frame <= 2;
			if (!visibleNow && Time.frameCount > request.warmUntil) { guiPending.Remove(key); continue; }
			// A warm entry whose key also waits in the visible queue is skipped, and the visible
			// pass handles it.
			if (!visible && request.visibleQueued) continue;
			if (!PrepareGuiIcon(request))
			{
				// While its assets are not ready, the key goes back on the visible or warm queue
				// according to its current visibility.
				if (visibleNow) { if (!request.visibleQueued) { request.visibleQueued = true; guiQueue.Enqueue(key); } }
				else if (!request.warmQueued) { request.warmQueued = true; guiWarmQueue.Enqueue(key); }
				continue;
			}
			guiPending.Remove(key);
			Texture icon = MinecraftItemTintTextures.HasIcon(request.stack)
				? MinecraftItemTintTextures.Icon(request.stack, request.pixels)
				: request.geometry ? MinecraftBlockItemVisuals.Icon(request.stack, request.pixels)
					: LoadedFlatIcon(request.stack.Definition);
			// The result is cached even when null, and RequestIcon then treats that null as a
			// miss.
			guiIcons[key] = icon;
			++LastGuiIconPumpCount; ++GuiIconsLoaded;
		}
		LastGuiIconPumpMilliseconds = timer.Elapsed.TotalMilliseconds;
	}
	/// <summary>
	/// Only reads the flat-icon cache that PrepareGuiIcon or LoadIcon filled, and never loads.
	/// </summary>
	private static Texture LoadedFlatIcon(MinecraftItemDefinition definition)
	{
		if (definition == null) return null;
		if (definition.schoolItemId > 0)
		{
			var controller = MinecraftIntegrationManager.Instance?.GameController;
			return controller != null && definition.schoolItemId < controller.itemTextures.Length
				? controller.itemTextures[definition.schoolItemId] : null;
		}
		Texture icon;
		return icons.TryGetValue(definition.id, out icon) ? icon : null;
	}
	/// <summary>
	/// Returns false only while an asset is still loading, and true when the icon can be built. An
	/// unknown definition returns true and so ends as a cached null. Block items prepare their
	/// model first and stop there if it renders as geometry. Flat textures are prepared through
	/// MinecraftGuiAssets and then cached with point filtering.
	/// </summary>
	private static bool PrepareGuiIcon(GuiRequest request)
	{
		var stack = request.stack; var definition = stack.Definition; if (definition == null) return true;
		if (MinecraftItemTintTextures.HasIcon(stack)) return MinecraftItemTintTextures.PrepareIcon(stack);
		if (MinecraftBlockCatalog.Get(stack.id) != null)
		{
			var state = MinecraftBlockItemVisuals.State(stack);
			if (!MinecraftBlockModels.PrepareItemIcon(stack.id, state)) return false;
			request.geometry = MinecraftBlockModels.ItemUsesGeometry(stack.id);
			if (request.geometry) return true;
		}
		if (definition.schoolItemId > 0 || string.IsNullOrEmpty(definition.icon) || icons.ContainsKey(definition.id)) return true;
		string path = "MinecraftItems/" + definition.icon;
		if (!MinecraftGuiAssets.Prepare<Texture2D>(path)) return false;
		icons[definition.id] = MinecraftGuiAssets.Load<Texture2D>(path);
		if (icons[definition.id] != null) icons[definition.id].filterMode = FilterMode.Point;
		return true;
	}
}
