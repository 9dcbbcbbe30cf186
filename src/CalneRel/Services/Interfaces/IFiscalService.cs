using CalneRel.Core.Fiscal;
using CalneRel.Models.Database;
using CalneRel.Models.Fiscal;

namespace CalneRel.Services.Interfaces;

/// <summary>
/// Issues coupons with ATK: sales, returns and cancellations, and the gates in front of new issuance.
/// </summary>
public interface IFiscalService
{
    Task<bool> IsConfiguredAsync();

    /// <summary>Null when the fiscal configuration allows new issuance from <paramref name="origin"/>.</summary>
    Task<FiscalResponse?> EvaluateIssuanceConfigurationAsync(string origin);

    /// <summary>Null when the licence allows new issuance from <paramref name="origin"/>.</summary>
    Task<FiscalResponse?> EvaluateIssuanceLicenseAsync(string origin);

    Task<FiscalIssuanceDecision> ResolveIssuanceInstantAsync();

    Task<FiscalResponse> SubmitTransactionAsync(Transaction transaction);

    Task<FiscalResponse> ReturnTransactionAsync(Transaction original, IReadOnlyList<ReturnItemSelection> selections,
        string reason, int? correctionInboxId = null, string? operatorDisplayName = null, string? operatorExternalId = null,
        IReadOnlyList<(string Method, decimal Amount)>? refundLines = null, CorrectionLegacyOverride? legacyOverride = null);

    Task<FiscalResponse> CancelTransactionAsync(Transaction original, string reason, int? correctionInboxId = null,
        string? operatorDisplayName = null, string? operatorExternalId = null, CorrectionLegacyOverride? legacyOverride = null);

    Task<string?> GenerateReceiptQrCodeAsync(Transaction transaction);
}
