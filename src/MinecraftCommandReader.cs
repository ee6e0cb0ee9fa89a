// The command reader: splits a typed command into tokens and reads its arguments, with the errors that point into the input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>
/// One argument of a command. start and end index the whole input, end exclusive, and text is the
/// raw slice with any quotes kept.
/// </summary>
public sealed class MinecraftCommandToken
{
    public string text;
    public int start, end;
}

/// <summary>
/// A command error. Cursor is the input position that the error points at, or -1 for none.
/// </summary>
public sealed class MinecraftCommandException : Exception
{
    public int Cursor { get; }

    public MinecraftCommandException(string message) : this(message, -1) { }

    public MinecraftCommandException(string message, int cursor) : base(message) { Cursor = cursor; }
}

/// <summary>
/// The range of the input that a suggestion replaces, the command's usage, and the suggestions.
/// </summary>
public sealed class MinecraftCommandSuggestionList
{
    public int start, end;
    public string usage;
    public List<string> values = new List<string>();
}

/// <summary>
/// Reads the tokens of one command in order. Every error is thrown at the start of the token that
/// caused it, or at the input's end when an argument is missing.
/// </summary>
public sealed class MinecraftCommandReader
{
    public string Input { get; }
    public List<MinecraftCommandToken> Tokens { get; }
    public int Index { get; set; }

    /// <summary>
    /// The input is tokenized leniently, so an unclosed quote or bracket at the end stays in the
    /// last token and the argument's own parser reports it.
    /// </summary>
    public MinecraftCommandReader(string input)
    {
        Input = input ?? "";
        Tokens = Tokenize(Input, true);
    }

    public bool Has => Index < Tokens.Count;
    public string Peek => Has ? Tokens[Index].text : "";
    /// <summary>
    /// The start of the next unread token, or the input's length when all are read.
    /// </summary>
    public int Cursor => Has ? Tokens[Index].start : Input.Length;

    public MinecraftCommandToken Read()
    {
        if (!Has) throw new MinecraftCommandException("Unknown or incomplete command, see below for error", Input.Length);
        return Tokens[Index++];
    }

    public string String() { return Unquote(Read().text); }

    public int Int(int min, int max)
    {
        var token = Read();
        int value;
        if (!Numeric(token.text) || !int.TryParse(token.text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
            throw new MinecraftCommandException("Invalid integer '" + token.text + "'", token.start);
        if (value < min) throw new MinecraftCommandException("Integer must not be less than " + min + ", found " + value, token.start);
        if (value > max) throw new MinecraftCommandException("Integer must not be more than " + max + ", found " + value, token.start);
        return value;
    }

    public double Double(double min, double max)
    {
        var token = Read();
        double value;
        if (!TryNumber(token.text, out value))
            throw new MinecraftCommandException("Invalid double '" + token.text + "'", token.start);
        if (value < min) throw new MinecraftCommandException("Double must not be less than " + Format(min) + ", found " + Format(value), token.start);
        if (value > max) throw new MinecraftCommandException("Double must not be more than " + Format(max) + ", found " + Format(value), token.start);
        return value;
    }

    public bool Bool()
    {
        var token = Read();
        if (token.text == "true") return true;
        if (token.text == "false") return false;
        throw new MinecraftCommandException("Invalid boolean, expected 'true' or 'false' but found '" + token.text + "'", token.start);
    }

    public void Literal(string text)
    {
        var token = Read();
        if (token.text != text) throw new MinecraftCommandException("Incorrect argument for command", token.start);
    }

    /// <summary>
    /// Fails at the first token that no argument read.
    /// </summary>
    public void End()
    {
        if (Has) throw new MinecraftCommandException("Incorrect argument for command", Cursor);
    }

    /// <summary>
    /// Splits on whitespace outside quotes and outside [], {} and () groups; quotes take backslash
    /// escapes. One leading "/" is skipped. With partial set, a quote or bracket still open at the
    /// end is kept in the last token; otherwise it throws, as does a closing bracket of the wrong
    /// kind. A closing bracket with nothing open is plain text.
    /// </summary>
    public static List<MinecraftCommandToken> Tokenize(string input, bool partial)
    {
        var tokens = new List<MinecraftCommandToken>();
        input = input ?? "";
        int i = input.StartsWith("/") ? 1 : 0;
        while (i < input.Length)
        {
            if (char.IsWhiteSpace(input[i])) { i++; continue; }
            int start = i;
            var open = new Stack<char>();
            char quote = '\0';
            int quoteStart = -1;
            for (; i < input.Length; i++)
            {
                char c = input[i];
                if (quote != '\0')
                {
                    if (c == '\\') i++;
                    else if (c == quote) quote = '\0';
                    continue;
                }
                if (c == '"' || c == '\'') { quote = c; quoteStart = i; }
                else if (c == '[' || c == '{' || c == '(') open.Push(c == '[' ? ']' : c == '{' ? '}' : ')');
                else if (c == ']' || c == '}' || c == ')')
                {
                    if (open.Count == 0) continue;
                    if (open.Peek() != c) throw new MinecraftCommandException("Expected '" + open.Peek() + "' but found '" + c + "'", i);
                    open.Pop();
                }
                else if (char.IsWhiteSpace(c) && open.Count == 0) break;
            }
            if (!partial && quote != '\0') throw new MinecraftCommandException("Unclosed quoted string", quoteStart);
            if (!partial && open.Count > 0) throw new MinecraftCommandException("Expected '" + open.Peek() + "'", input.Length);
            // An escape as the very last character steps one past the end.
            i = Math.Min(i, input.Length);
            tokens.Add(new MinecraftCommandToken { text = input.Substring(start, i - start), start = start, end = i });
        }
        return tokens;
    }

    /// <summary>
    /// Checks a resource id and gives it the "minecraft:" namespace when it has none, so "stone"
    /// becomes "minecraft:stone". The namespace takes a-z, 0-9 and _ . -, the path also /.
    /// </summary>
    public static string NormalizeId(string text)
    {
        text = text ?? "";
        int colon = text.IndexOf(':');
        string space = colon < 0 ? "minecraft" : text.Substring(0, colon), path = text.Substring(colon + 1);
        if (space.Length == 0) space = "minecraft";
        if (space.Any(c => !IdChar(c, false)))
            throw new MinecraftCommandException("Non [a-z0-9_.-] character in namespace of location: " + text);
        if (path.Length == 0 || path.Any(c => !IdChar(c, true)))
            throw new MinecraftCommandException("Non [a-z0-9/._-] character in path of location: " + text);
        return space + ":" + path;
    }

    static bool IdChar(char c, bool path)
    {
        return c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_' || c == '.' || c == '-' || path && c == '/';
    }

    /// <summary>
    /// Removes the quotes around a quoted string and resolves its backslash escapes. Text that is
    /// not one whole quoted string is returned as it is.
    /// </summary>
    public static string Unquote(string text)
    {
        if (text == null || text.Length < 2 || (text[0] != '"' && text[0] != '\'') || text[text.Length - 1] != text[0]) return text;
        var result = new StringBuilder();
        for (int i = 1; i < text.Length - 1; i++)
        {
            if (text[i] == '\\' && i + 1 < text.Length - 1) i++;
            result.Append(text[i]);
        }
        return result.ToString();
    }

    /// <summary>
    /// Splits on the separator outside quotes and brackets. Entries are trimmed and empty ones are
    /// kept, so "a,b," gives "a", "b" and "".
    /// </summary>
    public static List<string> SplitTopLevel(string text, char separator = ',')
    {
        var result = new List<string>();
        int depth = 0, start = 0;
        char quote = '\0';
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quote != '\0')
            {
                if (c == '\\') i++;
                else if (c == quote) quote = '\0';
                continue;
            }
            if (c == '"' || c == '\'') quote = c;
            else if (c == '[' || c == '{' || c == '(') depth++;
            else if (c == ']' || c == '}' || c == ')') depth = Math.Max(0, depth - 1);
            else if (c == separator && depth == 0)
            {
                result.Add(text.Substring(start, i - start).Trim());
                start = i + 1;
            }
        }
        result.Add(text.Substring(Math.Min(start, text.Length)).Trim());
        return result;
    }

    /// <summary>
    /// Reads one coordinate in blocks. "~n" adds n to relativeTo, "^n" gives the local offset n
    /// alone, and a plain number is absolute; with center set a whole plain number gets +0.5, so
    /// "3" gives 3.5 but "3.0" stays 3.
    /// </summary>
    public static double Coordinate(string text, double relativeTo, bool center = false)
    {
        text = text ?? "";
        bool relative = text.StartsWith("~"), local = text.StartsWith("^");
        string number = relative || local ? text.Substring(1) : text;
        double value = 0;
        if ((number.Length > 0 || !relative && !local) && !TryNumber(number, out value))
            throw new MinecraftCommandException("Invalid double '" + text + "'");
        if (relative) return relativeTo + value;
        if (local) return value;
        return center && number.IndexOf('.') < 0 ? value + 0.5 : value;
    }

    static bool Numeric(string text)
    {
        return text.Length > 0 && text.All(c => c >= '0' && c <= '9' || c == '-' || c == '+' || c == '.');
    }

    static bool TryNumber(string text, out double value)
    {
        value = 0;
        return Numeric(text) && double.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out value) && !double.IsInfinity(value);
    }

    static string Format(double value) { return value.ToString(CultureInfo.InvariantCulture); }
}
