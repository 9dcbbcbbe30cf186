using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Connector;

/// <summary>
/// Reads the pairing token from the device preferences under <see cref="TokenPrefKey"/>.
/// </summary>
public sealed class ConnectorHttpAuthTokenProvider : IConnectorHttpAuthTokenProvider
{
    /// <summary>Raw device-preference key of the pairing token.</summary>
    public const string TokenPrefKey = "pos.api_token";

    private readonly IPreferencesService _preferences;

    public ConnectorHttpAuthTokenProvider(IPreferencesService preferences)
    {
        _preferences = preferences;
    }

    public async Task<string> GetConfiguredTokenAsync(CancellationToken ct = default)
    {
        // Cancellation is checked only before the read. The preferences call itself does not
        // receive the token.
        ct.ThrowIfCancellationRequested();
        // A missing key returns the empty string rather than null. Callers see an empty token when
        // none is stored.
        return await _preferences.GetAsync(TokenPrefKey, "");
    }
}
