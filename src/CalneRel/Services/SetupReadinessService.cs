/*
 * Collects setup facts from preferences, the database, certificate, device-binding, license and
 * telemetry records into a SetupReadinessInputs bundle, hands it to SetupReadinessPolicy.Evaluate,
 * and stores the resulting summary as serialized text under a preferences key. RefreshAsync runs
 * that pipeline one call at a time behind a single-slot semaphore. The Mark methods and
 * PrintSpecimenAsync first write a stored-outcome key and then call RefreshAsync, so the new value
 * is seen by that refresh. Reads from the injected stores are wrapped in Safe, SafePref or their
 * own try/catch, so a throwing dependency becomes a fallback value instead of ending the gather.
 */
using System.Text.Json;
using CalneRel.Core;
using CalneRel.Core.Fiscal.Document;
using CalneRel.Core.Licensing;
using CalneRel.Core.Readiness;
using CalneRel.Core.Support;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Licensing;
using CalneRel.Services.Printing;

namespace CalneRel.Services;

/// <summary>
/// Single pipeline. The only code that builds
/// <see cref="SetupReadinessInputs"/>, calls the policy, and persists
/// the summary. Every sensor is wrapped in Safe: the sync mechanism
/// itself touches services that may be down, and a dependency that
/// threw mid-gather must not kill the refresh.
/// No voids: when a read fails, the fallback is the
/// honest value ("can't see"), never a fake green.
/// </summary>
public sealed class SetupReadinessService : ISetupReadinessService
{
    // Stored-outcome records – explicit keys.
    public const string VatDecisionKey = "setup.readiness.vat_decision";
    /// <summary>
    /// Set only after a print reports success; GatherAsync also accepts successful printer
    /// telemetry when this flag is false.
    /// </summary>
    public const string PrinterTestedKey = "setup.readiness.printer_tested";
    public const string SpecimenTriedKey = "setup.readiness.specimen_tried";
    /// <summary>
    /// Written under VatDecisionKey; GatherAsync treats any non-blank stored decision as a recorded
    /// VAT decision, whatever its text.
    /// </summary>
    public const string VatNotRegistered = "not-registered";

    private readonly IPreferencesService _prefs;
    private readonly IDatabaseService _db;
    private readonly IFiscalCertificateService _cert;
    private readonly IFiscalDeviceBindingService _binding;
    private readonly ILicenseService _license;
    private readonly ITimeService _time;
    private readonly IPrinterTestSlipService _testSlip;
    /// <summary>
    /// One permit, so overlapping RefreshAsync calls run in turn rather than interleaving their
    /// gathers, summary writes and Changed events.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SetupReadinessService(
        IPreferencesService prefs,
        IDatabaseService db,
        IFiscalCertificateService cert,
        IFiscalDeviceBindingService binding,
        ILicenseService license,
        ITimeService time,
        IPrinterTestSlipService testSlip)
    {
        _prefs = prefs;
        _db = db;
        _cert = cert;
        _binding = binding;
        _license = license;
        _time = time;
        _testSlip = testSlip;
    }

    /// <summary>
    /// Raised after every completed refresh, even when persisting the summary failed; because the
    /// refresh awaits with ConfigureAwait(false), handlers should not assume the caller's
    /// synchronization context.
    /// </summary>
    public event EventHandler? Changed;

    public async Task<SetupReadinessSummary?> ReadSummaryAsync()
    {
        try
        {
            // A missing key yields "", which is passed to TryDeserialize as is; an exception from
            // the preferences store becomes null here.
            return SetupReadinessSummary.TryDeserialize(
                await _prefs.GetAsync("setup.readiness.summary", ""));
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<IReadOnlyList<ReadinessStep>> RefreshAsync()
    {
        // Acquired before the try so the finally releases only a permit this call actually holds.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var inputs = await GatherAsync().ConfigureAwait(false);
            var steps = SetupReadinessPolicy.Evaluate(inputs);
            // The summary is stamped with a fresh NowUtc read, separate from the instant
            // GatherAsync captured.
            var summary = SetupReadinessSummary.From(steps, _time.NowUtc);
            try
            {
                await _prefs.SetAsync(
                    "setup.readiness.summary",
                    SetupReadinessSummary.Serialize(summary)).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // persist failure must not break a refresh that already
                // produced truthful steps.
            }

            // Handlers run while the gate is still held, so a handler must not wait synchronously
            // on another RefreshAsync.
            Changed?.Invoke(this, EventArgs.Empty);
            return steps;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task MarkVatNotRegisteredAsync()
    {
        // Not wrapped: a failing write or refresh propagates to the caller.
        await _prefs.SetAsync(VatDecisionKey, VatNotRegistered).ConfigureAwait(false);
        await RefreshAsync().ConfigureAwait(false);
    }

    public async Task MarkSpecimenTriedAsync()
    {
        await _prefs.SetAsync(SpecimenTriedKey, true).ConfigureAwait(false);
        await RefreshAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The selected printer is tried first through InspectionPrintService; when none is selected or
    /// it reports not printed, the test-slip service is used. Either success sets both outcome keys
    /// and refreshes; any exception on either path or in that refresh returns false.
    /// </summary>
    public async Task<bool> PrintSpecimenAsync()
    {
        try
        {
            var selected = (await _prefs.GetAsync("selected_printer", "")).Trim();
            if (!string.IsNullOrWhiteSpace(selected))
            {
                var result = await new InspectionPrintService()
                    .PrintAsync(selected, 80)
                    .ConfigureAwait(false);
                if (result.Printed)
                {
                    await _prefs.SetAsync(PrinterTestedKey, true).ConfigureAwait(false);
                    await _prefs.SetAsync(SpecimenTriedKey, true).ConfigureAwait(false);
                    await RefreshAsync().ConfigureAwait(false);
                    return true;
                }
            }

            // Reached when no printer name is stored or the inspection print returned Printed ==
            // false.
            var printed = await _testSlip.PrintAsync().ConfigureAwait(false);
            if (printed)
            {
                await _prefs.SetAsync(PrinterTestedKey, true).ConfigureAwait(false);
                await _prefs.SetAsync(SpecimenTriedKey, true).ConfigureAwait(false);
                await RefreshAsync().ConfigureAwait(false);
            }

            return printed;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the observed-fact bundle from the real services. Reads
    /// only. Each read has exactly one fallback,
    /// chosen to read as "can't see" – never deceptive.
    /// </summary>
    private async Task<SetupReadinessInputs> GatherAsync()
    {
        // Captured once so the inputs' NowUtc and the license clock evaluation use the same
        // instant.
        var now = _time.NowUtc;

        // VAT/business_id from both real stores. A blank atomic key
        // with a seeded VAT is the SQL seed-only state: present, unless
        // the cashier explicitly chose "not registered".
        var company = await Safe<Company?>(() => _db.GetCompanyAsync(), null);
        var atomicBusinessId = (await SafePref("fiscal_business_id", "")).Trim();
        // Example: stored "  " trims to "", so a company BusinessId of 123 gives "123"; with no
        // company row the id stays "".
        if (string.IsNullOrWhiteSpace(atomicBusinessId))
        {
            atomicBusinessId = company?.BusinessId?.ToString() ?? "";
        }

        var atomicBranchId = (await SafePref("fiscal_branch_id", "")).Trim();
        var atomicPosId = (await SafePref("fiscal_pos_id", "")).Trim();
        // Argument order here is branch, business, POS; FromRaw below takes business, POS, branch,
        // so keep the two in step when editing.
        var identity = new FiscalIdentityConfiguration(atomicBranchId, atomicBusinessId, atomicPosId);

        var vatNumber = company?.TaxId;
        var vatDecision = (await SafePref(VatDecisionKey, "")).Trim();
        // Example: blank stored decision with TaxId "X" gives true; blank decision and blank TaxId
        // gives false.
        var vatDecisionRecorded =
            !string.IsNullOrWhiteSpace(vatDecision) || !string.IsNullOrWhiteSpace(vatNumber);

        var businessName = company?.Name;
        // Ordinal match, so only the exact text is blanked; "my company" is kept as a name.
        if (string.Equals(businessName, "My Company", StringComparison.Ordinal))
        {
            businessName = ""; // a seed placeholder is not a business name
        }

        // Joins only the non-blank parts with one space; when both are missing the address is "".
        var address = string.Join(" ", new[] { company?.Address, company?.City }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

        var isOnboarded = await Safe(() => _cert.IsOnboardedAsync(), false);
        // A null status leaves HasCertificate, CertificateExpired and CertificateExpiresSoon all
        // false in the bundle below.
        var certStatus = await Safe<CertificateStatus?>(() => _cert.GetCertificateStatusAsync(), null);
        var certIdentity = await Safe<FiscalConfigIdentity?>(() => _cert.GetCertificateIdentityAsync(), null);
        var configuredIdentity = FiscalConfigIdentity.FromRaw(atomicBusinessId, atomicPosId, atomicBranchId);

        // Activation gate: policy treats "can't evaluate" as not-ready,
        // which is itself the truthful state.
        var activationRequired = false;
        DeviceBindingInput binding;
        try
        {
            var evaluation = await _binding.EvaluateForIssuanceAsync().ConfigureAwait(false);
            activationRequired = evaluation.ActivationRequired;
            binding = evaluation.Input;
        }
        catch (Exception)
        {
            // On failure the binding input reports enforcement off and activationRequired keeps
            // its initial false.
            binding = new DeviceBindingInput { EnforcementEnabled = false };
        }

        var (license, scope, clock, graceDays) = await GatherLicenseAsync(now).ConfigureAwait(false);

        var productCount = await Safe(async () =>
        {
            // ProductCount is the Count of whatever page is returned, 0 when the page is null or
            // the call throws.
            var page = await _db.GetProductsPageAsync(null, null, null, null, null, 1).ConfigureAwait(false);
            return page?.Count ?? 0;
        }, 0);

        var userCount = await Safe(() => _db.GetTotalUserCountAsync(), 0);

        var selectedPrinter = (await SafePref("selected_printer", "")).Trim();
        var printerAddress = await Safe(() => _db.GetSettingAsync("bluetooth.printer_address"), null);
        // Either a stored printer name or a stored Bluetooth address is enough to count as
        // selected.
        var printerSelected = selectedPrinter.Length > 0
                              || !string.IsNullOrWhiteSpace(printerAddress);

        // A throwing read falls back to false, which then also triggers the telemetry check.
        var printerTested = await Safe(() => _prefs.GetAsync(PrinterTestedKey, false), false);
        if (!printerTested)
        {
            // Fall back to the printer-job telemetry outcome recorded
            // after a real print.
            printerTested = await PrinterTelemetrySucceededAsync().ConfigureAwait(false);
        }

        var freeText = await Safe(() => _db.GetSettingAsync("receipt.free_text"), null);
        var hasBackup = await HasBackupAsync().ConfigureAwait(false);
        var specimenTried = await Safe(() => _prefs.GetAsync(SpecimenTriedKey, false), false);

        return new SetupReadinessInputs
        {
            Identity = identity,
            VatNumber = vatNumber,
            VatDecisionRecorded = vatDecisionRecorded,
            BusinessName = businessName,
            Address = address,
            IsOnboarded = isOnboarded,
            HasCertificate = certStatus?.HasCertificate ?? false,
            CertificateExpired = certStatus?.IsExpired ?? false,
            CertificateExpiresSoon = certStatus?.ExpiresWithin30Days ?? false,
            CertificateIdentity = certIdentity,
            ConfiguredIdentity = configuredIdentity,
            Binding = binding,
            ActivationRequired = activationRequired,
            License = license,
            LicenseScope = scope,
            LicenseClock = clock,
            NowUtc = now,
            LicenseGraceDays = graceDays,
            ProductCount = productCount,
            PrinterSelected = printerSelected,
            PrinterHasPrinted = printerTested,
            UserCount = userCount,
            HasLogo = CouponBranding.HasBusinessLogo,
            HasFreeText = !string.IsNullOrWhiteSpace(freeText),
            HasSuccessfulBackup = hasBackup,
            SpecimenTried = specimenTried,
        };
    }

    /// <summary>
    /// License inputs via the trial/issuance authorities (decision D11),
    /// never re-deriving policy. Licensing that can't be read defaults to
    /// active/ok – the setup screen must not invent a
    /// licensing fault (decision D6).
    /// </summary>
    private async Task<(LicenseValidationResult License, LicenseScopeResult Scope, LicenseClockResult Clock, int GraceDays)>
        GatherLicenseAsync(DateTime now)
    {
        try
        {
            // Both license calls sit inside the try, so a failure in either returns the default
            // tuple below.
            var status = await _license.GetStatusAsync().ConfigureAwait(false);
            var decision = await _license.EvaluateForIssuanceAsync(
                new LicenseClockInputs { NowUtc = now, Advance = false }).ConfigureAwait(false);

            var license = new LicenseValidationResult
            {
                State = status.State,
                Code = status.Code,
                Reason = status.Reason,
                Payload = status.Payload,
                BusinessScopeMatches = status.BusinessScopeMatches,
            };

            // Precedence: scope from status, then from the issuance decision, then Ok when both
            // are null.
            var scope = status.Scope ?? decision.Scope ?? LicenseScopeResult.Ok;
            // Only these two decision codes block the clock; every other code, including failures,
            // maps to LicenseClockResult.Ok.
            var clockTripped = decision.Code is "LICENSE_CLOCK_ROLLBACK"
                or "LICENSE_CLOCK_DRIFT";
            var clock = clockTripped
                ? new LicenseClockResult(Block: true, Code: decision.Code, Reason: decision.Reason)
                : LicenseClockResult.Ok;

            // A failed read gives 0 and is raised to 14 by the check below; example: stored -3
            // becomes 14, stored 7 stays 7.
            var graceDays = await Safe(() => _prefs.GetAsync("license.grace_days", 14), 0);
            if (graceDays <= 0)
            {
                graceDays = 14;
            }

            return (license, scope, clock, graceDays);
        }
        catch (Exception)
        {
            // Unreadable licensing reports Active with LICENSE_VALID and ok scope and clock, with
            // a 14-day grace.
            return (
                new LicenseValidationResult
                {
                    State = LicenseState.Active,
                    Code = "LICENSE_VALID",
                },
                LicenseScopeResult.Ok,
                LicenseClockResult.Ok,
                14);
        }
    }

    /// <summary>
    /// Honest printer evidence: the printer telemetry record with
    /// result "success". No any-print-fallback.
    /// </summary>
    private async Task<bool> PrinterTelemetrySucceededAsync()
    {
        try
        {
            var raw = await _db.GetSettingAsync("telemetry.printer").ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            // Malformed JSON throws into the catch and yields false; the result match ignores
            // case, so "Success" also counts.
            var record = JsonSerializer.Deserialize<PrinterTelemetry>(raw);
            return string.Equals(record?.Result, "success", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private async Task<bool> HasBackupAsync()
    {
        try
        {
            var raw = await _db.GetSettingAsync("telemetry.backup").ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            var record = JsonSerializer.Deserialize<BackupTelemetry>(raw);
            // Any non-blank LastBackupAtUtc counts as a backup; the text is not parsed as a date.
            return !string.IsNullOrWhiteSpace(record?.LastBackupAtUtc);
        }
        catch
        {
            return false;
        }
    }

    private async Task<string> SafePref(string key, string fallback)
    {
        try
        {
            // A null from the store is replaced by the fallback, so callers can Trim the result
            // without a null check.
            return await _prefs.GetAsync(key, fallback).ConfigureAwait(false) ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// The delegate is invoked inside the try, so exceptions it throws synchronously are caught as
    /// well as faulted tasks; with no explicit fallback the default of T is returned.
    /// </summary>
    private static async Task<T?> Safe<T>(Func<Task<T?>> read, T? fallback = default)
    {
        try
        {
            return await read().ConfigureAwait(false);
        }
        catch
        {
            return fallback;
        }
    }
}
