/*
 * Converts office, markup, mail and subtitle files to Markdown, and keeps a keyword index over the
 * knowledge folders for snippet search, rate-card lookup and transcription vocabulary. Build reads
 * each file once. Sheets and item documents become table rows through Tables, and other text is
 * split into chunks of roughly 650 characters, each with its word set, before inverse document
 * frequencies are computed over all chunks. Reindex runs Build off the calling thread and swaps
 * the chunks, rows and weights in together under one lock. Search, Lookup and Vocabulary copy the
 * current references under that same lock and then work on that snapshot.
 */
using System.Text;
using System.Text.RegularExpressions;
using static Belritra.Documents;

namespace Belritra;

/// <summary>Turns office, markup, mail and subtitle documents into Markdown text.</summary>
public static class Documents
{
    /// <summary>Sheet and markup formats whose Markdown is read for item rows.</summary>
    public static readonly HashSet<string> ItemTypes = Office.SheetTypes.Union(Markup.XmlTypes).ToHashSet();

    private static readonly HashSet<string> PlainTypes = Markup.XmlTypes.Union(Subtitles.Types).ToHashSet();

    /// <summary>
    /// Registers the legacy code pages so that GetEncoding(1252) and charset names such as
    /// windows-125x resolve on .NET Core, which ships without them.
    /// </summary>
    static Documents() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Lower-cased extension without the dot: "Report.PDF" gives "pdf", and a name with no
    /// extension gives "".
    /// </summary>
    public static string Ext(string path) => Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

    public static bool CanRead(string path)
    {
        var ext = Ext(path);
        // Office and Markup decide from the path itself, while mail and subtitle formats are
        // recognised by extension alone.
        return Office.CanRead(path) || Markup.CanRead(path) || Mail.Types.Contains(ext) || Subtitles.Types.Contains(ext);
    }

    /// <summary>Markup and subtitle formats.</summary>
    public static bool IsPlainText(string path) => PlainTypes.Contains(Ext(path));

    /// <summary>
    /// Office is tried first, then Markup, and only after that are the raw bytes read. Mail gets
    /// the bytes undecoded, and every other extension falls through to Subtitles.Markdown on the
    /// decoded text.
    /// </summary>
    public static string Markdown(string path)
    {
        var ext = Ext(path);
        if (Office.CanRead(path)) return Office.Markdown(path);
        if (Markup.CanRead(path)) return Markup.Markdown(path);
        byte[] data;
        // A read error becomes an Office.Failure carrying a message meant for the user.
        try { data = File.ReadAllBytes(path); }
        catch { throw new Office.Failure("Can’t open this file"); }
        if (Mail.Types.Contains(ext)) return Mail.Markdown(data);
        return Subtitles.Markdown(Decode(data, null));
    }

    public static string Decode(byte[] data, string? charset)
    {
        // Byte-order marks win over anything the writer claimed.
        if (data is [0xFF, 0xFE, ..]) return Encoding.Unicode.GetString(data, 2, data.Length - 2);
        // UTF-16 big-endian; as in the other byte-order-mark cases, the mark bytes are skipped and
        // not decoded.
        if (data is [0xFE, 0xFF, ..]) return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
        if (data is [0xEF, 0xBB, 0xBF, ..]) return Encoding.UTF8.GetString(data, 3, data.Length - 3);
        // An unknown charset name or a failed decode falls through to the UTF-8 and 1252 checks
        // below.
        if (charset != null) try { return Encoding.GetEncoding(charset.Trim()).GetString(data); } catch { }
        // Strict UTF-8 first, then the classic legacy code page for plain text.
        try { return StrictUtf8.GetString(data); }
        catch { return Encoding.GetEncoding(1252).GetString(data); }
    }

    /// <summary>
    /// throwOnInvalidBytes is true, so malformed UTF-8 throws inside Decode and the 1252 fallback
    /// takes over instead of producing replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
}

/// <summary>Local keyword index over the knowledge folders.</summary>
public sealed class KnowledgeBase
{
    /// <summary>
    /// Root of all the knowledge folders.
    /// </summary>
    public static string Root => Paths.Documents;

    /// <summary>The knowledge folders: KN_General first, then every other KN_ topic folder by name.</summary>
    public static List<string> List()
    {
        // Creation failures are ignored; the Exists check below copes with a root that still
        // doesn't exist.
        try { Directory.CreateDirectory(Root); } catch { }
        var general = Path.Combine(Root, "KN_General");
        try { Directory.CreateDirectory(general); } catch { }
        // Sorted on the lower-cased name, so KN_beta and KN_Alpha come out as Alpha, then beta.
        // KN_General is filtered out here so that it appears exactly once, at the front.
        var topics = (Directory.Exists(Root) ? Directory.GetDirectories(Root) : [])
            .Where(d => Path.GetFileName(d).StartsWith("KN_", StringComparison.Ordinal) && Path.GetFileName(d) != "KN_General")
            .OrderBy(d => Path.GetFileName(d).ToLowerInvariant(), StringComparer.Ordinal).ToList();
        return [general, .. topics];
    }

    /// <summary>
    /// Drops the first three characters and turns underscores into spaces: "KN_Rate_Cards/" gives
    /// "Rate Cards".
    /// </summary>
    public static string DisplayName(string folder) => Path.GetFileName(folder.TrimEnd('\\', '/')).Substring(3).Replace("_", " ");

    /// <summary>How a built index reads as a status line: files, snippets and table rows, plus anything skipped and why.</summary>
    public static string Status(Report r)
    {
        var text = r.Files == 0 ? "No files yet — add some with Files" : $"KB: {r.Files} files, {r.Chunks} snippets" + (r.Rows > 0 ? $", {r.Rows} table rows" : "");
        // A single skip names the file, taking the first non-empty list in the order too large,
        // unreadable, unknown.
        if (r.Skipped == 1)
        {
            var why = r.TooLarge.Count > 0 ? "too large: " + r.TooLarge[0]
                : r.Unreadable.Count > 0 ? r.Unreadable[0] + ": damaged or no text" : r.Unknown.Count > 0 ? r.Unknown[0] + ": unknown format" : "";
            return text + " (skipped " + why + ")";
        }
        // Several skips are summarised by count per reason, e.g. " (skipped 3: 2 too large, 1
        // unknown format)".
        if (r.Skipped > 1)
        {
            var parts = new (int Count, string Reason)[] { (r.TooLarge.Count, "too large"), (r.Unreadable.Count, "damaged or no text"), (r.Unknown.Count, "unknown format") }
                .Where(p => p.Count > 0).Select(p => $"{p.Count} {p.Reason}");
            text += $" (skipped {r.Skipped}: {string.Join(", ", parts)})";
        }
        return text;
    }

    /// <summary>Rebuild across every knowledge folder and swap the result in, unless a newer rebuild has started.</summary>
    public async Task<Report> Reindex(List<string> folders)
    {
        int mine;
        // Each call takes a new generation number, so the most recently started rebuild can be
        // recognised when it finishes.
        lock (gate) mine = ++generation;
        // The build runs on the thread pool outside the lock, so searches keep using the old index
        // meanwhile.
        var rebuilt = await Task.Run(() => Build(folders));
        lock (gate)
        {
            // A newer Reindex has started since this one. Its result is discarded but its report
            // is still returned. For example, A takes 1 and B takes 2; A finishes later, sees 2
            // and swaps nothing.
            if (mine != generation) return rebuilt.Report;
            // The three fields are replaced together so readers never mix chunks from one build
            // with weights from another.
            chunks = rebuilt.Chunks;
            rows = rebuilt.Rows;
            idf = rebuilt.Idf;
        }
        return rebuilt.Report;
    }

    /// <summary>Rate-card rows matching a spoken phrase.</summary>
    public List<TableRow> Lookup(string text)
    {
        List<TableRow> snapshot;
        // Only the reference is copied; the lists are replaced whole by Reindex and never changed
        // in place, so the snapshot stays consistent after the lock is released.
        lock (gate) snapshot = rows;
        return Tables.Lookup(text, snapshot, 5);
    }

    /// <summary>Likely transcription spellings for product names and places: capitalised words the knowledge bases use, plus anything the caller is saying right now.</summary>
    public List<string> Vocabulary(string extra, int limit = 120)
    {
        List<Chunk> snapshot;
        lock (gate) snapshot = chunks;
        var counts = new Dictionary<string, int>();
        // Snippet text and the caller's current words are counted as one corpus.
        var corpus = string.Join("\n", snapshot.Select(x => x.Text)) + "\n" + extra;
        foreach (Match match in Capitalized.Matches(corpus))
            if (!Common.Contains(match.Value)) counts[match.Value] = counts.TryGetValue(match.Value, out var n) ? n + 1 : 1;
        // Keeps words that are not all capitals and that either mix case after the first letter or
        // occur at least twice. Mixed-case words rank first: "PowerPoint" seen once scores 1001,
        // "Berlin" seen three times scores 3.
        var fromKb = counts.Where(p => !AllCaps(p.Key) && (HasInternalCaps(p.Key) || p.Value >= 2))
            .OrderByDescending(p => (HasInternalCaps(p.Key) ? 1000 : 0) + p.Value).Select(p => p.Key);
        // Words of three or more characters in the caller's own text that start with a capital are
        // placed ahead of the knowledge-base words.
        var fromSpeech = Regex.Split(extra, @"[^\p{L}\p{N}]+").Where(w => w.Length >= 3 && char.IsUpper(w[0]));
        var seen = new HashSet<string>();
        // seen.Add lets only the first occurrence of each word through, so speech words keep their
        // place ahead of knowledge-base duplicates.
        return fromSpeech.Concat(fromKb).Where(seen.Add).Take(limit).ToList();
    }

    public List<Chunk> Search(string query, int limit = 8, int maxChars = 5000)
    {
        List<Chunk> snapshot;
        Dictionary<string, double> weights;
        lock (gate) { snapshot = chunks; weights = idf; }
        if (snapshot.Count == 0) return [];
        var qWords = Words(query);
        // Query words absent from the index add nothing to the total; a query of only unknown
        // words leaves total at 0 and every score at 0.
        var total = qWords.Sum(w => weights.TryGetValue(w, out var got) ? got : 0);
        var scored = snapshot.Select(chunk =>
        {
            var score = 0.0;
            // Score is the share of the query's weight found in the chunk, times 1.5, so it ranges
            // from 0 to 1.5. With query weights 2 and 1 and a chunk holding only the first word,
            // the score is 2/3 × 1.5 = 1.0.
            if (qWords.Count > 0 && total > 0) score = qWords.Where(chunk.Words.Contains).Sum(w => weights.TryGetValue(w, out var got) ? got : 0) / total * 1.5;
            return (chunk, score);
        }).OrderByDescending(s => s.score);
        var outList = new List<Chunk>();
        var used = 0;
        foreach (var (chunk, score) in scored)
        {
            // Scores are in descending order, so the first chunk at or below 0.35 (about 23% of
            // the query weight) ends the list.
            if (score <= 0.35) break;
            if (outList.Count >= limit) break;
            // The character budget stops at the first chunk that would overflow it; smaller chunks
            // further down are not tried.
            if (used + chunk.Text.Length > maxChars) break;
            outList.Add(chunk);
            used += chunk.Text.Length;
        }
        return outList;
    }

    /// <summary>Private-use characters become dashes.</summary>
    public static string SafeName(string name) => new(name.Select(c => c is >= '\uE000' and <= '\uF8FF' ? '-' : c).ToArray());

    /// <summary>
    /// taken holds lower-cased names. Tries "stem 2.ext" up to "stem 9999.ext", also counting a
    /// converted "candidate.md" as taken, and returns the name unchanged if all are used. For
    /// "notes.pdf" with "notes 2.pdf" taken, the result is "notes 3.pdf".
    /// </summary>
    public static string FreeName(string name, ISet<string> taken)
    {
        var ext = Path.GetExtension(name);
        var stem = Path.GetFileNameWithoutExtension(name);
        for (var n = 2; n < 10000; n++)
        {
            var candidate = $"{stem} {n}{ext}";
            if (!taken.Contains(candidate.ToLowerInvariant()) && !taken.Contains(candidate.ToLowerInvariant() + ".md")) return candidate;
        }
        return name;
    }

    /// <summary>The name a snippet is cited by. A converted <c>report.pdf.md</c> answers to <c>report.pdf</c>; every other file to its own name.</summary>
    public static string SourceName(string path)
    {
        var name = Path.GetFileName(path);
        var stem = Path.GetFileNameWithoutExtension(path);
        // "report.pdf.md" has stem "report.pdf", which still has an extension, so it gives
        // "report.pdf". "readme.md" has stem "readme", so it keeps "readme.md".
        return Ext(path) == "md" && Path.GetExtension(stem).Length > 0 ? stem : name;
    }

    /// <summary>Splits Markdown at its page and slide markers into labelled passages.</summary>
    public static List<(string Label, string Text)> PagesOf(string markdown)
    {
        var pages = new List<(string Label, string Text)>();
        var label = "";
        var lines = new List<string>();
        // Whitespace-only passages are dropped; the label carries over to whatever follows.
        void Flush()
        {
            var text = string.Join("\n", lines);
            if (text.Trim().Length > 0) pages.Add((label, text));
            lines.Clear();
        }
        foreach (var line in Tables.SplitLines(markdown))
        {
            var trimmed = line.Trim(' ', '\t');
            // "<!-- page 3 -->" starts a passage labelled "p.3": [10..^3] cuts off the marker
            // prefix and "-->". Marker lines are not kept, and text before any marker has an empty
            // label.
            if (trimmed.StartsWith("<!-- page ") && trimmed.EndsWith("-->") && int.TryParse(trimmed[10..^3].Trim(), out var page)) { Flush(); label = $"p.{page}"; continue; }
            if (trimmed.StartsWith("<!-- slide ") && trimmed.EndsWith("-->") && int.TryParse(trimmed[11..^3].Trim(), out var slide)) { Flush(); label = $"slide {slide}"; continue; }
            lines.Add(line);
        }
        // Emits the last passage, which no marker closes.
        Flush();
        return pages;
    }

    /// <summary>
    /// Guards the four fields below; Reindex replaces chunks, rows and idf together under it.
    /// </summary>
    private readonly object gate = new();
    private List<Chunk> chunks = [];
    private List<TableRow> rows = [];
    private Dictionary<string, double> idf = [];
    private int generation;

    /// <summary>Pictures, read by OCR.</summary>
    public static readonly HashSet<string> ImageTypes = ["png", "jpg", "jpeg", "heic", "tif", "tiff", "gif", "bmp", "webp"];

    public static readonly HashSet<string> TextTypes = ["txt", "md", "csv", "tsv", "json"];

    /// <summary>Formats parsed as tables of rows.</summary>
    public static readonly HashSet<string> TableTypes = ["csv", "tsv"];

    /// <summary>
    /// Passages of a file as (label, text) pairs; every failure gives an empty list, which Build
    /// reports as unreadable or unknown.
    /// </summary>
    public static List<(string Label, string Text)> Extract(string path)
    {
        var ext = Ext(path);
        if (ext == "md") try { return PagesOf(File.ReadAllText(path)); } catch { return []; }
        if (ext == "pdf")
        {
            List<List<Layout.Line>> source;
            // A locked PDF, or a null result, yields no passages.
            try { source = PdfText.Pages(path); }
            catch (PdfText.Locked) { return []; }
            if (source == null) return [];
            var found = new List<(string, string)>();
            for (var n = 0; n < source.Count; n++)
            {
                // Layout text first; OCR only when the page carries almost no text.
                var text = Layout.Markdown(source[n]);
                // Under 20 non-blank characters, the page is rendered with 2400 passed as the size
                // argument and read by OCR instead.
                if (text.Trim().Length < 20)
                {
                    var image = DocumentPlatform.Current.RenderPdfPage(path, n, 2400);
                    if (image != null) text = string.Join("\n", DocumentPlatform.Current.Ocr(image).Select(l => l.Text));
                }
                // Labels are 1-based; pages left empty even after OCR are dropped, so the labels
                // can skip numbers.
                if (text.Trim().Length > 0) found.Add(($"p.{n + 1}", text));
            }
            return found;
        }
        if (ImageTypes.Contains(ext))
            try
            {
                // A picture becomes one unlabelled passage of its OCR lines.
                var text = string.Join("\n", DocumentPlatform.Current.Ocr(File.ReadAllBytes(path)).Select(l => l.Text));
                return text.Length > 0 ? [("", text)] : [];
            }
            catch { return []; }
        if (CanRead(path)) try { return PagesOf(Markdown(path)); } catch { return []; }
        // Plain text must be valid UTF-8; invalid bytes throw and give an empty list.
        if (TextTypes.Contains(ext)) try { return [("", new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path)))]; } catch { return []; }
        return [];
    }

    /// <summary>Lines with almost nothing but digits, dots and symbols: OCR's way of reading contents-page dot leaders and divider rules</summary>
    public static bool IsNoise(string line)
    {
        // Lines with fewer than 20 non-blank characters are never noise. Otherwise under 30%
        // letters counts as noise: 25 characters with 5 letters gives 0.2.
        var chars = line.Where(c => !char.IsWhiteSpace(c)).ToList();
        if (chars.Count < 20) return false;
        return chars.Count(char.IsLetter) / (double)chars.Count < 0.3;
    }

    /// <summary>What a passage is called, for the line that anchors it: its first line, without heading marks.</summary>
    public static string Title(string text)
    {
        // The first non-empty line, with leading '#' marks removed and cut to 120 characters.
        var line = (Tables.SplitLines(text).FirstOrDefault(l => l.Length > 0) ?? "").TrimStart('#').Trim(' ', '\t');
        return line.Length <= 120 ? line : line[..120];
    }

    /// <summary>
    /// Trimmed, non-noise lines are joined with newlines until the next line would push a piece
    /// past size. A run longer than 2 × size is cut into size-character slices. A single
    /// 1500-character line gives a 650-character slice and then an 850-character remainder, so a
    /// piece can reach about twice the size.
    /// </summary>
    public static List<string> Split(string text, int size = 650)
    {
        var paragraphs = Tables.SplitLines(text).Select(p => p.Trim(' ', '\t')).Where(p => p.Length > 0 && !IsNoise(p)).ToList();
        var outList = new List<string>();
        var current = "";
        foreach (var p in paragraphs)
        {
            if (current.Length + p.Length > size && current.Length > 0) { outList.Add(current); current = ""; }
            current += (current.Length == 0 ? "" : "\n") + p;
            while (current.Length > size * 2) { outList.Add(current[..size]); current = current[size..]; }
        }
        if (current.Length > 0) outList.Add(current);
        return outList;
    }

    /// <summary>
    /// Lower-cased tokens split on anything but letters, marks and digits. Tokens are kept at three
    /// or more characters, or with a digit ("5g", "7"), and stop words are dropped. As a set, a
    /// repeated word counts once.
    /// </summary>
    public static HashSet<string> Words(string text) =>
        NonAlnum.Split(text.ToLowerInvariant()).Where(w => w.Length >= 3 || w.Any(char.IsDigit)).Where(w => w.Length > 0 && !Stop.Contains(w)).ToHashSet();

    /// <summary>
    /// Matches capitalised words with a later capital or digit ("PowerPoint", "A320"), or a capital
    /// followed by at least three lower-case letters ("Berlin").
    /// </summary>
    private static readonly Regex Capitalized = new(@"\b[A-Z][A-Za-z0-9]*[A-Z0-9][A-Za-z0-9]*\b|\b[A-Z][a-z]{3,}\b", RegexOptions.Compiled);

    /// <summary>Capitalised words left out of the vocabulary.</summary>
    private static readonly HashSet<string> Common = ["The", "This", "That", "With", "From", "Your", "Our", "We", "You", "They", "What", "When", "How", "Why", "And", "For", "Book", "Back", "Read", "More", "Case", "Cases", "Source", "Issue", "Solution", "Result", "Results", "Company", "Industry", "Product", "Team"];

    /// <summary>All letters upper-case, so initials and headings don't count as capitalised words.</summary>
    internal static bool AllCaps(string w) => w == w.ToUpperInvariant();

    /// <summary>
    /// True only when the letters after the first include both cases: "PowerPoint" yes, "NASA" and
    /// "Berlin" no.
    /// </summary>
    internal static bool HasInternalCaps(string w) => w.Skip(1).Any(char.IsLower) && w.Skip(1).Any(char.IsUpper);

    /// <summary>
    /// Lower-case only, because Words lower-cases before filtering.
    /// </summary>
    private static readonly HashSet<string> Stop = ["the", "and", "for", "you", "are", "was", "this", "that", "with", "have", "what", "how", "can", "your", "our", "but", "not", "they", "there", "about", "would", "could", "will", "just", "like", "from", "does", "did", "its", "it's", "yes", "okay"];
    private static readonly Regex NonAlnum = new(@"[^\p{L}\p{M}\p{N}]+", RegexOptions.Compiled);

    /// <summary>
    /// One Build's result, held until Reindex decides whether to swap it in.
    /// </summary>
    private sealed class Index
    {
        public List<Chunk> Chunks = [];
        public List<TableRow> Rows = [];
        public Dictionary<string, double> Idf = [];
        public Report Report = new();
    }

    /// <summary>How a rebuild across every knowledge folder went, with the files left out by reason; hidden files are never listed.</summary>
    public sealed class Report
    {
        public int Files;
        public int Chunks;
        public int Rows;
        public List<string> TooLarge = new();
        public List<string> Unreadable = new();
        public List<string> Unknown = new();
        /// <summary>
        /// Total files left out, across all three reasons.
        /// </summary>
        public int Skipped => TooLarge.Count + Unreadable.Count + Unknown.Count;

        public override string ToString() =>
            $"files {Files}, chunks {Chunks}, rows {Rows}, too large [{string.Join(", ", TooLarge)}], unreadable [{string.Join(", ", Unreadable)}], unknown [{string.Join(", ", Unknown)}]";
    }

    /// <summary>
    /// Dot-prefixed names, or the Hidden or System attribute. An attribute read that fails counts
    /// as not hidden.
    /// </summary>
    private static bool Hidden(string path)
    {
        if (Path.GetFileName(path).StartsWith('.')) return true;
        try { return (File.GetAttributes(path) & (FileAttributes.Hidden | FileAttributes.System)) != 0; }
        catch { return false; }
    }

    private static Index Build(List<string> folders)
    {
        var files = new List<string>();
        foreach (var folder in folders)
        {
            try { Directory.CreateDirectory(folder); } catch { }
            // Only top-level files, ordered by name within each folder; folders keep the order
            // they were given in.
            try { files.AddRange(Directory.GetFiles(folder).OrderBy(Path.GetFileName, StringComparer.Ordinal)); } catch { }
        }
        var index = new Index();
        var all = new List<Chunk>();
        // A file with a converted Markdown of the same name in any knowledge folder is read through that Markdown only.
        var names = files.Select(f => Path.GetFileName(f).ToLowerInvariant()).ToHashSet();
        // The name set spans all folders, so a "name.md" in one folder suppresses "name" in any
        // other.
        foreach (var path in files)
          if (!names.Contains(Path.GetFileName(path).ToLowerInvariant() + ".md"))
        {
            var name = Path.GetFileName(path);
            // Hidden files are still indexed; they are only kept out of the skip lists.
            var hidden = Hidden(path);
            // Decided before extraction.
            if (Converter.TooLargeToIndex(path) is { } size) { if (!hidden) index.Report.TooLarge.Add(name + ": " + size); continue; }
            var ext = Ext(path);
            // Extension of the stem: "prices.xlsx.md" gives ext "md" and stem "xlsx".
            var stem = Ext(Path.GetFileNameWithoutExtension(path));
            DateTime modified;
            // Falls back to the current time when the file's date can't be read.
            try { modified = File.GetLastWriteTime(path); } catch { modified = DateTime.Now; }
            string? markdown = null;
            // A Markdown conversion of a sheet or item document is read as that document's text.
            if (ext == "md" && (TableTypes.Contains(stem) || ItemTypes.Contains(stem)))
            {
                try { markdown = File.ReadAllText(path); } catch { }
            }
            else if (ItemTypes.Contains(ext))
            {
                try { markdown = Markdown(path); } catch { }
            }
            // Sheets and item documents land as table rows; their remaining text is still chunked.
            List<TableRow>? items;
            // Rows are cited by SourceName, so a converted Markdown answers to its original name.
            // A null markdown sends the file on to Extract below.
            if (!TableTypes.Contains(ext)) items = markdown is not null ? Tables.ParseItems(markdown, SourceName(path), modified) : null;
            else
            {
                var table = Tables.Read(path);
                // csv and tsv files are read as tables directly and cited by their own name.
                items = table is null ? null : Tables.Parse(table, name, modified);
            }
            // Sheets and item documents skip extraction. A plain csv or tsv has no Markdown, so
            // it adds rows but no snippets.
            if (items is not null) { index.Rows.AddRange(items); index.Report.Files++; ReadLines(path, PagesOf(markdown is not null ? Tables.NotItems(markdown) : "")); continue; }
            var pages = Extract(path);
            if (pages.Count == 0)
            {
                // Hidden files that produce nothing are dropped without a report entry.
                if (hidden) continue;
                // A format the converter does not claim is told apart from a file that could not be read.
                if (Converter.Unsupported(path) is not null) index.Report.Unknown.Add(name);
                else index.Report.Unreadable.Add(name);
                continue;
            }
            index.Report.Files++; ReadLines(path, pages);
        }
        index.Chunks = all;
        index.Report.Chunks = all.Count;
        index.Report.Rows = index.Rows.Count;
        var df = new Dictionary<string, int>();
        // Document frequency: the number of chunks containing each word, each chunk counting once
        // because Words is a set.
        foreach (var chunk in all) foreach (var w in chunk.Words) df[w] = df.TryGetValue(w, out var n) ? n + 1 : 1;
        // Keeps the ratio defined when no chunks were built.
        var count = Math.Max(all.Count, 1);
        // idf = ln((N+1)/(df+0.5)): with N=100, a word in one chunk weighs ln(101/1.5) ≈ 4.2 and a
        // word in all 100 weighs ln(101/100.5) ≈ 0.005. Since df never exceeds N, weights stay
        // positive.
        index.Idf = df.ToDictionary(p => p.Key, p => Math.Log((count + 1.0) / (p.Value + 0.5)));
        return index;

        // The title of the first page is prefixed to every piece that doesn't already start with
        // it. Each snippet then carries the document's name for matching and context, and is cited
        // as the source name plus page label, e.g. "report.pdf p.3".
        void ReadLines(string path, List<(string Label, string Text)> pages)
        {
            var seed = pages.Count > 0 ? Title(pages[0].Text) : "";
            foreach (var (label, text) in pages)
            {
                foreach (var part in Split(text))
                {
                    var body = seed.Length == 0 || part.StartsWith(seed, StringComparison.Ordinal) ? part : seed + "\n" + part;
                    var cite = SourceName(path) + (label.Length == 0 ? "" : " " + label);
                    all.Add(new Chunk(cite, body, Words(body)));
                }
            }
        }
    }
}
