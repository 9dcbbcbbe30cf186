/*
 * Draws an audit report as a landscape PDF with SkiaSharp, page by page, while pulling rows from
 * an async stream. RenderAsync owns the document, the fonts and one shared SKPaint; each helper
 * sets the paint's colour, and style where needed, before it draws. Each page gets the banner (the
 * overview and provenance cards appear on page one only), the table header, as many rows as fit,
 * and a footer with the chain verdict, the scope line and the page number. Row heights come from
 * MeasureRowHeight, which wraps details exactly as DrawRow does, so the space measured matches the
 * space drawn.
 */
using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using SkiaSharp;

namespace CalneRel.Services;

/// <summary>
/// Renders an audit report as a native SkiaSharp PDF.
///
/// Rows flow across pages without a table-level page-break avoidance, and the
/// verification message is repeated on every page.
/// </summary>
public static class AuditPdfRenderer
{
    /// <summary>
    /// 842 by 595 points is A4 in landscape at 72 points per inch.
    /// </summary>
    private const float PageWidth = 842f; // A4 landscape
    private const float PageHeight = 595f;
    private const float Margin = 30f;
    /// <summary>
    /// Bottom is 565. Footer items are placed relative to it: the chain line at 557, the scope line
    /// at 569, the rule at 575 and the page text at 587.
    /// </summary>
    private const float Bottom = PageHeight - 30f;

    /// <param name="chain">
    /// The chain verification, or null when it is unknown; the footer then
    /// prints no chain verdict.
    /// </param>
    public static async Task RenderAsync(
        IReadOnlyDictionary<string, string> provenance,
        DateTime startDate,
        DateTime endDate,
        string logType,
        int recordCount,
        DateTime generatedAt,
        AuditIntegrityVerdict integrity,
        IAsyncEnumerable<FiscalAuditLog> logs,
        Stream output,
        AuditChainVerification? chain = null)
    {
        ArgumentNullException.ThrowIfNull(integrity);
        ArgumentNullException.ThrowIfNull(logs);
        ArgumentNullException.ThrowIfNull(output);

        // When SkiaSharp cannot create the PDF, the method returns without writing anything.
        using var document = SKDocument.CreatePdf(output);
        if (document is null)
        {
            return;
        }
        // Each typeface falls back to a generic family and then to the default, so a missing font
        // never leaves it null.
        var regular = SKTypeface.FromFamilyName("Arial") ?? SKTypeface.FromFamilyName("sans-serif") ?? SKTypeface.Default;
        var mono = SKTypeface.FromFamilyName("Consolas") ?? SKTypeface.FromFamilyName("monospace") ?? SKTypeface.Default;

        using var titleFont = new SKFont(regular, 19, 1, 0) { Embolden = true };
        using var subtitleFont = new SKFont(regular, 9.5f, 1, 0);
        using var sectionFont = new SKFont(regular, 10.5f, 1, 0) { Embolden = true };
        using var labelFont = new SKFont(regular, 7.5f, 1, 0) { Embolden = true };
        using var bodyFont = new SKFont(regular, 8.5f, 1, 0);
        using var monoFont = new SKFont(mono, 7.5f, 1, 0);
        using var boldMonoFont = new SKFont(mono, 7.5f, 1, 0) { Embolden = true };
        using var paint = new SKPaint { IsAntialias = true };

        // The first row is fetched before any page starts. The do/while then emits one page even
        // when there are no rows, so the header and footer still appear.
        await using IAsyncEnumerator<FiscalAuditLog> enumerator = logs.GetAsyncEnumerator();
        var hasRow = await enumerator.MoveNextAsync();
        int pageNumber = 1;
        do
        {
            var canvas = document.BeginPage(PageWidth, PageHeight);
            float y = DrawTop(canvas, pageNumber, provenance, startDate, endDate, logType, recordCount, generatedAt,
                titleFont, subtitleFont, sectionFont, labelFont, bodyFont, paint);
            y = DrawTableHeader(canvas, y, labelFont, paint);

            bool drewRow = false;
            while (hasRow)
            {
                var row = enumerator.Current;
                float height = MeasureRowHeight(row, bodyFont);
                // The first row on a page is always drawn, even when it is taller than the space
                // left; otherwise an oversized row would cause endless empty pages. The Bottom -
                // 20 limit (545) keeps rows clear of the chain line. For example, at y = 500 a
                // 34-high row ends at 534 and is drawn, while a 55-high row would end at 555 and
                // moves to the next page.
                if (drewRow && y + height > Bottom - 20)
                {
                    break;
                }

                DrawRow(canvas, y, row, bodyFont, monoFont, boldMonoFont, paint);
                y += height;
                drewRow = true;
                hasRow = await enumerator.MoveNextAsync();
            }

            // recordCount is the report's total count, not the rows on this page, so every footer
            // shows the same scope line.
            DrawFooter(canvas, pageNumber, integrity, chain, recordCount, bodyFont, paint);
            document.EndPage();
            pageNumber++;
        }
        while (hasRow);

        document.Close();
    }

    /// <summary>
    /// Draws the dark 73-point banner on every page and returns the y at which the table header
    /// starts. Later pages start at 91, right below the banner. Page one adds the overview card at
    /// y 104 and the provenance card below it.
    /// </summary>
    private static float DrawTop(
        SKCanvas canvas,
        int page,
        IReadOnlyDictionary<string, string> provenance,
        DateTime startDate,
        DateTime endDate,
        string? logType,
        int records,
        DateTime generatedAt,
        SKFont titleFont,
        SKFont subtitleFont,
        SKFont sectionFont,
        SKFont labelFont,
        SKFont bodyFont,
        SKPaint paint)
    {
        paint.Color = new SKColor(17, 24, 39);
        canvas.DrawRect(0, 0, PageWidth, 73, paint);
        paint.Color = SKColors.White;
        canvas.DrawText(AppResources.AuditPdfTitle, Margin, 33, titleFont, paint);
        paint.Color = new SKColor(203, 213, 225);
        canvas.DrawText(AppResources.AuditPdfSubtitle, Margin, 52, subtitleFont, paint);
        if (page > 1)
        {
            return 91;
        }

        float y = 92;
        DrawSection(canvas, AppResources.AuditPdfOverview, Margin, y, sectionFont, paint);
        y += 12;
        DrawInfoCard(canvas, Margin, y, PageWidth - Margin * 2, 43, paint);
        // The four fields sit at fixed x positions across the 43-high card, with their baselines
        // 15 points into it.
        DrawInfo(canvas, AppResources.AuditPdfPeriodFormat, startDate, endDate, 42, y + 15, labelFont, bodyFont, paint);
        DrawInfo(canvas, AppResources.AuditPdfLogTypeFormat, AuditLogPresentation.Type(logType ?? "ALL"), 285, y + 15, labelFont, bodyFont, paint);
        DrawInfo(canvas, AppResources.AuditPdfRecordsFormat, records, 515, y + 15, labelFont, bodyFont, paint);
        DrawInfo(canvas, AppResources.AuditPdfGeneratedFormat, generatedAt, 670, y + 15, labelFont, bodyFont, paint);
        y += 61;

        DrawSection(canvas, AppResources.AuditPdfProvenance, Margin, y, sectionFont, paint);
        y += 12;
        var rows = provenance.ToArray();
        // Provenance entries fill two columns, so the card needs ceil(n / 2) lines, with at least
        // one line for an empty dictionary. For five entries that gives 3 lines, a card of 3 × 17
        // + 10 = 61 starting at y 177, and a returned y of 177 + 61 + 18 = 256.
        int visibleRows = Math.Max(1, (int)Math.Ceiling(rows.Length / 2d));
        float cardHeight = visibleRows * 17 + 10;
        DrawInfoCard(canvas, Margin, y, PageWidth - Margin * 2, cardHeight, paint);
        for (int i = 0; i < rows.Length; i++)
        {
            // Even indexes go to x 42 and odd ones to x 432, with 17 points between lines.
            int column = i % 2;
            int line = i / 2;
            DrawKeyValue(
                canvas, rows[i].Key, rows[i].Value ?? "-", 42 + column * 390, y + 16 + line * 17,
                labelFont, bodyFont, paint, 350);
        }
        return y + cardHeight + 18;
    }

    private static float DrawTableHeader(SKCanvas canvas, float y, SKFont font, SKPaint paint)
    {
        paint.Color = new SKColor(226, 232, 240);
        canvas.DrawRoundRect(Margin, y, PageWidth - Margin * 2, 21, 4, 4, paint);
        paint.Color = new SKColor(51, 65, 85);
        DrawColumnHeaders(canvas, y + 14, font, paint);
        // The shaded band is 21 high; adding 27 leaves a 6-point gap before the first row.
        return y + 27;
    }

    /// <summary>
    /// These x positions are the ones DrawRow uses for its cell text, so captions line up with
    /// values.
    /// </summary>
    private static void DrawColumnHeaders(SKCanvas canvas, float y, SKFont font, SKPaint paint)
    {
        canvas.DrawText(AppResources.AuditPdfTableId, 37, y, font, paint);
        canvas.DrawText(AppResources.AuditPdfTableTimestamp, 71, y, font, paint);
        canvas.DrawText(AppResources.AuditPdfTableType, 176, y, font, paint);
        canvas.DrawText(AppResources.AuditPdfTableActor, 286, y, font, paint);
        canvas.DrawText(AppResources.AuditPdfTableTransaction, 378, y, font, paint);
        canvas.DrawText(AppResources.AuditPdfTableAmount, 534, y, font, paint);
        canvas.DrawText(AppResources.AuditPdfTableResult, 615, y, font, paint);
    }

    /// <summary>
    /// The height is 23 plus 10.5 per wrapped detail line, with a minimum of 34. One line gives
    /// 33.5, which becomes 34; three lines give 54.5. The Details call, font and 635 width must
    /// match DrawRow, or rows would overlap or leave gaps.
    /// </summary>
    private static float MeasureRowHeight(FiscalAuditLog row, SKFont font)
    {
        int detailLines = Wrap(
            AuditLogPresentation.Details(row.LogType, row.Details, row.Amount, row.Username, row.ErrorCode),
            font, 635).Count;
        return Math.Max(34, 23 + detailLines * 10.5f);
    }

    private static void DrawRow(SKCanvas canvas, float y, FiscalAuditLog row, SKFont bodyFont, SKFont monoFont, SKFont boldMonoFont, SKPaint paint)
    {
        float height = MeasureRowHeight(row, bodyFont);
        // Only an explicit failure is tinted orange. A Success of null is drawn like a success.
        paint.Color = row.Success == false ? new SKColor(255, 247, 237) : SKColors.White;
        canvas.DrawRect(Margin, y, PageWidth - Margin * 2, height, paint);
        paint.Color = row.Success == false ? new SKColor(234, 88, 12) : new SKColor(148, 163, 184);
        canvas.DrawRect(Margin, y, 3, height, paint);

        paint.Color = new SKColor(30, 41, 59);
        canvas.DrawText($"{row.Id}", 37, y + 13, monoFont, paint);
        canvas.DrawText($"{row.Timestamp:yyyy-MM-dd HH:mm}", 71, y + 13, monoFont, paint);
        canvas.DrawText(Truncate(AuditLogPresentation.Type(row.LogType), 16), 176, y + 13, boldMonoFont, paint);
        canvas.DrawText(Truncate(row.Username, 13), 286, y + 13, monoFont, paint);
        // The transaction number is shown when present; otherwise the fiscal number is used.
        canvas.DrawText(Truncate(row.TransactionNumber ?? row.FiscalNumber, 20), 378, y + 13, monoFont, paint);
        canvas.DrawText(row.Amount?.ToString("N2") ?? "-", 534, y + 13, monoFont, paint);
        canvas.DrawText(row.Success == true ? "OK" : (row.Success == false ? "FAIL" : "-"), 615, y + 13, boldMonoFont, paint);

        string label = AppResources.AuditPdfDetails + ":";
        paint.Color = new SKColor(71, 85, 105);
        canvas.DrawText(label, 71, y + 25, boldMonoFont, paint);
        const float detailLeft = 125;
        var lines = Wrap(AuditLogPresentation.Details(row.LogType, row.Details, row.Amount, row.Username, row.ErrorCode),
            bodyFont, 635);
        paint.Color = new SKColor(30, 41, 59);
        for (int i = 0; i < lines.Count; i++)
        {
            // Detail baselines start at y + 25 and step by 10.5, the same pitch MeasureRowHeight
            // counts. They start at x 125, so the 635 wrap width ends at 760, inside the right
            // margin at 812.
            canvas.DrawText(lines[i], detailLeft, y + 25 + i * 10.5f, bodyFont, paint);
        }

        paint.Color = new SKColor(226, 232, 240);
        canvas.DrawLine(Margin, y + height, PageWidth - Margin, y + height, paint);
    }

    /// <summary>
    /// The chain line is drawn only when a verification was supplied. The scope line, rule, brand
    /// and page number are drawn on every page.
    /// </summary>
    private static void DrawFooter(SKCanvas canvas, int page, AuditIntegrityVerdict integrity, AuditChainVerification? chain, int recordsShown, SKFont font, SKPaint paint)
    {
        if (chain is not null)
        {
            DrawChainLine(canvas, chain, font, paint);
        }

        DrawScopeLine(canvas, chain, recordsShown, font, paint);

        paint.Color = new SKColor(100, 116, 139);
        canvas.DrawLine(Margin, Bottom + 10, PageWidth - Margin, Bottom + 10, paint);
        canvas.DrawText("MimeNia", Margin, Bottom + 22, font, paint);
        paint.Color = new SKColor(100, 116, 139);
        string pageText = string.Format(AppResources.AuditPdfPageFormat, page);
        // The page text is right-aligned by subtracting its measured width from the right margin.
        canvas.DrawText(pageText, PageWidth - Margin - font.MeasureText(pageText), Bottom + 22, font, paint);
    }

    /// <summary>
    /// The chain verdict this PDF ships with, in plain terms.
    ///
    /// Reaching a verdict is not the same as verifying and passing: a file with
    /// a fork, a broken link, or no chain to check must not read as if it has
    /// been verified OK.
    /// </summary>
    private static void DrawChainLine(SKCanvas canvas, AuditChainVerification chain, SKFont font, SKPaint paint)
    {
        // Any case that does not match a branch below falls through to the "not checked" message.
        AuditChainVerdictCase outcome = AuditChainVerdictPresentation.Describe(chain.Activated, chain.State, chain.Verdict.Outcome);
        string status = outcome switch
        {
            AuditChainVerdictCase.Verified => string.Format(AppResources.AuditChainVerifiedFormat, chain.Verdict.RecordsChecked),
            AuditChainVerdictCase.Incident => string.Format(AppResources.AuditChainIncidentFormat, chain.Verdict.FirstBrokenId?.ToString() ?? "?"),
            AuditChainVerdictCase.Broken => AppResources.AuditChainBrokenMsg,
            AuditChainVerdictCase.InRecovery => AppResources.AuditChainRecoveryMsg,
            AuditChainVerdictCase.NotActivated => AppResources.AuditChainNotActivatedMsg,
            _ => AppResources.AuditChainNotCheckedMsg,
        };

        // Green is used only for cases that AuditChainVerdictPresentation calls reassuring; every
        // other case is red.
        paint.Color = AuditChainVerdictPresentation.IsReassuring(outcome)
            ? new SKColor(21, 128, 61)
            : new SKColor(190, 24, 24);
        canvas.DrawText(status, (PageWidth - font.MeasureText(status)) / 2, Bottom - 8, font, paint);
    }

    /// <summary>
    /// Whether every row this report shows had its hash and position checked.
    /// </summary>
    /// <remarks>
    /// A report covers a date range — the operator's choice of a span, not a
    /// line count to be sure of — so the rows it shows can outnumber the rows
    /// verified.
    /// </remarks>
    private static void DrawScopeLine(SKCanvas canvas, AuditChainVerification? chain, int recordsShown, SKFont font, SKPaint paint)
    {
        // Without a verification, the scope is built as unverified. With one, a verdict counts as
        // reached only for a Verified or Failed outcome.
        string? scope = AuditReportScopeText.Describe(
            chain is null
                ? AuditReportScope.Unverified(recordsShown)
                : new AuditReportScope(
                    recordsShown,
                    chain.Verdict.RecordsChecked,
                    chain.Verdict.Outcome is AuditIntegrityOutcome.Verified or AuditIntegrityOutcome.Failed));
        // Describe returns null when the scope has no verdict reached; nothing is drawn then.
        if (scope is null)
        {
            return;
        }

        paint.Color = new SKColor(71, 85, 105);
        canvas.DrawText(scope, (PageWidth - font.MeasureText(scope)) / 2, Bottom + 4, font, paint);
    }

    private static void DrawSection(SKCanvas canvas, string text, float x, float y, SKFont font, SKPaint paint)
    {
        paint.Color = new SKColor(51, 65, 85);
        canvas.DrawText(text, x, y, font, paint);
    }

    /// <summary>
    /// The rounded rect is filled and then stroked with the same shape. Style is reset to Fill
    /// afterwards because the paint is shared; later text and rects would otherwise be drawn as
    /// outlines.
    /// </summary>
    private static void DrawInfoCard(SKCanvas canvas, float x, float y, float width, float height, SKPaint paint)
    {
        paint.Color = new SKColor(248, 250, 252);
        canvas.DrawRoundRect(x, y, width, height, 6, 6, paint);
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = 1;
        paint.Color = new SKColor(203, 213, 225);
        canvas.DrawRoundRect(x, y, width, height, 6, 6, paint);
        paint.Style = SKPaintStyle.Fill;
    }

    private static void DrawInfo(SKCanvas canvas, string format, object first, float x, float y, SKFont labelFont, SKFont bodyFont, SKPaint paint)
    {
        string text = first is DateTime date ? string.Format(format, date) : string.Format(format, first);
        // The formatted text is split at its first colon: the part before it is the label, and the
        // trimmed rest is the value. "Generated: 14:05" gives "Generated" and "14:05". With no
        // colon, IndexOf returns -1, so the whole text becomes both label and value.
        DrawKeyValue(canvas, text.Split(':')[0], text[(text.IndexOf(':') + 1)..].Trim(), x, y, labelFont, bodyFont, paint, 180);
    }

    /// <summary>
    /// This overload is for the two-date period format, and it gets a wider 215-point value area.
    /// </summary>
    private static void DrawInfo(SKCanvas canvas, string format, DateTime first, DateTime second, float x, float y, SKFont labelFont, SKFont bodyFont, SKPaint paint)
    {
        string text = string.Format(format, first, second);
        DrawKeyValue(canvas, text.Split(':')[0], text[(text.IndexOf(':') + 1)..].Trim(), x, y, labelFont, bodyFont, paint, 215);
    }

    private static void DrawKeyValue(SKCanvas canvas, string key, string value, float x, float y, SKFont labelFont, SKFont bodyFont, SKPaint paint, float maxValueWidth)
    {
        paint.Color = new SKColor(100, 116, 139);
        // The label is uppercased and drawn 5 points above the row's y; the value is drawn 5
        // points below it, cut to fit maxValueWidth.
        canvas.DrawText(key.ToUpperInvariant(), x, y - 5, labelFont, paint);
        paint.Color = new SKColor(30, 41, 59);
        canvas.DrawText(TruncateToWidth(value, bodyFont, maxValueWidth), x, y + 5, bodyFont, paint);
    }

    /// <summary>
    /// Wraps text greedily by words, and any word wider than the line is split by characters. Null
    /// or blank text gives the single line "-", so every row has at least one detail line.
    /// </summary>
    private static List<string> Wrap(string text, SKFont font, float width)
    {
        var lines = new List<string>();
        string current = string.Empty;
        foreach (var word in (text ?? "-").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (font.MeasureText(word) > width)
            {
                if (!string.IsNullOrEmpty(current))
                {
                    lines.Add(current);
                    current = string.Empty;
                }
                lines.AddRange(SplitToWidth(word, font, width));
                continue;
            }

            string candidate = string.IsNullOrEmpty(current) ? word : current + " " + word;
            // A word always goes onto an empty line, so a line is never pushed out empty.
            if (font.MeasureText(candidate) <= width || string.IsNullOrEmpty(current))
            {
                current = candidate;
            }
            else
            {
                lines.Add(current);
                current = word;
            }
        }
        if (!string.IsNullOrEmpty(current))
        {
            lines.Add(current);
        }
        return lines.Count == 0 ? ["-"] : lines;
    }

    /// <summary>
    /// Each chunk grows while the next character still fits. A chunk holds at least one character,
    /// so the loop always advances, even when one glyph is wider than the line.
    /// </summary>
    private static IEnumerable<string> SplitToWidth(string word, SKFont font, float width)
    {
        int start = 0;
        while (start < word.Length)
        {
            int length = 1;
            while (start + length < word.Length && font.MeasureText(word[start..(start + length + 1)]) <= width)
            {
                length++;
            }
            yield return word.Substring(start, length);
            start += length;
        }
    }

    private static string TruncateToWidth(string value, SKFont font, float width)
    {
        if (font.MeasureText(value) <= width)
        {
            return value;
        }
        // Characters are dropped from the end until the value plus "..." fits. The loop stops at
        // one character, so the result can still be wider than the width.
        while (value.Length > 1 && font.MeasureText(value + "...") > width)
        {
            value = value[..^1];
        }
        return value + "...";
    }

    /// <summary>
    /// An empty value shows "-". A longer value keeps max characters and adds "...".
    /// </summary>
    private static string Truncate(string value, int max) =>
        string.IsNullOrEmpty(value) ? "-" : value.Length <= max ? value : value[..max] + "...";
}
