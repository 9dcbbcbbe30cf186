using System;
using System.Security.Cryptography;

namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// The stable identity of an exact coupon image.
///
/// An uploaded Media identifier is not that identity, because Media can be replaced in place under
/// the same id. Recording the digest beside it lets a replaced image be noticed.
/// </summary>
public static class CouponAssetDigest
{
    /// <summary>
    /// Upper-case hex SHA-256 over the given bytes, or <c>null</c> for no image.
    /// </summary>
    public static string? Of(byte[]? bytes)
        => bytes is null || bytes.Length == 0
            ? null
            : Convert.ToHexString(SHA256.HashData(bytes));
}
