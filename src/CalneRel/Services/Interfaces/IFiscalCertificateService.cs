using CalneRel.Core;

namespace CalneRel.Services.Interfaces;

/// <summary>
/// The fiscal certificate obtained through ATK onboarding: its status, its identity and the
/// onboarding call itself.
/// </summary>
public interface IFiscalCertificateService
{
    Task<bool> IsOnboardedAsync();

    Task<CertificateStatus> GetCertificateStatusAsync();

    /// <summary>Identity read from the certificate; null when there is none.</summary>
    Task<FiscalConfigIdentity?> GetCertificateIdentityAsync();

    /// <summary>Compares the configured identity with the certificate's.</summary>
    Task<FiscalIdentityCheck> EvaluateConfiguredIdentityAsync(FiscalConfigIdentity configured);

    Task<OnboardingResult> OnboardBusinessAsync(OnboardingRequest request);

    /// <summary>Signs a coupon body with the onboarded key; null when there is no certificate and key.</summary>
    Task<(string CertificateBase64, string SignatureBase64)?> SignAsync(byte[] payload) =>
        Task.FromResult<(string CertificateBase64, string SignatureBase64)?>(null);
}
