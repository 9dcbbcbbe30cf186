/*
 * Draws a title and plain text lines onto A4-sized PDF pages in a monospace font. A new page, with
 * the title repeated, starts whenever the next line would pass the bottom margin. Render builds
 * the whole PDF in memory from a list, and RenderText splits a string into lines and passes them
 * to Render. RenderAsync streams lines from an async sequence straight into a caller-supplied
 * stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;

namespace CalneRel.Services;

public static class PdfReportRenderer
{
    private const float PageW = 595f;
    private const float PageH = 842f;
    private const float Margin = 40f;
    private const float TitleSize = 14f;
    private const float BodySize = 9f;
    private const float LineHeight = 13f;

    public static byte[] Render(string title, IReadOnlyList<string> lines)
    {
        lines ??= [];
        // Each fallback is tried only when the previous lookup yields null.
        var typeface = SKTypeface.FromFamilyName("Consolas")
                       ?? SKTypeface.FromFamilyName("monospace")
                       ?? SKTypeface.Default;
        using var body = new SKFont(typeface, BodySize);
        using var titleFont = new SKFont(typeface, TitleSize) { Embolden = true };
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        using var ms = new MemoryStream();
        using (var doc = SKDocument.CreatePdf(ms))
        {
            // When no PDF document can be created, an empty array is returned instead.
            if (doc is null) return [];

            // The offset carries over between pages, so each page resumes at the first line not
            // yet drawn.
            var offset = 0;
            while (true)
            {
                var canvas = doc.BeginPage(PageW, PageH);
                // The title baseline sits at 54 and body text starts at 80, stepping by 13 while y
                // < 802. That gives 56 lines per page, the last at 80 + 55*13 = 795.
                var y = Margin + TitleSize;
                canvas.DrawText(title ?? "Report", Margin, y, titleFont, paint);
                y += 26f;
                for (; offset < lines.Count && y < PageH - Margin; y += LineHeight, offset++)
                    canvas.DrawText(lines[offset] ?? string.Empty, Margin, y, body, paint);
                doc.EndPage();
                // An empty list still produces one page holding only the title.
                if (offset >= lines.Count) break;
            }

            doc.Close();
        }

        // The bytes are read only after the using block has closed the document, so they contain
        // the finished PDF.
        return ms.ToArray();
    }

    public static async Task RenderAsync(string title, IAsyncEnumerable<string> lines, Stream output)
    {
        if (lines is null || output is null) return;

        var typeface = SKTypeface.FromFamilyName("Consolas")
                       ?? SKTypeface.FromFamilyName("monospace")
                       ?? SKTypeface.Default;
        using var body = new SKFont(typeface, BodySize);
        using var titleFont = new SKFont(typeface, TitleSize) { Embolden = true };
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };

        using var doc = SKDocument.CreatePdf(output);
        if (doc is null) return;

        var enumerator = lines.GetAsyncEnumerator();
        try
        {
            // One line is read ahead, so the page loop knows whether another page is needed. An
            // empty sequence still yields a page with only the title.
            var hasMore = await enumerator.MoveNextAsync();
            while (true)
            {
                var canvas = doc.BeginPage(PageW, PageH);
                var y = Margin + TitleSize;
                canvas.DrawText(title ?? "Report", Margin, y, titleFont, paint);
                y += 26f;

                while (hasMore && y < PageH - Margin)
                {
                    canvas.DrawText(enumerator.Current ?? string.Empty, Margin, y, body, paint);
                    y += LineHeight;
                    hasMore = await enumerator.MoveNextAsync();
                }

                doc.EndPage();
                if (!hasMore) break;
            }

            doc.Close();
        }
        finally
        {
            if (enumerator is not null) await enumerator.DisposeAsync();
        }
    }

    public static byte[] RenderText(string title, string content)
    {
        // CRLF is normalized first so that no line keeps a trailing carriage return. Content
        // ending in a newline produces a final empty line.
        var lines = (content ?? string.Empty)
            .Replace("\r\n", "\n", System.StringComparison.Ordinal)
            .Split('\n');
        return Render(title, lines);
    }
}
