namespace CalneRel.Services.Control;

/// <summary>
/// Every call to the control service goes through the client this mints, so the base URL and the
/// certificate policy are set in one place (as PlanetIdentityHttpClientFactory does).
/// </summary>
public sealed class PlanetControlHttpClientFactory : IPlanetControlHttpClientFactory
{
    private readonly ControlRuntimeOptions _options;

    public PlanetControlHttpClientFactory(ControlRuntimeOptions options)
    {
        _options = options;
    }

    public HttpClient Create()
    {
        var handler = new HttpClientHandler
        {
            // Certificate revocation is never relaxed.
            CheckCertificateRevocationList = true,
        };

        var client = new HttpClient(handler)
        {
            BaseAddress = new Uri(_options.BaseUrl.Trim().TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(Math.Clamp(_options.TimeoutSeconds, 5, 60)),
        };

        client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "MimeNia-Control/1.0");
        return client;
    }
}
