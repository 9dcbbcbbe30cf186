namespace CalneRel.Core;

/// <summary>
/// Pure decision point — single place where binding
/// enforcement is decided, so the on/off switch, the test-vs-Production modes and the tamper path cannot
/// coexist as parallel paths.
///
/// No persistence, no UI: the caller resolves the environment and the binding record and
/// hands the decision in here. With enforcement on, in Production mode and with no binding yet, the
/// decision is BindOnFirstUse.
/// </summary>
public static class DeviceBindingGuard
{
    /// <summary>
    /// Checks run in a fixed order and the first match decides, so the enforcement switch outranks
    /// the environment, and in Production a missing binding is reported before any integrity or
    /// corroboration failure.
    /// </summary>
    public static DeviceBindingResult Decide(DeviceBindingInput input)
    {
        if (input is null) throw new ArgumentNullException(nameof(input));

        if (!input.EnforcementEnabled)
        {
            // Used as the explicit review/stress opt-out.
            return Allow("DEVBIND_DISABLED", "Binding enforcement disabled (stress/dev profile).");
        }

        if (!input.IsProduction)
        {
            // Test environment: binding is informational. A committing file is
            // still routed to TEST independently of this decision.
            if (input.HasStoredBinding && input.IntegrityValid && input.SerialAvailable && !input.SerialMatches)
                return new DeviceBindingResult(DeviceBindingDecision.WarnAllow, "DEVBIND_TEST_MISMATCH",
                    "Test: this fiscal profile is bound to a different device (would block in Production).");

            return Allow("DEVBIND_TEST_OK", "Test environment — device binding is not enforced.");
        }

        // Production mode. A binding carries three independent checks: the integrity tag,
        // the local corroboration (this device's token) and the device serial. A missing or mismatched
        // integrity tag or corroboration blocks; the serial is compared only when it can be read.

        if (!input.HasStoredBinding)
            return new DeviceBindingResult(DeviceBindingDecision.BindOnFirstUse, "DEVBIND_TOFU",
                "No binding for this Production profile yet — establish it (trust-on-first-use).");

        // Integrity is checked before corroboration and serial, so a forged record is reported as
        // tampering rather than as a device mismatch.
        if (!input.IntegrityValid)
            return Block("DEVBIND_TAMPER", "Production binding record failed integrity verification.");

        if (!input.LocalCorroborationPresent)
            return Block("DEVBIND_NO_LOCAL", "Production binding has no local device corroboration on this machine (possible copied database).");

        if (!input.LocalCorroborationMatches)
            return Block("DEVBIND_LOCAL_MISMATCH", "Production binding local corroboration does not match this device.");

        // An unreadable serial does not block; only a readable serial that differs does.
        if (input.SerialAvailable && !input.SerialMatches)
            return Block("DEVBIND_SERIAL_MISMATCH", "This Production fiscal profile is bound to a different device (serial mismatch).");

        // The code alone tells a support reader whether the serial took part in the match.
        return Allow(input.SerialAvailable ? "DEVBIND_OK" : "DEVBIND_OK_NOSERIAL", "Production binding matches this device.");
    }

    private static DeviceBindingResult Allow(string code, string reason)
        => new(DeviceBindingDecision.Allow, code, reason);

    private static DeviceBindingResult Block(string code, string reason)
        => new(DeviceBindingDecision.Block, code, reason);
}
