/*
 * Tests for the knowledge base and the file converter. Each test writes small files, either into
 * the first knowledge folder or into a scratch folder under the test profile. It then reindexes or
 * converts them and compares the exact status line, search hit or Markdown the core produces.
 * CoreTest deletes the profile before every test, so no test sees another test's files, index or
 * scratch folder.
 */
using System.IO.Compression;
using System.Text;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Belritra.Tests;

public class KnowledgeTests : CoreTest
{
    static string Write(string folder, string name, string text)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    static string Zip(string path, params (string Name, string Text)[] parts)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each entry's writer is disposed before the next CreateEntry, because a ZipArchive in
        // Create mode lets only one entry stream be open at a time.
        foreach (var (name, text) in parts)
            using (var s = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) s.Write(text);
        return path;
    }

    /// <summary>
    /// The folder lies under Home.Root, which CoreTest wipes, so it starts empty in every test.
    /// </summary>
    static string Scratch()
    {
        var dir = Path.Combine(Home.Root, "in");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Progress reports are dropped and only the Markdown is kept; a Converter.Failure passes
    /// straight through to the caller, as the last test relies on.
    /// </summary>
    static async Task<string> Convert(string path) => (await Converter.Convert(path, (_, _) => { })).Markdown;

    [Fact]
    public async Task IndexesTablesNotesAndPagesThenFindsThem()
    {
        var folder = KnowledgeBase.List()[0];
        Write(folder, "prices.csv", "Unit,Price,Beds\nUnit 12,950000,2\nUnit 14,1200000,3\n");
        Write(folder, "parking.md", "# Parking\n\nEvery apartment comes with one underground parking space and a storage room.\n");
        Write(folder, "payment.html", "<html><head><title>Payment plan</title></head><body><p>Buyers pay twenty percent on signing and the rest on handover.</p></body></html>");
        var kb = new KnowledgeBase();

        // Reindex returns a report whose counts Status formats into the one-line summary checked
        // below.
        var report = await kb.Reindex([folder]);

        // The CSV's two data rows under its header give the 2 table rows; the Markdown note and
        // the HTML page give the 2 snippets.
        Assert.Equal("KB: 3 files, 2 snippets, 2 table rows", KnowledgeBase.Status(report));
        Assert.Equal("payment.html", kb.Search("when do buyers pay on handover")[0].Source);
        // The row is picked by its first cell, "Unit 12". The line is that cell, then "header:
        // value" for each other column, joined by " · ".
        Assert.Equal("Unit 12 — Price: 950000 · Beds: 2", Assert.Single(kb.Lookup("and what about unit 12?")).Line);
    }

    [Fact]
    public async Task ConvertedMarkdownStandsInForItsFileAndUnreadableOnesAreReported()
    {
        var folder = KnowledgeBase.List()[0];
        Write(folder, "scan.pdf", "not a pdf");
        Write(folder, "scan.pdf.md", "<!-- page 1 -->\nThe warranty lasts five years.\n");
        Write(folder, "broken.docx", "not a zip");
        Write(folder, "drawing.psd", "layers");
        var kb = new KnowledgeBase();

        // scan.pdf is not a real PDF, but scan.pdf.md beside it stands in for it, so they count as
        // 1 file and 1 snippet. broken.docx counts as damaged, and drawing.psd as an unknown
        // format.
        var report = await kb.Reindex([folder]);

        Assert.Equal("KB: 1 files, 1 snippets (skipped 2: 1 damaged or no text, 1 unknown format)", KnowledgeBase.Status(report));
        Assert.Equal("scan.pdf p.1", kb.Search("how long is the warranty")[0].Source);
    }

    [Fact]
    public void UnpacksArchivesSkippingWhatCantBeAdded()
    {
        var zip = Zip(Path.Combine(Scratch(), "files.zip"),
            ("docs/prices.csv", "Unit,Price\nA,1\nB,2\n"), ("inner.zip", "PK"), ("__MACOSX/docs/._prices.csv", "x"), ("art.psd", "layers"));

        // The nested zip is reported as a problem. The __MACOSX entry is dropped without a
        // problem, and the .psd is listed without being written.
        var unpacked = Archive.Unpack(zip);

        // OrderDescending makes the check independent of the order in which Unpack lists the
        // files.
        Assert.Equal(["prices.csv", "art.psd"], unpacked.Files.Select(Path.GetFileName).OrderDescending());
        Assert.Equal("Unit,Price\nA,1\nB,2\n", File.ReadAllText(unpacked.Files.Single(f => f.EndsWith(".csv"))));
        Assert.False(File.Exists(unpacked.Files.Single(f => f.EndsWith(".psd"))));
        Assert.Equal("inner.zip: an archive inside the archive — unpack it and add its files", Assert.Single(unpacked.Problems));
    }

    [Fact]
    public async Task ReadsWordAndOpenDocumentText()
    {
        // outlineLvl 0 turns into a "#" heading. numPr with ilvl 1 turns into a list item indented
        // by two spaces. The table's only row becomes its header with a separator row.
        var docx = Zip(Path.Combine(Scratch(), "offer.docx"), ("word/document.xml",
            "<w:document xmlns:w=\"urn:w\"><w:body><w:p><w:pPr><w:outlineLvl w:val=\"0\"/></w:pPr><w:r><w:t>Offer</w:t></w:r></w:p>" +
            "<w:p><w:pPr><w:numPr><w:ilvl w:val=\"1\"/></w:numPr></w:pPr><w:r><w:t>Delivery in two weeks.</w:t></w:r></w:p>" +
            "<w:tbl><w:tr><w:tc><w:p><w:r><w:t>Plan</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>Price</w:t></w:r></w:p></w:tc></w:tr></w:tbl></w:body></w:document>"));
        // outline-level 2 turns into "##". The text:s element that stands for three spaces comes
        // out as a single space, as the expected "Payment in 30 days." shows.
        var odt = Zip(Path.Combine(Scratch(), "terms.odt"), ("content.xml",
            "<office:document-content xmlns:office=\"urn:o\" xmlns:text=\"urn:t\"><office:body><office:text>" +
            "<text:h text:outline-level=\"2\">Terms</text:h><text:list><text:list-item><text:p>Payment in<text:s text:c=\"3\"/>30 days.</text:p></text:list-item></text:list>" +
            "</office:text></office:body></office:document-content>"));

        Assert.Equal("# Offer\n\n  - Delivery in two weeks.\n\n| Plan | Price |\n| --- | --- |\n", await Convert(docx));
        Assert.Equal("## Terms\n\n- Payment in 30 days.\n", await Convert(odt));
    }

    [Fact]
    public async Task ReadsSheetRowsAsItemsAndSlidesInOrder()
    {
        // The sheet is found by following r1 from workbook.xml through the relationships file to
        // worksheets/sheet1.xml.
        var rels = "<Relationships><Relationship Id=\"r1\" Type=\"x/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>";
        string Cell(string r, string text) => $"<c r=\"{r}\" t=\"inlineStr\"><is><t>{text}</t></is></c>";
        // Cell C2's style s="1" points at the second xf, whose numFmtId 14 is a built-in date
        // format. Its serial 46082 is therefore read as a date: 2026-03-01.
        var xlsx = Zip(Path.Combine(Scratch(), "prices.xlsx"),
            ("xl/workbook.xml", "<workbook xmlns:r=\"urn:r\"><sheets><sheet name=\"Prices\" r:id=\"r1\"/></sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels", rels),
            ("xl/styles.xml", "<styleSheet><cellXfs><xf numFmtId=\"0\"/><xf numFmtId=\"14\"/></cellXfs></styleSheet>"),
            ("xl/worksheets/sheet1.xml", "<worksheet><sheetData>" +
                $"<row r=\"1\">{Cell("A1", "Unit")}{Cell("B1", "Price")}{Cell("C1", "Handover")}</row>" +
                $"<row r=\"2\">{Cell("A2", "A-1")}<c r=\"B2\"><v>900</v></c><c r=\"C2\" s=\"1\"><v>46082</v></c></row>" +
                $"<row r=\"3\">{Cell("A3", "A-2")}<c r=\"B3\"><v>1000</v></c></row></sheetData></worksheet>"));
        var pptx = Zip(Path.Combine(Scratch(), "deck.pptx"),
            ("ppt/presentation.xml", "<p:presentation xmlns:p=\"urn:p\" xmlns:r=\"urn:r\"><p:sldIdLst><p:sldId r:id=\"s2\"/><p:sldId r:id=\"s1\"/></p:sldIdLst></p:presentation>"),
            ("ppt/_rels/presentation.xml.rels", "<Relationships><Relationship Id=\"s1\" Target=\"slides/slide1.xml\"/><Relationship Id=\"s2\" Target=\"slides/slide2.xml\"/></Relationships>"),
            ("ppt/slides/slide1.xml", "<sld><spTree><sp><txBody><p><r><t>Seats from 10 dollars</t></r></p></txBody></sp>" +
                "<sp><nvSpPr><nvPr><ph type=\"title\"/></nvPr></nvSpPr><txBody><p><r><t>Pricing</t></r></p></txBody></sp></spTree></sld>"),
            ("ppt/slides/slide2.xml", "<sld><spTree><sp><nvSpPr><nvPr><ph type=\"ctrTitle\"/></nvPr></nvSpPr><txBody><p><r><t>Welcome</t></r></p></txBody></sp></spTree></sld>"));

        // The sheet becomes items rather than a table, and row A-2 has no Handover cell, so that
        // field is left out of its line.
        Assert.Equal(Tables.ItemsNote + "\n\n- A-1 — Price: 900 · Handover: 2026-03-01\n- A-2 — Price: 1000\n", await Convert(xlsx));
        // Slides follow sldIdLst, where s2 comes first, so slide2.xml is slide 1. Title
        // placeholders become "#" headings placed before body text, even when they come later in
        // the shape tree.
        Assert.Equal("<!-- slide 1 -->\n# Welcome\n\n<!-- slide 2 -->\n# Pricing\n\nSeats from 10 dollars\n", await Convert(pptx));
    }

    [Fact]
    public async Task ReadsPdfTextByPage()
    {
        // PdfPig writes two one-line pages; each page's text comes out under its own "page N"
        // comment marker.
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.A4).AddText("Handover is in March 2027.", 12, new PdfPoint(72, 720), font);
        builder.AddPage(PageSize.A4).AddText("Parking is included.", 12, new PdfPoint(72, 720), font);
        var pdf = Path.Combine(Scratch(), "brochure.pdf");
        File.WriteAllBytes(pdf, builder.Build());

        Assert.Equal("<!-- page 1 -->\nHandover is in March 2027.\n\n<!-- page 2 -->\nParking is included.\n", await Convert(pdf));
    }

    [Fact]
    public async Task ReadsHtmlAndXmlMarkup()
    {
        var html = Write(Scratch(), "plans.html", "<html><head><title>Plans</title><script>track()</script></head><body>" +
            "<h2>Seats</h2><ul><li>Ten seats</li><li>Twenty&nbsp;seats</li></ul>" +
            "<table><tr><th>Plan</th><th>Price</th></tr><tr><td>Team</td><td>20 &euro;</td></tr></table></body></html>");
        var xml = Write(Scratch(), "units.xml", "<units><title>Riverside</title><unit id=\"A1\"><price>900</price></unit><unit id=\"A2\"><price>1000</price></unit></units>");

        // The script's text is dropped and &nbsp; comes out as a plain space. &euro; is decoded to
        // €, and the th row becomes the table's header.
        Assert.Equal("# Plans\n\n## Seats\n\n- Ten seats\n- Twenty seats\n\n| Plan | Price |\n| --- | --- |\n| Team | 20 € |\n", await Convert(html));
        // The single title child becomes a two-column row. The repeated unit elements become items
        // named by their id attribute.
        Assert.Equal(Tables.ItemsNote + "\n\n| title | Riverside |\n\n- A1 — price: 900\n- A2 — price: 1000\n", await Convert(xml));
        // Cells and rows may leave out their closing tags, the last ones too.
        var loose = Write(Scratch(), "loose.html", "<table><tr><th>Plan<th>Price<tr><td>Team<td>20</table><p>Call us</p>");
        Assert.Equal("| Plan | Price |\n| --- | --- |\n| Team | 20 |\n\nCall us\n", await Convert(loose));
    }

    [Fact]
    public async Task ReadsMailWithItsAttachments()
    {
        // The Subject is an RFC 2047 base64 encoded word; the heading expected below is its
        // decoded text.
        var eml = Write(Scratch(), "offer.eml",
            "From: Ann <ann@example.com>\r\nSubject: =?UTF-8?B?T2ZmZXIg4oCUIEFwcmls?=\r\nMIME-Version: 1.0\r\n" +
            "Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n--b1\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nHi,  \r\n\r\n\r\n\r\nsee the prices.\r\n" +
            "--b1\r\nContent-Type: text/csv; name=\"prices.csv\"\r\nContent-Disposition: attachment; filename=\"prices.csv\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
            System.Convert.ToBase64String(Encoding.UTF8.GetBytes("Unit,Price\nA,1\n")) + "\r\n" +
            "--b1\r\nContent-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=\"logo.png\"\r\n\r\nPNG\r\n--b1--\r\n");

        // Trailing spaces are trimmed and the run of blank lines shrinks to one. The CSV
        // attachment is inlined under its own heading, while the PNG is only named as not read.
        Assert.Equal("# Offer — April\n\nFrom: Ann <ann@example.com>\n\nHi,\n\nsee the prices.\n\n## Attachment: prices.csv\n\nUnit,Price\nA,1\n\nAttachments not read: logo.png\n",
            await Convert(eml));
    }

    [Fact]
    public async Task ReadsSubtitlesWithoutRepeats()
    {
        var srt = Write(Scratch(), "call.srt", "1\n00:00:01,000 --> 00:00:03,000\nAnn: We can start\n\n2\n00:00:03,000 --> 00:00:05,000\nAnn: We can start in May\n\n" +
            "3\n00:01:10,500 --> 00:01:12,000\nBob: <i>Sounds good</i>\n");

        // Cue 1's text is a prefix of cue 2's, so only the longer line is kept, stamped with the
        // earlier start as [00:01]. The italic tags are stripped.
        Assert.Equal("[00:01] Ann: We can start in May\n\n[01:10] Bob: Sounds good\n", await Convert(srt));
    }

    [Fact]
    public async Task RefusesWhatItCantReadWithTheReason()
    {
        var folder = Scratch();
        // Unsupported gives its reason from the file name alone; these files are never created.
        Assert.Equal("old Word format — open it in Word and save it as .docx", Converter.Unsupported(Path.Combine(folder, "a.doc")));
        Assert.Equal(".psd files aren’t read", Converter.Unsupported(Path.Combine(folder, "a.psd")));
        var big = Path.Combine(folder, "big.csv");
        // One byte over MaxTableBytes is enough to be refused; the message states the size in
        // whole megabytes.
        File.WriteAllBytes(big, new byte[Converter.MaxTableBytes + 1]);
        var failure = await Assert.ThrowsAsync<Converter.Failure>(() => Convert(big));
        Assert.Equal("Too large: 5 MB — tables up to 5 MB", failure.Message);
        // A header row with a single item row falls short of the two items a table needs.
        var one = Write(folder, "one.csv", "Unit,Price\nA,1\n");
        Assert.Equal("Not read as a table: it needs a header row and at least 2 items, one per row",
            (await Assert.ThrowsAsync<Converter.Failure>(() => Convert(one))).Message);
    }
}
