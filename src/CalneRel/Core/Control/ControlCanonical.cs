using System.Security.Cryptography;
using System.Text;

namespace CalneRel.Core.Control;

/// <summary>
/// Canonical SIGNED FACTS builders. The control service rebuilds these
/// strings byte-identically and the signature is verified over exactly
/// those bytes. Any drift is a wire break: fail closed, never degrade.
///
/// Field order and separators:
///  *<c>DeviceCheckin</c>: <c>planet.control.devicecheckin.v1\x1f&lt;installationId&gt;\x1f&lt;nonce&gt;\x1f&lt;signedAt&gt;\x1f&lt;appVersion&gt;\x1f&lt;appBuild&gt;\x1f&lt;platform&gt;\x1f&lt;osVersion&gt;\x1f&lt;architecture&gt;\x1f&lt;buildHash&gt;\x1f&lt;releaseChannel&gt;</c>.
///    Unit Separator = <c>U+001F</c>.
///    <c>signedAt</c> is the UTC round-trip instant (<c>"O"</c> format, invariant culture).
///
/// Bounded contract (enforced by <see cref="Validate"/>):
///  *<c>installation_id</c> 8..64 opaque <c>[A-Za-z0-9_-]</c>;
///  *<c>nonce</c> 22..64 base64url;
///  *<c>platform</c>: <c>windows</c> | <c>android</c> only;
///  *<c>version</c>/<c>build</c>/<c>os_version</c>/<c>architecture</c>/
///    <c>build_hash</c>/<c>release_channel</c> 1..N printable ASCII;
///    <see cref="Normalize"/> turns absent/blank/non-ASCII values into the
///    literal <c>unknown</c>.
/// </summary>
public static class ControlCanonical
{
    /// <summary>
    /// The Unit Separator cannot appear in any validated field, since every field is printable
    /// ASCII, so a joined record always splits back into the same fields.
    /// </summary>
    private const char Sep = '\u001F';

    /// <summary>Literal used when a bounded fact is absent or cannot be trusted.</summary>
    public const string Unknown = "unknown";

    /// <summary>Bounded fact limits (must match the control service contract).</summary>
    public const int InstallationIdMin = 8;
    /// <summary>
    /// Validate applies the installation id and nonce bounds only after Normalize has trimmed those
    /// values; Normalize never shortens them.
    /// </summary>
    public const int InstallationIdMax = 64;
    /// <summary>Nonce minimum length in base64url characters.</summary>
    public const int NonceMin = 22;
    /// <summary>
    /// NewNonce yields 24 characters: 18 bytes encode to exactly 24 base64 characters, with no
    /// padding to strip.
    /// </summary>
    public const int NonceMax = 64;
    public const int AppVersionMax = 32;
    public const int AppBuildMax = 32;
    public const int OsVersionMax = 64;
    public const int ArchitectureMax = 16;
    public const int BuildHashMax = 64;
    /// <summary>
    /// The optional-fact caps bound how much Field keeps, so a normalized optional fact always
    /// passes Validate's length check.
    /// </summary>
    public const int ReleaseChannelMax = 16;

    /// <summary>Known platforms; anything else fails validation.</summary>
    public const string PlatformWindows = "windows";
    /// <summary>
    /// Matching is ordinal and case-sensitive, so Normalize must lower-case the platform before
    /// Validate runs.
    /// </summary>
    public const string PlatformAndroid = "android";

    /// <summary>Cryptographically random nonce (18 bytes, >=22 chars).</summary>
    public const int NonceBytes = 18;

    public static string NewNonce()
    {
        // Base64url output uses only A-Z, a-z, 0-9, '-' and '_', so the nonce passes IsOpaqueId.
        return Base64Url(RandomNumberGenerator.GetBytes(NonceBytes));
    }

    /// <summary>UTC instant rendered in the round-trip "O" format (invariant culture).</summary>
    public static string Instant(DateTime utc)
    {
        // Kind is forced to Utc without conversion, so a Local or Unspecified value keeps its
        // clock reading and is labelled UTC. "O" then ends in 'Z' with seven fractional digits,
        // e.g. 2024-01-02T03:04:05.0000000Z.
        return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString(
            "O", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>DEVICE CHECK-IN envelope (no status, no roll-up, no user data).</summary>
    public static string DeviceCheckin(DeviceCheckinFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // Validation runs before joining so that a separator or non-ASCII character can never
        // reach the signed bytes. A failure throws instead of degrading the record.
        string? error = Validate(facts);
        if (error is not null)
        {
            throw new ArgumentException("device check-in facts are not canonical: " + error, nameof(facts));
        }
        // Field order is part of the signed contract; reordering this array breaks verification on
        // the service.
        return string.Join(Sep, new[]
        {
            "planet.control.devicecheckin.v1",
            facts.InstallationId,
            facts.Nonce,
            Instant(facts.SignedAtUtc),
            facts.AppVersion,
            facts.AppBuild,
            facts.Platform,
            facts.OsVersion,
            facts.Architecture,
            facts.BuildHash,
            facts.ReleaseChannel,
        });
    }

    /// <summary>UTF-8 bytes of the canonical string (what the server verifies over).</summary>
    public static byte[] Utf8(string canonical) => Encoding.UTF8.GetBytes(canonical);

    /// <summary>Bounded-contract check; stable error key (e.g. <c>platform</c>) or null.</summary>
    public static string? Validate(DeviceCheckinFacts facts)
    {
        // A null record is reported as an error key here, whereas DeviceCheckin throws on null
        // before it calls Validate.
        if (facts is null)
        {
            return "facts";
        }
        if (!IsBoundedAscii(facts.InstallationId, InstallationIdMin, InstallationIdMax)
            || !IsOpaqueId(facts.InstallationId))
        {
            return "installation_id";
        }
        if (!IsBoundedAscii(facts.Nonce, NonceMin, NonceMax) || !IsOpaqueId(facts.Nonce))
        {
            return "nonce";
        }
        // Only DateTime.MinValue is rejected. Any other instant is accepted, whatever its Kind.
        if (facts.SignedAtUtc == default)
        {
            return "signed_at";
        }
        if (!IsBoundedAscii(facts.AppVersion, 1, AppVersionMax))
        {
            return "app_version";
        }
        if (!IsBoundedAscii(facts.AppBuild, 1, AppBuildMax))
        {
            return "app_build";
        }
        if (!IsKnownPlatform(facts.Platform))
        {
            return "platform";
        }
        if (!IsBoundedAscii(facts.OsVersion, 1, OsVersionMax))
        {
            return "os_version";
        }
        if (!IsBoundedAscii(facts.Architecture, 1, ArchitectureMax))
        {
            return "architecture";
        }
        if (!IsBoundedAscii(facts.BuildHash, 1, BuildHashMax))
        {
            return "build_hash";
        }
        if (!IsBoundedAscii(facts.ReleaseChannel, 1, ReleaseChannelMax))
        {
            return "release_channel";
        }
        return null;
    }

    public static bool IsKnownPlatform(string? platform)
    {
        return string.Equals(platform, PlatformWindows, StringComparison.Ordinal)
            || string.Equals(platform, PlatformAndroid, StringComparison.Ordinal);
    }

    /// <summary>Normalize facts: trim identifiers, lower-case the platform and
    /// bound the optional facts (falling back to <c>unknown</c>).</summary>
    public static DeviceCheckinFacts Normalize(DeviceCheckinFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // The record is copied; the input is never mutated. An invalid installation id or nonce is
        // trimmed but not repaired, so Validate still rejects it.
        return facts with
        {
            InstallationId = (facts.InstallationId ?? "").Trim(),
            Nonce = (facts.Nonce ?? "").Trim(),
            SignedAtUtc = DateTime.SpecifyKind(facts.SignedAtUtc, DateTimeKind.Utc),
            Platform = (facts.Platform ?? "").Trim().ToLowerInvariant(),
            AppVersion = Field(facts.AppVersion, AppVersionMax),
            AppBuild = Field(facts.AppBuild, AppBuildMax),
            OsVersion = Field(facts.OsVersion, OsVersionMax),
            Architecture = Field(facts.Architecture, ArchitectureMax),
            BuildHash = Field(facts.BuildHash, BuildHashMax),
            ReleaseChannel = Field(facts.ReleaseChannel, ReleaseChannelMax),
        };
    }

    /// <summary>Optional field: printable ASCII only, at most
    /// <paramref name="max"/> characters kept, blank/unusable ->
    /// literal <c>unknown</c>.</summary>
    private static string Field(string? value, int max)
    {
        // A null, empty or all-whitespace value becomes "unknown" before any filtering.
        string trimmed = (value ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return Unknown;
        }
        // Copy printable ASCII (0x20..0x7E) up to max characters
        // (characters past the cap are DROPPED, then trimmed; blank -> unknown).
        var builder = new StringBuilder(Math.Min(trimmed.Length, max));
        foreach (char c in trimmed)
        {
            // The cap counts kept characters, not scanned ones, so skipped non-ASCII characters do
            // not use up the budget.
            if (builder.Length == max)
            {
                break;
            }
            if (IsPrintableAscii(c))
            {
                builder.Append(c);
            }
        }
        string result = builder.ToString().Trim();
        // If every character was non-printable, the result is "unknown" rather than an empty
        // field.
        return result.Length == 0 ? Unknown : result;
    }

    public static bool IsPrintableAscii(char c) => c >= 0x20 && c <= 0x7E;

    public static bool IsBoundedAscii(string? value, int min, int max)
    {
        // A null value fails, and so does any length outside min..max inclusive.
        if (value is null || value.Length < min || value.Length > max)
        {
            return false;
        }
        foreach (char c in value)
        {
            if (!IsPrintableAscii(c))
            {
                return false;
            }
        }
        return true;
    }

    public static bool IsOpaqueId(string? value)
    {
        // Length bounds are not checked here; callers pair this with IsBoundedAscii.
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }
        foreach (char c in value)
        {
            bool ok = (c >= 'A' && c <= 'Z')
                || (c >= 'a' && c <= 'z')
                || (c >= '0' && c <= '9')
                || c == '-'
                || c == '_';
            if (!ok)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>RFC 4648 base64url (no padding).</summary>
    public static string Base64Url(byte[] bytes)
    {
        // Padding is removed before the character swaps, so no '=' ever reaches the signed text.
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
