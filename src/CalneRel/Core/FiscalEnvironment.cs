namespace CalneRel.Core;

/// <summary>
/// The two ATK fiscalization environments.
/// </summary>
public static class FiscalEnvironment
{
    public const string Test = "Test";
    public const string Prod = "Prod";

    public static bool IsProduction(string? env)
    {
        // Exact "Prod" after trimming, ignoring case; "Production" and null are not production.
        return string.Equals(env?.Trim(), Prod, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Normalises to exactly "Test" or "Prod"; anything else becomes Test.</summary>
    public static string Normalize(string? env)
    {
        return IsProduction(env) ? Prod : Test;
    }
}

/// <summary>
/// ATK fiscalisation root for an environment: test and production are different hosts.
/// </summary>
public static class AtkEndpoint
{
    public const string TestBaseUrl = "https://fiskalizimi-test.atk-ks.org";
    public const string ProdBaseUrl = "https://fiskalizimi.atk-ks.org";

    public static string ForEnvironment(string? environment)
    {
        return FiscalEnvironment.IsProduction(environment) ? ProdBaseUrl : TestBaseUrl;
    }
}

/// <summary>
/// Preference key and compile flag for a test-only endpoint override.
/// </summary>
public static class AtkEndpointOverride
{
    /// <summary>Preference key for the endpoint override.</summary>
    public const string PreferenceKey = "atk.base_url_override";

    /// <summary>
    /// False unless the build defines ATK_ENDPOINT_OVERRIDE, so Decide never applies an override in
    /// a build without it.
    /// </summary>
    public static bool CompiledIn
    {
        get
        {
#if ATK_ENDPOINT_OVERRIDE
            return true;
#else
            return false;
#endif
        }
    }
}

/// <summary>
/// Result of endpoint resolution.
/// </summary>
public readonly record struct AtkEndpointDecision(string BaseUrl, bool Settled);

/// <summary>
/// Resolves the fiscal endpoint. Production always targets the production endpoint; otherwise
/// a compiled-in, non-blank override wins, else the test endpoint is used.
/// </summary>
public static class AtkEndpointPolicy
{
    /// <param name="channel">The artifact channel (<see cref="FiscalArtifactChannel"/>).</param>
    public static string Resolve(string? channel, string? overrideValue, bool overrideCompiledIn)
    {
        return Decide(channel, overrideValue, overrideCompiledIn).BaseUrl;
    }

    public static AtkEndpointDecision Decide(string? channel, string? overrideValue, bool overrideCompiledIn)
    {
        // Checked first so production wins over any override.
        if (FiscalEnvironment.IsProduction(channel))
        {
            // No preference or override may redirect a production receipt.
            return new AtkEndpointDecision(AtkEndpoint.ProdBaseUrl, Settled: true);
        }
        if (overrideCompiledIn && !string.IsNullOrWhiteSpace(overrideValue))
        {
            // A trailing slash is stripped so paths can be appended.
            return new AtkEndpointDecision(overrideValue!.Trim().TrimEnd('/'), Settled: true);
        }
        // Settled false marks the fallback used when no override was applied.
        return new AtkEndpointDecision(AtkEndpoint.ForEnvironment(channel), Settled: false);
    }
}
