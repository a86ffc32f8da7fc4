/*
 * Turns a raw email message into Markdown text. The bytes are read as Latin-1 so that each char
 * holds one byte. Part then splits the headers from the body, unfolds folded headers and splits
 * multipart bodies on their boundary. Read and Body walk that tree: Read writes headings and
 * envelope lines, and Body picks what to show and hands named non-text parts to Attachment. Output
 * sections and the names of attachments that give no text go into two lists passed down the
 * recursion, and Markdown joins them at the end.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Belritra;

public static class Mail
{
    /// <summary>
    /// Attachment does not pass names with an extension in this set to Documents.Markdown, so such
    /// files give no text and are listed as not read.
    /// </summary>
    public static readonly HashSet<string> Types = ["eml"];

    // Static Regex lets .NET cache/compile the pattern instead of re-parsing it on every call.
    private static readonly Regex TrailingSpace = new(@"\s+$", RegexOptions.Compiled);
    /// <summary>
    /// Three or more newlines mean two or more blank lines; replacing them with two newlines leaves
    /// one blank line.
    /// </summary>
    private static readonly Regex ManyNewlines = new(@"\n{3,}", RegexOptions.Compiled);
    // Validating UTF-8 decoder (`new UTF8Encoding(false, true)`): Utf8() below relies on GetString throwing to tell
    // valid UTF-8 from a single-byte legacy encoding. The default decoder is permissive, not strict, so
    // foreign-encoded headers wouldn't round-trip cleanly otherwise.
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    // The subject becomes the heading, followed by the envelope lines, the body and any readable attachments.
    public static string Markdown(byte[] data)
    {
        // Latin-1 maps each byte to one char and back, so raw bytes survive until Utf8, Data or a
        // charset decoder reads them again. CRLF becomes LF so the parser only has to look for \n.
        var top = new Part(Encoding.Latin1.GetString(data).Replace("\r\n", "\n"));
        // If none of these headers is found, the input is not treated as a message.
        if (top.Header("from") == null && top.Header("subject") == null && top.Header("content-type") == null)
            throw new Office.Failure("Not an email — save the message as .eml");
        var message = new List<string>();
        var skipped = new List<string>();
        Read(top, message, skipped, top: true);
        if (skipped.Count > 0)
            message.Add("Attachments not read: " + string.Join(", ", skipped));
        // Sections are separated by one blank line, and the result ends with a newline.
        return string.Join("\n\n", message) + "\n";
    }

    /// <summary>
    /// The top message gets a level-one heading. An embedded message/rfc822 part is parsed again
    /// from its decoded text and gets a rule and a level-two Forwarded heading before its body.
    /// </summary>
    private static void Read(Part part, List<string> outList, List<string> skipped, bool top = false)
    {
        if (top || part.Type == "message/rfc822")
        {
            var message = top ? part : new Part(part.Text);
            // Header returns null for an empty value as well as a missing one, so both give "(no
            // subject)".
            var subject = message.Header("subject") ?? "";
            if (!top)
            {
                outList.Add("---");
            }
            outList.Add((top ? "# " : "## Forwarded: ") + (subject.Length == 0 ? "(no subject)" : subject));
            // Names are looked up in lower case because Part stores them that way. A missing or
            // empty header is left out, and no envelope block is written if all four are.
            var envelope = new[] { "From", "To", "Cc", "Date" }
                .Select(n => message.Header(n.ToLowerInvariant()) is { } v ? $"{n}: {v}" : null)
                .Where(l => l != null)
                .ToList();
            if (envelope.Count > 0)
            {
                outList.Add(string.Join("\n", envelope));
            }
            Body(message, outList, skipped);
        }
        else
        {
            Body(part, outList, skipped);
        }
    }

    /// <summary>
    /// Adds a part's readable content according to its content type, recursing into multiparts and
    /// forwarded messages. An unnamed part of any other type adds nothing and is not listed as
    /// skipped.
    /// </summary>
    private static void Body(Part part, List<string> outList, List<string> skipped)
    {
        var type = part.Type;
        // Only one alternative is shown, chosen in this order: plain text, then HTML, then a
        // nested multipart. If none exists, the part adds nothing.
        if (type == "multipart/alternative")
        {
            var parts = part.Parts;
            // A text/plain part that carries a filename is an attached file, not the message body, so it is not
            // taken as the plain alternative.
            var p = parts.FirstOrDefault(p => p.Type == "text/plain" && p.Filename == null)
                ?? parts.FirstOrDefault(p => p.Type == "text/html")
                ?? parts.FirstOrDefault(p => p.Type.StartsWith("multipart/"));
            if (p != null)
            {
                Body(p, outList, skipped);
            }
            return;
        }
        // Other multiparts, such as mixed or related, emit every subpart in order.
        if (type.StartsWith("multipart/"))
        {
            foreach (var p in part.Parts)
            {
                Body(p, outList, skipped);
            }
            return;
        }
        if (type == "message/rfc822")
        {
            Read(part, outList, skipped);
            return;
        }
        // A named part is treated as a file when it is marked as an attachment or is not a text/
        // type. A named inline text part falls through to the branches below.
        if (part.Filename is { } name && (part.IsAttachment || !type.StartsWith("text/")))
        {
            Attachment(part, name, outList, skipped);
            return;
        }
        // Text is added only when it is non-empty after trimming. A part without Content-Type has
        // an empty Type and is read as plain text.
        if (type == "text/html")
        {
            var html = Markup.MarkdownHtml(part.Text).Trim();
            if (html.Length > 0)
            {
                outList.Add(html);
            }
        }
        else if (type == "text/plain" || type.Length == 0)
        {
            // Trailing whitespace is stripped from each line and runs of blank lines collapse to one.
            var text = ManyNewlines.Replace(string.Join("\n", part.Text.Split('\n').Select(l => TrailingSpace.Replace(l, ""))), "\n\n").Trim();
            // For example, "hi  \n\n\n\nbye\n" becomes "hi\n\nbye".
            if (text.Length > 0)
            {
                outList.Add(text);
            }
        }
    }

    /// <summary>
    /// Adds an Attachment section, or puts the name in skipped when the file is too large, of an
    /// unhandled type, fails to convert or gives only whitespace.
    /// </summary>
    private static void Attachment(Part part, string name, List<string> outList, List<string> skipped)
    {
        var data = part.Data;
        var ext = Documents.Ext(name);
        // The limit applies to the decoded bytes, after base64 or quoted-printable has been
        // undone.
        if (data.Length > MaxAttachmentBytes)
        {
            skipped.Add(name);
            return;
        }
        string? text = null;
        if (ext == "pdf")
        {
            text = PdfText.PlainText(data);
        }
        else if (ext == "txt" || ext == "md" || ext == "csv" || ext == "tsv")
        {
            text = Documents.Decode(data, part.Charset);
        }
        else if (!Types.Contains(ext) && Documents.CanRead(name))
        {
            // Other readable formats go through a file in a fresh folder named with a new GUID, so
            // attachments with the same name do not collide.
            var dir = Path.Combine(Paths.Temp, "mail-" + Guid.NewGuid());
            try
            {
                Directory.CreateDirectory(dir);
                // Only the last path segment is kept, splitting on both slash kinds, so
                // "a/b\c.docx" is written as "c.docx".
                var file = Path.Combine(dir, Path.GetFileName(name.Replace('/', '\\').Split('\\').Last()));
                File.WriteAllBytes(file, data);
                // A failed write or conversion leaves text null, so the name ends up in skipped.
                // The finally block removes the folder either way.
                try
                {
                    text = Documents.Markdown(file);
                }
                catch
                {
                }
            }
            catch
            {
            }
            finally
            {
                try
                {
                    Directory.Delete(dir, true);
                }
                catch
                {
                }
            }
        }
        var chosen = text?.Trim() ?? "";
        if (chosen.Length == 0)
        {
            skipped.Add(name);
            return;
        }
        outList.Add($"## Attachment: {name}\n\n{chosen}");
    }

    // Base64 on garbage input can throw (illegal length/alphabet), so the input is cleaned and failures yield no bytes.
    private static byte[] Base64(string s)
    {
        // Chars outside the alphabet, such as line breaks, are dropped, and the trailing padding
        // is rebuilt. A length of 1 mod 4 cannot encode a byte, so that last char is cut; 6 chars
        // then get two '=', and 9 chars become 8 with none.
        var cleaned = new string(s.Where(c => (c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c == '+' || c == '/' || c == '=').ToArray());
        cleaned = cleaned.TrimEnd('=');
        if (cleaned.Length % 4 == 1)
        {
            cleaned = cleaned[..^1];
        }
        cleaned = cleaned.PadRight(cleaned.Length + (4 - cleaned.Length % 4) % 4, '=');
        try
        {
            return Convert.FromBase64String(cleaned);
        }
        catch
        {
            return [];
        }
    }

    // Header values aren't labelled with their charset, so UTF-8 decode can throw on non-UTF-8 bytes.
    // Fall back to the raw string rather than losing the header.
    private static string Utf8(string s)
    {
        // A char above 255 cannot come from the Latin-1 byte mapping, so the string already holds
        // decoded text.
        if (s.Any(c => c > 255))
        {
            return s;
        }
        try
        {
            // Turning the chars back into their original bytes lets UTF-8 header bytes be read
            // correctly. Invalid sequences make StrictUtf8 throw, and the Latin-1 reading is kept.
            return StrictUtf8.GetString(Encoding.Latin1.GetBytes(s));
        }
        catch
        {
            return s;
        }
    }

    /// <summary>
    /// Matches an RFC 2047 encoded word, capturing the charset, the B or Q letter and the encoded
    /// text.
    /// </summary>
    private static readonly Regex Word = new(@"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", RegexOptions.Compiled);
    /// <summary>
    /// Whitespace between adjacent encoded words is not part of the text, so it is removed and
    /// split words join without a gap.
    /// </summary>
    private static readonly Regex BetweenWords = new(@"\?=\s+=\?", RegexOptions.Compiled);

    /// <summary>
    /// Replaces each encoded word with its text decoded in its own charset. A string without "=?"
    /// is returned unchanged.
    /// </summary>
    private static string DecodeWords(string s)
    {
        if (!s.Contains("=?"))
        {
            return s;
        }
        var stitched = BetweenWords.Replace(s, "?==?");
        return Word.Replace(stitched, m =>
        {
            var cs = m.Groups[1].Value;
            // In Q text, '_' becomes a space before the escapes are decoded, so "a_b=41" gives the
            // bytes of "a bA".
            var data = m.Groups[2].Value.ToUpperInvariant() == "B"
                ? Base64(m.Groups[3].Value)
                : QuotedPrintable(m.Groups[3].Value.Replace("_", " "));
            return Documents.Decode(data, cs);
        });
    }

    /// <summary>
    /// Soft breaks "=\n" are removed first. Each '=' followed by two hex digits becomes that byte,
    /// and anything else, including an '=' without valid hex, is copied as it is.
    /// </summary>
    private static byte[] QuotedPrintable(string s)
    {
        var result = new List<byte>();
        var bytes = Encoding.Latin1.GetBytes(s.Replace("=\n", ""));
        for (var i = 0; i < bytes.Length;)
        {
            // 61 is '='. The test i + 2 < length makes sure both hex digits exist, so an '=' in
            // the last two positions is kept literally.
            if (bytes[i] == 61 && i + 2 < bytes.Length
                && byte.TryParse(Encoding.ASCII.GetString(bytes, i + 1, 2), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
            {
                result.Add(v);
                i += 3;
            }
            else
            {
                result.Add(bytes[i]);
                i++;
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Holds one MIME entity parsed from LF-only text. Headers are kept in order, duplicates
    /// included, and each property parses its header again on every access.
    /// </summary>
    private sealed class Part
    {
        private readonly List<(string Name, string Value)> headers = [];
        private readonly string rawBody;

        public Part(string raw)
        {
            // The headers end at the first blank line. If there is none, the whole text is headers
            // and the body is empty.
            var split = raw.IndexOf("\n\n", StringComparison.Ordinal);
            var head = split >= 0 ? raw[..split] : raw;
            rawBody = split >= 0 ? raw[(split + 2)..] : "";
            foreach (var rawLine in head.Split('\n'))
            {
                // A line starting with a space or tab continues the previous header and is joined
                // to it with one space.
                if (rawLine.Length > 0 && (rawLine[0] == ' ' || rawLine[0] == '\t') && headers.Count > 0)
                {
                    var last = headers[^1];
                    headers[^1] = (last.Name, last.Value + " " + rawLine.Trim([' ', '\t']));
                    continue;
                }
                var colon = rawLine.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }
                // Names are stored in lower case, so lookups must use lower-case names.
                headers.Add((rawLine[..colon].ToLowerInvariant().Trim([' ', '\t']), rawLine[(colon + 1)..].Trim([' ', '\t'])));
            }
        }

        public string? Header(string name)
        {
            // A missing name makes FirstOrDefault return the default tuple, whose Name is null.
            // Otherwise the first header with that name is decoded, and an empty result is also
            // returned as null.
            var v = headers.FirstOrDefault(x => x.Name == name).Name == null ? null : DecodeWords(Utf8(headers.First(x => x.Name == name).Value));
            return v is { Length: > 0 } ? v : null;
        }

        /// <summary>
        /// A missing header gives an empty main value and no parameters.
        /// </summary>
        private (string Main, Dictionary<string, string> Params) Parameters(string name)
        {
            var v = headers.FirstOrDefault(x => x.Name == name).Value ?? "";
            var parts = v.Split(';');
            var dict = new Dictionary<string, string>();
            foreach (var kv in parts.Skip(1))
            {
                var eq = kv.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                var key = kv[..eq].Trim([' ', '\t']).ToLowerInvariant();
                var value = kv[(eq + 1)..].Trim([' ', '\t']).Trim('"');
                // A key ending in '*' is an RFC 2231 value: everything up to "''" is cut and the
                // rest is percent-decoded, so filename*=UTF-8''a%20b.txt gives "a b.txt". If
                // unescaping throws, the text is kept as it is.
                if (key.EndsWith('*'))
                {
                    key = key[..^1];
                    var lang = value.IndexOf("''", StringComparison.Ordinal);
                    if (lang >= 0)
                    {
                        value = value[(lang + 2)..];
                    }
                    try
                    {
                        value = Uri.UnescapeDataString(value);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    value = DecodeWords(Utf8(value));
                }
                // A later parameter with the same key replaces an earlier one.
                dict[key] = value;
            }
            return (parts[0].Trim([' ', '\t']).ToLowerInvariant(), dict);
        }

        public string Type => Parameters("content-type").Main;

        public string? Charset => Parameters("content-type").Params.TryGetValue("charset", out var v) ? v : null;

        public bool IsAttachment => Parameters("content-disposition").Main == "attachment";

        /// <summary>
        /// The disposition's filename takes precedence over the content-type name.
        /// </summary>
        public string? Filename => Parameters("content-disposition").Params.TryGetValue("filename", out var v) ? v
            : Parameters("content-type").Params.TryGetValue("name", out var w) ? w : null;

        public List<Part> Parts
        {
            get
            {
                if (!Parameters("content-type").Params.TryGetValue("boundary", out var boundary) || boundary.Length == 0)
                {
                    return [];
                }
                // A leading newline lets a delimiter on the body's first line match "\n--boundary"
                // like the others.
                var body = "\n" + rawBody;
                var result = new List<Part>();
                // Skip(1) drops the preamble. A section starting with "--" follows the closing
                // delimiter, so it and anything after it are ignored.
                foreach (var section in body.Split("\n--" + boundary).Skip(1))
                {
                    if (section.StartsWith("--"))
                    {
                        break;
                    }
                    // The rest of the delimiter line is dropped, and the part starts on the next
                    // line. A section with no newline is skipped.
                    var startOfPart = section.IndexOf('\n');
                    if (startOfPart >= 0)
                    {
                        result.Add(new Part(section[(startOfPart + 1)..]));
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Any other or missing transfer encoding takes the body as it is, and Latin-1 gives back
        /// the original bytes.
        /// </summary>
        public byte[] Data => Parameters("content-transfer-encoding").Main switch
        {
            "base64" => Base64(rawBody),
            "quoted-printable" => QuotedPrintable(rawBody),
            _ => Encoding.Latin1.GetBytes(rawBody)
        };

        public string Text => Documents.Decode(Data, Charset);
    }

    /// <summary>
    /// The limit is in decoded bytes.
    /// </summary>
    public const int MaxAttachmentBytes = 20_000_000;
}
