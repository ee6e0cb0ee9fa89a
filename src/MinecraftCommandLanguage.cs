// The English text of command messages, read from Resources/MinecraftUI/command_language.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public static class MinecraftCommandLanguage
{
    private static Dictionary<string, string> values;

    /// <summary>
    /// Looks up and substitutes as MinecraftDeathLanguage.Text does; a missing key renders as the key itself.
    /// Numbers are written in the invariant culture.
    /// </summary>
    public static string Text(string key, params object[] args)
    {
        return MinecraftDeathLanguage.Text(ref values, "MinecraftUI/command_language", key,
            args.Select(arg => System.Convert.ToString(arg, CultureInfo.InvariantCulture)).ToArray());
    }
}
