using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalneRel.Services.Interfaces;
using CalneRel.Models.Database;
using CalneRel.ViewModels;
using CalneRel.Services;
using CalneRel.Helpers;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using CalneRel.Services.Printing;
using CalneRel.Services.Reports;
using CalneRel.Core.Printing;
#if WINDOWS
using Microsoft.Maui.Controls.Platform;
#endif

#nullable enable
namespace CalneRel.Services
{
    public class ThermalPrinterService : IThermalPrinterService
    {
        /// <summary>
        /// Setting key holding the Bluetooth printer's paired MAC address.
        /// </summary>
        private const string SettingBtPrinterMac = "bluetooth.printer_address";

        private readonly IPreferencesService _preferences;
        private readonly IAuditService _auditService;
        private readonly IDatabaseService _databaseService;
        private readonly IBluetoothPrinterService _bluetoothPrinter;
        private readonly ICanonicalCouponPrinter _canonical;

        // The canonical coupon snapshot + route gate: the printed surface is gated by the
        // snapshot boundary and the "stored snapshot present" rule.
        private readonly ISnapshotBoundaryService _boundary;
        private readonly ICouponDocumentLoader _documents;
        private readonly IPrinterTestSlipService _testSlip;
        private readonly CalneRel.Services.Notifications.INotificationCenter? _notifications;

        // Diagnostics (read-only observability): last print attempt result.
        // Stores bounded/redacted fields only.
        private const string PrinterTelemetryKey = "telemetry.printer";
        private const string TelemetryDesc = "Diagnostic: last print attempt (bounded/redacted; no document content)";

        public ThermalPrinterService(
            IPreferencesService preferences,
            IAuditService auditService,
            IDatabaseService databaseService,
            IBluetoothPrinterService bluetoothPrinter,
            ICanonicalCouponPrinter canonical,
            ISnapshotBoundaryService boundary,
            ICouponDocumentLoader documents,
            IPrinterTestSlipService testSlip,
            CalneRel.Services.Notifications.INotificationCenter? notifications = null)
        {
            _notifications = notifications;
            _preferences = preferences;
            _auditService = auditService;
            _databaseService = databaseService;
            _bluetoothPrinter = bluetoothPrinter;
            _canonical = canonical;
            _boundary = boundary;
            _documents = documents;
            _testSlip = testSlip;
        }

        // ===================================================================
        // CANONICAL ROUTE GATE: the print pipeline renders ONLY the canonical
        // snapshot, behind the boundary + "stored snapshot present" rule.
        // A coupon the route policy refuses is never printed. There is no
        // legacy print path.
        // ===================================================================
        private async Task<CalneRel.Core.Fiscal.Document.CouponRouteDecision> RouteAsync(
            CalneRel.Models.Database.Transaction transaction, bool isReprint)
        {
            CalneRel.Core.Fiscal.Document.SnapshotBoundary boundary;
            try { boundary = await _boundary.GetAsync(); }
            catch (Exception) { boundary = CalneRel.Core.Fiscal.Document.SnapshotBoundary.None; }

            // The capture instant is the transaction date taken as local wall clock.
            var local = DateTime.SpecifyKind(transaction.TransactionDate, DateTimeKind.Local);
            return CalneRel.Core.Fiscal.Document.SnapshotRequirementPolicy.Decide(
                hasSealedSnapshot: !string.IsNullOrWhiteSpace(transaction.ReceiptSnapshotJson),
                createdUtc: DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime(),
                boundary: boundary,
                isReprint: isReprint);
        }

        private static void Refuse(CalneRel.Models.Database.Transaction transaction,
            CalneRel.Core.Fiscal.Document.CouponRouteDecision route, string surface)
        {
            // No legacy fallback exists any more; the caller surfaces the refusal.
        }

        /// <summary>Operator name: records the operator name override -> assigned user's full name -> username.</summary>
        private async Task<string> OperatorNameAsync(CalneRel.Models.Database.Transaction transaction)
        {
            if (!string.IsNullOrWhiteSpace(transaction.OperatorNameOverride))
                return transaction.OperatorNameOverride.Trim();
            try
            {
                var user = await _databaseService.GetUserByIdAsync(transaction.UserId);
                var name = !string.IsNullOrWhiteSpace(user?.FullName) ? user!.FullName : user?.Username;
                return (name ?? "").Trim();
            }
            catch { return ""; }
        }

        public async Task<CalneRel.Core.Printing.PrintAttempt> PrintReceiptAsync(CalneRel.Models.Database.Transaction transaction, List<CalneRel.ViewModels.CartItem>? cartItems)
        {
            var attempt = await PrintReceiptCoreAsync(transaction, cartItems);
            await PublishPrintOutcomeAsync(transaction, attempt);
            return attempt;
        }

        /// <summary>Derives the attention notifications: a failed attempt → "Coupon not printed";
        /// a retryable block cause → opens the "Printer offline" condition; a paper-too-short
        /// failure opens the paper-form condition; a successful print closes those conditions.</summary>
        private async Task PublishPrintOutcomeAsync(CalneRel.Models.Database.Transaction transaction, CalneRel.Core.Printing.PrintAttempt attempt)
        {
            if (_notifications == null) return;
            try
            {
                if (attempt.Printed)
                {
                    // A print just succeeded: stop the recurring offline alert.
                    await _notifications.CloseConditionAsync(CalneRel.Services.Notifications.NotificationType.PrinterOffline, "");
                    // The label fits again — clear the cannot-print-now problem.
                    await _notifications.CloseConditionAsync(CalneRel.Services.Notifications.NotificationType.PaperFormTooShort, "");
                    return;
                }
                await _notifications.RaiseAsync(
                    CalneRel.Services.Notifications.NotificationType.CouponNotPrinted,
                    CalneRel.Services.Notifications.CouponNotificationKeys.PrintFailure(transaction.TransactionNumber),
                    new { Coupon = transaction.TransactionNumber },
                    transaction.TransactionNumber);

                if (CalneRel.Core.Printing.PrintBlockCauses.RetryMayHelp(attempt.Cause))
                    await _notifications.OpenOrUpdateConditionAsync(
                        CalneRel.Services.Notifications.NotificationType.PrinterOffline,
                        "",
                        new CalneRel.Services.Notifications.ConditionObservation(1, DateTime.UtcNow));

                if (attempt.Cause == CalneRel.Core.Printing.PrintBlockCause.PaperTooShort)
                    await _notifications.OpenOrUpdateConditionAsync(
                        CalneRel.Services.Notifications.NotificationType.PaperFormTooShort,
                        "",
                        new CalneRel.Services.Notifications.ConditionObservation(1, DateTime.UtcNow));
            }
            catch (Exception) { /* observability must never break the print path */ }
        }

        /// <summary>The print attempt's body. The public <see cref="PrintReceiptAsync"/> wraps it with
        /// the notification derivation.</summary>
        private async Task<CalneRel.Core.Printing.PrintAttempt> PrintReceiptCoreAsync(CalneRel.Models.Database.Transaction transaction, List<CalneRel.ViewModels.CartItem>? cartItems)
        {
            var route = await RouteAsync(transaction, isReprint: false);
            if (!route.IsCanonical)
            {
                Refuse(transaction, route, "print");
                await RecordPrintTelemetrySafeAsync(false, null, route.Reason);
                return CalneRel.Core.Printing.PrintAttempt.NotAttempted(route.Reason, CalneRel.Core.Printing.PrintBlockCause.CouponDataInvalid);
            }
            // Windows spool printer.
            var printerName = await _preferences.GetAsync("selected_printer", "");
            var outcome = await _canonical.PrintWindowsAsync(transaction, isReprintCopy: false);
            _ = outcome.Printed;
            await RecordPrintTelemetrySafeAsync(outcome.Printed, printerName, outcome.Printed ? null : outcome.Explain());
            return outcome.AsAttempt();
        }

        /// <summary>Canonical coupon's ESC/POS output via the Bluetooth sink. Nothing is attempted
        /// if Bluetooth is off/unavailable or no printer is paired. Failures carry the reason and
        /// cause, and every outcome is recorded in the print telemetry.</summary>
        private async Task<CalneRel.Core.Printing.PrintAttempt> SendCanonicalEscPosAsync(CalneRel.Models.Database.Transaction transaction, bool isReprintCopy)
        {
            string? bluetoothMac = null;
            try
            {
                if (!_bluetoothPrinter.IsAvailable || !_bluetoothPrinter.IsEnabled)
                {
                    var why = _bluetoothPrinter.IsAvailable ? "Bluetooth is turned off" : "Bluetooth not available";
                    await RecordPrintTelemetrySafeAsync(false, null, why);
                    return CalneRel.Core.Printing.PrintAttempt.NotAttempted(why, CalneRel.Core.Printing.PrintBlockCause.PrinterDelivery);
                }
                bluetoothMac = await _databaseService.GetSettingAsync(SettingBtPrinterMac, null);
                if (string.IsNullOrWhiteSpace(bluetoothMac))
                {
                    await RecordPrintTelemetrySafeAsync(false, null, "No printer configured");
                    return CalneRel.Core.Printing.PrintAttempt.NotAttempted("No printer configured", CalneRel.Core.Printing.PrintBlockCause.NoPrinter);
                }
                var (chunks, outcome) = await _canonical.BuildEscPosAsync(transaction, isReprintCopy);
                if (chunks is null)
                {
                    await RecordPrintTelemetrySafeAsync(false, bluetoothMac, outcome.Explain());
                    return CalneRel.Core.Printing.PrintAttempt.Failed(outcome.Explain(), outcome.Cause);
                }
                var attempt = await _bluetoothPrinter.SendAsync(bluetoothMac, chunks);
                await RecordPrintTelemetrySafeAsync(attempt.Printed, bluetoothMac, attempt.Printed ? null : attempt.Detail);
                return attempt;
            }
            catch (Exception ex)
            {
                await RecordPrintTelemetrySafeAsync(false, bluetoothMac, ex.Message);
                return CalneRel.Core.Printing.PrintAttempt.Failed(ex.Message, CalneRel.Core.Printing.PrintBlockCause.PrinterDelivery);
            }
        }
        
        public async Task<CalneRel.Core.Printing.PrintAttempt> ReprintReceiptAsync(CalneRel.Models.Database.Transaction transaction, List<CalneRel.ViewModels.CartItem>? cartItems)
        {
            var route = await RouteAsync(transaction, isReprint: true);
            if (!route.IsCanonical)
            {
                Refuse(transaction, route, "reprint");
                return CalneRel.Core.Printing.PrintAttempt.NotAttempted(route.Reason, CalneRel.Core.Printing.PrintBlockCause.CouponDataInvalid);
            }
            var outcome = await _canonical.PrintWindowsAsync(transaction, isReprintCopy: true);
            var attempt = outcome.AsAttempt();
            // A successful reprint clears the offline and paper-form conditions;
            // a paper-too-short failure opens the paper-form condition.
            _ = attempt.Printed;
            var ok = attempt.Printed;
    if (_notifications is not null)
    {
        try
        {
            if (ok) { await _notifications.CloseConditionAsync(CalneRel.Services.Notifications.NotificationType.PrinterOffline, ""); await _notifications.CloseConditionAsync(CalneRel.Services.Notifications.NotificationType.PaperFormTooShort, ""); }
            else if (attempt.Cause == CalneRel.Core.Printing.PrintBlockCause.PaperTooShort) await _notifications.OpenOrUpdateConditionAsync(CalneRel.Services.Notifications.NotificationType.PaperFormTooShort, "", new CalneRel.Services.Notifications.ConditionObservation(1, DateTime.UtcNow));
        }
        catch (Exception) { }
    }
            try
            {
                await _auditService.LogSystemModificationAsync(
                    "COUPON_REPRINT",
                    $"Reprinted coupon {transaction.TransactionNumber} (fiscal# {transaction.FiscalNumber}); " +
                    $"success={ok}; delivery={attempt.Delivery}; cause={attempt.Cause}",
                    transaction.UserId.ToString(),
                    DateTime.Now);
            }
            catch (Exception) { }
            return attempt;
        }

        /// <summary>
        /// Renders the canonical coupon to a PDF.
        /// Returns <c>null</c> if the route refuses it or the renderer produced no PDF.
        /// </summary>
        public async Task<byte[]?> RenderCouponPdfAsync(CalneRel.Models.Database.Transaction transaction, List<CalneRel.ViewModels.CartItem>? cartItems, bool isReprint = false)
        {
            var route = await RouteAsync(transaction, isReprint);
            if (route.IsCanonical)
            {
                var pdf = (await _canonical.RenderPdfAsync(transaction, isReprint)).Item1;
                if (pdf is null)
                    return null;
                // Mark this PDF as the print fallback if the last print failed recently.
                await MarkPdfFallbackIfRecentFailureAsync();
                return pdf;
            }
            Refuse(transaction, route, "pdf");
            return null;
        }
        public async Task<(byte[]? png, IReadOnlyList<CalneRel.Core.Fiscal.Document.SnapshotProblem> problems)> RenderCouponArtifactPngAsync(CalneRel.Models.Database.Transaction transaction, bool isReprintCopy = false)
        {
            var route = await RouteAsync(transaction, isReprintCopy);
            if (!route.IsCanonical)
                return (null, new[] { new CalneRel.Core.Fiscal.Document.SnapshotProblem("Route", route.Reason) });
            var (artifact, renderOutcome) = await _canonical.RenderDigitalArtifactAsync(transaction, isReprintCopy);
            return artifact is null
                ? (null, renderOutcome.Problems)
                : (artifact.Png, System.Array.Empty<CalneRel.Core.Fiscal.Document.SnapshotProblem>());
        }
        /// <summary>PNG of the coupon's verification QR, built from the same coupon document
        /// payload the printed coupon uses. Returns an empty array when there is no payload
        /// or rendering fails.</summary>
        public async Task<byte[]> BuildCouponQrPngAsync(CalneRel.Models.Database.Transaction transaction)
        {
            try
            {
                var payload = (await _documents.LoadAsync(transaction, isReprintCopy: false)).Document?.Qr.Payload;
                if (string.IsNullOrWhiteSpace(payload)) return System.Array.Empty<byte>();
                var matrix = new QRCoder.QRCodeGenerator().CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.M);
                return new QRCoder.PngByteQRCode(matrix).GetGraphic(20, new byte[] { 0, 0, 0 }, new byte[] { 255, 255, 255 });
            }
            catch (Exception) { return System.Array.Empty<byte>(); }
        }

        public Task<bool> TestPrintAsync()
            // No test-print path. Returns false unconditionally; the page must treat
            // that as "not available", never as a successful test print.
            => Task.FromResult(false);

        /// <summary>
        /// Persists the diagnostic "last print attempt" snapshot (read-only telemetry).
        /// Never throws into the print path.
        /// </summary>
        private async Task RecordPrintTelemetrySafeAsync(bool success, string? printerName, string? rawError)
        {
            try
            {
                var t = CalneRel.Core.Support.DiagnosticTelemetry.PrinterAttempt(
                    DateTime.UtcNow.ToString("O"), success, printerName, errorCategory: null, rawError: rawError);
                await _databaseService.SetSettingAsync(
                    PrinterTelemetryKey,
                    System.Text.Json.JsonSerializer.Serialize(t),
                    TelemetryDesc);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// If the last print attempt failed within the past two minutes, marks the telemetry
        /// snapshot as having used the PDF fallback.
        /// </summary>
        private async Task MarkPdfFallbackIfRecentFailureAsync()
        {
            try
            {
                var json = await _databaseService.GetSettingAsync(PrinterTelemetryKey, null);
                if (string.IsNullOrWhiteSpace(json)) return;
                var t = System.Text.Json.JsonSerializer.Deserialize<CalneRel.Core.Support.PrinterTelemetry>(json);
                if (t == null || !string.Equals(t.Result, "failure", StringComparison.OrdinalIgnoreCase)) return;
                if (!DateTime.TryParse(t.AttemptAtUtc, null,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                        out var it)) return;
                if (DateTime.UtcNow - it > TimeSpan.FromMinutes(2)) return;
                t.PdfFallbackUsed = true;
                await _databaseService.SetSettingAsync(
                    PrinterTelemetryKey,
                    System.Text.Json.JsonSerializer.Serialize(t),
                    TelemetryDesc);
            }
            catch (Exception) { }
        }

        public async Task<bool> IsConnectedAsync()
        {
            try
            {
                // Stored value is the printer NAME.
                var printerName = await _preferences.GetAsync("selected_printer", "");
                bool configured = !string.IsNullOrEmpty(printerName);
                if (!configured) return false;

                // IsValid is local bookkeeping only and does NOT go false for an
                // unplugged device, so a True here proves nothing about the wire.
                bool valid = await CalneRel.Services.Printing.WindowsPrinterProbe.WithTimeoutAsync(
                    Task.Run(() =>
                    {
                        try
                        {
                            var pd = new System.Drawing.Printing.PrintDocument();
                            pd.PrinterSettings.PrinterName = printerName;
                            return pd.PrinterSettings.IsValid;
                        }
                        catch { return false; }
                    }),
                    TimeSpan.FromSeconds(6),
                    fallback: false);
                if (!valid) return false;

                // The OS's own online verdict — the check a powered-off printer actually fails.
                return await CalneRel.Services.Printing.WindowsPrinterProbe.WithTimeoutAsync(
                    WindowsPrinterProbe.IsPrinterOnlineAsync(printerName),
                    TimeSpan.FromSeconds(6),
                    fallback: false);
            }
            catch { return false; }
        }

        public async Task<List<string>> GetAvailablePrintersAsync()
        {
            try
            {
                return await Task.Run(() =>
                {
                    var printers = new List<string>();
                    foreach (string printer in PrinterSettings.InstalledPrinters)
                        printers.Add(printer);
                    return printers;
                });
            }
            catch (Exception) { return new List<string>(); }
        }
    }
}
