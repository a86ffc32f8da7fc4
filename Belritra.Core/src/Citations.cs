using System.Text.RegularExpressions;

namespace Belritra;

/// <summary>
/// The source citation an answer ends with — a marker line naming the numbered
/// sources — and the cleanup that moves it off the text before the answer is shown
/// or kept. Every path that puts an answer on screen uses this one test.
/// </summary>
public static class Citations
{
    public const string Marker = "Used:";

    /// <summary>
    /// Splits an answer into the words to show, without the source line, and the
    /// source numbers named there — null when the answer named none: it wrote no
    /// such line, or only the start of the marker.
    /// </summary>
    public static (string Reply, List<int>? Used) Split(string text)
    {
        List<string> lines = text.Split('\n').ToList();
        while (lines.Count > 1 && lines[^1].Trim(' ', '\t').Length == 0) lines.RemoveAt(lines.Count - 1);
        if (lines.Count == 0) return (text, null);
        // Markdown emphasis is trimmed, so "**Used: 1, 3**" still matches.
        string last = lines[^1].Trim(' ', '\t', '*', '_', '`');
        List<int>? used;
        if (last.ToLowerInvariant().StartsWith(Marker.ToLowerInvariant()))
            used = Regex.Matches(last[Marker.Length..], @"\d+").Select(m => int.TryParse(m.Value, out int n) ? n : -1)
                .Where(n => n >= 0).ToList();
        // A last line that is only the start of the marker — a reply cut off or still
        // streaming while writing it — is dropped too, with no sources named.
        else if (lines.Count > 1 && last.Length > 0 && Marker.ToLowerInvariant().StartsWith(last.ToLowerInvariant()))
            used = null;
        else
            return (text, null);
        lines.RemoveAt(lines.Count - 1);
        return (string.Join("\n", lines).Trim(), used);
    }

    /// <summary>
    /// The sources an answer cites: those its source line names, or all of them when
    /// <paramref name="used"/> is null — without repeats.
    /// </summary>
    public static List<string> Sources(IReadOnlyList<string> numbered, List<int>? used)
    {
        // The numbers are 1-based — [0] is Used 1.
        List<string> cited = used == null ? numbered.ToList()
            : used.Where(n => n >= 1 && n <= numbered.Count).Select(n => numbered[n - 1]).ToList();
        // Sources shared by several rows or passages appear once, in first-cited order.
        HashSet<string> seen = new();
        return cited.Where(seen.Add).ToList();
    }
}
