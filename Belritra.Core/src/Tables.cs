/*
 * Turns delimited text or bullet-list lines into TableRow records keyed by a normalized key, and
 * finds rows whose keys appear in free text. Parse(string) drops a BOM and blank lines, picks the
 * delimiter from the first line and splits cells, then Parse(table) checks the header, chooses the
 * key column and builds one row per keyed line. ParseItems reads lines of the form "key — field:
 * value · field: value", and NotItems returns whatever else the text holds. NormalizeKey is shared
 * by both parsers and by Lookup, so the same key written differently still compares equal.
 */
using System.Text.RegularExpressions;

namespace Belritra;

public static partial class Tables
{
    /// <summary>
    /// Registers the code pages provider that Read needs for GetEncoding(1252).
    /// </summary>
    static Tables() => System.Text.Encoding.RegisterProvider(
        System.Text.CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Priority runs in this array's order, not column order: with headers "Name" and "Unit", the
    /// "Unit" column becomes the key because "unit" is checked first.
    /// </summary>
    private static readonly string[] KeyHeaders =
    {
        "unit", "apartment", "apt", "flat", "unidad", "vivienda", "piso", "lot", "квартира", "номер", "ref", "reference",
        "referencia", "code", "codigo", "código", "sku", "id", "plan", "tier", "package", "product", "producto",
        "model", "modelo", "name", "nombre", "название"
    };
    /// <summary>
    /// "\r\n" comes first so a CRLF pair splits once instead of leaving an empty line between.
    /// </summary>
    private static readonly Regex NewLines =
        new(@"\r\n|[\n\r\u000B\u000C\u0085\u2028\u2029]", RegexOptions.Compiled);
    /// <summary>
    /// Starts with "&lt;!--", so Item and NotItems skip this note when the text is read back.
    /// </summary>
    public const string ItemsNote =
        "<!-- One row per item: an answer about an item gets only its own row, so prices come only from the matching row -->";
    /// <summary>
    /// Upper case, because words are compared only after Upper; used to drop key prefixes and to
    /// accept short numbers in Lookup.
    /// </summary>
    private static readonly HashSet<string> UnitWords = new(StringComparer.Ordinal)
    {
        "UNIT", "APT", "APARTMENT", "FLAT", "VIVIENDA", "PISO", "UNIDAD", "LOT", "REF", "NO", "NR", "NUMBER",
        "NUMERO", "NÚMERO", "Nº", "N°", "#", "КВАРТИРА", "НОМЕР"
    };
    /// <summary>
    /// A letters-only key in Lookup must have at least three letters and not be one of these.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "THE", "AND", "FOR", "YOU", "ARE", "BUT", "NOT", "YES", "CAN", "HOW", "WHAT", "THIS", "THAT"
    };
    /// <summary>
    /// Periods are not breaks, so "3.5" stays one token; Lookup trims periods from token ends
    /// instead.
    /// </summary>
    private static readonly char[] TokenBreaks = ",;:!?()\"«»".ToCharArray();
    /// <summary>
    /// The grouped form is tried first, so "1,250" is taken whole rather than as "1,25" plus "0".
    /// </summary>
    private static readonly Regex NumberPattern =
        new(@"\d{1,3}(?:[.,\u00A0\u202F ]\d{3})+(?:[.,]\d+)?|\d+(?:[.,]\d+)?", RegexOptions.Compiled);
    /// <summary>
    /// Exactly three-digit groups, so "12.500" normalizes to 12500, never 12.5.
    /// </summary>
    private static readonly Regex Thousands =
        new(@"^\d{1,3}([., ]\d{3})+$", RegexOptions.Compiled);
    /// <summary>
    /// "1.250,50" gives whole digits "125050" and a two-digit fraction, so NormalizeNumber returns
    /// "1250.50".
    /// </summary>
    private static readonly Regex ThousandsDecimals =
        new(@"^\d{1,3}([., ]\d{3})+[.,]\d{1,2}$", RegexOptions.Compiled);

    internal static string[] SplitLines(string text) => NewLines.Split(text);

    /// <summary>
    /// NumberStyles.Float would accept surrounding whitespace, so it is rejected explicitly.
    /// </summary>
    internal static bool IsNumber(string s) =>
        s.Length > 0 && !char.IsWhiteSpace(s[0]) && !char.IsWhiteSpace(s[^1]) && double.TryParse(s,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out _);

    public static List<TableRow>? Parse(string text, string file, DateTime? modified = null)
    {
        var lines = SplitLines(text.StartsWith('\uFEFF') ? text[1..] : text)
            .Where(l => l.Trim(' ', '\t').Length > 0).ToList();
        // A header plus at least two data lines is required.
        if (lines.Count < 3)
            return null;
        var first = lines[0];
        // The most frequent of ',', ';' and tab wins; Aggregate replaces only on a strictly
        // greater count, so a tie or a line with none of them keeps ','.
        var delimiter = new[] { ',', ';', '\t' }.Select(d => (d, first.Count(c => c == d)))
            .Aggregate((best, x) => x.Item2 > best.Item2 ? x : best).d;
        return Parse(lines.Select(l => Cells(l, delimiter)).ToList(), file, modified);
    }

    public static List<TableRow>? Parse(List<List<string>> table, string file, DateTime? modified = null)
    {
        // Undated sources get the current time, so they win key ties in Lookup over older rows.
        var modifiedDate = modified ?? DateTime.Now;
        if (table.Count < 3) return null;
        var header = table[0].Select(h => h.Trim(' ', '\t')).ToList();
        // A strict majority of header cells must be non-empty text: with four cells, 4/2+1 = 3
        // must be text; "1 200" counts as a number because it is normalized first.
        if (header.Count < 2 || header.Count(h => !IsNumber(NormalizeNumber(h)) && h.Length > 0) < header.Count / 2 + 1)
            return null;
        var rows = table.Skip(1).Where(r => r.Count >= 2).ToList();
        if (rows.Count < 2) return null;
        var lowered = header.Select(h => h.ToLowerInvariant()).ToList();
        // Falls back to the first column when no header matches.
        int key = 0;
        bool found = false;
        foreach (var n in KeyHeaders)
        {
            for (int i = 0; i < lowered.Count; i++)
            {
                var h = lowered[i];
                // Accepts "unit", "unit no", "unit_id" or "flat unit"; "product name" matches
                // "product" before "name" is tried.
                if (h == n || h.StartsWith(n + " ") || h.StartsWith(n + "_") || h.EndsWith(" " + n))
                {
                    key = i;
                    found = true;
                    break;
                }
            }
            if (found)
                break;
        }
        var result = new List<TableRow>();
        foreach (var row in rows)
        {
            string keyCell = key < row.Count ? row[key].Trim(' ', '\t') : "";
            var norm = NormalizeKey(keyCell);
            // A row whose key is missing or has no letters or digits is dropped.
            if (norm.Length == 0)
                continue;
            var fields = new List<(string, string)>();
            // Every non-key header becomes a field in order; short rows get "" and cells beyond
            // the header are ignored.
            for (int i = 0; i < header.Count; i++)
                if (i != key)
                    fields.Add((header[i], i < row.Count ? row[i].Trim(' ', '\t') : ""));
            result.Add(new TableRow(file, keyCell, norm, fields, modifiedDate));
        }
        // Fewer than two keyed rows means the table is not used.
        return result.Count >= 2 ? result : null;
    }

    // Decode from bytes so non-UTF-8 files neither throw nor fool the UTF-8 detector.
    public static string? Read(string path)
    {
        byte[] b;
        // Any read failure yields null rather than an exception.
        try { b = File.ReadAllBytes(path); }
        catch { return null; }
        // UTF-16 byte order marks; the two mark bytes are skipped.
        if (b.Length >= 2)
        {
            if (b[0] == 0xFF && b[1] == 0xFE)
                return System.Text.Encoding.Unicode.GetString(b, 2, b.Length - 2);
            if (b[0] == 0xFE && b[1] == 0xFF)
                return System.Text.Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        }
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            return System.Text.Encoding.UTF8.GetString(b, 3, b.Length - 3);
        try
        {
            // Strict UTF-8 throws on invalid bytes, which sends the data to the code page 1252
            // fallback.
            return new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true).GetString(b);
        }
        catch (System.Text.DecoderFallbackException)
        {
            return System.Text.Encoding.GetEncoding(1252).GetString(b);
        }
    }

    /// <summary>
    /// The note, a blank line, then one "- " line per row and a closing newline.
    /// </summary>
    public static string Markdown(IEnumerable<TableRow> rows) =>
        ItemsNote + "\n\n" + $"{string.Join("\n", rows.Select(r => $"- {r.Line}"))}" + "\n";

    public static List<TableRow>? ParseItems(string text, string file, DateTime? modified = null)
    {
        var modifiedDate = modified ?? DateTime.Now;
        var rows = new List<TableRow>();
        foreach (var line in SplitLines(text))
        {
            var item = Item(line);
            if (item != null)
            {
                var fields = new List<(string, string)>();
                // A part without a colon continues the previous field with the separator restored,
                // so "Notes: a · b" keeps "a · b"; such parts before any field are dropped.
                foreach (var part in item.Value.Remainder.Split(" · "))
                {
                    if (part.Length == 0)
                        continue;
                    int colon = part.IndexOf(':');
                    // Splits at the first colon, so "Time: 10:30" gives ("Time", "10:30").
                    if (colon >= 0)
                        fields.Add((part[..colon].Trim(' ', '\t'), part[(colon + 1)..].Trim(' ', '\t')));
                    else if (fields.Count > 0)
                        fields[^1] = (fields[^1].Item1, fields[^1].Item2 + " · " + part);
                }
                rows.Add(new TableRow(file, item.Value.Raw, item.Value.Norm, fields, modifiedDate));
            }
        }
        // Unlike Parse, a single item is enough.
        return rows.Count > 0 ? rows : null;
    }

    // The lines that are neither items nor comments; empty when nothing but headings remains.
    public static string NotItems(string text)
    {
        var rest = SplitLines(text).Where(l => Item(l) == null && !l.Trim(' ', '\t').StartsWith("<!--")).ToList();
        // Only blank lines and '#' headings left counts as nothing.
        if (!rest.Any(l => { var t = l.Trim(' ', '\t'); return t.Length > 0 && !t.StartsWith('#'); }))
            return "";
        return string.Join("\n", rest);
    }

    /// <summary>
    /// "- Unit 304 — Price: 1200" gives raw "Unit 304", norm "304" and remainder "Price: 1200";
    /// comment, heading and pipe-table lines are rejected, and " —" must be present.
    /// </summary>
    private static (string Raw, string Norm, string Remainder)? Item(string raw)
    {
        var line = raw.Trim(' ', '\t');
        if (line.StartsWith("- ") || line.StartsWith("* "))
            line = line[2..];
        if (line.StartsWith("<!--") || line.StartsWith('#') || line.StartsWith('|'))
            return null;
        int dash = line.IndexOf(" —", StringComparison.Ordinal);
        if (dash < 0)
            return null;
        var keyText = line[..dash].Trim(' ', '\t');
        var norm = NormalizeKey(keyText);
        if (norm.Length == 0)
            return null;
        // dash + 2 skips the space and the dash.
        return (keyText, norm, line[(dash + 2)..].Trim(' ', '\t'));
    }

    /// <summary>
    /// A quote toggles quoting anywhere in a cell and is not kept; a doubled quote inside quotes is
    /// a literal quote, delimiters inside quotes stay in the cell, and an unclosed quote runs to
    /// the end of the line. Cells are not trimmed here.
    /// </summary>
    private static List<string> Cells(string line, char delimiter)
    {
        var cells = new List<string>();
        var current = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else
                {
                    current.Append(c);
                }
            }
            else if (c == '"')
            {
                quoted = true;
            }
            else if (c == delimiter)
            {
                cells.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        cells.Add(current.ToString());
        return cells;
    }

    // Keep letters and numbers: Cyrillic, Turkish ı, accents.
    private static bool LetterOrNumber(char c) => char.IsLetter(c) || char.IsNumber(c);

    /// <summary>
    /// Invariant casing keeps keys independent of the current culture.
    /// </summary>
    private static string Upper(string s) => s.ToUpperInvariant();

    // Drop any leading unit words one at a time, so a row named "Unit 304"
    // answers to "304".
    public static string NormalizeKey(string s)
    {
        // A null separator splits on any whitespace.
        var words = Upper(s).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
        // At least one word always stays, so "Unit" alone remains "UNIT"; "Apt. 12B" drops "APT."
        // and gives "12B".
        while (words.Count > 1 && UnitWords.Contains(words[0].Trim('.', ':', '#')))
            words.RemoveAt(0);
        // Letters and digits only.
        return new string(string.Concat(words).Where(LetterOrNumber).ToArray());
    }
}
