using System.Text;
using System.Text.RegularExpressions;

namespace Belritra;

/// <summary>Renders HTML, RTF and XML files as Markdown; scripts, styles, menus and similar boilerplate are left out.</summary>
public static partial class Markup
{
  public static readonly HashSet<string> HtmlTypes = new() { "html", "htm", "xhtml" };
  public static readonly HashSet<string> RichTypes = new() { "rtf" };
  public static readonly HashSet<string> XmlTypes = new() { "xml" };

  /// <summary>
  /// Until a reader is assigned, every RTF file fails with the open error, because the default
  /// reader returns null.
  /// </summary>
  public static Func<string, string?> RichTextReader = _ => null;

  public static bool CanRead(string path)
  {
    string e = Documents.Ext(path);
    return HtmlTypes.Contains(e) || RichTypes.Contains(e) || XmlTypes.Contains(e);
  }

  /// Markdown for a markup file; a charset named in the file is used to decode it.
  public static string Markdown(string path)
  {
    string e = Documents.Ext(path);
    if (RichTypes.Contains(e))
      return RichTextReader(path) ?? throw new Office.Failure("Can’t open this file — it may be damaged or password-protected");
    byte[] bytes;
    try { bytes = File.ReadAllBytes(path); }
    catch { throw new Office.Failure("Can’t open this file"); }
    if (XmlTypes.Contains(e))
      return MarkdownXml(Xml.Parse(bytes) ?? throw new Office.Failure("Not valid XML — check that the file is complete"), Path.GetFileName(path));
    return MarkdownHtml(Documents.Decode(bytes, Charset(bytes)));
  }

  static string? Charset(byte[] data)
  {
    // Only the first 4096 bytes are searched, read as UTF-8, so an ASCII-compatible meta tag is
    // found. The match stops before any closing quote: charset="utf-8" matches as charset="utf-8,
    // and its last '=' piece, trimmed, gives utf-8.
    var m = Regex.Match(Encoding.UTF8.GetString(data, 0, Math.Min(4096, data.Length)), "charset\\s*=\\s*[\"']?[A-Za-z0-9_\\-]+", RegexOptions.IgnoreCase);
    return m.Success ? m.Value.Split('=').Last().Trim('"', '\'', ' ') : null;
  }

  /// Tags are lexed on their own, so attributes cannot hide tags and quoted attributes carrying '>' are kept intact; CDATA is read as text.
  public static string MarkdownHtml(string html)
  {
    var lines = new List<string>();
    var paragraph = new StringBuilder();
    int pre = 0;
    string prefix = "";
    var title = new StringBuilder();
    bool inTitle = false;
    (string Name, int Depth)? skip = null;
    var lists = new List<(bool Ordered, int Index)>();
    int table = 0;
    var rows = new List<List<string>>();
    List<string>? row = null;
    StringBuilder? cell = null;
    int pos = 0;

    void Text(string raw)
    {
      string t = pre > 0 ? raw : Ws.Replace(raw, " ");
      if (inTitle) title.Append(t);
      else if (cell != null) cell.Append(t);
      else paragraph.Append(t);
    }
    /// Ends the paragraph: whitespace is collapsed outside preformatted text, empty lines are dropped, and the line carries the list, indentation or heading prefix begun for it; a blank line follows unless it is a list item or blank is false.
    void Flush(bool blank = true)
    {
      // Empty lines are dropped even inside preformatted text.
      var para = paragraph.ToString().Split('\n').Select(l => pre > 0 ? l : Ws.Replace(l, " ").Trim('\t', ' ')).Where(l => l.Length > 0).ToList();
      paragraph.Clear();
      if (para.Count == 0) return;
      if (prefix.StartsWith('#')) lines.Add(prefix + string.Join(" ", para));
      else lines.Add(prefix + string.Join("\n" + new string(' ', prefix.Length), para));
      string kind = prefix.Trim('\t', ' ');
      // A prefix starting with '-' or a digit marks a list item, and items get no blank line so
      // the list stays tight.
      if (blank && (kind.Length == 0 || !"-0123456789".Contains(kind[0]))) lines.Add("");
      prefix = "";
    }
    // A cell or row still open when the next one, or the table's end, comes is closed first.
    void EndCell() { if (cell != null) { (row ??= new()).Add(Ws.Replace(cell.ToString(), " ").Trim('\t', ' ')); cell = null; } }
    void EndRow() { EndCell(); if (row != null) { rows.Add(row); row = null; } }
    void EndTable()
    {
      EndRow();
      // A table with fewer than two columns, or with any cell over 400 characters, becomes plain
      // paragraphs.
      bool plain = (rows.Count == 0 ? 0 : rows.Max(r => r.Count)) < 2 || rows.SelectMany(r => r).Any(c => c.Length > 400);
      if (plain) { foreach (var r in rows) foreach (string c in r) if (c.Length > 0) { lines.Add(c); lines.Add(""); } }
      else
      {
        string pipes = Office.PipeTable(rows);
        if (pipes.Length > 0) { lines.Add(pipes); lines.Add(""); }
      }
      rows = new();
    }

    foreach (Match m in Token.Matches(html))
    {
      if (skip == null && m.Index > pos) Text(DecodeEntities(html[pos..m.Index]));
      pos = m.Index + m.Length;
      // Comments, declarations and processing instructions have no tag name and give no text.
      // [9..^3] strips "<![CDATA[" and "]]>".
      if (!m.Groups[2].Success) { if (skip == null && m.Value.StartsWith("<![CDATA[")) Text(m.Value[9..^3]); continue; }
      bool end = m.Groups[1].Length > 0;
      string name = m.Groups[2].Value.ToLowerInvariant();
      bool selfClosed = m.Groups[3].Value.EndsWith('/');
      if (skip is { } s)
      {
        if (name == s.Name && !selfClosed) skip = end ? (s.Depth <= 1 ? null : (s.Name, s.Depth - 1)) : (s.Name, s.Depth + 1);
        continue;
      }
      if (name == "title") { inTitle = !end; continue; }
      if (Skipped.Contains(name) && !end && !selfClosed) { skip = (name, 1); continue; }

      bool inCell = cell != null;
      // Nested tables only change the depth. Rows and cells are collected at depth 1 only, and the
      // paragraph before is flushed only when the outermost table opens.
      if (name == "table") { if (end) { table = Math.Max(table - 1, 0); if (table == 0) EndTable(); } else { if (table == 0) Flush(); table++; } continue; }
      if (name == "tr" && table == 1) { EndRow(); if (!end) row = new(); continue; }
      // A cell closed without an open row starts one.
      if (name is "td" or "th" && table == 1) { EndCell(); if (!end) cell = new(); continue; }
      if (inCell)
      {
        // Other tags inside a cell are dropped. These become a space so the words on either side
        // stay apart.
        if (CellBreaks.Contains(name)) cell!.Append(' ');
        continue;
      }
      if (name is "h1" or "h2" or "h3" or "h4" or "h5" or "h6")
        { Flush(); if (!end) prefix = new string('#', name[1] - '0') + " "; continue; }
      if (name is "ul" or "ol") { Flush(false); if (end) { if (lists.Count > 0) lists.RemoveAt(lists.Count - 1); if (lists.Count == 0) lines.Add(""); } else lists.Add((name == "ol", 0)); continue; }
      // The indent is two spaces per enclosing list beyond the first, so the second item of a
      // nested ordered list becomes "  2. ". An item outside any list gets "- ".
      if (name == "li") { Flush(false); if (!end) { int depth = Math.Max(lists.Count - 1, 0); if (lists.Count > 0 && lists[^1].Ordered) { lists[^1] = (true, lists[^1].Index + 1); prefix = new string(' ', depth * 2) + $"{lists[^1].Index}. "; } else prefix = new string(' ', depth * 2) + "- "; } continue; }
      if (name == "br") { paragraph.Append('\n'); continue; }
      // Clamped at zero so a stray closing tag cannot push the count below zero.
      if (name == "pre") { Flush(); pre = Math.Max(pre + (end ? -1 : 1), 0); continue; }
      // Inside a list, a block ends the line without adding a blank line.
      if (Blocks.Contains(name)) Flush(lists.Count == 0);
    }
    if (skip == null && pos < html.Length) Text(DecodeEntities(html[pos..]));
    // An unclosed table is still written out.
    if (table > 0) EndTable();
    Flush();

    string body = ManyNewlines.Replace(string.Join("\n", lines), "\n\n").Trim();
    string page = Ws.Replace(DecodeEntities(title.ToString()), " ").Trim('\t', ' ');
    // The page title becomes the heading only when the body does not already start with one.
    if (page.Length > 0 && !body.StartsWith("# ")) body = "# " + page + (body.Length == 0 ? "" : "\n\n" + body);
    return body + "\n";
  }

  /// Numeric references need a full digit run and 'x' alone is no prefix, so '&#x', '&#', '&xyz;' and bare ampersands do not become characters (no-op when the text has no ampersand).
  public static string DecodeEntities(string s)
  {
    if (!s.Contains('&')) return s;
    return Entity.Replace(s, m =>
    {
      string n = m.Groups[1].Value;
      int? code;
      if (n.StartsWith("#x") || n.StartsWith("#X"))
        code = int.TryParse(n[2..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : null;
      else if (n.StartsWith('#'))
        code = int.TryParse(n[1..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : null;
      else
        return Entities.TryGetValue(n, out string? r) || Entities.TryGetValue(n.ToLowerInvariant(), out r) ? r : m.Value;
      // Values above 0x10FFFF and surrogates, which ConvertFromUtf32 rejects, stay as written.
      return code is int c && c is <= 0x10FFFF and not (>= 0xD800 and <= 0xDFFF) ? char.ConvertFromUtf32(c) : m.Value;
    });
  }
}
