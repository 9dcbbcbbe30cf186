/*
 * Manages the till's fiscal certificate and private key. OnboardBusinessAsync makes a P-256 key
 * and posts a signing request to the ATK onboarding endpoint. It accepts the returned certificate
 * only if that certificate carries the same public key, then stores the key in the secret store
 * and the certificate and identity values in preferences. The status, identity and onboarded
 * checks all read the stored certificate back through LoadCertificateAsync. SignAsync needs both
 * the certificate and the key. ResolveBaseUrlAsync is also used by FiscalService to build its
 * request URLs.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CalneRel.Core;
using CalneRel.Core.Secrets;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

/// <summary>
/// The fiscal certificate is obtained through ATK onboarding: the till makes its own key pair, sends
/// a certificate request naming the business (O=NUI, OU=POS, L=branch) and stores the certificate ATK
/// returns (setting <c>fiscal_certificate</c>) beside its private key (secret
/// <c>telrador.fiscal.private_key</c>). Coupons are signed with that key.
/// </summary>
public class FiscalCertificateService : IFiscalCertificateService
{
    /// <summary>
    /// Holds the certificate as base64 DER text, exactly as ATK returned it.
    /// </summary>
    private const string CertificateKey = "fiscal_certificate";
    /// <summary>
    /// This is only the logical name; KeyName turns it into the name actually used in the secret
    /// store.
    /// </summary>
    private const string PrivateKeyName = "telrador.fiscal.private_key";

    private readonly IPreferencesService _preferences;
    private readonly IAtkHttpClientFactory _http;
    private readonly ISecureKeyStore _keys;

    public FiscalCertificateService(IPreferencesService preferences, IAtkHttpClientFactory http, ISecureKeyStore keys)
    {
        _preferences = preferences;
        _http = http;
        _keys = keys;
    }

    /// <summary>
    /// The ATK root for this artifact's channel; the preference <see cref="AtkEndpointOverride.PreferenceKey"/>
    /// applies only when the override is compiled in, and never for production.
    /// </summary>
    internal static async Task<string> ResolveBaseUrlAsync(IPreferencesService preferences)
    {
        // An empty default stands for "no override stored". AtkEndpointPolicy decides whether any
        // override is honoured.
        var overrideValue = await preferences.GetAsync(AtkEndpointOverride.PreferenceKey, "");
        return AtkEndpointPolicy.Resolve(FiscalArtifactChannel.Current, overrideValue, AtkEndpointOverride.CompiledIn);
    }

    /// <summary>
    /// The stored name depends on the current artifact channel as well as on the logical name.
    /// </summary>
    private static string KeyName => ChannelSecretNames.Physical(FiscalArtifactChannel.Current, PrivateKeyName);

    public async Task<bool> IsOnboardedAsync()
    {
        var status = await GetCertificateStatusAsync();
        // All three must hold: a certificate that loads, is not past NotAfter, and has a key
        // stored beside it. A certificate without its key counts as not onboarded.
        return status.HasCertificate && !status.IsExpired && !string.IsNullOrEmpty(await _keys.GetAsync(KeyName));
    }

    public async Task<CertificateStatus> GetCertificateStatusAsync()
    {
        // The certificate is null when nothing is stored or the stored text does not load; using
        // disposes it once the status is read.
        using var cert = await LoadCertificateAsync();
        if (cert is null)
            return new CertificateStatus { HasCertificate = false };
        var now = DateTime.UtcNow;
        var notAfter = cert.NotAfter.ToUniversalTime();
        // Whole days are rounded down. For example, 29.6 days left gives 29 and 0.4 days gives 0,
        // while 0.2 days past expiry gives -1. An expired certificate therefore also reports
        // ExpiresWithin30Days.
        var days = (int)Math.Floor((notAfter - now).TotalDays);
        return new CertificateStatus
        {
            HasCertificate = true,
            NotBefore = cert.NotBefore.ToUniversalTime(),
            NotAfter = notAfter,
            DaysUntilExpiry = days,
            ExpiresWithin30Days = days <= 30,
            IsExpired = notAfter <= now,
            Subject = cert.Subject,
            FingerprintSha256 = cert.GetCertHashString(HashAlgorithmName.SHA256)
        };
    }

    public async Task<FiscalConfigIdentity?> GetCertificateIdentityAsync()
    {
        using var cert = await LoadCertificateAsync();
        if (cert is null) return null;
        // Null both when there is no certificate and when its subject DN cannot be parsed into an
        // identity.
        return FiscalConfigIdentity.TryParseSubjectDn(cert.Subject, out var identity) ? identity : null;
    }

    public async Task<FiscalIdentityCheck> EvaluateConfiguredIdentityAsync(FiscalConfigIdentity configured)
    {
        // A missing certificate reaches the guard as a null identity.
        return FiscalIdentityGuard.Evaluate(await GetCertificateIdentityAsync(), configured);
    }

    public async Task<OnboardingResult> OnboardBusinessAsync(OnboardingRequest request)
    {
        try
        {
            // The key exists only in memory until all checks pass and it is exported. On any early
            // return it is disposed, so a failed onboarding stores nothing.
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var subject = new X500DistinguishedName(
                $"O={request.BusinessId}, OU={request.PosId}, L={request.BranchId}");
            // The request is signed by the new key, and its DER bytes are sent base64-encoded in
            // the JSON body.
            var csr = new CertificateRequest(subject, key, HashAlgorithmName.SHA256).CreateSigningRequest();

            var baseUrl = await ResolveBaseUrlAsync(_preferences);
            using var client = _http.Create();
            using var message = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/Onboarding")
            {
                Content = JsonContent.Create(new
                {
                    fiscalizationNo = request.FiscalizationNo,
                    nui = request.BusinessId,
                    posId = request.PosId,
                    branchId = request.BranchId,
                    applicationId = request.ApplicationId,
                    environment = request.Environment,
                    csr = Convert.ToBase64String(csr)
                })
            };
            // The application id goes in both the clientId header and the JSON body.
            message.Headers.Add("clientId", request.ApplicationId.ToString());
            using var response = await client.SendAsync(message);
            var body = await response.Content.ReadAsStringAsync();
            // An empty body is parsed as an empty object so that the error lookup below still
            // works. A body that is not JSON throws, and the catch returns that exception's
            // message.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            if (!response.IsSuccessStatusCode)
            {
                var error = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
                // If ATK gives no error text, the status code is reported instead, for example
                // "ATK answered 400."
                return new OnboardingResult { Success = false, Error = error ?? $"ATK answered {(int)response.StatusCode}." };
            }

            // A missing certificate property or bad base64 throws here and becomes a failed result
            // through the catch below.
            var certB64 = doc.RootElement.GetProperty("certificate").GetString() ?? "";
            using var issued = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certB64));
            // The full SubjectPublicKeyInfo bytes of the two keys are compared. A certificate
            // without an EC public key fails the same way.
            using (var issuedKey = issued.GetECDsaPublicKey())
            {
                // The certificate must carry the key made here, else the coupons could not be signed.
                if (issuedKey is null || !issuedKey.ExportSubjectPublicKeyInfo().AsSpan()
                        .SequenceEqual(key.ExportSubjectPublicKeyInfo()))
                    return new OnboardingResult { Success = false, Error = "ATK returned a certificate for another key." };
            }
            var businessName = doc.RootElement.TryGetProperty("businessName", out var n) ? n.GetString() : null;

            // Nothing is written until the returned certificate has been checked against the new
            // key. The key is stored as PKCS#8 PEM, which is the form SignAsync imports.
            await _keys.SetAsync(KeyName, key.ExportPkcs8PrivateKeyPem());
            await _preferences.SetAsync(CertificateKey, certB64);
            // The identity is kept as decimal strings; FiscalService.ReadIdentityAsync reads these
            // same preferences back.
            await _preferences.SetAsync("fiscal_business_id", request.BusinessId.ToString());
            await _preferences.SetAsync("fiscal_pos_id", request.PosId.ToString());
            await _preferences.SetAsync("fiscal_branch_id", request.BranchId.ToString());
            await _preferences.SetAsync("fiscal_fiscalization_number", request.FiscalizationNo);
            await _preferences.SetAsync("fiscal_application_id", request.ApplicationId.ToString());
            // A blank business name from ATK leaves any earlier saved name in place.
            if (!string.IsNullOrWhiteSpace(businessName))
                await _preferences.SetAsync("fiscal_business_name", businessName);
            return new OnboardingResult { Success = true, BusinessName = businessName };
        }
        catch (Exception ex)
        {
            // Network, parse and storage errors all come back as a failed result, not as
            // exceptions.
            return new OnboardingResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Signs a coupon body with the onboarded key (ECDSA P-256, SHA-256); null when the till is not
    /// onboarded. Returns the certificate (base64 DER) that goes with the signature.
    /// </summary>
    public async Task<(string CertificateBase64, string SignatureBase64)?> SignAsync(byte[] payload)
    {
        // Only the presence of both values is checked here; expiry is judged by IsOnboardedAsync
        // and GetCertificateStatusAsync.
        var certB64 = await _preferences.GetAsync(CertificateKey, "");
        var pem = await _keys.GetAsync(KeyName);
        if (string.IsNullOrWhiteSpace(certB64) || string.IsNullOrWhiteSpace(pem))
            return null;
        using var key = ECDsa.Create();
        key.ImportFromPem(pem);
        // SignData hashes the exact payload bytes with SHA-256. The signature uses .NET's default
        // fixed-size r‖s format and is returned base64-encoded together with the stored
        // certificate text.
        return (certB64, Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256)));
    }

    private async Task<X509Certificate2?> LoadCertificateAsync()
    {
        var certB64 = await _preferences.GetAsync(CertificateKey, "");
        if (string.IsNullOrWhiteSpace(certB64)) return null;
        // Bad base64 or DER gives null, so callers see "no certificate" instead of an exception.
        try { return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certB64)); }
        catch (Exception) { return null; }
    }
}
