using System.Security.Cryptography;
using CalneRel.Core;
using CalneRel.Core.Fiscal;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

/// <summary>
/// Device binding for the PRODUCTION fiscal path. The binding is the
/// certificate's "assigned POS machine": the authority approved and assigned a
/// laptop (device fingerprint), and a certificate is allowed to fiscalize ONLY
/// on that laptop. Copying the certificate to another machine fails at fiscal
/// time. Explicit rebind only (admin, new thumbprint row); never auto-reset.
///
/// TEST/UAT keeps its consumer posture: there is NO identity lock and
/// no enforcement — any machine may present the test certificate and TEST rows
/// keep device proof empty. This service reports Allow/Unknown for
/// those contours; only REAL production enforces.
///
/// Identity change / replacement cert: caller goes to a new thumbprint, which
/// has no binding → Blocked(NoBindingProduction) until an admin binds that
/// (thumbprint, device) — which is what replaces the old one in practice.
///
/// Stress-drain override: StressProfile.OverrideDataDir is set ONLY by the
/// dev-only stress launcher (real production runs never set it) → enforcement
/// off there, drain simulates many users on one box.
/// </summary>
public class FiscalDeviceBindingService : IFiscalDeviceBindingService
{
    public const string AuditBound = "FISCAL_DEVICE_BOUND";
    // P3.9: LOCAL YALNIZCA bootstrap/UI ipucu (mali süreç değil; b24 otorite).
    // Bağlama olmadan fiş → HER KANALDA DEVBIND_001: engel ipucu, sertifika
    // durumu satırında gösterim. Temizlik: EstablishForCurrentDeviceAsync.
    private const string ActivationRequiredKey = "fiscal.binding.activation_required";
    private const string SecureTokenKey = "fiscal.device.binding.token.v1";

    private readonly IDeviceIdentityService _deviceIdentity;
    private readonly ISecureKeyStore _secureKeyStore;
    private readonly IDatabaseService _databaseService;
    private readonly IFiscalCertificateService _certificateService;
    private readonly IPreferencesService _preferences;
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public FiscalDeviceBindingService(
        IDeviceIdentityService deviceIdentity,
        ISecureKeyStore secureKeyStore,
        IDatabaseService databaseService,
        IFiscalCertificateService certificateService,
        IPreferencesService preferences)
    {
        _deviceIdentity = deviceIdentity;
        _secureKeyStore = secureKeyStore;
        _databaseService = databaseService;
        _certificateService = certificateService;
        _preferences = preferences;
    }

    public async Task<DeviceBindingEvaluation> EvaluateForIssuanceAsync()
    {
        var ctx = await ResolveAsync();
        if (!ctx.Applicable)
        {
            // No certificate installed (demo) — binding concept does not apply;
            // DEVBIND_002 already blocks fiscal lines separately.
            return new DeviceBindingEvaluation
            {
                Result = new DeviceBindingResult(DeviceBindingDecision.Allow, "DEVBIND_NA", "No certificate to bind."),
                Applicable = false,
                IsProduction = ctx.IsProduction,
                EnforcementEnabled = ctx.EnforcementEnabled,
                CertThumbprint = ctx.CertThumbprint,
                CurrentSerialHash = ctx.CurrentSerialHash,
                ActivationRequired = ctx.ActivationRequired,
                Input = new DeviceBindingInput { EnforcementEnabled = ctx.EnforcementEnabled, IsProduction = ctx.IsProduction },
            };
        }

        var input = BuildInput(ctx);
        var decision = DeviceBindingGuard.Decide(input);
        return new DeviceBindingEvaluation
        {
            Result = decision,
            Applicable = true,
            IsProduction = ctx.IsProduction,
            EnforcementEnabled = ctx.EnforcementEnabled,
            CertThumbprint = ctx.CertThumbprint,
            CurrentSerialHash = ctx.CurrentSerialHash,
            ActivationRequired = ctx.ActivationRequired,
            Input = input,
        };
    }

    public async Task EstablishForCurrentDeviceAsync(int userId, string reason)
    {
        // Serialises binds so two concurrent calls cannot both create a device token or race on
        // the same thumbprint row; the gate is released in the finally even when ResolveAsync or
        // the upsert throws.
        await _writeGate.WaitAsync();
        try
        {
            var ctx = await ResolveAsync();
            if (!ctx.Applicable)
            {
                throw new InvalidOperationException("Cannot bind: no fiscal certificate is installed.");
            }

            // Reuses the stored token when one exists, so rebinding on the same machine keeps the
            // same LocalTokenHash; a new token is generated only when the secure store returns
            // null or empty.
            var token = await GetOrCreateDeviceTokenAsync();
            var fields = new DeviceBindingFields
            {
                CertThumbprint = ctx.CertThumbprint,
                Nui = ctx.Nui,
                BranchId = ctx.BranchId,
                PosId = ctx.PosId,
                ApplicationId = ctx.ApplicationId,
                Environment = ctx.Environment,
                SerialHash = ctx.CurrentSerialHash,
                UuidHash = ctx.CurrentUuidHash,
                MacHash = ctx.CurrentMacHash,
                LocalTokenHash = DeviceBindingCrypto.Sha256Hex(token),
            };

            var existing = await _databaseService.GetFiscalDeviceBindingAsync(ctx.CertThumbprint);
            // One row per thumbprint: an existing row is overwritten in place rather than a second
            // row being added.
            var row = existing ?? new FiscalDeviceBinding();
            // Captures the previous fingerprint hashes before the row is mutated, so the audit
            // entry can show old versus new values; null on a first bind.
            var priorHashes = existing == null
                ? null
                : new { existing.SerialHash, existing.UuidHash, existing.MacHash, existing.Environment };

            row.CertThumbprint = fields.CertThumbprint;
            row.Nui = fields.Nui;
            row.BranchId = fields.BranchId;
            row.PosId = fields.PosId;
            row.ApplicationId = fields.ApplicationId;
            row.Environment = fields.Environment;
            row.SerialHash = fields.SerialHash;
            row.UuidHash = fields.UuidHash;
            row.MacHash = fields.MacHash;
            row.LocalTokenHash = fields.LocalTokenHash;
            // The tag is computed over the same fields BuildInput later rebuilds via ToFields, so
            // any field stored here but left out of ToFields, or edited afterwards, makes the tag
            // comparison fail.
            row.IntegrityTag = DeviceBindingCrypto.IntegrityTag(token, fields);
            row.EstablishedAtUtc = DateTime.UtcNow;
            row.EstablishedByUserId = userId;
            // Rebind counters are carried over unchanged; this method never increments them.
            row.RebindCount = existing?.RebindCount ?? 0;
            row.LastRebindReason = existing?.LastRebindReason ?? "";

            await _databaseService.UpsertFiscalDeviceBindingAsync(row);
            // Bootstrap ipucu temizlenir — bağlama kurulu artık gerçek eşleme
            // fingerprint tarafında.
            try { await _preferences.SetAsync(ActivationRequiredKey, "0"); } catch { }

            try
            {
                // Audit runs last and its failure is swallowed, so a bound device never reports a
                // failed bind just because logging failed.
                await _databaseService.LogActionAsync(
                    "FiscalDeviceBinding",
                    AuditBound,
                    ctx.CertThumbprint,
                    priorHashes,
                    new { row.SerialHash, row.UuidHash, row.MacHash, row.Environment, reason, row.RebindCount },
                    userId);
            }
            catch
            {
                // audit must never mask the bind
            }
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task<DeviceBindingStatus> GetStatusAsync()
    {
        var ctx = await ResolveAsync();
        if (!ctx.Applicable)
        {
            return new DeviceBindingStatus { Applicable = false, IsProduction = ctx.IsProduction };
        }

        var input = BuildInput(ctx);
        var decision = DeviceBindingGuard.Decide(input);
        return new DeviceBindingStatus
        {
            Applicable = true,
            IsProduction = ctx.IsProduction,
            HasBinding = ctx.Stored != null,
            Decision = decision.Decision,
            Code = decision.Code,
            BoundSerialMasked = Mask(ctx.Stored?.SerialHash),
            CurrentSerialMasked = Mask(ctx.CurrentSerialHash),
            EstablishedAtUtc = ctx.Stored?.EstablishedAtUtc,
        };
    }

    private DeviceBindingInput BuildInput(ResolvedContext ctx)
    {
        var stored = ctx.Stored;
        // With no token, corroboration stays false even when a stored row exists, so a row copied
        // to another machine without its secure store cannot match.
        var hasToken = !string.IsNullOrEmpty(ctx.DeviceToken);
        var corroborationMatches = false;
        if (stored != null && hasToken)
        {
            var fields = ToFields(stored);
            // Both the token hash and the integrity tag must match; the tag alone would not detect
            // a row whose LocalTokenHash was replaced.
            var localTokenMatch = DeviceBindingCrypto.Sha256Hex(ctx.DeviceToken!) == stored.LocalTokenHash;
            var tagMatch = DeviceBindingCrypto.TagsEqual(
                stored.IntegrityTag,
                DeviceBindingCrypto.IntegrityTag(ctx.DeviceToken!, fields));
            corroborationMatches = localTokenMatch && tagMatch;
        }

        return new DeviceBindingInput
        {
            EnforcementEnabled = ctx.EnforcementEnabled,
            IsProduction = ctx.IsProduction,
            HasStoredBinding = stored != null,
            IntegrityValid = stored == null || IsStructurallyValid(stored),
            LocalCorroborationPresent = hasToken,
            LocalCorroborationMatches = corroborationMatches,
            SerialAvailable = ctx.SerialAvailable,
            SerialMatches = stored != null && ctx.CurrentSerialHash == stored.SerialHash,
            UuidMatches = stored != null && ctx.CurrentUuidHash == stored.UuidHash,
            MacMatches = stored != null && ctx.CurrentMacHash == stored.MacHash,
        };
    }

    /// <summary>
    /// The placeholder row built on a database read failure has empty hashes, so it always fails
    /// this check.
    /// </summary>
    private static bool IsStructurallyValid(FiscalDeviceBinding b) =>
        !string.IsNullOrWhiteSpace(b.CertThumbprint)
        && !string.IsNullOrWhiteSpace(b.SerialHash)
        && !string.IsNullOrWhiteSpace(b.LocalTokenHash)
        && !string.IsNullOrWhiteSpace(b.IntegrityTag);

    private static DeviceBindingFields ToFields(FiscalDeviceBinding b) => new()
    {
        CertThumbprint = b.CertThumbprint,
        Nui = b.Nui,
        BranchId = b.BranchId,
        PosId = b.PosId,
        ApplicationId = b.ApplicationId,
        Environment = b.Environment,
        SerialHash = b.SerialHash,
        UuidHash = b.UuidHash,
        MacHash = b.MacHash,
        LocalTokenHash = b.LocalTokenHash,
    };

    private async Task<ResolvedContext> ResolveAsync()
    {
        // Stress launcher isolates into a temp data dir → enforcement off.
        var enforcementEnabled = Services.Stress.StressProfile.OverrideDataDir == null;
        var env = FiscalArtifactChannel.Current;
        var isProduction = FiscalArtifactChannel.IsProduction;
        // P3.9: bootstrap ipucu — restore/kopyalama b24im=null kaydı (otorite)
        // ile karşılaşınca SetAsync(true). Temizlik: EstablishForCurrentDeviceAsync.
        var activationRequired = (await SafeGetPrefAsync(ActivationRequiredKey, "0")) == "1";

        string certSubject = "";
        string certThumbprint = "";
        bool hasCert = false;
        try
        {
            var status = await _certificateService.GetCertificateStatusAsync();
            hasCert = status.HasCertificate;
            certSubject = status.Subject ?? "";
            // Stable certificate identity (no raw cert bytes stored): subject +
            // validity window. A different cert (new expiry) → new thumbprint →
            // no binding → must explicitly re-bind.
            if (hasCert)
            {
                // Thumbprint example: subject "CN=X" with round-trip ("O") dates gives SHA-256 hex
                // of "CN=X|<NotBefore>|<NotAfter>"; changing only the expiry yields a different
                // thumbprint and so no stored binding.
                certThumbprint = DeviceBindingCrypto.Sha256Hex($"{certSubject}|{status.NotBefore:O}|{status.NotAfter:O}");
            }
        }
        catch
        {
            // no cert / parse failure → not applicable
        }

        string nui = "";
        string pos = "";
        string branch = "";
        string appId = "";
        try
        {
            var identity = await _certificateService.GetCertificateIdentityAsync();
            if (identity != null)
            {
                nui = identity.BusinessNui.ToString();
                pos = identity.PosId.ToString();
                branch = identity.BranchId.ToString();
            }
        }
        catch
        {
        }

        // Each identity part falls back to preferences independently, so a certificate identity
        // that failed to load still yields values (business "0", POS and branch "1" by default).
        if (string.IsNullOrEmpty(nui))
        {
            nui = await SafeGetPrefAsync("fiscal_business_id", "0");
        }

        if (string.IsNullOrEmpty(pos))
        {
            pos = await SafeGetPrefAsync("fiscal_pos_id", "1");
        }

        if (string.IsNullOrEmpty(branch))
        {
            branch = await SafeGetPrefAsync("fiscal_branch_id", "1");
        }

        // Application id is the release constant, PAIRED compatibly with the
        // certificate's branch_number (Part 2 rule 2): same cert.BranchId MUST
        // map to one pos_number value — a possible second release branch
        // (cert branch 2 → another pos_number) is a BRANCH/cert concern, not an
        // application-identity one.
        appId = AtkApplicationIdentity.Value;

        string serial = "";
        string uuid = "";
        string mac = "";
        try
        {
            // Missing fingerprint parts become empty strings and are hashed below only when
            // non-empty.
            var id = await _deviceIdentity.GetAsync();
            serial = id.SerialNumber ?? "";
            uuid = id.Uuid ?? "";
            mac = id.MacAddress ?? "";
        }
        catch
        {
            // fingerprint unavailable → treated as "unavailable" by the guard
        }

        var token = await GetDeviceTokenAsync();

        FiscalDeviceBinding? stored = null;
        // The binding is looked up only with a certificate, because without one the thumbprint is
        // empty.
        if (hasCert)
        {
            try
            {
                stored = await _databaseService.GetFiscalDeviceBindingAsync(certThumbprint);
            }
            catch
            {
                // DB read failure on a bound device must not silently downgrade
                // to UNBOUND (which would fail open); treat as integrity-unknown:
                // surface a row with empty hashes so guard blocks BINDING_INTEGRITY_MISMATCH.
                stored = new FiscalDeviceBinding
                {
                    CertThumbprint = certThumbprint,
                    SerialHash = "",
                    LocalTokenHash = "",
                    IntegrityTag = "",
                };
            }
        }

        return new ResolvedContext
        {
            Applicable = hasCert,
            EnforcementEnabled = enforcementEnabled,
            IsProduction = isProduction,
            CertThumbprint = certThumbprint,
            Nui = nui,
            PosId = pos,
            BranchId = branch,
            ApplicationId = appId,
            Environment = FiscalEnvironment.Normalize(env),
            CurrentSerialHash = serial.Length == 0 ? "" : DeviceBindingCrypto.Sha256Hex(serial),
            CurrentUuidHash = uuid.Length == 0 ? "" : DeviceBindingCrypto.Sha256Hex(uuid),
            CurrentMacHash = mac.Length == 0 ? "" : DeviceBindingCrypto.Sha256Hex(mac),
            SerialAvailable = !string.IsNullOrWhiteSpace(serial),
            DeviceToken = token,
            Stored = stored,
            ActivationRequired = activationRequired,
        };
    }

    private async Task<string> SafeGetPrefAsync(string key, string def)
    {
        try
        {
            // A null from the store is replaced by the default as well as an exception.
            return await _preferences.GetAsync(key, def) ?? def;
        }
        catch
        {
            return def;
        }
    }

    private async Task<string?> GetDeviceTokenAsync()
    {
        try
        {
            return await _secureKeyStore.GetAsync(SecureTokenKey);
        }
        catch
        {
            return null;
        }
    }

    private async Task<string> GetOrCreateDeviceTokenAsync()
    {
        var existing = await GetDeviceTokenAsync();
        if (!string.IsNullOrEmpty(existing))
        {
            return existing;
        }

        // 32 random bytes give a 64-character lowercase hex token; it is persisted before being
        // returned so the hash written to the row matches what later reads see.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        await _secureKeyStore.SetAsync(SecureTokenKey, token);
        return token;
    }

    private static string Mask(string? hash)
    {
        if (string.IsNullOrEmpty(hash))
        {
            return "—";
        }

        // Example: a 64-character hash shows as its first 10 characters plus "…"; null or empty
        // shows "—".
        return hash.Length <= 10 ? hash : hash.Substring(0, 10) + "…";
    }

    /// <summary>
    /// Per-call snapshot assembled by ResolveAsync; strings default to empty so hashing and
    /// comparisons never meet null.
    /// </summary>
    private sealed class ResolvedContext
    {
        public bool Applicable;
        public bool EnforcementEnabled;
        public bool IsProduction;
        public string CertThumbprint = "";
        public string Nui = "";
        public string PosId = "";
        public string BranchId = "";
        public string ApplicationId = "";
        public string Environment = "";
        public string CurrentSerialHash = "";
        public string CurrentUuidHash = "";
        public string CurrentMacHash = "";
        public bool SerialAvailable;
        public string? DeviceToken;
        public FiscalDeviceBinding? Stored;
        public bool ActivationRequired;
    }
}
