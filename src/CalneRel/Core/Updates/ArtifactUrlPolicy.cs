using System;

namespace CalneRel.Core.Updates;

/// <summary>
/// The CONCRETE host-origin policy implementing the update module's abstract
/// <see cref="IArtifactUrlPolicy"/> seam.
///
/// The origin is FIXED from the configured, non-secret update origin — never derived from the envelope
/// or the manifest. Combined with the ECDSA signature check this defeats URL injection: a URL pointing
/// off-origin is rejected even if every signature verifies.
///
/// A misconfigured origin (not parseable as an absolute https URL) yields a <i>deny-all</i> policy, so an
/// empty/invalid origin fails CLOSED — no URL is ever acceptable.
/// </summary>
public sealed class ArtifactUrlPolicy : IArtifactUrlPolicy
{
    /// <summary>The shared deny-all policy used when the configured origin is absent or malformed.</summary>
    public static readonly ArtifactUrlPolicy DenyAll = new(origin: null);

    private readonly Uri? _origin;

    private ArtifactUrlPolicy(Uri? origin)
    {
        _origin = origin;
    }

    /// <summary>
    /// Build a policy pinned to <paramref name="originUrl"/> (e.g. <c>https://updates.example/appupdate</c>).
    /// Scheme must be <c>https</c>; any user-info is refused; a missing/relative/file origin yields
    /// <see cref="DenyAll"/>. A trailing slash on the origin is normalised so the artifact path must be a
    /// descendant of the origin PATH, not a prefix-adjacent sibling.
    /// </summary>
    public static ArtifactUrlPolicy ForOrigin(string? originUrl)
    {
        if (!TryParseHttpsOrigin(originUrl, out var origin))
        {
            return DenyAll;
        }

        return new ArtifactUrlPolicy(origin);
    }

    /// <summary>
    /// True only when <paramref name="url"/> is an absolute <c>https://</c> URL on the EXACT host+port
    /// of the configured origin AND its path stays under the origin path. Off-origin, http, file, data,
    /// relative, and user-info URLs are refused; an unconfigured (deny-all) policy refuses everything.
    /// </summary>
    public bool IsAcceptable(string? url)
    {
        // A deny-all policy has no origin and refuses every URL, even a well-formed https one.
        if (_origin is null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        // The URL is trimmed before parsing, matching how the origin was parsed.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var candidate))
        {
            return false;
        }

        if (!string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(candidate.Host, _origin.Host, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Port compares the effective port, so an explicit :443 and an omitted default match.
        if (candidate.Port != _origin.Port)
        {
            return false;
        }

        // Path confinement: the artifact must live under the origin's own path (e.g. <origin>/releases/...),
        // so a sibling path with the same literal prefix cannot slip through. Compare ordinal on the
        // normalised (slash-terminated) origin path.
        var originPath = EnsureTrailingSlash(_origin.AbsolutePath);
        if (!candidate.AbsolutePath.StartsWith(originPath, StringComparison.Ordinal))
        {
            return false;
        }

        // User-info such as user@host in the artifact URL is refused even when host and path
        // match.
        if (!string.IsNullOrEmpty(candidate.UserInfo))
        {
            return false;
        }

        return true;
    }

    /// <summary>Parse an absolute https origin; returns false (null out) for anything else.</summary>
    public static bool TryParseHttpsOrigin(string? originUrl, out Uri? origin)
    {
        origin = null;
        if (string.IsNullOrWhiteSpace(originUrl))
        {
            return false;
        }

        if (!Uri.TryCreate(originUrl.Trim(), UriKind.Absolute, out var parsed))
        {
            return false;
        }

        if (!string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // An origin with user-info is refused, so such credentials never become part of the pinned
        // policy.
        if (!string.IsNullOrEmpty(parsed.UserInfo))
        {
            return false;
        }

        origin = parsed;
        return true;
    }

    private static string EnsureTrailingSlash(string path)
        => string.IsNullOrEmpty(path) ? "/" : path.EndsWith('/') ? path : path + "/";
}
