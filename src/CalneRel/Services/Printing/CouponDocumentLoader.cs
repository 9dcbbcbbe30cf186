using Microsoft.Maui.Storage;
using CalneRel.Core.Fiscal;
using CalneRel.Core.Fiscal.Document;
using CalneRel.Core.Printing;
using CalneRel.Models.Database;

namespace CalneRel.Services.Printing;

/// <summary>
/// Loads a stored coupon from persistence and turns it into a printable
/// document.
///
/// <para>Read-only by construction: a reprint must have no way to mutate the
/// coupon it echoes, so this loader takes no writer, mints nothing, and may
/// be run any number of times without changing the numbering register.</para>
/// </summary>
public sealed class CouponDocumentLoader : ICouponDocumentLoader
{
    /// <summary>
    /// Packaged asset name. It is read once per process and shared by every loader instance through
    /// the static cache below.
    /// </summary>
    private const string FiscalEmblemAsset = "mf-emblem.png";

    private readonly CouponAssetStore _assets;

    /// <summary>
    /// Null is cached as well as bytes, so a missing emblem is not retried on every reprint.
    /// </summary>
    private static byte[] _emblemCache;
    /// <summary>
    /// Set after the first attempt whether it succeeded or failed. Later calls return the cached
    /// result without touching the file system.
    /// </summary>
    private static bool _emblemTried;

    public CouponDocumentLoader(CouponAssetStore assets)
    {
        _assets = assets;
    }

    public async Task<CouponDocumentLoad> LoadAsync(Transaction transaction, bool isReprintCopy)
    {
        // A null row becomes a reported problem instead of an exception, so callers handle it like
        // any other refusal.
        if (transaction == null)
            return Fail(nameof(Transaction), "No coupon was supplied.");

        // A non-null result is a reason text meaning the coupon's issuance is not committed. Such
        // a coupon is refused before its snapshot is opened.
        var committed = CouponIssuanceCommitPolicy.Validate(
            transaction.FiscalCouponTypeAtIssue,
            transaction.CorrectionEffectsAppliedUtc);
        if (committed != null)
            return Fail("IssuanceCommitted", committed);

        // The stored snapshot is the legal document; it is opened and
        // authenticated before any of its content is used.
        var opened = FiscalReceiptSnapshotSeal.Open(
            transaction.ReceiptSnapshotJson,
            transaction.ReceiptSnapshotVersion ?? 0,
            transaction.ReceiptSnapshotHash);

        // An invalid seal stops the load. Nothing from an unauthenticated snapshot reaches the
        // builder.
        if (!opened.IsValid)
            return new CouponDocumentLoad(null, [opened.Problem]);

        var snapshot = opened.Snapshot;

        // The outer row and the signed header must describe the same coupon.
        // A cell swapped in place fails here, before any pixel is printed.
        var identity = new SnapshotLinkage.CouponIdentity(
            transaction.Id.ToString("D10"),
            transaction.FiscalNumber,
            transaction.TransactionDate == default ? null : transaction.TransactionDate);

        var linkage = SnapshotLinkage.Verify(snapshot, identity);
        if (linkage != null)
            return new CouponDocumentLoad(null, [linkage]);

        // Assets are external and looked up by hash; the snapshot never
        // carried their images.
        var logo = await _assets.TryGetAsync(snapshot.BusinessLogoSha256);
        var emblem = await LoadEmblemAsync();

        var built = FiscalReceiptDocumentBuilder.Build(
            snapshot,
            logo,
            emblem,
            isReprintCopy,
            transaction.IssuedOfflineUtc.HasValue);

        // Any result type other than Ready or Blocked is reported as a generic build failure, not
        // thrown.
        return built switch
        {
            RenderResult.Ready ready => new CouponDocumentLoad(ready.Document, []),
            RenderResult.Blocked blocked => new CouponDocumentLoad(null, blocked.Problems),
            _ => Fail("Document", "The coupon document could not be built."),
        };
    }

    private static async Task<byte[]> LoadEmblemAsync()
    {
        if (_emblemTried)
            return _emblemCache;

        try
        {
            await using var stream = await FileSystem.OpenAppPackageFileAsync(FiscalEmblemAsset);
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            _emblemCache = buffer.ToArray();
        }
        catch (Exception)
        {
            _emblemCache = null;
        }
        finally
        {
            _emblemTried = true;
        }

        return _emblemCache;
    }

    private static CouponDocumentLoad Fail(string field, string reason) =>
        new(null, [new SnapshotProblem(field, reason)]);
}
