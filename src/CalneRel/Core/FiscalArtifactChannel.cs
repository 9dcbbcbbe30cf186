namespace CalneRel.Core;

/// <summary>
/// Which ATK environment this artifact is fiscalising against. Test and Production are separate
/// builds; a single artifact never switches between them.
/// </summary>
public static class FiscalArtifactChannel
{
    public const string Test = FiscalEnvironment.Test;
    public const string Production = FiscalEnvironment.Prod;

    /// <summary>
    /// Defaults to Test until Register runs.
    /// </summary>
    private static string _channel = Test;
    // Kept separate from _channel so a customer build can refuse to run undeclared.
    private static bool _registered;

    /// <summary>The declared channel, or <see cref="Test"/> until one is registered.</summary>
    public static string Current => _channel;

    public static bool IsProduction => FiscalEnvironment.IsProduction(_channel);

    /// <summary>Whether the environment is shown; true for every non-production artifact.</summary>
    public static bool RevealsEnvironment => !IsProduction;

    /// <summary>Whether the artifact declared a channel. False means the safe default is in use.</summary>
    public static bool IsDeclared => _registered;

    /// <summary>
    /// Register the channel declared at build time. Blank values fall back to Test; unknown values
    /// are rejected outright.
    /// </summary>
    public static void Register(string? declared)
    {
        // Blank input resets to undeclared Test rather than throwing, unlike unknown values.
        if (string.IsNullOrWhiteSpace(declared))
        {
            _channel = Test;
            _registered = false;
            return;
        }

        var value = declared.Trim();
        var isTest = string.Equals(value, Test, StringComparison.OrdinalIgnoreCase);
        var isProd = string.Equals(value, Production, StringComparison.OrdinalIgnoreCase);
        // Only Test or Prod in any case is accepted; "Production" is rejected.
        if (!isTest && !isProd)
        {
            throw new InvalidOperationException(
                $"Fiscal artifact channel '{declared}' is not recognised. Use exactly '{Test}' or " +
                $"'{Production}'. A build must never guess which ATK environment it belongs to.");
        }

        // Stored in canonical casing so later comparisons and path segments are stable.
        _channel = isProd ? Production : Test;
        _registered = true;
    }

    /// <summary>
    /// Refuses a customer package that does not declare the production channel.
    /// </summary>
    public static void AssertCustomerReleaseReady(bool isCustomerPackage)
    {
        // Non-customer packages skip the checks and may run undeclared.
        if (!isCustomerPackage)
        {
            return;
        }
        // Undeclared is checked before production, because an undeclared build always reports
        // Test.
        if (!_registered)
        {
            throw new InvalidOperationException(
                "A customer package must declare its fiscal channel with -p:TelradorFiscalChannel=Prod. An " +
                "undeclared build runs as Test and must not reach a customer.");
        }
        if (!IsProduction)
        {
            throw new InvalidOperationException(
                $"A customer package must be built for {Production}, but this artifact declares " +
                $"{_channel}. Test and Production are separate artifacts by design.");
        }
    }

    /// <summary>
    /// Restores the undeclared default, since this is process-wide static state.
    /// </summary>
    internal static void ResetForTests()
    {
        _channel = Test;
        _registered = false;
    }
}

/// <summary>
/// Keeps Test and Production profiles in separate folders on the same machine and user.
/// </summary>
public static class FiscalProfileNamespace
{
    /// <summary>
    /// The directory segment for a channel: "Prod" for production, "Test" otherwise.
    /// </summary>
    public static string SegmentFor(string? channel)
    {
        // Any channel other than exactly Prod shares the Test folder.
        return FiscalEnvironment.IsProduction(channel) ? FiscalEnvironment.Prod : FiscalEnvironment.Test;
    }

    public static string CurrentSegment => SegmentFor(FiscalArtifactChannel.Current);
}

/// <summary>
/// Inputs to the device binding decision.
/// </summary>
public sealed class DeviceBindingInput
{
    public bool IsProduction { get; init; }
    /// <summary>
    /// Inputs that default to true leave an unset input from blocking by itself.
    /// </summary>
    public bool EnforcementEnabled { get; init; } = true;
    public bool HasStoredBinding { get; init; }
    public bool IntegrityValid { get; init; } = true;
    public bool UuidMatches { get; init; } = true;
    public bool MacMatches { get; init; } = true;

    /// <summary>Whether a second store corroborated the local binding at all.</summary>
    public bool LocalCorroborationPresent { get; init; }
    public bool LocalCorroborationMatches { get; init; }

    /// <summary>Whether the serial store could be read.</summary>
    public bool SerialAvailable { get; init; }
    public bool SerialMatches { get; init; }
}

public sealed class DeviceBindingResult
{
    public DeviceBindingDecision Decision { get; }
    public string Code { get; }
    public string Reason { get; }

    public DeviceBindingResult(DeviceBindingDecision decision, string code, string reason)
    {
        Decision = decision;
        Code = code;
        Reason = reason;
    }

    /// <summary>
    /// Each flag is true for exactly one decision, so at most one is set.
    /// </summary>
    public bool BlocksIssuance => Decision == DeviceBindingDecision.Block;
    public bool ShouldEstablish => Decision == DeviceBindingDecision.BindOnFirstUse;
    public bool IsWarning => Decision == DeviceBindingDecision.WarnAllow;
}
