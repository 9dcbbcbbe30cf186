/*
 * Exports transactions from three submission buckets (not transmitted, sent but unconfirmed, and
 * rejected only when asked for) as a PDF or CSV byte array. GenerateAsync first counts each bucket
 * from 2000-01-01 up to the end of today, then builds header metadata and a user-name lookup. It
 * streams the rows bucket by bucket through keyset-paged queries, writes them to a temporary file,
 * reads the file back and deletes it. An audit action is logged before the bytes and counts are
 * returned.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using CalneRel.Core;
using CalneRel.Core.Export;
using CalneRel.Core.Printing;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Export
{
    public sealed class UntransmittedAtkExportService : IUntransmittedAtkExportService
    {
        /// <summary>
        /// Rows fetched per query in StreamRowsAsync. A page shorter than this also marks the last
        /// page, so the loop can stop without one more empty query.
        /// </summary>
        private const int PageSize = 500;

        private readonly IDatabaseService _db;
        private readonly IPreferencesService _prefs;

        public UntransmittedAtkExportService(IDatabaseService db, IPreferencesService prefs)
        {
            _db = db;
            _prefs = prefs;
        }

        public async Task<UntransmittedExportResult> GenerateAsync(
            UntransmittedExportFormat format, bool includeRejected, int userId)
        {
            // The range is half-open: the fixed lower bound takes in all stored history, and
            // endExclusive is local midnight after today. At 14:30 on any day it is 00:00 of the
            // next day, so all of today is included.
            var start = new DateTime(2000, 1, 1);
            var endExclusive = DateTime.Now.Date.AddDays(1);

            // These counts are taken in queries separate from the row paging. They feed the
            // header, the PDF section titles, the audit log and the result, so they match the
            // moment of counting, not the rows written later.
            var notTransmitted = await _db.CountUntransmittedForExportAsync(
                UntransmittedBucket.NotTransmitted, start, endExclusive);
            var sentUnconfirmed = await _db.CountUntransmittedForExportAsync(
                UntransmittedBucket.SentUnconfirmed, start, endExclusive);
            // With rejected excluded the count is 0, so TotalExported in the log sums only the
            // other two buckets.
            var rejected = includeRejected
                ? await _db.CountUntransmittedForExportAsync(
                    UntransmittedBucket.Rejected, start, endExclusive)
                : 0;

            var meta = new UntransmittedExportMeta
            {
                BusinessIdentity = await BuildBusinessIdentityAsync(),
                Environment = FiscalArtifactChannel.Current,
                GeneratedUtc = DateTime.UtcNow.ToString(
                    "yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture),
                RangeText = AppResources.AtkExportRangeAll + $" (≤ {DateTime.Now:yyyy-MM-dd})",
                NotTransmittedCount = notTransmitted,
                SentUnconfirmedCount = sentUnconfirmed,
                RejectedCount = rejected,
                IncludeRejected = includeRejected
            };

            // If the user query fails this is an empty map, and MapRow then falls back to "User
            // #id" for every operator.
            var users = await SafeGetUsersAsync();

            // The order of this list is the order of sections and rows in both formats.
            var buckets = new List<UntransmittedBucket>
            {
                UntransmittedBucket.NotTransmitted,
                UntransmittedBucket.SentUnconfirmed
            };
            if (includeRejected)
                buckets.Add(UntransmittedBucket.Rejected);

            // Any format other than Pdf produces CSV, for both the extension and the content.
            var ext = format == UntransmittedExportFormat.Pdf ? "pdf" : "csv";
            var fileName = $"atk_untransmitted_{DateTime.Now:yyyyMMdd_HHmmss}.{ext}";

            byte[] content;
            if (format == UntransmittedExportFormat.Pdf)
                content = await BuildPdfAsync(meta, buckets, start, endExclusive, users);
            else
                content = await BuildCsvAsync(buckets, start, endExclusive, users);

            // Logged only after the content is built, so a failed build leaves no entry. The
            // totals come from the earlier counts, not from rows actually written.
            await _db.LogActionAsync(
                "FiscalUntransmittedExport",
                format == UntransmittedExportFormat.Pdf
                    ? "EXPORT_ATK_PDF"
                    : "EXPORT_ATK_CSV",
                fileName,
                null,
                new
                {
                    Format = ext,
                    RangeStart = start,
                    RangeEnd = endExclusive,
                    NotTransmitted = notTransmitted,
                    SentUnconfirmed = sentUnconfirmed,
                    Rejected = rejected,
                    IncludeRejected = includeRejected,
                    TotalExported = notTransmitted + sentUnconfirmed + rejected,
                    GeneratedUtc = DateTime.UtcNow
                },
                userId);

            return new UntransmittedExportResult
            {
                Content = content,
                SuggestedFileName = fileName,
                NotTransmitted = notTransmitted,
                SentUnconfirmed = sentUnconfirmed,
                Rejected = rejected
            };
        }

        /// <summary>
        /// Writes the CSV header and then every bucket's rows in list order to a temporary file, so
        /// the text is never built up as one string. The finished file is then read back whole into
        /// memory.
        /// </summary>
        private async Task<byte[]> BuildCsvAsync(
            List<UntransmittedBucket> buckets,
            DateTime start,
            DateTime endExclusive,
            Dictionary<int, string> users)
        {
            // The GUID in "N" form gives each call its own file name, so parallel exports do not
            // collide.
            var temp = Path.Combine(Path.GetTempPath(), "telrador-atk-untransmitted-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var w = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
                {
                    UntransmittedCsvWriter.WriteHeader(w);
                    foreach (var bucket in buckets)
                    {
                        await foreach (var row in StreamRowsAsync(bucket, start, endExclusive, users))
                            UntransmittedCsvWriter.WriteRow(w, row);
                    }
                    // Flushes the writer's buffer before the using blocks dispose the stream.
                    // Disposing releases the file before it is read back below.
                    await w.FlushAsync();
                }
                return await File.ReadAllBytesAsync(temp);
            }
            finally
            {
                // Runs on success and on failure, so the temp file is removed even when writing or
                // reading throws.
                TryDelete(temp);
            }
        }

        private async Task<byte[]> BuildPdfAsync(
            UntransmittedExportMeta meta,
            List<UntransmittedBucket> buckets,
            DateTime start,
            DateTime endExclusive,
            Dictionary<int, string> users)
        {
            var temp = Path.Combine(Path.GetTempPath(), "telrador-atk-untransmitted-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // The lines are passed as a lazy async sequence. Database pages are fetched
                    // only as the renderer pulls lines, so memory holds a page at a time rather
                    // than the whole report.
                    await PdfReportRenderer.RenderAsync(
                        AppResources.AtkExportTitle,
                        BuildPdfLinesAsync(meta, buckets, start, endExclusive, users),
                        stream);
                }
                return await File.ReadAllBytesAsync(temp);
            }
            finally
            {
                TryDelete(temp);
            }
        }

        /// <summary>
        /// Yields the report header lines once. For each bucket it then yields that bucket's
        /// section lines, with the count taken from meta, followed by the coupon lines of every row
        /// in it.
        /// </summary>
        private async IAsyncEnumerable<string> BuildPdfLinesAsync(
            UntransmittedExportMeta meta,
            List<UntransmittedBucket> buckets,
            DateTime start,
            DateTime endExclusive,
            Dictionary<int, string> users)
        {
            foreach (var header in UntransmittedExportLayout.HeaderLines(meta, AppResources.Get))
                yield return header;

            foreach (var bucket in buckets)
            {
                // The default arm covers Rejected, the only other bucket the list can contain.
                var count = bucket switch
                {
                    UntransmittedBucket.NotTransmitted => meta.NotTransmittedCount,
                    UntransmittedBucket.SentUnconfirmed => meta.SentUnconfirmedCount,
                    _ => meta.RejectedCount
                };

                foreach (var section in UntransmittedExportLayout.SectionLines(bucket, count, AppResources.Get))
                    yield return section;

                await foreach (var row in StreamRowsAsync(bucket, start, endExclusive, users))
                {
                    foreach (var line in UntransmittedExportLayout.CouponLines(row, AppResources.Get))
                        yield return line;
                }
            }
        }

        /// <summary>
        /// Keyset-paginated stream; enriches each page's items in two set-based
        /// queries (no N+1). Peak memory is one page (~500 rows).
        /// </summary>
        private async IAsyncEnumerable<UntransmittedExportRow> StreamRowsAsync(
            UntransmittedBucket bucket,
            DateTime start,
            DateTime endExclusive,
            Dictionary<int, string> users)
        {
            // Cursor for keyset paging. Each later page is requested after the Id of the last row
            // of the previous page.
            int afterId = 0;
            while (true)
            {
                var page = await _db.GetUntransmittedExportPageAsync(
                    bucket, start, endExclusive, afterId, PageSize);
                // Reached when the total row count is an exact multiple of PageSize. For example,
                // 500 rows gives one full page and then this empty page.
                if (page.Count == 0)
                    break;

                var ids = page.Select(t => t.Id).ToList();
                var itemsRaw = await _db.GetTransactionItemsByTransactionIdsAsync(ids);
                // One items query per page, grouped by transaction, so items are not fetched row
                // by row.
                var itemsByTx = itemsRaw.GroupBy(i => i.TransactionId)
                    .ToDictionary(g => g.Key, g => g.ToList());

                foreach (var t in page)
                {
                    // Transactions without items get an empty list, so MapRow never sees null.
                    itemsByTx.TryGetValue(t.Id, out var items);
                    yield return MapRow(bucket, t, items ?? new List<TransactionItem>(), users);
                }

                // With 500 rows and the last Id 1234, the next page starts after 1234. A page of
                // 120 rows ends the loop at the check below.
                afterId = page[page.Count - 1].Id;
                if (page.Count < PageSize)
                    break;
            }
        }

        private static UntransmittedExportRow MapRow(
            UntransmittedBucket bucket,
            Transaction t,
            List<TransactionItem> items,
            Dictionary<int, string> users)
        {
            // Payments come from the stored JSON, the payment method and the total. Each becomes
            // "method amount" with two decimals in invariant culture, and the pairs are joined by
            // "; ".
            var payments = CouponPayments.Resolve(t.PaymentsJson, t.PaymentMethod, t.TotalAmount);
            var paymentSummary = string.Join("; ",
                payments.Select(p => $"{p.Item1} {p.Item2.ToString("0.00", CultureInfo.InvariantCulture)}"));

            var itemRows = items.Select(i => new UntransmittedExportItem
            {
                Name = i.ProductName ?? "",
                Code = i.ProductCode ?? "",
                Quantity = i.Quantity,
                UnitPrice = i.UnitPrice,
                LineTotal = i.LineTotalGross > 0 ? i.LineTotalGross : i.TotalAmount,
                TaxRateCode = i.TaxRateCode ?? ""
            }).ToList();

            // Lists at most four items as "quantity× name". Six items give four entries plus ";
            // +2". The "0.###" format prints 2 as "2" and 1.5 as "1.5".
            var itemText = string.Join("; ", itemRows.Take(4)
                .Select(i => $"{i.Quantity.ToString("0.###", CultureInfo.InvariantCulture)}× {i.Name}"))
                + (itemRows.Count > 4 ? $"; +{itemRows.Count - 4}" : "");

            // The operator is the override name if it is non-blank. Otherwise it is the looked-up
            // username, and a missing or blank username, including "" from SafeGetUsersAsync,
            // becomes "User #" plus the id.
            var operatorName = !string.IsNullOrWhiteSpace(t.OperatorNameOverride)
                ? t.OperatorNameOverride!
                : (users.TryGetValue(t.UserId, out var uname) && !string.IsNullOrWhiteSpace(uname)
                    ? uname
                    : $"User #{t.UserId}");

            return new UntransmittedExportRow
            {
                Bucket = bucket,
                TransactionNumber = t.TransactionNumber ?? "",
                DateTimeLocal = t.TransactionDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                TotalAmount = t.TotalAmount,
                TaxAmount = t.TaxAmount,
                Currency = "EUR",
                PaymentSummary = paymentSummary,
                CustomerName = t.CustomerName ?? "",
                CustomerTaxId = t.CustomerTaxId ?? "",
                SubmissionState = t.SubmissionState ?? "",
                Status = t.Status ?? "",
                IsOffline = t.IsOffline,
                IsTest = t.IsTest,
                Nuikf = t.FiscalNumber ?? "",
                AtkTransactionId = t.AtkTransactionId ?? "",
                LastSubmissionUtc = t.LastSubmissionUtc?.ToString(
                    "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "",
                SyncRetryCount = t.SyncRetryCount ?? 0,
                LastError = t.SyncErrorMessage ?? "",
                Operator = operatorName,
                ItemSummary = itemText,
                // Frozen-at-issue (artifact), NOT bound fiscal state.
                FiscalNuiAtIssue = t.FiscalBusinessNuiAtIssue ?? "",
                FiscalPosAtIssue = t.FiscalPosIdAtIssue ?? "",
                FiscalBranchAtIssue = t.FiscalBranchIdAtIssue ?? "",
                FiscalEnvAtIssue = t.FiscalEnvironmentAtIssue ?? "",
                CertFingerprintAtIssue = t.FiscalCertificateFingerprintAtIssue ?? "",
                CertSubjectAtIssue = t.FiscalCertificateSubjectAtIssue ?? "",
                IdentityCapturedUtc = t.FiscalIdentityCapturedUtc?.ToString(
                    "yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture) ?? "",
                Items = itemRows
            };
        }

        private async Task<string> BuildBusinessIdentityAsync()
        {
            // Current bound fiscal identity:
            //   fiscal_business_id  = business NUI
            //   fiscal_pos_id       = POS id
            //   fiscal_business_name = business name
            try
            {
                // The POS id defaults to "1" while the name and NUI default to empty. Compact
                // decides how these combine.
                var name = await _prefs.GetAsync("fiscal_business_name", "");
                var nui = await _prefs.GetAsync("fiscal_business_id", "");
                var pos = await _prefs.GetAsync("fiscal_pos_id", "1");
                var id = FiscalIdentityDisplay.Compact(name, nui, pos, false);
                // A blank combined identity and any exception from the preferences both give the
                // same "not configured" text, so the export header is never empty.
                return string.IsNullOrWhiteSpace(id)
                    ? AppResources.BusinessNotConfigured
                    : id;
            }
            catch
            {
                return AppResources.BusinessNotConfigured;
            }
        }

        private async Task<Dictionary<int, string>> SafeGetUsersAsync()
        {
            try
            {
                var users = await _db.GetAllUsersAsync();
                // Grouping by Id keeps the first user when Ids repeat, so ToDictionary cannot
                // throw on duplicates. A null username is stored as "".
                return users.GroupBy(u => u.Id).ToDictionary(g => g.Key, g => g.First().Username ?? "");
            }
            catch
            {
                // A failed user query does not stop the export; names fall back in MapRow.
                return new Dictionary<int, string>();
            }
        }

        /// <summary>
        /// Exceptions are swallowed, so a failed cleanup cannot replace the export's result or an
        /// exception already being thrown from the callers' try blocks.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // best-effort temp cleanup
            }
        }
    }
}
