using System;
using System.Globalization;

namespace CalneRel.Core.Updates
{
    /// <summary>
    /// Download-client policy for an authenticated release artifact (SEFQA2026-025)
    /// and the host source-import path (SEFQA2026-028), kept as pure functions so
    /// the size / free-space / digest / filename rules are directly testable
    /// without booting a MAUI host.
    ///
    /// Sizing: the manifest declares the artifact size, and it is fail-closed —
    /// a declared size outside the accepted range is refused. The free-space
    /// figure reserves headroom on top of the artifact itself.
    /// </summary>
    public static class ArtifactDownloadPolicy
    {
        /// <summary>Upper bound on an artifact the client will materialise at all.</summary>
        public const long MaxArtifactBytes = 600L * 1024L * 1024L; // 600 MiB

        /// <summary>Headroom kept free after the download lands.</summary>
        public const long FreeSpaceHeadroomBytes = 512L * 1024L * 1024L; // 512 MiB

        /// <summary>Platform code the manifest endpoint emits for Windows artifacts.</summary>
        public const string WindowsPlatform = "windows";

        /// <summary>Platform code the manifest endpoint emits for Android artifacts.</summary>
        public const string AndroidPlatform = "android";

        /// <summary>Suffix of the quarantine name while a stream is still landing.</summary>
        public const string QuarantineSuffix = ".part";

        /// <summary>Returns the declared size when sane, otherwise null (= fail-closed).</summary>
        public static long? AcceptableSize(long declaredBytes)
        {
            // Zero, negative and over-600 MiB sizes are all refused rather than clamped.
            if (declaredBytes <= 0 || declaredBytes > MaxArtifactBytes)
            {
                return null;
            }

            return declaredBytes;
        }

        /// <summary>How much free space must remain on the target volume.</summary>
        public static long RequiredFreeBytes(long declaredBytes) => declaredBytes + FreeSpaceHeadroomBytes;

        /// <summary>SEFQA2026-028: file name for the verified download, versioned
        /// by both the displayed version and the build number so distinct
        /// releases land under distinct names. <paramref name="payload"/>.<c>Platform</c>
        /// must be <see cref="WindowsPlatform"/> or <see cref="AndroidPlatform"/>;
        /// any other platform yields null.</summary>
        public static string? LocalFileName(ReleaseManifestPayload payload)
        {
            ArgumentNullException.ThrowIfNull(payload);

            var ext = ExtensionFor(payload.Platform);
            if (ext is null)
            {
                return null;
            }

            // The build number is formatted with the invariant culture so the file name does not
            // change with the UI locale.
            var version = payload.VersionDisplay.ToString();
            var build = payload.BuildNumber.ToString(CultureInfo.InvariantCulture);
            // Example: version "1.4.0", build 212 on windows gives
            // "MimeNia-1.4.0-212-windows.exe".
            return $"MimeNia-{version}-{build}-{payload.Platform}{ext}";
        }

        /// <summary>SEFQA2026-028: sibling quarantine name for <see cref="LocalFileName"/>
        /// while a stream is still landing.</summary>
        public static string? QuarantineFileName(ReleaseManifestPayload payload)
        {
            var final = LocalFileName(payload);
            // The quarantine file sits beside the final name and differs only by ".part"; an
            // unknown platform yields neither name.
            return final is null ? null : final + QuarantineSuffix;
        }

        private static string? ExtensionFor(string platform)
        {
            // Platform matching is ordinal and case-sensitive, so "Windows" gets no extension and
            // no file name.
            return platform switch
            {
                WindowsPlatform => ".exe",
                AndroidPlatform => ".apk",
                _ => null,
            };
        }

        /// <summary>Digests are public values and length is fixed at 64 hex
        /// chars, so a simple case-insensitive ordinal compare is the right
        /// shape. A null digest or one of another length rejects.</summary>
        public static bool DigestMatches(string? expectedHex, string? actualHex)
        {
            if (expectedHex is null || actualHex is null)
            {
                return false;
            }

            // A SHA-256 digest is 32 bytes, which is 64 hex characters; any other length fails
            // before comparing.
            if (expectedHex.Length != 64 || actualHex.Length != 64)
            {
                return false;
            }

            return string.Equals(expectedHex, actualHex, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Lower-case hex encoding for SHA-256 raw digests, paired with
        /// <see cref="DigestMatches"/> for the download path's verdict.</summary>
        public static string ToHex(byte[] digest)
        {
            ArgumentNullException.ThrowIfNull(digest);
            // Convert.ToHexString emits upper case, so the result is lowered to a stable form.
            return Convert.ToHexString(digest).ToLowerInvariant();
        }
    }
}
