using System;
using System.Collections.Generic;
using System.Reflection;

namespace CalneRel.Core.Updates;

/// <summary>
/// Loads the compile-time pinned release-key registry from an assembly's OWN
/// <see cref="AssemblyMetadataAttribute"/> entries (the metadata keys declared below). The release build
/// stamps these values, so the composed registry is bound to the BUILD under verification and the
/// metadata cannot be changed without rebuilding the app.
///
/// Pure (reflection over the passed assembly only): a complete key set builds a wired registry, and a
/// half-specified slot (an <c>...Kid</c> without its <c>...SpkiB64</c> counterpart or vice versa) is
/// rejected rather than silently dropped.
/// </summary>
public static class ReleaseKeyLoader
{
    /// <summary>Primary slot key-id custom-metadata key.</summary>
    public const string MetadataPrimaryKid = "PlanetReleaseProdKid";

    /// <summary>Primary slot base64(SPKI-DER) custom-metadata key.</summary>
    public const string MetadataPrimarySpkiB64 = "PlanetReleaseProdSpkiB64";

    /// <summary>Secondary (rotation-window) slot key-id custom-metadata key.</summary>
    public const string MetadataSecondaryKid = "PlanetReleaseProdKid2";

    /// <summary>Secondary (rotation-window) slot base64(SPKI-DER) custom-metadata key.</summary>
    public const string MetadataSecondarySpkiB64 = "PlanetReleaseProdSpkiB642";

    /// <summary>
    /// Builds the registry from <paramref name="assembly"/> custom metadata via
    /// <see cref="ReleaseKeyRegistry.Build"/>. Absent slots compose to the fail-closed empty registry;
    /// malformed or half-specified slots are rejected.
    /// </summary>
    public static ReleaseKeyBuildResult FromAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        string? primaryKid = null;
        string? primarySpki = null;
        string? secondaryKid = null;
        string? secondarySpki = null;
        // If an attribute key repeats, the last value read wins for that slot.
        foreach (var attribute in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            switch (attribute.Key)
            {
                case MetadataPrimaryKid:
                    // Whitespace-only values become null so they count as absent in Slot rather
                    // than as a malformed id.
                    primaryKid = Trim(attribute.Value);
                    break;
                case MetadataPrimarySpkiB64:
                    primarySpki = Trim(attribute.Value);
                    break;
                case MetadataSecondaryKid:
                    secondaryKid = Trim(attribute.Value);
                    break;
                case MetadataSecondarySpkiB64:
                    secondarySpki = Trim(attribute.Value);
                    break;
            }
        }

        return FromPairs(primaryKid, primarySpki, secondaryKid, secondarySpki);
    }

    /// <summary>
    /// Pure pair composition. An <c>...Kid</c> and its <c>...SpkiB64</c> MUST be specified together (both
    /// present or both absent); a half-specified slot returns <see cref="ReleaseKeyStatus.MalformedKeyId"/>
    /// (offending field) rather than silently dropping the request. The secondary slot may never reuse the
    /// primary key id — the verifier's lookup is closed over id→key, so a duplicate id would make one of the
    /// two pinned keys unselectable.
    /// </summary>
    public static ReleaseKeyBuildResult FromPairs(
        string? primaryKid,
        string? primarySpkiB64,
        string? secondaryKid = null,
        string? secondarySpkiB64 = null)
    {
        var pairs = new Dictionary<string, string>(StringComparer.Ordinal);

        var primary = Slot(primaryKid, primarySpkiB64);
        if (primary == SlotState.Incomplete)
        {
            // A half-specified slot fails the whole load, not just that slot, so the registry is
            // never built from partial metadata.
            return ReleaseKeyBuildResult.Fail(ReleaseKeyStatus.MalformedKeyId, primaryKid);
        }
        if (primary == SlotState.Present)
        {
            pairs[primaryKid!] = primarySpkiB64!;
        }

        var secondary = Slot(secondaryKid, secondarySpkiB64);
        if (secondary == SlotState.Incomplete)
        {
            return ReleaseKeyBuildResult.Fail(ReleaseKeyStatus.MalformedKeyId, secondaryKid);
        }
        if (secondary == SlotState.Present)
        {
            // A reused id would overwrite the primary entry, leaving one key in a registry meant
            // to hold two.
            if (pairs.ContainsKey(secondaryKid!))
            {
                return ReleaseKeyBuildResult.Fail(ReleaseKeyStatus.MalformedKeyId, secondaryKid);
            }

            pairs[secondaryKid!] = secondarySpkiB64!;
        }

        // Build still validates each id and key, so pairs that pass here can still fail as
        // malformed or wrong-curve.
        return ReleaseKeyRegistry.Build(pairs);
    }

    private static SlotState Slot(string? kid, string? spkiB64)
    {
        var kidSet = !string.IsNullOrWhiteSpace(kid);
        var bytesSet = !string.IsNullOrWhiteSpace(spkiB64);
        if (!kidSet && !bytesSet)
        {
            return SlotState.Absent;
        }

        // Whitespace-only counts as unset for both fields, matching Trim in FromAssembly.
        return kidSet && bytesSet ? SlotState.Present : SlotState.Incomplete;
    }

    private static string? Trim(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private enum SlotState
    {
        /// <summary>Neither field specified (a valid "no key" slot).</summary>
        Absent,

        /// <summary>Both fields specified.</summary>
        Present,

        /// <summary>Exactly one of the two fields specified (an error).</summary>
        Incomplete,
    }
}
