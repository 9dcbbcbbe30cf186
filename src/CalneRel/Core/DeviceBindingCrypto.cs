using System.Security.Cryptography;
using System.Text;

namespace CalneRel.Core;

/// <summary>The identity fields of one binding record, as they enter the integrity tag.</summary>
public sealed class DeviceBindingFields
{
    public string CertThumbprint { get; init; } = "";
    public string Nui { get; init; } = "";
    public string BranchId { get; init; } = "";
    public string PosId { get; init; } = "";
    public string ApplicationId { get; init; } = "";
    public string Environment { get; init; } = "";
    public string SerialHash { get; init; } = "";
    public string UuidHash { get; init; } = "";
    public string MacHash { get; init; } = "";
    public string LocalTokenHash { get; init; } = "";
}

/// <summary>
/// Pure integrity-tag helpers. A local device token is
/// the HMAC key for the binding record so a database copied to another machine cannot reproduce a
/// valid record without the local token. No platform/maui references — pure C#.
///
/// Canonical binding string (unit-separator delimited, fixed order):
/// <c>devbind.v1</c> | CertThumbprint | NUI | BranchId | PosId | ApplicationId | Environment |
/// SerialHash | UuidHash | MacHash | LocalTokenHash — each normalised via <c>Trim()</c>.
/// </summary>
public static class DeviceBindingCrypto
{
    /// <summary>
    /// The unit separator is unlikely to occur inside any field, so field boundaries in the
    /// canonical string stay unambiguous.
    /// </summary>
    private const char Sep = '\u001F';

    /// <summary>Canonical interpretation of one binding record, fields in fixed order.</summary>
    public static string Canonical(DeviceBindingFields fields)
    {
        if (fields is null) throw new ArgumentNullException(nameof(fields));
        // Field order is part of the tag: reordering these arguments or changing the version
        // prefix invalidates every stored tag.
        return string.Join(Sep,
            "devbind.v1",
            N(fields.CertThumbprint), N(fields.Nui), N(fields.BranchId), N(fields.PosId),
            N(fields.ApplicationId), N(fields.Environment), N(fields.SerialHash), N(fields.UuidHash),
            N(fields.MacHash), N(fields.LocalTokenHash));
    }

    /// <summary>Uppercase hex SHA-256 of a raw value ("" → hash of empty string).</summary>
    public static string Sha256Hex(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));

    /// <summary>HMAC-SHA-256 tag of the canonical binding string, keyed by the local device token.</summary>
    public static string IntegrityTag(string deviceToken, DeviceBindingFields fields)
    {
        // A null token keys the HMAC with zero bytes rather than throwing.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(deviceToken ?? string.Empty));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(Canonical(fields))));
    }

    /// <summary>Constant-time tag comparison (lengths are hex SHA-256 digests, both sides same).</summary>
    public static bool TagsEqual(string a, string b)
    {
        // Unequal lengths return early; only the equal-length comparison runs in fixed time.
        if (a is null || b is null || a.Length != b.Length) return false;
        // Both sides are uppercased first, so a lowercase hex tag equals its uppercase form.
        var x = Encoding.ASCII.GetBytes(a.ToUpperInvariant());
        var y = Encoding.ASCII.GetBytes(b.ToUpperInvariant());
        return CryptographicOperations.FixedTimeEquals(x, y);
    }

    /// <summary>
    /// Null and surrounding whitespace both normalise, so " ABC " and "ABC" yield the same tag.
    /// </summary>
    private static string N(string? s) => (s ?? string.Empty).Trim();
}
