namespace CalneRel.Services.Stress;

/// <summary>
/// Resolves the database folder for a stress-profile install of the app.
///
/// This exists so benchmarks and generated data never touch a DEVICE's real profile — the hard
/// safety rule. The override applies ONLY when <see cref="DataDirEnvVar"/> is set AND the value
/// contains the literal marker <see cref="RequiredMarker"/>, so a typo can never point this at a
/// real data path. Without the env var, every caller gets null and behaves exactly as before.
/// </summary>
public static class StressProfile
{
    /// <summary>Set to the disposable directory. It must contain <see cref="RequiredMarker"/>;
    /// the value is resolved to a full path.</summary>
    public const string DataDirEnvVar = "TELRADOR_STRESS_DATA_DIR";

    /// <summary>Guard string every stress path must contain, case-insensitively.</summary>
    public const string RequiredMarker = "TELRADOR-Stress";

    /// <summary>The trusted, guard-validated stress data directory, or null when unset.
    /// Throws if the variable is set to something that fails the guard.</summary>
    public static string? OverrideDataDir => ResolveOverrideDir(Environment.GetEnvironmentVariable(DataDirEnvVar));

    /// <summary>Pure, deterministic core of <see cref="OverrideDataDir"/> so the guard
    /// behaviour is testable without real environment variables or a device.</summary>
    public static string? ResolveOverrideDir(string? envValue)
    {
        // Unset, empty or whitespace-only all mean no override; only a non-blank value can throw.
        if (string.IsNullOrWhiteSpace(envValue)) return null;
        var raw = envValue.Trim();
        // The marker is checked on the raw trimmed text before GetFullPath, and anywhere in it, so
        // "x/telrador-stress-1" passes too.
        if (raw.IndexOf(RequiredMarker, StringComparison.OrdinalIgnoreCase) < 0)
            throw new InvalidOperationException(
                $"{DataDirEnvVar}='{envValue}' is unsafe: a disposable stress profile path must contain " +
                $"'{RequiredMarker}'. Refusing to use it so the real profile is never touched.");
        // Relative values resolve against the process's current directory.
        return Path.GetFullPath(raw);
    }
}
