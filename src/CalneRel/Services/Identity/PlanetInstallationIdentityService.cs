using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CalneRel.Models.Database;
using CalneRel.Services.Connector;
using CalneRel.Core.Identity;

namespace CalneRel.Services.Identity;

public sealed class PlanetInstallationIdentityService : IPlanetInstallationIdentityService
{
    public static readonly TimeSpan MintLockTimeout = TimeSpan.FromSeconds(10);

    private readonly ISecureKeyStore _keyStore;
    private readonly ISqliteConnectionProvider _sqlite;
    private readonly IInstallationMintLock _mintLock;
    private readonly SemaphoreSlim _ensureGate = new(1, 1);

    public PlanetInstallationIdentityService(
        ISecureKeyStore keyStore,
        ISqliteConnectionProvider sqlite,
        IInstallationMintLock mintLock)
    {
        _keyStore = keyStore;
        _sqlite = sqlite;
        _mintLock = mintLock;
    }

    public async Task<InstallationIdentityState> GetLocalStateAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var (state, _, _, _) = await ReadStateAsync();
        return state;
    }

    public async Task<PlanetInstallationRegistration> EnsureLocalInstallationAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        await _ensureGate.WaitAsync(ct);
        try
        {
            return await EnsureLocalInstallationCoreAsync(ct);
        }
        finally
        {
            _ensureGate.Release();
        }
    }

    private async Task<PlanetInstallationRegistration> EnsureLocalInstallationCoreAsync(CancellationToken ct)
    {
        var (state, existing, _, bootstrap) = await ReadStateAsync();
        if (state == InstallationIdentityState.Ready && existing != null)
        {
            if (!string.IsNullOrWhiteSpace(bootstrap))
                await ClearBootstrapMarkerAsync();
            return existing;
        }

        using var claim = await _mintLock.TryAcquireAsync(MintLockTimeout, ct)
                          ?? throw new InvalidOperationException(
                              "identity.installation_lock_unavailable: could not obtain the exclusive cloud installation claim " +
                              "(another MimeNia process may be starting, or the profile Settings folder is not writable). " +
                              "Nothing was created or overwritten; retry.");

        return await DecideAndApplyUnderClaimAsync(ct);
    }

    private async Task<PlanetInstallationRegistration> DecideAndApplyUnderClaimAsync(CancellationToken ct)
    {
        var conn = _sqlite.GetConnection();
        var (state, existing, pem, bootstrap) = await ReadStateAsync();

        if (state == InstallationIdentityState.Ready && existing != null)
        {
            if (!string.IsNullOrWhiteSpace(bootstrap))
                await ClearBootstrapMarkerAsync();
            return existing;
        }

        if (state == InstallationIdentityState.KeyMissing)
        {
            if (existing != null && !string.Equals(existing.Status, "KeyMissing", StringComparison.Ordinal))
            {
                existing.Status = "KeyMissing";
                existing.RevokedAtUtc = null;
                await conn.UpdateAsync(existing);
            }
            throw new InvalidOperationException(
                "identity.installation_key_missing: cloud installation private key is missing. " +
                "Do not auto-rotate; complete a controlled installation rebind.");
        }

        if (state == InstallationIdentityState.RegistrationMissingKeyPresent)
        {
            throw new InvalidOperationException(
                "identity.installation_registration_missing: the local installation registration is missing while " +
                "the cloud installation private key still exists. The key was NOT replaced; restore the profile or " +
                "complete a controlled installation rebind.");
        }

        if (state == InstallationIdentityState.BootstrapInterrupted)
            return await CompleteInterruptedBootstrapAsync(conn, bootstrap!, pem!);

        if (state == InstallationIdentityState.Broken)
            throw new InvalidOperationException("identity.installation_broken: cloud installation registration is broken.");

        if (!InstallationIdentityPolicy.MayMintNewIdentity(state))
            throw new InvalidOperationException("identity.installation_broken: refusing to mint a parallel installation identity.");

        return await MintNewInstallationAsync(conn, ct);
    }

    private async Task<(InstallationIdentityState state, PlanetInstallationRegistration? registration, string? pem, string? bootstrap)>
        ReadStateAsync()
    {
        var row = await LoadRegistrationAsync();
        var pem = await _keyStore.GetAsync("planet.cloud.installation.private_key.v1");
        var bootstrap = (await _keyStore.GetAsync("planet.cloud.installation.bootstrap.v1"))?.Trim();

        var state = InstallationIdentityPolicy.Evaluate(
            planetInstallationId: row?.PlanetInstallationId,
            status: row?.Status,
            privateKeyPresent: !string.IsNullOrWhiteSpace(pem),
            bootstrapInstallationId: bootstrap);

        return (state, row, pem, bootstrap);
    }

    private async Task<PlanetInstallationRegistration> MintNewInstallationAsync(SQLite.SQLiteAsyncConnection conn, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var installationId = "inst_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        await _keyStore.SetAsync("planet.cloud.installation.bootstrap.v1", installationId);

        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pkcs8 = ecdsa.ExportPkcs8PrivateKey();
        var pub = ecdsa.ExportSubjectPublicKeyInfo();
        await _keyStore.SetAsync("planet.cloud.installation.private_key.v1", Convert.ToBase64String(pkcs8));

        var thumb = Convert.ToHexString(SHA256.HashData(pub));
        var row = await InsertRegistrationAsync(conn, installationId, thumb);
        await ClearBootstrapMarkerAsync();
        return row;
    }

    private async Task<PlanetInstallationRegistration> CompleteInterruptedBootstrapAsync(
        SQLite.SQLiteAsyncConnection conn,
        string installationId,
        string privateKeyBase64)
    {
        byte[] pub;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyBase64), out _);
            pub = ecdsa.ExportSubjectPublicKeyInfo();
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            throw new InvalidOperationException(
                "identity.installation_broken: the interrupted cloud installation key cannot be read. " +
                "The key was NOT replaced; complete a controlled installation rebind.", ex);
        }

        var thumb = Convert.ToHexString(SHA256.HashData(pub));
        var row = await InsertRegistrationAsync(conn, installationId, thumb);
        await ClearBootstrapMarkerAsync();
        return row;
    }

    private static async Task<PlanetInstallationRegistration> InsertRegistrationAsync(
        SQLite.SQLiteAsyncConnection conn,
        string installationId,
        string publicKeyThumbprint)
    {
        var existingAny = await conn.Table<PlanetInstallationRegistration>()
            .Where(r => r.PlanetInstallationId != installationId)
            .FirstOrDefaultAsync();
        if (existingAny != null)
        {
            throw new InvalidOperationException(
                "identity.installation_broken: a different cloud installation registration " +
                $"('{existingAny.PlanetInstallationId}') already exists for this profile. Refusing to add a " +
                "parallel identity; complete a controlled installation rebind.");
        }

        var row = new PlanetInstallationRegistration
        {
            PlanetInstallationId = installationId,
            PublicKeyThumbprint = publicKeyThumbprint,
            Platform = GetPlatform(),
            Status = "Active",
            CreatedAtUtc = DateTime.UtcNow,
        };

        try
        {
            await conn.InsertAsync(row);
            return row;
        }
        catch (SQLite.SQLiteException ex) when (ex.Result == SQLite.SQLite3.Result.Constraint)
        {
            var again = await conn.Table<PlanetInstallationRegistration>()
                .Where(r => r.PlanetInstallationId == installationId)
                .FirstOrDefaultAsync();
            if (again != null)
                return again;
            throw;
        }
    }

    private Task ClearBootstrapMarkerAsync()
        => _keyStore.RemoveAsync("planet.cloud.installation.bootstrap.v1");

    private async Task<PlanetInstallationRegistration?> LoadRegistrationAsync()
    {
        return await _sqlite.GetConnection()
            .Table<PlanetInstallationRegistration>()
            .OrderByDescending(r => r.Id)
            .FirstOrDefaultAsync();
    }

public async Task<string> SignInstallationProofAsync(
    string challengeNonce,
    string purpose,
    DateTime signedAtUtc,
    CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var state = await EnsureLocalInstallationAsync(ct);
        var pem = await _keyStore.GetAsync("planet.cloud.installation.private_key.v1")
                  ?? throw new InvalidOperationException("identity.installation_key_missing: cloud installation private key is unavailable.");
        var canonical = IdentityCanonical.InstallationProof(
            state.PlanetInstallationId, challengeNonce, purpose, DateTime.SpecifyKind(signedAtUtc, DateTimeKind.Utc));

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(pem), out _);
        var sigDer = ecdsa.SignData(IdentityCanonical.Utf8(canonical), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return Convert.ToBase64String(sigDer);
    }

    public async Task<PlanetInstallationRegistration?> TryGetReadyInstallationAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var (state, row, _, _) = await ReadStateAsync();
        return InstallationIdentityPolicy.MaySignProofs(state) ? row : null;
    }

    public async Task<string?> TrySignReadyCanonicalAsync(string canonical, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!LooksLikeVersionedCanonical(canonical))
            return null;

        var (state, _, pem, _) = await ReadStateAsync();
        if (!InstallationIdentityPolicy.MaySignProofs(state) || string.IsNullOrWhiteSpace(pem))
            return null;

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(pem), out _);
        var sigDer = ecdsa.SignData(
            Encoding.UTF8.GetBytes(canonical),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        return Convert.ToBase64String(sigDer);
    }

    private static bool LooksLikeVersionedCanonical(string? canonical)
    {
        if (string.IsNullOrEmpty(canonical))
            return false;
        const char US = '\u001F';
        var sep = canonical.IndexOf(US);
        if (sep <= 0 || sep == canonical.Length - 1)
            return false;
        var header = canonical[..sep];
        return Regex.IsMatch(header, "^[a-z][a-z0-9]*(\\.[a-z0-9]+)*\\.v[0-9]+$");
    }

    public async Task<string?> TryGetPublicKeySpkiBase64Async(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var state = await GetLocalStateAsync(ct);
        if (!InstallationIdentityPolicy.MaySignProofs(state))
            return null;

        var pem = await _keyStore.GetAsync("planet.cloud.installation.private_key.v1");
        if (string.IsNullOrWhiteSpace(pem)) return null;
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(pem), out _);
        return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
    }

    private static string GetPlatform()
    {
#if WINDOWS
        return "windows";
#elif ANDROID
        return "android";
#elif IOS
        return "ios";
#elif MACCATALYST
        return "maccatalyst";
#else
        return "unknown";
#endif
    }
}
