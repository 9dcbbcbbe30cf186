using CalneRel.Core.Updates;

namespace CalneRel.Services.Updates;

/// <summary>
/// Where the update feed lives and what it is pinned to.
///
/// With no origin set the update surface stays idle: no request leaves the
/// box. There is deliberately no compiled-in default origin — a build somebody
/// else forks must not quietly phone home.
/// </summary>
public sealed class ReleaseUpdateOptions
{
    /// <summary>Origin the channel folder lives under, scheme included.</summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>Manifest identity segment; the embedder's own words.</summary>
    public string AppId { get; set; } = "mimenia";

    /// <summary>One of <see cref="ReleaseChannels"/>.</summary>
    public string Channel { get; set; } = ReleaseChannels.Stable;

    /// <summary>
    /// Not read anywhere in this file; kept as configuration alongside the release key.
    /// </summary>
    public string WindowsPublisherThumbprint { get; set; } = "";

    /// <summary>Base64 SPKI of the release key.</summary>
    public string ReleaseKeySpkiB64 { get; set; } = "";

    /// <summary>Must name the key <see cref="ReleaseKeySpkiB64"/> is.</summary>
    public string ReleaseKeyId { get; set; } = "";

    /// <summary>Hard ceiling around one attempt. Offline must resolve, not stall.</summary>
    public int TimeoutSeconds { get; set; } = 20;

    /// <summary>
    /// Whether this build believes what it reads enough to put it in front of a
    /// person as an install.
    /// </summary>
    public UpdateInstallTrust InstallTrust { get; set; }

    /// <summary>
    /// An empty or non-HTTPS BaseUrl makes this false, and the manifest client then fails with
    /// update.no_origin without sending a request.
    /// </summary>
    public bool HasOrigin =>
        CalneRel.Core.Updates.ArtifactUrlPolicy.TryParseHttpsOrigin(BaseUrl, out _);

    /// <summary>
    /// The platform is inserted unescaped. With Channel "stable" and platform "windows" this gives
    /// "stable/windows/manifest-v2.json", resolved against BaseAddress.
    /// </summary>
    public string ManifestPathFor(string platform) =>
        $"{Channel}/{platform}/manifest-v2.json";

    /// <summary>The host the artifact must resolve to, derived from the origin.</summary>
    public ArtifactUrlPolicy ArtifactPolicy() => ArtifactUrlPolicy.ForOrigin(BaseUrl);
}

/// <summary>The channel folders CI publishes. Anything else is not ours.</summary>
public static class ReleaseChannels
{
    public const string Stable = "stable";
    public const string Pilot = "pilot";
    public const string Internal = "internal";

    /// <summary>
    /// Only exact lower-case names match: "Stable" is unknown.
    /// </summary>
    public static bool IsKnown(string channel) =>
        channel is Stable or Pilot or Internal;
}
