using System;
using System.Collections.Generic;
using System.Reflection;

namespace CalneRel.Core.Updates
{
    /// <summary>
    /// Pure builder for the trusted-key metadata the build script injects
    /// through <c>AssemblyMetadata</c>. It stays platform-free so the rotation
    /// contract is directly testable (SEFQA2026-012).
    /// </summary>
    public static class ReleaseKeyLoader
    {
        /// <summary>Metadata key for the primary key identifier.</summary>
        public const string MetadataPrimaryKid = "PlanetReleaseProdKid";

        /// <summary>Metadata key for the primary key SPKI DER (Base64).</summary>
        public const string MetadataPrimarySpkiB64 = "PlanetReleaseProdSpkiB64";

        /// <summary>Metadata key for the optional rotation key identifier.</summary>
        public const string MetadataSecondaryKid = "PlanetReleaseProdKid2";

        /// <summary>Metadata key for the optional rotation key SPKI DER (Base64).</summary>
        public const string MetadataSecondarySpkiB64 = "PlanetReleaseProdSpkiB642";

        /// <summary>Reads the bake-time metadata from an assembly and builds the
        /// trusted-key registry. Absent or whitespace-only metadata yields
        /// <see cref="ReleaseKeyRegistry.Empty"/>.</summary>
        public static ReleaseKeyBuildResult FromAssembly(Assembly assembly)
        {
            ArgumentNullException.ThrowIfNull(assembly);

            string? primaryKid = null;
            string? primaryB64 = null;
            string? secondaryKid = null;
            string? secondaryB64 = null;

            // If a metadata key appears more than once, the last attribute read wins.
            foreach (var attr in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                switch (attr.Key)
                {
                    case MetadataPrimaryKid:
                        primaryKid = Trim(attr.Value);
                        break;
                    case MetadataPrimarySpkiB64:
                        primaryB64 = Trim(attr.Value);
                        break;
                    case MetadataSecondaryKid:
                        secondaryKid = Trim(attr.Value);
                        break;
                    case MetadataSecondarySpkiB64:
                        secondaryB64 = Trim(attr.Value);
                        break;
                }
            }

            // Only slot completeness is checked here; the id and key format are checked by the
            // registry build.
            return FromPairs(primaryKid, primaryB64, secondaryKid, secondaryB64);
        }

        /// <summary>Builds the registry from raw metadata strings. Slots are
        /// independent: an empty primary with a set secondary is a valid
        /// staging bake.</summary>
        public static ReleaseKeyBuildResult FromPairs(
            string? primaryKid, string? primarySpkiB64,
            string? secondaryKid = null, string? secondarySpkiB64 = null)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);

            // A slot is usable only with both id and key; a single half fails the whole build
            // instead of being skipped.
            var primaryState = Slot(primaryKid, primarySpkiB64);
            if (primaryState == SlotState.Incomplete)
            {
                // An incomplete slot always reports MalformedKeyId, even when the id is set and
                // the key is the half missing.
                return ReleaseKeyBuildResult.Fail(ReleaseKeyStatus.MalformedKeyId, primaryKid);
            }
            if (primaryState == SlotState.Present)
            {
                // The non-null assertions hold because Present means both values are non-blank.
                map[primaryKid!] = primarySpkiB64!;
            }

            var secondaryState = Slot(secondaryKid, secondarySpkiB64);
            if (secondaryState == SlotState.Incomplete)
            {
                return ReleaseKeyBuildResult.Fail(ReleaseKeyStatus.MalformedKeyId, secondaryKid);
            }
            if (secondaryState == SlotState.Present)
            {
                // A secondary reusing the primary id would silently overwrite it, so a duplicate
                // fails the build.
                if (map.ContainsKey(secondaryKid!))
                {
                    return ReleaseKeyBuildResult.Fail(ReleaseKeyStatus.MalformedKeyId, secondaryKid);
                }
                map[secondaryKid!] = secondarySpkiB64!;
            }

            // Two absent slots yield an empty map, which Build turns into the Empty registry, not
            // an error.
            return ReleaseKeyRegistry.Build(map);
        }

        private static SlotState Slot(string? kid, string? spkiB64)
        {
            var hasKid = !string.IsNullOrWhiteSpace(kid);
            var hasKey = !string.IsNullOrWhiteSpace(spkiB64);
            if (!hasKid && !hasKey)
            {
                return SlotState.Absent;
            }

            return hasKid && hasKey ? SlotState.Present : SlotState.Incomplete;
        }

        /// <summary>
        /// Blank values become null so Slot sees one absent form for both.
        /// </summary>
        private static string? Trim(string? value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        private enum SlotState
        {
            Absent,
            Present,
            Incomplete,
        }
    }
}
