using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Docnet.Core;
using Docnet.Core.Exceptions;
using Docnet.Core.Models;

namespace Normemex.Core;

/// <summary>
/// Native text extraction by file type (PDF via Docnet/PDFium).
/// Returns null when the type is unsupported, the file is unreadable or the
/// text is empty. Output is trimmed and capped at <see cref="MaxChars"/>.
/// </summary>
public static class TextExtractor
{
    public const int MaxChars = 65536;

    /// <param name="ext">Lowercase extension without the dot</param>
    public static string? Extract(string path, string ext, int maxChars = MaxChars)
    {
        try
        {
            // Byte budgets exceed maxChars because one character can take up to 4 UTF-8 bytes and
            // markup is removed later. With the default 65536 chars, plain text, RTF and subtitles
            // read at most 262144 bytes and HTML at most 524288.
            string? text = ext switch
            {
                "pdf" => Pdf(path, maxChars),
                "docx" => OfficeXml(path, "word/document.xml", maxChars),
                "odt" => OfficeXml(path, "content.xml", maxChars),
                "rtf" => Rtf(ReadText(path, maxChars * 4)),
                "htm" or "html" => Html(ReadText(path, maxChars * 8)),
                "srt" or "vtt" => StripSubtitleTiming(ReadText(path, maxChars * 4)),
                // Legacy .doc and .rtfd bundles are not extracted natively
                "doc" or "rtfd" => null,
                _ => ReadText(path, maxChars * 4), // txt / json / md and other plain text
            };
            if (text is null)
                return null;
            text = text.Replace("\0", ""); // NUL bytes break SQLite inserts/FTS
            // Truncate before trimming so the result never exceeds maxChars. Text that is only
            // whitespace ends up null.
            if (text.Length > maxChars)
                text = text[..maxChars];
            text = text.Trim();
            return text.Length == 0 ? null : text;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidDataException or XmlException or DocnetException or ArgumentException)
        {
            // Corrupt docs, password-protected PDFs, pathological RTF
            return null;
        }
    }

    /// <summary>Read up to maxBytes and decode, honoring BOMs.</summary>
    public static string ReadText(string path, int maxBytes)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);
        // The buffer is the file length capped at maxBytes. An empty file gives a zero-length
        // buffer and decodes to an empty string.
        byte[] buf = new byte[(int)Math.Min(maxBytes, fs.Length)];
        int read = 0, n;
        // Read may return fewer bytes than asked, so loop until the buffer is full or the stream
        // ends early.
        while (read < buf.Length && (n = fs.Read(buf, read, buf.Length - read)) > 0)
            read += n;
        var span = buf.AsSpan(0, read);
        if (span.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
            return Encoding.UTF8.GetString(span[3..]);
        if (span.StartsWith(new byte[] { 0xFF, 0xFE }))
            return Encoding.Unicode.GetString(span[2..]); // UTF-16 LE
        if (span.StartsWith(new byte[] { 0xFE, 0xFF }))
            return Encoding.BigEndianUnicode.GetString(span[2..]); // UTF-16 BE
        try
        {
            // Truncation to maxBytes should not turn a valid UTF-8 file into Latin-1
            // mojibake: if only the final multibyte sequence is incomplete, decode the
            // valid prefix as UTF-8; real Latin-1 bytes still fail strict UTF-8.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
                                    throwOnInvalidBytes: true)
                .GetString(TrimPartialUtf8(span));
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps every byte to a character, so this fallback cannot throw.
            return Encoding.Latin1.GetString(span);
        }
    }

    private static ReadOnlySpan<byte> TrimPartialUtf8(ReadOnlySpan<byte> b)
    {
        // Step back over up to 4 trailing continuation bytes to the sequence's lead; if
        // the lead needs more continuations than are present, the tail was cut off by
        // the truncation and is dropped. Anything else is left to the strict decoder.
        int i = b.Length - 1;
        int continuations = 0;
        // Continuation bytes have the bit pattern 10xxxxxx.
        while (i >= 0 && continuations < 4 && (b[i] & 0xC0) == 0x80)
        {
            i--;
            continuations++;
        }
        // An empty span, or one made only of continuation bytes, is passed through unchanged.
        if (i < 0)
            return b;
        // A 110xxxxx lead needs 1 continuation, 1110xxxx needs 2 and 11110xxx needs 3. ASCII and
        // invalid leads need 0.
        int needed = (b[i] & 0xE0) == 0xC0 ? 1
                   : (b[i] & 0xF0) == 0xE0 ? 2
                   : (b[i] & 0xF8) == 0xF0 ? 3
                   : 0;
        // For example, a 1110xxxx lead followed by only one continuation drops both trailing
        // bytes.
        return needed <= continuations ? b : b[..i];
    }

    internal static readonly object PdfLock = new(); // PDFium is single-threaded

    private static string? Pdf(string path, int maxChars)
    {
        // Text extraction and page rendering share this lock, so all PDFium use is serialized.
        lock (PdfLock)
        {
            using var reader = DocLib.Instance.GetDocReader(path, new PageDimensions(1, 1));
            var sb = new StringBuilder();
            // At most 200 pages are read. The loop also stops once maxChars is reached, and
            // Extract cuts any overshoot.
            int n = Math.Min(reader.GetPageCount(), 200);
            for (int i = 0; i < n && sb.Length < maxChars; i++)
            {
                using var page = reader.GetPageReader(i);
                sb.Append(page.GetText()).Append('\n');
            }
            return sb.ToString();
        }
    }

    private static string? OfficeXml(string path, string entryName, int maxChars)
    {
        using var zip = ZipFile.OpenRead(path);
        var entry = zip.GetEntry(entryName);
        // A ZIP without the expected entry yields null rather than an error.
        if (entry is null)
            return null;
        using var stream = entry.Open();
        // No DTD processing / external entity resolution: the ZIP is untrusted
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
        };
        using var xml = XmlReader.Create(stream, settings);
        var sb = new StringBuilder();
        bool contentRead = false;
        while (sb.Length < maxChars)
        {
            // Skip Read only when the previous step already advanced the reader.
            if (!contentRead && !xml.Read())
                break;
            contentRead = false;
            if (xml.EOF)
                break;
            if (xml.NodeType == XmlNodeType.Element)
            {
                switch (xml.LocalName)
                {
                    case "t" when xml.Prefix == "w":
                        // DOCX text lives in w:t. ReadElementContentAsString leaves the
                        // reader on the following node, so the next loop must not Read().
                        sb.Append(xml.ReadElementContentAsString());
                        contentRead = true;
                        break;
                    case "tab":
                        sb.Append('\t');
                        break;
                    case "br" or "cr" or "line-break":
                        sb.Append('\n');
                        break;
                    case "s" when xml.NamespaceURI.Contains("opendocument"): // ODF space
                        sb.Append(' ');
                        break;
                }
            }
            else if (xml.NodeType is XmlNodeType.Text or XmlNodeType.SignificantWhitespace
                     && !entryName.StartsWith("word/"))
            {
                // ODT text arrives here as text nodes. For DOCX, text nodes are excluded by the
                // condition, so only w:t content is kept.
                sb.Append(xml.Value);
            }
            else if (xml.NodeType == XmlNodeType.EndElement
                     && xml.LocalName is "p" or "h")
            {
                // Closing w:p, text:p and text:h end a line.
                sb.Append('\n');
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Destinations whose content is not body text. Everything up to the closing brace of their
    /// group is dropped.
    /// </summary>
    private static readonly HashSet<string> RtfSkipGroups = new()
    {
        "fonttbl", "colortbl", "stylesheet", "info", "pict", "object",
        "header", "footer", "xmlnstbl", "themedata", "datastore", "generator"
    };

    /// <summary>
    /// Group 1 is a control word with an optional signed parameter and consumes one delimiting
    /// space. Group 3 is a hex byte escape and group 4 an escaped symbol, or the \* that marks an
    /// ignorable destination. Raw CR/LF carry no content in RTF.
    /// </summary>
    private static readonly Regex RtfControl = new(
        @"\\([a-z]{1,32})(-?\d{1,10})? ?|\\'([0-9a-fA-F]{2})|\\([\\{}~_\-*])|[{}]|\r|\n",
        RegexOptions.Compiled);

    public static string Rtf(string rtf)
    {
        var sb = new StringBuilder(rtf.Length / 2);
        // Each '{' saves the enclosing group's skipping state and '}' restores it. A stray '}'
        // with an empty stack turns skipping off.
        var stack = new Stack<bool>(); // skipping state per group
        bool skipping = false;
        int pos = 0, fallback = 0;
        void Text(int start, int length)
        {
            if (skipping || length <= 0)
                return;
            int skip = Math.Min(fallback, length);
            fallback -= skip;
            sb.Append(rtf, start + skip, length - skip);
        }
        foreach (Match m in RtfControl.Matches(rtf))
        {
            Text(pos, m.Index - pos);
            pos = m.Index + m.Length;
            string whole = m.Value;
            if (whole == "{")
            {
                stack.Push(skipping);
                continue;
            }
            if (whole == "}")
            {
                skipping = stack.Count > 0 && stack.Pop();
                continue;
            }
            // Everything inside a skipped group is ignored here, including control words.
            if (whole == "\r" || whole == "\n" || skipping)
                continue;
            if (m.Groups[1].Success)
            {
                fallback = 0;
                string word = m.Groups[1].Value;
                if (RtfSkipGroups.Contains(word))
                {
                    skipping = true;
                    continue;
                }
                if (word is "par" or "line" or "sect" or "page" or "row") sb.Append('\n');
                else if (word is "tab" or "cell") sb.Append('\t');
                else if (word == "u" && m.Groups[2].Success
                         && int.TryParse(m.Groups[2].Value, out int code))
                {
                    sb.Append((char)(code < 0 ? code + 65536 : code));
                    fallback = 1; // the next character (\'xx or plain) is the fallback and must be skipped
                }
            }
            else if (m.Groups[3].Success)
            {
                if (fallback > 0)
                    fallback--; // this is the unicode fallback char
                else
                    sb.Append(Encoding.Latin1.GetString(
                        [Convert.ToByte(m.Groups[3].Value, 16)]));
            }
            // An ignorable destination is one this reader does not know, so its whole group is dropped.
            else if (m.Groups[4].Value == "*")
                skipping = true;
            else if (m.Groups[4].Success)
                sb.Append(m.Groups[4].Value == "~" ? ' ' : m.Groups[4].Value[0]);
        }
        // Flush the text after the last match.
        Text(pos, rtf.Length - pos);
        return sb.ToString();
    }

    private static readonly Regex HtmlDrop = new(
        "<(script|style|head)[^>]*>.*?</\\1\\s*>",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

    private static readonly Regex HtmlBreak = new(
        @"<(br|/p|/div|/li|/h[1-6]|/tr)[^>]*>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex HtmlTag = new(@"<[^>]+>", RegexOptions.Compiled);

    private static readonly Regex Spaces = new(@"[ \t]{2,}", RegexOptions.Compiled);

    public static string Html(string html)
    {
        // The order matters. Script, style and head blocks go first so their contents don't leak,
        // breaks are turned into newlines before generic tags are stripped, and entities are
        // decoded last so a decoded '<' isn't stripped as a tag.
        string s = HtmlDrop.Replace(html, " ");
        s = HtmlBreak.Replace(s, "\n");
        s = HtmlTag.Replace(s, " ");
        s = WebUtility.HtmlDecode(s);
        // Only spaces and tabs are collapsed. Newlines are kept.
        return Spaces.Replace(s, " ");
    }

    public static string StripSubtitleTiming(string s)
        => string.Join("\n", s.Split('\n').Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.Contains("-->") && !int.TryParse(l, out _) && l != "WEBVTT"));

    /// <summary>Render up to <paramref name="pages"/> pages to RGBA, skipping tiny
    /// pages, and flatten alpha so transparency composites to white.</summary>
    public static List<(byte[] Rgba, int Width, int Height)> RenderPdfPages(
        string path, int pages, int longSide = 2200)
    {
        var list = new List<(byte[], int, int)>();
        lock (PdfLock)
        {
            using var reader = DocLib.Instance.GetDocReader(
                path, new PageDimensions(longSide, longSide));
            for (int i = 0; i < Math.Min(pages, reader.GetPageCount()); i++)
            {
                using var page = reader.GetPageReader(i);
                int w = page.GetPageWidth(), h = page.GetPageHeight();
                // Pages under 32 px on either side are skipped, so the list may hold fewer than
                // the requested number of pages.
                if (w < 32 || h < 32)
                    continue;
                byte[] rgba = page.GetImage();
                // Each pixel's channels are raised by 255 minus alpha and alpha is set opaque. A
                // transparent (0,0,0,0) pixel becomes white, and alpha 128 adds 127 to each
                // channel, capped at 255.
                for (int p = 3; p < rgba.Length; p += 4)
                {
                    byte a = rgba[p];
                    if (a == 255)
                        continue;
                    int inv = 255 - a;
                    rgba[p - 3] = (byte)Math.Min(255, rgba[p - 3] + inv);
                    rgba[p - 2] = (byte)Math.Min(255, rgba[p - 2] + inv);
                    rgba[p - 1] = (byte)Math.Min(255, rgba[p - 1] + inv);
                    rgba[p] = 255;
                }
                list.Add((rgba, w, h));
            }
        }
        return list;
    }
}
