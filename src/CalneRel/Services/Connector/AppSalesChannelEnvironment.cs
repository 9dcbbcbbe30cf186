using CalneRel.Core;
using CalneRel.Core.Licensing;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Licensing;
using System.Text;

namespace CalneRel.Services.Connector;

/// <summary>
/// Implémentation de production de ISalesChannelEnvironment. Branche le gate du canal de vente sur
/// les services réels de l'app : licence, certificat fiscal, préférences, identité de l'appareil et
/// consentement de l'agent de vente.
/// </summary>
public sealed class AppSalesChannelEnvironment : ISalesChannelEnvironment
{
    private readonly IPreferencesService _preferences;
    private readonly IDatabaseService _database;
    private readonly ILicenseService _license;
    private readonly IFiscalCertificateService _certificate;
    private readonly IDeviceIdentityService _deviceIdentity;
    private readonly ISalesAgentConsentService _salesAgentConsent;

    public AppSalesChannelEnvironment(
        IPreferencesService preferences,
        IDatabaseService database,
        ILicenseService license,
        IFiscalCertificateService certificate,
        IDeviceIdentityService deviceIdentity,
        ISalesAgentConsentService salesAgentConsent)
    {
        _preferences = preferences;
        _database = database;
        _license = license;
        _certificate = certificate;
        _deviceIdentity = deviceIdentity;
        _salesAgentConsent = salesAgentConsent;
    }

    /// <summary>Empreinte de l'appareil lue depuis IDeviceIdentityService. Vide si elle n'existe pas
    /// encore — jamais de valeur inventée.</summary>
    public async Task<string> GetDeviceFingerprintAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return (await _deviceIdentity.GetAsync())?.Fingerprint ?? "";
    }

    /// <summary>Décision d'émission de la licence et couverture du module « connector », lue depuis
    /// le statut de licence.</summary>
    public async Task<(bool Valid, bool HasConnectorModule)> GetLicenseFactsAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The block decision and module coverage come from two separate calls. A licence change
        // between them can yield an inconsistent pair.
        var decision = await _license.EvaluateForIssuanceAsync();
        var status = await _license.GetStatusAsync();
        // A null or blank module entry is read as empty and never matches. The match ignores case
        // and surrounding spaces, so " Connector " counts.
        var covers = status.Payload?.Modules is { } m && m.Any(x => string.Equals((x ?? "").Trim(), "connector", StringComparison.OrdinalIgnoreCase));
        return (Valid: !decision.Block, HasConnectorModule: covers);
    }

    /// <summary>Certificat prêt = IsOnboardedAsync ; utilisable = l'identité configurée
    /// (fiscal_business_id, fiscal_pos_id, fiscal_branch_id) correspond au certificat.</summary>
    public async Task<(bool Valid, bool Identified)> GetCertificateFactsAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!await _certificate.IsOnboardedAsync())
        {
            return (Valid: false, Identified: false);
        }
        // The fallbacks "0", "1", "1" apply only to the certificate match. GetLocalScopeAsync
        // reads the same keys with empty fallbacks, so the two methods can disagree when a key is
        // unset.
        string businessId = await _preferences.GetAsync("fiscal_business_id", "0");
        string posId = await _preferences.GetAsync("fiscal_pos_id", "1");
        string branchId = await _preferences.GetAsync("fiscal_branch_id", "1");
        var id = FiscalConfigIdentity.FromRaw(businessId, posId, branchId);
        var check = await _certificate.EvaluateConfiguredIdentityAsync(id);
        return (Valid: true, Identified: check.IsMatch);
    }

    public async Task<(string Nui, string BranchId, string PosId, string Environment)> GetLocalScopeAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Missing keys yield empty strings rather than defaults, so callers can detect an
        // unconfigured scope.
        var nui = (await _preferences.GetAsync("fiscal_business_id", "")).Trim();
        var branch = (await _preferences.GetAsync("fiscal_branch_id", "")).Trim();
        var pos = (await _preferences.GetAsync("fiscal_pos_id", "")).Trim();
        // Canal dérivé du canal d'artefact fiscal courant.
        var channel = CalneRel.Core.FiscalArtifactChannel.Current.ToUpperInvariant();
        return (nui, branch, pos, channel);
    }

    public async Task<string?> GetBindingFingerprintAsync(string transport, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        switch ((transport ?? "").Trim())
        {
            case "HTTP":
            {
                var token = await _preferences.GetAsync("pos.api_token", "");
                // The transport prefix keeps the same secret under two transports from giving the
                // same fingerprint. A blank token means no binding, never a hash of an empty
                // string.
                return string.IsNullOrWhiteSpace(token) ? null : Fingerprint("HTTP:" + token.Trim());
            }
            case "FILE_DROP":
            {
                var root = await _preferences.GetAsync("connector.files.root", "");
                return string.IsNullOrWhiteSpace(root) ? null : Fingerprint("FILE_DROP:" + root.Trim());
            }
            case "ANDROID_IPC":
            {
                // Empreinte liée au paquet approuvé par le consentement de l'agent de vente.
                // Désactivé/absent = fail-closed = null.
                var consent = _salesAgentConsent.Read();
                return consent is not null && consent.Enabled && !string.IsNullOrWhiteSpace(consent.ApprovedPackage)
                    ? Fingerprint("ANDROID_IPC:" + consent.ApprovedPackage.Trim())
                    : null;
            }
            default:
                return null;
        }
    }

    public async Task AuditAsync(string action, string? recordId, object? oldValues, object? newValues, int userId)
    {
        // A failed audit write is swallowed on purpose, so logging can never fail the operation
        // that triggered it.
        try { await _database.LogActionAsync("Connector", action, recordId, oldValues, newValues, userId); }
        catch (Exception) { /* un audit raté ne fait pas tomber le pipeline */ }
    }

    private static string Fingerprint(string value)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
