namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// The single pre-issuance gate for fiscal identity configuration: an invalid TELRADOR
/// configuration can never be locked onto a new fiscal coupon. Mirrors the seller-VAT
/// gate (VatNumberPolicy).
/// </summary>
public static class FiscalIssuanceConfigurationPolicy
{
    /// <summary>
    /// These keys are stable UI lookup keys; renaming one breaks its localized operator text.
    /// </summary>
    public const string TelradorUnitMissingKey = "FiscalConfigTelradorUnitMissing";
    public const string TelradorNuiMissingKey = "FiscalConfigTelradorNuiMissing";
    public const string TelradorPastilMissingKey = "FiscalConfigTelradorPastilMissing";
    public const string TelradorMalformedKey = "FiscalConfigTelradorMalformed";
    public const string TelradorNuiMismatchKey = "FiscalConfigTelradorNuiMismatch";
    public const string VatMalformedKey = "FiscalConfigVatMalformed";

    /// <summary>
    /// Resolves the seller's fiscal identifier, (configuredUnit)-(configuredNui)-(configuredPastil).
    /// The unit number (Numri i Njësisë) is device configuration like the NUI and the Pastil;
    /// only a complete, valid composition yields a non-null identifier (otherwise the exact
    /// missing/malformed block is returned).
    /// </summary>
    public static (string? Identifier, FiscalConfigurationBlock? Problem) ResolveTelradorIdentifier(FiscalIdentityConfiguration config)
    {
        // The NUI is trimmed before the checks and the composition, while the unit number and
        // Pastil are only tested for blank and go into Compose as they are.
        var nui = (config.Nui ?? "").Trim();
        // The checks run in a fixed order (unit, NUI, Pastil, then composition), so the first
        // missing part is the one reported even when several are absent.
        if (string.IsNullOrWhiteSpace(config.UnitNumber))
        {
            return (null, new FiscalConfigurationBlock(
                FiscalConfigurationField.TelradorIdentifier,
                TelradorUnitMissingKey,
                "The unit number (Numri i Njësisë) is not configured."));
        }

        if (nui.Length == 0)
        {
            return (null, new FiscalConfigurationBlock(
                FiscalConfigurationField.TelradorIdentifier,
                TelradorNuiMissingKey,
                "The business NUI is not configured."));
        }

        if (string.IsNullOrWhiteSpace(config.Pastil))
        {
            return (null, new FiscalConfigurationBlock(
                FiscalConfigurationField.TelradorIdentifier,
                TelradorPastilMissingKey,
                "The device's fiscalisation number (Pastil) is not configured."));
        }

        // The composition is attempted only once all three parts are present, so a null result
        // here means malformed, not missing.
        var composed = TelradorIdentifierPolicy.Compose(config.UnitNumber, nui, config.Pastil);
        if (composed is null)
        {
            return (null, new FiscalConfigurationBlock(
                FiscalConfigurationField.TelradorIdentifier,
                TelradorMalformedKey,
                $"The configured components ('{config.UnitNumber}', '{nui}', '{config.Pastil}') do not " +
                $"form a valid [Numri i Njësisë]-[NUJ]-[Pastil] identifier."));
        }

        return (composed, null);
    }

    /// <summary>
    /// The single blocking reason, or null when new fiscal coupons may be issued. The TELRADOR
    /// identifier composition is checked first because it carries the more actionable
    /// missing-value reasons; when it fails, the optional VAT number is not consulted.
    /// </summary>
    public static FiscalConfigurationBlock? Evaluate(
        FiscalIdentityConfiguration config,
        string? vatNumber)
    {
        // Evaluate stops at the first problem and returns a TELRADOR problem ahead of any VAT problem,
        // so a bad VAT number shows only after the identifier resolves.
        var telrador = ResolveTelradorIdentifier(config);
        if (telrador.Problem is not null) return telrador.Problem;

        // A null VAT result is treated as acceptable; whether a blank or null number passes is
        // decided in VatNumberPolicy.
        var vat = VatNumberPolicy.Validate(vatNumber);
        if (vat is not null)
        {
            return new FiscalConfigurationBlock(
                FiscalConfigurationField.VatNumber,
                VatMalformedKey,
                vat.Reason);
        }

        // CanIssue depends on this null, so any new check must return a block rather than throw.
        return null;
    }

    /// <summary>True when new fiscal coupons may be issued.</summary>
    public static bool CanIssue(FiscalIdentityConfiguration config, string? vatNumber) =>
        Evaluate(config, vatNumber) is null;

    /// <summary>
    /// Every blocking configuration problem at once, in stable order (TELRADOR identifier first,
    /// then VAT), for callers that render a full configuration-status report rather than the
    /// single first-block issuing reason. Identifier-composition and optional-VAT problems
    /// are reported independently here (unlike Evaluate).
    /// </summary>
    public static IReadOnlyList<FiscalConfigurationBlock> EvaluateAll(
        FiscalIdentityConfiguration config,
        string? vatNumber)
    {
        // Holds zero, one or two entries; at most one per field, always TELRADOR before VAT.
        var blocks = new List<FiscalConfigurationBlock>();

        var telrador = ResolveTelradorIdentifier(config);
        if (telrador.Problem is not null) blocks.Add(telrador.Problem);

        // The VAT number is checked even when the identifier failed, unlike Evaluate, so this
        // report can list both problems.
        var vat = VatNumberPolicy.Validate(vatNumber);
        if (vat is not null)
        {
            blocks.Add(new FiscalConfigurationBlock(
                FiscalConfigurationField.VatNumber,
                VatMalformedKey,
                vat.Reason));
        }

        return blocks;
    }
}

/// <summary>
/// The device's fiscal identity configuration: unit number, business NUI and Pastil.
/// </summary>
public sealed record FiscalIdentityConfiguration(string? UnitNumber, string? Nui, string? Pastil);

/// <summary>
/// A single fiscal-identity configuration field that can block new coupon issuance.
/// </summary>
public enum FiscalConfigurationField
{
    /// <summary>
    /// The composed seller fiscal identifier
    /// ([Numri i Njësisë]-[NUJ]-[Pastil]; unit number and Pastil are device configuration).
    /// </summary>
    TelradorIdentifier,

    /// <summary>
    /// The optional seller VAT number — shape-checked only.
    /// </summary>
    VatNumber,
}

/// <summary>
/// A single blocking fiscal-identity configuration problem: the exact field, a stable
/// coded message key the UI maps to localized operator text, and a developer/audit detail
/// — mirroring the self-describing problem shape of <see cref="SnapshotProblem"/>.
/// </summary>
/// <param name="Field">The configuration field that blocks issuing.</param>
/// <param name="MessageKey">Stable key the UI translates for the operator's language.</param>
/// <param name="Detail">English developer/audit detail — never user-facing copy.</param>
public sealed record FiscalConfigurationBlock(
    FiscalConfigurationField Field,
    string MessageKey,
    string Detail)
{
    /// <summary>
    /// Stable, parseable reason code, kept English so every surface emits the same value.
    /// </summary>
    public string Code => Field switch
    {
        FiscalConfigurationField.TelradorIdentifier => "TELRADOR_IDENTIFIER_INVALID",
        FiscalConfigurationField.VatNumber => "VAT_NUMBER_INVALID",
        _ => "FISCAL_CONFIG_INVALID",
    };
}
