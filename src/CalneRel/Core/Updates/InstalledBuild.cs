using System;

namespace CalneRel.Core.Updates
{
    /// <summary>
    /// The comparable identity of the build that is currently installed —
    /// version, display version, build number and platform.
    /// </summary>
    public sealed record InstalledBuild
    {
        public Version? Version { get; init; }

        public required string VersionDisplay { get; init; }

        public long? BuildNumber { get; init; }

        public required string Platform { get; init; }

        /// <summary>True when both the version and the build number were
        /// recoverable from the running app — the comparison can only be
        /// authoritative when both are present.</summary>
        public bool IsComparable => Version is not null && BuildNumber is > 0;

        /// <summary>
        /// Yields a build that is never comparable, for when version details cannot be read.
        /// </summary>
        public static InstalledBuild Unknown(string platform) => new()
        {
            Version = null,
            VersionDisplay = string.Empty,
            BuildNumber = null,
            Platform = platform,
        };
    }
}
