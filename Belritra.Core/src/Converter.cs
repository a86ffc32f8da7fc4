using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Belritra;

/// <summary>
/// Turns a document into Markdown for the knowledge base: PDFs by their
/// text, scanned pages by OCR; tables and documents are read outright;
/// images are transcribed by OCR.
/// </summary>
public static class Converter {
    public const int MaxPDFBytes = 5_000_000;
    public const int MaxPDFPages = 100;
    public const int MaxImageBytes = 5_000_000;
    public const int MaxTableBytes = 5_000_000;
    public const int MaxTextBytes = 5_000_000;
    public const int MaxDocumentBytes = 20_000_000;

    /// <summary>
    /// The file types the app converts: a PDF, an image, a table or a
    /// document read on this device.
    /// </summary>
    public static bool CanConvert(string path) {
        var e = Documents.Ext(path);
        return e == "pdf" || KnowledgeBase.ImageTypes.Contains(e) || IsLocal(path);
    }

    /// <summary>Text files that are added as-is, without a conversion step.</summary>
    public static bool ReadsAsIs(string path) {
        var e = Documents.Ext(path);
        return KnowledgeBase.TextTypes.Contains(e) && !KnowledgeBase.TableTypes.Contains(e);
    }

    public static bool IsTable(string path) => KnowledgeBase.TableTypes.Contains(Documents.Ext(path));

    /// <summary>Files turned into Markdown on this device, without sending the file anywhere.</summary>
    public static bool IsLocal(string path) => IsTable(path) || Documents.CanRead(path);

    static long Size(string path) {
        try { return new FileInfo(path).Length; }
        catch { return 0; }
    }

    /// <summary>
    /// Why a file is too large: over its size cap, or a PDF over the page
    /// cap; null when it fits.
    /// </summary>
    public static string? TooLarge(string path) {
        // The byte cap comes first, so an oversized PDF is never opened to count pages.
        if (TooLarge(path, Size(path)) is { } tooLarge) return tooLarge;
        if (Documents.Ext(path) == "pdf") {
            int? pages = null;
            // A locked PDF gives no count, and null > MaxPDFPages is false. So it passes here and
            // later fails in Pdf with the password message.
            try { pages = PdfText.PageCount(path); }
            catch (PdfText.Locked) { }
            if (pages > MaxPDFPages)
                return $"{pages} pages — PDFs up to {MaxPDFPages} pages";
        }
        return null;
    }

    /// <summary>
    /// Markdown converted from another file (name.ext.md) is held to the
    /// document cap; every other file to its own caps.
    /// </summary>
    public static string? TooLargeToIndex(string path) {
        // "report.pdf.md" has an inner extension and gets the 20 MB document cap. "notes.md" goes
        // through the normal caps.
        if (Documents.Ext(path) != "md" || Path.GetExtension(Path.GetFileNameWithoutExtension(path)).Length == 0)
            return TooLarge(path);
        var bytes = Size(path);
        return bytes > MaxDocumentBytes
            ? MB(bytes) + " — Markdown up to " + MB(MaxDocumentBytes)
            : null;
    }

    public static string? TooLarge(string path, long bytes) {
        var e = Documents.Ext(path);
        // PDFs return here either way, so only the PDF cap applies to them.
        if (e == "pdf")
            return bytes > MaxPDFBytes
                ? MB(bytes) + " — PDFs up to " + MB(MaxPDFBytes)
                : null;
        // The remaining checks fall through: a type in several sets must fit every cap that
        // applies, and the first one exceeded is reported.
        if (KnowledgeBase.ImageTypes.Contains(e) && bytes > MaxImageBytes)
            return MB(bytes) + " — images up to " + MB(MaxImageBytes);
        if (IsTable(path) && bytes > MaxTableBytes)
            return MB(bytes) + " — tables up to " + MB(MaxTableBytes);
        if (KnowledgeBase.TextTypes.Contains(e) && bytes > MaxTextBytes)
            return MB(bytes) + " — text files up to " + MB(MaxTextBytes);
        if (Documents.CanRead(path) && bytes > MaxDocumentBytes)
            return MB(bytes) + " — documents up to " + MB(MaxDocumentBytes);
        return null;
    }

    public static string MB(long n) {
        // Units are decimal. For example, 400 → "1 KB" (never 0), 1_500 → "2 KB" with halves
        // rounded up, 12_345_678 → "12.3 MB" and 1_234_567_890 → "1.23 GB". The invariant culture
        // always writes '.'.
        if (n < 1_000_000) return Math.Max(1, (int)Math.Round(n / 1_000.0, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture) + " KB";
        if (n < 1_000_000_000) return (n / 1_000_000.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB";
        return (n / 1_000_000_000.0).ToString("0.##", CultureInfo.InvariantCulture) + " GB";
    }

    /// <summary>
    /// Why a file can’t be read, when that can be said plainly, because
    /// the format exists but the app doesn’t read it, or the file simply
    /// isn’t a kind of file the app reads; null when the app reads it.
    /// </summary>
    public static string? Unsupported(string path) {
        var e = Documents.Ext(path);
        // Known formats get their advice first. Anything convertible or plain text returns null.
        return e switch {
            "xls" => "old Excel format — open it in Excel and save it as .xlsx",
            "ppt" => "old PowerPoint format — open it in PowerPoint and save it as .pptx",
            "doc" => "old Word format — open it in Word and save it as .docx",
            "msg" => "Outlook message — save it as HTML (File → Save As) or as .eml",
            "key" or "pages" or "numbers" => "Apple iWork file — export it as Word, Excel, PowerPoint or PDF (File → Export To)",
            _ => CanConvert(path) || KnowledgeBase.TextTypes.Contains(e) ? null : e.Length > 0 ? "." + e + " files aren’t read" : "files without an extension aren’t read",
        };
    }

    public sealed record Result(string Markdown, string? Note);

    public sealed class Failure(string message) : Exception(message);

    /// <summary>Where a converted file is saved in the picked folder.</summary>
    public static string MarkdownPath(string name, string folder) =>
        Path.Combine(folder, name + ".md");

    /// <summary>Marks the start of page n in a converted PDF.</summary>
    public static string PageMarker(int n) => $"<!-- page {n} -->";

    static IDocumentPlatform P => DocumentPlatform.Current;

    public static async Task<Result> Convert(string path, Action<int, int> progress, CancellationToken token = default) {
        // Caps are checked before any reading, so an oversized file fails at once with a Failure.
        if (TooLarge(path) is { } tooLarge)
            throw new Failure("Too large: " + tooLarge);
        // Tables come before documents, so a table type goes to Tables even when Documents could
        // read it too.
        if (IsTable(path))
            return Table(path);
        if (Documents.CanRead(path))
            return Document(path);
        if (Documents.Ext(path) == "pdf")
            return await Pdf(path, progress, token);
        // Anything not matched above is OCRed as an image, so a path should pass CanConvert first.
        return await Image(path, progress, token);
    }

    static Result Table(string path)
        => new(Tables.Markdown(Tables.Parse(Tables.Read(path)
            ?? throw new Failure("Can’t read this file as text"), Path.GetFileName(path))
            ?? throw new Failure("Not read as a table: it needs a header row and at least 2 items, one per row")), null);

    static Result Document(string path) {
        string markdown;
        try { markdown = Documents.Markdown(path); }
        catch (Office.Failure e) { throw new Failure(e.Message); }
        // Text with no letter or digit counts as no text.
        return markdown.Any(char.IsLetterOrDigit) ? new(markdown, null) : throw new Failure("No text found in this file");
    }

    static async Task<Result> Pdf(string path, Action<int, int> progress, CancellationToken token) {
        List<List<Layout.Line>> doc;
        try { doc = PdfText.Pages(path); }
        catch (PdfText.Locked) { throw new Failure("This PDF is password-protected"); }
        // A null result means PdfText couldn't open the file.
        if (doc is null) throw new Failure("Can’t open this PDF — it may be damaged or locked");
        var total = doc.Count;
        if (total == 0) throw new Failure("This PDF has no pages");
        var pages = new List<string>();
        for (int i = 0; i < total; i++) {
            // Cancellation is checked once per page. The token given to Task.Run only stops a
            // render that hasn't started.
            token.ThrowIfCancellationRequested();
            var text = Layout.Markdown(doc[i]);
            // Under 20 characters of extracted text counts as a scanned page, which is rendered at
            // 2400 px on its long side and OCRed. If rendering gives null, the extracted text is kept. The lambda
            // captures i, but it is awaited before the loop advances i.
            if (text.Length < 20 && await Task.Run(() => P.RenderPdfPage(path, i, longSide: 2400), token) is { } page)
                text = Layout.Markdown(P.Ocr(page));
            pages.Add(text);
            // This reports pages done out of total, e.g. (3, 10) after the third page.
            progress(i + 1, total);
        }
        return new(JoinPages(pages), null);
    }

    // each page is preceded by its marker, so the document can be split back by page
    static string JoinPages(List<string> pages) =>
        string.Join("\n\n", pages.Select((p, i) => PageMarker(i + 1) + "\n" + p.Trim())) + "\n";

    static async Task<Result> Image(string path, Action<int, int> progress, CancellationToken token) {
        byte[] bytes;
        try { bytes = await File.ReadAllBytesAsync(path, token); }
        catch (Exception e) when (e is not OperationCanceledException) { throw new Failure("Can’t open this image"); }
        // OCR counts as a single step, so progress goes from 0 of 1 to 1 of 1.
        progress(0, 1);
        var text = await Task.Run(() => Layout.Markdown(P.Ocr(bytes)), token);
        progress(1, 1);
        // No text isn't a failure: the empty result comes back with a note.
        return new(text + "\n", text.Length == 0 ? "No text found in the image" : null);
    }
}
