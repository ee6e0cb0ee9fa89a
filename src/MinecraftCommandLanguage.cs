// The English text of command messages, read from Resources/MinecraftUI/command_language.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public static class MinecraftCommandLanguage
{
    [System.Serializable]
    private sealed class Entry { public string key, value; }

    [System.Serializable]
    private sealed class Data { public Entry[] entries; }

    private static Dictionary<string, string> values;

    /// <summary>
    /// Substitutes as MinecraftDeathLanguage.Text does; a missing key renders as the key itself.
    /// Numbers are written in the invariant culture.
    /// </summary>
    public static string Text(string key, params object[] args)
    {
        if (values == null)
        {
            values = new Dictionary<string, string>(System.StringComparer.Ordinal);
            TextAsset asset = Resources.Load<TextAsset>("MinecraftUI/command_language");
            if (asset != null)
                foreach (Entry entry in JsonUtility.FromJson<Data>(asset.text).entries) values[entry.key] = entry.value;
        }
        string pattern;
        if (!values.TryGetValue(key, out pattern)) pattern = key;
        return MinecraftDeathLanguage.Substitute(pattern,
            args.Select(arg => System.Convert.ToString(arg, CultureInfo.InvariantCulture)).ToArray());
    }
}
