/*
 * Declares the license-state operations. Import takes raw token text, and issuance evaluation
 * takes optional clock inputs that default to null.
 */
namespace CalneRel.Services.Licensing;

/// <summary>Single entry point for license state.</summary>
public interface ILicenseService
{
    Task<LicenseUiStatus> GetStatusAsync();

    Task<LicenseImportResult> ImportAsync(string tokenText);

    Task<LicenseUiStatus> RemoveAsync();

    Task<LicenseIssuanceDecision> EvaluateForIssuanceAsync(LicenseClockInputs? clock = null);
}
