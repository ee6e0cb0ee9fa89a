/*
 * Turns one command line into game actions for a player or a command block, and reports success or
 * failure as a MinecraftCommandResult with an error cursor. ExecuteCore reads the verb and checks
 * permission. For any verb listed in Usage, it first runs a syntax-only copy of the dispatcher
 * over the same input, so arguments are checked before any handler changes the game. Handlers read
 * tokens through MinecraftCommandReader, resolve targets against the current
 * MinecraftCommandSource, and call services fetched from Manager. `execute` copies the source into
 * one context per fork and re-dispatches the `run` text through nested dispatchers with a deeper
 * executionDepth. Summon NBT, item components and text components share the SNBT helpers
 * ComponentMap, TrySnbtInt and SnbtString.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SchoolMinecraft;
using UnityEngine;

// One command parser and dispatcher for players and command blocks. Selectors,
// block filters, components, and coordinates are parsed fully before mutation.
public sealed class MinecraftCommandDispatcher
{
    /// <summary>
    /// Every service is fetched from this object with GetComponent. Unit conversion reads
    /// minecraftController.unitsPerBlock from it, and all positions in this class are in world
    /// units until divided by that value.
    /// </summary>
    public readonly MinecraftIntegrationManager Manager;
    /// <summary>
    /// Supplies position, rotation, executor, permission level, message sink and result callback to
    /// every handler. When fixedSource is false, ExecuteCore replaces it with a fresh player source
    /// on every call, so state stored here does not outlive one Execute.
    /// </summary>
    MinecraftCommandSource Source;
    /// <summary>
    /// Only the source-taking constructors set this to true. Nested and validating dispatchers
    /// therefore keep the context they were given instead of rebuilding a player source.
    /// </summary>
    readonly bool fixedSource;
    /// <summary>
    /// When true, ExecuteCore routes to ValidateSyntax, ExecuteContext stops after parsing, and
    /// Execute skips the result callback. A check pass therefore has no effect on the game and
    /// raises no notifications.
    /// </summary>
    readonly bool syntaxOnly;
    /// <summary>
    /// Nesting level of `execute ... run`. Each nested dispatcher gets one more than its parent,
    /// and ExecuteCore rejects anything deeper than 64, which stops self-referencing run chains.
    /// </summary>
    readonly int executionDepth;
    /// <summary>
    /// Execute resets this to true. ExecuteContext clears it because it delivers results to each
    /// forked context's own callback, and leaving it set would report the combined result a second
    /// time.
    /// </summary>
    bool reportResult = true;

    /// <summary>
    /// Has no source. Because fixedSource stays false, each Execute builds a player source from the
    /// manager, which gives the player's chat input its own permission level and position each
    /// time.
    /// </summary>
    public MinecraftCommandDispatcher(MinecraftIntegrationManager manager) { Manager = manager; }

    /// <summary>
    /// Public entry for callers that supply their own context, such as command blocks. It starts at
    /// depth 0 and runs commands for real.
    /// </summary>
    public MinecraftCommandDispatcher(MinecraftIntegrationManager manager, MinecraftCommandSource source)
        : this(manager, source, 0) { }

    /// <summary>
    /// The validate flag makes a syntax-only twin. ExecuteCore uses it for the check pass,
    /// ExecuteContext uses it to check `run` text, and ValidateCommandSyntax uses it for its public
    /// check.
    /// </summary>
    MinecraftCommandDispatcher(MinecraftIntegrationManager manager, MinecraftCommandSource source, int depth, bool validate = false)
    {
        Manager = manager;
        Source = source;
        fixedSource = true;
        executionDepth = depth;
        syntaxOnly = validate;
    }

    /// <summary>
    /// Level 2 or higher unlocks every verb. Below that, only help, me, tell, msg and w pass. For
    /// example, level 0 with "give" returns false, and ExecuteCore then reports the same "unknown
    /// or incomplete" text it gives for a verb that does not exist.
    /// </summary>
    public static bool CanUseCommand(string command, int permissionLevel)
    {
        return permissionLevel >= 2 || command == "help" || command == "me" || command == "tell" ||
            command == "msg" || command == "w";
    }

    /// <summary>
    /// Resetting reportResult here matters because one dispatcher instance can be reused. A
    /// previous `execute` call may have cleared the flag, and without the reset this call's
    /// callback would be skipped.
    /// </summary>
    public MinecraftCommandResult Execute(string input)
    {
        reportResult = true;
        var result = ExecuteCore(input);
        // Callers still get the result even when no callback fires. Syntax-only runs never invoke
        // it, so a check pass cannot look like a finished command to the source.
        if (!syntaxOnly && reportResult) Source?.ResultCallback?.Invoke(result);
        return result;
    }

    /// <summary>
    /// Every failure, thrown or argument-related, is turned into a failed result here, so callers
    /// never see exceptions. Order matters: mode check, source refresh, depth limit, permission,
    /// then either the syntax-only path or the check pass followed by the handler.
    /// </summary>
    MinecraftCommandResult ExecuteCore(string input)
    {
        try
        {
            // A null manager takes the same message as a manager outside the mode, so the handlers
            // below can assume Manager is set.
            if (Manager == null || !Manager.isMinecraftMode)
                throw new MinecraftCommandException("Commands are available in Minecraft mode.");
            // The player source has to be rebuilt before the permission check because it supplies
            // PermissionLevel and the player's current position.
            if (!fixedSource) Source = MinecraftCommandSource.Player(Manager);
            // Checked before tokenizing so runaway `execute run execute run ...` chains stop
            // cheaply, whatever the text holds.
            if (executionDepth > 64)
                throw new MinecraftCommandException("Command execution exceeded the maximum chain depth");
            var reader = new MinecraftCommandReader(input);
            // The first token is the verb. Later calls on the reader continue from the next token.
            string command = reader.Read().text;
            // When the input begins with a slash, the cursor is 1 so the error marker points past
            // the slash at the verb.
            if (!CanUseCommand(command, Source.PermissionLevel))
                throw new MinecraftCommandException("Unknown or incomplete command, see below for error", input.StartsWith("/") ? 1 : 0);
            // The syntax-only twin stops here and never reaches the mutating switch below.
            if (syntaxOnly) return ValidateSyntax(command, reader);
            // Verbs without a Usage entry skip the check pass. They are either handled inline
            // below or rejected as unsupported.
            if (Usage.ContainsKey(command))
            {
                // A fresh reader inside the twin parses the same text again. This reader has
                // already consumed the verb, so it cannot be reused for the check.
                MinecraftCommandResult validation = new MinecraftCommandDispatcher(
                    Manager, Source, executionDepth, true).Execute(input);
                // A failed check pass is returned as-is, cursor included, and no handler runs.
                // This is what keeps invalid arguments from causing partial changes.
                if (!validation.success) return validation;
            }

            switch (command)
            {
                case "gamemode": return GameMode(reader);
                case "give": return Give(reader);
                case "clear": return Clear(reader);
                case "item": return Item(reader);
                case "effect": return Effect(reader);
                case "enchant": return Enchant(reader);
                case "attribute": return Attribute(reader);
                case "damage": return Damage(reader);
                case "kill": return Kill(reader);
                case "teleport": case "tp": return Teleport(reader);
                case "execute": return ExecuteContext(reader);
                case "summon": return Summon(reader);
                case "ride": return Ride(reader);
                case "fill": return Fill(reader);
                case "experience": case "xp": return Experience(reader);
                case "difficulty": return Difficulty(reader);
                case "gamerule": return GameRule(reader);
                case "tag": return Tag(reader);
                case "help":
                {
                    // The help argument is optional. End rejects anything after the single command
                    // name.
                    string helpName = reader.Has ? reader.String() : "";
                    reader.End();
                    if (helpName.Length > 0)
                    {
                        string usage;
                        // A command the caller may not use gives the same "Unknown command" as a
                        // missing one, so help does not reveal restricted verbs.
                        if (!CanUseCommand(helpName, Source.PermissionLevel) || !Usage.TryGetValue(helpName, out usage))
                            throw new MinecraftCommandException("Unknown command");
                        // The reply value is 1 for both the single and the full listing forms.
                        return Ok("/" + usage, 1);
                    }
                    // Aliases tp, xp, msg and w are left out of the listing so each command shows
                    // once. They can still be looked up by name.
                    return Ok(string.Join("\n", Usage.Where(p =>
                        CanUseCommand(p.Key, Source.PermissionLevel) && p.Key != "tp" && p.Key != "xp"
                        && p.Key != "msg" && p.Key != "w").Select(p => "/" + p.Value)), 1);
                }
                // All message verbs share one handler, which branches on the verb name.
                case "say": case "me": case "tell": case "msg": case "w": case "tellraw": return Message(command, reader);
                // These verbs are recognized but have no backing service. The cursor is 0 so the
                // marker covers the whole command. Low-permission sources never reach this branch
                // because the permission check above rejects them first.
                case "time": case "weather": case "seed": case "setblock": case "data":
                case "scoreboard": case "advancement": case "recipe": case "loot": case "function":
                case "locate": case "spawnpoint": case "setworldspawn": case "worldborder":
                    throw new MinecraftCommandException("/" + command +
                        " requires a Minecraft world service that this school does not provide", 0);
                // Anything else, including verbs that passed permission but have no case, ends
                // here with the cursor just after an optional slash.
                default: throw new MinecraftCommandException("Unknown or incomplete command, see below for error",
                    input.StartsWith("/") ? 1 : 0);
            }
        }
        catch (MinecraftCommandException error)
        {
            // The exception's Cursor becomes the result's cursor. ExecuteContext later shifts it
            // by the offset of `run` text.
            return new MinecraftCommandResult(false, error.Message, 0, error.Cursor);
        }
        catch (ArgumentException error)
        {
            // Covers argument errors from library calls such as Enum.Parse or Guid.ParseExact.
            // These carry no position, so the two-argument result constructor is used.
            return new MinecraftCommandResult(false, error.Message);
        }
    }

    /// <summary>
    /// The default value 1 is the success count most single-action commands report.
    /// </summary>
    MinecraftCommandResult Ok(string text, int value = 1)
    {
        return new MinecraftCommandResult(true, text, value);
    }

    /// <summary>
    /// Resolves the token through ResolveEntityId. It then needs two separate checks: the id must
    /// be known to the command registry or the school id list, otherwise "can't find element", and
    /// it must be supported by MinecraftEntityWorld, otherwise "not implemented". Both errors point
    /// at the token start.
    /// </summary>
    static string SummonType(MinecraftCommandToken token)
    {
        MinecraftCommandReader.NormalizeId(token.text);
        string id = MinecraftEntityWorld.ResolveEntityId(token.text);
        if (!MinecraftCommandRegistry.EntityTypes.Contains(id) &&
            !MinecraftEntityWorld.SchoolIds.Contains(id))
            throw new MinecraftCommandException("Can't find element '" + id +
                "' of type 'minecraft:entity_type'", token.start);
        if (!MinecraftEntityWorld.IsSupported(id))
            throw new MinecraftCommandException("Entity type '" + id +
                "' is not implemented in this school", token.start);
        return id;
    }

    /// <summary>
    /// Returns null when no token is left. Callers treat null as "no data" and the spawn uses its
    /// defaults. Any compound parse error is re-thrown at the start of the NBT token so the marker
    /// lands on the data.
    /// </summary>
    static Dictionary<string, string> SummonNbt(MinecraftCommandReader reader, string id)
    {
        if (!reader.Has) return null;
        MinecraftCommandToken tokenNbt = reader.Read();
        Dictionary<string, string> nbt;
        try { nbt = ComponentMap(tokenNbt.text); }
        catch (MinecraftCommandException error)
        { throw new MinecraftCommandException(error.Message, tokenNbt.start); }
        // Every key must be claimed by one branch or the whole command fails. Nothing is stored
        // here; this pass only proves that ConfigureMobData and the other apply steps can later
        // read the values without failing.
        foreach (var pair in nbt)
        {
            int age;
            // Age is checked only for baby-capable mobs outside the zombie family. The zombie
            // family uses IsBaby instead, so for zombies Age falls through to the later
            // validators.
            if (pair.Key == "Age" && MinecraftEntityWorld.CanBeBaby(id) && !MinecraftEntityWorld.IsZombieFamily(id))
            {
                if (!TrySnbtInt(pair.Value, out age))
                    throw new MinecraftCommandException("Expected integer Age", tokenNbt.start);
            }
            else if (pair.Key == "IsBaby" && MinecraftEntityWorld.IsZombieFamily(id))
            {
                // IsBaby accepts true, false or any SNBT integer. SummonBool later treats a
                // nonzero integer as true.
                if (pair.Value != "true" && pair.Value != "false" &&
                    !TrySnbtInt(pair.Value, out age))
                    throw new MinecraftCommandException("Expected boolean IsBaby", tokenNbt.start);
            }
            else if (!ValidateMobData(id, pair.Key, pair.Value) &&
                !ValidateExtraSummonData(id, pair.Key, pair.Value))
                throw new MinecraftCommandException("Entity NBT field '" + pair.Key +
                    "' is not implemented for '" + id + "' in this school", tokenNbt.start);
        }
        return nbt;
    }

    /// <summary>
    /// Fixed order: entity type, optional position, optional NBT, End, then the service and owner
    /// checks, spawn, and finally applying data. All parsing and validation happen before the
    /// spawn, so a bad argument never leaves a half-configured entity.
    /// </summary>
    MinecraftCommandResult Summon(MinecraftCommandReader reader)
    {
        string id = SummonType(reader.Read());
        // Any token after the type is taken as the first of three coordinates. NBT can therefore
        // only be given after an explicit position.
        var at = reader.Has ? Position(reader) : Source.Position;
        var nbt = SummonNbt(reader, id);
        reader.End();
        // The entity service is fetched even for kinds spawned by other services, because later
        // steps look up actors through it.
        var world = Manager.GetComponent<MinecraftEntityWorld>();
        if (world == null) throw new MinecraftCommandException("The school's entity service is unavailable");
        // Must run before spawning so a wrong owner leaves no entity behind.
        ValidateMobOwnerBeforeSpawn(nbt);
        GameObject entity;
        if (id == "minecraft:painting")
        {
            // Defaults when a field is absent: variant "minecraft:kebab", facing 0, no name.
            // Facing was range-checked 0–3 earlier.
            string variant = nbt != null && nbt.TryGetValue("variant", out string variantRaw)
                ? MinecraftCommandReader.Unquote(variantRaw) : "minecraft:kebab";
            int facing = nbt != null && nbt.TryGetValue("facing", out string facingRaw)
                && TrySnbtInt(facingRaw, out int parsedFacing) ? parsedFacing : 0;
            string name = nbt != null && nbt.TryGetValue("CustomName", out string nameRaw)
                ? TextComponent(nameRaw) : null;
            entity = Manager.GetComponent<MinecraftPaintings>().Summon(at, variant, facing, name);
        }
        else if (id == "minecraft:item_frame" || id == "minecraft:glow_item_frame")
        {
            // Defaults to facing 2 and rotation 0. For example {Facing:4b,ItemRotation:3} gives
            // facing 4 and rotation 3, and RequireMobInt enforces 0–5 and 0–7 again.
            int facing = nbt != null && nbt.TryGetValue("Facing", out string value) ? RequireMobInt("Facing", value, 0, 5) : 2;
            int rotation = nbt != null && nbt.TryGetValue("ItemRotation", out value) ? RequireMobInt("ItemRotation", value, 0, 7) : 0;
            MinecraftItemStack item = nbt != null && nbt.TryGetValue("Item", out value)
                ? MinecraftContainerContents.DecodeItem(value, 0) : null;
            // SummonBool treats "true" or any nonzero integer as set. For example Invisible:1b
            // hides the frame and Invisible:0b does not.
            bool invisible = nbt != null && nbt.TryGetValue("Invisible", out value) && SummonBool(value);
            bool fixedFrame = nbt != null && nbt.TryGetValue("Fixed", out value) && SummonBool(value);
            entity = Manager.GetComponent<MinecraftItemFrames>().Summon(
                at, id == "minecraft:glow_item_frame", facing, item, rotation, invisible, fixedFrame);
        }
        else if (id == "minecraft:cushion")
        {
            // The color is read as an SNBT string and put into an item id. For example color:"red"
            // spawns "minecraft:red_cushion", and no color gives "minecraft:white_cushion".
            string colorValue = nbt != null && nbt.TryGetValue("color", out string value)
                ? SnbtString(value) : "white";
            entity = Manager.GetComponent<MinecraftCushions>()
                .Spawn("minecraft:" + colorValue + "_cushion", at, 0f).root;
        }
        else if (id == "minecraft:end_crystal")
        {
            // ShowBottom defaults to true when absent, unlike the other flags, which default to
            // false.
            bool showBottom = nbt == null || !nbt.TryGetValue("ShowBottom", out string value) || SummonBool(value);
            bool invulnerable = nbt != null && nbt.TryGetValue("Invulnerable", out value) && SummonBool(value);
            // Reads the beam target as an integer block position; it stays null when absent.
            Vector3Int? beamTarget = nbt != null && nbt.TryGetValue("beam_target", out value)
                ? MobBlockPos(value) : (Vector3Int?)null;
            entity = Manager.GetComponent<MinecraftEndCrystals>()
                .Summon(at, showBottom, beamTarget, invulnerable);
        }
        else entity = world.Summon(id, at, nbt == null);
        // Data fields are optional like Minecraft; invalid or unsupported
        // fields were already rejected before the entity was spawned.
        var health = entity.GetComponent<MinecraftNpcHealth>();
        // Only NPC-style actors carry a MinecraftNpcHealth, so actor data is applied only when
        // both data and health exist. Other kinds get only the common entity NBT below.
        if (nbt != null && health != null)
        {
            // Finds the actor record that owns the freshly spawned health component, so the
            // setters below work on world data rather than on the GameObject.
            var actor = world.Actors.First(a => a.health == health);
            // Values were validated before spawning. TrySnbtInt here only converts them, so its
            // false branch is not expected for accepted input.
            if (nbt.TryGetValue("Age", out string ageRaw) && TrySnbtInt(ageRaw, out int age)) world.SetAge(actor, age);
            // IsBaby is true for "true" or a nonzero integer. For example IsBaby:0b makes an
            // adult.
            if (nbt.TryGetValue("IsBaby", out ageRaw)) world.SetBaby(actor, ageRaw == "true" || TrySnbtInt(ageRaw, out int baby) && baby != 0);
            if (nbt.TryGetValue("Invul", out ageRaw) && TrySnbtInt(ageRaw, out int invul)) world.SetWitherInvulnerable(health, invul);
            if (nbt.TryGetValue("DragonPhase", out ageRaw) && TrySnbtInt(ageRaw, out int phase)) world.SetDragonPhase(health, phase);
            // NBT Size is offset by one. For example Size:0 becomes cube size 1, and Size:2
            // becomes SetCubeSize(actor, 3, true).
            if (nbt.TryGetValue("Size", out ageRaw) && TrySnbtInt(ageRaw, out int size)) world.SetCubeSize(actor, size + 1, true);
            // The pumpkin flag uses the same truth rule as IsBaby: "true" or a nonzero integer.
            if (nbt.TryGetValue("Pumpkin", out ageRaw)) world.SetSnowGolemPumpkin(actor, ageRaw == "true" || TrySnbtInt(ageRaw, out int pumpkin) && pumpkin != 0);
            // The passive-mob keys (llama, goat, mooshroom, trader) run before the general mob
            // data, so on a key both handle, ConfigureMobData writes last.
            ConfigurePassiveSummon(world, actor, nbt);
            ConfigureMobData(world, actor, nbt);
        }
        // Tags and Rotation apply to every spawned kind, including paintings, frames and crystals.
        ConfigureCommonEntityNbt(entity, nbt);
        // Returns at once unless the spawned object is one of the fireball-style projectiles.
        ConfigureSummonedProjectile(entity, nbt);

        var commandEntity = entity.GetComponent<MinecraftCommandEntity>();
        // Display name fallback chain: an NPC health name, then a command entity's name, else the
        // fixed "Primed TNT".
        return Ok(Text("commands.summon.success", health != null ? health.DisplayName :
            commandEntity != null ? commandEntity.DisplayName : "Primed TNT"), 1);
    }

    /// <summary>
    /// Consumes exactly one token as a selector. players limits matches to players, and single
    /// demands exactly one match, with the error handling left to MinecraftCommandTarget.Select.
    /// </summary>
    List<MinecraftCommandTarget> Select(MinecraftCommandReader r, bool players = false, bool single = false)
    {
        return MinecraftCommandTarget.Select(Manager, r.Read(), players, single, Source);
    }

    /// <summary>
    /// Used when a command's target argument is omitted. It fails when there is no executor (for
    /// example a command block source) or when playerOnly is set and the executor is not a player.
    /// </summary>
    List<MinecraftCommandTarget> Self(bool playerOnly = false)
    {
        if (Source.Executor == null || (playerOnly && !Source.Executor.IsPlayer))
            throw new MinecraftCommandException("Only players may be affected by this command");
        return new List<MinecraftCommandTarget> { Source.Executor };
    }

    /// <summary>
    /// Feedback shows one target by name and several by count. For example three matched players
    /// give "3".
    /// </summary>
    static string Names(List<MinecraftCommandTarget> targets)
    {
        return targets.Count == 1 ? targets[0].Name : targets.Count.ToString(CultureInfo.InvariantCulture);
    }

    static string Text(string id, params object[] args)
    {
        return MinecraftCommandLanguage.Text(id, args);
    }

    /// <summary>
    /// Reports how many players actually switched. Players already in the mode are skipped, so a
    /// no-op succeeds with empty text and value 0 instead of failing.
    /// </summary>
    MinecraftCommandResult GameMode(MinecraftCommandReader r)
    {
        var modeToken = r.Read();
        string mode = modeToken.text;
        // Only the four listed mode names are accepted, and the error points at the mode token.
        if (!new[] { "survival", "creative", "adventure", "spectator" }.Contains(mode))
            throw new MinecraftCommandException("Invalid game mode '" + mode + "'", modeToken.start);
        // Without a selector the executor is the target, and it must be a player.
        var targets = r.Has ? Select(r, true) : Self(true);
        r.End();
        int changed = 0;
        foreach (var target in targets)
            if (MinecraftCommandTarget.Mode(target.player) != mode)
            {
                target.player.SetGameMode(mode);
                changed++;
            }
        // The success text is the self variant with the translated mode name, even when several
        // players changed.
        return changed == 0 ? Ok("", 0) :
            Ok(Text("commands.gamemode.success.self", Text("gameMode." + mode)), changed);
    }

    /// <summary>
    /// The count defaults to 1 and must be at least 1. Extra items a player cannot hold are dropped
    /// rather than lost. The value reported is the number of targets, not the number of items.
    /// </summary>
    MinecraftCommandResult Give(MinecraftCommandReader r)
    {
        var targets = Select(r, true);
        var stack = ParseItem(r.Read());
        int count = r.Has ? r.Int(1, int.MaxValue) : 1;
        r.End();
        // The cap is a hundred full stacks. For example, an item that stacks to 64 allows up to
        // 6400, and 6401 fails before anyone receives anything.
        if (count > stack.MaxStack * 100)
            throw new MinecraftCommandException(Text("commands.give.failed.toomanyitems",
                stack.MaxStack * 100, stack.DisplayName));
        foreach (var target in targets)
        {
            var inventory = target.player.GetComponent<MinecraftInventory>();
            // Each target gets its own clone so inventories never share one stack object.
            var give = stack.Clone();
            give.count = count;
            // Add returns how much it could not place. Only that remainder is dropped next to the
            // player.
            int refused = inventory.Add(give);
            if (refused > 0)
            {
                give.count = refused;
                DropRemainder(inventory, give);
            }
        }
        return Ok(Text("commands.give.success." + (targets.Count == 1 ? "single" : "multiple"),
            count, stack.DisplayName, Names(targets)), targets.Count);
    }

    static void DropRemainder(MinecraftInventory inventory, MinecraftItemStack stack) { inventory.DropStack(stack); }

    /// <summary>
    /// The item argument has three forms: "#tag" matches any id listed in that item tag, "*" or no
    /// argument matches everything, and any other text is parsed as an item whose given components
    /// must match. maxCount -1 means no limit, and 0 only counts without removing.
    /// </summary>
    MinecraftCommandResult Clear(MinecraftCommandReader r)
    {
        var targets = r.Has ? Select(r, true) : Self(true);
        MinecraftItemStack filter = null;
        MinecraftCommandRegistry.Tag tag = null;
        if (r.Has)
        {
            var itemToken = r.Read();
            if (itemToken.text.StartsWith("#"))
            {
                string tagId = MinecraftCommandReader.NormalizeId(itemToken.text.Substring(1));
                tag = MinecraftCommandRegistry.ItemTags.FirstOrDefault(t => t.id == tagId);
                if (tag == null)
                    throw new MinecraftCommandException("Unknown item tag '" + tagId + "'",
                        itemToken.start);
            }
            else if (itemToken.text != "*") filter = ParseItem(itemToken);
        }
        // -1 is the "no limit" value passed to the inventory's Clear when maxCount is omitted.
        int maximum = r.Has ? r.Int(0, int.MaxValue) : -1;
        r.End();
        int removed = 0;
        foreach (var target in targets)
            removed += target.player.GetComponent<MinecraftInventory>().Clear(s =>
                tag != null ? tag.values.Contains(s.id)
                    : filter == null || Matches(s, filter), maximum);
        // Finding nothing is a failure, and the message uses the same name-or-count form as
        // success.
        if (removed == 0)
            throw new MinecraftCommandException("No items were found on player " + Names(targets));
        // maxCount 0 picks the "test" message, so a count-only query reads differently from a
        // removal.
        return Ok(Text("commands.clear." + (maximum == 0 ? "test" : "success") + "." +
            (targets.Count == 1 ? "single" : "multiple"), removed, Names(targets)), removed);
    }

    /// <summary>
    /// Only components written in the filter are compared; any other component on the stack is
    /// ignored. For example a filter "diamond_sword[damage=5]" matches a sword with damage 5
    /// whatever its enchantments. The id must always match, and empty or null stacks never match.
    /// </summary>
    static bool Matches(MinecraftItemStack stack, MinecraftItemStack filter)
    {
        if (stack == null || stack.IsEmpty || stack.id != filter.id) return false;
        foreach (var item in filter.components)
        {
            switch (item.Key)
            {
                // Damage, max damage and max stack size are compared through the stack's computed
                // properties, not the raw component text, so "5" and "5s" compare equal.
                case "minecraft:damage":
                    if (stack.damage != filter.damage) return false;
                    break;
                case "minecraft:max_damage":
                    if (stack.MaxDamage != filter.MaxDamage) return false;
                    break;
                case "minecraft:max_stack_size":
                    if (stack.MaxStack != filter.MaxStack) return false;
                    break;
                // For unbreakable the stack only has to be unbreakable; the filter value is not
                // compared.
                case "minecraft:unbreakable":
                    if (!stack.Unbreakable) return false;
                    break;
                // Enchantments must match exactly in both directions: the same number of entries
                // and the same level for each filter enchantment.
                case "minecraft:enchantments":
                    if (stack.enchantments.Count != filter.enchantments.Count ||
                        filter.enchantments.Any(e => stack.GetEnchantment(e.Key) != e.Value))
                        return false;
                    break;
                // Both conditions are needed: the stack must carry its own custom name component,
                // and the rendered display names must match, so an unnamed item whose default name
                // happens to match is excluded.
                case "minecraft:custom_name":
                    if (!stack.components.ContainsKey(item.Key) || stack.DisplayName != filter.DisplayName)
                        return false;
                    break;
                default:
                    string existing;
                    // All other components are compared as raw stored strings, so formatting
                    // differences make them unequal.
                    if (!stack.components.TryGetValue(item.Key, out existing) || existing != item.Value) return false;
                    break;
            }
        }
        return true;
    }

    MinecraftCommandResult Item(MinecraftCommandReader r)
    {
        string mode = r.String();
        // The mode is checked by hand here, before the "entity" literal, so its error points just
        // after the mode word.
        if (mode != "replace" && mode != "fill" && mode != "override")
            throw new MinecraftCommandException("Expected literal replace, fill or override", r.Cursor);
        r.Literal("entity");
        var targets = Select(r, true);
        string slots = r.String();
        MinecraftItemStack stack;
        List<MinecraftItemStack> stacks = new List<MinecraftItemStack>();
        if (r.Peek == "with")
        {
            r.Read();
            stack = ParseItem(r.Read());
            // The count for the `with` form is limited to 1–99 at parse time. The loop below also
            // checks it against the item's own stack size.
            stack.count = r.Has ? r.Int(1, 99) : 1;
            stacks.Add(stack);
        }
        else if (r.Peek == "from")
        {
            r.Read();
            r.Literal("entity");
            // The source must be exactly one entity and must be a player, since only players have
            // an inventory here.
            var source = Select(r, false, true)[0];
            if (!source.IsPlayer) throw new MinecraftCommandException("This entity does not have an item inventory");
            var sourceInventory = source.player.GetComponent<MinecraftInventory>();
            // Slots expand wildcards. Each source slot is cloned in order, so a source like
            // hotbar.* gives nine stacks, empty ones included.
            foreach (int i in Slots(r.String(), sourceInventory)) stacks.Add(sourceInventory.slots[i].Clone());
            // The first copied stack is only used to name the item in the feedback message.
            stack = stacks[0];
        }
        else throw new MinecraftCommandException("Expected literal with or from", r.Cursor);
        r.End();
        int changed = 0;
        foreach (var target in targets)
        {
            var inventory = target.player.GetComponent<MinecraftInventory>();
            int[] selected = Slots(slots, inventory);
            int stackIndex = 0;
            // How stacks are handed out: fill cycles with a modulo, replace assigns in order and
            // stops when the stacks run out, and override assigns in order and then empties the
            // rest. For example fill with two stacks A and B over four slots gives A, B, A, B,
            // while replace from four armor slots into hotbar.* sets only four slots.
            foreach (int slot in selected)
            {
                MinecraftItemStack value;
                if (mode == "fill") value = stacks[stackIndex++ % stacks.Count];
                else if (stackIndex < stacks.Count) value = stacks[stackIndex++];
                else if (mode == "override") value = new MinecraftItemStack();
                else break;
                if (value.count > value.MaxStack)
                    throw new MinecraftCommandException("Item count exceeds maximum stack size");
                // Cloned per slot so one parsed stack is never shared between slots or players.
                inventory.SetSlotFromCommand(slot, value.Clone());
                changed++;
            }
        }
        if (changed == 0) throw new MinecraftCommandException("No items were replaced");
        // Several targets report the target count. A single target reports how many slots changed.
        if (targets.Count != 1)
            return Ok(Text("commands.item.entity.replace.success.multiple.known_item",
                targets.Count, stack.DisplayName), changed);
        return Ok(Text("commands.item.entity.replace.success.single.known_item",
            changed, targets[0].Name, stack.DisplayName), changed);
    }

    /// <summary>
    /// Maps a slot name to the inventory index: hotbar.0–8 give 0–8, inventory.0–26 give 9–35,
    /// armor feet, legs, chest and head give 36–39, the offhand is 40, and the main hand is
    /// whatever index is selected. For example inventory.5 gives 14, and hotbar.9 is rejected.
    /// </summary>
    public static int Slot(string slot, MinecraftInventory inventory)
    {
        if (slot == "weapon.mainhand") return inventory.selected;
        if (slot == "weapon.offhand") return 40;
        if (slot == "armor.feet") return 36;
        if (slot == "armor.legs") return 37;
        if (slot == "armor.chest") return 38;
        if (slot == "armor.head") return 39;
        int value;
        if (slot.StartsWith("hotbar.") && int.TryParse(slot.Substring(7), out value) && value >= 0 && value < 9) return value;
        if (slot.StartsWith("inventory.") && int.TryParse(slot.Substring(10), out value) && value >= 0 && value < 27) return value + 9;
        throw new MinecraftCommandException("Unknown slot '" + slot + "'");
    }

    /// <summary>
    /// Wildcards expand to fixed index ranges: hotbar.* is 0–8, inventory.* is 9–35 (27 slots) and
    /// armor.* is 36–39. weapon.* lists the selected slot first, then the offhand. Any other text
    /// goes through Slot as a single index.
    /// </summary>
    static int[] Slots(string text, MinecraftInventory inventory)
    {
        if (text == "hotbar.*") return Enumerable.Range(0, 9).ToArray();
        if (text == "inventory.*") return Enumerable.Range(9, 27).ToArray();
        if (text == "armor.*") return Enumerable.Range(36, 4).ToArray();
        if (text == "weapon.*") return new[] { inventory.selected, 40 };
        return new[] { Slot(text, inventory) };
    }

    /// <summary>
    /// Both modes accept an omitted target, which falls back to the executor, who may be a
    /// non-player here. give needs an effect id, while clear without one removes every effect.
    /// Failure to affect anyone throws; the success value counts the targets that were affected.
    /// </summary>
    MinecraftCommandResult Effect(MinecraftCommandReader r)
    {
        string mode = r.String();
        if (mode != "give" && mode != "clear")
            throw new MinecraftCommandException("Expected literal give or clear", r.Cursor);
        var targets = r.Has ? Select(r) : Self();
        // For give, the effect id is read only when another token exists. A missing id then
        // reaches the check below rather than failing inside the reader.
        string id = r.Has ? MinecraftCommandReader.NormalizeId(r.String()) : null;
        if (mode == "give" && id == null)
            throw new MinecraftCommandException("Unknown or incomplete command, see below for error", r.Cursor);
        if (id != null && !MinecraftPlayerEffects.IsValid(id))
            throw new MinecraftCommandException("Can't find element '" + id + "' of type 'minecraft:mob_effect'");
        // The initial values of seconds and amp are kept only by the clear path, which ignores
        // them.
        int seconds = 30, amp = 0;
        bool particles = false;
        if (mode == "give")
        {
            // These three ids are instant effects. Their default duration is 1 and their duration
            // is not multiplied below.
            bool instant = id == "minecraft:instant_health" || id == "minecraft:instant_damage" || id == "minecraft:saturation";
            seconds = instant ? 1 : 30;
            if (r.Has)
            {
                // "infinite" is stored as -1 and passed through unscaled. Any other duration must
                // be 1 to 1,000,000.
                if (r.Peek == "infinite") { seconds = -1; r.Read(); }
                else seconds = r.Int(1, 1000000);
            }
            if (r.Has) amp = r.Int(0, 255);
            // The optional fourth argument is read as a boolean and passed to the effect call
            // unchanged.
            if (r.Has) particles = r.Bool();
            r.End();
            // Non-instant durations are multiplied by 20. For example `effect give @s speed 10`
            // passes 200, `infinite` passes -1, and instant_health with its default passes 1.
            int runtimeSeconds = seconds == -1 ? -1 : instant ? seconds : seconds * 20;
            int applied = 0;
            // Players go through their effects component and NPCs through GiveEffect. Targets that
            // are neither count as not affected. applied counts targets whose call returned true.
            foreach (var target in targets)
                if (target.IsPlayer
                    ? target.player.GetComponent<MinecraftPlayerEffects>().Give(id, runtimeSeconds, amp, particles)
                    : target.npc != null && target.npc.GiveEffect(id, runtimeSeconds, amp, particles)) applied++;
            if (applied == 0) throw new MinecraftCommandException(Text("commands.effect.give.failed"));
            return Ok(Text("commands.effect.give.success." + (targets.Count == 1 ? "single" : "multiple"),
                Text("effect." + id.Replace(':', '.')), Names(targets)), applied);
        }
        r.End();
        int cleared = 0;
        // Clear returns a count per target, and the counts are summed. Targets that are neither
        // players nor NPCs add 0.
        foreach (var target in targets) cleared += target.IsPlayer
            ? target.player.GetComponent<MinecraftPlayerEffects>().Clear(id)
            : target.npc != null ? target.npc.ClearEffects(id) : 0;
        // The failure key depends on whether a specific effect was named, mirroring the two
        // success keys below.
        if (cleared == 0) throw new MinecraftCommandException(Text(
            id == null ? "commands.effect.clear.everything.failed" : "commands.effect.clear.specific.failed"));
        if (id != null) return Ok(Text("commands.effect.clear.specific.success." +
            (targets.Count == 1 ? "single" : "multiple"), Text("effect." + id.Replace(':', '.')), Names(targets)), cleared);
        return Ok(Text("commands.effect.clear.everything.success." +
            (targets.Count == 1 ? "single" : "multiple"), Names(targets)), cleared);
    }

    /// <summary>
    /// Levels are checked against the enchantment's maximum before any item changes. For a single
    /// target each problem throws its own message. For several targets, failing ones are skipped
    /// quietly and only a total of zero throws the generic failure. The value is the number of
    /// items enchanted.
    /// </summary>
    MinecraftCommandResult Enchant(MinecraftCommandReader r)
    {
        var targets = Select(r);
        string id = MinecraftCommandReader.NormalizeId(r.String());
        var enchant = MinecraftCommandRegistry.GetEnchantment(id);
        if (enchant == null)
            throw new MinecraftCommandException("Can't find element '" + id + "' of type 'minecraft:enchantment'");
        // Level defaults to 1. Level 0 passes this range and the maximum check, and is then
        // written as is.
        int level = r.Has ? r.Int(0, int.MaxValue) : 1;
        r.End();
        if (level > enchant.maxLevel)
            throw new MinecraftCommandException(Text("commands.enchant.failed.level", level, enchant.maxLevel));
        int changed = 0;
        foreach (var target in targets)
        {
            if (!target.IsPlayer)
            { if (targets.Count == 1) throw new MinecraftCommandException(Text("commands.enchant.failed.entity", target.Name)); continue; }
            var item = target.player.GetComponent<MinecraftInventory>().Held;
            if (item.IsEmpty)
            { if (targets.Count == 1) throw new MinecraftCommandException(Text("commands.enchant.failed.itemless", target.Name)); continue; }
            // Compatibility has two checks: the held item id must be in the enchantment's
            // supported list, and no other enchantment already on the item may be in its exclusive
            // list. The same enchantment is allowed, so enchanting again overwrites its level.
            if (!enchant.supported.Contains(item.id) ||
                item.enchantments.Keys.Any(k => k != id && enchant.exclusive.Contains(k)))
            { if (targets.Count == 1) throw new MinecraftCommandException(Text("commands.enchant.failed.incompatible", item.DisplayName)); continue; }
            item.enchantments[id] = level;
            changed++;
        }
        if (changed == 0) throw new MinecraftCommandException(Text("commands.enchant.failed"));
        return Ok(Text("commands.enchant.success." + (targets.Count == 1 ? "single" : "multiple"),
            Text("enchantment." + id.Replace(':', '.')) + " " + level, Names(targets)), changed);
    }

    /// <summary>
    /// Works on exactly one target. A MinecraftCommandAttributes component is added to the target
    /// if absent and left on it, then bound and given the attribute id before the mode is read, so
    /// an unknown attribute fails first. Queries return the value times the optional scale, cut to
    /// an int: value 20 with scale 0.5 returns 10.
    /// </summary>
    MinecraftCommandResult Attribute(MinecraftCommandReader r)
    {
        var target = Select(r, false, true)[0];
        string id = MinecraftCommandReader.NormalizeId(r.String());
        string mode = r.String();
        var attributes = target.Transform.GetComponent<MinecraftCommandAttributes>();
        // The component stays on the object after the command, so base values and modifiers set
        // here persist between commands.
        if (attributes == null) attributes = target.Transform.gameObject.AddComponent<MinecraftCommandAttributes>();
        attributes.Bind(target);
        attributes.Require(id);
        if (mode == "get")
        {
            double scale = r.Has ? r.Double(double.NegativeInfinity, double.PositiveInfinity) : 1;
            r.End();
            double value = attributes.Get(id);
            // The (int) cast drops the fraction toward zero. For example 7.9 with scale 1 returns
            // 7 while the message shows 7.9.
            return Ok("Value of attribute " + id + " for entity " + target.Name + " is " + Format(value), (int)(value * scale));
        }
        if (mode == "base")
        {
            string action = r.String();
            if (action == "set")
            {
                double value = r.Double(double.NegativeInfinity, double.PositiveInfinity);
                r.End(); attributes.SetBase(id, value);
                return Ok("Base value of attribute " + id + " for entity " + target.Name + " set to " + Format(value));
            }
            if (action == "reset")
            { r.End(); attributes.ResetBase(id); return Ok("Base value of attribute " + id + " for entity " + target.Name + " reset"); }
            if (action == "get")
            {
                double scale = r.Has ? r.Double(double.NegativeInfinity, double.PositiveInfinity) : 1;
                r.End(); double value = attributes.GetBase(id);
                return Ok("Base value of attribute " + id + " for entity " + target.Name + " is " + Format(value), (int)(value * scale));
            }
        }
        else if (mode == "modifier")
        {
            string action = r.String();
            if (action == "add")
            {
                string modifier = MinecraftCommandReader.NormalizeId(r.String());
                double amount = r.Double(double.NegativeInfinity, double.PositiveInfinity);
                string operation = r.String(); r.End();
                attributes.Add(id, modifier, amount, operation);
                return Ok("Added modifier " + modifier + " to attribute " + id + " for entity " + target.Name);
            }
            if (action == "remove")
            {
                string modifier = MinecraftCommandReader.NormalizeId(r.String()); r.End();
                attributes.Remove(id, modifier);
                return Ok("Removed modifier " + modifier + " from attribute " + id + " for entity " + target.Name);
            }
            if (action == "value")
            {
                r.Literal("get"); string modifier = MinecraftCommandReader.NormalizeId(r.String());
                double scale = r.Has ? r.Double(double.NegativeInfinity, double.PositiveInfinity) : 1;
                r.End(); double value = attributes.Modifier(id, modifier);
                return Ok("Value of modifier " + modifier + " on attribute " + id + " for entity " + target.Name + " is " + Format(value), (int)(value * scale));
            }
        }
        // Reached for an unknown mode, an unknown action under base or modifier, and for base with
        // no matching action.
        throw new MinecraftCommandException("Incorrect argument for command", r.Cursor);
    }

    /// <summary>
    /// Applies damage to one target. The optional clauses set where the damage comes from and who
    /// is credited. With `by &lt;entity&gt; from &lt;cause&gt;`, the first entity is recorded as
    /// the direct attacker for the death message, while the killer name and the NPC, player and
    /// creative flags all come from the cause.
    /// </summary>
    MinecraftCommandResult Damage(MinecraftCommandReader r)
    {
        var target = Select(r, false, true)[0];
        // The amount is read as a double limited to 0 through float.MaxValue, then narrowed to
        // float.
        float amount = (float)r.Double(0, float.MaxValue);
        // When omitted, the damage type is "minecraft:generic", and it must be listed in
        // DamageTypes.
        string damageId = r.Has ? MinecraftCommandReader.NormalizeId(r.String()) : "minecraft:generic";
        if (!MinecraftCommandRegistry.DamageTypes.Contains(damageId))
            throw new MinecraftCommandException("Can't find element '" + damageId + "' of type 'minecraft:damage_type'");
        Vector3? source = null;
        bool directNpc = false, directPlayer = false, directCreative = false;
        string killerName = null, directName = null;
        if (r.Has)
        {
            string clause = r.String();
            if (clause == "at") source = Position(r);
            else if (clause == "by")
            {
                var attacker = Select(r, false, true)[0];
                // The attacker's feet become the damage origin, which the damage calls receive as
                // the source position.
                source = attacker.FeetPosition;
                directNpc = attacker.npc != null;
                directPlayer = attacker.IsPlayer;
                directCreative = attacker.IsPlayer && attacker.player.isCreative;
                killerName = attacker.Name;
                if (r.Has)
                {
                    r.Literal("from"); var cause = Select(r, false, true)[0];
                    directName = attacker.Name; killerName = cause.Name;
                    directNpc = cause.npc != null; directPlayer = cause.IsPlayer; directCreative = cause.IsPlayer && cause.player.isCreative;
                }
            }
            else throw new MinecraftCommandException("Expected literal at or by", r.Cursor);
        }
        r.End();
        bool damaged;
        if (target.IsPlayer)
        {
            // Recorded before the damage call so that a lethal hit can build its death message
            // from this context.
            MinecraftDeathMessageContext.Record(damageId, killerName, directName);
            damaged = target.player.GetComponent<MinecraftPlayerStats>()
                .DamageByType(amount, damageId, source, directNpc);
        }
        else damaged = target.npc != null
            ? target.npc.DamageByType(amount, source, damageId, directPlayer)
            : target.entity.Damage(amount, damageId, source, directCreative);
        // A false return from any damage call is reported as invulnerable.
        if (!damaged) throw new MinecraftCommandException(Text("commands.damage.invulnerable"));
        return Ok(Text("commands.damage.success", amount, target.Name), 1);
    }

    /// <summary>
    /// Players take float.MaxValue damage of kind Void, so a player kill goes through the normal
    /// damage path. NPCs and other entities use their Kill method. The value is the target count
    /// whether or not each kill took effect.
    /// </summary>
    MinecraftCommandResult Kill(MinecraftCommandReader r)
    {
        var targets = r.Has ? Select(r) : Self();
        r.End();
        foreach (var target in targets) if (target.IsPlayer)
                target.player.GetComponent<MinecraftPlayerStats>().Damage(float.MaxValue,
                    MinecraftPlayerStats.DamageKind.Void);
            else if (target.npc != null) target.npc.Kill();
            else target.entity.Kill();
        return Ok(Text("commands.kill.success." + (targets.Count == 1 ? "single" : "multiple"), Names(targets)), targets.Count);
    }

    /// <summary>
    /// Forms: `tp &lt;entity&gt;`, `tp &lt;x y z&gt;`, `tp &lt;targets&gt; &lt;entity&gt;` and `tp
    /// &lt;targets&gt; &lt;x y z&gt;`, each with an optional `&lt;yaw pitch&gt;` or `facing ...`.
    /// The first token decides: a coordinate-like token means the executor moves, otherwise it is a
    /// selector. With nothing after that selector, it names the destination and the executor moves
    /// to it.
    /// </summary>
    MinecraftCommandResult Teleport(MinecraftCommandReader r)
    {
        List<MinecraftCommandTarget> entities = null;
        Vector3 destination;
        MinecraftCommandTarget explicitDestination = null;
        if (!CoordinateToken(r.Peek))
        {
            var selected = Select(r);
            if (!r.Has)
            {
                // A lone selector is the destination, so it must match exactly one entity.
                if (selected.Count != 1)
                    throw new MinecraftCommandException(Text("argument.entity.toomany"));
                explicitDestination = selected[0];
            }
            else entities = selected;
        }
        if (entities == null) entities = Self();
        if (explicitDestination != null) destination = explicitDestination.FeetPosition;
        else if (!CoordinateToken(r.Peek))
        {
            explicitDestination = Select(r, false, true)[0];
            destination = explicitDestination.FeetPosition;
        }
        else destination = Position(r);
        // Teleporting to an entity takes on that entity's yaw and pitch. Coordinate destinations
        // leave rotation unchanged unless rotation arguments follow.
        float? yaw = explicitDestination == null ? (float?)null : MinecraftCommandSource.YawOf(explicitDestination);
        float? pitch = explicitDestination == null ? (float?)null : explicitDestination.IsPlayer
            ? explicitDestination.player.minecraftCamera.GetComponent<MinecraftCamera>().xRotation
            : explicitDestination.Transform.eulerAngles.x;
        if (r.Has)
        {
            if (r.Peek == "facing")
            {
                r.Read();
                Vector3 destination2;
                if (r.Peek == "entity")
                {
                    r.Read(); var target = Select(r, false, true)[0];
                    destination2 = target.FeetPosition;
                    if (r.Has)
                    {
                        string anchor = r.String();
                        // The eyes anchor raises the look point by the player's eye height, or
                        // 1.62 blocks for non-players, converted to world units.
                        if (anchor == "eyes") destination2 += Vector3.up * (target.IsPlayer ? target.player.minecraftController.EyeHeight : 1.62f) * Manager.minecraftController.unitsPerBlock;
                        else if (anchor != "feet") throw new MinecraftCommandException("Invalid entity anchor");
                    }
                }
                else destination2 = Position(r);
                // Turns the look vector into yaw and pitch in degrees, with pitch positive when
                // looking down. For example a look of (1, 0, 1) gives yaw 45 and pitch 0, and (0,
                // 1, 0) gives pitch -90.
                var look = destination2 - destination;
                yaw = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
                pitch = -Mathf.Atan2(look.y, new Vector2(look.x, look.z).magnitude) * Mathf.Rad2Deg;
            }
            else
            {
                // The two rotation tokens are re-read from the text ReadCoordinates returns, which
                // has already rejected local "^" values. Yaw is resolved against the negated
                // source yaw and negated back, so the typed yaw and the stored yaw use opposite
                // signs.
                var rotation = new MinecraftCommandReader(ReadCoordinates(r, 2));
                yaw = -(float)MinecraftCommandReader.Coordinate(rotation.String(), -Source.Yaw);
                pitch = (float)MinecraftCommandReader.Coordinate(rotation.String(), Source.Pitch);
            }
        }
        r.End();
        float scale = Manager.minecraftController.unitsPerBlock;
        // Destinations are checked in blocks after dividing by unitsPerBlock: at most 30,000,000
        // horizontally and 20,000,000 vertically. The check runs before anything moves, so an
        // out-of-range destination teleports nobody.
        if (Mathf.Abs(destination.x / scale) > 30000000 || Mathf.Abs(destination.z / scale) > 30000000 ||
            Mathf.Abs(destination.y / scale) > 20000000)
            throw new MinecraftCommandException(Text("commands.teleport.invalidPosition"));
        foreach (var target in entities)
        {
            // Players are taken off every kind of mount before the teleport, so they do not stay
            // attached to a vehicle left behind. The camera is snapped afterwards so the view does
            // not slide from the old spot.
            if (target.IsPlayer)
            {
                target.player.GetComponent<MinecraftCushions>()?.Dismount();
                target.player.GetComponent<MinecraftBoats>()?.Dismount();
                target.player.GetComponent<MinecraftRails>()?.Dismount();
                target.player.GetComponent<MinecraftEntityWorld>()?.DismountHappyGhast();
                target.player.GetComponent<MinecraftEntityWorld>()?.DismountLlama();
                target.player.GetComponent<MinecraftEntityWorld>()?.DismountAnimal();
                target.player.minecraftController.Teleport(destination);
                if (yaw.HasValue) target.Transform.rotation = Quaternion.Euler(0, yaw.Value, 0);
                if (pitch.HasValue)
                {
                    var camera = target.player.minecraftCamera.GetComponent<MinecraftCamera>();
                    camera.SyncRotation(pitch.Value);
                }
                target.player.minecraftCamera.GetComponent<MinecraftCamera>().SnapToTarget();
            }
            else
            {
                if (target.npc != null)
                {
                    // NPCs are only taken off boats and happy ghasts before moving; other mounts
                    // are not touched here.
                    Manager.GetComponent<MinecraftBoats>()?.DismountNpc(target.npc);
                    Manager.GetComponent<MinecraftEntityWorld>()?.DismountHappyGhastNpc(target.npc);
                    target.npc.TeleportFeet(destination);
                }
                else target.entity.TeleportFeet(destination);
                if (yaw.HasValue)
                {
                    // Vehicles take yaw through their owners. Boats use SetYaw; minecarts get the
                    // yaw stored and are then placed again with TeleportCart so the cart's own
                    // data agrees. Everything else just has its transform turned.
                    var boat = target.Transform.GetComponent<MinecraftBoat>();
                    var minecart = target.Transform.GetComponent<MinecraftMinecart>();
                    if (boat != null) boat.Owner.SetYaw(boat.Data, yaw.Value);
                    else if (minecart != null) { minecart.Data.yaw = yaw.Value; minecart.Owner.TeleportCart(minecart.Data, destination); }
                    else target.Transform.rotation = Quaternion.Euler(0, yaw.Value, 0);
                }
            }
        }
        // Coordinates in the message are in blocks, shown with up to three decimals by Format.
        if (explicitDestination == null)
            return Ok(Text("commands.teleport.success.location." + (entities.Count == 1 ? "single" : "multiple"),
                Names(entities), Format(destination.x / scale), Format(destination.y / scale), Format(destination.z / scale)), entities.Count);
        return Ok(Text("commands.teleport.success.entity." + (entities.Count == 1 ? "single" : "multiple"),
            Names(entities), explicitDestination.Name), entities.Count);
    }

    /// <summary>
    /// Reads exactly three tokens and returns a world-unit position. Local "^" coordinates must be
    /// used on all three or none. They are offsets turned by the source's yaw then pitch from the
    /// anchored (feet or eyes) position, with x negated. World coordinates go through Coordinate
    /// with the source's feet in blocks as the base; x and z pass an extra true flag and y does
    /// not.
    /// </summary>
    public Vector3 Position(MinecraftCommandReader r)
    {
        string x = r.Read().text, y = r.Read().text, z = r.Read().text;
        float unit = Manager.minecraftController.unitsPerBlock;
        var feet = Source.Position / unit;
        bool local = x.StartsWith("^") || y.StartsWith("^") || z.StartsWith("^");
        if (local)
        {
            if (!x.StartsWith("^") || !y.StartsWith("^") || !z.StartsWith("^"))
                throw new MinecraftCommandException("Cannot mix world & local coordinates");

            // Yaw is applied after pitch, so ^ ^ ^1 points straight along the source's facing,
            // including up or down.
            Quaternion rotation = Quaternion.Euler(0, Source.Yaw, 0) * Quaternion.Euler(Source.Pitch, 0, 0);
            Vector3 anchor = Source.AnchoredPosition(unit) / unit;
            Vector3 offset = new Vector3(-(float)MinecraftCommandReader.Coordinate(x, 0),
                (float)MinecraftCommandReader.Coordinate(y, 0),
                (float)MinecraftCommandReader.Coordinate(z, 0));
            // The anchor and offset are in blocks and converted back to world units here, so
            // callers work with one unit system.
            return (anchor + rotation * offset) * unit;
        }

        return new Vector3((float)MinecraftCommandReader.Coordinate(x, feet.x, true), (float)MinecraftCommandReader.Coordinate(y, feet.y), (float)MinecraftCommandReader.Coordinate(z, feet.z, true)) * unit;
    }

    static bool CoordinateToken(string text)
    {
        return text.Length > 0 && (text[0] == '~' || text[0] == '^' || text[0] == '-' || text[0] == '+' || text[0] == '.' || char.IsDigit(text[0]));
    }

    /// <summary>
    /// add and set need an amount, and the unit defaults to points. query needs exactly one target
    /// and an explicit unit, because its default unit is the empty string, which the check below
    /// rejects. add allows negative amounts; set needs zero or more. The value reported is the
    /// target count, or the queried number for query.
    /// </summary>
    MinecraftCommandResult Experience(MinecraftCommandReader r)
    {
        string mode = r.String();
        if (!new[] { "add", "set", "query" }.Contains(mode))
            throw new MinecraftCommandException("Expected literal add, set or query", r.Cursor);
        var targets = Select(r, true, mode == "query");
        int amount = mode == "query" ? 0 : r.Int(mode == "set" ? 0 : int.MinValue, int.MaxValue);
        string unit = r.Has ? r.String() : mode == "query" ? "" : "points";
        if (unit != "points" && unit != "levels")
            throw new MinecraftCommandException("Expected literal points or levels", r.Cursor);
        r.End();
        if (mode == "query")
        {
            var progress = targets[0].player.GetComponent<MinecraftExperience>();
            int value = unit == "levels" ? progress.Level : progress.Points;
            return Ok(Text("commands.experience.query." + unit, targets[0].Name, value), value);
        }
        // Setting points fails only when the amount is at least the cost of the current level for
        // every target. If any target could hold that many points, the loop runs for all of them.
        if (mode == "set" && unit == "points" &&
            targets.All(t => amount >= MinecraftExperience.CostForLevel(
                t.player.GetComponent<MinecraftExperience>().Level)))
            throw new MinecraftCommandException(Text("commands.experience.set.points.invalid"));
        foreach (var target in targets)
        {
            var progress = target.player.GetComponent<MinecraftExperience>();
            if (mode == "add")
            {
                if (unit == "levels") progress.AddLevels(amount);
                else progress.AddPoints(amount);
            }
            else if (unit == "levels") progress.SetLevels(amount);
            else progress.SetPoints(amount);
        }
        // The message key is built from the mode and unit, for example
        // commands.experience.add.levels.success.single.
        return Ok(Text("commands.experience." + mode + "." + unit + ".success." +
            (targets.Count == 1 ? "single" : "multiple"), amount, Names(targets)), targets.Count);
    }

    /// <summary>
    /// With no argument it reports the current difficulty, returning its enum value. Hardcore
    /// sessions accept only Hard, and choosing the difficulty already set is a failure.
    /// </summary>
    MinecraftCommandResult Difficulty(MinecraftCommandReader r)
    {
        var stats = Manager.GetComponent<MinecraftPlayerStats>();
        if (!r.Has) return Ok(Text("commands.difficulty.query", Text("options.difficulty." + stats.difficulty.ToString().ToLowerInvariant())), (int)stats.difficulty);
        string id = r.String(); r.End();
        if (!new[] { "peaceful", "easy", "normal", "hard" }.Contains(id)) throw new MinecraftCommandException("Incorrect argument for command");
        // The name was already checked against the four lowercase names, so this parse is expected
        // to succeed. The ignore-case flag covers the enum's own member casing.
        var difficulty = (MinecraftPlayerStats.Difficulty)Enum.Parse(typeof(MinecraftPlayerStats.Difficulty), id, true);
        if (MinecraftSessionOptions.IsHardcore && difficulty != MinecraftPlayerStats.Difficulty.Hard)
            throw new MinecraftCommandException("Difficulty is locked to Hard in Hardcore.");
        if (stats.difficulty == difficulty)
            throw new MinecraftCommandException(Text("commands.difficulty.failure",
                Text("options.difficulty." + id)));
        stats.difficulty = difficulty;
        return Ok(Text("commands.difficulty.success", Text("options.difficulty." + id)), (int)difficulty);
    }

    /// <summary>
    /// The rule id is normalized and must carry the "minecraft:" prefix, which is then cut off (10
    /// characters) to look the rule up. For example "minecraft:max_block_modifications" becomes
    /// "max_block_modifications". Integer rules accept values of 0 or more, except that one, which
    /// needs at least 1. Setting the value already stored is a failure.
    /// </summary>
    MinecraftCommandResult GameRule(MinecraftCommandReader r)
    {
        string id = MinecraftCommandReader.NormalizeId(r.String());
        if (!id.StartsWith("minecraft:"))
            throw new MinecraftCommandException("Unknown or unavailable game rule '" + id + "'");
        id = id.Substring(10);
        if (!MinecraftCommandRules.Keys.Contains(id))
            throw new MinecraftCommandException("Unknown or unavailable game rule '" + id + "'");
        if (MinecraftCommandRules.IsInteger(id))
        {
            int current = MinecraftCommandRules.GetInt(id);
            // The query form returns the value itself as the result value.
            if (!r.Has) return Ok(Text("commands.gamerule.query", id, current), current);
            int value = r.Int(id == "max_block_modifications" ? 1 : 0, int.MaxValue);
            r.End();
            if (current == value) throw new MinecraftCommandException(Text("commands.gamerule.not_set", id, value));
            MinecraftCommandRules.SetInt(id, value);
            return Ok(Text("commands.gamerule.set", id, value), value);
        }
        bool currentBool = MinecraftCommandRules.GetBool(id);
        // Boolean queries return 1 for true and 0 for false, with lowercase text.
        if (!r.Has) return Ok(Text("commands.gamerule.query", id,
            currentBool.ToString().ToLowerInvariant()), currentBool ? 1 : 0);
        bool booleanValue = r.Bool(); r.End();
        if (currentBool == booleanValue)
            throw new MinecraftCommandException(Text("commands.gamerule.not_set", id,
                booleanValue.ToString().ToLowerInvariant()));
        MinecraftCommandRules.SetBool(id, booleanValue);
        return Ok(Text("commands.gamerule.set", id, booleanValue.ToString().ToLowerInvariant()),
            booleanValue ? 1 : 0);
    }

    /// <summary>
    /// list merges every target's tags without duplicates. add skips targets that already hold 1024
    /// tags or already hold the tag. remove counts only targets that had it. The value is the
    /// number of targets actually changed, and zero is a failure.
    /// </summary>
    MinecraftCommandResult Tag(MinecraftCommandReader r)
    {
        var targets = Select(r);
        string mode = r.String();
        if (mode == "list")
        {
            // The list form reports the number of distinct tags as its value. An empty union picks
            // the "empty" message instead of the success one.
            r.End(); string[] tags = targets.SelectMany(t => t.Tags.Tags).Distinct().ToArray();
            return Ok(Text("commands.tag.list." + (targets.Count == 1 ? "single" : "multiple") + "." +
                (tags.Length == 0 ? "empty" : "success"), Names(targets), tags.Length,
                string.Join(", ", tags)), tags.Length);
        }
        if (mode != "add" && mode != "remove")
            throw new MinecraftCommandException("Expected literal add, remove or list", r.Cursor);
        string tag = r.String(); r.End();
        int changed = 0;
        foreach (var target in targets) if (mode == "add")
            {
                if (target.Tags.Tags.Count < 1024 && target.Tags.Tags.Add(tag)) changed++;
            }
            else if (target.Tags.Tags.Remove(tag)) changed++;
        if (changed == 0) throw new MinecraftCommandException(Text("commands.tag." + mode + ".failed"));
        return Ok(Text("commands.tag." + mode + ".success." + (targets.Count == 1 ? "single" : "multiple"),
            tag, Names(targets)), changed);
    }

    /// <summary>
    /// The message body is the raw rest of the input from the reader's cursor, so spacing and
    /// punctuation survive. The token index is then moved to the end so later End checks pass. The
    /// whispering forms and tellraw take a player selector first; tellraw's body is rendered as a
    /// text component.
    /// </summary>
    MinecraftCommandResult Message(string command, MinecraftCommandReader r)
    {
        List<MinecraftCommandTarget> targets = null;
        if (command == "tell" || command == "msg" || command == "w" || command == "tellraw") targets = Select(r, true);
        // When nothing follows, Read is called on the empty reader anyway, so a missing message is
        // reported like any other missing argument.
        if (!r.Has) r.Read();
        string body = r.Input.Substring(r.Cursor); r.Index = r.Tokens.Count;
        if (command == "tellraw") body = TextComponent(body);
        // Speaks as the current executor if there is one, so `execute as` changes the speaker;
        // otherwise the source's own name is used.
        string source = Source.Executor != null ? Source.Executor.Name : Source.Name;
        string message = command == "say" ? "[" + source + "] " + body
            : command == "me" ? "* " + source + " " + body
            : command == "tellraw" ? body
            : "You whisper to " + Names(targets) + ": " + body;
        // With a message sink, such as chat, the message is delivered there and the returned text
        // is empty. Whispers are rewritten as received text: "<source> whispers to you: ...".
        if (Source.MessageSink != null)
        {
            if (command == "tell" || command == "msg" || command == "w")
                message = source + " whispers to you: " + body;
            Source.MessageSink(message); return Ok("", 1);
        }
        return Ok(message);
    }

    /// <summary>
    /// Errors raised without a position are placed at the '[' of the component list, or at the
    /// token start when there is no bracket. For example "stone[x]" starting at column 5 puts the
    /// marker at column 10.
    /// </summary>
    public static MinecraftItemStack ParseItem(MinecraftCommandToken token)
    {
        try { return ParseItemCore(token); }
        catch (MinecraftCommandException error)
        {
            if (error.Cursor >= 0) throw;
            throw new MinecraftCommandException(error.Message,
                token.start + Math.Max(0, token.text.IndexOf('[')));
        }
    }

    /// <summary>
    /// Splits the token at the first '[' into the item id and an optional component list. Each
    /// component is checked against an allow-list and its own parser. The raw value is stored on
    /// the stack, rewritten in a few cases, and damage and enchantments are also copied into typed
    /// fields. The finished stack is checked as a whole at the end.
    /// </summary>
    static MinecraftItemStack ParseItemCore(MinecraftCommandToken token)
    {
        string text = token.text; int bracket = text.IndexOf('[');
        string itemText = bracket < 0 ? text : text.Substring(0, bracket);
        string id = MinecraftCommandReader.NormalizeId(itemText);
        MinecraftItemDefinition definition;
        // An id written without a namespace that the registry does not know is tried again with
        // "school:" in front, and on success the registry's own id is used.
        if (!itemText.Contains(":") && !MinecraftItemRegistry.TryGet(id, out definition)
            && MinecraftItemRegistry.TryGet("school:" + itemText, out definition)) id = definition.id;
        if (!MinecraftItemRegistry.TryGet(id, out definition))
            throw new MinecraftCommandException(Text("argument.item.id.invalid", id), token.start);
        var stack = new MinecraftItemStack(id, 1);
        if (bracket >= 0)
        {
            // Anything after the closing bracket, or a missing bracket, leaves the last character
            // not ']', and the marker points at the token end.
            if (text[text.Length - 1] != ']') throw new MinecraftCommandException("Expected ']'", token.end);
            var components = MinecraftCommandReader.SplitTopLevel(text.Substring(bracket + 1, text.Length - bracket - 2), ',');
            for (int i = 0; i < components.Count; i++)
            {
                string component = components[i];
                // An empty entry is allowed only in the last position, as a trailing comma.
                // "[damage=1,]" parses, while "[,damage=1]" fails.
                if (component.Length == 0) { if (i != components.Count - 1) throw new MinecraftCommandException("Expected component", token.start + bracket + 1); continue; }
                // Checks run in this order: repeated key, removal request, then the missing '='. A
                // repeated "!key" is therefore reported as repeated rather than as a removal.
                bool remove = component[0] == '!';
                int equals = component.IndexOf('=');
                string key = MinecraftCommandReader.NormalizeId(remove ? component.Substring(1) : equals < 0 ? component : component.Substring(0, equals).Trim());
                if (stack.components.ContainsKey(key)) throw new MinecraftCommandException("Repeated component '" + key + "'", token.start + bracket + 1);
                if (remove) throw new MinecraftCommandException("Removing component '" + key + "' is not supported by the school item system", token.start + bracket + 1);
                if (equals < 0) throw new MinecraftCommandException("Expected '='", token.start + bracket + 1);
                string value = component.Substring(equals + 1).Trim();
                // Components outside this list are rejected before their values are looked at, so
                // a key only reaches the branches below when it is allowed here.
                if (!new[] { "minecraft:damage", "minecraft:max_damage", "minecraft:repair_cost", "minecraft:max_stack_size", "minecraft:enchantments", "minecraft:stored_enchantments", "minecraft:dyed_color", "minecraft:suspicious_stew_effects", "minecraft:unbreakable", "minecraft:custom_name", "minecraft:potion_contents", "minecraft:potion_duration_scale", "minecraft:fireworks", "minecraft:banner_patterns", "minecraft:base_color", "minecraft:debug_stick_state", "minecraft:container", "minecraft:jukebox_playable", "minecraft:instrument", "minecraft:painting/variant", "minecraft:bucket_entity_data", "minecraft:sulfur_cube_content", "minecraft:axolotl/variant", "minecraft:salmon/size", "minecraft:pot_decorations", "minecraft:brewing_fuel" }.Contains(key))
                    throw new MinecraftCommandException("Component '" + key + "' is not supported by the school item system", token.start + bracket + 1);
                // Each enchantment must exist and have a level from 1 to 255. Only
                // minecraft:enchantments is copied into stack.enchantments; stored enchantments
                // are kept only as raw component text.
                if (key == "minecraft:enchantments" || key == "minecraft:stored_enchantments")
                {
                    foreach (var enchantment in ComponentMap(value))
                    {
                        string enchId = MinecraftCommandReader.NormalizeId(enchantment.Key);
                        if (MinecraftCommandRegistry.GetEnchantment(enchId) == null)
                            throw new MinecraftCommandException("Unknown enchantment '" + enchId + "'");
                        int level;
                        if (!TrySnbtInt(enchantment.Value, out level) || level < 1 || level > 255)
                            throw new MinecraftCommandException("Enchantment level must be between 1 and 255");
                        if (key == "minecraft:enchantments") stack.enchantments[enchId] = level;
                    }
                }
                else if (key == "minecraft:damage" || key == "minecraft:max_damage" ||
                    key == "minecraft:max_stack_size" || key == "minecraft:repair_cost")
                {
                    int number;
                    // Damage and repair cost may be 0; max damage and max stack size must be at
                    // least 1, and max stack size at most 99. The stored value is rewritten as a
                    // plain integer, so "5s" is stored as "5".
                    if (!TrySnbtInt(value, out number) ||
                        number < (key == "minecraft:damage" || key == "minecraft:repair_cost" ? 0 : 1) ||
                        (key == "minecraft:max_stack_size" && number > 99))
                        throw new MinecraftCommandException("Invalid value for component '" + key + "'");
                    if (key == "minecraft:damage") stack.damage = number;
                    value = number.ToString(CultureInfo.InvariantCulture);
                }
                else if (key == "minecraft:custom_name" || key == "minecraft:item_name")
                {
                    // The rendered text is thrown away. This call only makes a malformed name fail
                    // now instead of when the item is displayed.
                    TextComponent(value);
                }
                else if (key == "minecraft:potion_contents")
                {
                    ValidatePotion(value);
                }
                else if (key == "minecraft:potion_duration_scale")
                {
                    ValidatePotionDurationScale(value);
                }
                else if (key == "minecraft:fireworks")
                {
                    ValidateFireworks(value);
                }
                else if (key == "minecraft:suspicious_stew_effects")
                    MinecraftItemUse.StewEffects(new MinecraftItemStack("suspicious_stew", 1)
                        { components = { [key] = value } }).ToArray();
                else if (key == "minecraft:dyed_color")
                {
                    int color;
                    if (!MinecraftItemTintTextures.TryRgbColor(value, out color))
                        throw new MinecraftCommandException("Expected an integer color or a three-channel RGB vector");
                }
                else if (key == "minecraft:banner_patterns")
                    MinecraftBanner.ParsePatterns(value);
                else if (key == "minecraft:base_color")
                    MinecraftBanner.ParseColor(value);
                else if (key == "minecraft:container")
                    MinecraftContainerContents.Parse(value, 256);
                else if (key == "minecraft:pot_decorations")
                    MinecraftPotDecorations.Parse(value);
                else if (key == "minecraft:brewing_fuel")
                {
                    int remaining;
                    float efficiency;
                    MinecraftContainers.DecodeBrewingFuel(value, out remaining, out efficiency);
                }
                else if (key == "minecraft:jukebox_playable")
                {
                    if (!MinecraftContainerData.ValidSong(value))
                        throw new MinecraftCommandException("Unknown jukebox song");
                }
                else if (key == "minecraft:debug_stick_state")
                {
                    MinecraftDebugStick.ValidateComponent(value);
                }
                else if (key == "minecraft:painting/variant")
                {
                    // The validated variant replaces the typed text and is stored quoted, so later
                    // readers see one spelling.
                    value = "\"" + MinecraftPaintings.ValidateVariant(value) + "\"";
                }
                else if (key == "minecraft:bucket_entity_data")
                {
                    ComponentMap(value);
                }
                else if (key == "minecraft:sulfur_cube_content")
                {
                    // The content is decoded only to prove it is a valid item; the raw text is
                    // what gets stored.
                    MinecraftContainerContents.DecodeItem(value);
                }
                else if (key == "minecraft:axolotl/variant")
                    MobVariant(value, "lucy", "wild", "gold", "cyan", "blue");
                else if (key == "minecraft:salmon/size")
                    MobVariant(value, "small", "medium", "large");
                else if (key == "minecraft:instrument")
                    value = "\"" + MinecraftInstruments.Validate(value) + "\"";
                else if (key == "minecraft:unbreakable" && ComponentMap(value).Count != 0)
                    throw new MinecraftCommandException("Unbreakable is an empty component: use unbreakable={}");
                // Values are stored raw except where a branch above rewrote them, which keeps them
                // readable by the same parsers later.
                stack.components[key] = value;
            }
        }
        // A stack cannot be both damageable and stackable. For example giving a tool
        // max_stack_size=16 fails when its MaxDamage is above zero.
        if (stack.MaxDamage > 0 && stack.MaxStack > 1)
            throw new MinecraftCommandException("Item cannot have both max_damage and max_stack_size greater than 1");
        return stack;
    }

    /// <summary>
    /// Only the potion, custom_effects and custom_color fields are allowed. The potion id must
    /// exist, and the color must be an SNBT integer. Each custom effect is a compound with a valid
    /// id, an optional integer duration, an amplifier from 0 to 255, and flags written exactly as
    /// true, false, 1b or 0b, which is stricter than SummonBool.
    /// </summary>
    static void ValidatePotion(string raw)
    {
        var fields = MinecraftItemUse.PotionContents(raw);
        if (fields.Keys.Any(k => k != "potion" && k != "custom_effects" && k != "custom_color"))
            throw new MinecraftCommandException("That potion component field is not supported by the school potion system");
        string value;
        if (fields.TryGetValue("potion", out value))
        {
            string id = MinecraftCommandReader.NormalizeId(SnbtString(value));
            if (MinecraftItemUse.FindPotion(id) == null)
                throw new MinecraftCommandException("Unknown potion '" + id + "'");
        }
        if (fields.TryGetValue("custom_color", out value) && !TrySnbtInt(value, out int customColor))
            throw new MinecraftCommandException("Invalid potion color");
        if (fields.TryGetValue("custom_effects", out value))
        {
            // custom_effects must be a bracketed list. Blank entries, such as a trailing comma,
            // are skipped.
            if (value.Length < 2 || value[0] != '[' || value[value.Length - 1] != ']')
                throw new MinecraftCommandException("Expected list of custom potion effects");
            foreach (var effect in MinecraftCommandReader.SplitTopLevel(value.Substring(1, value.Length - 2), ','))
            {
                if (effect.Length == 0) continue;
                var fields2 = ComponentMap(effect);
                if (fields2.Keys.Any(k => k != "id" && k != "duration" && k != "amplifier" && k != "show_particles" && k != "ambient" && k != "show_icon"))
                    throw new MinecraftCommandException("That custom potion effect field is not supported by the school effect system");
                string raw2;
                if (!fields2.TryGetValue("id", out raw2) || !MinecraftPlayerEffects.IsValid(SnbtString(raw2)))
                    throw new MinecraftCommandException("Unknown or missing potion effect id");
                int number;
                if (fields2.TryGetValue("duration", out raw2) && !TrySnbtInt(raw2, out number))
                    throw new MinecraftCommandException("Invalid effect duration");
                if (fields2.TryGetValue("amplifier", out raw2) && (!TrySnbtInt(raw2, out number) || number < 0 || number > 255))
                    throw new MinecraftCommandException("Effect amplifier must be between 0 and 255");
                foreach (string flag in new[] { "show_particles", "ambient", "show_icon" })
                    if (fields2.TryGetValue(flag, out raw2) && raw2 != "true" && raw2 != "false" && raw2 != "1b" && raw2 != "0b")
                        throw new MinecraftCommandException("Invalid " + flag + " boolean");
            }
        }
    }

    /// <summary>
    /// Strips one trailing b, s or l suffix, in either case, and parses the rest as a signed 32-bit
    /// integer with no spaces allowed. Byte values must fit -128 to 127 and short values -32768 to
    /// 32767; long or unsuffixed values only need to fit an int. For example "200b" fails, "200s"
    /// gives 200 and "5L" gives 5. The out value can be set even when the result is false.
    /// </summary>
    public static bool TrySnbtInt(string text, out int value)
    {
        value = 0;
        if (string.IsNullOrEmpty(text)) return false;
        char suffix = text[text.Length - 1];
        if ("bBsSlL".IndexOf(suffix) >= 0) text = text.Substring(0, text.Length - 1);
        if (!int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value)) return false;
        if (suffix == 'b' || suffix == 'B') return value >= -128 && value <= 127;
        return (suffix != 's' && suffix != 'S') || (value >= -32768 && value <= 32767);
    }

    /// <summary>
    /// Parses one SNBT compound level into raw value strings, leaving nested values for callers to
    /// parse. The key is everything before the first colon that is outside quotes, so
    /// "{a:1,'b:c':2}" gives the keys a and b:c. A trailing comma is allowed, while empty keys,
    /// duplicate keys and empty values fail.
    /// </summary>
    public static Dictionary<string, string> ComponentMap(string raw)
    {
        if (raw.Length < 2 || raw[0] != '{' || raw[raw.Length - 1] != '}') throw new MinecraftCommandException("Expected compound tag");
        MinecraftCommandReader.Tokenize(raw, false);
        var entries = MinecraftCommandReader.SplitTopLevel(raw.Substring(1, raw.Length - 2), ',');
        var result = new Dictionary<string, string>();
        for (int i = 0; i < entries.Count; i++)
        {
            string entry = entries[i];
            if (entry.Length == 0) { if (i != entries.Count - 1) throw new MinecraftCommandException("Expected compound key"); continue; }
            int colon = -1; char quote = '\0'; bool escaped = false;
            for (int j = 0; j < entry.Length; j++)
            {
                char c = entry[j];
                if (quote != 0) { if (escaped) escaped = false; else if (c == '\\') escaped = true; else if (c == quote) quote = '\0'; continue; }
                // Quote tracking skips colons inside quoted keys. Backslash escapes are honored
                // only inside quotes.
                if (c == '\'' || c == '"') quote = c; else if (c == ':') { colon = j; break; }
            }
            // A colon at position 0, as in ":5", fails here along with a missing colon, before the
            // key is decoded.
            if (colon < 1) throw new MinecraftCommandException("Expected ':'");
            // Keys use the looser map-key rule of SnbtString, so names like "1" or "a.b" are
            // allowed unquoted.
            string key = SnbtString(entry.Substring(0, colon).Trim(), true);
            if (key.Length == 0) throw new MinecraftCommandException("Empty compound key");
            if (result.ContainsKey(key)) throw new MinecraftCommandException("Duplicate key '" + key + "'");
            string value = entry.Substring(colon + 1).Trim();
            if (value.Length == 0) throw new MinecraftCommandException("Expected value for '" + key + "'");
            result[key] = value;
        }
        return result;
    }

    /// <summary>
    /// Up to three decimals with invariant formatting: 2.5 shows as "2.5", 1.23456 as "1.235" and 3
    /// as "3".
    /// </summary>
    static string Format(double n) { return n.ToString("0.###", CultureInfo.InvariantCulture); }

    /// <summary>
    /// Works in two phases. Parsing collects clauses until `run`, whose text is checked by a
    /// syntax-only nested dispatcher. The syntax-only path returns after parsing. Execution then
    /// starts from one copy of the source and turns each clause into a new list of contexts,
    /// forking, moving or dropping them. The subcommand then runs once per surviving context.
    /// </summary>
    MinecraftCommandResult ExecuteContext(MinecraftCommandReader reader)
    {
        var clauses = new List<ExecuteStep>();
        string command = null;
        int commandOffset = 0;
        bool selectorTestPerformed = false;
        while (reader.Has)
        {
            var token = reader.Read();
            var step = new ExecuteStep { kind = token.text };
            switch (step.kind)
            {
                case "run":
                    // A `run` with nothing after it reads the empty reader, so the missing
                    // subcommand is reported like any missing argument.
                    if (!reader.Has) reader.Read();
                    commandOffset = reader.Cursor;
                    // The subcommand is kept as the raw rest of the input, so its own parser sees
                    // its original spacing.
                    command = reader.Input.Substring(commandOffset);
                    string subcommand = reader.Peek;
                    // Only verbs with Usage entries may follow run. Others are rejected at the
                    // subcommand's first column.
                    if (!Usage.ContainsKey(subcommand))
                        throw new MinecraftCommandException("Unknown or incomplete command, see below for error", commandOffset);
                    var validation = new MinecraftCommandDispatcher(Manager, Source,
                        executionDepth + 1, true).Execute(command);
                    if (!validation.success)
                        throw new MinecraftCommandException(validation.message,
                            validation.cursor >= 0 ? commandOffset + validation.cursor : commandOffset);
                    // Moving the token index to the end lets the outer End check pass after the
                    // subcommand text was taken as raw text.
                    reader.Index = reader.Tokens.Count; break;
                // `as` and `at` only save the selector token. ValidateExecuteSelector checks its
                // syntax now, but matching waits until each context is processed.
                case "as": case "at":
                    step.target = reader.Read();
                    ValidateExecuteSelector(step.target);
                    selectorTestPerformed = true;
                    break;
                case "positioned":
                    // `positioned as <entity>` takes its position from the entity. It stores
                    // argument "as" so the run phase treats it as a selector clause.
                    if (reader.Peek == "as")
                    {
                        reader.Read();
                        step.argument = "as";
                        step.target = reader.Read();
                        ValidateExecuteSelector(step.target);
                        selectorTestPerformed = true;
                        break;
                    }
                    // Heightmap positioning is rejected at the word's column.
                    if (reader.Peek == "over") throw new MinecraftCommandException("Heightmap positioning requires a Minecraft world service that this school does not provide", reader.Cursor);
                    step.coordinates = ReadCoordinates(reader, step.kind == "rotated" ? 2 : 3);
                    break;
                case "rotated":
                    if (reader.Peek == "as")
                    {
                        reader.Read();
                        step.argument = "as";
                        step.target = reader.Read();
                        ValidateExecuteSelector(step.target);
                        selectorTestPerformed = true;
                        break;
                    }
                    step.coordinates = ReadCoordinates(reader, 2);
                    break;
                case "facing":
                    // `facing entity <target> <anchor>` needs the anchor word; plain `facing`
                    // takes three coordinates.
                    if (reader.Peek == "entity")
                    {
                        reader.Read(); step.argument = "entity"; step.target = reader.Read();
                        ValidateExecuteSelector(step.target); step.eyes = ReadAnchor(reader); selectorTestPerformed = true;
                    }
                    else step.coordinates = ReadCoordinates(reader, 3);
                    break;
                case "anchored": step.eyes = ReadAnchor(reader); break;
                // The axis letters must be non-empty, use only x, y and z, and have no repeats.
                // For example "xz" is accepted and "xx" fails.
                case "align": step.argument = reader.String();
                    if (step.argument.Length == 0 || step.argument.Any(c => "xyz".IndexOf(c) < 0) ||
                        step.argument.Distinct().Count() != step.argument.Length)
                        throw new MinecraftCommandException("Invalid swizzle, expected combination of x, y and z", reader.Cursor);
                    break;
                case "if": case "unless":
                    step.argument = reader.String();
                    // Only the entity condition is supported; block, score, data and the other
                    // conditions fail at the condition word.
                    if (step.argument != "entity")
                        throw new MinecraftCommandException("Execute condition '" + step.argument + "' requires a Minecraft world data service that this school does not provide", reader.Cursor);
                    step.target = reader.Read();
                    ValidateExecuteSelector(step.target);
                    selectorTestPerformed = true;
                    break;
                case "store": case "in": case "summon": case "on":
                    throw new MinecraftCommandException("Execute branch '" + step.kind + "' requires a Minecraft world service that this school does not provide", token.start);
                default:
                    throw new MinecraftCommandException("Incorrect argument for command", token.start);
            }
            // run ends parsing and is not added as a clause, so clauses holds only the modifiers
            // and conditions before it.
            if (command != null) break;
            clauses.Add(step);
        }
        // Without run, the chain must end in if or unless so it still gives a test result.
        // "execute as @a" alone is incomplete.
        if (command == null && (clauses.Count == 0 || clauses.Last().kind != "if" && clauses.Last().kind != "unless"))
            throw new MinecraftCommandException("Unknown or incomplete command, see below for error", reader.Cursor);
        if (syntaxOnly) return Ok("", 0);
        // Working on copies keeps the dispatcher's own Source unchanged by the clauses.
        List<MinecraftCommandSource> contexts = new List<MinecraftCommandSource> { Source.Copy() };
        int passed = 0;
        foreach (var clause in clauses)
        {
            var next = new List<MinecraftCommandSource>();
            // passed is reset for every clause, so the count reported by a condition-only chain
            // comes from the last clause alone.
            passed = 0;
            foreach (var context in contexts)
            {
                if (clause.kind == "if" || clause.kind == "unless")
                {
                    // Selectors are matched per context, so relative selectors follow each
                    // context's position and executor.
                    int matches = SelectContext(context, clause.target).Count;
                    bool pass = (clause.kind == "if") ? matches > 0 : matches == 0;
                    // if adds the number of matches, and unless adds 1 per passing context. For
                    // example "if entity @e[type=cow]" with three cows counts 3.
                    if (pass) { next.Add(context); passed += clause.kind == "if" ? matches : 1; }
                    continue;
                }
                // Selector clauses fork one copy per matched entity. A context whose selector
                // matches nothing is dropped, which ends its chain.
                if (clause.kind == "as" || clause.kind == "at" || clause.argument == "as" || clause.argument == "entity")
                {
                    foreach (var target in SelectContext(context, clause.target))
                    {
                        var source = context.Copy();
                        // as changes only the executor, at takes position and rotation, positioned
                        // and rotated "as" take one of them, and facing entity aims at the
                        // target's feet or eyes.
                        if (clause.kind == "as") source.Executor = target;
                        else if (clause.kind == "at")
                        {
                            source.Position = target.FeetPosition;
                            source.Yaw = MinecraftCommandSource.YawOf(target);
                            source.Pitch = MinecraftCommandSource.PitchOf(target);
                        }
                        else if (clause.kind == "positioned") source.Position = target.FeetPosition;
                        else if (clause.kind == "rotated") { source.Yaw = MinecraftCommandSource.YawOf(target); source.Pitch = MinecraftCommandSource.PitchOf(target); }
                        else Face(source, target.FeetPosition + (clause.eyes ? Vector3.up * MinecraftCommandSource.EyeHeight(target) * Manager.minecraftController.unitsPerBlock : Vector3.zero));
                        next.Add(source);
                    }
                }
                else
                {
                    // Non-selector clauses map each context to one copy. The temporary dispatcher
                    // fixed on that context makes relative and local coordinates resolve against
                    // it rather than against the outer Source.
                    var copy = context.Copy();
                    var argument = new MinecraftCommandDispatcher(Manager, context, executionDepth + 1);
                    // An explicit position also switches the anchor back to feet for the copy.
                    if (clause.kind == "positioned") { copy.Position = argument.Position(new MinecraftCommandReader(clause.coordinates)); copy.Eyes = false; }
                    else if (clause.kind == "rotated")
                    {
                        var rotation = new MinecraftCommandReader(clause.coordinates);
                        // Rotation uses the same sign handling as teleport: yaw is resolved
                        // against the negated context yaw and then negated back.
                        copy.Yaw = -(float)MinecraftCommandReader.Coordinate(rotation.String(), -context.Yaw);
                        copy.Pitch = (float)MinecraftCommandReader.Coordinate(rotation.String(), context.Pitch);
                    }
                    else if (clause.kind == "facing") Face(copy, argument.Position(new MinecraftCommandReader(clause.coordinates)));
                    else if (clause.kind == "anchored") copy.Eyes = clause.eyes;
                    else if (clause.kind == "align")
                    {
                        float unit = Manager.minecraftController.unitsPerBlock;
                        Vector3 block = copy.Position / unit;
                        // Floors only the listed axes, in blocks. For example a position of 3.7,
                        // -1.2, 5.5 in blocks aligned with "xy" becomes 3, -2, 5.5.
                        foreach (char c in clause.argument) block[c == 'x' ? 0 : c == 'y' ? 1 : 2] = Mathf.Floor(block[c == 'x' ? 0 : c == 'y' ? 1 : 2]);
                        copy.Position = block * unit;
                    }
                    next.Add(copy);
                }
                // The cap is checked after each context is processed, so a single selector
                // producing a huge list fails as soon as the list passes 65,536.
                if (next.Count > 65536)
                    throw new MinecraftCommandException("Command execution exceeded the maximum number of forks");
            }
            contexts = next;
        }
        if (command == null)
        {
            // A condition-only chain with no surviving context is a failure. Otherwise the result
            // goes to every surviving context's own callback.
            if (contexts.Count == 0) throw new MinecraftCommandException(Text("commands.execute.conditional.fail"));
            var single = Ok(clauses.Last().kind == "unless"
                ? Text("commands.execute.conditional.pass")
                : Text("commands.execute.conditional.pass_count", passed), passed);
            // Cleared because each context has already been notified, so Execute must not report
            // the same result to the outer source again.
            reportResult = false;
            foreach (var source in contexts) source.ResultCallback?.Invoke(single);
            return single;
        }
        // Each nested dispatcher reports to its own context's callback through its own Execute, so
        // the outer report is turned off.
        reportResult = false;
        // If the conditions removed every context, the command still succeeds but with value 0 and
        // no text.
        if (contexts.Count == 0) return Ok("", 0);
        int successes = 0, value = 0; var messages = new List<string>();
        var failure = new MinecraftCommandResult(false, "Conditional test failed", 0);
        foreach (var source in contexts)
        {
            // A fresh dispatcher per context runs the full pipeline, check pass included, and its
            // Execute invokes that context's callback.
            var result = new MinecraftCommandDispatcher(Manager, source, executionDepth + 1).Execute(command);
            // The last failure is kept, with its cursor moved into the outer input. It is returned
            // only when no context succeeded.
            if (!result.success) { failure = result; if (failure.cursor >= 0) failure.cursor += commandOffset; continue; }
            successes++; value += result.value;
            if (!string.IsNullOrEmpty(result.message)) messages.Add(result.message);
        }
        if (successes == 0) return failure;
        // Chains with any selector-based clause or test report how many runs succeeded; others add
        // up the runs' values. For example "execute as @a run give ..." with three players reports
        // 3, while "execute positioned ~ ~ ~ run clear" reports the items removed.
        return Ok(string.Join("\n", messages), selectorTestPerformed ? successes : value);
    }

    /// <summary>
    /// Checks selector syntax against the dispatcher's Source during parsing and ignores the
    /// matches, which are computed later per context.
    /// </summary>
    void ValidateExecuteSelector(MinecraftCommandToken token)
    {
        MinecraftCommandTarget.Select(Manager, token, false, false, Source, true);
    }

    List<MinecraftCommandTarget> SelectContext(MinecraftCommandSource context, MinecraftCommandToken token)
    {
        return MinecraftCommandTarget.Select(Manager, token, false, false, context, true);
    }

    /// <summary>
    /// Accepts only "eyes" or "feet" and returns true for eyes. Any other word fails at its column.
    /// </summary>
    static bool ReadAnchor(MinecraftCommandReader reader)
    {
        var token = reader.Read();
        if (token.text != "eyes" && token.text != "feet")
            throw new MinecraftCommandException("Invalid entity anchor", token.start);
        return token.text == "eyes";
    }

    /// <summary>
    /// Reads count coordinate tokens and returns them joined by spaces so they can be resolved
    /// later against a different context. Rotation pairs (count 2) reject "^"; positions must be
    /// all local or all world. Each token is test-resolved with base 0 so malformed numbers fail at
    /// their own column. For example "~ ~1 5" comes back unchanged.
    /// </summary>
    static string ReadCoordinates(MinecraftCommandReader reader, int count)
    {
        var values = new List<string>();
        bool local = false;
        for (int i = 0; i < count; i++)
        {
            var token = reader.Read();
            bool isLocal = token.text.StartsWith("^");
            if (i == 0) local = isLocal;
            if (count == 2 && isLocal)
                throw new MinecraftCommandException("Local coordinates cannot be used for rotation", token.start);
            if (local != isLocal)
                throw new MinecraftCommandException("Cannot mix world & local coordinates", token.start);
            try { MinecraftCommandReader.Coordinate(token.text, 0); }
            catch (MinecraftCommandException error)
            {
                throw new MinecraftCommandException(error.Message, token.start);
            }
            values.Add(token.text);
        }
        return string.Join(" ", values);
    }

    /// <summary>
    /// Aims the source from its anchored point, feet or eyes, at the destination. The yaw and pitch
    /// math matches teleport's facing form, so both commands aim the same way.
    /// </summary>
    void Face(MinecraftCommandSource source, Vector3 destination)
    {
        Vector3 look = destination - source.AnchoredPosition(Manager.minecraftController.unitsPerBlock);
        source.Yaw = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
        source.Pitch = -Mathf.Atan2(look.y, new Vector2(look.x, look.z).magnitude) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Returns true for a known key with a valid value, throws for a known key with a bad value,
    /// and returns false for an unknown key so SummonNbt can try ValidateExtraSummonData. The
    /// shared fields are tried first. Nothing is stored; ConfigureMobData later reads the same
    /// keys.
    /// </summary>
    static bool ValidateMobData(string id, string key, string raw)
    {
        if (ValidateCommonMobNbt(id, key, raw)) return true;
        if (key == "CustomName") { TextComponent(raw); return true; }
        if (key == "CustomNameVisible" || key == "PersistenceRequired") { RequireMobBool(key, raw); return true; }
        if (id == "minecraft:creaking" && key == "home_pos") { MobBlockPos(raw); return true; }
        // VillagerData is a compound with only profession, type and level. The names must appear
        // in the static lists, and level must be 1 or more.
        if ((id == "minecraft:villager" || id == "minecraft:zombie_villager") && key == "VillagerData")
        {
            foreach (var entry in ComponentMap(raw))
            {
                if (entry.Key == "profession") MobVariant(entry.Value, VillagerProfessions);
                else if (entry.Key == "type") MobVariant(entry.Value, VillagerTypes);
                else if (entry.Key == "level") RequireMobInt("VillagerData.level", entry.Value, 1, int.MaxValue);
                else throw new MinecraftCommandException("Unknown VillagerData field '" + entry.Key + "'");
            }
            return true;
        }
        // Xp applies to villagers and zombie villagers; FoodLevel and RestocksToday apply to
        // villagers only. All three must be 0 or more.
        if ((id == "minecraft:villager" || id == "minecraft:zombie_villager") && (key == "Xp" ||
            id == "minecraft:villager" && (key == "FoodLevel" || key == "RestocksToday")))
        { RequireMobInt(key, raw, 0, int.MaxValue); return true; }
        if (id == "minecraft:villager" && key == "LastRestock") { RequireMobLong(key, raw); return true; }
        if (id == "minecraft:copper_golem" && key == "weather_state")
        { MobVariant(raw, "unaffected", "exposed", "weathered", "oxidized"); return true; }
        if (id == "minecraft:copper_golem" && key == "next_weather_age") { RequireMobLong(key, raw); return true; }
        if (id == "minecraft:sulfur_cube" && key == "from_bucket") { RequireMobBool(key, raw); return true; }
        if (id == "minecraft:sulfur_cube" && key == "pickup_timer") { RequireMobInt(key, raw, 0, int.MaxValue); return true; }
        if (id == "minecraft:sulfur_cube" && key == "fuse") { RequireMobInt(key, raw, -1, int.MaxValue); return true; }
        // Only equipment slots used by the spawn logic are accepted: "body" for the sulfur cube,
        // "mainhand" and "head" for other utility mobs. Each value must decode as an item.
        if (MinecraftEntityWorld.IsUtilityMob(id) && key == "equipment")
        {
            foreach (var entry in ComponentMap(raw))
            {
                if (!(id == "minecraft:sulfur_cube" ? entry.Key == "body" :
                    entry.Key == "mainhand" || entry.Key == "head"))
                    throw new MinecraftCommandException("Equipment slot '" + entry.Key + "' is not implemented for '" + id + "'");
                MinecraftContainerContents.DecodeItem(entry.Value);
            }
            return true;
        }
        if (id == "minecraft:painting")
        {
            if (key == "facing") { RequireMobInt(key, raw, 0, 3); return true; }
            if (key == "variant")
            {
                // The variant is unquoted and normalized before it is compared with the known
                // painting variant ids.
                string variant = MinecraftItemRegistry.NormalizeId(MinecraftCommandReader.Unquote(raw));
                if (!MinecraftPaintings.Variants.Any(v => v.id == variant))
                    throw new MinecraftCommandException("Unknown painting variant '" + variant + "'");
                return true;
            }
        }
        if (id == "minecraft:shulker")
        {
            if (key == "Color") { RequireMobInt(key, raw, 0, 16); return true; }
            if (key == "AttachFace") { RequireMobInt(key, raw, 0, 5); return true; }
            if (key == "Peek") { RequireMobInt(key, raw, 0, 100); return true; }
        }
        if (key == "AgeLocked" && MinecraftEntityWorld.CanBeBaby(id)) { RequireMobBool(key, raw); return true; }
        if (MinecraftEntityWorld.IsPiglinFamily(id))
        {
            if (key == "IsImmuneToZombification") { RequireMobBool(key, raw); return true; }
            if (key == "TimeInOverworld" || key == "AngerTime") { RequireMobInt(key, raw, 0, int.MaxValue); return true; }
        }
        if (MinecraftEntityWorld.IsRideableAnimal(id))
        {
            if (key == "Tame" || key == "Saddle" || key == "ChestedHorse") { RequireMobBool(key, raw); return true; }
            if (key == "Temper") { RequireMobInt(key, raw, 0, 100); return true; }
            if (key == "LastPoseTick") { RequireMobLong(key, raw); return true; }
            if (id == "minecraft:horse" && key == "Variant") { RequireMobInt(key, raw, 0, 1030); return true; }
        }
        if (MinecraftEntityWorld.IsAmphibian(id))
        {
            if (key == "AgeLocked" || key == "FromBucket" ||
                id == "minecraft:turtle" && key == "HasEgg") { RequireMobBool(key, raw); return true; }
            if (id == "minecraft:tadpole" && key == "Age") { RequireMobInt(key, raw, 0, int.MaxValue); return true; }
            if (id == "minecraft:axolotl" && key == "Variant") { RequireMobInt(key, raw, 0, 4); return true; }
            if (id == "minecraft:frog" && key == "variant")
            { MobVariant(raw, "temperate", "warm", "cold"); return true; }
        }
        if (id == "minecraft:zombie_nautilus" && key == "variant")
        { MobVariant(raw, "temperate", "warm"); return true; }
        bool companion = id == "minecraft:wolf" || id == "minecraft:cat";
        if (companion && (key == "variant" || key == "sound_variant"))
        { MinecraftCompanionData.Validate(id.Substring(10), MinecraftCommandReader.Unquote(raw), key == "sound_variant"); return true; }
        if (companion && key == "Owner") { ReadMobOwner(raw); return true; }
        if ((companion && key == "Sitting") || (id == "minecraft:ocelot" && key == "Trusting"))
        { RequireMobBool(key, raw); return true; }
        if (companion && key == "CollarColor") { RequireMobInt(key, raw, 0, 15); return true; }
        // RabbitType must be 0–5 or 99. For example 7 passes the first range check and is then
        // rejected, while 99 is accepted.
        if (id == "minecraft:rabbit" && key == "RabbitType")
        { int variant = RequireMobInt(key, raw, 0, 99); if (variant > 5 && variant != 99)
            throw new MinecraftCommandException("RabbitType must be 0–5 or 99"); return true; }
        if (id == "minecraft:hoglin")
        {
            if (key == "IsImmuneToZombification" || key == "CannotBeHunted")
            { RequireMobBool(key, raw); return true; }
            if (key == "TimeInOverworld") { RequireMobInt(key, raw, 0, int.MaxValue); return true; }
        }
        if (MinecraftEntityWorld.IsFish(id) && key == "FromBucket") { RequireMobBool(key, raw); return true; }
        if (id == "minecraft:pufferfish" && key == "PuffState") { RequireMobInt(key, raw, 0, 2); return true; }
        if (id == "minecraft:tropical_fish" && key == "Variant") { RequireMobInt(key, raw, int.MinValue, int.MaxValue); return true; }
        if (id == "minecraft:salmon" && key == "type")
        {
            string size = MinecraftCommandReader.Unquote(raw);
            if (size != "small" && size != "medium" && size != "large")
                throw new MinecraftCommandException("Unknown salmon size '" + size + "'");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Unquotes the value, removes every "minecraft:" in it, and returns its position in ids. For
    /// example "\"minecraft:warm\"" with temperate, warm, cold returns 1. An unknown name throws.
    /// </summary>
    static int MobVariant(string raw, params string[] ids)
    {
        string value = MinecraftCommandReader.Unquote(raw).Replace("minecraft:", "");
        int index = Array.IndexOf(ids, value);
        if (index < 0) throw new MinecraftCommandException("Unknown variant '" + value + "'");
        return index;
    }

    /// <summary>
    /// Accepts "[x,y,z]" or the typed-array form "[I;x,y,z]", and each part must be an SNBT
    /// integer. For example "[I;1,64,-3]" gives (1, 64, -3); two or four parts fail.
    /// </summary>
    static Vector3Int MobBlockPos(string raw)
    {
        raw = raw.Trim();
        if (raw.Length < 2 || raw[0] != '[' || raw[raw.Length - 1] != ']')
            throw new MinecraftCommandException("Expected a three-integer block position");
        string inner = raw.Substring(1, raw.Length - 2);
        if (inner.StartsWith("I;", StringComparison.OrdinalIgnoreCase)) inner = inner.Substring(2);
        var values = MinecraftCommandReader.SplitTopLevel(inner, ',');
        if (values.Count != 3) throw new MinecraftCommandException("Expected a three-integer block position");
        return new Vector3Int(RequireMobInt("x", values[0], int.MinValue, int.MaxValue),
            RequireMobInt("y", values[1], int.MinValue, int.MaxValue),
            RequireMobInt("z", values[2], int.MinValue, int.MaxValue));
    }

    /// <summary>
    /// Removes every trailing L or l and parses a 64-bit integer, so "123L" gives 123. Unlike
    /// TrySnbtInt, values outside the int range are accepted.
    /// </summary>
    static long RequireMobLong(string key, string raw)
    {
        long value;
        if (!long.TryParse(raw.TrimEnd('L', 'l'), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            throw new MinecraftCommandException("Expected long " + key);
        return value;
    }

    /// <summary>
    /// Only validates. true, false and any SNBT integer pass, so "5b" is accepted and SummonBool
    /// later reads it as true.
    /// </summary>
    static void RequireMobBool(string key, string raw)
    {
        int value;
        if (raw != "true" && raw != "false" && !TrySnbtInt(raw, out value))
            throw new MinecraftCommandException("Expected boolean " + key);
    }

    /// <summary>
    /// The error names the key and both limits, so callers only need the field name and range.
    /// </summary>
    static int RequireMobInt(string key, string raw, int minimum, int maximum)
    {
        int value;
        if (!TrySnbtInt(raw, out value) || value < minimum || value > maximum)
            throw new MinecraftCommandException(key + " must be between " + minimum + " and " + maximum);
        return value;
    }

    /// <summary>
    /// Accepts a quoted or bare GUID, or a four-integer array. Each array integer is written as
    /// eight hex digits of its unsigned value, and the 32 digits are parsed as one GUID. For
    /// example "[I;0,0,0,1]" gives "00000000-0000-0000-0000-000000000001".
    /// </summary>
    static string ReadMobOwner(string raw)
    {
        Guid uuid;
        if (Guid.TryParse(MinecraftCommandReader.Unquote(raw), out uuid)) return uuid.ToString();
        if (raw.StartsWith("[I;", StringComparison.OrdinalIgnoreCase) && raw.EndsWith("]", StringComparison.Ordinal))
        {
            string[] parts = raw.Substring(3, raw.Length - 4).Split(',');
            if (parts.Length == 4)
            {
                string hex = "";
                foreach (var part in parts) hex += ((uint)RequireMobInt("Owner", part.Trim(),
                    int.MinValue, int.MaxValue)).ToString("x8", CultureInfo.InvariantCulture);
                return Guid.ParseExact(hex, "N").ToString();
            }
        }
        throw new MinecraftCommandException("Owner must be a UUID or four-integer UUID array");
    }

    /// <summary>
    /// A pet's Owner must equal the UUID of the player loaded through Manager, compared
    /// case-insensitively, so only that player can be named as owner.
    /// </summary>
    void ValidateMobOwnerBeforeSpawn(Dictionary<string, string> nbt)
    {
        string owner;
        if (nbt == null || !nbt.TryGetValue("Owner", out owner)) return;
        string actual = new MinecraftCommandTarget { player = Manager }.Tags.Uuid;
        if (!string.Equals(ReadMobOwner(owner), actual, StringComparison.OrdinalIgnoreCase))
            throw new MinecraftCommandException("Only the player loaded in this school can own a summoned pet");
    }

    /// <summary>
    /// Applies fields already checked by ValidateMobData, so the conversions here only extract
    /// values. Mob-specific blocks run first; ConfigureCommonMobNbt runs last.
    /// </summary>
    void ConfigureMobData(MinecraftEntityWorld world, MinecraftEntityWorld.Actor a, Dictionary<string, string> data)
    {
        string raw;
        if (data.TryGetValue("CustomName", out raw)) a.health.SetCustomName(TextComponent(raw));
        if (data.TryGetValue("CustomNameVisible", out raw)) a.health.SetCustomName(a.health.CustomName, SummonBool(raw));
        if (data.TryGetValue("PersistenceRequired", out raw)) a.health.PersistenceRequired = SummonBool(raw);
        int number;
        string id = a.definition.id;
        if (id == "minecraft:creaking" && data.TryGetValue("home_pos", out raw)) a.CreakingHome = MobBlockPos(raw);
        if (id == "minecraft:villager" || id == "minecraft:zombie_villager")
        {
            if (data.TryGetValue("VillagerData", out raw))
            {
                var fields = ComponentMap(raw);
                string v;
                // Indexing the static list with the found position stores the canonical name, so
                // "minecraft:snow" is stored as "snow".
                if (fields.TryGetValue("type", out v)) a.VillagerType = VillagerTypes[MobVariant(v, VillagerTypes)];
                if (fields.TryGetValue("profession", out v)) a.VillagerProfession = VillagerProfessions[MobVariant(v, VillagerProfessions)];
                if (fields.TryGetValue("level", out v) && TrySnbtInt(v, out number)) a.VillagerLevel = number;
            }
            // Called for every villager or zombie villager, even without VillagerData, with the
            // actor's current profession, type and level. Each optional numeric field then makes
            // its own call with every other slot left null.
            world.SetVillagerData(a, a.VillagerProfession, a.VillagerType, a.VillagerLevel, null, null, null, null);
            if (data.TryGetValue("Xp", out raw) && TrySnbtInt(raw, out number)) world.SetVillagerData(a, null, null, null, number, null, null, null);
            if (data.TryGetValue("FoodLevel", out raw) && TrySnbtInt(raw, out number)) world.SetVillagerData(a, null, null, null, null, number, null, null);
            if (data.TryGetValue("RestocksToday", out raw) && TrySnbtInt(raw, out number)) world.SetVillagerData(a, null, null, null, null, null, number, null);
            if (data.TryGetValue("LastRestock", out raw)) world.SetVillagerData(a, null, null, null, null, null, null, RequireMobLong("LastRestock", raw));
        }
        if (id == "minecraft:copper_golem")
        {
            if (data.TryGetValue("weather_state", out raw)) world.SetCopperGolemData(a, MobVariant(raw, "unaffected", "exposed", "weathered", "oxidized"), null, null, null);
            if (data.TryGetValue("next_weather_age", out raw)) world.SetCopperGolemData(a, null, RequireMobLong("next_weather_age", raw), null, null);
        }
        if (id == "minecraft:sulfur_cube")
        {
            if (data.TryGetValue("from_bucket", out raw)) world.SetSulfurCubeData(a, null, null, SummonBool(raw), null);
            if (data.TryGetValue("pickup_timer", out raw) && TrySnbtInt(raw, out number)) world.SetSulfurCubeData(a, null, number, null, null);
            if (data.TryGetValue("fuse", out raw) && TrySnbtInt(raw, out number)) world.SetSulfurCubeData(a, null, null, null, number);
        }
        // For the sulfur cube every entry sets its carried item. For other utility mobs, mainhand
        // and head go to their separate slots.
        if (MinecraftEntityWorld.IsUtilityMob(id) && data.TryGetValue("equipment", out raw))
            foreach (var pair in ComponentMap(raw))
            {
                var stackValue = MinecraftContainerContents.DecodeItem(pair.Value);
                if (id == "minecraft:sulfur_cube") world.SetSulfurCubeData(a, stackValue, null, null, null);
                else if (pair.Key == "mainhand") world.SetCopperGolemData(a, null, null, stackValue, null);
                else if (pair.Key == "head") world.SetCopperGolemData(a, null, null, null, stackValue);
            }
        if (id == "minecraft:shulker")
        {
            if (data.TryGetValue("Color", out raw) && TrySnbtInt(raw, out number)) a.ShulkerColor = number;
            if (data.TryGetValue("AttachFace", out raw) && TrySnbtInt(raw, out number)) a.ShulkerAttachFace = number;
            if (data.TryGetValue("Peek", out raw) && TrySnbtInt(raw, out number)) a.ShulkerPeek = number;
        }
        // AgeLocked is written to the actor flag for any mob that carries it; amphibians also get
        // it through SetAmphibianData below.
        if (data.TryGetValue("AgeLocked", out raw)) a.ageLocked = SummonBool(raw);
        if (MinecraftEntityWorld.IsPiglinFamily(id))
        {
            if (data.TryGetValue("IsImmuneToZombification", out raw)) a.PiglinImmuneToZombification = SummonBool(raw);
            if (data.TryGetValue("TimeInOverworld", out raw) && TrySnbtInt(raw, out number)) a.PiglinTimeInOverworld = number;
            if (data.TryGetValue("AngerTime", out raw) && TrySnbtInt(raw, out number)) a.PiglinAngerTicks = number;
        }
        if (MinecraftEntityWorld.IsRideableAnimal(id))
        {
            if (data.TryGetValue("Tame", out raw)) world.SetMountData(a, SummonBool(raw), null, null, null, null, null);
            if (data.TryGetValue("Saddle", out raw)) world.SetMountData(a, null, SummonBool(raw), null, null, null, null);
            if (data.TryGetValue("ChestedHorse", out raw)) world.SetMountData(a, null, null, SummonBool(raw), null, null, null);
            if (data.TryGetValue("Temper", out raw) && TrySnbtInt(raw, out number)) world.SetMountData(a, null, null, null, number, null, null);
            if (id == "minecraft:horse" && data.TryGetValue("Variant", out raw) && TrySnbtInt(raw, out number)) world.SetMountData(a, null, null, null, null, number, null);
            if (data.TryGetValue("LastPoseTick", out raw)) world.SetMountData(a, null, null, null, null, null, RequireMobLong("LastPoseTick", raw));
        }
        if (MinecraftEntityWorld.IsAmphibian(id))
        {
            if (data.TryGetValue("AgeLocked", out raw)) world.SetAmphibianData(a, null, null, SummonBool(raw), null);
            if (data.TryGetValue("HasEgg", out raw)) world.SetAmphibianData(a, null, null, null, SummonBool(raw));
            if (id == "minecraft:tadpole" && data.TryGetValue("Age", out raw) && TrySnbtInt(raw, out number)) world.SetAmphibianData(a, null, number, null, null);
            if (id == "minecraft:axolotl" && data.TryGetValue("Variant", out raw) && TrySnbtInt(raw, out number)) world.SetAmphibianData(a, number, null, null, null);
            if (id == "minecraft:frog" && data.TryGetValue("variant", out raw)) world.SetAmphibianData(a, MobVariant(raw, "temperate", "warm", "cold"), null, null, null);
        }
        if (id == "minecraft:zombie_nautilus" && data.TryGetValue("variant", out raw))
            world.SetNautilusVariant(a, MinecraftCommandReader.Unquote(raw).Replace("minecraft:", ""));
        if (id == "minecraft:wolf" || id == "minecraft:cat")
        {
            if (data.TryGetValue("variant", out raw)) world.SetCompanionData(a, MinecraftCommandReader.Unquote(raw), null, null, null, null, null, null);
            if (data.TryGetValue("sound_variant", out raw)) world.SetCompanionData(a, null, MinecraftCommandReader.Unquote(raw), null, null, null, null, null);
            if (data.ContainsKey("Owner")) world.SetCompanionData(a, null, null, true, null, null, null, null);
            if (data.TryGetValue("Sitting", out raw)) world.SetCompanionData(a, null, null, null, SummonBool(raw), null, null, null);
            if (data.TryGetValue("CollarColor", out raw) && TrySnbtInt(raw, out number)) world.SetCompanionData(a, null, null, null, null, number, null, null);
        }
        // These keys are applied here without checking the entity id. Which mobs may carry them
        // was decided by ValidateMobData before spawning.
        if (data.TryGetValue("RabbitType", out raw) && TrySnbtInt(raw, out number)) world.SetCompanionData(a, null, null, null, null, null, number, null);
        if (data.TryGetValue("Trusting", out raw)) world.SetCompanionData(a, null, null, null, null, null, null, SummonBool(raw));
        if (data.TryGetValue("IsImmuneToZombification", out raw)) world.SetHoglinData(a, SummonBool(raw), null, null);
        if (data.TryGetValue("CannotBeHunted", out raw)) world.SetHoglinData(a, null, SummonBool(raw), null);
        if (data.TryGetValue("TimeInOverworld", out raw) && TrySnbtInt(raw, out number)) world.SetHoglinData(a, null, null, number);
        if (id == "minecraft:tropical_fish" && data.TryGetValue("Variant", out raw) && TrySnbtInt(raw, out number)) world.SetAquaticData(a, number, null, null, null);
        if (data.TryGetValue("FromBucket", out raw)) world.SetAquaticData(a, null, null, null, SummonBool(raw));
        if (data.TryGetValue("PuffState", out raw) && TrySnbtInt(raw, out number)) world.SetAquaticData(a, null, null, number, null);
        if (id == "minecraft:salmon" && data.TryGetValue("type", out raw))
            world.SetAquaticData(a, null, Array.IndexOf(new[] { "small", "medium", "large" }, MinecraftCommandReader.Unquote(raw)), null, null);
        ConfigureCommonMobNbt(world, a, data);
    }

    /// <summary>
    /// Requires square brackets and drops blank entries, so "[a,,b]" and a trailing comma both give
    /// two items. Entries are returned raw for the caller to parse.
    /// </summary>
    static List<string> NbtList(string raw)
    {
        raw = raw.Trim();
        if (raw.Length < 2 || raw[0] != '[' || raw[raw.Length - 1] != ']') throw new MinecraftCommandException("Expected a list");
        return MinecraftCommandReader.SplitTopLevel(raw.Substring(1, raw.Length - 2), ',')
            .Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
    }

    /// <summary>
    /// Trims, then removes trailing f, F, d and D suffixes and requires a finite float. For example
    /// "1.5f" gives 1.5, and "NaN" fails.
    /// </summary>
    static float MobFloat(string key, string raw)
    {
        float value;
        if (!float.TryParse(raw.Trim().TrimEnd('f', 'F', 'd', 'D'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out value) || float.IsNaN(value) || float.IsInfinity(value))
            throw new MinecraftCommandException("Expected finite number " + key);
        return value;
    }

    static bool Merchant(string id)
    {
        return id == "minecraft:villager" || id == "minecraft:wandering_trader" || id == "minecraft:zombie_villager";
    }

    /// <summary>
    /// Shared summon fields. Offers applies only to merchants; NoAI, Invulnerable, Health and Fire
    /// apply to any known entity id; Rotation and Tags apply to every id. End crystal, cushion and
    /// item frame fields are also checked here, which lets SummonNbt accept them for spawns that
    /// are not NPCs.
    /// </summary>
    static bool ValidateCommonMobNbt(string id, string key, string raw)
    {
        if (key == "Offers" && Merchant(id)) { ReadOffers(raw); return true; }
        bool known = MinecraftEntityWorld.GetDefinition(id) != null ||
            MinecraftEntityWorld.SchoolIds.Contains(id);
        if (known && (key == "NoAI" || key == "Invulnerable")) { RequireMobBool(key, raw); return true; }
        if (known && key == "Health") { MobFloat(key, raw); return true; }
        if (known && key == "Fire") { RequireMobInt(key, raw, short.MinValue, short.MaxValue); return true; }
        if (key == "Rotation")
        {
            // Rotation must hold exactly two finite numbers, yaw then pitch, in the order
            // ConfigureCommonEntityNbt reads them.
            var values = NbtList(raw); if (values.Count != 2) throw new MinecraftCommandException("Rotation needs yaw and pitch");
            foreach (string value in values) MobFloat(key, value); return true;
        }
        if (key == "Tags")
        {
            // At most 1024 tags, the same limit `tag add` enforces per entity. Each tag must be a
            // valid SNBT string.
            var values = NbtList(raw); if (values.Count > 1024) throw new MinecraftCommandException("Too many entity tags");
            foreach (string value in values) SnbtString(value); return true;
        }
        if (id == "minecraft:end_crystal")
        {
            if (key == "ShowBottom" || key == "Invulnerable") { RequireMobBool(key, raw); return true; }
            if (key == "beam_target") { MobBlockPos(raw); return true; }
        }
        if (id == "minecraft:cushion" && key == "color") { MinecraftBanner.ParseColor(raw); return true; }
        if (id == "minecraft:item_frame" || id == "minecraft:glow_item_frame")
        {
            if (key == "Facing") { RequireMobInt(key, raw, 0, 5); return true; }
            if (key == "ItemRotation") { RequireMobInt(key, raw, 0, 7); return true; }
            if (key == "Invisible" || key == "Fixed") { RequireMobBool(key, raw); return true; }
            if (key == "Item") { MinecraftContainerContents.DecodeItem(raw); return true; }
        }
        return false;
    }

    /// <summary>
    /// An absent key gives the fallback. A present key must be an SNBT integer in the full int
    /// range.
    /// </summary>
    static int OfferInt(Dictionary<string, string> values, string key, int fallback)
    {
        string raw;
        return values.TryGetValue(key, out raw) ? RequireMobInt(key, raw, int.MinValue, int.MaxValue) : fallback;
    }

    /// <summary>
    /// Builds trade offers from an Offers compound, returning an empty list when Recipes is
    /// missing. Defaults: uses 0, maxUses 4, xp 1, specialPrice 0, demand 0, priceMultiplier 0. The
    /// shown cost is base + max(0, floor(base × demand × multiplier)) + specialPrice, kept between
    /// 1 and the item's stack size. For example base 10, demand 5, multiplier 0.05 and specialPrice
    /// -3 give 10 + 2 - 3 = 9.
    /// </summary>
    static List<MinecraftPassiveMobMenu.Offer> ReadOffers(string raw)
    {
        var root = ComponentMap(raw); var result = new List<MinecraftPassiveMobMenu.Offer>(); string recipes;
        if (!root.TryGetValue("Recipes", out recipes)) return result;
        foreach (string recipeText in NbtList(recipes))
        {
            var fields = ComponentMap(recipeText); string buy, sell;
            if (!fields.TryGetValue("buy", out buy) || !fields.TryGetValue("sell", out sell))
                throw new MinecraftCommandException("Trade needs buy and sell items");
            MinecraftItemStack cost = ReadTradeItem(buy), result2 = ReadTradeItem(sell), buyB;
            // Without buyB the second cost is an empty stack rather than null, so later code can
            // treat every offer the same way.
            string second; buyB = fields.TryGetValue("buyB", out second) ? ReadTradeItem(second) : new MinecraftItemStack();
            string demand; float priceMultiplier = fields.TryGetValue("priceMultiplier", out demand)
                ? MobFloat("priceMultiplier", demand) : 0;
            var offer = new MinecraftPassiveMobMenu.Offer { cost = cost, result = result2,
                baseCost = cost.count, costB = buyB,
                uses = OfferInt(fields, "uses", 0), maxUses = OfferInt(fields, "maxUses", 4),
                xp = OfferInt(fields, "xp", 1), specialPriceDiff = OfferInt(fields, "specialPrice", 0),
                demand = OfferInt(fields, "demand", 0), priceMultiplier = priceMultiplier };
            string reward;
            // rewardExp is validated before use because it is read only here and nowhere earlier.
            if (fields.TryGetValue("rewardExp", out reward)) { RequireMobBool("rewardExp", reward); offer.rewardExp = SummonBool(reward); }
            offer.loadedSpecialPrice = offer.specialPriceDiff;
            offer.cost.count = Mathf.Clamp(offer.baseCost +
                Math.Max(0, Mathf.FloorToInt(offer.baseCost * offer.demand * offer.priceMultiplier)) +
                offer.specialPriceDiff, 1, offer.cost.MaxStack);
            result.Add(offer);
        }
        return result;
    }

    /// <summary>
    /// count is limited to 1–99 and written back as a plain integer. The compound is then rebuilt
    /// with quoted keys so the item decoder gets one consistent form.
    /// </summary>
    static MinecraftItemStack ReadTradeItem(string raw)
    {
        var fields = ComponentMap(raw); string count;
        if (fields.TryGetValue("count", out count)) fields["count"] = RequireMobInt("count", count, 1, 99).ToString(CultureInfo.InvariantCulture);
        return MinecraftContainerContents.DecodeItem("{" + string.Join(",", fields.Select(p =>
            MinecraftContainerContents.Quote(p.Key) + ":" + p.Value)) + "}");
    }

    /// <summary>
    /// Holds the fields ValidateCommonMobNbt accepts for every known mob. Offers are attached only
    /// to merchants, and the villager level at that moment is recorded alongside them.
    /// </summary>
    void ConfigureCommonMobNbt(MinecraftEntityWorld world, MinecraftEntityWorld.Actor a,
        Dictionary<string, string> data)
    {
        string raw;
        if (data.TryGetValue("NoAI", out raw)) a.CommandNoAI = SummonBool(raw);
        if (data.TryGetValue("Invulnerable", out raw)) a.health.CommandInvulnerable = SummonBool(raw);
        if (data.TryGetValue("Health", out raw)) a.health.SetCommandHealth(MobFloat("Health", raw));
        if (data.TryGetValue("Fire", out raw)) a.health.SetCommandFire(
            RequireMobInt("Fire", raw, short.MinValue, short.MaxValue));
        if (data.TryGetValue("Offers", out raw) && Merchant(a.definition.id))
        { a.traderOffers = ReadOffers(raw); a.villagerOffersLevel = a.VillagerLevel; }
    }

    /// <summary>
    /// Applies Tags and Rotation to any spawned object. The tag component is added if the object
    /// has none. Yaw is negated into the transform. For actors, pitch is clamped to -90..90, and
    /// both saved rotations are set to the new one so the actor does not turn from its old heading.
    /// </summary>
    void ConfigureCommonEntityNbt(GameObject entity, Dictionary<string, string> data)
    {
        if (entity == null || data == null) return;
        string raw;
        if (data.TryGetValue("Tags", out raw))
        {
            var tags = entity.GetComponent<MinecraftEntityCommandTags>();
            if (tags == null) tags = entity.AddComponent<MinecraftEntityCommandTags>();
            // Tags go into the set one by one, so duplicate names in the list are stored once.
            foreach (string value in NbtList(raw)) tags.Tags.Add(SnbtString(value));
        }
        if (data.TryGetValue("Rotation", out raw))
        {
            var rotation = NbtList(raw);
            float yaw = MobFloat("yaw", rotation[0]), pitch = MobFloat("pitch", rotation[1]);
            var health = entity.GetComponent<MinecraftNpcHealth>();
            var actor = health != null ? Manager.GetComponent<MinecraftEntityWorld>().FindActor(health) : null;
            entity.transform.rotation = Quaternion.Euler(0, -yaw, 0);
            if (actor != null) { actor.CommandPitch = Mathf.Clamp(pitch, -90, 90);
                actor.rotationPrevious = actor.rotationCurrent = entity.transform.rotation; }
        }
    }

    /// <summary>
    /// flight_duration must be 0–255. The explosions list may hold up to 256 non-blank compounds,
    /// each needing one of five shapes. Color lists accept the "I;" typed form with integer
    /// entries, and has_trail and has_twinkle must be written as true, false, 1b or 0b.
    /// </summary>
    static void ValidateFireworks(string raw)
    {
        var fields = ComponentMap(raw); string value;
        if (fields.TryGetValue("flight_duration", out value) && (!TrySnbtInt(value, out int duration) || duration < 0 || duration > 255))
            throw new MinecraftCommandException("Firework flight_duration must be between 0 and 255");
        string explosions;
        if (!fields.TryGetValue("explosions", out explosions)) return;
        if (!explosions.StartsWith("[") || !explosions.EndsWith("]"))
            throw new MinecraftCommandException("Expected a firework explosions list");
        string[] parts = MinecraftCommandReader.SplitTopLevel(
            explosions.Substring(1, explosions.Length - 2), ',')
            .Where(v => !string.IsNullOrWhiteSpace(v)).ToArray();
        if (parts.Length > 256) throw new MinecraftCommandException("A firework may have at most 256 explosions");
        foreach (string part in parts)
        {
            var explosion = ComponentMap(part);
            if (!explosion.TryGetValue("shape", out value) ||
                !new[] { "small_ball", "large_ball", "star", "creeper", "burst" }.Contains(MinecraftCommandReader.Unquote(value)))
                throw new MinecraftCommandException("Expected a firework shape: small_ball, large_ball, star, creeper or burst");
            foreach (string key in new[] { "colors", "fade_colors" })
                if (explosion.TryGetValue(key, out value))
                {
                    if (!value.StartsWith("[") || !value.EndsWith("]"))
                        throw new MinecraftCommandException("Expected an integer color list");
                    value = value.Substring(1, value.Length - 2);
                    if (value.StartsWith("I;", StringComparison.OrdinalIgnoreCase)) value = value.Substring(2);
                    foreach (string color in MinecraftCommandReader.SplitTopLevel(value, ','))
                        if (!string.IsNullOrWhiteSpace(color) && !TrySnbtInt(color, out _))
                            throw new MinecraftCommandException("Expected an integer firework color");
                }
            foreach (string flag in new[] { "has_trail", "has_twinkle" })
                if (explosion.TryGetValue(flag, out value) && value != "true" && value != "false" &&
                    value != "1b" && value != "0b")
                    throw new MinecraftCommandException("Expected a boolean for " + flag);
        }
    }

    /// <summary>
    /// Optional float suffixes are removed; the value must be finite and not negative. Leading or
    /// trailing spaces are not trimmed here.
    /// </summary>
    static void ValidatePotionDurationScale(string raw)
    {
        float scale;
        if (!float.TryParse(raw.TrimEnd('f', 'F', 'd', 'D'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out scale) || float.IsInfinity(scale) ||
            float.IsNaN(scale) || scale < 0)
            throw new MinecraftCommandException("Expected a nonnegative potion duration scale");
    }

    /// <summary>
    /// Works on exactly one rider. dismount fails unless the rider is on something; players are
    /// taken off every mount kind, NPCs off animals, happy ghasts and boats. mount refuses riding
    /// oneself, wardens and bosses, then tries the matching service by mount kind. A false result
    /// from that service means failure.
    /// </summary>
    MinecraftCommandResult Ride(MinecraftCommandReader r)
    {
        var rider = Select(r, false, true).Single();
        string action = r.String();
        var world = Manager.GetComponent<MinecraftEntityWorld>();
        var boats = Manager.GetComponent<MinecraftBoats>();
        var rails = Manager.GetComponent<MinecraftRails>();
        var cushions = Manager.GetComponent<MinecraftCushions>();
        if (action == "dismount")
        {
            r.End();
            bool riding = rider.IsPlayer
                ? world.IsRidingAnimal || world.IsRidingHappyGhast || world.IsRidingLlama || boats.IsRiding || rails.IsRiding || (cushions?.IsRiding ?? false)
                : rider.npc != null && rider.npc.IsMounted;
            if (!riding) throw new MinecraftCommandException(rider.Name + " is not riding anything");
            if (rider.IsPlayer) { cushions?.Dismount(); world.DismountAnimal(); world.DismountHappyGhast(); world.DismountLlama(); boats.Dismount(); rails.Dismount(); }
            else { world.DismountAnimalNpc(rider.npc); world.DismountHappyGhastNpc(rider.npc); boats.DismountNpc(rider.npc); }
            return Ok("Stopped " + rider.Name + " from riding");
        }
        if (action != "mount") throw new MinecraftCommandException("Expected mount or dismount");
        var mount = Select(r, false, true).Single();
        r.End();
        if (rider.Transform == mount.Transform) throw new MinecraftCommandException("An entity cannot ride itself");
        if (rider.EntityId == "minecraft:warden" || MinecraftEntityWorld.IsBoss(rider.EntityId))
            throw new MinecraftCommandException("This entity cannot ride another entity");
        bool done = false;
        if (mount.npc != null)
        {
            var actor = world.FindActor(mount.npc);
            // NPC mounts: rideable animals and happy ghasts accept player or NPC riders, while
            // llamas and trader llamas accept only players.
            if (actor != null && MinecraftEntityWorld.IsRideableAnimal(actor.definition.id))
                done = rider.IsPlayer ? world.MountAnimal(mount.npc) : rider.npc != null && world.MountAnimalNpc(actor, rider.npc);
            else if (MinecraftEntityWorld.IsHappyGhast(actor))
                done = rider.IsPlayer ? world.MountHappyGhast(actor) : rider.npc != null && world.MountHappyGhastNpc(actor, rider.npc);
            else if (rider.IsPlayer && (actor?.definition.id == "minecraft:llama" || actor?.definition.id == "minecraft:trader_llama"))
                done = world.MountLlama(mount.npc);
        }
        else if (mount.entity != null)
        {
            var boat = mount.Transform.GetComponent<MinecraftBoat>();
            var cart = mount.Transform.GetComponent<MinecraftMinecart>();
            // Entity mounts: boats accept players or NPCs; minecarts and cushions accept only
            // players.
            if (boat != null) done = rider.IsPlayer ? boats.Mount(boat.Data) : rider.npc != null && boats.MountNpc(boat.Data, rider.npc);
            else if (cart != null && rider.IsPlayer) done = rails.Mount(cart.Data);
            else if (mount.EntityId == "minecraft:cushion" && rider.IsPlayer)
                done = cushions != null && cushions.MountEntity(mount.Transform.gameObject);
        }
        if (!done) throw new MinecraftCommandException("Cannot mount that entity in its current state");
        return Ok("Made " + rider.Name + " ride " + mount.Name);
    }

    /// <summary>
    /// Reads an SNBT string. Unquoted text must match an identifier pattern, which is looser for
    /// map keys (a leading digit is allowed there). Bare true and false are rejected as values
    /// because they read as booleans. Quoted text handles escapes, and the closing quote must be
    /// the last character. For example 'it\'s' gives it's, and "a"b fails with trailing data.
    /// </summary>
    public static string SnbtString(string raw, bool mapKey = false)
    {
        if (string.IsNullOrEmpty(raw)) throw new MinecraftCommandException("Expected string");
        if (raw[0] != '\'' && raw[0] != '"')
        {
            if (!Regex.IsMatch(raw, mapKey ? @"^[A-Za-z0-9_.+\-]+$" : @"^[A-Za-z_][A-Za-z0-9_.+\-]*$") ||
                (!mapKey && (raw.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                raw.Equals("false", StringComparison.OrdinalIgnoreCase))))
                throw new MinecraftCommandException("Expected SNBT string; quote text containing spaces or punctuation");
            return raw;
        }
        char quote = raw[0];
        var result = new System.Text.StringBuilder(); int i = 1;
        while (i < raw.Length)
        {
            char c = raw[i++];
            if (c == quote)
            {
                if (i != raw.Length)
                    throw new MinecraftCommandException("Unexpected trailing data after quoted string");
                return result.ToString();
            }
            if (c != '\\') { result.Append(c); continue; }
            if (i >= raw.Length) throw new MinecraftCommandException("Unclosed quoted string");
            char escaped = raw[i++];
            switch (escaped)
            {
                case 'b': result.Append('\b'); break;
                case 's': result.Append(' '); break;
                case 't': result.Append('\t'); break;
                case 'n': result.Append('\n'); break;
                case 'f': result.Append('\f'); break;
                case 'r': result.Append('\r'); break;
                case '"': case '\'': case '\\': result.Append(escaped); break;
                case 'U': case 'u': case 'x':
                    int length = escaped == 'x' ? 2 : escaped == 'u' ? 4 : 8; uint scalar;
                    if (i + length > raw.Length || !uint.TryParse(raw.Substring(i, length),
                        NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out scalar) ||
                        scalar > 0x10ffff)
                        throw new MinecraftCommandException("Invalid Unicode escape");
                    i += length;
                    // Code points above 0xFFFF are written as a surrogate pair through
                    // ConvertFromUtf32.
                    if (scalar <= 0xffff) result.Append((char)scalar);
                    else result.Append(char.ConvertFromUtf32((int)scalar));
                    break;
                case 'N': throw new MinecraftCommandException("Named Unicode escapes are unavailable; use a Unicode code point escape");
                default: throw new MinecraftCommandException("Invalid escape sequence '\\" + escaped + "'");
            }
        }
        throw new MinecraftCommandException("Unclosed quoted string");
    }

    /// <summary>
    /// Removes one numeric suffix letter and requires a finite double. For example "0.5d" gives
    /// 0.5, and "1e400" fails as infinite.
    /// </summary>
    static double SummonNumber(string raw)
    {
        raw = raw.Trim();
        if (raw.Length > 0 && "dDfFbBsSlL".IndexOf(raw[raw.Length - 1]) >= 0) raw = raw.Substring(0, raw.Length - 1);
        double value;
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
            double.IsNaN(value) || double.IsInfinity(value))
            throw new MinecraftCommandException("Expected a finite number");
        return value;
    }

    /// <summary>
    /// Motion must be a list of exactly three finite numbers, kept in double precision.
    /// </summary>
    static SchoolMinecraft.DVec SummonMotion(string raw)
    {
        if (raw.Length < 2 || raw[0] != '[' || raw[raw.Length - 1] != ']')
            throw new MinecraftCommandException("Motion must be a list of three numbers");
        var values = MinecraftCommandReader.SplitTopLevel(raw.Substring(1, raw.Length - 2), ',');
        if (values.Count != 3) throw new MinecraftCommandException("Motion must contain exactly three numbers");
        return new SchoolMinecraft.DVec(SummonNumber(values[0]), SummonNumber(values[1]), SummonNumber(values[2]));
    }

    /// <summary>
    /// Same return contract as ValidateMobData: true when the key is valid, throw when it is known
    /// but bad, false when unknown. It covers projectile motion, Wither Invul, DragonPhase 0–10,
    /// cube Size 0–126 and the passive-mob fields read by ConfigurePassiveSummon.
    /// </summary>
    static bool ValidateExtraSummonData(string id, string key, string raw)
    {
        int number;
        if (id == "minecraft:fireball" || id == "minecraft:small_fireball" ||
            id == "minecraft:wither_skull" || id == "minecraft:dragon_fireball")
        {
            if (key == "Motion") { SummonMotion(raw); return true; }
            if (key == "acceleration_power") { SummonNumber(raw); return true; }
            // ExplosionPower is only accepted on the large fireball, and 0–127 is the allowed
            // range.
            if (key == "ExplosionPower" && id == "minecraft:fireball")
            {
                if (!TrySnbtInt(raw, out number) || number < 0 || number > 127)
                    throw new MinecraftCommandException("ExplosionPower must be between 0 and 127");
                return true;
            }
            if (key == "dangerous" && id == "minecraft:wither_skull")
            {
                if (raw != "true" && raw != "false" && !TrySnbtInt(raw, out number))
                    throw new MinecraftCommandException("Expected boolean dangerous");
                return true;
            }
        }
        if (id == "minecraft:wither" && key == "Invul")
        {
            if (!TrySnbtInt(raw, out number) || number < 0) throw new MinecraftCommandException("Invul must be a nonnegative tick count");
            return true;
        }
        if (id == "minecraft:ender_dragon" && key == "DragonPhase")
        {
            if (!TrySnbtInt(raw, out number) || number < 0 || number > 10) throw new MinecraftCommandException("DragonPhase must be between 0 and 10");
            return true;
        }
        if (MinecraftEntityWorld.IsCubeMob(id) && key == "Size")
        {
            if (!TrySnbtInt(raw, out number) || number < 0 || number > 126) throw new MinecraftCommandException("Size must be between 0 and 126");
            return true;
        }
        if (id == "minecraft:snow_golem" && key == "Pumpkin")
        {
            if (raw != "true" && raw != "false" && !TrySnbtInt(raw, out number)) throw new MinecraftCommandException("Expected boolean Pumpkin");
            return true;
        }
        bool camel = id == "minecraft:llama" || id == "minecraft:trader_llama";
        if ((camel && (key == "Strength" || key == "Variant" || key == "Temper")) ||
            (id == "minecraft:wandering_trader" && key == "DespawnDelay"))
        { if (!TrySnbtInt(raw, out number)) throw new MinecraftCommandException("Expected integer " + key); return true; }
        if ((camel && (key == "Tame" || key == "ChestedHorse")) ||
            (id == "minecraft:goat" && (key == "IsScreamingGoat" || key == "HasLeftHorn" || key == "HasRightHorn")))
        { if (raw != "true" && raw != "false" && !TrySnbtInt(raw, out number)) throw new MinecraftCommandException("Expected boolean " + key); return true; }
        if (id == "minecraft:mooshroom" && key == "Type")
        { string variant = MinecraftCommandReader.Unquote(raw); if (variant != "red" && variant != "brown") throw new MinecraftCommandException("Mooshroom Type must be red or brown"); return true; }
        return false;
    }

    /// <summary>
    /// true for "true" or any nonzero SNBT integer. "false", "0b" and text that does not parse all
    /// give false, which is why callers run RequireMobBool first when they need strict input.
    /// </summary>
    static bool SummonBool(string raw)
    {
        int value;
        return raw == "true" || (TrySnbtInt(raw, out value) && value != 0);
    }

    /// <summary>
    /// Goes through every pair and acts only on the keys listed, without checking the entity id.
    /// Which entities may carry these keys was decided before spawning, and the values are already
    /// validated.
    /// </summary>
    void ConfigurePassiveSummon(MinecraftEntityWorld world, MinecraftEntityWorld.Actor actor,
        Dictionary<string, string> nbt)
    {
        foreach (var pair in nbt)
        {
            int number;
            switch (pair.Key)
            {
                case "Strength":
                    if (TrySnbtInt(pair.Value, out number))
                        world.SetLlamaData(actor, number, null, null, null, null);
                    break;
                case "Variant":
                    if (TrySnbtInt(pair.Value, out number))
                        world.SetLlamaData(actor, null, number, null, null, null);
                    break;
                case "Temper":
                    if (TrySnbtInt(pair.Value, out number))
                        world.SetLlamaData(actor, null, null, null, null, number);
                    break;
                case "Tame":
                    world.SetLlamaData(actor, null, null, SummonBool(pair.Value), null, null);
                    break;
                case "ChestedHorse":
                    world.SetLlamaData(actor, null, null, null, SummonBool(pair.Value), null);
                    break;
                case "IsScreamingGoat":
                    world.SetGoatData(actor, SummonBool(pair.Value), null, null);
                    break;
                case "HasLeftHorn":
                    world.SetGoatData(actor, null, SummonBool(pair.Value), null);
                    break;
                case "HasRightHorn":
                    world.SetGoatData(actor, null, null, SummonBool(pair.Value));
                    break;
                case "Type":
                    world.SetMooshroomVariant(actor, MinecraftCommandReader.Unquote(pair.Value));
                    break;
                case "DespawnDelay":
                    if (TrySnbtInt(pair.Value, out number))
                        world.SetTraderDespawn(actor, number);
                    break;
            }
        }
    }

    /// <summary>
    /// Only acts on the three fireball-style components. Without Motion the projectile moves 0.1
    /// per step along the source's facing; for example yaw 0 and pitch 0 give (0, 0, 0.1).
    /// Acceleration defaults to 0.1. ExplosionPower applies only to the large fireball and
    /// dangerous only to boss projectiles.
    /// </summary>
    void ConfigureSummonedProjectile(GameObject entity, Dictionary<string, string> nbt)
    {
        var large = entity.GetComponent<MinecraftLargeFireball>();
        var small = entity.GetComponent<MinecraftSmallFireball>();
        var boss = entity.GetComponent<MinecraftBossProjectile>();
        if (large == null && small == null && boss == null) return;
        var look = Quaternion.Euler(Source.Pitch, Source.Yaw, 0) * Vector3.forward;
        var motion = new SchoolMinecraft.DVec(look.x, look.y, look.z) * 0.1;
        double acceleration = 0.1;
        int? explosion = null;
        bool? dangerous = null;
        if (nbt != null)
        {
            string raw;
            if (nbt.TryGetValue("Motion", out raw)) motion = SummonMotion(raw);
            if (nbt.TryGetValue("acceleration_power", out raw)) acceleration = SummonNumber(raw);
            if (nbt.TryGetValue("ExplosionPower", out raw) && TrySnbtInt(raw, out int power)) explosion = power;
            if (nbt.TryGetValue("dangerous", out raw)) { int value; dangerous = raw == "true" || (TrySnbtInt(raw, out value) && value != 0); }
        }
        if (large != null)
            large.ConfigureCommandMotion(motion, acceleration, explosion);
        else if (small != null)
            small.ConfigureCommandMotion(motion, acceleration);
        else boss.ConfigureCommandMotion(motion, acceleration, dangerous);
    }

    /// <summary>
    /// Public check-only entry. It uses a fresh player source at depth 0 with the syntax-only flag,
    /// so nothing changes and no callback fires.
    /// </summary>
    public MinecraftCommandResult ValidateCommandSyntax(string input)
    {
        if (Manager == null) return new MinecraftCommandResult(false, "No command source");
        return new MinecraftCommandDispatcher(Manager, MinecraftCommandSource.Player(Manager),
            0, true).Execute(input);
    }

    /// <summary>
    /// Checks selector syntax against Source and ignores the matches, like ValidateExecuteSelector.
    /// </summary>
    void SyntaxTarget(MinecraftCommandReader reader, bool players = false, bool single = false)
    {
        MinecraftCommandTarget.Select(Manager, reader.Read(), players, single, Source, true);
    }

    /// <summary>
    /// Exact literal match; the error points at the offending token.
    /// </summary>
    static void OneOf(MinecraftCommandReader reader, params string[] values)
    {
        var token = reader.Read();
        if (!values.Contains(token.text)) throw new MinecraftCommandException("Incorrect argument for command", token.start);
    }

    /// <summary>
    /// Normalizes the token, tests it with the given lookup, and names the registry in the error,
    /// so each command gets the same "can't find element" wording.
    /// </summary>
    string SyntaxId(MinecraftCommandReader reader, Func<string, bool> exists, string registry)
    {
        var token = reader.Read(); string id = MinecraftCommandReader.NormalizeId(token.text);
        if (!exists(id)) throw new MinecraftCommandException("Can't find element '" + id + "' of type 'minecraft:" + registry + "'", token.start);
        return id;
    }

    /// <summary>
    /// Repeats each command's argument grammar without touching game state: targets are only
    /// parsed, items and ids are looked up, and numbers are range-checked. End at the bottom
    /// rejects any extra tokens. execute reuses ExecuteContext, which returns before running in
    /// this mode.
    /// </summary>
    MinecraftCommandResult ValidateSyntax(string command, MinecraftCommandReader r)
    {
        switch (command)
        {
            case "execute": return ExecuteContext(r);
            case "summon":
                string entityId = SummonType(r.Read());
                if (r.Has) ReadCoordinates(r, 3);
                SummonNbt(r, entityId);
                break;
            case "ride":
                SyntaxTarget(r, false, true);
                // The action is read with Peek before OneOf consumes it, so the branch can depend
                // on it.
                string rideAction = r.Peek;
                OneOf(r, "mount", "dismount");
                if (rideAction == "mount") SyntaxTarget(r, false, true);
                break;
            case "fill":
                ReadFill(r);
                break;
            case "gamemode":
                OneOf(r, "survival", "creative", "adventure", "spectator");
                if (r.Has) SyntaxTarget(r, true);
                break;
            case "give":
                // Only the basic count range is checked here. The per-item cap needs the parsed
                // stack and is left to Give.
                SyntaxTarget(r, true); ParseItem(r.Read()); if (r.Has) r.Int(1, int.MaxValue);
                break;
            case "clear":
                if (r.Has) SyntaxTarget(r, true);
                if (r.Has)
                {
                    var itemToken = r.Read();
                    if (itemToken.text.StartsWith("#"))
                    {
                        string tagId = MinecraftCommandReader.NormalizeId(itemToken.text.Substring(1));
                        if (!MinecraftCommandRegistry.ItemTags.Any(t => t.id == tagId))
                            throw new MinecraftCommandException("Unknown item tag '" + tagId + "'", itemToken.start);
                    }
                    else if (itemToken.text != "*") ParseItem(itemToken);
                }
                if (r.Has) r.Int(0, int.MaxValue);
                break;
            case "item":
                OneOf(r, "replace", "fill", "override"); r.Literal("entity"); SyntaxTarget(r, true);
                SyntaxSlots(r);
                if (r.Peek == "with") { r.Read(); ParseItem(r.Read()); if (r.Has) r.Int(1, 99); }
                else { r.Literal("from"); r.Literal("entity"); SyntaxTarget(r, false, true); SyntaxSlots(r); }
                break;
            case "effect":
                string effectMode = r.Peek; OneOf(r, "give", "clear");
                if (effectMode == "give")
                {
                    SyntaxTarget(r); SyntaxId(r, MinecraftPlayerEffects.IsValid, "mob_effect");
                    if (r.Has) { if (r.Peek == "infinite") r.Read(); else r.Int(1, 1000000); }
                    if (r.Has) r.Int(0, 255); if (r.Has) r.Bool();
                }
                else { if (r.Has) SyntaxTarget(r); if (r.Has) SyntaxId(r, MinecraftPlayerEffects.IsValid, "mob_effect"); }
                break;
            case "enchant":
                SyntaxTarget(r); SyntaxId(r, id => MinecraftCommandRegistry.GetEnchantment(id) != null, "enchantment");
                if (r.Has) r.Int(0, int.MaxValue);
                break;
            case "attribute":
                // Attribute ids must carry the namespace, which is removed before the lookup in
                // MinecraftCommandAttributes.Ids.
                SyntaxTarget(r, false, true); SyntaxId(r, id => id.StartsWith("minecraft:") && MinecraftCommandAttributes.Ids.Contains(id.Substring(10)), "attribute");
                string mode = r.Peek; OneOf(r, "get", "base", "modifier");
                if (mode == "get") { if (r.Has) r.Double(double.NegativeInfinity, double.PositiveInfinity); }
                else if (mode == "base")
                    { string action = r.Peek; OneOf(r, "get", "set", "reset"); if (action == "set") r.Double(double.NegativeInfinity, double.PositiveInfinity); else if (action == "get" && r.Has) r.Double(double.NegativeInfinity, double.PositiveInfinity); }
                else
                    {
                        string action = r.Peek; OneOf(r, "add", "remove", "value");
                        if (action == "value") r.Literal("get");
                        MinecraftCommandReader.NormalizeId(r.String());
                        // Modifier operations must be one of the three names. The runtime handler
                        // hands the operation text to the attributes component without checking
                        // it.
                        if (action == "add") { r.Double(double.NegativeInfinity, double.PositiveInfinity); OneOf(r, "add_value", "add_multiplied_base", "add_multiplied_total"); }
                        else if (action == "value" && r.Has) r.Double(double.NegativeInfinity, double.PositiveInfinity);
                    }
                break;
            case "damage":
                SyntaxTarget(r, false, true); r.Double(0, float.MaxValue);
                if (r.Has) SyntaxId(r, id => MinecraftCommandRegistry.DamageTypes.Contains(id), "damage_type");
                if (r.Has) { if (r.Peek == "at") { r.Read(); ReadCoordinates(r, 3); } else { r.Literal("by"); SyntaxTarget(r, false, true); if (r.Has) { r.Literal("from"); SyntaxTarget(r, false, true); } } }
                break;
            case "kill": if (r.Has) SyntaxTarget(r); break;
            case "tp":
            case "teleport":
                // With no arguments, Read on the empty reader reports the missing destination.
                if (!r.Has) r.Read();
                // A lone selector ends the syntax check early; the exactly-one rule for a
                // destination is enforced only by Teleport.
                if (!CoordinateToken(r.Peek)) { SyntaxTarget(r); if (!r.Has) break; }
                if (CoordinateToken(r.Peek)) ReadCoordinates(r, 3); else SyntaxTarget(r, false, true);
                if (r.Has)
                {
                    if (r.Peek == "facing")
                    {
                        r.Read(); if (r.Peek == "entity") { r.Read(); SyntaxTarget(r, false, true); if (r.Has) ReadAnchor(r); }
                        else ReadCoordinates(r, 3);
                    }
                    else ReadCoordinates(r, 2);
                }
                break;
            case "experience":
            case "xp":
                string xp = r.Peek; OneOf(r, "add", "set", "query"); SyntaxTarget(r, true, xp == "query");
                if (xp == "query") OneOf(r, "points", "levels");
                else { r.Int(xp == "set" ? 0 : int.MinValue, int.MaxValue); if (r.Has) OneOf(r, "points", "levels"); }
                break;
            case "difficulty": if (r.Has) OneOf(r, "peaceful", "easy", "normal", "hard"); break;
            case "gamerule":
                string gameRule = SyntaxId(r, id => id.StartsWith("minecraft:") && MinecraftCommandRules.Keys.Contains(id.Substring(10)), "game_rule");
                if (r.Has) { if (MinecraftCommandRules.IsInteger(gameRule)) r.Int(gameRule == "minecraft:max_block_modifications" ? 1 : 0, int.MaxValue); else r.Bool(); }
                break;
            case "tag":
                SyntaxTarget(r); string tagMode = r.Peek; OneOf(r, "add", "remove", "list"); if (tagMode != "list") r.String();
                break;
            case "help":
                if (r.Has)
                {
                    var helpName = r.Read();
                    if (!Usage.ContainsKey(helpName.text)) throw new MinecraftCommandException("Unknown command", helpName.start);
                }
                break;
            // Message bodies are free text, so the reader is moved to the end; only a missing body
            // can fail.
            case "say": case "me": if (!r.Has) r.Read(); r.Index = r.Tokens.Count; break;
            case "tell": case "msg": case "w": case "tellraw":
                // tellraw bodies are rendered now so malformed JSON-like text fails at check time.
                SyntaxTarget(r, true); if (!r.Has) r.Read(); if (command == "tellraw") TextComponent(r.Input.Substring(r.Cursor)); r.Index = r.Tokens.Count;
                break;
            default: throw new MinecraftCommandException("Unknown or incomplete command, see below for error", 0);
        }
        r.End(); return Ok("", 0);
    }

    /// <summary>
    /// weapon.mainhand is resolved against the manager's own inventory, since the real targets are
    /// unknown during the check. Errors are moved to the slot token.
    /// </summary>
    void SyntaxSlots(MinecraftCommandReader reader)
    {
        var token = reader.Read();
        try { Slots(token.text, Manager.GetComponent<MinecraftInventory>()); }
        catch (MinecraftCommandException error) { throw new MinecraftCommandException(error.Message, token.start); }
    }

    /// <summary>
    /// Style flags carried down a text component tree. Codes puts the color code first, then one
    /// code per active flag, and is empty when nothing is set.
    /// </summary>
    struct TextStyle
    {
        public string color; public bool bold, italic, underlined, strikethrough, obfuscated;
        public string Codes { get
        {
            return color + (bold ? "§l" : "") + (italic ? "§o" : "") + (underlined ? "§n" : "") +
                (strikethrough ? "§m" : "") + (obfuscated ? "§k" : "");
        } }
    }

    /// <summary>
    /// Named colors map to the hex digit at their position in TextColors, so "red", at index 12,
    /// gives "§c". A "#rrggbb" value becomes "§#rrggbb" in lowercase. Anything else throws.
    /// </summary>
    static string TextColor(string raw)
    {
        string value = SnbtString(raw); int index = Array.IndexOf(TextColors, value);
        if (index >= 0) return "§" + "0123456789abcdef"[index];
        int rgb;
        if (value.Length == 7 && value[0] == '#' && int.TryParse(value.Substring(1),
            System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
            return "§" + value.ToLowerInvariant();
        throw new MinecraftCommandException("Unknown text color '" + value + "'");
    }

    /// <summary>
    /// Strict check first, then the value. For example "2b" passes and counts as true.
    /// </summary>
    static bool StyleBool(string key, string raw)
    {
        RequireMobBool(key, raw); return SummonBool(raw);
    }

    /// <summary>
    /// Renders SNBT or list text into a string with section-sign format codes, starting from an
    /// empty style.
    /// </summary>
    public static string TextComponent(string raw)
    {
        return RenderTextComponent(raw, new TextStyle(), 0);
    }

    /// <summary>
    /// Renders one node. A list renders its first element with the inherited style; later elements
    /// inherit the first element's style when it is a compound. A bare string is styled as-is. A
    /// compound supplies text, a translation, or only extra children, and the children inherit its
    /// style. Depth beyond 64 fails.
    /// </summary>
    static string RenderTextComponent(string raw, TextStyle inherited, int depth)
    {
        if (depth > 64) throw new MinecraftCommandException("Text component nesting is too deep");
        raw = raw.Trim();
        if (raw.StartsWith("["))
        {
            var parts = NbtList(raw); if (parts.Count == 0)
                throw new MinecraftCommandException("Text component list cannot be empty");
            var nextInherited = inherited;
            if (parts[0].TrimStart().StartsWith("{")) nextInherited = ReadTextStyle(ComponentMap(parts[0]), inherited);
            return RenderTextComponent(parts[0], inherited, depth + 1) +
                string.Concat(parts.Skip(1).Select(p => RenderTextComponent(p, nextInherited, depth + 1)));
        }
        if (!raw.StartsWith("{")) return StyledText(SnbtString(raw), inherited, default(TextStyle));
        var fields = ComponentMap(raw);
        var style = ReadTextStyle(fields, inherited);
        string text;
        if (fields.TryGetValue("text", out raw)) text = SnbtString(raw);
        else if (fields.TryGetValue("translate", out raw))
        {
            string key = SnbtString(raw), message = Text(key);
            // The fallback is used only when the translation returns the key unchanged, meaning it
            // was not found.
            if (message == key && fields.TryGetValue("fallback", out string fallback)) message = SnbtString(fallback);
            List<string> args = fields.TryGetValue("with", out string array) ? NbtList(array) : new List<string>();
            int next = 0;
            // Fills %s and %d in order, %n$s by position, and %% as a literal percent. For example
            // "%2$s %1$s" with ["a","b"] gives "b a". Each argument is wrapped in §r and followed
            // by the outer style's codes so its own style does not leak; an index with no argument
            // leaves the placeholder text.
            text = Regex.Replace(message, @"%(?:(\d+)\$)?([sd%])", m =>
            {
                if (m.Groups[2].Value == "%") return "%";
                int index = m.Groups[1].Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) - 1 : next++;
                return index >= 0 && index < args.Count
                    ? "§r" + RenderTextComponent(args[index], style, depth + 1) + "§r" + style.Codes
                    : m.Value;
            });
        }
        else if (fields.ContainsKey("extra")) text = "";
        else throw new MinecraftCommandException("Text component requires text or translate");
        string result = StyledText(text, style, default(TextStyle));
        if (fields.TryGetValue("extra", out raw))
            foreach (var child in NbtList(raw)) result += RenderTextComponent(child, style, depth + 1);
        return result;
    }

    static TextStyle ReadTextStyle(Dictionary<string, string> fields, TextStyle inherited)
    {
        TextStyle style = inherited; string raw;
        if (fields.TryGetValue("color", out raw)) style.color = TextColor(raw);
        if (fields.TryGetValue("bold", out raw)) style.bold = StyleBool("bold", raw);
        if (fields.TryGetValue("italic", out raw)) style.italic = StyleBool("italic", raw);
        if (fields.TryGetValue("underlined", out raw)) style.underlined = StyleBool("underlined", raw);
        if (fields.TryGetValue("strikethrough", out raw)) style.strikethrough = StyleBool("strikethrough", raw);
        if (fields.TryGetValue("obfuscated", out raw)) style.obfuscated = StyleBool("obfuscated", raw);
        return style;
    }

    /// <summary>
    /// Empty text stays empty so no stray codes appear. Otherwise the codes are put in front and
    /// the text ends with §r plus the parent's codes; every caller passes an empty parent, so that
    /// is just §r.
    /// </summary>
    static string StyledText(string text, TextStyle style, TextStyle parent)
    {
        if (text.Length == 0) return text;
        string codes = style.Codes;
        return codes.Length == 0 ? text : codes + text + "§r" + parent.Codes;
    }

    /// <summary>
    /// A parsed block or block-tag argument with exact property values, used as the block to place
    /// and as the replace filter.
    /// </summary>
    sealed class BlockArgument
    {
        public string id;
        public bool tag;
        public readonly Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Tags match by catalog tag membership and plain ids by exact equality. Every listed
        /// property must be in the block's state with the same value; properties not listed are
        /// ignored.
        /// </summary>
        public bool Matches(MinecraftCommandBlockSnapshot block)
        {
            if (tag ? !MinecraftBlockCatalog.HasTag(block.id, id) : block.id != id) return false;
            foreach (var property in properties)
            {
                string actual;
                if (!block.state.TryGetValue(property.Key, out actual) || actual != property.Value)
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Parsed /fill options. mode stays "replace" unless outline, hollow or destroy is given.
    /// strict is a separate flag, and keep excludes a filter by grammar.
    /// </summary>
    sealed class FillArguments
    {
        public Vector3Int from, to;
        public BlockArgument block, filter;
        public bool keep, strict;
        public string mode = "replace";
    }

    /// <summary>
    /// Grammar: `&lt;from&gt; &lt;to&gt; &lt;block&gt;`, then optionally keep, or `replace [filter
    /// [mode]]`, or a mode word on its own. Only the filter may be a "#tag". Both the check pass
    /// and the real run use this same parser.
    /// </summary>
    FillArguments ReadFill(MinecraftCommandReader reader)
    {
        var result = new FillArguments
        {
            from = BlockPosition(reader),
            to = BlockPosition(reader),
            block = ReadBlock(reader.Read(), false)
        };
        if (reader.Has)
        {
            var mode = reader.Read();
            if (mode.text == "keep") result.keep = true;
            else if (mode.text == "replace")
            {
                if (reader.Has)
                {
                    result.filter = ReadBlock(reader.Read(), true);
                    if (reader.Has) ReadFillMode(reader.Read(), result);
                }
            }
            else ReadFillMode(mode, result);
        }
        reader.End();
        return result;
    }

    /// <summary>
    /// strict sets its flag while the other three words set mode, so one trailing word can give
    /// either one but not both.
    /// </summary>
    static void ReadFillMode(MinecraftCommandToken token, FillArguments result)
    {
        if (token.text == "strict") result.strict = true;
        else if (token.text == "outline" || token.text == "hollow" || token.text == "destroy") result.mode = token.text;
        else throw new MinecraftCommandException("Incorrect argument for command", token.start);
    }

    /// <summary>
    /// Checks bounds (y from -64 to 319, x and z within ±30,000,000) and volume before touching
    /// blocks. Volume is computed in 64-bit, so 0 0 0 to 9 9 9 gives 1000, and it must not exceed
    /// max_block_modifications. Edits happen inside a command batch that always ends in finally.
    /// Failure is reported only when nothing changed.
    /// </summary>
    MinecraftCommandResult Fill(MinecraftCommandReader reader)
    {
        var fill = ReadFill(reader);
        Vector3Int minimum = Vector3Int.Min(fill.from, fill.to), maximum = Vector3Int.Max(fill.from, fill.to);
        if (minimum.y < -64 || maximum.y >= 320 || minimum.x < -30000000 || maximum.x >= 30000000 ||
            minimum.z < -30000000 || maximum.z >= 30000000)
            throw new MinecraftCommandException(Text("argument.pos.outofworld"));
        long volume = (long)(maximum.x - minimum.x + 1) * (maximum.y - minimum.y + 1) *
            (maximum.z - minimum.z + 1);
        int maximumVolume = MinecraftCommandRules.GetInt("max_block_modifications");
        if (volume > maximumVolume)
            throw new MinecraftCommandException(Text("commands.fill.toobig", maximumVolume, volume));
        var blocks = Manager.GetComponent<MinecraftBlockWorld>();
        if (blocks == null) throw new MinecraftCommandException("The school's block service is unavailable");
        string reason;
        // The block is checked once up front, so an unplaceable block fails before the batch
        // opens.
        if (!blocks.CanSetBlockFromCommand(fill.block.id, fill.block.properties, out reason))
            throw new MinecraftCommandException(reason);
        int changed = 0;
        blocks.BeginCommandBatch(true);
        try
        {
        // Iteration order is z, then y, then x, which sets the order of SetBlockFromCommand calls.
        for (int z = minimum.z; z <= maximum.z; z++)
        for (int y = minimum.y; y <= maximum.y; y++)
        for (int x = minimum.x; x <= maximum.x; x++)
        {
            var cell = new Vector3Int(x, y, z);
            var old = blocks.CommandBlockAt(cell);
            // keep leaves anything that is not air, and a filter leaves anything that does not
            // match. Both are checked against the block as it was before this cell was written.
            if (fill.keep && !old.IsAir) continue;
            if (fill.filter != null && !fill.filter.Matches(old)) continue;
            // True only for cells strictly inside the box on all three axes. For example a 3×3×3
            // box has one such cell, its center, and a box one block thick on any axis has none.
            bool edge = x > minimum.x && x < maximum.x &&
                        y > minimum.y && y < maximum.y &&
                        z > minimum.z && z < maximum.z;
            if (edge && fill.mode == "outline") continue;
            // hollow fills inner cells with air; outline skips them. Air gets no properties, and
            // only the requested block receives its properties.
            string id = edge && fill.mode == "hollow" ? "minecraft:air" : fill.block.id;
            if (blocks.SetBlockFromCommand(cell, id, id == fill.block.id ? fill.block.properties : null,
                fill.mode == "destroy", fill.strict)) changed++;
        }
        }
        finally { blocks.EndCommandBatch(!fill.strict); }
        if (changed == 0) throw new MinecraftCommandException(Text("commands.fill.failed"));
        return Ok(Text("commands.fill.success", changed), changed);
    }

    /// <summary>
    /// Resolves three tokens to an integer block position. World coordinates must be integer
    /// literals unless written with "~". Local "^" coordinates are all-or-none, turned by the
    /// source's yaw and pitch, and added to its anchored position in blocks. Results outside the
    /// int range fail at their token; the rest are floored, so -0.5 becomes -1.
    /// </summary>
    UnityEngine.Vector3Int BlockPosition(MinecraftCommandReader reader)
    {
        var tokens = new[] { reader.Read(), reader.Read(), reader.Read() };
        if (tokens.Any(token => token.text.StartsWith("^")))
        {
            if (tokens.Any(token => !token.text.StartsWith("^")))
                throw new MinecraftCommandException("Cannot mix world & local coordinates", tokens[0].start);
        }
        var values = new double[3];
        Vector3 source = Source.Position / Manager.minecraftController.unitsPerBlock;
        for (int i = 0; i < 3; i++)
        {
            var token = tokens[i];
            bool relative = token.text.StartsWith("~");
            // Integer literals are checked with the regex and then with TryParse, so "1.5" and a
            // number too large for an int both fail with parsing.int.invalid.
            if (!tokens.Any(t => t.text.StartsWith("^")) && !relative)
            {
                int exact;
                if (!Regex.IsMatch(token.text, @"^-?\d+$") || !int.TryParse(token.text,
                    System.Globalization.NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out exact))
                    throw new MinecraftCommandException(Text("parsing.int.invalid", token.text), token.start);
            }
            // Local tokens are resolved here as raw offsets; the rotation and anchor are applied
            // afterwards.
            try { values[i] = MinecraftCommandReader.Coordinate(token.text, source[i], false); }
            catch (MinecraftCommandException error)
            { throw new MinecraftCommandException(error.Message, token.start); }
        }
        if (tokens.Any(token => token.text.StartsWith("^")))
        {
            source = Source.AnchoredPosition(Manager.minecraftController.unitsPerBlock) /
                Manager.minecraftController.unitsPerBlock;
            // x is negated the same way as in Position, so local block positions and local float
            // positions agree.
            Vector3 offset = Quaternion.Euler(0, Source.Yaw, 0) * Quaternion.Euler(Source.Pitch, 0, 0) *
                new Vector3(-(float)values[0], (float)values[1], (float)values[2]);
            for (int i = 0; i < 3; i++) values[i] = source[i] + offset[i];
        }
        for (int i = 0; i < 3; i++)
            if (double.IsNaN(values[i]) || double.IsInfinity(values[i]) ||
                values[i] < int.MinValue || values[i] >= int.MaxValue)
                throw new MinecraftCommandException(Text("argument.pos.outofworld"), tokens[i].start);
        return new Vector3Int((int)Math.Floor(values[0]), (int)Math.Floor(values[1]), (int)Math.Floor(values[2]));
    }

    /// <summary>
    /// Parses `id[prop=value,...]{}`, where a leading "#" is allowed only when allowTag is set. The
    /// id runs until '[', '{' or whitespace, and must be a known tag id or a known block.
    /// Properties are checked against the block's debug-stick definitions unless it is a tag. A
    /// trailing compound must be empty, and any leftover text fails with a precise column.
    /// </summary>
    static BlockArgument ReadBlock(MinecraftCommandToken token, bool allowTag)
    {
        string text = token.text; int i = 0;
        var result = new BlockArgument();
        if (text.StartsWith("#"))
        {
            if (!allowTag) throw new MinecraftCommandException(Text("argument.block.tag.disallowed"), token.start);
            result.tag = true; i++;
        }
        int identifierStart = i;
        while (i < text.Length && text[i] != '[' && text[i] != '{' && !char.IsWhiteSpace(text[i])) i++;
        try { result.id = MinecraftCommandReader.NormalizeId(text.Substring(identifierStart, i - identifierStart)); }
        catch (MinecraftCommandException error)
        { throw new MinecraftCommandException(error.Message, token.start + identifierStart); }
        if (result.tag)
        {
            if (!MinecraftBlockCatalog.TagIds.Contains(result.id))
                throw new MinecraftCommandException(Text("arguments.block.tag.unknown", result.id),
                    token.start + identifierStart);
        }
        else if (MinecraftBlockCatalog.Get(result.id) == null)
            throw new MinecraftCommandException(Text("argument.block.id.invalid", result.id),
                token.start + identifierStart);
        if (i < text.Length && text[i] == '[')
        {
            i++;
            SkipSpace(text, ref i);
            while (i < text.Length && text[i] != ']')
            {
                int keyStart = i;
                string name = ReadPropertyString(text, ref i, token.start);
                SkipSpace(text, ref i);
                // Tag arguments skip the definition lookup, so any property name and value is
                // accepted there and is only compared in BlockArgument.Matches.
                var definition = result.tag ? null : MinecraftDebugStick.Properties(result.id)
                    .FirstOrDefault(p => p.name == name);
                if (!result.tag && definition == null)
                    throw new MinecraftCommandException(Text("argument.block.property.unknown", result.id, name),
                        token.start + keyStart);
                if (result.properties.ContainsKey(name))
                    throw new MinecraftCommandException(Text("argument.block.property.duplicate", name, result.id),
                        token.start + keyStart);
                if (i >= text.Length || text[i] != '=')
                    throw new MinecraftCommandException(Text("argument.block.property.novalue", name, result.id),
                        token.start + i);
                i++; SkipSpace(text, ref i);
                int valueStart = i;
                string value = ReadPropertyString(text, ref i, token.start);
                if (!result.tag && !definition.values.Contains(value))
                    throw new MinecraftCommandException(Text("argument.block.property.invalid",
                        result.id, value, name), token.start + valueStart);
                result.properties.Add(name, value);
                SkipSpace(text, ref i);
                // A comma continues the list; anything other than ']' after a value is reported as
                // unclosed at that column.
                if (i < text.Length && text[i] == ',') { i++; SkipSpace(text, ref i); }
                else if (i >= text.Length || text[i] != ']')
                    throw new MinecraftCommandException(Text("argument.block.property.unclosed"), token.start + i);
            }
            // Reaching the end of the text inside the brackets means ']' was never found.
            if (i >= text.Length) throw new MinecraftCommandException(Text("argument.block.property.unclosed"), token.start + i);
            i++;
        }
        if (i < text.Length && text[i] == '{')
        {
            Dictionary<string, string> nbt;
            try { nbt = ComponentMap(text.Substring(i)); }
            catch (MinecraftCommandException error)
            { throw new MinecraftCommandException(error.Message, token.start + i); }
            if (nbt.Count != 0)
                throw new MinecraftCommandException("Block entity NBT is not implemented by this school's /fill service", token.start + i);
            // Text after the '{' was already taken by ComponentMap, so the cursor jumps to the
            // end.
            i = text.Length;
        }
        if (i != text.Length)
            throw new MinecraftCommandException("Expected whitespace to end one argument, but found trailing data", token.start + i);
        return result;
    }

    /// <summary>
    /// Moves the cursor past whitespace only; the caller decides what must come next.
    /// </summary>
    static void SkipSpace(string text, ref int cursor)
    {
        while (cursor < text.Length && char.IsWhiteSpace(text[cursor])) cursor++;
    }

    /// <summary>
    /// A quoted value is read up to its matching quote, honoring backslash escapes, and the whole
    /// quoted text is unquoted. An unquoted value is letters, digits and "_-+.", and may be empty
    /// when the next character is anything else. The error column adds the token's offset.
    /// </summary>
    static string ReadPropertyString(string text, ref int cursor, int offset)
    {
        int start = cursor;
        if (cursor < text.Length && (text[cursor] == '"' || text[cursor] == '\''))
        {
            char quote = text[cursor++];
            bool escaped = false;
            while (cursor < text.Length)
            {
                char c = text[cursor++];
                if (escaped) escaped = false;
                else if (c == '\\') escaped = true;
                else if (c == quote)
                    return MinecraftCommandReader.Unquote(text.Substring(start, cursor - start));
            }
            throw new MinecraftCommandException("Unclosed quoted string", offset + start);
        }
        while (cursor < text.Length && (char.IsLetterOrDigit(text[cursor]) ||
            "_-+.".IndexOf(text[cursor]) >= 0)) cursor++;
        return text.Substring(start, cursor - start);
    }

    /// <summary>
    /// MobVariant returns positions in this list, and ConfigureMobData indexes back into it. Its
    /// order therefore links the accepted names to the stored names.
    /// </summary>
    static readonly string[] VillagerProfessions =
    {
        "none", "armorer", "butcher", "cartographer", "cleric", "farmer", "fisherman",
        "fletcher", "leatherworker", "librarian", "mason", "nitwit", "shepherd",
        "toolsmith", "weaponsmith"
    };
    static readonly string[] VillagerTypes = { "desert", "jungle", "plains", "savanna", "snow", "swamp", "taiga" };

    /// <summary>
    /// The order lines up with the hex digits 0–f that TextColor indexes, so moving an entry
    /// changes the code it produces.
    /// </summary>
    static readonly string[] TextColors = { "black", "dark_blue", "dark_green", "dark_aqua", "dark_red",
        "dark_purple", "gold", "gray", "dark_gray", "blue", "green", "aqua", "red", "light_purple", "yellow", "white" };

    /// <summary>
    /// Ordinal keys, so verb matching is case-sensitive. Beyond help text, this table decides which
    /// verbs get the check pass in ExecuteCore and which verbs may follow `execute run`.
    /// </summary>
    public static readonly Dictionary<string, string> Usage = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "gamemode", "gamemode <survival|creative|adventure|spectator> [target]" },
        { "give", "give <targets> <item> [count]" }, { "clear", "clear [targets] [item] [maxCount]" },
        { "item", "item replace entity <targets> <slot> with <item> [count]" },
        { "effect", "effect <give <targets> <effect> [seconds|infinite] [amplifier] [hideParticles]|clear [targets] [effect]>" },
        { "enchant", "enchant <targets> <enchantment> [level]" },
        { "attribute", "attribute <target> <attribute> <get [scale]|base <get [scale]|set <value>|reset>|modifier <add <id> <value> <operation>|remove <id>|value get <id> [scale]>>" },
        { "damage", "damage <target> <amount> [damageType] [at <location>|by <entity> [from <cause>]]" },
        { "execute", "execute <as|at|positioned|rotated|facing|anchored|align|if|unless> ... run <command>" },
        { "kill", "kill [targets]" },
        { "teleport", "teleport [targets] <destination|x y z> [yaw pitch|facing <location>]" }, { "summon", "summon <entity> [x y z] [nbt]" },
        { "ride", "ride <target> <mount <vehicle>|dismount>" },
        { "fill", "fill <from> <to> <block> [destroy|hollow|keep|outline|strict|replace [filter] [destroy|hollow|outline|strict]]" },
        { "tp", "tp [targets] <destination|x y z> [yaw pitch|facing <location>]" },
        { "experience", "experience <add|set> <targets> <amount> [points|levels] / experience query <target> <points|levels>" },
        { "xp", "xp <add|set> <targets> <amount> [points|levels] / xp query <target> <points|levels>" },
        { "difficulty", "difficulty [peaceful|easy|normal|hard]" }, { "gamerule", "gamerule <rule> [value]" },
        { "tag", "tag <targets> <add <name>|remove <name>|list>" }, { "help", "help [command]" },
        { "say", "say <message>" }, { "me", "me <action>" }, { "tell", "tell <targets> <message>" },
        { "msg", "msg <targets> <message>" }, { "w", "w <targets> <message>" }, { "tellraw", "tellraw <targets> <message>" }
    };

    /// <summary>
    /// One parsed execute clause. kind is the clause word; argument holds its sub-word (as, entity,
    /// an axis set or a condition type); coordinates holds raw text to resolve later per context;
    /// target is the selector token; eyes is the anchor choice.
    /// </summary>
    sealed class ExecuteStep { public string kind, argument, coordinates; public MinecraftCommandToken target; public bool eyes; }
}
