/*
 * Turns a command's entity argument, either a plain name or UUID or an @-selector with bracketed
 * options, into a list of targets. Each target wraps the player, an NPC or a command entity, and
 * its properties check those references in that order. Select gathers living candidates through
 * All and reads the options in two passes. The first pass fixes limit, sort and origin. The second
 * stacks lazy LINQ filters onto one query, which a volume filter, sorting and Take then finish.
 * Number and Range parse option values with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Target built around one reference. When more than one is set, player wins over npc, and npc wins
/// over entity.
/// </summary>
public sealed class MinecraftCommandTarget
{
    public MinecraftIntegrationManager player;
    public MinecraftNpcHealth npc;
    public MinecraftCommandEntity entity;

    public bool IsPlayer => player != null;
    public bool IsLiving => IsPlayer || npc != null;

    /// <summary>
    /// Falls through to entity, so at least one of the three references must be non-null or this
    /// throws NullReferenceException.
    /// </summary>
    public Transform Transform => IsPlayer ? player.transform : npc != null ? npc.transform : entity.transform;

    /// <summary>
    /// The player's name comes from the chat system, or "Player" when no chat system instance
    /// exists.
    /// </summary>
    public string Name => IsPlayer
        ? (MinecraftChatSystem.Instance != null ? MinecraftChatSystem.Instance.playerName : "Player")
        : npc != null ? npc.DisplayName
        : entity.DisplayName;

    public string TypeId => IsPlayer
        ? "minecraft:player"
        : npc != null ? npc.TypeId
        : entity.EntityId;

    public string EntityId => IsPlayer
        ? "minecraft:player"
        : npc != null ? npc.EntityId : entity.EntityId;

    public Vector3 FeetPosition => IsPlayer
        ? Transform.position
        : npc != null ? npc.FeetPosition
        : entity.FeetPosition;

    public MinecraftEntityCommandTags Tags
    {
        get
        {
            // Reading Tags attaches an empty tag component on first use, so selector filters on
            // tag or team add that component to every target they test.
            MinecraftEntityCommandTags tags = Transform.GetComponent<MinecraftEntityCommandTags>();
            return tags != null ? tags : Transform.gameObject.AddComponent<MinecraftEntityCommandTags>();
        }
    }

    /// <summary>
    /// Converts world units to block coordinates. FeetPosition (6,0,3) with scale 2 gives
    /// (3,0,1.5).
    /// </summary>
    public Vector3 Position(float scale) { return FeetPosition / scale; }

    /// <summary>
    /// Candidate order is player, then NPCs, then entities, and the "arbitrary" sort keeps it. The
    /// manager needs a MinecraftPlayerStats component, and a dead player is left out.
    /// </summary>
    public static List<MinecraftCommandTarget> All(MinecraftIntegrationManager manager)
    {
        List<MinecraftCommandTarget> targets = new List<MinecraftCommandTarget>();
        if (manager != null && !manager.GetComponent<MinecraftPlayerStats>().IsDead)
            targets.Add(new MinecraftCommandTarget { player = manager });
        foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All)
            if (npc != null && npc.IsAvailable && !npc.IsDead)
                targets.Add(new MinecraftCommandTarget { npc = npc });
        foreach (MinecraftCommandEntity entity in MinecraftCommandEntity.All)
            if (entity != null && entity.IsAvailable)
                targets.Add(new MinecraftCommandTarget { entity = entity });
        return targets;
    }

    public static List<MinecraftCommandTarget> Select(MinecraftIntegrationManager manager, MinecraftCommandToken token,
        bool playersOnly = false, bool single = false, MinecraftCommandSource source = null, bool allowEmpty = false)
    {
        string selector = token.text;
        List<MinecraftCommandTarget> all = All(manager);
        // Unlike All, this dereferences manager directly, so Select requires a non-null manager.
        float scale = manager.minecraftController.unitsPerBlock;
        // A name argument matches display name, entity id or tag UUID and skips the permission
        // check below.
        if (!selector.StartsWith("@"))
        {
            string name = MinecraftCommandReader.Unquote(selector);
            List<MinecraftCommandTarget> named = all.Where(t => (!playersOnly || t.IsPlayer) && (t.Name == name || t.EntityId == name || t.Tags.Uuid == name)).ToList();
            if (named.Count == 0 && !allowEmpty)
                throw new MinecraftCommandException(MinecraftCommandLanguage.Text(playersOnly ? "argument.entity.notfound.player" : "argument.entity.notfound.entity"), token.start);
            return named;
        }
        // Selectors need permission level 2 only when a source is supplied. A null source is not
        // checked.
        if (source != null && source.PermissionLevel < 2)
            throw new MinecraftCommandException("Selector not allowed", token.start);
        if (selector.Length < 2)
            throw new MinecraftCommandException(MinecraftCommandLanguage.Text("argument.entity.selector.missing"), token.start + 1);
        char type = selector[1];
        // The character after '@' must be one of s, p, r, a, e or n.
        if ("spraen".IndexOf(type) < 0)
            throw new MinecraftCommandException(MinecraftCommandLanguage.Text("argument.entity.selector.unknown", "@" + type), token.start);

        List<KeyValuePair<string, string>> options = new List<KeyValuePair<string, string>>();
        if (selector.Length > 2)
        {
            if (selector[2] != '[' || selector[selector.Length - 1] != ']')
                throw new MinecraftCommandException("Expected end of options", token.start + 2);
            // Substring strips the "@x[" prefix and the closing "]": "@e[limit=2]" (length 11)
            // yields Substring(3,7) = "limit=2". Empty pieces, such as from a trailing comma, are
            // ignored.
            foreach (string option in MinecraftCommandReader.SplitTopLevel(selector.Substring(3, selector.Length - 4), ','))
            {
                if (option.Length == 0)
                    continue;
                int split = option.IndexOf('=');
                // split < 1 rejects both a missing '=' and an empty key.
                if (split < 1)
                    throw new MinecraftCommandException("Expected value for option '" + option + "'", token.start + 3);
                options.Add(new KeyValuePair<string, string>(option.Substring(0, split).Trim(), option.Substring(split + 1).Trim()));
            }
        }

        // @s, @p, @r and @n default to one result; @a and @e are unlimited until limit= is given.
        int limit = "sprn".IndexOf(type) >= 0 ? 1 : int.MaxValue;
        string sort = type == 'p' || type == 'n' ? "nearest" : type == 'r' ? "random" : "arbitrary";
        // The origin is in block coordinates, taken from the source position or else the manager's
        // transform.
        Vector3 origin = (source != null ? source.Position : manager.transform.position) / scale;
        HashSet<string> seen = new HashSet<string>();
        foreach (KeyValuePair<string, string> option in options)
        {
            // These keys may appear only once. Others such as name, type or tag may repeat, and
            // each copy adds another filter.
            if (new string[] { "x", "y", "z", "limit", "sort", "distance", "dx", "dy", "dz", "level", "x_rotation", "y_rotation" }.Contains(option.Key) && !seen.Add(option.Key))
                throw new MinecraftCommandException("Option '" + option.Key + "' isn't applicable here", token.start);
            if (option.Key == "limit")
            {
                if (!int.TryParse(option.Value, out limit) || limit < 1)
                    throw new MinecraftCommandException("Limit must be at least 1", token.start);
            }
            else if (option.Key == "sort")
            {
                sort = option.Value;
                if (!new string[] { "nearest", "furthest", "random", "arbitrary" }.Contains(sort))
                    throw new MinecraftCommandException("Invalid or unknown sort type '" + sort + "'", token.start);
            }
            else if (option.Key == "x" || option.Key == "y" || option.Key == "z")
            {
                double value = Number(option.Value);
                // Overriding an origin axis here, before any filter is built, moves the centre
                // used by distance, sorting and the dx/dy/dz box.
                origin[option.Key == "x" ? 0 : option.Key == "y" ? 1 : 2] = (float)value;
            }
        }
        // Single-target arguments reject a selector whose effective limit exceeds one, for example
        // @e without limit=1.
        if (single && limit > 1)
            throw new MinecraftCommandException(MinecraftCommandLanguage.Text("argument.entity.toomany"), token.start);
        bool basePlayersOnly = type == 'p' || type == 'a' || type == 'r';
        bool explicitPlayerType = options.Any(p => p.Key == "type" && (p.Value == "player" || p.Value == "minecraft:player"));
        // @e and @n pass a players-only argument only with an explicit type=player.
        if (playersOnly && !basePlayersOnly && type != 's' && !explicitPlayerType)
            throw new MinecraftCommandException("Only players may be affected by this command, but the provided selector includes entities", token.start);

        // @s yields the source's executor, or nothing if it has none. Without a source it yields
        // all players. The query stays deferred until Take below.
        IEnumerable<MinecraftCommandTarget> query = type == 's' ? (source != null ? (source.Executor != null ? new MinecraftCommandTarget[] { source.Executor } : new MinecraftCommandTarget[0]) : all.Where(t => t.IsPlayer))
            : basePlayersOnly ? all.Where(t => t.IsPlayer) : all;
        foreach (KeyValuePair<string, string> option in options)
        {
            // A leading '!' is stripped and each filter compares its match with invert through !=,
            // flipping the result.
            string key = option.Key; string raw = option.Value; bool invert = raw.StartsWith("!"); raw = invert ? raw.Substring(1) : raw;
            switch (key)
            {
                // raw and key are declared inside the loop, so each deferred lambda captures its
                // own option's value rather than the last one.
                case "name": raw = MinecraftCommandReader.Unquote(raw); query = query.Where(t => (t.Name == raw) != invert); break;
                case "type":
                    if (raw.StartsWith("#"))
                    {
                        string tagId = MinecraftCommandReader.NormalizeId(raw.Substring(1));
                        MinecraftCommandRegistry.Tag typeTag = MinecraftCommandRegistry.EntityTags.FirstOrDefault(t => t.id == tagId);
                        if (typeTag == null)
                            throw new MinecraftCommandException("Unknown entity type tag '" + tagId + "'", token.start);
                        query = query.Where(t => typeTag.values.Contains(t.TypeId) != invert);
                    }
                    else
                    {
                        MinecraftCommandReader.NormalizeId(raw);
                        raw = MinecraftEntityWorld.ResolveEntityId(raw);
                        if (!all.Any(t => t.TypeId == raw || t.EntityId == raw) && !MinecraftCommandRegistry.EntityTypes.Contains(raw) && !MinecraftEntityWorld.SchoolIds.Contains(raw))
                            throw new MinecraftCommandException("Invalid or unknown entity type '" + raw + "'", token.start);
                        query = query.Where(t => (t.TypeId == raw || t.EntityId == raw) != invert);
                    }
                    break;
                // An empty tag= matches targets with no tags; tag=! matches targets with at least
                // one.
                case "tag": raw = MinecraftCommandReader.Unquote(raw); query = query.Where(t => ((raw.Length == 0 ? t.Tags.Tags.Count == 0 : t.Tags.Tags.Contains(raw)) != invert)); break;
                case "team": raw = MinecraftCommandReader.Unquote(raw); query = query.Where(t => (t.Tags.Team == raw) != invert); break;
                case "distance":
                    double min, max; Range(raw, out min, out max);
                    // An open lower bound is allowed, but any explicit bound below zero is
                    // rejected. The range is inclusive and measured in blocks from the origin.
                    if ((!double.IsNegativeInfinity(min) && min < 0) || max < 0) throw new MinecraftCommandException("Distance cannot be negative", token.start);
                    query = query.Where(t => { double d = Vector3.Distance(t.Position(scale), origin); return d >= min && d <= max; }); break;
                case "level":
                    double lo, hi; Range(raw, out lo, out hi);
                    if ((!double.IsNegativeInfinity(lo) && lo < 0) || hi < 0) throw new MinecraftCommandException("Level shouldn't be negative", token.start);
                    query = query.Where(t => t.IsPlayer && t.player.GetComponent<MinecraftExperience>().Level >= lo && t.player.GetComponent<MinecraftExperience>().Level <= hi); break;
                case "gamemode":
                    if (!new string[] { "survival", "creative", "adventure", "spectator" }.Contains(raw)) throw new MinecraftCommandException("Invalid or unknown game mode '" + raw + "'", token.start);
                    query = query.Where(t => t.IsPlayer && ((Mode(t.player) == raw) != invert)); break;
                case "x_rotation":
                case "y_rotation":
                    // Rotation ranges pass wrap, so min may exceed max: 170..-170 matches angles
                    // at or above 170 or at or below -170.
                    double low, high; Range(raw, out low, out high, true);
                    query = query.Where(t =>
                    {
                        // Yaw is negated before comparison, and DeltaAngle folds the value into
                        // the -180..180 range.
                        float rot = key == "x_rotation" ? MinecraftCommandSource.PitchOf(t) : -MinecraftCommandSource.YawOf(t);
                        rot = Mathf.DeltaAngle(0f, rot);
                        return low <= high ? rot >= low && rot <= high : rot >= low || rot <= high;
                    }); break;
                case "scores":
                case "advancements":
                case "predicate":
                case "nbt":
                    // These options are recognised but every use of them fails.
                    throw new MinecraftCommandException("Selector option '" + key + "' requires a Minecraft world data service that this school does not provide", token.start);
                case "x":
                case "y":
                case "z":
                case "limit":
                case "sort":
                case "dx":
                case "dy":
                case "dz":
                    // Already applied in the first pass or in the box step below.
                    break;
                default: throw new MinecraftCommandException("Unknown option '" + key + "'", token.start);
            }
        }
        if (options.Any(p => p.Key == "dx" || p.Key == "dy" || p.Key == "dz"))
        {
            // The box starts as a one-block cube at the origin. A negative delta extends min, a
            // positive one extends max: dx=-3 at x=10 gives min 7, max 11.
            Vector3 min = origin, max = origin + Vector3.one;
            foreach (KeyValuePair<string, string> option in options)
                if (option.Key == "dx" || option.Key == "dy" || option.Key == "dz")
                {
                    int axis = option.Key == "dx" ? 0 : option.Key == "dy" ? 1 : 2; float delta = (float)Number(option.Value);
                    min[axis] += Mathf.Min(0f, delta); max[axis] += Mathf.Max(0f, delta);
                }
            Bounds bounds = new Bounds((min + max) / 2f, max - min);
            query = query.Where(t => bounds.Contains(t.Position(scale)));
        }
        // Repeats the players-only rule after the filters, covering @s and type=player.
        if (playersOnly) query = query.Where(t => t.IsPlayer);
        // Ordering uses squared distance to the possibly overridden origin. Random order draws a
        // fresh Random.value per candidate.
        if (sort == "nearest") query = query.OrderBy(t => (t.Position(scale) - origin).sqrMagnitude);
        else if (sort == "furthest") query = query.OrderByDescending(t => (t.Position(scale) - origin).sqrMagnitude);
        else if (sort == "random") query = query.OrderBy(t => UnityEngine.Random.value);
        // All deferred filters run here, and Take applies the limit after sorting.
        List<MinecraftCommandTarget> result = query.Take(limit).ToList();
        if (result.Count == 0 && !allowEmpty) throw new MinecraftCommandException(MinecraftCommandLanguage.Text(playersOnly ? "argument.entity.notfound.player" : "argument.entity.notfound.entity"), token.start);
        return result;
    }

    public static string Mode(MinecraftIntegrationManager manager)
    {
        // Flags are checked in precedence order: spectator, then creative, then adventure, and
        // survival when none is set.
        return manager.isSpectator ? "spectator" : manager.isCreative ? "creative" : manager.isAdventure ? "adventure" : "survival";
    }

    static double Number(string s)
    {
        double result;
        // The invariant culture makes "1.5" parse regardless of system locale. Infinity and NaN
        // are rejected, and the error carries position -1.
        if (!double.TryParse(s, NumberStyles.Float | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result) || double.IsInfinity(result) || double.IsNaN(result))
            throw new MinecraftCommandException("Invalid double '" + s + "'", -1);
        return result;
    }
    /// <summary>
    /// Accepts "a..b", "..b", "a.." or a single value: "3.." gives 3..+∞ and "5" gives 5..5. Only
    /// non-wrapping ranges reject min &gt; max.
    /// </summary>
    static void Range(string value, out double min, out double max, bool wrap = false)
    {
        int split = value.IndexOf("..", StringComparison.Ordinal);
        if (split < 0) { min = max = Number(value); return; }
        min = split == 0 ? double.NegativeInfinity : Number(value.Substring(0, split));
        max = split + 2 == value.Length ? double.PositiveInfinity : Number(value.Substring(split + 2));
        if (!wrap && min > max) throw new MinecraftCommandException("Min cannot be bigger than max", -1);
    }
}
