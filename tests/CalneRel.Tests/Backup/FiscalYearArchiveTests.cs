/*
 * Archives a closed fiscal year out of the live tables through FiscalYearArchiveService, on a
 * profile whose transmission ledger is started before the service is built. Coupons are inserted
 * straight into the database with dates around the year boundary, so the archive's counts show
 * which rows were picked. Preflight lists the blockers that stop an archive: an existing archive
 * for the year, unsent coupons and pending corrections. Purging a sealed, verified archive deletes
 * that year's transactions and items, and afterwards the database's append-only rule refuses any
 * other delete.
 */
using CalneRel.Core.Archival;
using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Archival;

namespace CalneRel.Tests.Backup;

/// <summary>
/// Fiscal-year archives through FiscalYearArchiveService as MauiProgram builds it, on a throw-away
/// profile: a closed year is copied into its own encrypted file, sealed and verified.
/// </summary>
[Collection("ProfileEnvironment")]
public sealed class FiscalYearArchiveTests : IDisposable
{
    /// <summary>
    /// A past year; coupons dated ClosedYear + 1 fall outside it and must stay in the live tables.
    /// </summary>
    private const int ClosedYear = 2020;
    private readonly TestProfile _profile = new();

    public void Dispose() => _profile.Dispose();

    /// <summary>
    /// Opens the database, builds and starts a ledger anchored in the profile's key store, then
    /// builds the archive service over that ledger.
    /// </summary>
    private async Task<(DatabaseService Db, FiscalYearArchiveService Archives)> BuildAsync()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        // MauiProgram's ledger with its anchor, started as App starts it.
        var ledger = new FiscalTransmissionLedger(db, _profile.Keys, null, new TransmissionLedgerAnchorService(
            new SecureStoreAuditChainAnchorStore(_profile.Keys, AuditChainKind.TransmissionLedger)));
        await ledger.StartAsync();
        return (db, new FiscalYearArchiveService(db, new PreferencesService(), ledger, _profile.Keys));
    }

    /// <summary>
    /// Inserts one transaction with one item of 10; the item's TransactionId relies on InsertAsync
    /// having filled t.Id for the new row.
    /// </summary>
    private static async Task AddCouponAsync(DatabaseService db, string number, DateTime date, string state)
    {
        var conn = db.GetDatabaseConnection();
        var t = new Transaction
        {
            TransactionNumber = number, TransactionDate = date, TotalAmount = 10m, SubmissionState = state,
            Status = "Completed", IssuanceChannel = "Local",
        };
        await conn.InsertAsync(t);
        await conn.InsertAsync(new TransactionItem
        {
            TransactionId = t.Id, ProductCode = "P1", ProductName = "Bukë", Quantity = 1, UnitPrice = 10m,
        });
    }

    [Fact]
    public async Task ClosedFiscalYear_IsArchivedIntoItsOwnFile_AndVerifies()
    {
        var (db, archives) = await BuildAsync();
        // C-2 sits in the last minute of 2020 and C-3 at the first instant of 2021, so only C-1
        // and C-2 belong to the archived year.
        await AddCouponAsync(db, "C-1", new DateTime(ClosedYear, 3, 1, 10, 0, 0), "Confirmed");
        await AddCouponAsync(db, "C-2", new DateTime(ClosedYear, 12, 31, 23, 59, 0), "Confirmed");
        await AddCouponAsync(db, "C-3", new DateTime(ClosedYear + 1, 1, 1, 0, 0, 0), "Confirmed");

        // Passing "admin" as the acting user; the second test calls the same method without one.
        var result = await archives.CreateArchiveAsync(ClosedYear, "admin");

        // The failure message shows the error or, when creation stopped at preflight, its summary.
        Assert.True(result.Created, result.Error ?? result.Preflight?.Summary);
        Assert.Equal(2, result.Archive!.TransactionCount);
        Assert.Equal(2, result.Archive.TransactionItemCount);
        Assert.True(result.Archive.IsEncrypted);
        Assert.True(File.Exists(result.Archive.FilePath));
        // The first 15 bytes are not the plain SQLite header text, which shows the archive file is
        // not an unencrypted database.
        Assert.NotEqual("SQLite format 3", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(result.Archive.FilePath)[..15]));

        // Verification compares the archive against what was sealed; any differences come back as
        // Mismatches.
        var verify = await archives.VerifyArchiveAsync(result.Archive.Id);
        Assert.True(verify.Ok, string.Join("; ", verify.Mismatches));
        Assert.Single(await archives.ListArchivesAsync());
    }

    [Fact]
    public async Task SealedYear_IsNotOfferedForArchivingAgain()
    {
        var (db, archives) = await BuildAsync();
        await AddCouponAsync(db, "C-1", new DateTime(ClosedYear, 5, 1), "Confirmed");
        // The first archive of the year is created, so the preflight below sees it.
        Assert.True((await archives.CreateArchiveAsync(ClosedYear)).Created);

        // Preflight reports blockers without creating anything.
        var again = await archives.PreflightAsync(ClosedYear);

        Assert.False(again.Allowed);
        Assert.Contains(ArchiveBlocker.ArchiveAlreadyExists, again.Blockers);
    }

    [Fact]
    public async Task YearWithUnsentOrOpenCorrections_IsBlocked()
    {
        var (db, archives) = await BuildAsync();
        // A coupon still NotSent in the year raises NotSentCoupons.
        await AddCouponAsync(db, "C-1", new DateTime(ClosedYear, 5, 1), "NotSent");
        var conn = db.GetDatabaseConnection();
        // The other row in the year is the RETURN coupon type, which the test expects to raise
        // PendingCorrections.
        await conn.InsertAsync(new Transaction
        {
            TransactionNumber = "R-1", TransactionDate = new DateTime(ClosedYear, 6, 1), SubmissionState = "Confirmed",
            Status = "Completed", IssuanceChannel = "Local", FiscalCouponTypeAtIssue = "RETURN",
        });

        var preflight = await archives.PreflightAsync(ClosedYear);

        Assert.False(preflight.Allowed);
        Assert.Contains(ArchiveBlocker.NotSentCoupons, preflight.Blockers);
        Assert.Contains(ArchiveBlocker.PendingCorrections, preflight.Blockers);
        // Creation runs the same checks and refuses too.
        Assert.False((await archives.CreateArchiveAsync(ClosedYear)).Created);
    }

    [Fact]
    public async Task PurgeOfASealedVerifiedYear_RemovesThatYearsRows_AndEveryOtherDeleteStaysRefused()
    {
        var (db, archives) = await BuildAsync();
        await AddCouponAsync(db, "C-1", new DateTime(ClosedYear, 3, 1, 10, 0, 0), "Confirmed");
        await AddCouponAsync(db, "C-2", new DateTime(ClosedYear + 1, 1, 1, 0, 0, 0), "Confirmed");
        var archive = (await archives.CreateArchiveAsync(ClosedYear)).Archive!;

        // Purge is allowed here because the archive was just created and sealed.
        var purge = await archives.PurgeArchiveAsync(archive.Id, "admin");

        Assert.True(purge.Purged, purge.Error);
        // Only C-1 is in 2020, so one transaction is deleted and C-2 stays.
        Assert.Equal(1, purge.TransactionsDeleted);
        Assert.Equal(FiscalYearArchiveState.Purged, purge.Archive!.State);
        var conn = db.GetDatabaseConnection();
        var left = Assert.Single(await conn.Table<Transaction>().ToListAsync());
        Assert.Equal("C-2", left.TransactionNumber);
        // The one item left is C-2's, so C-1's item went with it.
        Assert.Equal(left.Id, Assert.Single(await conn.Table<TransactionItem>().ToListAsync()).TransactionId);
        // The append-only rule holds again once the purge is done.
        var refused = await Assert.ThrowsAsync<SQLite.SQLiteException>(() =>
            conn.ExecuteAsync("DELETE FROM TransactionItems WHERE TransactionId = ?", left.Id));
        // The trigger's message names the append-only rule.
        Assert.Contains("append-only", refused.Message);
        // A delete through the ORM is refused as well as raw SQL.
        await Assert.ThrowsAsync<SQLite.SQLiteException>(() => conn.DeleteAsync(left));
    }
}
