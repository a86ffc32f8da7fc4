/*
 * Turns an Office or OpenDocument package into Markdown by reading its zipped XML parts and
 * dispatching on the file extension to one reader per format. Word and OpenDocument text become
 * headings, list items, paragraphs and pipe tables. Workbooks become one grid per sheet, which is
 * trimmed and then either handed to Tables.Parse as one line per item or written as a table. Decks
 * become one block per slide, each led by SlideMarker, with titles first and speaker notes last.
 * The OOXML readers find their parts through the package's relationship files, read by
 * Relationships and Resolve, while the OpenDocument readers work from content.xml alone.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Belritra;

/// <summary>
/// Reads the inside of an Office or OpenDocument file and renders it as Markdown. Three kinds:
/// text (.docx and .odt), sheets (.xlsx, .xlsm and .ods) and decks (.pptx and .odp).
/// </summary>
public static class Office
{
    /// <summary>A readable message for what went wrong with this file.</summary>
    public sealed class Failure : Exception
    {
        public Failure(string message) : base(message) { }
    }

    /// <summary>
    /// Extensions grouped by reader. CanRead accepts any of the three sets, but Markdown picks the
    /// reader from the exact extension, not from these sets.
    /// </summary>
    public static readonly HashSet<string> TextTypes = ["docx", "odt"];
    public static readonly HashSet<string> SheetTypes = ["xlsx", "xlsm", "ods"];
    public static readonly HashSet<string> SlideTypes = ["pptx", "odp"];

    /// <summary>
    /// A number-format pattern with the words inside quotes, [brackets] and escaped characters taken out first: "Tsh" as a currency is part of the text rather than a sign that the cell holds a date.
    /// </summary>
    private static readonly Regex NotFormatLetters = new("\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.", RegexOptions.Compiled);

    /// <summary>Tells this module's files apart from any other kind.</summary>
    public static bool CanRead(string path)
    {
        string type = Documents.Ext(path);
        return TextTypes.Contains(type) || SheetTypes.Contains(type) || SlideTypes.Contains(type);
    }

    // ── Markdown out ────────────────────────────────────────────────

    /// <summary>A page number as indexing puts it at the start of a deck's first chunk.</summary>
    public static string SlideMarker(int n) => $"<!-- slide {n} -->";

    /// <summary>This document's contents as Markdown, whatever kind it is.</summary>
    public static string Markdown(string path)
    {
        string type = Documents.Ext(path);
        byte[] data;
        // Any error reading the bytes is reported with the same Failure message as a package the
        // zip reader rejects.
        try { data = File.ReadAllBytes(path); }
        catch { throw new Failure("Can’t open this file — it may be damaged or password-protected"); }
        var zip = Zip.Open(data) ?? throw new Failure("Can’t open this file — it may be damaged or password-protected");
        // Only docx, xlsx, xlsm and pptx pick their own reader. Every other extension, odt, ods
        // and odp included, goes to OpenDocument, which tells text, sheet and deck apart by the
        // content itself.
        return type switch
        {
            "docx" => Word(zip),
            "xlsx" or "xlsm" => Excel(zip, Path.GetFileName(path)),
            "pptx" => PowerPoint(zip),
            _ => OpenDocument(zip, Path.GetFileName(path)),
        };
    }

    // ── Word ────────────────────────────────────────────────────────

    private static string Word(Zip zip)
    {
        // The body element is required. The styles part is optional, and without it only a
        // paragraph's own outline level can make that paragraph a heading.
        Xml.Node body = zip.Xml("word/document.xml")?.First("body")
            ?? throw new Failure("Not a Word document");
        var levels = new Dictionary<string, int>();   // heading level by style identifier
        var contents = new HashSet<string>();         // styles that are just a table of contents
        // Each paragraph style is classed by its lowercased display name: "toc 1" marks contents
        // entries to drop, "title" is level 1 and "heading 3" is level 3. Otherwise a style
        // outline level from 0 to 8 gives a level from 1 to 9. Styles of other types, and styles
        // without an identifier, are ignored.
        foreach (var style in zip.Xml("word/styles.xml")?.All("style") ?? [])
        {
            if (style["type"] != "paragraph") continue;
            string? sid = style["styleId"];
            if (sid == null) continue;
            string name = style.First("name")?["val"]?.ToLowerInvariant() ?? "";
            if (name.StartsWith("toc ")) { contents.Add(sid); continue; }
            if (name == "title") { levels[sid] = 1; continue; }
            if (name.StartsWith("heading ") && int.TryParse(name[8..], out int n)) { levels[sid] = n; continue; }
            if (int.TryParse(style.First("pPr")?.First("outlineLvl")?["val"], out int lvl) && lvl < 9)
                levels[sid] = lvl + 1;
        }
        var outList = new List<string>();
        // Blocks appends to outList; the blocks are joined by blank lines, and the text ends with
        // a single newline.
        Blocks(body, levels, contents, ref outList);
        return string.Join("\n\n", outList) + "\n";
    }

    /// <summary>
    /// Collects the visible text of one paragraph: run text, tabs as spaces, line breaks as
    /// newlines, and a new line for each nested paragraph. Properties, field instructions and
    /// deleted text are skipped, and any other element is walked into. The lines are then trimmed
    /// and empty ones dropped, so a paragraph holding only breaks gives "".
    /// </summary>
    private static string Paragraph(Xml.Node p)
    {
        var text = new StringBuilder();
        void walk(Xml.Node node)
        {
            foreach (var c in node.Children)
            {
                switch (c.Name)
                {
                    case "t": text.Append(c.Text); break;
                    case "tab": text.Append(' '); break;
                    case "br" or "cr": text.Append('\n'); break;
                    case "p":
                        // second and later paragraphs nested in one cell, rare but kept
                        text.Append('\n'); walk(c); break;
                    case "del" or "pPr" or "rPr" or "instrText" or "delText": break;
                    default: walk(c); break;
                }
            }
        }
        walk(p);
        return string.Join("\n", text.ToString().Split('\n').Select(l =>
            l.Trim([' ', '\t'])).Where(l => l.Length > 0));
    }

    /// <summary>
    /// Walks the body in document order and writes each paragraph and table as one block. Section
    /// properties are skipped and any other element is descended into, so content inside wrapper
    /// elements still comes out in its place.
    /// </summary>
    private static void Blocks(Xml.Node node, Dictionary<string, int> levels, HashSet<string> contents,
                               ref List<string> outList)
    {
        foreach (var c in node.Children)
        {
            string name = c.Name;
            if (name == "p")
            {
                string text = Paragraph(c);
                string? sid = c.First("pPr")?.First("pStyle")?["val"];
                // Empty paragraphs and table-of-contents entries produce no block.
                if (text.Length == 0 || (sid != null && contents.Contains(sid))) continue;
                // The paragraph's own outline level wins over its style's level; for example,
                // outlineLvl 1 gives level 2, "## text". A level of 7 or more fails the check
                // below and falls through to the list and plain cases, and so does a null level.
                int? level = int.TryParse(c.First("pPr")?.First("outlineLvl")?["val"], out int lo)
                    ? lo + 1 : (sid != null && levels.TryGetValue(sid, out int s) ? s : null);
                if (level <= 6) { outList.Add(new string('#', level.Value) + " " + text.Replace("\n", " ")); continue; }
                // A numbered or bulleted paragraph becomes a "- " item indented two spaces per
                // level, capped at six levels, so ilvl 2 gives four spaces. The numbering format
                // is not read, so numbered lists come out as bullets too.
                var num = c.First("pPr")?.First("numPr");
                if (num != null)
                {
                    int listLevel = int.TryParse(num.First("ilvl")?["val"], out int il) ? il : 0;
                    outList.Add(new string(' ', Math.Min(listLevel, 6) * 2) + "- " + text);
                    continue;
                }
                outList.Add(text);
            }
            else if (name == "tbl")
            {
                // Each row becomes a list of cell texts, with a cell's non-empty paragraphs joined
                // by a space. PipeTable then drops wholly blank rows and uses the first remaining
                // row as the header.
                var rows = c.Children.Where(ch => ch.Name == "tr")
                    .Select(tr => tr.Children.Where(ch => ch.Name == "tc")
                        .Select(tc => string.Join(" ", tc.All("p").Select(Paragraph)
                            .Where(p => p.Length > 0))).ToList()).ToList();
                string table = PipeTable(rows);
                if (table.Length > 0) outList.Add(table);
            }
            else if (name != "sectPr")
                Blocks(c, levels, contents, ref outList);
        }
    }

    // ── Excel ───────────────────────────────────────────────────────

    /// <summary>Larger sheets are cut here rather than read through to an out-of-memory end.</summary>
    private const int MaxRows = 100_000;
    /// <summary>
    /// Columns at this zero-based index or beyond are dropped, just as rows numbered above MaxRows
    /// are.
    /// </summary>
    private const int MaxColumns = 1000;

    /// <summary>
    /// Reads the workbook part, finds each sheet's worksheet part through the workbook
    /// relationships, and fills a row-major grid of cell strings for each sheet in workbook order.
    /// Shared strings, cell styles and the 1904 date flag are loaded once up front because any cell
    /// may need them.
    /// </summary>
    private static string Excel(Zip zip, string file)
    {
        Xml.Node wb = zip.Xml("xl/workbook.xml") ?? throw new Failure("Not an Excel workbook");
        var rels = Relationships(zip, "xl/workbook.xml");
        // Shared strings are indexed by position. Each entry is the concatenation of its text
        // runs, leaving out text that sits inside rPh.
        List<string> strings = zip.Xml("xl/sharedStrings.xml")?.Children
            .Where(c => c.Name == "si")
            .Select(si => string.Concat(si.All("t").Where(t => !t.Inside("rPh")).Select(t => t.Text)))
            .ToList() ?? [];
        var styles = CellStyles(zip);
        bool date1904 = wb.First("workbookPr")?["date1904"] is "1" or "true";
        var sheets = new List<(string Name, List<List<string>> Rows)>();
        foreach (var s in wb.First("sheets")?.Children.Where(c => c.Name == "sheet") ?? [])
        {
            // A sheet whose relationship id is missing, or whose part cannot be read, is skipped
            // with no placeholder.
            if (s["id", "r"] is not string rid || !rels.TryGetValue(rid, out string? all)) continue;
            if (zip.Xml(all) is not Xml.Node ws) continue;
            var rows = new List<List<string>>();
            foreach (var row in ws.First("sheetData")?.Children.Where(c => c.Name == "row") ?? [])
            {
                // A row without an r attribute takes the next row number. Rows are one-based, and
                // the grid is padded with empty rows up to the number, so a gap in the file stays
                // a gap: rows 1 and 4 leave two empty rows between them.
                int number = int.TryParse(row["r"], out int i) ? i : rows.Count + 1;
                if (number is < 1 or > MaxRows) continue;
                while (rows.Count < number) rows.Add([]);
                foreach (var c in row.Children.Where(x => x.Name == "c"))
                {
                    // A cell without a reference goes right after the row's last column so far,
                    // while "C5" gives index 2. The row is padded with "" up to that index, and a
                    // later cell for the same column overwrites an earlier one.
                    int col = c["r"] is string r ? Column(r) : rows[number - 1].Count;
                    if (col >= MaxColumns) continue;
                    string value = Cell(c, strings, styles, date1904);
                    while (rows[number - 1].Count <= col) rows[number - 1].Add("");
                    rows[number - 1][col] = value;
                }
            }
            sheets.Add((s["name"] ?? "Sheet", rows));
        }
        return SheetsMarkdown(sheets, file);
    }

    /// <summary>
    /// Each row becomes source text of its own when the sheet turns out to be a table of items:
    /// a question about one item is answered from that item's row alone rather than from a wide
    /// grid where a price can appear twice.
    /// </summary>
    private static string SheetsMarkdown(List<(string Name, List<List<string>> Rows)> sheets, string file)
    {
        var parts = new List<string>();
        bool tables = false;
        foreach (var (name, input) in sheets)
        {
            // Trim returns rows of equal width, which the indexing below relies on. A sheet with
            // no text at all is left out.
            var grid = Trim(input);
            if (grid.Count == 0) continue;
            // Sheet names become "##" headings only when the workbook has more than one sheet,
            // with empty sheets counted.
            var section = sheets.Count > 1 ? new List<string> { "## " + name } : new List<string>();
            var body = grid.Select(r => r.ToList()).ToList();
            // A sheet's heading lines come before the row the columns all label: a single
            // cell with text and no header above it, then another labelled row.
            for (int tries = 0; tries < 3 && body.Count > 3 && body[0].Count >= 2
                 && body[0].Count(c => c.Length > 0) < 2; tries++)
            {
                // Up to three leading rows are taken as headings, as long as more than three rows
                // remain, the row is at least two cells wide and fewer than two of its cells are
                // filled. Example: A1 "Price list" with B1 to D1 blank, over five rows, becomes
                // "### Price list". A blank row met here is dropped without a heading.
                string heading = string.Join(" ", body[0].Where(c => c.Length > 0));
                body.RemoveAt(0);
                if (heading.Length > 0) section.Add("### " + heading);
            }
            string sectionText = section.Count == 0 ? "" : string.Join("\n", section) + "\n\n";
            // Counts the columns that have no label but hold text in some later row. When there is
            // more than one such column, the sheet is not treated as a list of items.
            int columnsWithText = Enumerable.Range(0, body[0].Count)
                .Count(c => body[0][c].Length == 0 && body.Skip(1).Any(r => r[c].Length > 0));
            // The real labels are kept aside because blank labels are replaced with a one-based
            // "column N" only for Tables.Parse. The text table below gets the original labels
            // back.
            var labels = body[0].ToList();
            body[0] = body[0].Select((h, i) => h.Length == 0 ? $"column {i + 1}" : h).ToList();
            // Tables.Parse decides whether the sheet is a table of items. When it returns rows,
            // each row becomes a "- " line, and the items note is placed once at the top of the
            // whole output.
            if (columnsWithText <= 1 && Tables.Parse(body, file) is List<TableRow> rows)
            {
                parts.Add(sectionText + string.Join("\n", rows.Select(r => "- " + r.Line)));
                tables = true;
                continue;
            }
            body[0] = labels;
            parts.Add(sectionText + TextTable(body));
        }
        return (tables ? Tables.ItemsNote + "\n\n" : "") + string.Join("\n\n", parts) + "\n";
    }

    /// <summary>
    /// A grid that is at least half filled as a pipe table; a sparser one as one line per row
    /// holding only its filled cells.
    /// </summary>
    private static string TextTable(List<List<string>> grid)
    {
        // The width comes from the first row, which works because Trim makes every row the same
        // width. Columns that are empty in every row are removed first.
        int width = grid.Count == 0 ? 0 : grid[0].Count;
        var used = Enumerable.Range(0, width).Where(c => grid.Any(r => r[c].Length > 0)).ToList();
        var filtered = grid.Select(r => used.Select(c => r[c]).ToList()).ToList();
        int text = filtered.SelectMany(r => r).Count(c => c.Length > 0);
        // A pipe table is used when at least half the remaining cells are filled. Example: 4 rows
        // by 3 columns with 6 filled cells gives 12 ≥ 12, so a table. With 5 filled cells, each
        // non-empty row becomes one "| a | b |" line of its filled cells, with no separator row
        // and with pipes escaped.
        if (text * 2 >= filtered.Count * used.Count) return PipeTable(filtered);
        return string.Join("\n", filtered.Where(r => r.Any(c => c.Length > 0))
            .Select(r => "| " + string.Join(" | ", r.Where(c => c.Length > 0)
                .Select(c => c.Replace("|", "\\|"))) + " |"));
    }

    /// <summary>"B7" to a zero-based column number, however many letters wide.</summary>
    private static int Column(string reference)
    {
        // Reads the leading letters as a base-26 number with A as 1 and stops at the first
        // non-letter. "AA1" gives 1*26+1 = 27, returned as 26. A reference with no leading letters
        // gives 0, and lowercase letters count after uppercasing.
        int column = 0;
        string upper = reference.ToUpperInvariant();
        for (int i = 0; i < upper.Length; i++)
        {
            char c = upper[i];
            if (c is < 'A' or > 'Z') break;
            column = column * 26 + (c - 'A' + 1);
        }
        return Math.Max(column - 1, 0);
    }

    /// <summary>How a cell's written value is to be read, which the file keeps separately from the value itself.</summary>
    private enum Format { Number, Date, Percent }

    /// <summary>
    /// Maps each cell style, by its position in cellXfs, to how its numbers read; a cell's s
    /// attribute holds that position. With no styles part the list is empty, and every number reads
    /// as a plain number.
    /// </summary>
    private static List<Format> CellStyles(Zip zip)
    {
        Xml.Node? stylesheet = zip.Xml("xl/styles.xml");
        if (stylesheet == null) return [];
        var custom = new Dictionary<int, Format>();   // a format code this workbook defined itself, and what it comes to
        foreach (var fmt in stylesheet.First("numFmts")?.Children ?? [])
        {
            if (fmt.Name != "numFmt" || !int.TryParse(fmt["numFmtId"], out int number)) continue;
            if (fmt["formatCode"] is not string code) continue;
            // Once quoted text, bracketed parts and escaped characters are removed, a % means
            // percent and a y or d means date. An m means date only when no # or 0 is left.
            // Example: "mm:ss" is a date, "0.0%" is a percent and "#,##0" stays a number.
            string bare = NotFormatLetters.Replace(code, "").ToLowerInvariant();
            if (bare.Contains('%')) custom[number] = Format.Percent;
            else if (bare.Contains('y') || bare.Contains('d') || (bare.Contains('m') && !bare.Contains('#') && !bare.Contains('0')))
                custom[number] = Format.Date;
        }
        var styles = stylesheet.First("cellXfs")?.Children.Where(c => c.Name == "xf")
            ?? Enumerable.Empty<Xml.Node>();
        return styles.Select(xf =>
        {
            // A format defined in this workbook takes precedence over the built-in meaning of the
            // same id. An xf without a readable id counts as format 0, a plain number.
            int id = int.TryParse(xf["numFmtId"], out int n) ? n : 0;
            if (custom.TryGetValue(id, out Format f)) return f;
            if (id is 9 or 10) return Format.Percent;          // built-in percent
            if (id is >= 14 and <= 22 or >= 45 and <= 47) return Format.Date;  // built-in date and time
            return Format.Number;
        }).ToList();
    }

    /// <summary>One cell's written value: the text of a string, a date for a date, and the number as it reads otherwise.</summary>
    private static string Cell(Xml.Node c, List<string> shared, List<Format> styles, bool date1904)
    {
        // A missing t attribute means the cell holds a number. Inline strings and shared strings
        // read their text, booleans become TRUE or FALSE, and the remaining typed values are
        // returned as written.
        string type = c["t"] ?? "n";
        string value = c.First("v")?.Text ?? "";
        if (type == "inlineStr")
            return c.First("is") is Xml.Node str
                ? string.Concat(str.All("t").Where(t => !t.Inside("rPh")).Select(t => t.Text)) : "";
        // A shared-string index that is unreadable or out of range gives "".
        if (type == "s")
            return int.TryParse(value, out int i) && i >= 0 && i < shared.Count ? shared[i] : "";
        if (type is "str" or "e" or "d") return value;   // words that are already words, and errors
        if (type == "b") return value == "1" ? "TRUE" : "FALSE";
        // A value that Tables.IsNumber or invariant parsing rejects is returned unchanged. The
        // style index picks the format, and a missing or out-of-range index reads as a plain
        // number.
        if (!Tables.IsNumber(value) || !double.TryParse(value, NumberStyles.Float,
            CultureInfo.InvariantCulture, out double number)) return value;
        var kind = int.TryParse(c["s"], out int style) && style >= 0 && style < styles.Count
            ? styles[style] : Format.Number;
        switch (kind)
        {
            case Format.Date:
            {
                // The origin turns the serial day count into days since the Unix epoch, so serial
                // 25569 in the 1900 system gives 0 seconds. Seconds are rounded half away from
                // zero, so 0.49999999 rounds to 43200 seconds.
                double origin = date1904 ? -24107 : -25569;
                var at = DateTime.UnixEpoch.AddSeconds(Math.Round((number + origin) * 86_400, MidpointRounding.AwayFromZero));
                string day = at.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                string clock = at.ToString("HH:mm", CultureInfo.InvariantCulture);
                // A serial below 1 has no day and shows only the clock, so 0.5 gives "12:00". A
                // whole serial shows only the day, and anything else shows both.
                return number < 1 ? clock : number % 1 == 0 ? day : day + " " + clock;
            }
            case Format.Percent:
                // Percents are stored as fractions, so 0.125 becomes "12.5%".
                return Plain(number * 100) + "%";
            // Example: "0.30000000000000004" is longer than 12 characters, so it comes out as
            // "0.3" through Plain.
            default:
                // A short number keeps the file's own text; a longer one is written in its short form.
                return value.Length <= 12 ? value : Plain(number);
        }
    }

    /// <summary>A whole number without a decimal point; other values in the short form a spreadsheet shows.</summary>
    private static string Plain(double x)
    {
        // Whole values below 1e15 in size print as integers, so 3.0 gives "3". Other values use
        // ten significant digits, so 1/3 gives "0.3333333333". When that form needs an exponent,
        // the round-trip form is used in lowercase, so 1e20 gives "1e+20".
        if (x == Math.Round(x) && Math.Abs(x) < 1e15) return ((long)x).ToString(CultureInfo.InvariantCulture);
        string g = x.ToString("G10", CultureInfo.InvariantCulture);
        return g.Contains('E') ? x.ToString("R", CultureInfo.InvariantCulture).ToLowerInvariant() : g;
    }

    /// <summary>
    /// Blank rows and columns around a sheet's own block are dropped, the lines of a cell are
    /// joined with one space, and any blank columns left in the middle of the block keep their place.
    /// </summary>
    private static List<List<string>> Trim(List<List<string>> grid)
    {
        // Each cell's lines are trimmed and joined by one space, dropping empty lines, before
        // blank rows are counted. A cell holding only spaces therefore counts as blank.
        var rows = grid.Select(r => r.Select(c => string.Join(" ", Tables.SplitLines(c)
            .Select(l => l.Trim([' ', '\t'])).Where(l => l.Length > 0))).ToList()).ToList();
        while (rows.Count > 0 && rows[0].All(c => c.Length == 0)) rows.RemoveAt(0);
        while (rows.Count > 0 && rows[^1].All(c => c.Length == 0)) rows.RemoveAt(rows.Count - 1);
        // width is one past the rightmost filled column in any row, and lead is the leftmost
        // filled column. Example: text only in columns C to E gives lead 2 and width 5, so three
        // columns per row. Every returned row has that width, with short rows padded with "".
        int width = rows.Count == 0 ? 0 : rows.Max(r => r.FindLastIndex(c => c.Length > 0) + 1);
        int lead = rows.Count == 0 ? 0 : rows.Min(r => { int i = r.FindIndex(c => c.Length > 0); return i < 0 ? int.MaxValue : i; });
        if (width <= 0) return [];
        return rows.Select(r => Enumerable.Range(lead, Math.Max(width - lead, 0))
            .Select(c => c < r.Count ? r[c] : "").ToList()).ToList();
    }

    // ── PowerPoint and OpenDocument slides ──────────────────────────

    private static string PowerPoint(Zip zip)
    {
        // Slides come in presentation order from sldIdLst, each id resolved through the
        // presentation relationships. Ids that do not resolve are dropped before numbering.
        Xml.Node pres = zip.Xml("ppt/presentation.xml") ?? throw new Failure("Not a PowerPoint presentation");
        var rels = Relationships(zip, "ppt/presentation.xml");
        var parts = pres.First("sldIdLst")?.Children
            .Select(s => s["id", "r"] is string rid && rels.TryGetValue(rid, out string? p) ? p : null)
            .Where(p => p != null).ToList() ?? [];
        var slides = new List<string>();
        // The marker number is the slide's position in that list, so a slide skipped for lacking a
        // shape tree leaves a gap in the numbering.
        for (int n = 0; n < parts.Count; n++)
        {
            string part = parts[n]!;
            if (zip.Xml(part)?.First("spTree") is not Xml.Node tree) continue;
            var blocks = Shapes(tree);
            // Only the first notesSlide relationship is read, and only its body placeholders,
            // which include placeholders without a type. Other shapes on the notes page are not
            // read.
            if (Relationships(zip, part, "notesSlide").Values.FirstOrDefault() is string notes
                && zip.Xml(notes)?.First("spTree") is Xml.Node notesUi)
            {
                string text = string.Join("\n", notesUi.Children
                    .Where(c => c.Name == "sp" && Placeholder(c) == "body")
                    .Select(TextBody).Where(t => t.Length > 0));
                if (text.Length > 0) blocks.Add("Notes: " + text);
            }
            slides.Add(SlideMarker(n + 1) + "\n" + string.Join("\n\n", blocks));
        }
        return string.Join("\n\n", slides) + "\n";
    }

    /// <summary>
    /// Collects a slide's text blocks, with title placeholders moved ahead of all other text; slide
    /// number, date and footer placeholders are dropped. Tables inside graphic frames become pipe
    /// tables, with a cell's lines joined by spaces. A group's blocks, its own titles first, join
    /// the other text at the group's place, so a title inside a group is not moved to the top.
    /// </summary>
    private static List<string> Shapes(Xml.Node tree)
    {
        var titles = new List<string>();
        var rest = new List<string>();
        foreach (var sp in tree.Children)
        {
            if (sp.Name == "sp")
            {
                string text = TextBody(sp);
                if (text.Length == 0) continue;
                string? kind = Placeholder(sp);
                if (kind is "title" or "ctrTitle") { titles.Add("# " + text.Replace("\n", " ")); continue; }
                if (kind is "sldNum" or "dt" or "ftr") continue;
                rest.Add(text);
            }
            else if (sp.Name == "graphicFrame")
            {
                foreach (var table in sp.All("tbl"))
                {
                    var rows = table.Children.Where(c => c.Name == "tr").Select(tr =>
                        tr.Children.Where(c => c.Name == "tc")
                          .Select(tc => TextBody(tc).Replace("\n", " ")).ToList()).ToList();
                    string md = PipeTable(rows);
                    if (md.Length > 0) rest.Add(md);
                }
            }
            else if (sp.Name == "grpSp") rest.AddRange(Shapes(sp));
        }
        return [.. titles, .. rest];
    }

    /// <summary>
    /// The shape's placeholder type: "body" when a placeholder has no type, and null when the shape
    /// is not a placeholder.
    /// </summary>
    private static string? Placeholder(Xml.Node sp)
        => sp.First("nvSpPr")?.First("nvPr")?.First("ph") is Xml.Node ph ? ph["type"] ?? "body" : null;

    /// <summary>A shape's text as paragraphs one per line, indented by their own level.</summary>
    private static string TextBody(Xml.Node node)
    {
        // Text runs and fields contribute their text, and breaks add a newline; other paragraph
        // children are ignored. A paragraph whose text trims to nothing is dropped. The lvl
        // attribute indents by two spaces per level, capped at six, and the indent applies only to
        // the paragraph's first line.
        if (node.First("txBody") is not Xml.Node body) return "";
        return string.Join("\n", body.Children.Where(c => c.Name == "p").Select(p =>
        {
            var text = new StringBuilder();
            foreach (var c in p.Children)
            {
                if (c.Name is "r" or "fld") text.Append(c.First("t")?.Text ?? "");
                else if (c.Name == "br") text.Append('\n');
            }
            string line = text.ToString().Trim([' ', '\t']);
            if (line.Length == 0) return null;
            int level = int.TryParse(p.First("pPr")?["lvl"], out int l) ? l : 0;
            return new string(' ', Math.Min(level, 6) * 2) + line;
        }).Where(l => l != null))!;
    }

    /// <summary>
    /// Tells the kind of document from the body: a spreadsheet, a presentation, or failing both, a
    /// text body. Sheets use the cells' stored values and go through the same SheetsMarkdown as
    /// Excel. Slides are numbered by their position among the page elements.
    /// </summary>
    private static string OpenDocument(Zip zip, string file)
    {
        Xml.Node body = zip.Xml("content.xml")?.First("body")
            ?? throw new Failure("Not an OpenDocument file");
        if (body.First("spreadsheet") is Xml.Node sheets)
            return SheetsMarkdown(sheets.Children.Where(c => c.Name == "table")
                .Select(t => (t["name"] ?? "Sheet", OdfGrid(t, values: true))).ToList(), file);
        if (body.First("presentation") is Xml.Node slides)
        {
            var parts = new List<string>();
            var pages = slides.Children.Where(c => c.Name == "page").ToList();
            for (int n = 0; n < pages.Count; n++)
            {
                var items = OdfShapes(pages[n]);
                // speaker notes are kept: they are part of what the deck says
                var notes = pages[n].Children.FirstOrDefault(c => c.Name == "notes");
                // Notes are read with the same shape reader, and its "# " lines are dropped, so a
                // title-class shape on the notes page does not appear as a heading.
                var noteLines = notes == null ? [] : OdfShapes(notes).Where(t => !t.StartsWith("# ")).ToList();
                if (noteLines.Count > 0) items.Add("Notes: " + string.Join("\n", noteLines));
                parts.Add(SlideMarker(n + 1) + "\n" + string.Join("\n\n", items));
            }
            return string.Join("\n\n", parts) + "\n";
        }
        Xml.Node text = body.First("text") ?? throw new Failure("Not an OpenDocument file");
        return string.Join("\n\n", OdfBlocks(text)) + "\n";
    }

    /// <summary>
    /// Turns an OpenDocument text element into Markdown blocks in document order. Headings get one
    /// to six # signs from outline-level, clamped and defaulting to 1. Sections, frames, shapes,
    /// groups and tracked-change markers are walked through at the same depth. Any element not
    /// named here yields nothing.
    /// </summary>
    private static List<string> OdfBlocks(Xml.Node node, int depth = 0)
    {
        var outList = new List<string>();
        foreach (var c in node.Children)
        {
            switch (c.Name)
            {
                case "h":
                    string heading = OdfText(c).Replace("\n", " ");
                    int level = int.TryParse(c["outline-level"], out int o) ? o : 1;
                    if (heading.Length > 0) outList.Add(new string('#', Math.Min(Math.Max(level, 1), 6)) + " " + heading);
                    break;
                case "p":
                    string p = OdfText(c);
                    if (p.Length > 0) outList.Add(p);
                    break;
                case "list":
                    var items = new List<string>();
                    // Each list item's blocks are read one level deeper, and only the item's first
                    // line gets the bullet, indented two spaces per depth. A line that already
                    // starts with two spaces came from a nested list and keeps its own bullet.
                    // Example: an item "Fruit" holding a list with "Apple" gives "- Fruit", then "
                    // - Apple".
                    foreach (var item in c.Children.Where(x => x.Name is "list-item" or "list-header"))
                    {
                        var lines = OdfBlocks(item, depth + 1);
                        for (int i = 0; i < lines.Count; i++)
                            items.Add(i == 0 && !lines[i].StartsWith("  ") ? new string(' ', depth * 2) + "- " + lines[i] : lines[i]);
                    }
                    if (items.Count > 0) outList.Add(string.Join("\n", items));
                    break;
                case "table":
                    // Cells in these tables are read as joined text blocks, not as stored values,
                    // so headings and bullets inside a cell become part of the cell's text.
                    string md = PipeTable(OdfGrid(c, values: false));
                    if (md.Length > 0) outList.Add(md);
                    break;
                case "section": case "text-box": case "custom-shape": case "frame": case "g":
                case "list-item": case "change-start": case "change-end": case "deletion":
                    outList.AddRange(OdfBlocks(c, depth));
                    break;
            }
        }
        return outList;
    }

    /// <summary>
    /// Collects an element's text with the ODF spacing elements turned into characters and nested
    /// paragraphs and headings on new lines. Annotations, notes, tracked changes and bookmark
    /// references are dropped. Each line then has its whitespace runs collapsed to one space and is
    /// trimmed, and empty lines are removed.
    /// </summary>
    private static string OdfText(Xml.Node node)
    {
        var text = new StringBuilder();
        void walk(Xml.Node n)
        {
            foreach (var c in n.Children)
            {
                switch (c.Name)
                {
                    case "#text": text.Append(c.Text); break;
                    // a run of spaces reads as one once the line's whitespace is collapsed below
                    case "s": text.Append(' ', int.TryParse(c["c"], out int count) ? Math.Clamp(count, 0, 1) : 1); break;
                    case "tab": text.Append(' '); break;
                    case "line-break": text.Append('\n'); break;
                    case "h" or "p": text.Append('\n'); walk(c); break;   // paragraph inside a cell
                    case "annotation" or "annotation-end" or "note" or "tracked-changes" or "bookmark-ref": break;
                    default: walk(c); break;
                }
            }
        }
        walk(node);
        return string.Join("\n", text.ToString().Split('\n').Select(l =>
            Ws.Replace(l, " ").Trim([' ', '\t'])).Where(l => l.Length > 0));
    }

    /// <summary>One OpenDocument sheet as a grid; repeats are expanded up to the size limits, an empty row only once.</summary>
    private static List<List<string>> OdfGrid(Xml.Node table, bool values)
    {
        // Rows are read in order through header rows, row groups and row containers, at any depth.
        var grid = new List<List<string>>();
        void rows(Xml.Node n)
        {
            foreach (var c in n.Children)
            {
                switch (c.Name)
                {
                    case "table-row":
                        var cells = new List<string>();
                        // Covered cells, which sit under a merged cell, are read too, so the
                        // columns keep their places. A cell repeated n times adds n copies, capped
                        // so that a row never passes MaxColumns.
                        foreach (var cell in c.Children.Where(x => x.Name is "table-cell" or "covered-table-cell"))
                        {
                            string cellText = values ? OdfValue(cell) : string.Join(" ", OdfBlocks(cell));
                            int cols = int.TryParse(cell["number-columns-repeated"], out int repeated) ? repeated : 1;
                            for (int k = 0, count = Math.Min(cols, MaxColumns - cells.Count); k < count; k++) cells.Add(cellText);
                        }
                        while (cells.Count > 0 && cells[^1].Length == 0) cells.RemoveAt(cells.Count - 1);
                        // Trailing blank cells were dropped first. So a blank row repeated many
                        // times adds one empty row, while a row with text is copied up to its
                        // repeat count, capped at MaxRows in total.
                        int repeat = int.TryParse(c["number-rows-repeated"], out int r) ? r : 1;
                        for (int k = 0, count = Math.Min(cells.Count == 0 ? 1 : repeat, MaxRows - grid.Count); k < count; k++)
                            grid.Add(cells.ToList());
                        break;
                    case "table-header-rows" or "table-rows" or "table-row-group": rows(c); break;
                }
            }
        }
        rows(table);
        return grid;
    }

    /// <summary>A cell's real value rather than its display text, so a stretched column cannot cut a figure in two.</summary>
    private static string OdfValue(Xml.Node c)
    {
        // text is the display text, used when the typed value is missing or cannot be read.
        string text = string.Join("\n", c.Children.Where(x => x.Name == "p").Select(OdfText));
        double? Number() => double.TryParse(c["value"], NumberStyles.Float,
            CultureInfo.InvariantCulture, out double v) ? v : null;
        // Picks by value-type. Floats and currencies go through Plain, with the currency code
        // appended when one is given, and percentages are the fraction times 100. A date ending in
        // "T00:00:00" loses those nine characters; other dates have the T replaced by a space.
        // Booleans become TRUE or FALSE, and strings and other types use the display text.
        switch (c["value-type"])
        {
            case "float": return Number() is double f ? Plain(f) : text;
            case "percentage": return Number() is double p ? Plain(p * 100) + "%" : text;
            case "currency": return Number() is double m ? Plain(m) + (c["currency"] is string cur ? " " + cur : "") : text;
            case "date":
                string? d = c["date-value"];
                if (d == null) return text;
                return d.EndsWith("T00:00:00") ? d[..^9] : d.Replace("T", " ");
            case "boolean": return c["boolean-value"] == "true" ? "TRUE" : "FALSE";
            default: return text;
        }
    }

    /// <summary>
    /// Collects a page's text shapes with title-class shapes first, skipping page-number, header,
    /// footer, date-time and page-class shapes. Groups are walked into with the same lists, so a
    /// title inside a group still goes first, unlike in the PowerPoint reader.
    /// </summary>
    private static List<string> OdfShapes(Xml.Node page)
    {
        var titles = new List<string>();
        var rest = new List<string>();
        void walk(Xml.Node n)
        {
            foreach (var c in n.Children)
            {
                if (c.Name is "frame" or "custom-shape" or "rect" or "ellipse" or "polygon")
                {
                    string cls = c["class"] ?? "";
                    if (cls is "page-number" or "footer" or "date-time" or "header" or "page") continue;
                    var blocks = OdfBlocks(c);
                    if (blocks.Count == 0) continue;
                    if (cls == "title") titles.Add("# " + string.Join(" ", blocks).Replace("\n", " "));
                    else rest.Add(string.Join("\n", blocks));
                }
                else if (c.Name == "g") walk(c);
            }
        }
        walk(page);
        return [.. titles, .. rest];
    }

    /// <summary>A grid as a markdown pipe table, or nothing when the grid holds no words.</summary>
    public static string PipeTable(List<List<string>> input)
    {
        // Rows whose cells are all blank after trimming are dropped, and the first remaining row
        // is the header. The width is that of the longest row, and shorter rows are padded.
        // Example: rows [a, b] and [c] give "| a | b |", "| --- | --- |", "| c |  |". Newlines in
        // cells become spaces and pipes are escaped.
        var rows = input.Where(r => r.Any(c => c.Trim([' ', '\t']).Length > 0)).ToList();
        if (rows.Count == 0) return "";
        int width = rows.Max(r => r.Count);
        if (width == 0) return "";
        string Row(List<string> r) => "| " + string.Join(" | ", Enumerable.Range(0, width).Select(i =>
            (i < r.Count ? r[i] : "").Replace("\n", " ").Replace("|", "\\|").Trim([' ', '\t']))) + " |";
        return string.Join("\n", new[] { Row(rows[0]), "|" + string.Concat(Enumerable.Repeat(" --- |", width)) }
            .Concat(rows.Skip(1).Select(Row)));
    }

    // ── Shared parts ────────────────────────────────────────────────

    /// <summary>A part's relationships as a map from each one's identifier to its absolute address.</summary>
    /// <param name="type">A relationship with any other type is skipped altogether.</param>
    private static Dictionary<string, string> Relationships(Zip zip, string part, string? type = null)
    {
        // A part's relationships live in a _rels folder beside it, so "xl/workbook.xml" reads
        // "xl/_rels/workbook.xml.rels". External targets are skipped, a type filter matches the
        // end of Type after a slash, and a repeated id keeps its last target.
        int slash = part.LastIndexOf('/');
        string dir = slash < 0 ? "" : part[..slash];
        string file = (dir.Length == 0 ? "" : dir + "/") + "_rels/" + part[(slash + 1)..] + ".rels";
        var map = new Dictionary<string, string>();
        foreach (var r in zip.Xml(file)?.Children ?? [])
        {
            if (r.Name != "Relationship" || r["Id"] is not string id || r["Target"] is not string target) continue;
            if (r["TargetMode"] == "External") continue;
            if (type != null && !(r["Type"]?.EndsWith("/" + type) ?? false)) continue;
            map[id] = Resolve(target, dir);
        }
        return map;
    }

    /// <summary>A target relative to a directory, with the "." and ".." parts still in it resolved, as a link names them.</summary>
    private static string Resolve(string target, string dir)
    {
        // A target starting with "/" is rooted at the package root; any other target starts from
        // dir. ".." removes a segment but never goes past the root, and "." is dropped. Example:
        // "../notesSlides/notesSlide1.xml" from "ppt/slides" gives
        // "ppt/notesSlides/notesSlide1.xml".
        var stack = target.StartsWith('/') ? new List<string>() : dir.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (string part in target.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == "..") { if (stack.Count > 0) stack.RemoveAt(stack.Count - 1); }
            else if (part != ".") stack.Add(part);
        }
        return string.Join("/", stack);
    }

    /// <summary>
    /// Any run of whitespace; OdfText replaces each run with a single space.
    /// </summary>
    private static readonly Regex Ws = new(@"\s+", RegexOptions.Compiled);
}
