/*
 * Holds a flat, immutable snapshot of tenant setup facts for readiness evaluation: fiscal
 * identity, VAT, certificate, device binding, licensing, printer, users, branding and backup.
 * Members marked required must be set in the object initializer or the code does not compile. The
 * others fall back to null, false, zero or their declared default.
 */
using System;
using CalneRel.Core.Fiscal.Document;
using CalneRel.Core.Licensing;

namespace CalneRel.Core.Readiness;

/// <summary>
/// Plain data snapshot the readiness engine evaluates.
/// </summary>
public sealed record SetupReadinessInputs
{
    /// <summary>The tenant's persisted fiscal identity.</summary>
    public required FiscalIdentityConfiguration Identity { get; init; }

    /// <summary>Normalized VAT number; null and empty means the owner never entered one.</summary>
    public string? VatNumber { get; init; }

    public bool VatDecisionRecorded { get; init; }

    public string? BusinessName { get; init; }

    public string? Address { get; init; }

    public bool IsOnboarded { get; init; }

    public bool HasCertificate { get; init; }

    public bool CertificateExpired { get; init; }

    public bool CertificateExpiresSoon { get; init; }

    public FiscalConfigIdentity? CertificateIdentity { get; init; }

    /// <summary>
    /// Required, unlike CertificateIdentity, which stays null when the caller supplies no
    /// certificate identity.
    /// </summary>
    public required FiscalConfigIdentity ConfiguredIdentity { get; init; }

    public required DeviceBindingInput Binding { get; init; }

    public bool ActivationRequired { get; init; }

    public required LicenseValidationResult License { get; init; }

    public required LicenseScopeResult LicenseScope { get; init; }

    public required LicenseClockResult LicenseClock { get; init; }

    /// <summary>
    /// Not required, so it stays default(DateTime) unless the caller sets it.
    /// </summary>
    public DateTime NowUtc { get; init; }

    /// <summary>
    /// Defaults to 14 when the initializer leaves it unset, and a caller can override it per
    /// snapshot.
    /// </summary>
    public int LicenseGraceDays { get; init; } = 14;

    public int ProductCount { get; init; }

    public bool PrinterSelected { get; init; }

    public bool PrinterHasPrinted { get; init; }

    public int UserCount { get; init; }

    public bool HasLogo { get; init; }

    public bool HasFreeText { get; init; }

    public bool HasSuccessfulBackup { get; init; }

    public bool SpecimenTried { get; init; }
}
