using System;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Exceptions;

namespace Belritra {

/// PDF text without external tools.
public static class PdfText {

    /// Count without text extraction — a 2000-page PDF is otherwise a full read every time the add form opens.
    /// Null on any parse failure so the dialog stays usable — the import will surface the real error.
    public static int? PageCount(string path) {
        try {
            using var doc = PdfDocument.Open(path);
            return doc.NumberOfPages;
        } catch (PdfDocumentEncryptedException) {
            // Encryption is rethrown as Locked so a password-protected file can be told apart from
            // the null that any other parse failure returns.
            throw new Locked();
        } catch {
            return null;
        }
    }

    /// The whole document: one list of lines per page. Null on any parse failure, like PageCount.
    public static List<List<Layout.Line>> Pages(string path) {
        try {
            using var doc = PdfDocument.Open(path);
            return doc.GetPages().Select(Lines).ToList();
        } catch (PdfDocumentEncryptedException) {
            throw new Locked();
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Unlike PageCount and Pages, every failure here yields null, including an encrypted document,
    /// which never becomes Locked.
    /// </summary>
    public static string PlainText(byte[] data) {
        try {
            using var doc = PdfDocument.Open(data);
            return string.Join("\n\n",
                doc.GetPages()
                   .Select(p => Layout.Markdown(Lines(p)).Trim())
                   .Where(t => t.Length > 0));
        } catch {
            return null;
        }
    }

    public sealed class Locked : Exception {
        public Locked() : base("This PDF is password-protected") {
        }
    }

    public static List<Layout.Line> Lines(Page page) {
        // Rects come out as fractions of the crop box, measured from its bottom-left corner.
        var box = page.CropBox.Bounds;
        // A zero or negative crop box would make every rect below divide by zero, so such a page
        // yields no lines.
        if (box.Width <= 0.0 || box.Height <= 0.0) return [];

        var words = page.GetWords()
                        .Where(x => x.Text.Trim().Length > 0 && x.BoundingBox.Height > 0.0)
                        .ToList();

        // Reading order: top to bottom, without fragmenting a superscript line above a baseline line.
        var byRow = new List<List<Word>>();

        // PDF y grows upward, so descending vertical centre gives top-to-bottom order.
        foreach (var word in words.OrderByDescending(x => (x.BoundingBox.Top + x.BoundingBox.Bottom) / 2.0)) {
            var placed = false;

            foreach (var row in byRow.TakeLast(3)) { // superscripts and margin marks pair with one of the last rows
                var top = row.Max(x => x.BoundingBox.Top);
                var bottom = row.Min(x => x.BoundingBox.Bottom);

                // Words share a row when their vertical overlap exceeds half the shorter height.
                // Row 700–712 and word 708–716 overlap by 4, exactly half of 8, which is not more,
                // so the word starts a new row.
                if (Math.Min(top, word.BoundingBox.Top) - Math.Max(bottom, word.BoundingBox.Bottom)
                    > Math.Min(top - bottom, word.BoundingBox.Height) * 0.5) {
                    row.Add(word);
                    placed = true;
                    break;
                }
            }

            if (!placed)
                byRow.Add([word]);
        }

        var lines = new List<Layout.Line>();

        foreach (var row in byRow) {
            var rowWords = row.OrderBy(x => x.BoundingBox.Left).ToList();
            var height = rowWords.Average(x => x.BoundingBox.Height);
            var piece = new List<Word>();

            // Coordinates become fractions of the crop box: left 72 on a box from 0 to 612 wide
            // gives 72 / 612 ≈ 0.118.
            void Flush() {
                if (piece.Count == 0) return;
                var left = piece.Min(x => x.BoundingBox.Left);
                var right = piece.Max(x => x.BoundingBox.Right);
                var bottom = piece.Min(x => x.BoundingBox.Bottom);
                var top = piece.Max(x => x.BoundingBox.Top);

                lines.Add(new Layout.Line(
                    string.Join(" ", piece.Select(x => x.Text)),
                    new Layout.Rect(
                        (left - box.Left) / box.Width,
                        (bottom - box.Bottom) / box.Height,
                        (right - left) / box.Width,
                        (top - bottom) / box.Height)));

                // Flush is a local function that captures piece itself, so the new list is seen by
                // the following words.
                piece = [];
            }

            foreach (var word in rowWords) {
                // A gap wider than 1.5 average word heights or 2% of page width splits the row
                // into separate lines. With height 10 on a 612-wide page that is max(15, 12.24) =
                // 15 units.
                if (piece.Count > 0
                    && word.BoundingBox.Left - piece[piece.Count - 1].BoundingBox.Right
                       > Math.Max(height * 1.5, box.Width * 0.02))
                    Flush();

                piece.Add(word);
            }

            Flush();
        }

        return lines;
    }
}

}
