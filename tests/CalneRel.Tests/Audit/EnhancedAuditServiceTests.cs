using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using CalneRel.Services;

namespace CalneRel.Tests.Audit;

/// <summary>
/// The IAuditService MauiProgram registers (EnhancedAuditService) over the DatabaseService whose
/// audit chain is joined through UseAuditChain, on a throw-away profile (TestProfile).
/// </summary>
[Collection("ProfileEnvironment")]
public sealed class EnhancedAuditServiceTests : IDisposable
{
    private readonly TestProfile _profile = new();

    public void Dispose() => _profile.Dispose();

    [Fact]
    public async Task SystemModification_IsChainedVerifiedAndListed()
    {
        var (db, chain) = _profile.Build();
        await db.InitializeDatabaseAsync();
        // No device identity or certificate service: those only feed the export header.
        var audit = new EnhancedAuditService(db, keyStore: _profile.Keys);
        var at = DateTime.UtcNow;

        await audit.LogSystemModificationAsync("PRINTER_SETTINGS", "Paper width 80", "admin", at);

        var row = Assert.Single(await db.GetDatabaseConnection().QueryAsync<FiscalAuditLog>(
            "SELECT * FROM FiscalAuditLogs WHERE LogType = ?", "SYSTEM_MODIFICATION"));
        Assert.Equal(((long?)1, (int?)3), (row.Seq, row.ChainVersion));
        Assert.False(string.IsNullOrEmpty(row.HashValue));
        var verification = await chain.VerifyAsync();
        Assert.Equal((AuditIntegrityOutcome.Verified, 1), (verification.Verdict!.Outcome, verification.Verdict.RecordsChecked));

        var listed = Assert.Single(await audit.GetSystemLogsAsync(at.AddMinutes(-1), at.AddMinutes(1)));
        Assert.Equal((row.Id, "PRINTER_SETTINGS", "admin", "Paper width 80"),
            (listed.Id, listed.ModificationType, listed.UserId, listed.Details));
    }
}
