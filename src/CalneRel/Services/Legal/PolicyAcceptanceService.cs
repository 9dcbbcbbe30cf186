using System;
using System.Threading.Tasks;
using CalneRel.Core.Legal;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Legal;

/// <summary>
/// Terms & Privacy acceptance store.
///
/// Acceptance rides on the existing Settings key/value store
/// (`DatabaseService.GetSettingAsync` / `SetSettingAsync`). The value is a single-line
/// JSON blob (see PolicyAcceptanceCodec) under a key with the `legal.` prefix. Each
/// acceptance is additionally audited on a best-effort basis.
/// </summary>
public sealed class PolicyAcceptanceService : IPolicyAcceptanceService
{
    /// <summary>
    /// Reads the single settings value; turning the stored JSON back into a record is left entirely
    /// to PolicyAcceptanceCodec.
    /// </summary>
    public async Task<PolicyAcceptanceRecord?> GetAcceptedAsync() =>
        PolicyAcceptanceCodec.TryDeserialize(await _database.GetSettingAsync(SettingKey));

    public async Task<PolicyAcceptanceStatus> GetStatusAsync()
    {
        var accepted = await GetAcceptedAsync();
        // This bundle version must equal the BundleVersion written in AcceptAsync; if only one
        // changes, a freshly saved acceptance no longer evaluates as Current.
        return PolicyAcceptanceGate.Evaluate("2026-07-legal-002", accepted);
    }

    public async Task<bool> NeedsAcceptanceAsync()
    {
        // Any status other than Current asks for acceptance; only a thrown storage error
        // suppresses the prompt.
        try { return await GetStatusAsync() != PolicyAcceptanceStatus.Current; }
        catch (Exception) { return false; } // storage error is not a first-run gate trigger
    }

    public async Task<bool> AcceptAsync(int userId, string username)
    {
        // A null username is stored as an empty string.
        var record = new PolicyAcceptanceRecord
        {
            BundleVersion = "2026-07-legal-002",
            TermsVersion = "2026-07-01",
            PrivacyVersion = "2026-07-02",
            AcceptedAtUtc = DateTime.UtcNow,
            AcceptedByUserId = userId,
            AcceptedByUsername = username ?? string.Empty,
            AppVersion = SafeAppVersion()
        };
        // The settings write comes first and alone decides the return value; audit outcomes below
        // never change it.
        var okSetting = await _database.SetSettingAsync(
            SettingKey,
            PolicyAcceptanceCodec.Serialize(record),
            "Legal policy bundle acceptance (Terms + Privacy)");

        // The audit call is best-effort so audit I/O can never fail the legal
        // write or the UI: it records the accepted version, who and when.
        await AuditBestEffortAsync(ActionTermsAccepted, "2026-07-01", record);
        // Three separate audit lines with the same payload, so terms, privacy and bundle
        // acceptance can each be queried by action. They run in sequence and each swallows its own
        // failure.
        await AuditBestEffortAsync(ActionPrivacyAccepted, "2026-07-02", record);
        await AuditBestEffortAsync(ActionBundleAccepted, "2026-07-legal-002", record);
        return okSetting;
    }

    private async Task AuditBestEffortAsync(string action, string version, PolicyAcceptanceRecord record)
    {
        try
        {
            await _database.LogActionAsync(
                AuditTable,
                action,
                version,
                null,
                new
                {
                    record.BundleVersion,
                    record.TermsVersion,
                    record.PrivacyVersion,
                    AcceptedAtUtc = record.AcceptedAtUtc.ToString("O"),
                    record.AcceptedByUserId,
                    record.AcceptedByUsername,
                    record.AppVersion
                },
                record.AcceptedByUserId);
        }
        catch (Exception)
        {
            // Audit persistence must not fail acceptance.
        }
    }

    private readonly IDatabaseService _database;

    /// <summary>Audit table label for acceptance lines.</summary>
    public const string AuditTable = "LegalPolicies";

    public PolicyAcceptanceService(IDatabaseService database)
    {
        _database = database;
    }

    /// <summary>Settings key within the existing settings KV store.</summary>
    public const string SettingKey = "legal.policy_acceptance";

    /// <summary>Attested audit action for each policy acceptance granted.</summary>
    public const string ActionTermsAccepted = "TERMS_ACCEPTED";

    /// <summary>Attested audit action for each policy acceptance granted.</summary>
    public const string ActionPrivacyAccepted = "PRIVACY_ACCEPTED";

    /// <summary>Attested audit action for the combined legal-bundle acceptance.</summary>
    public const string ActionBundleAccepted = "POLICY_BUNDLE_ACCEPTED";

    /// <summary>
    /// Appends the build in parentheses only when one is present, as "version (build)". Any failure
    /// reading AppInfo, for example outside a running MAUI app, yields "unknown".
    /// </summary>
    private static string SafeAppVersion()
    {
        try
        {
            var version = Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString;
            var build = Microsoft.Maui.ApplicationModel.AppInfo.Current.BuildString;
            return string.IsNullOrWhiteSpace(build) ? version : $"{version} ({build})";
        }
        catch
        {
            return "unknown";
        }
    }
}
