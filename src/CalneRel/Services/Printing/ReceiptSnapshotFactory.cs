/*
 * Builds a frozen fiscal receipt snapshot for a sale or a correction and stores it on the
 * transaction. Receipt inputs come from preferences, database settings, the company record, the
 * fiscal service and the coupon asset store, and pass through ReceiptSnapshotInputBuilder and
 * ReceiptSnapshotAssembler. The result is serialized, sealed with a hash and persisted via
 * UpdateTransactionLifecycleAsync. Both capture methods return true at once when JSON is already
 * present, so repeated calls keep a stored snapshot unchanged. Assembly or verification problems
 * go to the audit log, while save failures and exceptions clear the three snapshot fields.
 */
using CalneRel.Core.Fiscal.Document;
using CalneRel.Core.Printing;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Printing;

/// <summary>
/// Assembles the canonical fiscal receipt snapshot, fills the transaction's
/// document fields (<c>ReceiptSnapshotJson</c> / <c>Version</c> / <c>Hash</c>)
/// and persists them through the transaction lifecycle update. When the
/// snapshot cannot be assembled or saved, the fields are cleared again.
/// </summary>
public sealed class ReceiptSnapshotFactory : IReceiptSnapshotFactory
{
    /// <summary>
    /// Preference keys prefixed fiscal_ take precedence over the company record where both exist;
    /// the database also supplies settings, user lookup, audit logging and persistence.
    /// </summary>
    private readonly IPreferencesService _preferences;
    private readonly IDatabaseService _database;
    private readonly IFiscalService _fiscal;
    private readonly CouponAssetStore _assets;

    /// <summary>
    /// AuditLog action recorded when the snapshot cannot be captured.
    /// </summary>
    public const string SnapshotCaptureFailureAction = "RECEIPT_SNAPSHOT_NOT_CAPTURED";

    public ReceiptSnapshotFactory(
        IPreferencesService preferences,
        IDatabaseService database,
        IFiscalService fiscal,
        CouponAssetStore assets)
    {
        _preferences = preferences;
        _database = database;
        _fiscal = fiscal;
        _assets = assets;
    }

    /// <inheritdoc />
    public async Task<bool> CaptureAsync(
        Transaction transaction,
        IReadOnlyList<TransactionItem> items,
        IReadOnlyList<decimal?> grossUnitPrices,
        FiscalDocumentKind kind)
    {
        // A null transaction returns false with no audit entry.
        if (transaction == null) return false;

        // Already captured (idempotent — a resume must not change the snapshot).
        if (!string.IsNullOrWhiteSpace(transaction.ReceiptSnapshotJson)) return true;

        try
        {
            // Only the QR payload and operator name lookups catch their own errors and fall back
            // to empty strings; the other lookups throw into the outer catch.
            var qrPayload = await BuildQrPayloadAsync(transaction);
            var party = await BuildPartyAsync();
            var operatorName = await ResolveOperatorNameAsync(transaction);
            var telradorIdentifier = await BuildTelradorIdentifierAsync();
            var freeText = SplitFreeText(await _database.GetSettingAsync("receipt.free_text"));
            // CharsPerLine is derived from the parsed width, so the width and line length given to
            // the builder always agree.
            var paperWidthMm = PaperWidth.ParseMm(await _database.GetSettingAsync("printer.paper_width"));
            // The logo is placed in the asset store, and only the returned reference goes into the
            // snapshot input.
            var logoRef = await _assets.PutAsync(CouponBranding.TryReadBusinessLogo());

            var input = ReceiptSnapshotInputBuilder.Build(
                transaction, items, grossUnitPrices, party, operatorName, telradorIdentifier,
                freeText, paperWidthMm, PaperWidth.CharsPerLine(paperWidthMm), qrPayload, logoRef, kind);

            var assembled = ReceiptSnapshotAssembler.Assemble(input);
            // No snapshot field has been assigned yet, so nothing needs clearing here.
            if (!assembled.IsAssembled)
            {
                await RecordCaptureFailureAsync(transaction, assembled.Problems);
                return false;
            }

            // The hash is computed over the exact stored JSON string; a later correction passes
            // this JSON, version and hash to CorrectionSourcePolicy.Verify.
            var json = FiscalReceiptSnapshotCodec.Serialize(assembled.Snapshot!);
            transaction.ReceiptSnapshotJson = json;
            transaction.ReceiptSnapshotVersion = 1;
            transaction.ReceiptSnapshotHash = FiscalReceiptSnapshotSeal.ComputeHash(json);

            // Clearing on a failed save matters because a leftover JSON value would make the next
            // call's already-captured check return true without anything saved.
            if (!await _database.UpdateTransactionLifecycleAsync(transaction))
            {
                ClearPendingSnapshot(transaction);
                return false;
            }

            return true;
        }
        catch (Exception)
        {
            // Exceptions from lookups, building, assembly, serialization or saving are not
            // audited; they only clear the fields.
            ClearPendingSnapshot(transaction);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<bool> CaptureCorrectionAsync(
        Transaction correction,
        Transaction original,
        FiscalDocumentKind kind,
        ReturnCapture? returnCapture = null)
    {
        if (correction == null || original == null) return false;
        // A correction must carry a non-original document kind.
        if (kind == FiscalDocumentKind.Original) return false;

        // Already captured (idempotent — a resume must not change the snapshot).
        if (!string.IsNullOrWhiteSpace(correction.ReceiptSnapshotJson)) return true;

        try
        {
            // Verify the original's sealed snapshot before building the
            // correction from it.
            var verified = CorrectionSourcePolicy.Verify(
                expectedCouponNumber: original.Id.ToString("D10"),
                snapshotJson: original.ReceiptSnapshotJson,
                snapshotVersion: original.ReceiptSnapshotVersion ?? 0,
                snapshotHash: original.ReceiptSnapshotHash,
                kind: kind,
                returnedSourceItemIds: returnCapture?.SourceTransactionItemIds);

            // Verification problems are audited against the correction, not the original.
            if (!verified.IsVerified)
            {
                await RecordCaptureFailureAsync(correction, verified.Problems);
                return false;
            }

            var qrPayload = await BuildQrPayloadAsync(correction);
            var party = await BuildPartyAsync();
            var operatorName = await ResolveOperatorNameAsync(correction);
            var telradorIdentifier = await BuildTelradorIdentifierAsync();
            var freeText = SplitFreeText(await _database.GetSettingAsync("receipt.free_text"));
            var paperWidthMm = PaperWidth.ParseMm(await _database.GetSettingAsync("printer.paper_width"));
            var logoRef = await _assets.PutAsync(CouponBranding.TryReadBusinessLogo());

            // The correction is built from the verified sealed snapshot of the original rather
            // than from the original's current rows, so it reflects what was issued.
            var input = ReceiptSnapshotInputBuilder.BuildCorrectionFromSnapshot(
                correction, verified.Original!, party, operatorName, telradorIdentifier,
                freeText, paperWidthMm, PaperWidth.CharsPerLine(paperWidthMm), qrPayload, logoRef, kind, returnCapture);

            var assembled = ReceiptSnapshotAssembler.Assemble(input);
            if (!assembled.IsAssembled)
            {
                await RecordCaptureFailureAsync(correction, assembled.Problems);
                return false;
            }

            var json = FiscalReceiptSnapshotCodec.Serialize(assembled.Snapshot!);
            correction.ReceiptSnapshotJson = json;
            correction.ReceiptSnapshotVersion = 1;
            correction.ReceiptSnapshotHash = FiscalReceiptSnapshotSeal.ComputeHash(json);

            if (!await _database.UpdateTransactionLifecycleAsync(correction))
            {
                ClearPendingSnapshot(correction);
                return false;
            }

            return true;
        }
        catch (Exception)
        {
            ClearPendingSnapshot(correction);
            return false;
        }
    }

    /// <summary>
    /// A capture failure is audited. Best-effort, never throws.
    /// </summary>
    private async Task RecordCaptureFailureAsync(
        Transaction transaction, IReadOnlyList<SnapshotProblem> problems)
    {
        // Problems are joined as "Field: Reason" pairs, e.g. two problems give "Total: mismatch |
        // Nui: empty"; an empty list gives an empty reason.
        var reason = string.Join(" | ", problems.Select(p => $"{p.Field}: {p.Reason}"));
        try
        {
            // The entry carries the transaction number and joined reason and is attributed to the
            // transaction's user.
            await _database.LogActionAsync(
                "Transactions",
                SnapshotCaptureFailureAction,
                transaction.Id.ToString(),
                null,
                new { transaction.TransactionNumber, Reason = reason },
                transaction.UserId);
        }
        catch
        {
            // Best-effort: a failed audit write must not roll back a real sale.
        }
    }

    private async Task<string> BuildQrPayloadAsync(Transaction transaction)
    {
        try
        {
            var payload = await _fiscal.GenerateReceiptQrCodeAsync(transaction);
            // A null payload and a thrown error both become an empty string, so a missing QR code
            // does not stop capture here.
            return payload ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private async Task<ReceiptParty> BuildPartyAsync()
    {
        var company = await _database.GetCompanyAsync();

        // Each non-blank preference wins over the company value; see Pick.
        var businessName = Pick(await _preferences.GetAsync("fiscal_business_name", ""), company?.Name);
        var businessId = Pick(await _preferences.GetAsync("fiscal_business_id", ""), company?.BusinessId?.ToString());
        // Unit name and branch id come only from preferences, with no company fallback.
        var unitName = (await _preferences.GetAsync("fiscal_unit_name", "")).Trim();
        var branchId = (await _preferences.GetAsync("fiscal_branch_id", "")).Trim();

        return new ReceiptParty(
            TaxpayerName: businessName,
            Nui: businessId,
            UnitName: unitName,
            UnitAddress: (company?.Address ?? string.Empty).Trim(),
            City: (company?.City ?? string.Empty).Trim(),
            Phone: (company?.Phone ?? string.Empty).Trim(),
            UnitNumber: branchId,
            VatNumber: (company?.TaxId ?? string.Empty).Trim());
    }

    private async Task<FiscalIdentityConfiguration> ReadIdentityConfigurationAsync()
    {
        var company = await _database.GetCompanyAsync();

        // Nui uses the same preference-then-company rule as BuildPartyAsync, so the printed Nui
        // and the one used to resolve the TELRADOR identifier agree.
        return new FiscalIdentityConfiguration(
            Nui: Pick(await _preferences.GetAsync("fiscal_business_id", ""), company?.BusinessId?.ToString()),
            UnitNumber: (await _preferences.GetAsync("fiscal_branch_id", "")).Trim(),
            Pastil: (await _preferences.GetAsync("fiscal_pos_id", "")).Trim());
    }

    /// <summary>
    /// The TELRADOR identifier as resolved by
    /// FiscalIssuanceConfigurationPolicy.ResolveTelradorIdentifier; empty when it
    /// cannot be resolved.
    /// </summary>
    private async Task<string> BuildTelradorIdentifierAsync()
    {
        var checkedIds = FiscalIssuanceConfigurationPolicy.ResolveTelradorIdentifier(await ReadIdentityConfigurationAsync());
        // An unresolved identifier becomes an empty string.
        return checkedIds.Identifier ?? string.Empty;
    }

    private async Task<string> ResolveOperatorNameAsync(Transaction transaction)
    {
        // A non-blank override wins; otherwise the user's full name is used, then the username.
        if (!string.IsNullOrWhiteSpace(transaction.OperatorNameOverride))
        {
            return transaction.OperatorNameOverride.Trim();
        }

        try
        {
            var user = await _database.GetUserByIdAsync(transaction.UserId);
            // If the user is not found, both choices are null and the result is an empty string.
            var name = !string.IsNullOrWhiteSpace(user?.FullName) ? user.FullName : user?.Username;
            return (name ?? string.Empty).Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string Pick(string preferred, string? fallback)
    {
        // Examples: preferred " ACME " gives "ACME"; preferred "" with fallback " Shop " gives
        // "Shop"; both blank or null give "".
        return string.IsNullOrWhiteSpace(preferred)
            ? (fallback ?? string.Empty).Trim()
            : preferred.Trim();
    }

    private static IReadOnlyList<string> SplitFreeText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<string>();

        // Splitting on newline and trimming also drops carriage returns, e.g. "Thanks\r\n\n Visit
        // again " gives ["Thanks", "Visit again"].
        return text.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Removes any partially-assigned pending document fields so that a
    /// half-set (Version without Body/Hash) is never left on the transaction.
    /// </summary>
    private static void ClearPendingSnapshot(Transaction transaction)
    {
        // All three fields are reset together, so the already-captured check sees no snapshot on
        // the next attempt.
        transaction.ReceiptSnapshotJson = null;
        transaction.ReceiptSnapshotVersion = null;
        transaction.ReceiptSnapshotHash = null;
    }
}
