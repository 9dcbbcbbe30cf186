using System.Security.Cryptography;

namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// Gates coupon PRINTING on the officially approved fiscal emblem artwork.
///
/// <see cref="ApprovedDigests"/> holds the SHA-256 of the approved artwork
/// (<see cref="ApprovedAssetName"/>). An asset whose digest matches passes evaluation;
/// a missing asset or any other artwork blocks with a SnapshotProblem.
///
/// This gate decides from the printed bytes alone.
/// </summary>
public static class FiscalEmblemGate
{
    /// <summary>The approved artwork's SHA-256 (64 upper-case hex).</summary>
    public const string ApprovedDigest = "4998CA3856E59780801C75735D4DEFDB432A8257CD3DA4D8926772BEE0C653C5";

    /// <summary>The asset name that must carry the approved artwork.</summary>
    public const string ApprovedAssetName = "mf-emblem.png";

    /// <summary>The approved artwork digests.</summary>
    private static readonly IReadOnlyList<string> ApprovedDigests = new string[] {
        ApprovedDigest
    };

    /// <summary>
    /// TRUE once at least one approved digest is configured.
    /// </summary>
    public static bool HasApprovedAsset => ApprovedDigests.Count > 0;

    /// <summary>
    /// Gate decision from the PRINTED bytes: null = eligible, otherwise a non-printable
    /// reason (missing OR unapproved artwork).
    /// </summary>
    public static SnapshotProblem? Validate(byte[]? png)
    {
        var digest = CouponAssetDigest.Of(png);
        // A null digest is read as a missing asset and gets its own wording, apart from artwork
        // that is present but unapproved.
        if (digest is null)
        {
            return new SnapshotProblem("FiscalEmblem",
                "The fiscal emblem asset is missing, and a text substitute is not compliant.");
        }

        // Letter case is ignored, so an upper-case constant still matches a digest written in
        // lower-case hex.
        if (!ApprovedDigests.Any(d => string.Equals(d, digest, StringComparison.OrdinalIgnoreCase)))
        {
            return new SnapshotProblem("FiscalEmblem",
                "The fiscal emblem asset is not one of the officially approved artworks. " +
                "Printing a fiscal coupon with unapproved artwork is refused.");
        }

        // Null means eligible; the call sites treat any non-null result as non-printable.
        return null;
    }
}
