using System;

namespace CalneRel.Core.Updates
{
    /// <summary>
    /// Policy for accepting an artifact URL from an authenticated manifest.
    /// </summary>
    public interface IArtifactUrlPolicy
    {
        bool IsAcceptable(string? url);
    }

    /// <summary>
    /// Pins artifact downloads to the configured release origin plus its
    /// path prefix. Rejects mismatches so the updater fails closed.
    /// </summary>
    public sealed class ArtifactUrlPolicy : IArtifactUrlPolicy
    {
        private readonly Uri? _origin;

        /// <summary>
        /// A null origin makes every IsAcceptable call return false.
        /// </summary>
        private ArtifactUrlPolicy(Uri? origin) => _origin = origin;

        /// <summary>
        /// Builds a policy from the canonical HTTPS release origin URL.
        /// Empty or non-HTTPS input yields <see cref="DenyAll"/>.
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
        /// Accepts only an HTTPS URL whose host and port match the configured
        /// release origin and whose path starts with the origin's path.
        /// </summary>
        public bool IsAcceptable(string? url)
        {
            if (_origin is null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            var trimmed = url.Trim();
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var candidate))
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

            // Uri fills in the scheme's default port, so an explicit ":443" still matches an
            // origin written without a port.
            if (candidate.Port != _origin.Port)
            {
                return false;
            }

            // Candidate path must start with "<origin-path>/" (origin "/" → "/").
            var prefix = EnsureTrailingSlash(_origin.AbsolutePath);
            // The trailing slash stops origin "/rel" from matching "/release/x"; the compare is
            // case-sensitive.
            if (!candidate.AbsolutePath.StartsWith(prefix, StringComparison.Ordinal))
            {
                return false;
            }

            // Reject embedded user-info tricks (e.g. evil.example@trusted.example)
            if (!string.IsNullOrEmpty(candidate.UserInfo))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses a canonical origin: absolute, HTTPS only, no user-info.
        /// </summary>
        public static bool TryParseHttpsOrigin(string? originUrl, out Uri? origin)
        {
            origin = null;
            if (string.IsNullOrWhiteSpace(originUrl))
            {
                return false;
            }

            var trimmed = originUrl.Trim();
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed))
            {
                return false;
            }

            if (!string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(parsed.UserInfo))
            {
                return false;
            }

            origin = parsed;
            return true;
        }

        private static string EnsureTrailingSlash(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "/";
            }

            // Example: origin path "/releases" becomes "/releases/", while "/" stays "/".
            return path.EndsWith('/') ? path : path + "/";
        }

        /// <summary>No artifact URL is acceptable (release origin not configured).</summary>
        public static readonly ArtifactUrlPolicy DenyAll = new(null);
    }
}
