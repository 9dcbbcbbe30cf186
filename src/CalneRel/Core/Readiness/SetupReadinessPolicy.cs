/*
 * Builds the setup checklist as a fixed list of eleven ReadinessStep values, in display order,
 * from one SetupReadinessInputs snapshot. Most steps go through Step, which maps one boolean to Ok
 * or Missing; certificate, licence and printer have their own builders because they need more
 * outcomes, such as Ok with an advisory line, or Unknown. A missing Required step blocks, while a
 * missing Operate or Specimen step is only advisory.
 */
using CalneRel.Core.Fiscal.Document;
using CalneRel.Core.Licensing;

namespace CalneRel.Core.Readiness;

/// <summary>
/// Turns the observed facts into the ordered readiness steps. It decides nothing new: the
/// Telrador identifier, certificate identity, device binding and licence verdicts come from their
/// own policies. A step's Route is a settings section name, a Shell route ("//…"), or
/// <see cref="SpecimenRoute"/>; DetailKey is the AppResources key of the line shown under it.
/// </summary>
public static class SetupReadinessPolicy
{
    /// <summary>
    /// Used as the specimen step's Route in place of a settings section name or a Shell route.
    /// </summary>
    public const string SpecimenRoute = "specimen";

    /// <summary>
    /// Throws ArgumentNullException on null inputs; otherwise returns the same eleven steps in the
    /// same order, whatever their states.
    /// </summary>
    public static IReadOnlyList<ReadinessStep> Evaluate(SetupReadinessInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        return new[]
        {
            Business(inputs),
            Vat(inputs),
            Telrador(inputs),
            Certificate(inputs),
            License(inputs),
            Step("products", ReadinessGroup.Operate, inputs.ProductCount > 0, "//ProductsPage", "RdyProductsOk", "RdyProductsMissing"),
            Printer(inputs),
            // The first account is the owner; daily work wants at least one more.
            Step("users", ReadinessGroup.Operate, inputs.UserCount > 1, "UsersSettingsPage", "RdyUsersOk", "RdyUsersMissing"),
            Step("branding", ReadinessGroup.Operate, inputs.HasLogo || inputs.HasFreeText, "BusinessReceiptSettingsPage", "RdyBrandingOk", "RdyBrandingMissing"),
            Step("backup", ReadinessGroup.Operate, inputs.HasSuccessfulBackup, "PreferencesDataSettingsPage", "RdyBackupOk", "RdyBackupMissing"),
            Step("specimen", ReadinessGroup.Specimen, inputs.SpecimenTried, SpecimenRoute, "RdySpecimenPrinted", "RdySpecimenReady"),
        };
    }

    /// <summary>
    /// Example: ProductCount 0 in the Operate group gives Missing, Advisory and
    /// "RdyProductsMissing"; a blank address in the Required business step gives Missing and
    /// Blocking.
    /// </summary>
    private static ReadinessStep Step(string key, ReadinessGroup group, bool ok, string route, string okKey, string missingKey) =>
        new(key, group, ok ? ReadinessState.Ok : ReadinessState.Missing,
            ok ? ReadinessSeverity.None : group == ReadinessGroup.Required ? ReadinessSeverity.Blocking : ReadinessSeverity.Advisory,
            route, ok ? okKey : missingKey);

    private static ReadinessStep Business(SetupReadinessInputs i) =>
        Step("business", ReadinessGroup.Required,
            !string.IsNullOrWhiteSpace(i.BusinessName) && !string.IsNullOrWhiteSpace(i.Address),
            "BusinessReceiptSettingsPage", "RdyBusinessOk", "RdyBusinessIncomplete");

    private static ReadinessStep Vat(SetupReadinessInputs i) =>
        Step("vat", ReadinessGroup.Required, i.VatDecisionRecorded, "BusinessReceiptSettingsPage", "RdyStepVat", "RdyVatUnanswered");

    /// <summary>
    /// Passes when the Telrador identifier resolves with no Problem; on failure it reuses the
    /// business step's "RdyBusinessIncomplete" line.
    /// </summary>
    private static ReadinessStep Telrador(SetupReadinessInputs i) =>
        Step("telrador", ReadinessGroup.Required,
            FiscalIssuanceConfigurationPolicy.ResolveTelradorIdentifier(i.Identity).Problem is null,
            "FiscalSettingsPage", "RdyTelradorOk", "RdyBusinessIncomplete");

    private static ReadinessStep Certificate(SetupReadinessInputs i)
    {
        // The first failing check wins, so a certificate that is both expired and for another
        // identity reports "RdyCertificateExpired", and a device that is not onboarded masks every
        // later check.
        string? problem =
            !i.IsOnboarded || !i.HasCertificate ? "RdyCertificateMissing"
            : i.CertificateExpired ? "RdyCertificateExpired"
            : !FiscalIdentityGuard.Evaluate(i.CertificateIdentity, i.ConfiguredIdentity).IsMatch ? "RdyCertificateIdentity"
            : i.ActivationRequired ? "RdyCertificateActivation"
            : DeviceBindingGuard.Decide(i.Binding).Decision == DeviceBindingDecision.Block ? "RdyCertificateBinding"
            : null;
        if (problem != null)
            return new("certificate", ReadinessGroup.Required, ReadinessState.Missing, ReadinessSeverity.Blocking, "FiscalSettingsPage", problem);
        // A certificate that expires soon still issues: Ok, with the warning line.
        return i.CertificateExpiresSoon
            ? new("certificate", ReadinessGroup.Required, ReadinessState.Ok, ReadinessSeverity.Advisory, "FiscalSettingsPage", "RdyCertificateExpiring")
            : new("certificate", ReadinessGroup.Required, ReadinessState.Ok, ReadinessSeverity.None, "FiscalSettingsPage", "RdyCertificateOk");
    }

    private static ReadinessStep License(SetupReadinessInputs i)
    {
        const string route = "LicenseSettingsPage";
        var decision = LicenseEnforcementPolicy.DecideForNewIssuance(i.License, i.LicenseScope, i.LicenseClock, i.NowUtc, i.LicenseGraceDays);
        if (decision.Block)
        {
            // Arms are tried in order: Missing and Expired keep their own lines even when the
            // clock also blocks; a clock block comes next for any other state; a scope problem is
            // named only for Active, ExpiringSoon or NotYetValid; Invalid, Tampered, Revoked and
            // any other blocked case fall to "RdyLicenseInvalid".
            var key = i.License.State switch
            {
                LicenseState.Missing => "RdyLicenseMissing",
                LicenseState.Expired => "RdyLicenseExpired",
                _ when i.LicenseClock.Block => "RdyLicenseClock",
                LicenseState.Active or LicenseState.ExpiringSoon or LicenseState.NotYetValid when !i.LicenseScope.OkForIssuance => "RdyLicenseScope",
                _ => "RdyLicenseInvalid",
            };
            return new("license", ReadinessGroup.Required, ReadinessState.Missing, ReadinessSeverity.Blocking, route, key);
        }
        // Grace is checked before ExpiringSoon, so a licence past its end but still allowed to
        // issue reads Ok with Advisory and "RdyLicenseGrace".
        if (LicenseEnforcementPolicy.DescribeGrace(i.License, i.NowUtc, i.LicenseGraceDays).ExpiredInGrace)
            return new("license", ReadinessGroup.Required, ReadinessState.Ok, ReadinessSeverity.Advisory, route, "RdyLicenseGrace");
        return i.License.State == LicenseState.ExpiringSoon
            ? new("license", ReadinessGroup.Required, ReadinessState.Ok, ReadinessSeverity.Advisory, route, "RdyLicenseExpiring")
            : new("license", ReadinessGroup.Required, ReadinessState.Ok, ReadinessSeverity.None, route, "RdyLicenseOk");
    }

    private static ReadinessStep Printer(SetupReadinessInputs i)
    {
        const string route = "DevicesSettingsPage";
        // No printer chosen is Missing but only Advisory, since the printer step sits in the
        // Operate group.
        if (!i.PrinterSelected)
            return new("printer", ReadinessGroup.Operate, ReadinessState.Missing, ReadinessSeverity.Advisory, route, "RdyPrinterMissing");
        // Selected but never seen printing: "can't see" rather than missing.
        return i.PrinterHasPrinted
            ? new("printer", ReadinessGroup.Operate, ReadinessState.Ok, ReadinessSeverity.None, route, "RdyPrinterOk")
            : new("printer", ReadinessGroup.Operate, ReadinessState.Unknown, ReadinessSeverity.Advisory, route, "RdyPrinterUntested");
    }
}
