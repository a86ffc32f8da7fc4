using System.Text.Json;
using System.Text.RegularExpressions;

namespace Belritra;

/// <summary>
/// One suggested word or phrase and its translation, for the line the other side
/// just said.
/// </summary>
public sealed record Hint(string Term, string Translation);

/// <summary>Hint suggestions for a foreign-language call: turns a line
/// into terms the listener is likely missing, translated to their language.</summary>
public static class WordHints
{
    /// <summary>How many earlier lines go with the line being translated. With none,
    /// the model guesses what "ближе" or "пиво" means by itself and guesses wrong;
    /// two lines are enough context, and more only adds noise.</summary>
    public const int ContextLines = 2;

    /// <summary>
    /// The callback overwrites reply, so Parse sees the last text it was handed. Also returns the
    /// model that answered.
    /// </summary>
    public static async Task<(List<Hint> Hints, string UsedModel)> Fetch(
        string line, IReadOnlyList<string> before, string language, LanguageLevel level,
        AIProvider provider, string model)
    {
        var reply = "";
        // StreamResilient, not the raw call: it is fire-and-forget, so a single rate
        // limit or dropped connection used to mean those words had no hint at all.
        var used = await CloudLLM.StreamResilient(provider, model, KeyStore.Load(AIProviders.KeyID(provider)),
            Prompts.HintsSystem(language, LanguageLevels.Code(level)), Prompts.HintsPrompt(line, before), r => reply = r,
            null, "hints");
        return (Parse(reply, line), used);
    }

    /// <summary>
    /// Apostrophe-joined parts stay one word: "don't" and "l’eau" each count once.
    /// </summary>
    private static readonly Regex Word = new(@"[\p{L}\p{M}\p{N}]+(?:['’][\p{L}\p{M}]+)*", RegexOptions.Compiled);

    /// <summary>The words of a line, lower-cased — the same shape the caller collects
    /// for its sent set.</summary>
    public static List<string> Words(string line) =>
        Word.Matches(line).Select(m => m.Value.ToLowerInvariant()).ToList();

    /// <summary>Worth sending at all: at least two words of
    /// which one has not been asked about before. A single known word has nothing to
    /// look up, and resending a whole already-translated line would burn
    /// a request every few seconds.</summary>
    public static bool WorthAsking(string line, ISet<string> sent)
    {
        var words = Words(line);
        // A one-word line is never sent, even when the word is new.
        return words.Count >= 2 && words.Any(x => !sent.Contains(x));
    }

    /// <summary>Tolerant of prose around the JSON; drops anything whose term is not
    /// actually in the line, so the overlay never highlights words that aren't there.</summary>
    public static List<Hint> Parse(string reply, string line)
    {
        // Cuts from the first '[' to the last ']' to skip prose around the JSON. Without both
        // brackets there are no hints.
        var start = reply.IndexOf('[');
        var end = reply.LastIndexOf(']');
        if (start < 0 || end <= start) return new();
        var seen = new HashSet<string>();
        var hints = new List<Hint>();
        // Malformed JSON gives an empty list, never partial hints.
        try
        {
            using var doc = JsonDocument.Parse(reply[start..(end + 1)]);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return new();
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // An array of anything but objects means the model did not follow the
                // format, so the whole reply is dropped. ValueKind is checked before
                // reading the property, so a field whose shape is wrong turns into "",
                // not an exception.
                if (item.ValueKind != JsonValueKind.Object) return new();
                // GetString is non-null once the kind is String, hence the "!".
                var term = (item.TryGetProperty("term", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : "")!.Trim();
                var translation = (item.TryGetProperty("translation", out var tr) && tr.ValueKind == JsonValueKind.String ? tr.GetString() : "")!.Trim();
                // Drops terms equal to their translation (ignoring case) and terms not found in
                // the line. Duplicates are dropped case-insensitively, keeping the first.
                if (term.Length > 0 && translation.Length > 0
                    && !string.Equals(term, translation, StringComparison.OrdinalIgnoreCase)
                    && line.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                    && seen.Add(term.ToLowerInvariant()))
                    hints.Add(new Hint(term, translation));
            }
        }
        catch { return new(); }
        // The cap of 5 matches the prompt's limit. It is applied after filtering, so rejected
        // items do not use up places.
        return hints.Take(5).ToList();
    }

    /// <summary>Splits a line into plain parts and translation parts, in order,
    /// with each hint's translation right after its term.</summary>
    public static List<(string Text, bool Hinted)> Annotate(string text, IReadOnlyList<Hint> hints)
    {
        // Longest first, so "piesons" is marked even though "pie" is also a hint.
        var marks = new List<(int At, int Len, string Translation)>();
        // OrderByDescending is stable, so equal-length terms keep the order the hints came in.
        foreach (var h in hints.OrderByDescending(h => h.Term.Length))
        {
            // Only the first occurrence of each term is marked.
            var at = text.IndexOf(h.Term, StringComparison.OrdinalIgnoreCase);
            if (at < 0) continue;
            var len = h.Term.Length;
            if (marks.Any(m => at < m.At + m.Len && m.At < at + len)) continue; // overlaps a longer hint
            marks.Add((at, len, h.Translation));
        }
        if (marks.Count == 0)
            return new() { (text, false) };
        var parts = new List<(string, bool)>();
        var pos = 0;
        // Marks were collected by length, so they are re-sorted by position. "go to pfSense now"
        // with pfSense→x gives "go to pfSense", " [x]", " now".
        foreach (var m in marks.OrderBy(m => m.At))
        {
            var end = m.At + m.Len;
            parts.Add((text[pos..end], false));
            // " [translation]" follows the text that ends with its term.
            parts.Add(($" [{m.Translation}]", true));
            pos = end;
        }
        if (pos < text.Length) parts.Add((text[pos..], false));
        return parts;
    }
}
