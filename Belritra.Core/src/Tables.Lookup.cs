using System.Text.RegularExpressions;

namespace Belritra;

public static partial class Tables
{
    // Matches row keys against runs of up to three tokens of the text, longest runs first.
    // When several rows share a key, the most recently modified one wins.
    public static List<TableRow> Lookup(string text, IReadOnlyList<TableRow> rows, int limit = 5)
    {
        if (rows.Count == 0)
            return new List<TableRow>();
        // Rows sharing a key collapse to the newest one; on equal dates the earlier row is kept.
        var keys = new Dictionary<string, TableRow>(StringComparer.Ordinal);
        foreach (var row in rows)
            if (!keys.TryGetValue(row.KeyNorm, out var existing) || existing.Modified < row.Modified)
                keys[row.KeyNorm] = row;
        var tokens = new List<string>();
        var cur = new System.Text.StringBuilder();
        var upper = Upper(text);
        foreach (var ch in upper)
        {
            if (char.IsWhiteSpace(ch) || TokenBreaks.Contains(ch))
            {
                if (cur.Length > 0) { tokens.Add(cur.ToString()); cur.Clear(); }
            }
            else cur.Append(ch);
        }
        if (cur.Length > 0) tokens.Add(cur.ToString());
        // Periods are not breaks but are trimmed from token ends, so "304." still matches "304".
        tokens = tokens.Select(t => t.Trim('.')).Where(t => t.Length > 0).ToList();
        var found = new List<(int, TableRow)>();
        var matchedKeys = new HashSet<string>(StringComparer.Ordinal);
        var covered = new HashSet<int>();
        for (int i = 0; i < tokens.Count; i++)
        {
            if (covered.Contains(i))
                continue;
            foreach (var span in new[] { 3, 2, 1 })
            {
                if (i + span > tokens.Count)
                    continue;
                // Joining drops spaces and punctuation, so "flat 12 b" finds the key "12B" through
                // the two-token run "12 B".
                var joined = new string(string.Concat(tokens.Skip(i).Take(span)).Where(LetterOrNumber).ToArray());
                if (keys.TryGetValue(joined, out var row))
                {
                    // A key already found covers its tokens again but is not added again, so each
                    // row appears once, at its first position.
                    if (matchedKeys.Contains(joined))
                    {
                        for (int k = i; k < i + span; k++) covered.Add(k);
                        break;
                    }
                    // A short bare number counts only after a unit word or with a '#'.
                    if (joined.All(char.IsNumber) && joined.Length < 3)
                    {
                        // "2 beds" does not match the key "2", while "unit 2" and "#2" do.
                        var before = i > 0 ? tokens[i - 1].Trim('.', ':', '#') : "";
                        if (!UnitWords.Contains(before) && !tokens[i].StartsWith('#'))
                            continue;
                    }
                    // Letter-only keys need three letters and must not be a stop word. A run that
                    // fails here falls through to shorter runs.
                    if (!joined.All(char.IsLetter) || (joined.Length >= 3 && !StopWords.Contains(joined)))
                    {
                        matchedKeys.Add(joined);
                        for (int k = i; k < i + span; k++) covered.Add(k);
                        found.Add((i, row));
                        break;
                    }
                }
            }
        }
        // Latest tokens first; every distinct match up to the limit.
        return found.OrderByDescending(f => f.Item1).Take(limit).Select(f => f.Item2).ToList();
    }

    // Numbers of 10 or more in the answer that the allowed text does not contain.
    public static List<string> UnverifiedNumbers(string answer, string allowed)
    {
        // Values are compared after scaling and rounding, so "1,200", "1200" and "1.2k" verify one
        // another. Figures under 10 are never reported, and each raw form is reported once.
        var allowedValues = new HashSet<double>(Numbers(allowed).Select(n => n.Value));
        var bad = new List<string>();
        foreach (var (raw, value) in Numbers(answer))
            if (value >= 10 && !allowedValues.Contains(value) && !bad.Contains(raw)) bad.Add(raw);
        return bad;
    }

    // A standalone number with optional thousands groups and a fraction; a following
    // k, тыс, m or млн scales it.
    private static List<(string Raw, double Value)> Numbers(string s)
    {
        var result = new List<(string Raw, double Value)>();
        foreach (Match m in NumberPattern.Matches(s))
        {
            var raw = m.Value;
            if (double.TryParse(NormalizeNumber(raw), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var n)
                && IsNumber(NormalizeNumber(raw)))
            {
                var rest = s[(m.Index + m.Length)..];
                // Only the next four characters are read for a suffix, lowercased. "k" and "тыс"
                // may follow one space; "m" must touch the number.
                var unit = (rest.Length > 4 ? rest[..4] : rest).ToLowerInvariant();
                // A "k" that starts a word, as in "km" or "kg", is a unit, not thousands.
                if (Regex.IsMatch(unit, @"^ ?k(?!\p{L})") || unit.StartsWith("тыс") || unit.StartsWith(" тыс"))
                    n *= 1000;
                // "m" means millions, but not square metres, months or minutes.
                if (unit.StartsWith("m") && !unit.StartsWith("m²") && !unit.StartsWith("m2")
                    && !unit.StartsWith("mo") && !unit.StartsWith("mi"))
                    n *= 1_000_000;
                // Example: "1,5 млн" reads as 1.5 and scales to 1,500,000.
                if (unit.StartsWith(" млн") || unit.StartsWith("млн"))
                    n *= 1_000_000;
                // Rounding to two places keeps small binary error from scaling from breaking
                // equality.
                result.Add((raw, Math.Round(n * 100, MidpointRounding.AwayFromZero) / 100));
            }
        }
        return result;
    }
}
