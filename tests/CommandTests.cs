// Typed commands: each command family through the chat as a user types it, the errors with their <--[HERE] marker, Tab completion, and the reader's tokens and error cursors.
using System.Linq;
using UnityEngine;
using Xunit;

public class CommandTests
{
    [Fact]
    public void GiveAddsTheItemsAndReportsThem()
    {
        var manager = ProgramHost.EnterSchool();
        Assert.Contains("Gave 5 [Diamond] to Player", ProgramHost.Chat("/give @s minecraft:diamond 5"));
        var inventory = manager.GetComponent<MinecraftInventory>();
        // Only the 36 main slots are summed, and the five diamonds may be spread over several of
        // them.
        Assert.Equal(5, Enumerable.Range(0, 36).Select(inventory.GetSlot).Where(s => s.id == "minecraft:diamond").Sum(s => s.count));
    }

    [Fact]
    public void GameModeSetsThePlayersMode()
    {
        var manager = ProgramHost.EnterSchool();
        Assert.Contains("Set own game mode to Creative Mode", ProgramHost.Chat("/gamemode creative"));
        // Mode reads the game mode back as its lowercase name.
        Assert.Equal("creative", MinecraftCommandTarget.Mode(manager));
    }

    [Fact]
    public void GameRuleSetsTheRule()
    {
        ProgramHost.EnterSchool();
        Assert.Contains("Gamerule keep_inventory is now set to: true", ProgramHost.Chat("/gamerule keep_inventory true"));
        // The rule is set by its bare name and read with the minecraft: namespace. The integer
        // rule below is read by its bare name, so both forms must reach the same rule.
        Assert.True(MinecraftCommandRules.GetBool("minecraft:keep_inventory"));
    }

    [Fact]
    public void GameRuleSetsAnIntegerRuleToZero()
    {
        ProgramHost.EnterSchool();
        Assert.Contains("Gamerule random_tick_speed is now set to: 0", ProgramHost.Chat("/gamerule random_tick_speed 0"));
        Assert.Equal(0, MinecraftCommandRules.GetInt("random_tick_speed"));
    }

    [Fact]
    public void ARotationRangeWithItsLowAboveItsHighWrapsAround()
    {
        ProgramHost.EnterSchool();
        // ~ ~ ~ keeps the position and sets the yaw to 180.
        ProgramHost.Chat("/tp @s ~ ~ ~ 180 0");
        // 170..-170 has its low above its high, so it runs through 180, and the player matches.
        Assert.Contains("[Player] hi", ProgramHost.Chat("/execute as @s[y_rotation=170..-170] run say hi"));
        // -170..170 is the range through 0, so 180 falls outside it.
        Assert.DoesNotContain("[Player] hi", ProgramHost.Chat("/execute as @s[y_rotation=-170..170] run say hi"));
    }

    [Fact]
    public void EffectGivesTheEffectAtItsLevel()
    {
        var manager = ProgramHost.EnterSchool();
        Assert.Contains("Applied effect Speed to Player", ProgramHost.Chat("/effect give @s minecraft:speed 10 1"));
        var effects = manager.GetComponent<MinecraftPlayerEffects>();
        Assert.True(effects.Has("minecraft:speed"));
        Assert.Equal(1, effects.Amplifier("minecraft:speed"));
    }

    [Fact]
    public void SummonPlacesTheEntityRelativeToThePlayer()
    {
        var manager = ProgramHost.EnterSchool();
        var world = manager.GetComponent<MinecraftEntityWorld>();
        Assert.DoesNotContain(world.Actors, a => a.definition.id == "minecraft:zombie");
        Vector3 feet = manager.transform.position;
        Assert.Contains("Summoned new Zombie", ProgramHost.Chat("/summon minecraft:zombie ~ ~ ~2"));
        // The zombie may take a step in the two frames after the command.
        var zombie = Assert.Single(world.Actors, a => a.definition.id == "minecraft:zombie").health.transform.position;
        float unit = manager.minecraftController.unitsPerBlock;
        // The 0.1 world-unit tolerance allows for the zombie's small step.
        Assert.Equal(feet.x, zombie.x, 0.1f);
        // The zombie stands 2 blocks along z, which is 2 × unitsPerBlock world units beyond the
        // feet.
        Assert.Equal(feet.z + 2 * unit, zombie.z, 0.1f);
    }

    [Fact]
    public void ExecuteAsRunsTheNestedCommand()
    {
        ProgramHost.EnterSchool();
        Assert.Contains("[Player] hi", ProgramHost.Chat("/execute as @s run say hi"));
    }

    [Theory]
    [InlineData("/give @s minecraft:diamond -1", "§cInteger must not be less than 1, found -1", "§7...t:diamond §c-1§c<--[HERE]")]
    [InlineData("/frobnicate", "§cUnknown or incomplete command, see below for error", "§7/§cfrobnicate§c<--[HERE]")]
    [InlineData("/give @s minecraft:diamond 5 extra", "§cIncorrect argument for command", "§7...diamond 5 §cextra§c<--[HERE]")]
    [InlineData("/gamerule keep_inventory maybe", "§cInvalid boolean, expected 'true' or 'false' but found 'maybe'", "§7...inventory §cmaybe§c<--[HERE]")]
    public void ABadCommandShowsItsErrorAndWhereItIs(string command, string error, string marker)
    {
        var manager = ProgramHost.EnterSchool();
        // Exactly two lines come back: the red error, then the marker. The marker shows the last
        // 10 characters before the bad token after "...", then the token in red. In "/give @s
        // minecraft:diamond -1" the 27 characters before -1 shrink to "t:diamond ". /frobnicate
        // has only "/" before it, so no "..." appears.
        Assert.Equal(new[] { error, marker }, ProgramHost.Chat(command));
        // A failed command must give nothing in the 36 main slots.
        Assert.Equal(0, Enumerable.Range(0, 36).Select(manager.GetComponent<MinecraftInventory>().GetSlot).Count(s => s.id == "minecraft:diamond"));
    }

    [Theory]
    [InlineData("/ga", 1, "/gamemode")]
    [InlineData("/ga", 2, "/gamerule")]
    [InlineData("/", 1, "/attribute")]
    [InlineData("/gamerule keep", 1, "/gamerule keep_inventory")]
    [InlineData("/effect give @s spe", 1, "/effect give @s minecraft:speed")]
    [InlineData("/execute as @s run ga", 1, "/execute as @s run gamemode")]
    public void TabCompletesTheCommandNameAndItsArguments(string typed, int tabs, string completed)
    {
        ProgramHost.EnterSchool();
        // T opens the chat, and the text is typed before any Tab.
        ProgramHost.Input("key T", "wait 2", "type " + typed, "wait 1");
        // Each Tab steps to the next candidate: one Tab on /ga gives gamemode, and a second gives
        // gamerule.
        for (int i = 0; i < tabs; i++) ProgramHost.Input("key Tab", "wait 1");
        // Completion adds the minecraft: namespace to spe, and after execute ... run it completes
        // the nested command's name.
        Assert.Equal(completed, MinecraftChatSystem.Instance.InputText);
    }

    [Theory]
    [InlineData("/give @s stone 3", "give|@s|stone|3", "1 6 9 15")]
    [InlineData("say \"a b\" c", "say|\"a b\"|c", "0 4 10")]
    [InlineData("tell @s \"x \\\" y\" z", "tell|@s|\"x \\\" y\"|z", "0 5 8 17")]
    [InlineData("kill @e[type=zombie, limit=1] {a:[1, 2]}", "kill|@e[type=zombie, limit=1]|{a:[1, 2]}", "0 5 30")]
    [InlineData("//x  (a b)", "/x|(a b)", "1 5")]
    [InlineData("say ) done", "say|)|done", "0 4 6")]
    public void TokenizeSplitsOutsideQuotesAndBrackets(string input, string texts, string starts)
    {
        // false asks for a complete command. The leading slash is dropped, so in "/give @s stone
        // 3", give starts at 1, @s at 6, stone at 9 and 3 at 15.
        var tokens = MinecraftCommandReader.Tokenize(input, false);
        Assert.Equal(texts, string.Join("|", tokens.Select(t => t.text)));
        Assert.Equal(starts, string.Join(" ", tokens.Select(t => t.start)));
        // start and end index the input, so each token's text, with its quotes and brackets, is
        // exactly its slice. In //x only the first slash goes.
        Assert.All(tokens, t => Assert.Equal(t.text, input.Substring(t.start, t.end - t.start)));
    }

    [Theory]
    [InlineData("say \"open", 4)]
    [InlineData("kill @e[type=zombie", 19)]
    [InlineData("kill @e[type=zombie}", 19)]
    public void TokenizeRejectsAnUnclosedQuoteOrBracketUnlessPartial(string input, int cursor)
    {
        // In say "open the cursor is 4, at the opening quote. In both bracket cases it is 19: the
        // input's length for the unclosed bracket, and the stray } in the last one.
        Assert.Equal(cursor, Assert.Throws<MinecraftCommandException>(() => MinecraftCommandReader.Tokenize(input, false)).Cursor);
        if (input.EndsWith("}")) return;
        // With partial set, the unclosed text is accepted and comes back as the last token, taken
        // from after the last space. The } case is checked in strict mode only.
        Assert.Equal(input.Substring(input.LastIndexOf(' ') + 1), MinecraftCommandReader.Tokenize(input, true).Last().text);
    }

    [Theory]
    [InlineData("/x 5", "int", 3)]
    [InlineData("/x abc", "int", 3)]
    [InlineData("/x 2.5", "double", 3)]
    [InlineData("/x yes", "bool", 3)]
    [InlineData("/x other", "literal", 3)]
    [InlineData("/x  ", "int", 4)]
    [InlineData("/x 1 2", "end", 5)]
    public void ReaderErrorsPointAtTheOffendingToken(string input, string read, int cursor)
    {
        var reader = new MinecraftCommandReader(input);
        // Read takes /x, so every argument starts at 3.
        reader.Read();
        var error = Assert.Throws<MinecraftCommandException>(() =>
        {
            switch (read)
            {
                case "int": reader.Int(0, 4); break;
                case "double": reader.Double(0, 2); break;
                case "bool": reader.Bool(); break;
                case "literal": reader.Literal("run"); break;
                default: reader.Int(0, 9); reader.End(); break;
            }
        });
        // 5 is above Int's maximum of 4 and 2.5 above Double's 2, so both point at 3. "/x"
        // followed by two spaces has nothing to read, so the cursor is its length, 4. In "/x 1 2"
        // the 1 reads, and End points at the 2, at 5.
        Assert.Equal(cursor, error.Cursor);
    }

    [Theory]
    [InlineData("\"a \\\"b\\\\\"", "a \"b\\")]
    [InlineData("'x y'", "x y")]
    [InlineData("plain", "plain")]
    public void UnquoteResolvesEscapes(string text, string expected)
    {
        // In the first case, an escaped quote and an escaped backslash inside double quotes come
        // out as " and \. Single quotes unquote too, and plain text comes back unchanged.
        Assert.Equal(expected, MinecraftCommandReader.Unquote(text));
    }

    [Theory]
    [InlineData("~", 10, false, 10)]
    [InlineData("~-2.5", 10, false, 7.5)]
    [InlineData("^3", 10, false, 3)]
    [InlineData("3", 10, true, 3.5)]
    [InlineData("-3", 10, true, -2.5)]
    [InlineData("3.0", 10, true, 3)]
    public void CoordinateReadsRelativeLocalAndCentred(string text, double relativeTo, bool center, double expected)
    {
        // ~ adds its number to relativeTo (10 − 2.5 = 7.5). ^3 gives 3 without adding. center adds
        // 0.5 to a whole number written without a point (3 to 3.5, −3 to −2.5), but 3.0 stays 3.
        Assert.Equal(expected, MinecraftCommandReader.Coordinate(text, relativeTo, center));
    }

    [Theory]
    [InlineData("stone", "minecraft:stone")]
    [InlineData("my_pack:dir/thing.1", "my_pack:dir/thing.1")]
    [InlineData("Stone", null)]
    [InlineData("a/b:c", null)]
    [InlineData("minecraft:", null)]
    public void NormalizeIdAddsTheNamespaceAndRejectsBadIds(string text, string expected)
    {
        // A bare name gains minecraft:, and a path with slashes and dots is kept. Uppercase, a
        // slash before the colon, or an empty path is refused.
        if (expected == null) Assert.Throws<MinecraftCommandException>(() => MinecraftCommandReader.NormalizeId(text));
        else Assert.Equal(expected, MinecraftCommandReader.NormalizeId(text));
    }

    [Theory]
    [InlineData("a, b[c,d] ,'e,f',", "a|b[c,d]|'e,f'|")]
    [InlineData("x={y:1,z:2},\"q,\\\",r\"", "x={y:1,z:2}|\"q,\\\",r\"")]
    public void SplitTopLevelSplitsOutsideQuotesAndBrackets(string text, string expected)
    {
        // Pieces split at top-level commas and are trimmed, and a trailing comma leaves an empty
        // last piece. Commas inside brackets, braces or quotes, even past an escaped quote, stay
        // in their piece.
        Assert.Equal(expected, string.Join("|", MinecraftCommandReader.SplitTopLevel(text)));
    }
}
