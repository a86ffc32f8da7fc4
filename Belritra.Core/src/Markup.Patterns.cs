/*
 * Holds the compiled patterns and lookup sets that the Markup renderers share. Token splits markup
 * into comments, CDATA, declarations and tags. The sets decide which elements are dropped with
 * their content, which ones end a paragraph, and which ones add a space inside a table cell.
 * Entity and Entities turn character references back into text.
 */
using System.Text.RegularExpressions;

namespace Belritra;

/// <summary>Lexing patterns, tag sets and the entity table.</summary>
public static partial class Markup
{
  /// <summary>
  /// Comments and CDATA end at the first closer. For element tags, group 1 holds "/" on end tags,
  /// group 2 the name and group 3 the attributes, so a quoted '&gt;' does not end the tag.
  /// </summary>
  static readonly Regex Token = new("<!--[\\s\\S]*?-->|<!\\[CDATA\\[[\\s\\S]*?\\]\\]>|<[!?][^>]*>|<(/?)([A-Za-z][A-Za-z0-9:\\-]*)((?:[^>\"']|\"[^\"]*\"|'[^']*')*)>", RegexOptions.Compiled);
  /// <summary>
  /// A start tag of one of these opens a skip that lasts to its matching end tag, with nested
  /// same-name tags counted.
  /// </summary>
  static readonly HashSet<string> Skipped = new() { "script", "style", "noscript", "template", "svg", "nav", "iframe", "object", "canvas", "select", "button" };
  /// <summary>
  /// These end the current paragraph, with no blank line after it when the element is inside a
  /// list.
  /// </summary>
  static readonly HashSet<string> Blocks = new() { "p", "div", "section", "article", "main", "header", "footer", "aside", "address", "blockquote", "figure", "figcaption", "dl", "dt", "dd", "pre", "hr", "form", "fieldset", "details", "summary", "center", "body", "html" };
  /// <summary>
  /// Inside a table cell these tags only add a space, so the words on either side stay apart.
  /// </summary>
  static readonly string[] CellBreaks = { "br", "p", "div", "li", "tr", "td", "th", "h1", "h2", "h3", "h4", "h5", "h6" };
  static readonly Regex Ws = new("\\s+", RegexOptions.Compiled);
  /// <summary>
  /// Turns three or more newlines into two, leaving at most one blank line.
  /// </summary>
  static readonly Regex ManyNewlines = new("\\n{3,}", RegexOptions.Compiled);
  /// <summary>
  /// A name is looked up exactly first and then in lowercase, so "&amp;AMP;" also resolves.
  /// </summary>
  static readonly Dictionary<string, string> Entities = new()
  {
    ["amp"] = "&", ["lt"] = "<", ["gt"] = ">", ["quot"] = "\"", ["apos"] = "'", ["nbsp"] = " ", ["ensp"] = " ", ["emsp"] = " ", ["thinsp"] = " ",
    ["mdash"] = "—", ["ndash"] = "–", ["hellip"] = "…", ["laquo"] = "«", ["raquo"] = "»", ["lsquo"] = "‘", ["rsquo"] = "’", ["ldquo"] = "“", ["rdquo"] = "”",
    ["bdquo"] = "„", ["sbquo"] = "‚", ["bull"] = "•", ["middot"] = "·", ["euro"] = "€", ["pound"] = "£", ["yen"] = "¥", ["cent"] = "¢", ["copy"] = "©",
    ["reg"] = "®", ["trade"] = "™", ["deg"] = "°", ["times"] = "×", ["divide"] = "÷", ["plusmn"] = "±", ["sup2"] = "²", ["sup3"] = "³", ["frac12"] = "½",
    ["frac14"] = "¼", ["frac34"] = "¾", ["sect"] = "§", ["para"] = "¶", ["shy"] = "­", ["rarr"] = "→", ["larr"] = "←", ["check"] = "✓", ["zwnj"] = "‌",
    ["zwj"] = "‍", ["lrm"] = "‎", ["rlm"] = "‏"
  };
  /// <summary>
  /// Takes up to 7 decimal or 6 hex digits, or a 2–9 character name; "&amp;#;" does not match.
  /// </summary>
  static readonly Regex Entity = new("&(#[0-9]{1,7}|#[xX][0-9a-fA-F]{1,6}|[A-Za-z][A-Za-z0-9]{1,8});", RegexOptions.Compiled);
}
