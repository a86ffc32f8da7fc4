/*
 * Renders a parsed XML tree as Markdown. A first walk finds the largest group of same-named
 * sibling elements that all pass IsRecord. Each of those elements is flattened into fields and the
 * rows are passed to Tables.Parse. A second walk writes "| name | value |" lines for elements that
 * hold direct text. Output order is the items note, then the text lines, then the record lines.
 */
namespace Belritra;

/// <summary>XML rendering: record detection and element text.</summary>
public static partial class Markup
{
  /// The largest group of repeated record elements becomes one list line per row; other text elements become "| name | value |" lines.
  public static string MarkdownXml(Xml.Node root, string file)
  {
    // Only a strictly larger group replaces best, so on a tie the first group found depth-first
    // wins.
    List<Xml.Node> best = new();
    void Visit(Xml.Node n)
    {
      var items = n.Children.Where(t => t.Name != "#text").ToList();
      foreach (var g in items.GroupBy(v => v.Name))
      {
        var list = g.ToList();
        if (list.Count >= 2 && list.Count > best.Count && list.All(IsRecord)) best = list;
      }
      foreach (var c in items) Visit(c);
    }
    Visit(root);
    var tables = new List<TableRow>();
    if (best.Count > 0)
    {
      var header = new List<string>();
      var seen = new HashSet<string>();
      var recs = best.Select(r =>
      {
        var cells = new Dictionary<string, string>();
        foreach (var (k, v) in Fields(r))
        {
          // Empty values add no header column.
          if (v.Length == 0) continue;
          if (seen.Add(k)) header.Add(k);
          // A repeated key joins its values, so two children "a" and "b" give "a, b".
          cells[k] = cells.TryGetValue(k, out var prev) ? prev + ", " + v : v;
        }
        return cells;
      }).ToList();
      // Only the first 60 field names become columns, and the other fields are dropped from every
      // row.
      header = header.Take(60).ToList();
      var sheet = new List<List<string>> { header };
      sheet.AddRange(recs.Select(r => header.Select(h => r.TryGetValue(h, out var v) ? v : "").ToList()));
      // A null result becomes an empty list, and the records are then written as text lines.
      tables = Tables.Parse(sheet, file) ?? new();
    }
    // Nodes are matched by identity.
    var inRecords = new HashSet<Xml.Node>(tables.Count == 0 ? new List<Xml.Node>() : best, ReferenceEqualityComparer.Instance);
    var lines = new List<string>();
    void Text(Xml.Node n)
    {
      if (inRecords.Contains(n)) return;
      // Only direct text counts here, but the value takes in all nested text and stops the
      // descent.
      if (string.Concat(n.Children.Where(c => c.Name == "#text").Select(c => c.Text)).Trim().Length > 0)
      {
        // Pipes are escaped so the value cannot split the line's cells.
        string value = Ws.Replace(AllText(n), " ").Trim('\t', ' ').Replace("|", "\\|");
        lines.Add("| " + n.Name + " | " + value + " |");
        return;
      }
      foreach (var c in n.Children) if (c.Name != "#text") Text(c);
    }
    Text(root);
    var pieces = new List<string>();
    if (tables.Count > 0) pieces.Add(Tables.ItemsNote);
    if (lines.Count > 0) pieces.Add(string.Join("\n", lines));
    if (tables.Count > 0) pieces.Add(string.Join("\n", tables.Select(r => "- " + r.Line)));
    return string.Join("\n\n", pieces) + "\n";
  }

  /// At least two fields (attributes or child elements), each child holding text or one nested level of leaves.
  static bool IsRecord(Xml.Node n)
  {
    var items = n.Children.Where(c => c.Name != "#text").ToList();
    int keys = n.Attributes.Keys.Count(k => !k.StartsWith("xmlns") && !k.Contains(':'));
    return items.Count + keys >= 2 && items.All(c => c.Children.All(g => g.Name == "#text" || g.Children.All(x => x.Name == "#text")));
  }

  static List<(string, string)> Fields(Xml.Node r)
  {
    // Namespace attributes are skipped and the rest are sorted ordinally, so field order stays
    // stable.
    var list = r.Attributes.Where(a => !a.Key.StartsWith("xmlns") && !a.Key.Contains(':')).OrderBy(a => a.Key, StringComparer.Ordinal).Select(a => (a.Key, a.Value)).ToList();
    foreach (var c in r.Children)
    {
      if (c.Name == "#text") continue;
      // A nested leaf gets the key "parent child", so <price><net>5</net></price> gives ("price
      // net", "5").
      if (c.Children.All(x => x.Name == "#text")) list.Add(((c["name"] ?? c.Name), c.Text.Trim()));
      else foreach (var x in c.Children) if (x.Name != "#text") list.Add((c.Name + " " + (x["name"] ?? x.Name), AllText(x).Trim()));
    }
    return list;
  }

  /// <summary>
  /// Concatenates text recursively in document order.
  /// </summary>
  static string AllText(Xml.Node n) => string.Concat(n.Children.Select(c => c.Name == "#text" ? c.Text : AllText(c)));
}
