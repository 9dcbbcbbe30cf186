namespace CalneRel.Services.Control;

/// <summary>
/// Configuration for talking to the Planet control service. The base URL comes from the
/// <c>PlanetControlBaseUrl</c> assembly metadata; empty means not configured.
/// </summary>
public sealed class ControlRuntimeOptions
{
    public string BaseUrl { get; set; } = "";
    public int TimeoutSeconds { get; set; } = 20;

    /// <summary>Requires an absolute https URL.</summary>
    public bool IsConfigured =>
        Uri.TryCreate(BaseUrl?.Trim(), UriKind.Absolute, out var uri)
        && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
}
