/*
 * Supplies the Windows-side services the core calls through `IDocumentPlatform`, plus a few WPF
 * helpers. `WinDocuments` turns image bytes into recognized text lines, rasterizes one PDF page
 * and re-encodes images as JPEG. The three platform methods block on WinRT or WIC calls and turn
 * any exception into an empty or null result, logging only the exception's type name. The OCR
 * engine is the one shared piece of state, created lazily under a lock. `RichText` converts an RTF
 * file to Markdown on a dedicated STA thread, `Alert` builds and runs a modal button dialog, and
 * `Glyph` builds icon-font content.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media.Imaging;

namespace Belritra;

// Windows implementation of the document platform: text recognition, PDF page rendering and JPEG
// encoding, consumed by the core through `IDocumentPlatform`.
sealed class WinDocuments : IDocumentPlatform
{
    // Built once and reused.
    static readonly object Gate = new();
    /// <summary>
    /// Stays null until `Engine` first runs; if no recognizer could be created it stays null, so
    /// `??=` tries creating one again on every call.
    /// </summary>
    static Windows.Media.Ocr.OcrEngine? engine;

    // The user's profile languages first, then any recognizer language the machine has.
    static Windows.Media.Ocr.OcrEngine Engine() { lock (Gate) return engine ??=
        Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages()
        ?? Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages
            .Select(Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage).FirstOrDefault(e => e != null); }

    /// <summary>
    /// Each result line's box is normalised to 0..1 with its origin at the bottom-left. For a
    /// 1000×2000 bitmap whose words span x 100..400 and y 200..260, the rectangle is (0.1, 1 − 0.13
    /// = 0.87, 0.3, 0.03).
    /// </summary>
    public List<Belritra.Layout.Line> Ocr(byte[] image)
    {
        try
        {
            var eng = Engine();
            // No recognizer on this machine gives the same empty list a failure does.
            if (eng == null) return [];
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            // Each WinRT async call is waited on synchronously, so the caller's thread blocks for
            // the whole recognition.
            stream.WriteAsync(image.AsBuffer()).AsTask().GetAwaiter().GetResult();
            // Writing leaves the position at the end; without rewinding, the decoder would start
            // reading there.
            stream.Seek(0);
            var decoder = Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream).AsTask().GetAwaiter().GetResult();
            var width = decoder.PixelWidth; var height = decoder.PixelHeight;
            // The recognizer has a largest side it accepts; bigger images are scaled down to it.
            var side = Windows.Media.Ocr.OcrEngine.MaxImageDimension;
            var transform = new Windows.Graphics.Imaging.BitmapTransform();
            if (Math.Max(width, height) > side)
            {
                // An image twice the permitted side on its long edge gets factor 0.5; both sides
                // keep their ratio, and the casts below truncate.
                var factor = (double)side / Math.Max(width, height);
                transform.ScaledWidth = (uint)(width * factor);
                transform.ScaledHeight = (uint)(height * factor);
                width = transform.ScaledWidth;
                height = transform.ScaledHeight;
            }
            using var software = decoder.GetSoftwareBitmapAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, transform, Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation, Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage).AsTask().GetAwaiter().GetResult();
            // Boxes are normalised by the bitmap as recognised, which a photo turned by 90 degrees
            // has with width and height swapped.
            width = (uint)software.PixelWidth; height = (uint)software.PixelHeight;
            var result = eng.RecognizeAsync(software).AsTask().GetAwaiter().GetResult();

            var lines = new List<Belritra.Layout.Line>();
            foreach (var line in result.Lines)
            {
                // Lines without words are skipped because `Min` and `Max` throw on an empty
                // sequence.
                if (line.Words.Count == 0) continue;
                var minX = line.Words.Min(w => w.BoundingRect.X);
                var minY = line.Words.Min(w => w.BoundingRect.Y);
                var maxX = line.Words.Max(w => w.BoundingRect.X + w.BoundingRect.Width);
                var maxY = line.Words.Max(w => w.BoundingRect.Y + w.BoundingRect.Height);
                // Y is flipped: `1 - maxY / height` measures the box's bottom edge up from the
                // image's bottom.
                lines.Add(new(line.Text, new Belritra.Layout.Rect(minX / width, 1 - maxY / height, (maxX - minX) / width, (maxY - minY) / height)));
            }
            return lines;
        }
        catch (Exception error) { ErrorLog.Record("ocr: " + error.GetType().Name); return []; }
    }

    /// <summary>
    /// Renders the page so its longer edge is `longSide` pixels and returns the encoded bytes; an
    /// out-of-range index or any failure gives null.
    /// </summary>
    public byte[]? RenderPdfPage(string path, int index, int longSide)
    {
        try
        {
            // The path is made absolute before it is handed to `StorageFile`, which works with
            // full paths.
            var file = Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(path)).AsTask().GetAwaiter().GetResult();
            var pdf = Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file).AsTask().GetAwaiter().GetResult();
            if (index < 0 || index >= (int)pdf.PageCount) return null;
            using var page = pdf.GetPage((uint)index);
            var size = page.Size;
            // `longSide` is an int, but dividing by a double keeps the result fractional. A
            // 612×792 page with `longSide` 1584 gets scale 2 and renders at 1224×1584.
            double scale = longSide / Math.Max(size.Width, size.Height);
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            var options = new Windows.Data.Pdf.PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Max(1, Math.Round(size.Width * scale)),
                DestinationHeight = (uint)Math.Max(1, Math.Round(size.Height * scale)),
                BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
            };
            page.RenderToStreamAsync(stream, options).AsTask().GetAwaiter().GetResult();
            // The stream's size after rendering sizes the buffer; the seek back to 0 makes the
            // read start at the first byte.
            var bytes = new byte[stream.Size];
            stream.Seek(0);
            stream.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, Windows.Storage.Streams.InputStreamOptions.None).AsTask().GetAwaiter().GetResult();
            return bytes;
        }
        catch (Exception error) { ErrorLog.Record("pdf render: " + error.GetType().Name); return null; }
    }

    /// <summary>
    /// Decodes the first frame, shrinks it to `longSide` if larger, flattens any transparency onto
    /// white and encodes at `quality`. Any failure, including a quality the encoder rejects,
    /// returns null.
    /// </summary>
    public byte[]? Jpeg(byte[] image, int longSide, int quality)
    {
        try
        {
            var source = DecodeFirstFrame(image);
            if (source == null) return null;

            // Downscaled to the requested long side; never enlarged.
            BitmapSource bitmap = source;
            // A 4000×3000 image with `longSide` 2000 gets scale 0.5 and becomes 2000×1500; with a
            // scale of 1 or more the image is left at its size.
            double scale = longSide / (double)Math.Max(bitmap.PixelWidth, bitmap.PixelHeight);
            if (scale < 1) bitmap = new TransformedBitmap(bitmap, new System.Windows.Media.ScaleTransform(scale, scale));

            // JPEG has no alpha channel; flattened against white rather than left to the
            // encoder, which fills transparent pixels with black.
            var converted = new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            // Bgra32 is four bytes per pixel with no row padding, so the stride is width × 4.
            int width = converted.PixelWidth, height = converted.PixelHeight, stride = width * 4;
            var pixels = new byte[stride * height];
            converted.CopyPixels(pixels, stride, 0);
            for (int i = 0; i < pixels.Length; i += 4)
            {
                byte alpha = pixels[i + 3];
                if (alpha == 255) continue;
                // Straight-alpha compositing over white: alpha 0 gives 255, and channel 200 at
                // alpha 128 gives (25600 + 32385) / 255 = 227. The largest intermediate, 255 ×
                // 255, fits easily in an int.
                for (int channel = 0; channel < 3; channel++) pixels[i + channel] = (byte)((pixels[i + channel] * alpha + 255 * (255 - alpha)) / 255);
                pixels[i + 3] = 255;
            }
            // The rebuilt bitmap is stamped at 96 dpi like the decoded source, so its pixel size
            // stays as computed.
            var flat = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, stride);

            // Frames are encoded from the flattened copy, so the encoder never sees an alpha below
            // 255.
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(flat));
            using var output = new MemoryStream();
            encoder.Save(output);
            return output.ToArray();
        }
        catch (Exception error) { ErrorLog.Record("jpeg: " + error.GetType().Name); return null; }
    }

    // WIC identifies the bytes and decodes the first frame. A frame stored at another resolution
    // is re-stamped at 96 dpi, so its pixel size is what the later scaling works with.
    static BitmapSource? DecodeFirstFrame(byte[] image)
    {
        // `OnLoad` reads every pixel during creation, so the stream is not needed after this call.
        // `PreservePixelFormat` keeps the stored format instead of letting WIC convert it. A file
        // with no frames yields null.
        var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(new MemoryStream(image), System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames.FirstOrDefault();
        if (frame == null) return null;
        // Within half a dpi of 96 on both axes, the frame is used as decoded.
        if (Math.Abs(frame.DpiX - 96) < 0.5 && Math.Abs(frame.DpiY - 96) < 0.5) return frame;
        // Bits per row round up to whole bytes: a 1-bit image 10 pixels wide needs (10 + 7) / 8 =
        // 2 bytes per row. The palette is carried over so indexed formats still decode.
        int stride = (frame.PixelWidth * frame.Format.BitsPerPixel + 7) / 8;
        var pixels = new byte[stride * frame.PixelHeight];
        frame.CopyPixels(pixels, stride, 0);
        return BitmapSource.Create(frame.PixelWidth, frame.PixelHeight, 96, 96, frame.Format, frame.Palette, pixels, stride);
    }
}

static class RichText
{
    // Rich text to Markdown through WPF's own RTF reader. An STA thread is the component's own
    // requirement; a timed-out read yields null rather than a half-built document, the same
    // outcome a damaged file produces.
    public static string? Markdown(string path)
    {
        // Assigned only after `Read` returns in full, so a caller never sees partial output. After
        // a timeout the thread keeps running, but its eventual value is never returned.
        string? result = null;
        var thread = new Thread(() => { try { result = Read(path); } catch (Exception error) { ErrorLog.Record("rtf: " + error.GetType().Name); } });
        thread.SetApartmentState(ApartmentState.STA);
        // In the background, so a read that never ends doesn't keep the app from exiting.
        thread.IsBackground = true;
        thread.Start();
        // A timed-out `Join` just returns false, which is ignored; whatever `result` holds at that
        // moment is returned.
        thread.Join(TimeSpan.FromSeconds(30));
        return result;
    }

    // Headings by type size rather than by named style: a size the author chose is what this
    // file format actually stores.
    static string Read(string path)
    {
        var document = new System.Windows.Documents.FlowDocument();
        var range = new System.Windows.Documents.TextRange(document.ContentStart, document.ContentEnd);
        // Any parse failure throws out of `Read` and is logged by the thread's catch, leaving
        // `result` null.
        using (var stream = File.OpenRead(path)) range.Load(stream, System.Windows.DataFormats.Rtf);

        // The page's own size weighted by how much text made it: short decoration cannot
        // outvote the body.
        var sizes = new Dictionary<double, int>();
        // Tallies characters per font size across paragraphs, nested lists and sections; tables
        // are not counted. Only runs sitting directly in a paragraph's inline collection count.
        void Count(System.Windows.Documents.Block block)
        {
            switch (block)
            {
                case System.Windows.Documents.Paragraph paragraph:
                    foreach (var run in paragraph.Inlines.OfType<System.Windows.Documents.Run>())
                        sizes[run.FontSize] = (sizes.TryGetValue(run.FontSize, out var n) ? n : 0) + run.Text.Length;
                    break;
                case System.Windows.Documents.List list:
                    foreach (var item in list.ListItems) foreach (var child in item.Blocks) Count(child);
                    break;
                case System.Windows.Documents.Section section:
                    foreach (var child in section.Blocks) Count(child);
                    break;
            }
        }
        foreach (var block in document.Blocks) Count(block);
        // The size carrying the most characters becomes the body size, with 12 when no run
        // counted. For example, 900 characters at 11 and 40 at 18 give a body of 11.
        var body = sizes.Count == 0 ? 12 : sizes.OrderByDescending(p => p.Value).First().Key;

        var lines = new List<string>();
        // `depth` is 0 outside lists and grows by one per nested list. A depth-2 paragraph becomes
        // two spaces, then "- " and its text, and list paragraphs never become headings.
        void Walk(System.Windows.Documents.Block block, int depth)
        {
            switch (block)
            {
                case System.Windows.Documents.Paragraph paragraph:
                    // Line separators become real newlines, so a paragraph containing one fails
                    // the one-line test below.
                    var text = new System.Windows.Documents.TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text.Replace("\u2028", "\n").Trim();
                    if (text.Length == 0) break;
                    if (depth > 0) { lines.Add(new string(' ', (depth - 1) * 2) + "- " + text); break; }
                    // One paragraph, one verdict: a short line sized above the page is a heading,
                    // and a bold one at body size or above reads as one too. Size is what the
                    // author chose in this format; weight needs a confirming signal.
                    {
                        var runs = paragraph.Inlines.OfType<System.Windows.Documents.Run>().Where(r => r.Text.Trim().Length > 0).ToList();
                        // Largest size among runs with visible text; with no direct runs it is 0,
                        // so the paragraph cannot pass a size test.
                        var sized = runs.Count == 0 ? 0 : runs.Max(r => r.FontSize);
                        // Bold only when every visible run is bold itself or inherits a bold
                        // paragraph weight unchanged.
                        bool bold = runs.Count > 0 && runs.All(r => r.FontWeight >= System.Windows.FontWeights.Bold || (paragraph.FontWeight >= System.Windows.FontWeights.Bold && r.FontWeight == paragraph.FontWeight));
                        bool oneLine = text.Length <= 120 && !text.Contains('\n');
                        // With body 12: at least 17.4 gives "#", at least 14.4 gives "##", and
                        // bold text of at least 12 with no more than 80 characters and no final
                        // period gives "###".
                        if (oneLine && sized >= body * 1.45) { lines.Add("# " + text); break; }
                        if (oneLine && sized >= body * 1.2) { lines.Add("## " + text); break; }
                        if (oneLine && bold && sized >= body && text.Length <= 80 && !text.EndsWith('.')) { lines.Add("### " + text); break; }
                        lines.Add(text);
                        break;
                    }
                case System.Windows.Documents.List list:
                    foreach (var item in list.ListItems) foreach (var child in item.Blocks) Walk(child, depth + 1);
                    break;
                case System.Windows.Documents.Table table:
                    // Rows from every row group are flattened in order. Each cell becomes its
                    // blocks' trimmed texts joined by spaces, with empty blocks dropped.
                    var markdown = Office.PipeTable(table.RowGroups.SelectMany(g => g.Rows).Select(row =>
                        row.Cells.Select(cell => string.Join(" ", cell.Blocks.Select(b => new System.Windows.Documents.TextRange(b.ContentStart, b.ContentEnd).Text.Trim()).Where(x => x.Length > 0))).ToList()).ToList());
                    if (markdown.Length > 0) lines.Add(markdown);
                    break;
                case System.Windows.Documents.Section section:
                    foreach (var child in section.Blocks) Walk(child, depth);
                    break;
            }
        }
        foreach (var block in document.Blocks) Walk(block, 0);
        // Blocks are separated by blank lines and end with one newline; a document with no text
        // yields just "\n".
        return string.Join("\n\n", lines) + "\n";
    }
}

/// <summary>
/// Dialog configured through its fields and `Button` calls; `Run` shows it modally and returns the
/// clicked button's index, or -1 when it is closed any other way.
/// </summary>
sealed class Alert
{
    public string Message = "", Info = "";
    public System.Windows.UIElement? Accessory;
    public string? SuppressionTitle;
    public bool Suppressed { get; private set; }
    public bool Warning;
    public System.Windows.Window? Owner;

    /// <summary>
    /// Insertion order is the index `Run` returns; the first button is the default, and with two or
    /// more buttons the last one is Cancel, so Escape maps to it.
    /// </summary>
    readonly List<(string title, bool destructive)> buttons = [];
    /// <summary>
    /// Indices with no matching button have no effect.
    /// </summary>
    readonly HashSet<int> disabled = [];

    public Alert(string message = "", string info = "") { Message = message; Info = info; }

    /// <summary>
    /// Returns the same instance so buttons can be chained onto the constructor.
    /// </summary>
    public Alert Button(string title, bool destructive = false) { buttons.Add((title, destructive)); return this; }
    public void Disable(int index) => disabled.Add(index);

    public int Run()
    {
        // The fallback is added to the list itself, so it is still there if `Run` is called again.
        if (buttons.Count == 0) buttons.Add(("OK", false));

        int result = -1;
        var window = new System.Windows.Window { Title = "Belritra", SizeToContent = System.Windows.SizeToContent.WidthAndHeight, ResizeMode = System.Windows.ResizeMode.NoResize,
            WindowStartupLocation = Owner != null ? System.Windows.WindowStartupLocation.CenterOwner : System.Windows.WindowStartupLocation.CenterScreen, Topmost = true, ShowInTaskbar = false,
            MaxWidth = 560,
            Owner = Owner };
        var content = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(22, 18, 22, 16), MaxWidth = 500 };

        content.Children.Add(new System.Windows.Controls.TextBlock { Text = Message, FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap,
            Foreground = Warning ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB0, 0x40, 0x10)) : System.Windows.SystemColors.ControlTextBrush });

        if (Info.Length > 0)
            content.Children.Add(new System.Windows.Controls.TextBox { Text = Info, TextWrapping = System.Windows.TextWrapping.Wrap, IsReadOnly = true, BorderThickness = new System.Windows.Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent, Margin = new System.Windows.Thickness(0, 8, 0, 0), FontSize = 13, MaxHeight = 360,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });

        if (Accessory != null)
        {
            // Any margin the caller set on the accessory is replaced so the dialog's spacing stays
            // uniform.
            if (Accessory is System.Windows.FrameworkElement fe) fe.Margin = new System.Windows.Thickness(0, 12, 0, 0);
            content.Children.Add(Accessory);
        }

        System.Windows.Controls.CheckBox? suppression = null;
        if (SuppressionTitle != null)
        {
            suppression = new System.Windows.Controls.CheckBox { Content = SuppressionTitle, Margin = new System.Windows.Thickness(0, 12, 0, 0) };
            content.Children.Add(suppression);
        }

        var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 18, 0, 0) };
        for (int index = 0; index < buttons.Count; index++)
        {
            // A `for` variable is shared across iterations; without this copy, every handler would
            // report the final index.
            int captured = index;
            var button = new System.Windows.Controls.Button { Content = buttons[index].title, MinWidth = 88, Padding = new System.Windows.Thickness(12, 4, 12, 4), Margin = new System.Windows.Thickness(8, 0, 0, 0),
                IsDefault = index == 0,
                IsCancel = buttons.Count > 1 && index == buttons.Count - 1,
                IsEnabled = !disabled.Contains(index) };
            if (buttons[index].destructive) button.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC4, 0x2B, 0x1C));
            button.Click += (_, _) => { result = captured; window.Close(); };
            row.Children.Add(button);
        }
        content.Children.Add(row);
        window.Content = content;
        window.Loaded += (_, _) =>
        {
            HiddenFromCapture.Hide(window);
            // First button is already the default; when the accessory is a control, it takes
            // the keyboard focus instead.
            if (Accessory is System.Windows.Controls.Control control) { control.Focus(); System.Windows.Input.Keyboard.Focus(control); if (control is System.Windows.Controls.TextBox tb) tb.SelectAll(); }
        };

        // `ShowDialog` blocks until a button or the window's own close ends it, and only then is
        // the checkbox read.
        window.ShowDialog();
        // False when no suppression checkbox was shown.
        Suppressed = suppression?.IsChecked == true;
        return result;
    }

    // A single action with nothing to decide.
    public static void Show(string message, string info = "", System.Windows.Window? owner = null) => new Alert(message, info) { Owner = owner }.Run();
}

// Symbols from the system icon font, alone or beside a text label.
static class Glyph
{
    public const string Refresh = "\uE72C";
    public const string Delete = "\uE74D";
    public const string Edit = "\uE70F";
    public const string Settings = "\uE713";

    /// <summary>
    /// Returns the glyph alone, or a horizontal panel with the glyph, a 6-pixel gap and the label.
    /// </summary>
    public static object Content(string glyph, string? text = null, double size = 14)
    {
        var icon = new System.Windows.Controls.TextBlock { Text = glyph, FontFamily = Font, FontSize = size, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        if (text == null) return icon;
        var panel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        icon.Margin = new System.Windows.Thickness(0, 0, 6, 0);
        panel.Children.Add(icon);
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = text, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// The family string lists a fallback, used when the first family is not installed. As a static
    /// field, it is initialised before `Content` can first run, even though it is declared later.
    /// </summary>
    public static readonly System.Windows.Media.FontFamily Font = new("Segoe Fluent Icons, Segoe MDL2 Assets");
}
