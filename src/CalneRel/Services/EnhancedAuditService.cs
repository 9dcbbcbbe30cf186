/*
 * Records fiscal audit events, reads them back, exports them and checks their integrity, all
 * against one SQLite connection that is fetched again from the database service on each use. Each
 * Log method builds a FiscalAuditLog row and appends it through the audit chain writer, which a
 * resolver finds at call time. Most of them then write a matching row to an older table: a
 * transaction trail, an error log or an access log. The CSV, JSON and PDF exports put a device and
 * certificate header first, write to a temporary file, read the file back as bytes and then delete
 * it. Archive export reads a stored file, checks its SHA-256, and decrypts it with AES-GCM when it
 * is marked as encrypted.
 */
using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;
using SQLite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalneRel.Services
{
    /// <summary>
    /// Holds no mutable state of its own: every field is readonly or const. All persistence goes
    /// through the injected database service, and all chain access goes through the resolver.
    /// </summary>
    public class EnhancedAuditService : IAuditService
    {
        /// <summary>
        /// Serves as the connection source and also as the owner of the AuditChain property. Both
        /// are reached by casting to DatabaseService.
        /// </summary>
        private readonly IDatabaseService _databaseService;
        private readonly IDeviceIdentityService _deviceIdentity;
        /// <summary>
        /// May be null. When it is, the export headers simply leave out the certificate fields.
        /// </summary>
        private readonly IFiscalCertificateService _certService;
        /// <summary>
        /// May be null. Archive key lookups then return null, and encrypted archives cannot be
        /// opened.
        /// </summary>
        private readonly ISecureKeyStore _keyStore;
        /// <summary>
        /// Name of the key-store entry that holds the archive key. If it is renamed, the key stored
        /// earlier is no longer found, and a new key would be generated in its place.
        /// </summary>
        private const string ArchiveKeyName = "telrador.audit.archive_key.v1";
        /// <summary>
        /// Together with GcmTagSize, this fixes the archive blob layout: nonce at offset 0, tag at
        /// offset 12, ciphertext from offset 28. Blobs already written depend on these values.
        /// </summary>
        private const int GcmNonceSize = 12;
        private const int GcmTagSize = 16;

        // Lazy resolver for the chain seam, evaluated per write, so a replaced
        // database object is picked up instead of a captured instance.
        private readonly Func<IAuditChainWriter?> _auditChain;

        /// <summary>
        /// Re-evaluated on every access, so each query uses whatever connection the service holds
        /// at that moment. The hard cast requires the injected service to be a DatabaseService; any
        /// other implementation throws InvalidCastException on first use.
        /// </summary>
        private SQLiteAsyncConnection _database => ((DatabaseService)_databaseService).GetDatabaseConnection();

        /// <summary>
        /// Only the database service is required. The identity, certificate and key-store services
        /// default to null, and each feature that depends on one of them degrades when it is
        /// missing.
        /// </summary>
        public EnhancedAuditService(
            IDatabaseService databaseService,
            IDeviceIdentityService? deviceIdentity = null,
            IFiscalCertificateService? certService = null,
            ISecureKeyStore? keyStore = null)
        {
            _databaseService = databaseService;
            _deviceIdentity = deviceIdentity;
            _certService = certService;
            // The lambda captures the parameter, not the chain. Every invoke reads AuditChain
            // again, and the `as` yields null instead of throwing when the service is not a
            // DatabaseService.
            _auditChain = () => (databaseService as DatabaseService)?.AuditChain;
            _keyStore = keyStore;
        }

        // Builds the identity + certificate header that goes at the top of every
        // export, taken at export time. Every dependency is optional and failures
        // are non-fatal — a missing identity must not stop a compliance export,
        // it just records what could not be obtained.
        private async Task<Dictionary<string, string>> BuildExportHeaderAsync()
        {
            // Keys are added one at a time, so a failure part-way through keeps the keys already
            // set. For example, if the identity lookup succeeds and the certificate lookup throws,
            // the header holds only the four Device keys.
            var header = new Dictionary<string, string>();
            try
            {
                if (_deviceIdentity != null)
                {
                    var d = await _deviceIdentity.GetAsync();
                    header["DeviceUuid"] = d.Uuid;
                    header["DeviceMac"] = d.MacAddress;
                    header["DeviceSerial"] = d.SerialNumber;
                    header["DeviceFingerprint"] = d.Fingerprint;
                }
                if (_certService != null)
                {
                    var c = await _certService.GetCertificateStatusAsync();
                    header["CertSubject"] = c.Subject;
                    // A certificate with no NotBefore, NotAfter or DaysUntilExpiry stores a null
                    // value under the key rather than leaving the key out. Dates use the
                    // round-trip "o" format.
                    header["CertNotBefore"] = c.NotBefore?.ToString("o");
                    header["CertNotAfter"] = c.NotAfter?.ToString("o");
                    header["CertDaysUntilExpiry"] = c.DaysUntilExpiry?.ToString();
                }
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex.Message); }
            return header;
        }

        /// <summary>
        /// Log transaction audit trail
        /// </summary>
        public async Task LogTransactionAsync(string transactionNumber, DateTime timestamp, decimal totalAmount, string fiscalNumber, string operatorId, string details)
        {
            try
            {
                // The hash input is only the transaction number, the timestamp and the amount. The
                // fiscal number, operator and details do not feed into it.
                var auditLog = new FiscalAuditLog
                {
                    LogType = "TRANSACTION",
                    Timestamp = timestamp,
                    TransactionNumber = transactionNumber,
                    Amount = totalAmount,
                    FiscalNumber = fiscalNumber,
                    OperatorId = operatorId,
                    Details = details,
                    HashValue = GenerateHashValue(transactionNumber, timestamp, totalAmount)
                };

                // The chain row goes first. If this append throws, the legacy trail row below is
                // never written, and the catch hides both outcomes from the caller.
                await InsertAuditLogAsync(auditLog);
                
                // Also log to transaction audit trail for backward compatibility
                var trail = new TransactionAuditTrail
                {
                    TransactionNumber = transactionNumber,
                    TransactionDateTime = timestamp,
                    TotalAmount = totalAmount,
                    OperatorId = operatorId,
                    Status = "FISCALIZED",
                    CreatedDate = DateTime.Now
                };
                
                // CreatedDate is the local clock at write time and can differ from the transaction
                // timestamp passed in. Status is always "FISCALIZED" here.
                await _database.InsertAsync(trail);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Log transaction error
        /// </summary>
        public async Task LogErrorAsync(string errorCode, string errorMessage, string context, DateTime timestamp)
        {
            try
            {
                // The hash covers only the error code and the timestamp, so two errors with the
                // same code at the same instant but different messages produce the same HashValue.
                var auditLog = new FiscalAuditLog
                {
                    LogType = "ERROR",
                    Timestamp = timestamp,
                    ErrorCode = errorCode,
                    ErrorMessage = errorMessage,
                    ErrorContext = context,
                    Details = $"Error: {errorCode} - {errorMessage}",
                    HashValue = GenerateHashValue(errorCode, timestamp)
                };

                await InsertAuditLogAsync(auditLog);
                
                // Also log to error log for backward compatibility
                var errorLog = new SystemErrorLog
                {
                    Timestamp = timestamp,
                    ErrorCode = errorCode,
                    ErrorMessage = errorMessage,
                    Context = context,
                    ErrorType = DetermineErrorType(errorCode, context),
                    Severity = DetermineErrorSeverity(errorCode)
                };
                
                await _database.InsertAsync(errorLog);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Log user login
        /// </summary>
        public async Task LogLoginAsync(string username, DateTime loginTime, bool success, string ipAddress = null)
        {
            try
            {
                // A fresh GUID is generated for every attempt, failed ones included. The same
                // value is copied into the access-log row below, which links the two rows.
                var auditLog = new FiscalAuditLog
                {
                    LogType = "LOGIN",
                    Timestamp = loginTime,
                    Username = username,
                    Success = success,
                    IpAddress = ipAddress,
                    SessionId = Guid.NewGuid().ToString(),
                    Details = success ? $"User {username} logged in successfully" : $"Failed login attempt for {username}",
                    HashValue = GenerateHashValue(username, loginTime, success)
                };

                await InsertAuditLogAsync(auditLog);
                
                // Also log to access log for backward compatibility
                var accessLog = new SystemAccessLog
                {
                    Username = username,
                    LoginTime = loginTime,
                    IpAddress = ipAddress,
                    SessionId = auditLog.SessionId,
                    LoginSuccess = success,
                    IsActive = success
                };
                
                await _database.InsertAsync(accessLog);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Log user logout
        /// </summary>
        public async Task LogLogoutAsync(string username, DateTime logoutTime)
        {
            try
            {
                var auditLog = new FiscalAuditLog
                {
                    LogType = "LOGOUT",
                    Timestamp = logoutTime,
                    Username = username,
                    Details = $"User {username} logged out",
                    HashValue = GenerateHashValue(username, logoutTime)
                };

                await InsertAuditLogAsync(auditLog);
                
                // Update session log
                var session = await _database.Table<SystemAccessLog>()
                    .Where(s => s.Username == username && s.IsActive)
                    .OrderByDescending(s => s.LoginTime)
                    .FirstOrDefaultAsync();
                
                if (session != null)
                {
                    session.LogoutTime = logoutTime;
                    session.IsActive = false;
                    // Duration is measured from the stored login time. A login at 09:00 and a
                    // logout at 17:30 store 8 h 30 min, and a logout time earlier than the login
                    // gives a negative span.
                    session.SessionDuration = logoutTime - session.LoginTime;
                    await _database.UpdateAsync(session);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Log system modification
        /// </summary>
        public async Task LogSystemModificationAsync(string modificationType, string details, string userId, DateTime timestamp)
        {
            try
            {
                // Same row as the Required variant; this wrapper only adds the swallow-all catch.
                await LogSystemModificationRequiredAsync(modificationType, details, userId, timestamp);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Like LogSystemModificationAsync but lets the failure reach the caller. Use this when
        /// the modification would be unaccountable without its audit row — the best-effort
        /// swallow above is the right behaviour for every other caller.
        /// </summary>
        public async Task LogSystemModificationRequiredAsync(string modificationType, string details, string userId, DateTime timestamp)
        {
            // Has no try/catch, so any exception from the chain append reaches the caller, and no
            // row is written in that case.
            var auditLog = new FiscalAuditLog
            {
                LogType = "SYSTEM_MODIFICATION",
                Timestamp = timestamp,
                UserId = userId,
                ModificationType = modificationType,
                Details = details,
                HashValue = GenerateHashValue(modificationType, timestamp, userId)
            };

            await InsertAuditLogAsync(auditLog);
        }

        /// <summary>
        /// Log fiscal device operation
        /// </summary>
        public async Task LogFiscalDeviceOperationAsync(string operation, string deviceId, DateTime timestamp, bool success, string? details = null)
        {
            try
            {
                // When the caller passes no details, a generic sentence built from the device id
                // and the operation is stored instead.
                var auditLog = new FiscalAuditLog
                {
                    LogType = "FISCAL_DEVICE",
                    Timestamp = timestamp,
                    DeviceId = deviceId,
                    DeviceOperation = operation,
                    Success = success,
                    Details = details ?? $"Fiscal device {deviceId} operation: {operation}",
                    HashValue = GenerateHashValue(operation, deviceId, timestamp)
                };

                await InsertAuditLogAsync(auditLog);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Export audit logs to CSV — streamed to a temp file in bounded
        /// 1000-row pages rather than materializing the whole range and
        /// building one unbounded string. The device/certificate header is
        /// prepended; the result is read back as bytes for the existing
        /// share/download path.
        /// </summary>
        public async Task<byte[]> ExportAuditLogsCsvAsync(DateTime startDate, DateTime endDate, string? logType = null)
        {
            // The header is fetched before any file work, so a slow identity or certificate
            // service delays the export but never leaves a half-written temp file.
            var hdr = await BuildExportHeaderAsync();
            // A GUID in "N" format keeps concurrent exports on separate files.
            var temp = Path.Combine(
                Path.GetTempPath(),
                $"telrador-audit-csv-{Guid.NewGuid():N}.tmp");
            try
            {
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var w = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    AuditCsvExportWriter.WritePreamble(
                        w, hdr, startDate, endDate, DateTime.UtcNow);
                    AuditCsvExportWriter.WriteColumnHeader(w);

                    // Offset paging stops after a short page or an empty one. 2,500 rows run three
                    // queries (1000, 1000, 500). 2,000 rows also run three, the third returning
                    // nothing and breaking out.
                    int offset = 0;
                    const int pageSize = 1000;
                    List<FiscalAuditLog> page;
                    do
                    {
                        page = await PageAuditLogsForExportAsync(
                            startDate, endDate, logType, offset, pageSize);
                        if (page.Count == 0) break;
                        foreach (var log in page)
                            AuditCsvExportWriter.WriteRow(w, log);
                        offset += page.Count;
                    }
                    while (page.Count >= pageSize);

                    // Flushes the writer's buffer before the using blocks dispose the writer and
                    // the stream.
                    await w.FlushAsync();
                }
                // The read happens after both using blocks have closed the file. That matters
                // because the file was opened with FileShare.None.
                return await File.ReadAllBytesAsync(temp);
            }
            finally
            {
                // Runs after the bytes are already in memory. A failed delete is ignored so that
                // it cannot replace the result, or an earlier exception, with its own.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        /// <summary>
        /// One page of the export query — same filter and timestamp ordering as
        /// GetAuditLogsForExport with an Id tie-break, bounded (Skip/Take) so an
        /// export holds at most one page in memory at a time.
        /// </summary>
        private async Task<List<FiscalAuditLog>> PageAuditLogsForExportAsync(
            DateTime startDate,
            DateTime endDate,
            string? logType,
            int skip,
            int take)
        {
            // Both range bounds are inclusive. A null or empty logType applies no type filter.
            var query = _database.Table<FiscalAuditLog>()
                .Where(l => l.Timestamp >= startDate && l.Timestamp <= endDate);

            if (!string.IsNullOrEmpty(logType))
                query = query.Where(l => l.LogType == logType);

            // The Id tie-break gives rows with equal timestamps one fixed order across separate
            // queries. Without it, offset paging could repeat or skip such rows at page edges.
            return await query
                .OrderBy(l => l.Timestamp)
                .ThenBy(l => l.Id)
                .Skip(skip)
                .Take(take)
                .ToListAsync();
        }

        /// <summary>
        /// Export audit logs to JSON
        /// </summary>
        public async Task<byte[]> ExportAuditLogsJsonAsync(DateTime startDate, DateTime endDate, string? logType = null)
        {
            // Unlike the CSV path, this loads the whole filtered range into one list before
            // serializing, and RecordCount comes from that list.
            var logs = await GetAuditLogsForExport(startDate, endDate, logType);
            // Wrap in a device/certificate header so the JSON export is
            // self-describing, matching the CSV format.
            var hdr = await BuildExportHeaderAsync();
            // Every header value is a string taken from the dictionary. A key the header builder
            // could not fill serializes as null.
            var export = new
            {
                Header = new
                {
                    ExportedAt = DateTime.Now,
                    StartDate = startDate,
                    EndDate = endDate,
                    LogType = logType ?? "ALL",
                    RecordCount = logs.Count,
                    Device = new
                    {
                        Uuid = hdr.GetValueOrDefault("DeviceUuid"),
                        Mac = hdr.GetValueOrDefault("DeviceMac"),
                        Serial = hdr.GetValueOrDefault("DeviceSerial"),
                        Fingerprint = hdr.GetValueOrDefault("DeviceFingerprint"),
                    },
                    Certificate = new
                    {
                        Subject = hdr.GetValueOrDefault("CertSubject"),
                        NotBefore = hdr.GetValueOrDefault("CertNotBefore"),
                        NotAfter = hdr.GetValueOrDefault("CertNotAfter"),
                        DaysUntilExpiry = hdr.GetValueOrDefault("CertDaysUntilExpiry"),
                    },
                },
                Logs = logs
            };
            // camelCase applies to the header names and to the serialized FiscalAuditLog
            // properties alike.
            var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };
            // Stream the potentially large document to a temp file instead of
            // building one unbounded string first, as the CSV export does.
            var temp = Path.Combine(Path.GetTempPath(),
                $"telrador-audit-json-{Guid.NewGuid():N}.tmp");
            try
            {
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // The FileStream is disposed before the read below, so all serialized bytes
                    // are on disk when the file is read back.
                    await System.Text.Json.JsonSerializer.SerializeAsync(stream, export, options);
                }
                return await File.ReadAllBytesAsync(temp);
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        /// <summary>
        /// Export the filtered audit-log view to a PDF — streamed to a temp file
        /// (telrador-audit-pdf-...) like every other export. It carries the
        /// device/certificate identity header, the record count and the audit
        /// chain verdict.
        /// </summary>
        public async Task<byte[]> ExportAuditLogsPdfAsync(DateTime startDate, DateTime endDate, string? logType = null)
        {
            // The header, the count and the chain check all run before the temp file is opened.
            var hdr = await BuildExportHeaderAsync();

            // Total matching rows (cheap COUNT, same filter as the paged query).
            int total = await CountAuditLogsForExportAsync(startDate, endDate, logType);

            var generatedAt = DateTime.Now;

            // Operator-readable verdict for the header.
            // Null means the check could not run at all — not that the chain is
            // broken — so it is reported as not checked.
            var chain = await VerifyAuditChainAsync();
            // VerifyAuditChainAsync checks the whole chain, not just the date and type filter of
            // this export. A null result becomes a NotChecked verdict, while a real verification
            // result keeps its own verdict.
            var verdict = chain?.Verdict ?? AuditIntegrityVerdict.NotChecked();

            // The rows are streamed page by page to the renderer, so the whole
            // filtered set is never held in memory at once.
            var temp = Path.Combine(
                Path.GetTempPath(),
                $"telrador-audit-pdf-{Guid.NewGuid():N}.tmp");
            try
            {
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // The row stream is passed unstarted. Its page queries run only as the
                    // renderer enumerates it, so they happen while the output file is open. The
                    // chain result is passed as well, and it may be null.
                    await AuditPdfRenderer.RenderAsync(
                        hdr, startDate, endDate, logType, total,
                        generatedAt, verdict, StreamAuditLogsForPdfAsync(startDate, endDate, logType), stream,
                        chain);
                }
                return await File.ReadAllBytesAsync(temp);
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        /// <summary>
        /// The filtered audit LINES (header, then the formatted rows) as an
        /// IAsyncEnumerable<string>. Rows are paged 1000 at a time, so only one
        /// page is held in memory while its lines are produced.
        /// </summary>
        private async System.Collections.Generic.IAsyncEnumerable<string> BuildAuditPdfLinesAsync(
            Dictionary<string, string> hdr,
            DateTime startDate,
            DateTime endDate,
            string? logType,
            int total,
            DateTime generatedAt)
        {
            // Header lines come out first, in full, before any row is queried.
            foreach (var l in AuditPdfLayout.Header(
                hdr, startDate, endDate, logType, total, generatedAt))
            {
                yield return l;
            }

            const int pageSize = 1000;
            int offset = 0;
            List<FiscalAuditLog> page;
            // Same offset loop as the CSV export. Here an empty page ends the iterator with yield
            // break instead of a loop break.
            do
            {
                page = await PageAuditLogsForExportAsync(
                    startDate, endDate, logType, offset, pageSize);
                if (page.Count == 0)
                    yield break;
                foreach (var line in AuditPdfLayout.FormatRows(page))
                    yield return line;
                offset += page.Count;
            }
            while (page.Count >= pageSize);
        }

        /// <summary>
        /// The filtered audit rows, paged one bounded page at a time
        /// (Skip/Take, 1000/page) as an IAsyncEnumerable<FiscalAuditLog> — the same
        /// filter CountAuditLogsForExportAsync uses, with a stable tie-break.
        /// Peak memory is one ~1000-row page. A short page ends the enumeration
        /// (no trailing empty query).
        /// </summary>
        private async System.Collections.Generic.IAsyncEnumerable<FiscalAuditLog> StreamAuditLogsForPdfAsync(
            DateTime startDate,
            DateTime endDate,
            string? logType)
        {
            const int pageSize = 1000;
            int offset = 0;
            // Unlike the other loops, a short page ends enumeration without one more query. 2,500
            // rows take three queries. 2,000 rows still take three, because the second page is
            // full and only an empty third page ends it.
            while (true)
            {
                var page = await PageAuditLogsForExportAsync(
                    startDate, endDate, logType, offset, pageSize);
                if (page.Count == 0)
                    yield break;
                foreach (var row in page)
                    yield return row;
                offset += page.Count;
                if (page.Count < pageSize)
                    yield break;
            }
        }

        /// <summary>
        /// Count matching audit rows (cheap COUNT query). Its filter mirrors
        /// GetAuditLogsForExport so the reported total matches the exported rows.
        /// </summary>
        private async Task<int> CountAuditLogsForExportAsync(
            DateTime startDate,
            DateTime endDate,
            string? logType)
        {
            var query = _database.Table<FiscalAuditLog>()
                .Where(l => l.Timestamp >= startDate && l.Timestamp <= endDate);

            if (!string.IsNullOrEmpty(logType))
                query = query.Where(l => l.LogType == logType);

            // Runs as a COUNT with the same range and type filter as the page query. Rows written
            // between this count and the paged reads can make the two differ.
            return await query.CountAsync();
        }

        /// <summary>
        /// Assemble the HTML audit-log report.
        /// </summary>
        private string GenerateAuditReportHtml(
            List<FiscalAuditLog> logs,
            DateTime startDate,
            DateTime endDate,
            string? logType)
        {
            // Builds the whole document in memory as a single string. Field values are
            // interpolated as they are, without HTML encoding.
            var html = new StringBuilder();
            
            // HTML Document Header with comprehensive styling
            html.AppendLine("<!DOCTYPE html>");
            html.AppendLine("<html lang='en'>");
            html.AppendLine("<head>");
            html.AppendLine("    <meta charset='UTF-8'>");
            html.AppendLine("    <meta name='viewport' content='width=device-width, initial-scale=1.0'>");
            html.AppendLine("    <title>Fiscal Software Audit Report - ATK Compliance</title>");
            html.AppendLine("    <style>");
            // In print media, rows are kept whole across page breaks and anything marked no-print
            // is hidden.
            html.AppendLine("        @media print {");
            html.AppendLine("            body { margin: 0; }");
            html.AppendLine("            .no-print { display: none; }");
            html.AppendLine("            table { page-break-inside: auto; }");
            html.AppendLine("            tr { page-break-inside: avoid; page-break-after: auto; }");
            html.AppendLine("        }");
            html.AppendLine("        body {");
            html.AppendLine("            font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;");
            html.AppendLine("            margin: 20px;");
            html.AppendLine("            background-color: #f8f9fa;");
            html.AppendLine("            color: #333;");
            html.AppendLine("        }");
            html.AppendLine("        .container {");
            html.AppendLine("            max-width: 1200px;");
            html.AppendLine("            margin: 0 auto;");
            html.AppendLine("            background: white;");
            html.AppendLine("            padding: 30px;");
            html.AppendLine("            border-radius: 8px;");
            html.AppendLine("            box-shadow: 0 2px 10px rgba(0,0,0,0.1);");
            html.AppendLine("        }");
            html.AppendLine("        .header {");
            html.AppendLine("            text-align: center;");
            html.AppendLine("            margin-bottom: 40px;");
            html.AppendLine("            border-bottom: 3px solid #007bff;");
            html.AppendLine("            padding-bottom: 20px;");
            html.AppendLine("        }");
            html.AppendLine("        .title {");
            html.AppendLine("            font-size: 28px;");
            html.AppendLine("            font-weight: bold;");
            html.AppendLine("            color: #007bff;");
            html.AppendLine("            margin-bottom: 10px;");
            html.AppendLine("        }");
            html.AppendLine("        .subtitle {");
            html.AppendLine("            font-size: 18px;");
            html.AppendLine("            color: #6c757d;");
            html.AppendLine("            margin-bottom: 15px;");
            html.AppendLine("        }");
            html.AppendLine("        .meta {");
            html.AppendLine("            font-size: 14px;");
            html.AppendLine("            color: #495057;");
            html.AppendLine("            margin: 5px 0;");
            html.AppendLine("        }");
            html.AppendLine("        .stats-container {");
            html.AppendLine("            display: grid;");
            html.AppendLine("            grid-template-columns: repeat(auto-fit, minmax(200px, 1fr));");
            html.AppendLine("            gap: 20px;");
            html.AppendLine("            margin: 30px 0;");
            html.AppendLine("        }");
            html.AppendLine("        .stat-card {");
            html.AppendLine("            background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);");
            html.AppendLine("            color: white;");
            html.AppendLine("            padding: 20px;");
            html.AppendLine("            border-radius: 8px;");
            html.AppendLine("            text-align: center;");
            html.AppendLine("            box-shadow: 0 4px 6px rgba(0,0,0,0.1);");
            html.AppendLine("        }");
            html.AppendLine("        .stat-number {");
            html.AppendLine("            font-size: 32px;");
            html.AppendLine("            font-weight: bold;");
            html.AppendLine("            margin-bottom: 8px;");
            html.AppendLine("        }");
            html.AppendLine("        .stat-label {");
            html.AppendLine("            font-size: 14px;");
            html.AppendLine("            opacity: 0.9;");
            html.AppendLine("        }");
            html.AppendLine("        table {");
            html.AppendLine("            width: 100%;");
            html.AppendLine("            border-collapse: collapse;");
            html.AppendLine("            margin: 30px 0;");
            html.AppendLine("            font-size: 12px;");
            html.AppendLine("            background: white;");
            html.AppendLine("        }");
            html.AppendLine("        th, td {");
            html.AppendLine("            border: 1px solid #dee2e6;");
            html.AppendLine("            padding: 8px 12px;");
            html.AppendLine("            text-align: left;");
            html.AppendLine("            vertical-align: top;");
            html.AppendLine("        }");
            html.AppendLine("        th {");
            html.AppendLine("            background: linear-gradient(135deg, #007bff, #0056b3);");
            html.AppendLine("            color: white;");
            html.AppendLine("            font-weight: bold;");
            html.AppendLine("            font-size: 11px;");
            html.AppendLine("            text-transform: uppercase;");
            html.AppendLine("            letter-spacing: 0.5px;");
            html.AppendLine("        }");
            html.AppendLine("        .transaction-row { background-color: #e8f5e8; }");
            html.AppendLine("        .error-row { background-color: #ffe8e8; }");
            html.AppendLine("        .system-row { background-color: #e8f0ff; }");
            html.AppendLine("        .login-row { background-color: #fff8e8; }");
            html.AppendLine("        .logout-row { background-color: #f0f8ff; }");
            html.AppendLine("        .fiscal-row { background-color: #f0fff0; }");
            html.AppendLine("        tr:hover { background-color: #f1f3f4 !important; }");
            html.AppendLine("        .footer {");
            html.AppendLine("            margin-top: 50px;");
            html.AppendLine("            text-align: center;");
            html.AppendLine("            font-size: 11px;");
            html.AppendLine("            color: #6c757d;");
            html.AppendLine("            border-top: 2px solid #dee2e6;");
            html.AppendLine("            padding-top: 20px;");
            html.AppendLine("        }");
            html.AppendLine("        .hash-value {");
            html.AppendLine("            font-family: 'Courier New', monospace;");
            html.AppendLine("            font-size: 10px;");
            html.AppendLine("            background-color: #f8f9fa;");
            html.AppendLine("            padding: 2px 4px;");
            html.AppendLine("            border-radius: 3px;");
            html.AppendLine("        }");
            html.AppendLine("        .timestamp {");
            html.AppendLine("            font-family: 'Courier New', monospace;");
            html.AppendLine("            font-weight: bold;");
            html.AppendLine("        }");
            html.AppendLine("        .amount {");
            html.AppendLine("            font-weight: bold;");
            html.AppendLine("            color: #28a745;");
            html.AppendLine("        }");
            html.AppendLine("        .error-code {");
            html.AppendLine("            font-weight: bold;");
            html.AppendLine("            color: #dc3545;");
            html.AppendLine("        }");
            html.AppendLine("        .compliance-notice {");
            html.AppendLine("            background: #d4edda;");
            html.AppendLine("            border: 1px solid #c3e6cb;");
            html.AppendLine("            color: #155724;");
            html.AppendLine("            padding: 15px;");
            html.AppendLine("            border-radius: 5px;");
            html.AppendLine("            margin: 20px 0;");
            html.AppendLine("        }");
            html.AppendLine("    </style>");
            html.AppendLine("</head>");
            html.AppendLine("<body>");
            html.AppendLine("    <div class='container'>");
            
            // Header Section
            html.AppendLine("        <div class='header'>");
            html.AppendLine("            <div class='title'>Fiscal Software Audit Report</div>");
            html.AppendLine("            <div class='subtitle'>Albanian Tax Authority (ATK) Compliance Report</div>");
            // A null logType shows as "ALL LOGS". An empty string is printed as empty.
            html.AppendLine($"            <div class='meta'><strong>Report Type:</strong> {logType ?? "ALL LOGS"}</div>");
            html.AppendLine($"            <div class='meta'><strong>Period:</strong> {startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd}</div>");
            html.AppendLine($"            <div class='meta'><strong>Generated:</strong> {DateTime.Now:yyyy-MM-dd HH:mm:ss}</div>");
            html.AppendLine($"            <div class='meta'><strong>Total Records:</strong> {logs.Count:N0}</div>");
            html.AppendLine("        </div>");

            // Compliance Notice
            html.AppendLine("        <div class='compliance-notice'>");
            html.AppendLine("            <strong>ATK Compliance Notice:</strong> This report contains complete audit trails as required by Albanian Tax Authority regulations. ");
            html.AppendLine("            All transactions, system modifications, user access, and errors are logged with cryptographic integrity verification. ");
            html.AppendLine("            Data retention period: 6 years minimum as per fiscal software requirements.");
            html.AppendLine("        </div>");

            // Statistics Dashboard
            var transactionCount = logs.Count(l => l.LogType == "TRANSACTION");
            var errorCount = logs.Count(l => l.LogType == "ERROR");
            var loginCount = logs.Count(l => l.LogType == "LOGIN");
            var logoutCount = logs.Count(l => l.LogType == "LOGOUT");
            var systemModCount = logs.Count(l => l.LogType == "SYSTEM_MODIFICATION");
            var fiscalDeviceCount = logs.Count(l => l.LogType == "FISCAL_DEVICE");
            // Only TRANSACTION rows that have an Amount are summed, so rows of other types never
            // add revenue, even when they carry an amount.
            var totalAmount = logs.Where(l => l.LogType == "TRANSACTION" && l.Amount.HasValue).Sum(l => l.Amount!.Value);

            html.AppendLine("        <div class='stats-container'>");
            html.AppendLine("            <div class='stat-card'>");
            html.AppendLine($"                <div class='stat-number'>{transactionCount:N0}</div>");
            html.AppendLine("                <div class='stat-label'>Fiscal Transactions</div>");
            html.AppendLine("            </div>");
            html.AppendLine("            <div class='stat-card'>");
            // The "C" format uses the current culture's currency symbol and decimal rules.
            html.AppendLine($"                <div class='stat-number'>{totalAmount:C}</div>");
            html.AppendLine("                <div class='stat-label'>Total Revenue</div>");
            html.AppendLine("            </div>");
            html.AppendLine("            <div class='stat-card'>");
            html.AppendLine($"                <div class='stat-number'>{errorCount:N0}</div>");
            html.AppendLine("                <div class='stat-label'>System Errors</div>");
            html.AppendLine("            </div>");
            html.AppendLine("            <div class='stat-card'>");
            html.AppendLine($"                <div class='stat-number'>{loginCount + logoutCount:N0}</div>");
            html.AppendLine("                <div class='stat-label'>Access Events</div>");
            html.AppendLine("            </div>");
            html.AppendLine("            <div class='stat-card'>");
            html.AppendLine($"                <div class='stat-number'>{systemModCount:N0}</div>");
            html.AppendLine("                <div class='stat-label'>System Modifications</div>");
            html.AppendLine("            </div>");
            html.AppendLine("            <div class='stat-card'>");
            html.AppendLine($"                <div class='stat-number'>{fiscalDeviceCount:N0}</div>");
            html.AppendLine("                <div class='stat-label'>Fiscal Device Events</div>");
            html.AppendLine("            </div>");
            html.AppendLine("        </div>");

            // Detailed Logs Table
            html.AppendLine("        <h3 style='color: #007bff; margin-top: 40px;'>Detailed Audit Log</h3>");
            html.AppendLine("        <table>");
            html.AppendLine("            <thead>");
            html.AppendLine("                <tr>");
            html.AppendLine("                    <th>Timestamp</th>");
            html.AppendLine("                    <th>Log Type</th>");
            html.AppendLine("                    <th>User</th>");
            html.AppendLine("                    <th>Transaction #</th>");
            html.AppendLine("                    <th>Amount</th>");
            html.AppendLine("                    <th>Fiscal #</th>");
            html.AppendLine("                    <th>Error Code</th>");
            html.AppendLine("                    <th>Details</th>");
            html.AppendLine("                    <th>IP Address</th>");
            html.AppendLine("                    <th>Device ID</th>");
            html.AppendLine("                    <th>Status</th>");
            html.AppendLine("                    <th>Integrity Hash</th>");
            html.AppendLine("                </tr>");
            html.AppendLine("            </thead>");
            html.AppendLine("            <tbody>");

            // HTML is the working view: cap it so it stays responsive. The cut is
            // printed rather than silent; the complete set belongs to the export paths.
            const int htmlDisplayCap = 2000;
            // With 2,500 logs, the first 2,000 in list order are rendered, and the note below
            // reports the total of 2,500.
            foreach (var log in logs.Take(htmlDisplayCap))
            {
                var rowClass = GetRowClass(log.LogType);
                html.AppendLine($"                <tr class='{rowClass}'>");
                html.AppendLine($"                    <td class='timestamp'>{log.Timestamp:yyyy-MM-dd HH:mm:ss}</td>");
                html.AppendLine($"                    <td><strong>{log.LogType ?? ""}</strong></td>");
                html.AppendLine($"                    <td>{log.Username ?? ""}</td>");
                html.AppendLine($"                    <td>{log.TransactionNumber ?? ""}</td>");
                html.AppendLine($"                    <td class='amount'>{log.Amount?.ToString("C") ?? ""}</td>");
                html.AppendLine($"                    <td>{log.FiscalNumber ?? ""}</td>");
                html.AppendLine($"                    <td class='error-code'>{log.ErrorCode ?? ""}</td>");
                html.AppendLine($"                    <td>{TruncateText(log.Details, 80)}</td>");
                html.AppendLine($"                    <td>{log.IpAddress ?? ""}</td>");
                html.AppendLine($"                    <td>{log.DeviceId ?? ""}</td>");
                // Success is three-state: true and false get a marker, and null leaves the cell
                // empty.
                html.AppendLine($"                    <td>{(log.Success.HasValue ? (log.Success.Value ? "✓ SUCCESS" : "✗ FAILED") : "")}</td>");
                // A SHA-256 hash in Base64 is 44 characters, so only its first 12 are shown,
                // followed by "...".
                html.AppendLine($"                    <td class='hash-value'>{TruncateText(log.HashValue, 12)}</td>");
                html.AppendLine("                </tr>");
            }

            html.AppendLine("            </tbody>");
            html.AppendLine("        </table>");

            // The note's text hard-codes 2,000, so it must change together with htmlDisplayCap.
            if (logs.Count > htmlDisplayCap)
            {
                html.AppendLine(
                    $"        <p style='color: #dc3545; font-weight: bold;'>Note: Only the first 2,000 records are displayed in this report. Total records: {logs.Count:N0}</p>");
            }

            // Footer with compliance information
            var reportHash = ComputeHash(string.Join("", logs.Select(l => l.HashValue)));
            html.AppendLine("        <div class='footer'>");
            html.AppendLine("            <h4>Report Integrity & Compliance Information</h4>");
            html.AppendLine($"            <p><strong>Document Integrity Hash:</strong> <span class='hash-value'>{reportHash}</span></p>");
            html.AppendLine("            <p><strong>Compliance Standard:</strong> Albanian Tax Authority (ATK) Fiscal Software Requirements</p>");
            html.AppendLine("            <p><strong>Data Retention:</strong> This data is retained for a minimum of 6 years as required by law</p>");
            html.AppendLine("            <p><strong>Audit Trail:</strong> Complete and unmodified record of all fiscal operations</p>");
            html.AppendLine("            <p><strong>Verification:</strong> All entries are cryptographically signed to prevent tampering</p>");
            html.AppendLine($"            <p><strong>Report Generated:</strong> {DateTime.Now:yyyy-MM-dd HH:mm:ss} by authorized audit system</p>");
            html.AppendLine("            <hr>");
            html.AppendLine("            <p style='font-size: 10px; margin-top: 20px;'>");
            html.AppendLine("                This report is generated by certified fiscal software in compliance with Albanian Tax Authority regulations.<br>");
            html.AppendLine("                For questions regarding this audit trail, contact the system administrator.<br>");
            html.AppendLine("                <strong>Export Format:</strong> HTML (Print to PDF for official documentation)");
            html.AppendLine("            </p>");
            html.AppendLine("        </div>");
            
            html.AppendLine("    </div>");
            html.AppendLine("</body>");
            html.AppendLine("</html>");

            return html.ToString();
        }

        // Maps a LogType to its row shading class; an unknown LogType stays unshaded.
        private string GetRowClass(string? logType)
        {
            // Matching is exact and case-sensitive, so "transaction" in lower case gets no shading
            // class.
            return logType switch
            {
                "TRANSACTION" => "transaction-row",
                "ERROR" => "error-row",
                "SYSTEM_MODIFICATION" => "system-row",
                "FISCAL_DEVICE" => "fiscal-row",
                "LOGIN" => "login-row",
                "LOGOUT" => "logout-row",
                _ => "",
            };
        }

        // Truncates display text with an ellipsis. Display-only — the stored
        // HashValue is computed from the row's raw fields at write time, never
        // from this truncated copy.
        private string TruncateText(string? text, int maxLength)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            // Null and empty both give "". For example, TruncateText("abcdefghijklmnop", 12)
            // returns "abcdefghijkl...", so the result can be three characters longer than
            // maxLength.
            return text.Length > maxLength ? text[..maxLength] + "..." : text;
        }

        /// <summary>
        /// Get transaction logs with pagination
        /// </summary>
        public async Task<List<AuditLogEntry>> GetTransactionLogsAsync(DateTime startDate, DateTime endDate, int pageNumber = 1, int pageSize = 100)
        {
            // Page numbers start at 1. Page 3 with the default size of 100 skips 200 rows and
            // returns rows 201–300, newest first.
            var offset = (pageNumber - 1) * pageSize;
            var logs = await _database.Table<FiscalAuditLog>()
                .Where(l => l.LogType == "TRANSACTION" && l.Timestamp >= startDate && l.Timestamp <= endDate)
                .OrderByDescending(l => l.Timestamp)
                .Skip(offset)
                .Take(pageSize)
                .ToListAsync();

            return logs.Select(MapToAuditLogEntry).ToList();
        }

        /// <summary>
        /// Get error logs with pagination
        /// </summary>
        public async Task<List<AuditLogEntry>> GetErrorLogsAsync(DateTime startDate, DateTime endDate, int pageNumber = 1, int pageSize = 100)
        {
            var offset = (pageNumber - 1) * pageSize;
            var logs = await _database.Table<FiscalAuditLog>()
                .Where(l => l.LogType == "ERROR" && l.Timestamp >= startDate && l.Timestamp <= endDate)
                .OrderByDescending(l => l.Timestamp)
                .Skip(offset)
                .Take(pageSize)
                .ToListAsync();

            return logs.Select(MapToAuditLogEntry).ToList();
        }

        /// <summary>
        /// Get system logs with pagination
        /// </summary>
        public async Task<List<AuditLogEntry>> GetSystemLogsAsync(DateTime startDate, DateTime endDate, int pageNumber = 1, int pageSize = 100)
        {
            var offset = (pageNumber - 1) * pageSize;
            // "System" covers both SYSTEM_MODIFICATION and FISCAL_DEVICE rows. They are merged
            // into one newest-first sequence.
            var logs = await _database.Table<FiscalAuditLog>()
                .Where(l => (l.LogType == "SYSTEM_MODIFICATION" || l.LogType == "FISCAL_DEVICE") && l.Timestamp >= startDate && l.Timestamp <= endDate)
                .OrderByDescending(l => l.Timestamp)
                .Skip(offset)
                .Take(pageSize)
                .ToListAsync();

            return logs.Select(MapToAuditLogEntry).ToList();
        }

        /// <summary>
        /// Get login logs with pagination
        /// </summary>
        public async Task<List<AuditLogEntry>> GetLoginLogsAsync(DateTime startDate, DateTime endDate, int pageNumber = 1, int pageSize = 100)
        {
            // AccessLogQuery builds the SQL and its parameters. Its result rows are read as
            // FiscalAuditLog and mapped like the other getters.
            var spec = AccessLogQuery.Build(startDate, endDate, pageNumber, pageSize);
            var logs = await _database.QueryAsync<FiscalAuditLog>(spec.Sql, spec.Args);
            return logs.Select(MapToAuditLogEntry).ToList();
        }

        /// <summary>
        /// Get audit statistics for the given date range — a handful of aggregate
        /// COUNT/SUM(/GROUP BY DATE) queries, never materializing the filtered
        /// range as a list.
        /// </summary>
        public async Task<AuditLogStats> GetAuditStatisticsAsync(DateTime startDate, DateTime endDate)
        {
            // The bounds reach the raw-SQL builders as DateTime.Ticks longs, not as DateTime
            // values.
            long startTicks = startDate.Ticks;
            long endTicks = endDate.Ticks;

            var typeAggSql = AuditStatsQuery.TypeAggregates(startTicks, endTicks);
            var errorsSql = AuditStatsQuery.ErrorsByType(startTicks, endTicks);
            var daySql = AuditStatsQuery.TransactionsByDay(startTicks, endTicks);

            // The three aggregate queries run one after another on the same connection. Each
            // returns small rows of counts or sums, not audit rows.
            var typeRows = await _database.QueryAsync<AuditStatsQuery.TypeAggRow>(typeAggSql.Sql, typeAggSql.Args);
            var errorRows = await _database.QueryAsync<AuditStatsQuery.CodeCountRow>(errorsSql.Sql, errorsSql.Args);
            var dayRows = await _database.QueryAsync<AuditStatsQuery.DayCountRow>(daySql.Sql, daySql.Args);

            // AuditStatsQuery.Build merges the three result sets. The fields are then copied one
            // by one into the public stats type.
            var built = AuditStatsQuery.Build(typeRows, errorRows, dayRows);

            return new AuditLogStats
            {
                TotalTransactions = built.TotalTransactions,
                TotalErrors = built.TotalErrors,
                TotalLogins = built.TotalLogins,
                FailedLogins = built.FailedLogins,
                SystemModifications = built.SystemModifications,
                TotalRevenue = built.TotalRevenue,
                ErrorsByType = built.ErrorsByType,
                TransactionsByDay = built.TransactionsByDay
            };
        }

        /// <summary>
        /// Search audit logs with text search
        /// </summary>
        public async Task<List<AuditLogEntry>> SearchAuditLogsAsync(string searchTerm, DateTime startDate, DateTime endDate, string? logType = null)
        {
            // Parameterized SQL search, capped at 1000 rows.
            var spec = AuditSearchQuery.Build(startDate, endDate, searchTerm, logType, 1000);
            var logs = await _database.QueryAsync<FiscalAuditLog>(
                spec.Sql, spec.Args);
            return logs.Select(MapToAuditLogEntry).ToList();
        }

        /// <summary>
        /// Get audit logs by user
        /// </summary>
        public async Task<List<AuditLogEntry>> GetLogsByUserAsync(string username, DateTime startDate, DateTime endDate)
        {
            // The match on username is exact and there is no row cap, so a busy user over a wide
            // range loads every matching row.
            var logs = await _database.Table<FiscalAuditLog>()
                .Where(l => l.Username == username && l.Timestamp >= startDate && l.Timestamp <= endDate)
                .OrderByDescending(l => l.Timestamp)
                .ToListAsync();

            return logs.Select(MapToAuditLogEntry).ToList();
        }

        /// <summary>
        /// Verify audit log integrity for the given date range
        /// </summary>
        public async Task<bool> VerifyAuditIntegrityAsync(DateTime startDate, DateTime endDate)
        {
            var outcome = await VerifyAuditIntegrityDetailedAsync(startDate, endDate, null);
            // Only Verified maps to true. NotChecked, caused by an internal fault, also returns
            // false, so a false result does not by itself mean tampering.
            return outcome.Outcome == AuditIntegrityOutcome.Verified;
        }

        /// <summary>
        /// Fiscal-export integrity verdict for the exact filter a report/export
        /// uses, decided by the Core integrity policy. An internal fault yields
        /// NotChecked, never a tampered verdict.
        /// </summary>
        public async Task<AuditIntegrityVerdict> VerifyAuditIntegrityDetailedAsync(
            DateTime startDate, DateTime endDate, string? logType = null)
        {
            try
            {
                // Applies the same filter and Timestamp-then-Id order as the exports, but loads
                // the full range into memory.
                var query = _database.Table<FiscalAuditLog>()
                    .Where(l => l.Timestamp >= startDate && l.Timestamp <= endDate);
                if (!string.IsNullOrEmpty(logType))
                    query = query.Where(l => l.LogType == logType);

                var logs = await query
                    .OrderBy(l => l.Timestamp)
                    .ThenBy(l => l.Id)
                    .ToListAsync();

                // Each row becomes a triple: Id, stored hash, and the hash that AuditLogStamp
                // recomputes from the row's fields. Overload resolution picks the FiscalAuditLog
                // overload here, not the params one.
                return AuditIntegrityPolicy.Check(
                    logs.Select(l => (l.Id, l.HashValue, GenerateHashValue(l))));
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex.Message); return AuditIntegrityVerdict.NotChecked(); }
        }

        /// <summary>
        /// Full recomputation of the audit hash chain. Null when the chain is
        /// unavailable or the check itself fails.
        /// </summary>
        public async Task<AuditChainVerification?> VerifyAuditChainAsync()
        {
            try
            {
                // Only the concrete chain service runs the full verification.
                // Null means the chain is unavailable, which the compliance check
                // reports as unverified, never as broken.
                var chain = (_databaseService as DatabaseService)?.AuditChain as AuditChainService;
                return chain == null ? null : await chain.VerifyAsync();
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex.Message); return null; }
        }

        /// <summary>
        /// Why the audit chain cannot be appended to right now, or null when it
        /// can. This is the reason behind a fiscal transaction that was
        /// refused, which is otherwise shown as the generic "audit trail
        /// suspended".
        ///
        /// It resolves the chain the way the write path does and asks the same
        /// question, so the explanation cannot drift from the refusal.
        /// </summary>
        public async Task<string?> DescribeAuditChainRefusalAsync()
        {
            // Uses the same resolver as InsertAuditLogAsync, so the answer reflects the chain
            // instance a write would use right now.
            var chain = _auditChain?.Invoke();
            if (chain == null) return "ChainUnavailable";
            try
            {
                var refusal = await chain.CheckAppendableAsync();
                // None maps to null, meaning the chain is appendable. Any other refusal value is
                // returned as its enum name.
                return refusal == AuditChainAppendRefusal.None ? null : refusal.ToString();
            }
            catch (Exception ex)
            {
                // Asking the question itself failed, which is its own answer and
                // must not read as a passing check.
                return $"{ex.GetType().Name}: {ex.Message}";
            }
        }

        /// <summary>
        /// Count audit log entries within a date range
        /// </summary>
        public Task<int> CountAuditLogsInRangeAsync(DateTime startDate, DateTime endDate, string? logType = null)
        {
            // Same COUNT query as the exports, so count and export totals cannot drift.
            return CountAuditLogsForExportAsync(startDate, endDate, logType);
        }

        /// <summary>
        /// Generate hash for audit data integrity
        /// </summary>
        public async Task<string> GenerateAuditHashAsync(DateTime startDate, DateTime endDate)
        {
            // Orders by Timestamp alone and joins the row hashes with no separator, then hashes
            // the result. Any change to the order or the separator changes the output.
            var logs = await _database.Table<FiscalAuditLog>()
                .Where(l => l.Timestamp >= startDate && l.Timestamp <= endDate)
                .OrderBy(l => l.Timestamp)
                .ToListAsync();

            var combinedData = string.Join("", logs.Select(l => l.HashValue));
            return ComputeHash(combinedData);
        }

        /// <summary>
        /// Date-based archiving is no longer supported; audit retention runs
        /// through AuditChainArchiver.
        /// </summary>
        public Task ArchiveOldLogsAsync(int retentionYears = 6)
            => throw new NotSupportedException("Audit retention runs through AuditChainArchiver. This date-based path cut holes in the chain, removed nothing from the hot table, and could write the archive in plaintext.");

        //══════════════════════ ATK PII Cleanup ══════════════════════
        /// <summary>
        /// Blanks the customer name/email/phone/address/tax-id columns of
        /// transactions older than the cutoff. The fiscal data itself is kept;
        /// only the personal-data fields are scrubbed.
        /// </summary>
        private async Task AnonymiseOldCustomerDataAsync(DateTime cutoffDate)
        {
            try
            {
                // Selects rows before the cutoff that have a non-empty name, phone or email. In
                // SQL, NULL != '' is not true, so rows with all three null are skipped, as are
                // rows that only have an address or tax id.
                var transactions = await _database.Table<Transaction>()
                    .Where(t => t.TransactionDate < cutoffDate && (t.CustomerName != "" || t.CustomerPhone != "" || t.CustomerEmail != ""))
                    .ToListAsync();

                int touched = 0;
                // Each row is updated on its own. An exception part-way leaves the earlier rows
                // blanked and the rest untouched, and the catch below hides the stop.
                foreach (var tx in transactions)
                {
                    tx.CustomerName    = "";
                    tx.CustomerPhone   = "";
                    tx.CustomerEmail   = "";
                    tx.CustomerAddress = "";
                    tx.CustomerTaxId   = "";
                    await _database.UpdateAsync(tx);
                    touched++;
                }
                if (touched > 0)
                    System.Diagnostics.Debug.WriteLine($"ATK PII cleanup: anonymised {touched} transactions older than {cutoffDate:yyyy-MM-dd}");
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex.Message); }
        }

        /// <summary>
        /// Get the names of the active archives, newest first.
        /// </summary>
        public async Task<List<string>> GetAvailableArchivesAsync()
        {
            // Archives marked inactive are left out. Newest CreatedDate comes first.
            var archives = await _database.Table<AuditArchive>()
                .Where(a => a.IsActive)
                .OrderByDescending(a => a.CreatedDate)
                .ToListAsync();

            return archives.Select(a => a.ArchiveName).ToList();
        }

        /// <summary>
        /// Export data from archived fiscal logs
        /// </summary>
        public async Task<byte[]> ExportArchivedLogsAsync(string archiveName, string format)
        {
            // The name is matched exactly. If several rows share it, the first row the query
            // returns is used.
            var archive = await _database.Table<AuditArchive>()
                .Where(a => a.ArchiveName == archiveName)
                .FirstOrDefaultAsync();

            if (archive == null || !File.Exists(archive.FilePath))
                throw new FileNotFoundException($"Archive {archiveName} not found");

            var fileBytes = await File.ReadAllBytesAsync(archive.FilePath);

            // The stored FileHash is compared with the SHA-256 of the bytes on disk. For an
            // encrypted archive, those bytes are the ciphertext blob, checked before decryption.
            if (ComputeHashBytes(fileBytes) != archive.FileHash)
                throw new InvalidOperationException($"Archive {archiveName} integrity check failed");

            // Decrypt the blob if it was encrypted at archive time. An encrypted
            // archive with no key, or one that fails authentication, is refused
            // rather than handed through. A non-encrypted archive is passed
            // through as-is.
            byte[] jsonData;
            if (archive.IsEncrypted)
            {
                // When the store holds no key yet, this call creates and saves a new one.
                // Authentication against that new key then fails, which surfaces as the
                // decryption-failed error below.
                var key = await GetOrCreateArchiveKeyAsync();
                if (key == null)
                    throw new InvalidOperationException($"Archive {archiveName} is encrypted but the key store is unavailable — cannot decrypt.");
                // Null covers a blob shorter than 28 bytes, a tag mismatch and any other
                // decryption error alike.
                var plain = DecryptArchiveBytes(fileBytes, key);
                if (plain == null)
                    throw new InvalidOperationException($"Archive {archiveName} decryption failed — the archive may be corrupt or the key may have changed.");
                jsonData = plain;
            }
            else
            {
                jsonData = fileBytes;
            }

            // The format check is case-insensitive through ToUpper. "json" returns the decrypted
            // bytes unchanged, without parsing them.
            if (format.ToUpper() == "JSON")
            {
                return jsonData;
            }
            
            // For CSV format, convert JSON to CSV
            var logs = JsonSerializer.Deserialize<List<FiscalAuditLog>>(Encoding.UTF8.GetString(jsonData)) ?? new List<FiscalAuditLog>();
            if (format.ToUpper() == "CSV")
            {
                return ConvertLogsToCsv(logs);
            }
            
            // An unrecognised format falls back to the raw JSON bytes, after the parse above has
            // succeeded.
            return jsonData; // Default to JSON
        }

        //══════════════════════ Helper Methods ══════════════════════

        private async Task<List<FiscalAuditLog>> GetAuditLogsForExport(DateTime startDate, DateTime endDate, string? logType)
        {
            // Same filter as the paged query, but ordered by Timestamp only, with no Id tie-break.
            var query = _database.Table<FiscalAuditLog>()
                .Where(l => l.Timestamp >= startDate && l.Timestamp <= endDate);

            if (!string.IsNullOrEmpty(logType))
            {
                query = query.Where(l => l.LogType == logType);
            }

            return await query.OrderBy(l => l.Timestamp).ToListAsync();
        }

        /// <summary>
        /// ErrorMessage, ErrorContext, SessionId, DeviceOperation and HashValue are not copied, so
        /// callers of the list getters never see them.
        /// </summary>
        private AuditLogEntry MapToAuditLogEntry(FiscalAuditLog log)
        {
            return new AuditLogEntry
            {
                Id = log.Id,
                LogType = log.LogType,
                Timestamp = log.Timestamp,
                Details = log.Details,
                UserId = log.UserId,
                Username = log.Username,
                ModificationType = log.ModificationType,
                TransactionNumber = log.TransactionNumber,
                Amount = log.Amount,
                FiscalNumber = log.FiscalNumber,
                ErrorCode = log.ErrorCode,
                IpAddress = log.IpAddress,
                DeviceId = log.DeviceId,
                Success = log.Success,
                AdditionalData = log.AdditionalData
            };
        }

        /// <summary>
        /// Nulls are dropped, each value's ToString uses the current culture, and the parts are
        /// joined with "|". For example, ("E42", ts) hashes "E42|" followed by ts.ToString(),
        /// giving a 44-character Base64 SHA-256.
        /// </summary>
        private string GenerateHashValue(params object[] values)
        {
            var combined = string.Join("|", values.Where(v => v != null).Select(v => v.ToString()));
            return ComputeHash(combined);
        }

        // Every audit row is appended through the hash chain writer, which is
        // resolved at call time.
        private async Task InsertAuditLogAsync(FiscalAuditLog log)
        {
            // All Log methods write through this call. Whatever AppendRequiredAsync throws reaches
            // the caller, and only some callers swallow it.
            await AuditChainWrite.AppendRequiredAsync(_auditChain, log);
        }

        // Defers to Core so a verifier recomputes the identical string from the
        // same fields.
        private string GenerateHashValue(FiscalAuditLog log) => AuditLogStamp.Expected(log);

        /// <summary>
        /// Hashes the UTF-8 bytes of the text and returns Base64. A new SHA256 instance is created
        /// and disposed on each call.
        /// </summary>
        private string ComputeHash(string input)
        {
            using var sha256 = SHA256.Create();
            var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
            return Convert.ToBase64String(hashBytes);
        }

        // SHA-256 of raw bytes, Base64 — the form compared with an archive's FileHash.
        private static string ComputeHashBytes(byte[] data)
        {
            // Works on raw bytes with no text encoding step, so the archive hash stays independent
            // of content type.
            var hashBytes = SHA256.HashData(data);
            return Convert.ToBase64String(hashBytes);
        }

        /// <summary>
        /// Null and empty give "". A value with a comma, a quote or a newline is wrapped in quotes
        /// with its inner quotes doubled: He said "hi", ok becomes "He said ""hi"", ok".
        /// </summary>
        private string EscapeCsv(string? value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
            {
                return $"\"{value.Replace("\"", "\"\"")}\"";
            }
            return value;
        }

        private string DetermineErrorType(string? errorCode, string? context)
        {
            if (string.IsNullOrEmpty(errorCode)) return "SYSTEM";
            
            // The first matching prefix wins and the match is case-sensitive. "DB_TIMEOUT" gives
            // DATABASE, "db_timeout" gives SYSTEM, and a missing code also gives SYSTEM.
            if (errorCode.StartsWith("FISCAL")) return "FISCAL";
            if (errorCode.StartsWith("DB")) return "DATABASE";
            if (errorCode.StartsWith("NET")) return "NETWORK";
            if (errorCode.StartsWith("VAL")) return "VALIDATION";
            
            return "SYSTEM";
        }

        private string DetermineErrorSeverity(string? errorCode)
        {
            if (string.IsNullOrEmpty(errorCode)) return "MEDIUM";
            
            // The checks run in order, so "FATAL_ERROR" is CRITICAL rather than HIGH. "NET_WARN"
            // is MEDIUM, "DB_TIMEOUT" is LOW, and a missing code defaults to MEDIUM.
            if (errorCode.Contains("CRITICAL") || errorCode.Contains("FATAL")) return "CRITICAL";
            if (errorCode.Contains("ERROR")) return "HIGH";
            if (errorCode.Contains("WARN")) return "MEDIUM";
            return "LOW";
        }

        private byte[] ConvertLogsToCsv(List<FiscalAuditLog> logs)
        {
            var csv = new StringBuilder();
            // Twelve columns, in the same order as the values written for each row below.
            csv.AppendLine("ID,LogType,Timestamp,Username,TransactionNumber,Amount,FiscalNumber,ErrorCode,Details,IPAddress,DeviceId,Success");
            
            // A non-null Success prints as "True" or "False". Id and Timestamp are never quoted;
            // the text fields pass through EscapeCsv.
            foreach (var log in logs)
            {
                // A null Amount or Success prints as an empty field. Amount is written in the
                // invariant culture, so its decimal separator is always a period and never splits
                // the column.
                csv.AppendLine($"{log.Id},{EscapeCsv(log.LogType)},{log.Timestamp:yyyy-MM-dd HH:mm:ss},{EscapeCsv(log.Username)},{EscapeCsv(log.TransactionNumber)},{log.Amount?.ToString(System.Globalization.CultureInfo.InvariantCulture)},{EscapeCsv(log.FiscalNumber)},{EscapeCsv(log.ErrorCode)},{EscapeCsv(log.Details)},{EscapeCsv(log.IpAddress)},{EscapeCsv(log.DeviceId)},{log.Success}");
            }
            
            return Encoding.UTF8.GetBytes(csv.ToString());
        }

        /// <summary>Return the stored archive key, creating one on first call. Returns null when the key store is missing or fails.</summary>
        private async Task<byte[]?> GetOrCreateArchiveKeyAsync()
        {
            if (_keyStore == null) return null;
            try
            {
                // The key is stored as Base64 text. Text that is not valid Base64 throws
                // FormatException, which the catch turns into null.
                var b64 = await _keyStore.GetAsync(ArchiveKeyName);
                if (!string.IsNullOrEmpty(b64)) return Convert.FromBase64String(b64);
                // First call — generate a fresh 32-byte AES-256 key and persist it.
                var newKey = new byte[32];
                // 32 random bytes make an AES-256 key. The key is saved before it is returned, so
                // later calls read the same key back.
                RandomNumberGenerator.Fill(newKey);
                await _keyStore.SetAsync(ArchiveKeyName, Convert.ToBase64String(newKey));
                return newKey;
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex.Message); return null; }
        }

        /// <summary>AES-256-GCM encrypt: returns [nonce(12) + tag(16) + ciphertext].</summary>
        private static byte[] EncryptArchiveBytes(byte[] plaintext, byte[] key)
        {
            // The output is nonce, then tag, then ciphertext, and GCM ciphertext is the same
            // length as the plaintext. A 100-byte input gives 12 + 16 + 100 = 128 bytes, with a
            // fresh random nonce on every call.
            var nonce      = new byte[GcmNonceSize];
            RandomNumberGenerator.Fill(nonce);
            var ciphertext = new byte[plaintext.Length];
            var tag        = new byte[GcmTagSize];
            // The tag size given here must match the 16-byte tag slot in the layout, and the key
            // must be 16, 24 or 32 bytes long.
            using var aesGcm = new AesGcm(key, GcmTagSize);
            aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);
            var result = new byte[GcmNonceSize + GcmTagSize + ciphertext.Length];
            Buffer.BlockCopy(nonce,      0, result, 0,               GcmNonceSize);
            Buffer.BlockCopy(tag,        0, result, GcmNonceSize,    GcmTagSize);
            Buffer.BlockCopy(ciphertext, 0, result, GcmNonceSize + GcmTagSize, ciphertext.Length);
            return result;
        }

        /// <summary>Decrypt a blob produced by EncryptArchiveBytes. Returns null on authentication failure (wrong key, tampered ciphertext).</summary>
        private static byte[]? DecryptArchiveBytes(byte[] encrypted, byte[] key)
        {
            try
            {
                // The minimum length is 28 bytes. A blob of exactly 28 bytes has an empty
                // ciphertext and decrypts to an empty array if its tag verifies.
                if (encrypted.Length < GcmNonceSize + GcmTagSize) throw new ArgumentException("Encrypted blob is too short to contain nonce+tag.");
                var nonce      = encrypted.AsSpan(0, GcmNonceSize).ToArray();
                var tag        = encrypted.AsSpan(GcmNonceSize, GcmTagSize).ToArray();
                var ciphertext = encrypted.AsSpan(GcmNonceSize + GcmTagSize).ToArray();
                var plaintext  = new byte[ciphertext.Length];
                using var aesGcm = new AesGcm(key, GcmTagSize);
                // Decrypt throws when the tag does not match, for example with the wrong key or a
                // single changed byte. The catch turns that into null, so no unverified plaintext
                // is returned.
                aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
                return plaintext;
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex.Message); return null; }
        }
    }
}
