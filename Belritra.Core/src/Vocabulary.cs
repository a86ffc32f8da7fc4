using System.Text.RegularExpressions;

namespace Belritra;

/// <summary>
/// Words and phrases the user types before a call, so speech recognition gets
/// them right: terms it would otherwise hear as something else ("pfSense" →
/// "piesons"), and short forms they want written out in full ("Dr" → "doctor").
/// </summary>
public static class Vocabulary
{
    public const int FreeLimit = 20;
    public const int ProLimit = 60;

    /// <summary>
    /// Read on every access, so it follows the account's current state.
    /// </summary>
    public static int Limit => ProAccount.IsPro ? ProLimit : FreeLimit;

    /// <summary>
    /// Each kb keeps its own text under its own key.
    /// </summary>
    private static string Key(string kb) => "vocab." + kb;

    /// <summary>
    /// Nothing stored reads as "", which parses to no hints and no rules.
    /// </summary>
    public static string Text(string kb) => Defaults.GetString(Key(kb)) ?? "";

    public static void Save(string text, string kb) => Defaults.Set(Key(kb), text);

    public static void Remove(string kb) => Defaults.Remove(Key(kb));

    /// <summary>
    /// One word or phrase per line. A line may map a shortcut to its full form:
    /// <c>Dr -> doctor</c>. Lines starting with # are comments.
    /// </summary>
    public static (List<string> Hints, List<(Regex Pattern, string Replacement)> Rules) Parse(string text)
    {
        var hints = new List<string>();
        var rules = new List<(Regex, string)>();
        // "\r\n" is listed first, so a CRLF ending is one break rather than a \r and a \n.
        foreach (var raw in text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
        {
            // Only spaces and tabs are trimmed.
            var line = raw.Trim(new[] { ' ', '\t' });
            if (line.Length == 0 || line[0] == '#')
                continue;
            // The first separator in this list order wins. "a -> b" and "a => b" both map a to b.
            var sep = new[] { "->", "→", "=>" }.FirstOrDefault(line.Contains);
            if (sep != null)
            {
                var parts = line.Split(sep).Select(p => p.Trim(new[] { ' ', '\t' })).ToArray();
                // A line with the separator twice ("a -> b -> c") or an empty side is dropped, and
                // is not kept as a plain hint either.
                if (parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0)
                {
                    // Letters and digits on the outside, so "dr" does not match inside
                    // a word or the code "TRACHU1DR".
                    var pattern = @"(?<![\p{L}\p{N}])" + Regex.Escape(parts[0]) + @"(?![\p{L}\p{N}])";
                    try
                    {
                        rules.Add((new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), parts[1]));
                        // The full form, not the shortcut, joins the hints.
                        hints.Add(parts[1]);
                    }
                    catch (ArgumentException) { /* a malformed hint is dropped, whatever it was */ }
                }
            }
            else
            {
                hints.Add(line);
            }
        }
        return (hints, rules);
    }
}
