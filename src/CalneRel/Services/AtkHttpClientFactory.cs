using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CalneRel.Core;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

/// <summary>
/// Factory for HTTP clients for ATK FIC communication, including TLS configuration.
/// Supports SPKI pinning via the "atk.spki_pins" setting — a
/// JSON array of SHA256 hashes of the TLS certificate public keys to trust.
/// </summary>
public class AtkHttpClientFactory : IAtkHttpClientFactory
{
    private const string SettingKey = "atk.spki_pins";
    /// <summary>
    /// This setting key is declared, and _allowInsecureTest is a field, but neither is read
    /// anywhere in this class.
    /// </summary>
    private const string SettingAllowInsecureTest = "atk.allow_insecure_test";

    private readonly Interfaces.IDatabaseService _db;
    private bool _pinsLoaded;
    private bool _allowInsecureTest;
    private HashSet<string> _pinnedSpkiSha256 = new(StringComparer.OrdinalIgnoreCase);

    public AtkHttpClientFactory(Interfaces.IDatabaseService db)
    {
        _db = db;
    }

    public HttpClient Create()
    {
        // Pin loading is started but not awaited, so the first clients may validate with an empty
        // pin set, meaning chain-only trust.
        EnsurePinsLoaded();
        // Each call builds a new handler, so pins are read at validation time through the callback
        // rather than copied per client.
        return new HttpClient(new SocketsHttpHandler
        {
            SslOptions = new SslClientAuthenticationOptions
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = ValidateServerCertificate
            },
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            AutomaticDecompression = System.Net.DecompressionMethods.All
        })
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    public async Task<string?> CaptureCurrentSpkiHashAsync(string? probeUrl = null)
    {
        probeUrl = string.IsNullOrWhiteSpace(probeUrl)
            ? AtkEndpointPolicy.Resolve(FiscalArtifactChannel.Current,
                ProfilePreferences.Get(AtkEndpointOverride.PreferenceKey, string.Empty), AtkEndpointOverride.CompiledIn) + "/"
            : probeUrl;
        string? captured = null;

        var handler = new SocketsHttpHandler
        {
            SslOptions = new SslClientAuthenticationOptions
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                // Revocation is not checked; the callback below still requires a fully
                // valid chain and hostname before capturing a pin.
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                {
                    // Trust the cert as presented ONLY if it's otherwise fully valid (so a
                    // man-in-the-middle / bad cert can't be used as a pin source). If that
                    // holds, capture its public key hash.
                    if (errors != SslPolicyErrors.None) return false;
                    if (cert == null) return false;
                    try
                    {
                        // The callback runs during the handshake; captured is written only when
                        // the chain and hostname already validated.
                        using var cert2 = cert as X509Certificate2 ?? new X509Certificate2(cert);
                        captured = Convert.ToHexString(SHA256.HashData(cert2.GetPublicKey()));
                    }
                    catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"SPKI capture failed: {ex.Message}"); }
                    // Returning true even after a failed hash lets the probe complete; the method
                    // then returns null because nothing was captured.
                    return true;
                }
            }
        };

        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        try
        {
            // Any HTTP response (even an error) proves we reached the server and captured its cert.
            using var resp = await client.GetAsync(probeUrl);
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"SPKI probe failed: {ex.Message}"); }

        return captured;
    }

    public async Task<HashSet<string>> GetCurrentPinsAsync()
    {
        await LoadPinsAsync();
        // A copy is returned so callers cannot change the live pin set.
        return new HashSet<string>(_pinnedSpkiSha256, StringComparer.OrdinalIgnoreCase);
    }

    public async Task SetPinsAsync(IEnumerable<string> pinsHex)
    {
        // Pins are normalized to uppercase hex without colons, for example "ab:cd" becomes "ABCD",
        // to match Convert.ToHexString output; duplicates and blanks are dropped.
        var clean = pinsHex.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim().Replace(":", "").ToUpperInvariant())
                                  .Distinct().ToList();
        await _db.SetSettingAsync(SettingKey, JsonSerializer.Serialize(clean));
        // The set is replaced rather than mutated, so a validation already running keeps a
        // consistent set.
        _pinnedSpkiSha256 = new HashSet<string>(clean, StringComparer.OrdinalIgnoreCase);
        _pinsLoaded = true;
    }

    private void EnsurePinsLoaded()
    {
        if (_pinsLoaded) return;
        // Fire-and-forget load; the callback degrades to "trust the chain" if pins
        // can't be read yet — matching pre-pinning behaviour rather than blocking.
        LoadPinsAsync();
    }

    private async Task LoadPinsAsync()
    {
        try
        {
            var json = await _db.GetSettingAsync(SettingKey);
            if (!string.IsNullOrWhiteSpace(json))
            {
                // Stored pins are not normalized on load; comparison is case-insensitive, but
                // colon-separated entries would never match.
                var list = JsonSerializer.Deserialize<List<string>>(json);
                if (list != null)
                    _pinnedSpkiSha256 = new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"SPKI pin load failed: {ex.Message}");
        }
        finally
        {
            // Set even on failure, so a broken setting is not retried and pinning remains off
            // until SetPinsAsync runs.
            _pinsLoaded = true;
        }
    }

    private bool ValidateServerCertificate(object sender, X509Certificate? certificate,
                                           X509Chain? chain, SslPolicyErrors sslPolicyErrors)
    {
        // Normal TLS validation: the system trust chain + hostname must verify (no errors).
        if (sslPolicyErrors != SslPolicyErrors.None) return false;

        // SPKI pinning on top of the chain: if pins are configured, the server's public key
        // must match one of them. Empty pin list = disabled (trust the chain only).
        if (_pinnedSpkiSha256.Count == 0 || certificate == null)
        {
            return true;
        }

        try
        {
            using var cert2 = certificate as X509Certificate2 ?? new X509Certificate2(certificate);
            var publicKeyBytes = cert2.GetPublicKey();
            // The hash covers only the raw public key bytes from GetPublicKey, not the full
            // SubjectPublicKeyInfo, so pins must come from CaptureCurrentSpkiHashAsync.
            var sha256 = SHA256.HashData(publicKeyBytes);
            var observed = Convert.ToHexString(sha256);

            if (_pinnedSpkiSha256.Contains(observed))
                return true;

            return false;
        }
        catch (Exception)
        {
            // Parsing the certificate itself failed — fail closed.
            return false;
        }
    }
}
