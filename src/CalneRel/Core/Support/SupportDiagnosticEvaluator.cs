/*
 * Turns one snapshot of device, build, license, certificate, binding, sync, ledger, connector,
 * printer, backup and environment state into a support report. Evaluate walks these sections in a
 * fixed order. Each section appends exactly one health check to a list and may add findings to a
 * second list, so every result carries the same seventeen checks in the same order. The local
 * AddFinding also raises two captured flags recording whether any finding needs an administrator
 * or support. Once all sections have run, the overall status, the issuance decision, the top
 * findings and the recommended actions are all derived from the findings list alone.
 */
using CalneRel.Core.Support;

namespace CalneRel.Core.Support;

/// <summary>
/// Converts a <see cref="SupportDiagnosticInputs"/> snapshot into a deterministic
/// <see cref="SupportDiagnosticResult"/> (≤12 top findings + an exhaustive check list).
/// Pure — no I/O, no clock, no platform access.
/// </summary>
public static class SupportDiagnosticEvaluator
{
    /// <summary>
    /// Finding codes that, at critical severity, mean coupon issuance is blocked.
    /// Other critical findings (ledger chain integrity, connector exposure) do not
    /// block issuance.
    /// </summary>
    private static readonly HashSet<string> IssuanceBlockingCodes = new(StringComparer.Ordinal)
    {
        "LICENSE_MISSING",
        "LICENSE_INVALID",
        "LICENSE_EXPIRED",
        "LICENSE_SCOPE_MISMATCH",
        "CERT_MISSING",
        "CERT_EXPIRED",
        "CERT_PRIVATE_KEY_MISSING",
        "DEVICE_BINDING_MISMATCH",
        "DEVICE_ACTIVATION_REQUIRED",
        "ENV_PROD_WITH_QA_BUILD",
    };

    /// <summary>
    /// Sections run strictly in sequence, and each one only appends to checks and findings. All
    /// decisions are made at the end, from the complete findings list, so section order affects
    /// report order but not the outcome. generatedAtUtc is copied into the summary as given and
    /// never parsed, so the method needs no clock. Only inputs itself is null-checked. Nested
    /// sections such as Business, Build or License are dereferenced directly.
    /// </summary>
    public static SupportDiagnosticResult Evaluate(
        SupportDiagnosticInputs inputs,
        string generatedAtUtc)
    {
        if (inputs == null) throw new ArgumentNullException(nameof(inputs));

        var checks = new List<SupportHealthCheck>();
        var findings = new List<SupportFinding>();
        // These flags start false and are only ever raised, by the local AddFinding OR-ing in its
        // admin and support arguments. They end up true if any emitted finding asked for them,
        // whatever that finding's severity. For example, PRINTER_LAST_PRINT_FAILED passes false
        // for both and changes neither flag.
        var requiresAdmin = false;
        var requiresSupport = false;

        var business = inputs.Business;
        // QaKeysEnabled is a string compared to "true" with ordinal equality, so "True", "unknown"
        // or null all count as not enabled. This affects both the provenance branch and the
        // production check near the end.
        var qaKeys = inputs.Build.QaKeysEnabled;
        // Computed once here and used only by the environment section at the end.
        var prod = IsProduction(business.Environment);

        // ---------- App version ----------
        var versionOk = !IsUnknown(inputs.Device.AppVersion)
            && !string.IsNullOrWhiteSpace(inputs.Device.AppVersion);
        // The version check is either "ok" or "unknown", never a warning. The unknown case also
        // adds an info finding, which changes neither the overall status nor issuance. That
        // finding's positional arguments are admin false and support true, so an unreadable
        // version alone sets requiresSupport.
        AddCheck(checks, "APP_VERSION", versionOk ? "ok" : "unknown",
            "App version",
            versionOk
                ? $"Contoso TELRADOR {inputs.Device.AppVersion} (build {inputs.Device.AppBuild}) on {inputs.Device.Platform}."
                : "The running app version could not be determined.");
        if (!versionOk)
        {
            AddFinding(findings, "info", "APP_VERSION_UNKNOWN",
                "App version unknown",
                "The running app version could not be determined from the device.",
                "Report this to Contoso Support.", false, true);
        }

        // ---------- Build provenance / QA keys ----------
        if (qaKeys == "true")
        {
            // The provenance branches are mutually exclusive and take precedence in order: QA
            // keys, then a debug channel, then an explicit "false" official flag, then the neutral
            // case. A build that is both QA-keyed and debug is reported only as QA_BUILD_IN_USE.
            // None of these warning codes block issuance.
            AddCheck(checks, "BUILD_PROVENANCE", "warning", "Build provenance",
                "This is a QA/dev build (QA signing keys are trusted), not an official production build.",
                new Dictionary<string, object?>
                {
                    ["qaKeysEnabled"] = qaKeys,
                    ["officialBuild"] = inputs.Build.OfficialBuild,
                });
            AddFinding(findings, "warning", "QA_BUILD_IN_USE",
                "QA/dev build in use",
                "The device is running a QA/development build (QA license keys are trusted). This is not an official Contoso Support production build.",
                "Install the official build from Contoso Support.",
                admin: false, support: true,
                evidence: new Dictionary<string, object?> { ["qaKeysEnabled"] = qaKeys });
        }
        else if (string.Equals(inputs.Build.BuildChannel, "debug", StringComparison.OrdinalIgnoreCase))
        {
            // The channel is compared ignoring case, so "Debug" and "DEBUG" both select this
            // branch.
            AddCheck(checks, "BUILD_PROVENANCE", "warning", "Build provenance",
                "This is a DEBUG build, not an official production build.",
                new Dictionary<string, object?>
                {
                    ["buildChannel"] = inputs.Build.BuildChannel,
                    ["officialBuild"] = inputs.Build.OfficialBuild,
                });
            AddFinding(findings, "warning", "DEBUG_BUILD_IN_USE",
                "Debug build in use",
                "The device is running a DEBUG build. Debug builds are slower and are not official production builds.",
                "Install the official production build from Contoso Support.",
                admin: false, support: true,
                evidence: new Dictionary<string, object?> { ["buildChannel"] = inputs.Build.BuildChannel });
        }
        else if (inputs.Build.OfficialBuild == "false")
        {
            // Only the exact string "false" reaches this branch. Unlike the sibling branches, this
            // check carries no evidence dictionary.
            AddCheck(checks, "BUILD_PROVENANCE", "warning", "Build provenance",
                "Build provenance indicates a non-official build.");
            AddFinding(findings, "warning", "OFFICIAL_BUILD_MISSING",
                "Non-official build",
                "Build provenance indicates this is not an official Contoso build.",
                "Install the official build from Contoso Support.",
                admin: false, support: true);
        }
        else
        {
            // Reached when QA keys are off, the channel is not debug, and OfficialBuild is
            // anything other than "false". Only an exact "true" yields "ok". Null or any other
            // value yields an "info" check and adds no finding.
            var official = inputs.Build.OfficialBuild == "true";
            AddCheck(checks, "BUILD_PROVENANCE", official ? "ok" : "info",
                "Build provenance",
                official
                    ? "Official build."
                    : "Build provenance is unknown at runtime (no signed manifest yet); this is expected before Contoso Accounting Web.",
                new Dictionary<string, object?>
                {
                    ["qaKeysEnabled"] = qaKeys,
                    ["officialBuild"] = inputs.Build.OfficialBuild,
                    ["buildChannel"] = inputs.Build.BuildChannel,
                });
        }

        // ---------- License ----------
        var licenseStatus = inputs.License.Status;
        // This reason text is appended through With to several license messages. A blank or null
        // reason leaves those messages unchanged.
        var scopeReason = inputs.License.WarningOrBlockReason;
        // Status strings are matched case-sensitively against the labels below. Null or any
        // unlisted value falls to default. Every path adds exactly one LICENSE_STATUS check.
        switch (licenseStatus)
        {
            case "Active":
                AddCheck(checks, "LICENSE_STATUS", "ok", "License", "License is active.");
                break;
            case "ExpiringSoon":
                AddCheck(checks, "LICENSE_STATUS", "warning", "License",
                    With("License is valid but expiring soon.", scopeReason));
                // A license that is expiring soon is only a warning, and LICENSE_EXPIRING is not
                // in IssuanceBlockingCodes, so issuance stays allowed. It asks for both an
                // administrator and support.
                AddFinding(findings, "warning", "LICENSE_EXPIRING",
                    "License expiring soon",
                    With("The Contoso TELRADOR license is approaching expiry.", scopeReason),
                    "Renew the Contoso TELRADOR license via Contoso Support.",
                    admin: true, support: true,
                    evidence: new Dictionary<string, object?>
                    {
                        ["daysRemaining"] = inputs.License.DaysRemaining,
                        ["expiresAtUtc"] = inputs.License.ExpiresAtUtc,
                    });
                break;
            case "NotYetValid":
                AddCheck(checks, "LICENSE_STATUS", "warning", "License", "License is not yet valid.");
                AddFinding(findings, "warning", "LICENSE_NOT_YET_VALID",
                    "License not yet valid",
                    "The Contoso TELRADOR license start date is in the future.",
                    "Verify the device clock and the license validity window.",
                    admin: true, support: true);
                break;
            case "Expired":
                // An expired license is split by ExpiredInGrace. Inside the grace period it is
                // reported as the warning LICENSE_EXPIRED_GRACE, which is outside the blocking
                // set, so issuance continues. Outside the grace period it becomes the critical
                // LICENSE_EXPIRED, which is in the set and therefore blocks.
                if (inputs.License.ExpiredInGrace)
                {
                    AddCheck(checks, "LICENSE_STATUS", "warning", "License",
                        With("License has expired but is within the grace period — coupon issuance is still permitted.", scopeReason));
                    AddFinding(findings, "warning", "LICENSE_EXPIRED_GRACE",
                        "License expired (in grace)",
                        "The Contoso TELRADOR license has expired but coupon issuance is temporarily still permitted during the grace period.",
                        "Renew the Contoso TELRADOR license via Contoso Support before the grace period ends.",
                        admin: true, support: true,
                        evidence: new Dictionary<string, object?>
                        {
                            ["graceDaysRemaining"] = inputs.License.GraceDaysRemaining,
                            ["graceEndsAtUtc"] = inputs.License.GraceEndsAtUtc,
                        });
                }
                else
                {
                    AddCheck(checks, "LICENSE_STATUS", "critical", "License", "License has expired.");
                    AddFinding(findings, "critical", "LICENSE_EXPIRED",
                        "License expired",
                        "The Contoso TELRADOR license has expired.",
                        "Renew the Contoso TELRADOR license via Contoso Support.",
                        admin: true, support: true);
                }
                break;
            case "Missing":
                AddCheck(checks, "LICENSE_STATUS", "critical", "License",
                    "No Contoso TELRADOR license is installed.");
                // LICENSE_MISSING is critical and in the blocking set, so this branch alone forces
                // SafeToIssueNewCoupons to "false".
                AddFinding(findings, "critical", "LICENSE_MISSING",
                    "License missing",
                    "No Contoso TELRADOR license is installed on this device.",
                    "Install a valid Contoso TELRADOR license from Contoso Support.",
                    admin: true, support: true);
                break;
            case "Invalid":
                AddCheck(checks, "LICENSE_STATUS", "critical", "License",
                    "The Contoso TELRADOR license is invalid.");
                // Only this critical finding, not its check, appends the scope reason to its
                // message.
                AddFinding(findings, "critical", "LICENSE_INVALID",
                    "License invalid",
                    With("The Contoso TELRADOR license is invalid (signature/key mismatch or corrupt).", scopeReason),
                    "Reinstall a valid Contoso TELRADOR license from Contoso Support.",
                    admin: true, support: true);
                break;
            default:
                AddCheck(checks, "LICENSE_STATUS", "unknown", "License", "The license status could not be evaluated.");
                // An unrecognised status gives an "unknown" check but a warning-severity finding.
                // That raises the overall status to at least "warning" but can never block
                // issuance. It sets requiresAdmin but not requiresSupport.
                AddFinding(findings, "warning", "LICENSE_UNKNOWN",
                    "License status unknown",
                    "The Contoso TELRADOR license status could not be evaluated on this device.",
                    "Open the license settings and verify; report to Contoso Support if it persists.",
                    admin: true, support: false);
                break;
        }

        // Scope mismatch (independent of status; a mismatched valid license is blocking).
        if (!string.IsNullOrWhiteSpace(inputs.License.ScopeMismatchReason))
        {
            // Builds an optional suffix for the action text. With Pos "03" the action reads
            // "Reissue the license for POS 03 (...)". With a blank Pos the suffix is empty.
            var pos = string.IsNullOrWhiteSpace(business.Pos) ? "" : " for POS " + business.Pos;
            // The guard above ensures the reason is not blank, which is why it is dereferenced
            // with "!". This block runs whatever the license status. So, for example, an Expired
            // license that is also out of scope yields two critical findings, and both codes block
            // issuance.
            AddCheck(checks, "LICENSE_SCOPE", "critical", "License scope", inputs.License.ScopeMismatchReason!);
            AddFinding(findings, "critical", "LICENSE_SCOPE_MISMATCH",
                "License scope mismatch",
                inputs.License.ScopeMismatchReason!,
                $"Reissue the license{pos} (Contoso Support) or correct the device configuration.",
                admin: true, support: true,
                evidence: new Dictionary<string, object?>
                {
                    ["licensedScope"] = inputs.License.LicensedScope,
                    ["deviceScope"] = inputs.License.CurrentDeviceScope,
                });
        }
        else
        {
            // With no mismatch reason, scope is "ok" unless licenseStatus equals the lowercase
            // string "unknown" exactly, in which case scope is reported as not evaluated.
            AddCheck(checks, "LICENSE_SCOPE", licenseStatus == "unknown" ? "unknown" : "ok",
                "License scope",
                licenseStatus == "unknown" ? "Scope could not be evaluated." : "License scope matches this device.");
        }

        // ---------- ATK certificate ----------
        var cert = inputs.Certificate;
        // Certificate states take precedence in order: missing, expired, expiring soon, then
        // valid. Each path gives exactly one CERT_STATUS check. An absent certificate is reported
        // only as missing, whatever its expiry flags say.
        if (!cert.CertificatePresent)
        {
            AddCheck(checks, "CERT_STATUS", "critical", "Certificate", "No ATK certificate is installed.");
            // CERT_MISSING and CERT_EXPIRED are in the blocking set. CERT_EXPIRING below is a
            // warning and does not block. All three set requiresAdmin but not requiresSupport.
            AddFinding(findings, "critical", "CERT_MISSING",
                "Certificate missing",
                "No ATK fiscal certificate is installed — the device cannot fiscalize coupons.",
                "Configure the ATK certificate via fiscal onboarding.",
                admin: true, support: false);
        }
        else if (cert.IsExpired)
        {
            AddCheck(checks, "CERT_STATUS", "critical", "Certificate", "The ATK certificate has expired.");
            AddFinding(findings, "critical", "CERT_EXPIRED",
                "Certificate expired",
                "The ATK fiscal certificate has expired.",
                "Renew/replace the ATK certificate.",
                admin: true, support: false,
                evidence: new Dictionary<string, object?>
                {
                    ["expiresAtUtc"] = cert.ExpiresAtUtc,
                    ["daysRemaining"] = cert.DaysRemaining,
                });
        }
        else if (cert.ExpiringSoon)
        {
            AddCheck(checks, "CERT_STATUS", "warning", "Certificate", "The ATK certificate is expiring soon.");
            AddFinding(findings, "warning", "CERT_EXPIRING",
                "Certificate expiring soon",
                "The ATK fiscal certificate will expire soon.",
                "Renew the ATK certificate before it expires.",
                admin: true, support: false,
                evidence: new Dictionary<string, object?> { ["daysRemaining"] = cert.DaysRemaining });
        }
        else
        {
            AddCheck(checks, "CERT_STATUS", "ok", "Certificate", "The ATK certificate is installed and valid.");
        }

        // PrivateKeyPresent is a string. The key is treated as missing only when a certificate is
        // present and the value is exactly "false". Without a certificate, this check is never
        // critical, because CERT_MISSING above already blocks issuance.
        if (cert.CertificatePresent && cert.PrivateKeyPresent == "false")
        {
            AddCheck(checks, "CERT_PRIVATE_KEY", "critical", "Fiscal private key",
                "The fiscal private key is missing.");
            AddFinding(findings, "critical", "CERT_PRIVATE_KEY_MISSING",
                "Fiscal private key missing",
                "The certificate is present but the fiscal private key is missing — coupons cannot be signed.",
                "Re-onboard or re-import the fiscal credentials.",
                admin: true, support: false);
        }
        else
        {
            // "unknown" maps to "info" and every other value maps to "ok". The message then picks
            // its text in turn: "true", then "unknown", then the no-certificate wording for
            // anything else.
            var keyStatus = cert.PrivateKeyPresent == "unknown"
                ? "info"
                : (cert.PrivateKeyPresent == "true" ? "ok" : "ok");
            AddCheck(checks, "CERT_PRIVATE_KEY", keyStatus, "Fiscal private key",
                cert.PrivateKeyPresent == "true"
                    ? "The fiscal private key is present."
                    : cert.PrivateKeyPresent == "unknown"
                        ? "Private-key presence could not be determined."
                        : "No fiscal private key (no certificate).");
        }

        // ---------- Device binding ----------
        var binding = inputs.DeviceBinding;
        // Binding states are matched case-sensitively. "mismatch" and "pendingActivation" are
        // critical, and both of their codes block issuance. "bound" is ok. "missing" and any other
        // value, including null, give an info check with no finding.
        switch (binding.BindingStatus)
        {
            case "mismatch":
                AddCheck(checks, "DEVICE_BINDING", "critical", "Device binding",
                    "This POS is bound to a different device.");
                // A mismatch asks for both an administrator and support, while pending activation
                // below sets only requiresAdmin. Each attaches its own single flag as evidence.
                AddFinding(findings, "critical", "DEVICE_BINDING_MISMATCH",
                    "Device binding mismatch",
                    "This fiscal POS is bound to a DIFFERENT device. Issuing from two devices with the same identity is a violation.",
                    "Do not issue from this device. Complete fresh ATK onboarding for this device.",
                    admin: true, support: true,
                    evidence: new Dictionary<string, object?>
                    {
                        ["requiresFreshAtkOnboarding"] = binding.RequiresFreshAtkOnboarding,
                    });
                break;
            case "pendingActivation":
                AddCheck(checks, "DEVICE_BINDING", "critical", "Device binding",
                    "A restored profile requires device activation.");
                AddFinding(findings, "critical", "DEVICE_ACTIVATION_REQUIRED",
                    "ATK registration required",
                    "History was restored on this device; fiscal issuance remains blocked.",
                    "Complete fresh ATK onboarding for this device.",
                    admin: true, support: false,
                    evidence: new Dictionary<string, object?>
                    {
                        ["restoredFromBackup"] = binding.RestoredFromBackup,
                    });
                break;
            case "bound":
                AddCheck(checks, "DEVICE_BINDING", "ok", "Device binding", "This device is the bound POS.");
                break;
            case "missing":
                AddCheck(checks, "DEVICE_BINDING", "info", "Device binding",
                    "No device binding yet (will bind on first issuance where applicable).");
                break;
            default:
                AddCheck(checks, "DEVICE_BINDING", "info", "Device binding",
                    "Device binding is not applicable or could not be determined.");
                break;
        }

        // ---------- Sync ----------
        AddSyncFinding(checks, findings, inputs.Sync.NotSent, "SYNC_NOTSENT", "NotSent coupons",
            n => $"{n} issued coupon(s) not yet transmitted to ATK (offline queue).",
            "Restore connectivity; NotSent coupons are auto-retried. Never manually duplicate a coupon.",
            admin: true, support: false);
        // Each sync counter is a nullable int handled by AddSyncFinding. Null gives an "unknown"
        // check with no finding. A positive count gives a warning check plus a finding under the
        // same code. Zero or negative gives "ok". For example, NotSent = 3 produces "3 issued
        // coupon(s) not yet transmitted to ATK (offline queue).". None of the three codes block
        // issuance.
        AddSyncFinding(checks, findings, inputs.Sync.SentUnconfirmed, "SYNC_UNCONFIRMED", "SentUnconfirmed coupons",
            n => $"{n} coupon(s) were sent but not confirmed by ATK.",
            "Verify SentUnconfirmed coupons on the ATK citizen portal before any re-post (ATK does not de-duplicate).",
            admin: true, support: false);
        AddSyncFinding(checks, findings, inputs.Sync.Rejected, "SYNC_REJECTED", "Rejected coupons",
            n => $"{n} coupon(s) were rejected by ATK.",
            "Review the rejected coupons and fix the cause before re-issuing.",
            admin: true, support: false);

        // ---------- Ledger ----------
        switch (inputs.Ledger.ChainIntact)
        {
            // ChainIntact is a nullable bool. false is critical, true is ok, and null falls to
            // default. The breaking sequence number is named only when it has a value above zero,
            // so ChainBrokenAtSeq 57 gives "... BROKEN at seq #57." while null or 0 gives the
            // boundary wording.
            case false:
                AddCheck(checks, "LEDGER_CHAIN", "critical", "Ledger integrity",
                    "The fiscal transmission ledger hash-chain is BROKEN " +
                    (inputs.Ledger.ChainBrokenAtSeq is { } brokenSeq && brokenSeq > 0
                        ? $"at seq #{brokenSeq}"
                        : "at the external head or archive boundary (no surviving row can be named)") +
                    ".",
                    evidence: null);
                // LEDGER_CHAIN_BROKEN is critical but outside IssuanceBlockingCodes. It therefore
                // makes the overall status "critical" without setting SafeToIssueNewCoupons to
                // "false". The evidence records the raw sequence even when it is null or 0.
                AddFinding(findings, "critical", "LEDGER_CHAIN_BROKEN",
                    "Ledger chain broken",
                    "The tamper-evident fiscal transmission ledger hash-chain is broken — integrity is compromised.",
                    "Escalate to Contoso Support immediately; preserve the device state.",
                    admin: true, support: true,
                    evidence: new Dictionary<string, object?>
                    {
                        ["chainBrokenAtSeq"] = inputs.Ledger.ChainBrokenAtSeq,
                        ["totalRows"] = inputs.Ledger.TotalRows,
                    });
                break;
            case true:
                AddCheck(checks, "LEDGER_CHAIN", "ok", "Ledger integrity",
                    $"Ledger chain intact ({inputs.Ledger.TotalRows} rows).");
                break;
            default:
                // Reached only when ChainIntact is null. The check says "unknown", but the finding
                // is a warning, so the overall status rises to at least "warning".
                AddCheck(checks, "LEDGER_CHAIN", "unknown", "Ledger integrity",
                    "Ledger chain integrity could not be verified.");
                AddFinding(findings, "warning", "LEDGER_CHAIN_UNVERIFIED",
                    "Ledger integrity unverified",
                    "The fiscal ledger chain integrity could not be verified.",
                    "Re-run the integrity check; escalate to Contoso Support if it persists.",
                    admin: true, support: false);
                break;
        }

        // ---------- Connector ----------
        var conn = inputs.Connector;
        // A missing folder matters only when a root is configured. An unconfigured root is
        // reported as "info", meaning file-drop is not in use, and adds no finding.
        if (conn.FileDropRootConfigured && !conn.FileDropRootExists)
        {
            AddCheck(checks, "CONNECTOR_ROOT", "warning", "Connector folder",
                "The connector file-drop root is configured but not accessible.");
            AddFinding(findings, "warning", "CONNECTOR_ROOT_MISSING",
                "Connector folder unavailable",
                "The connector file-drop root is configured but the folder is missing or inaccessible.",
                "Fix the connector folder permissions or the configured path.",
                admin: true, support: false);
        }
        else
        {
            AddCheck(checks, "CONNECTOR_ROOT", conn.FileDropRootConfigured ? "ok" : "info",
                "Connector folder",
                conn.FileDropRootConfigured
                    ? "The connector file-drop folder is configured and accessible."
                    : "No connector file-drop folder is configured (file-drop not in use).");
        }

        // Null counts are treated as zero, so unknown backlog counts report "ok". With Failed 2
        // and Quarantine null, the message reads "2 failed and 0 quarantined item(s)".
        var failedN = conn.Failed ?? 0;
        var quarantineN = conn.Quarantine ?? 0;
        if (failedN > 0 || quarantineN > 0)
        {
            AddCheck(checks, "CONNECTOR_FAILED_QUARANTINE", "warning", "Connector backlog",
                $"Connector has {failedN} failed and {quarantineN} quarantined item(s).");
            AddFinding(findings, "warning", "CONNECTOR_FAILED_QUARANTINE",
                "Connector failed/quarantined items",
                $"The connector has {failedN} failed and {quarantineN} quarantined item(s) awaiting attention.",
                "Review the failed/quarantined connector files and resolve the cause.",
                admin: true, support: false,
                evidence: new Dictionary<string, object?> { ["failed"] = failedN, ["quarantine"] = quarantineN });
        }
        else
        {
            AddCheck(checks, "CONNECTOR_FAILED_QUARANTINE", "ok", "Connector backlog",
                "No failed or quarantined connector items.");
        }

        // LAN exposure is checked in order: exposed without a token is critical, exposed with a
        // token is a TLS warning, otherwise the server is loopback-only and ok. TokenConfigured is
        // consulted only when LanExposed is true. CONNECTOR_LAN_NO_TOKEN is critical but does not
        // block issuance.
        if (conn.LanExposed && !conn.TokenConfigured)
        {
            AddCheck(checks, "CONNECTOR_HTTP_LAN", "critical", "Connector HTTP",
                "The connector HTTP server is exposed on the LAN without an API token.");
            AddFinding(findings, "critical", "CONNECTOR_LAN_NO_TOKEN",
                "Connector LAN without token",
                "The connector HTTP server is exposed on the LAN with NO API token — any host on the network can post coupons.",
                "Set a connector API token or disable LAN exposure immediately.",
                admin: true, support: false);
        }
        else if (conn.LanExposed)
        {
            AddCheck(checks, "CONNECTOR_HTTP_LAN", "warning", "Connector HTTP",
                "The connector HTTP server is exposed on the LAN without TLS.");
            AddFinding(findings, "warning", "CONNECTOR_LAN_NO_TLS",
                "Connector LAN without TLS",
                "The connector HTTP server is exposed on the LAN; there is no TLS on that channel.",
                "Restrict to loopback or use a VPN; the LAN channel has no TLS.",
                admin: true, support: false);
        }
        else
        {
            AddCheck(checks, "CONNECTOR_HTTP_LAN", "ok", "Connector HTTP",
                "The connector HTTP server is loopback-only (this device).");
        }

        // ---------- Printer ----------
        // Absence of telemetry is reported as "unknown", never as an app fault.
        var printer = inputs.Printer;
        // A blank selection is normalised to null. This lets the messages below drop the " on
        // <printer>" suffix and makes the evidence record null rather than whitespace.
        var printerConfigured = string.IsNullOrWhiteSpace(printer.SelectedPrinter)
            ? null
            : printer.SelectedPrinter;
        string? printerLastError = printer.LastPrintError;

        // LastResult is compared ignoring case. Only "failure" and "success" are recognised. Null
        // or any other value is treated as no attempt yet and reported as "unknown".
        if (string.Equals(printer.LastResult, "failure", StringComparison.OrdinalIgnoreCase))
        {
            // The error is passed through SupportTelemetry.Bounded with a limit of 200 once. The
            // same value is then reused in both the check evidence and the finding evidence.
            var boundedError = SupportTelemetry.Bounded(printerLastError, 200);
            AddCheck(checks, "PRINTER", "warning", "Printer",
                "The last print attempt failed" +
                (printerConfigured is null ? "" : " on " + printerConfigured) + ".",
                new Dictionary<string, object?>
                {
                    ["category"] = printer.LastErrorCategory,
                    ["lastPrintError"] = boundedError,
                    ["pdfFallbackUsed"] = printer.PdfFallbackUsed,
                    ["shareSaveUsed"] = printer.ShareSaveUsed,
                    ["lastAttemptAtUtc"] = printer.LastAttemptAtUtc,
                    ["platform"] = printer.Platform,
                });
            // Either fallback flag equal to the exact string "true" selects the message saying the
            // coupon was preserved as a PDF.
            var pdfFallback = printer.PdfFallbackUsed == "true" || printer.ShareSaveUsed == "true";
            // Both flags are false, so a print failure raises the overall status to "warning"
            // without setting requiresAdmin or requiresSupport.
            AddFinding(findings, "warning", "PRINTER_LAST_PRINT_FAILED",
                "Last print failed",
                pdfFallback
                    ? "The last coupon could not be printed; a PDF fallback was generated so the coupon is not lost. The fiscalization itself is unaffected."
                    : "The last coupon could not be printed. The fiscalization itself is unaffected, but verify the printer/PDF fallback.",
                "Check the printer (power/paper/connection); the coupon PDF fallback preserves the receipt.",
                admin: false, support: false,
                evidence: new Dictionary<string, object?>
                {
                    ["category"] = printer.LastErrorCategory,
                    ["lastPrintError"] = boundedError,
                    ["pdfFallbackUsed"] = printer.PdfFallbackUsed,
                });
        }
        else if (string.Equals(printer.LastResult, "success", StringComparison.OrdinalIgnoreCase))
        {
            AddCheck(checks, "PRINTER", "ok", "Printer",
                "The last print attempt succeeded" +
                (printerConfigured is null ? "" : " on " + printerConfigured) + ".",
                new Dictionary<string, object?>
                {
                    ["pdfFallbackUsed"] = printer.PdfFallbackUsed,
                    ["lastAttemptAtUtc"] = printer.LastAttemptAtUtc,
                    ["platform"] = printer.Platform,
                });
        }
        else
        {
            AddCheck(checks, "PRINTER", "unknown", "Printer",
                printerConfigured is null
                    ? "No print has been attempted yet, so no printer telemetry is available."
                    : "Configured printer: " + printerConfigured +
                      ". No print has been attempted yet, so no result is recorded.",
                new Dictionary<string, object?>
                {
                    ["selectedPrinter"] = printerConfigured,
                    ["platform"] = printer.Platform,
                });
            // Info findings never change the overall status and are excluded from recommended
            // actions. They can still appear in the top findings, after every critical and warning
            // finding.
            AddFinding(findings, "info", "PRINTER_TELEMETRY_MISSING",
                "No printer telemetry yet",
                "No print has been attempted on this device yet, so printer health (last result, PDF fallback) cannot be evaluated from the bundle.",
                "This is expected before the first print; check the printer manually if needed.",
                admin: false, support: false);
        }

        // ---------- Backup/restore ----------
        var backup = inputs.Backup;
        // The status starts at "info". Any of the four backup problems below raises it to
        // "warning". It becomes "ok" only when a successful backup is recorded and nothing raised
        // a warning. The check itself is added once, after all the backup findings.
        var backupRestoreStatus = "info";
        string backupRestoreMessage;
        // RestoreState is compared ignoring case, and Failed and RolledBack are exclusive. A
        // failed restore also asks for support, while a rolled-back restore sets only
        // requiresAdmin.
        if (string.Equals(backup.RestoreState, "Failed", StringComparison.OrdinalIgnoreCase))
        {
            backupRestoreStatus = "warning";
            AddFinding(findings, "warning", "BACKUP_RESTORE_FAILED",
                "Last restore failed",
                "The last restore attempt failed; the device may still be running on the pre-restore data.",
                "Review the restore result and retry, or escalate to Contoso Support.",
                admin: true, support: true,
                evidence: new Dictionary<string, object?>
                {
                    ["restoreState"] = backup.RestoreState,
                    ["lastRestoreAtUtc"] = backup.LastRestoreAtUtc,
                });
        }
        else if (string.Equals(backup.RestoreState, "RolledBack", StringComparison.OrdinalIgnoreCase))
        {
            backupRestoreStatus = "warning";
            AddFinding(findings, "warning", "BACKUP_RESTORE_ROLLED_BACK",
                "Last restore rolled back",
                "The last restore was safely rolled back to the previous state, but the restore did not complete.",
                "Retry the restore; escalate to Contoso Support if it recurs.",
                admin: true, support: false,
                evidence: new Dictionary<string, object?>
                {
                    ["restoreState"] = backup.RestoreState,
                    ["lastRestoreAtUtc"] = backup.LastRestoreAtUtc,
                });
        }

        // RestorePending must be exactly "true". It is evaluated independently of RestoreState, so
        // a failed restore and a pending one can both be reported.
        if (backup.RestorePending == "true")
        {
            backupRestoreStatus = "warning";
            AddFinding(findings, "warning", "BACKUP_RESTORE_PENDING",
                "Restore pending confirmation",
                "A restore or device import is pending confirmation on this device.",
                "Complete the device rebind/transfer as an administrator.",
                admin: true, support: false);
        }

        var backupFailedAt = backup.LastBackupFailedAtUtc;
        var backupOk = backup.LastBackupAtUtc;
        // A backup failure counts when its stamp is present and either no success is recorded or
        // the failure stamp sorts ordinally after the success stamp. A failure older than the last
        // success is ignored. This ordinal comparison orders chronologically only if both stamps
        // use the same fixed-width, sortable format.
        if (!string.IsNullOrWhiteSpace(backupFailedAt) &&
            (string.IsNullOrWhiteSpace(backupOk) ||
             string.Compare(backupFailedAt, backupOk, StringComparison.Ordinal) > 0))
        {
            backupRestoreStatus = "warning";
            // The backup error is bounded to 160 and reused in both the message and the evidence.
            // With appends it only when it is non-blank.
            var error = SupportTelemetry.Bounded(backup.LastBackupError, 160);
            AddFinding(findings, "warning", "BACKUP_FAILED",
                "Last backup failed",
                With("The last backup attempt failed.", error),
                "Retry the backup; check available storage space and folder permissions.",
                admin: true, support: false,
                evidence: new Dictionary<string, object?>
                {
                    ["lastBackupFailedAtUtc"] = backupFailedAt,
                    ["reason"] = error,
                });
        }

        if (string.IsNullOrWhiteSpace(backup.LastBackupAtUtc))
        {
            if (backupRestoreStatus != "warning")
                backupRestoreStatus = "info";
            // A missing successful backup always adds this info finding, even alongside a
            // BACKUP_FAILED warning. In that case the check status stays "warning".
            AddFinding(findings, "info", "BACKUP_NONE",
                "No backup recorded",
                "This device has no recorded backup. Backups are taken by hand; nothing creates them on a schedule.",
                "Create an encrypted backup in Settings, and keep its passphrase somewhere safe.",
                admin: true, support: false);
        }
        else if (backupRestoreStatus != "warning")
        {
            backupRestoreStatus = "ok";
        }

        // "warning" points to the findings, and "ok" quotes the last backup stamp. The only other
        // possible value, "info", occurs only when no successful backup is recorded.
        backupRestoreMessage = backupRestoreStatus switch
        {
            "warning" => "Backup/restore needs attention (see findings).",
            "ok" => "Last verified backup " + backup.LastBackupAtUtc + ".",
            _ => "No backup has been recorded on this device.",
        };
        AddCheck(checks, "BACKUP", backupRestoreStatus, "Backup/restore", backupRestoreMessage,
            new Dictionary<string, object?>
            {
                ["lastBackupAtUtc"] = backup.LastBackupAtUtc,
                ["lastBackupFailedAtUtc"] = backup.LastBackupFailedAtUtc,
                ["restoreState"] = backup.RestoreState,
            });

        // ---------- Environment ----------
        if (prod && qaKeys == "true")
        {
            // The critical case requires an environment starting with "Prod" (ignoring case)
            // together with QA keys exactly "true". ENV_PROD_WITH_QA_BUILD blocks issuance, and it
            // comes in addition to the QA_BUILD_IN_USE warning raised earlier. Any other
            // environment, including a blank one, is labelled TEST.
            AddCheck(checks, "ENVIRONMENT", "critical", "Environment",
                "A QA/dev build is configured for the PRODUCTION environment.");
            AddFinding(findings, "critical", "ENV_PROD_WITH_QA_BUILD",
                "QA build in PRODUCTION",
                "The device is configured for the PRODUCTION environment while running a QA/dev build.",
                "Use the official production build; QA/dev builds must never run in Production.",
                admin: true, support: true);
        }
        else
        {
            AddCheck(checks, "ENVIRONMENT", "info", "Environment",
                "Environment: " + (prod ? "PRODUCTION" : "TEST") + ".",
                new Dictionary<string, object?> { ["environment"] = business.Environment });
        }

        // ---------- Overall + decisions ----------
        var overall = findings.Any(f => f.Severity == "critical")
            ? "critical"
            : findings.Any(f => f.Severity == "warning") ? "warning" : "healthy";

        // The overall status is "critical" if any finding is critical, otherwise "warning" if any
        // is a warning, otherwise "healthy". Info findings never raise it. Issuance is blocked
        // only by a critical finding whose code is in IssuanceBlockingCodes. For example, a broken
        // ledger chain alone gives overall "critical" but safeToIssue "true".
        var issuanceBlocked = findings.Any(f => f.Severity == "critical" && IssuanceBlockingCodes.Contains(f.Code));
        // Without a blocking finding, the result is "unknown" only when licenseStatus equals
        // exactly "unknown", and "true" otherwise.
        var safeToIssue = issuanceBlocked
            ? "false"
            : (licenseStatus == "unknown" ? "unknown" : "true");

        // Findings are sorted before the cut of twelve, so critical findings always survive. LINQ
        // OrderBy is stable, so within each severity the findings keep their evaluation order. For
        // example, 3 critical, 10 warning and 2 info findings yield the 3 critical findings plus
        // the first 9 warnings.
        var topFindings = findings
            .OrderBy(f => SeverityRank(f.Severity))
            .Take(12)
            .ToList();

        // Recommended actions draw only on critical and warning findings, in the same severity
        // order. Blank actions are dropped, and identical action strings collapse to their first
        // occurrence, so a shared action text appears only once.
        var recommendedActions = findings
            .Where(f => f.Severity is "critical" or "warning")
            .OrderBy(f => SeverityRank(f.Severity))
            .Select(f => f.RecommendedAction)
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Distinct()
            .ToList();

        // Business and Device are passed through from the inputs. RequiresPlanetSupport receives
        // the requiresSupport flag accumulated by AddFinding.
        var summary = new SupportDiagnosticSummary
        {
            OverallStatus = overall,
            GeneratedAtUtc = generatedAtUtc,
            Business = inputs.Business,
            Device = inputs.Device,
            TopFindings = topFindings,
            SafeToIssueNewCoupons = safeToIssue,
            RequiresAdmin = requiresAdmin,
            RequiresPlanetSupport = requiresSupport,
            RecommendedNextActions = recommendedActions,
        };

        // The full findings list is not returned. Findings beyond the top twelve reach the caller
        // only through their recommended actions, while the checks list holds all seventeen
        // checks.
        return new SupportDiagnosticResult
        {
            Summary = summary,
            Checks = checks,
        };

        // A non-static local function, so it can OR into the captured requiresAdmin and
        // requiresSupport. Its findings parameter shadows the outer list of the same name. Because
        // the flags are OR-ed, once set they stay true.
        void AddFinding(
            List<SupportFinding> findings,
            string severity,
            string code,
            string title,
            string message,
            string action,
            bool admin,
            bool support,
            Dictionary<string, object?>? evidence = null)
        {
            findings.Add(new SupportFinding
            {
                Severity = severity,
                Code = code,
                Title = title,
                Message = message,
                RecommendedAction = action,
                Evidence = evidence,
            });
            requiresAdmin |= admin;
            requiresSupport |= support;
        }

        // message is a function of the count, so the text is built only for positive counts. It is
        // called twice, once for the check and once for the finding, and the same code labels
        // both.
        void AddSyncFinding(
            List<SupportHealthCheck> checks,
            List<SupportFinding> findings,
            int? count,
            string code,
            string title,
            Func<int, string> message,
            string action,
            bool admin,
            bool support)
        {
            if (count is null)
            {
                // A null count gives, for example, "Rejected coupons count is unknown." No finding
                // is added, so unknown sync counts never affect the overall status.
                AddCheck(checks, code, "unknown", title, title + " count is unknown.");
                return;
            }
            if (count.Value > 0)
            {
                AddCheck(checks, code, "warning", title, message(count.Value),
                    Ev(("count", count.Value)));
                AddFinding(findings, "warning", code, title, message(count.Value), action, admin, support,
                    Ev(("count", count.Value)));
            }
            else
            {
                // The ok message lowercases the title. "Rejected coupons" becomes "No rejected
                // coupons." and "NotSent coupons" becomes "No notsent coupons.".
                AddCheck(checks, code, "ok", title, "No " + title.ToLowerInvariant() + ".");
            }
        }
    }

    /// <summary>
    /// The comparison ignores case, and null gives false. That is why the version check also tests
    /// for blank separately.
    /// </summary>
    private static bool IsUnknown(string? s) =>
        string.Equals(s, "unknown", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches any value starting with "Prod" ignoring case, such as "Production" or "prod-eu".
    /// Null or whitespace is not production.
    /// </summary>
    private static bool IsProduction(string? env) =>
        !string.IsNullOrWhiteSpace(env) &&
        env.StartsWith("Prod", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Joins the two parts with one space. With("License is valid but expiring soon.", "Ends in 5
    /// days.") gives "License is valid but expiring soon. Ends in 5 days."
    /// </summary>
    private static string With(string baseMsg, string? extra) =>
        string.IsNullOrWhiteSpace(extra) ? baseMsg : baseMsg + " " + extra;

    /// <summary>
    /// The dictionary is presized to the pair count. Pairs are written through the indexer, so a
    /// repeated key keeps its last value rather than throwing.
    /// </summary>
    private static Dictionary<string, object?> Ev(params (string, object?)[] kv)
    {
        var d = new Dictionary<string, object?>(kv.Length);
        foreach (var (k, v) in kv) d[k] = v;
        return d;
    }

    /// <summary>
    /// Checks appear in the report in the order this is called. No status validation is done, so
    /// any string passed is stored as given.
    /// </summary>
    private static void AddCheck(
        List<SupportHealthCheck> checks,
        string code,
        string status,
        string title,
        string message,
        Dictionary<string, object?>? evidence = null) =>
        checks.Add(new SupportHealthCheck
        {
            Code = code,
            Status = status,
            Title = title,
            Message = message,
            Evidence = evidence,
        });

    /// <summary>
    /// Sort key for both top findings and recommended actions: critical is 0, warning is 1, and
    /// anything else, including "info", is 2. It is internal, so other code in the assembly can
    /// rank severities the same way.
    /// </summary>
    internal static int SeverityRank(string sev) => sev switch
    {
        "critical" => 0,
        "warning" => 1,
        _ => 2,
    };
}
