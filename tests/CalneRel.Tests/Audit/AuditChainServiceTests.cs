/*
 * Tests the audit chain and the integrity sweep on a real DatabaseService from TestProfile. The
 * chain test appends three audit rows through AuditChainWrite and verifies them. It then edits the
 * second row with raw SQL and expects the verifier to name that row as the first broken one. The
 * sweep tests create a sale dated yesterday and run SweepOnceAsync to pin that day. They then
 * change the sale's total or move it to today and expect the next sweep to report the day's tip as
 * changed. A DispatchProxy records IAuditService calls so the tamper alarm can be checked.
 */
using System.Reflection;
using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Interfaces;

namespace CalneRel.Tests.Audit;

/// <summary>
/// The audit chain and the integrity sweep over a DatabaseService on a throw-away profile
/// (TestProfile).
/// </summary>
[Collection("ProfileEnvironment")]
public sealed class AuditChainServiceTests : IDisposable
{
    private readonly TestProfile _profile = new();

    public void Dispose() => _profile.Dispose();

    private (DatabaseService Db, AuditChainService Chain) Build() => _profile.Build();

    [Fact]
    public async Task Chain_AppendsAndVerifiesEntries_AndFindsAnEditedRow()
    {
        var (db, chain) = Build();
        // The database is initialised first, after which the chain must accept an append straight
        // away.
        await db.InitializeDatabaseAsync();
        Assert.Equal(AuditChainAppendRefusal.None, await chain.CheckAppendableAsync());

        for (var i = 1; i <= 3; i++)
        {
            // AppendRequiredAsync gets the chain through a delegate read from db at call time.
            await AuditChainWrite.AppendRequiredAsync(() => db.AuditChain, new FiscalAuditLog
            {
                LogType = "SYSTEM_MODIFICATION", Timestamp = DateTime.UtcNow, ModificationType = "PRINTER_SETTINGS",
                Details = $"Paper width {i}", Username = "admin", Success = true,
            });
        }

        // All three appended rows are checked and verified on an active chain.
        var intact = await chain.VerifyAsync();
        Assert.Equal((true, AuditChainActivationState.Active, AuditIntegrityOutcome.Verified, 3),
            (intact.Activated, intact.State, intact.Verdict!.Outcome, intact.Verdict.RecordsChecked));

        var conn = db.GetDatabaseConnection();
        // Seq 2 is the middle of the three rows; Assert.Single requires exactly one row with that
        // seq.
        var second = Assert.Single(await conn.QueryAsync<FiscalAuditLog>("SELECT * FROM FiscalAuditLogs WHERE Seq = 2"));
        // Edits the row through raw SQL, outside the chain's own writers.
        await conn.ExecuteAsync("UPDATE FiscalAuditLogs SET Details = ? WHERE Id = ?", "Paper width 80", second.Id);

        var edited = await chain.VerifyAsync();
        // Verification fails with BrokenRow at the edited row's id.
        Assert.Equal((AuditIntegrityOutcome.Failed, AuditIntegrityReason.BrokenRow, second.Id),
            (edited.Verdict!.Outcome, edited.Verdict.Reason, edited.Verdict.FirstBrokenId));
        Assert.Equal(AuditChainVerdictCase.Broken,
            AuditChainVerdictPresentation.Describe(edited.Activated, edited.State, edited.Verdict.Outcome));
    }

    [Fact]
    public async Task IntegritySweep_PinsYesterday_ThenReportsAndAlarmsOnAnEditedSale()
    {
        var (db, _) = Build();
        // DispatchProxy implements IAuditService at run time, and RecordingAudit records each call
        // made on it.
        var audit = DispatchProxy.Create<IAuditService, RecordingAudit>();
        var sweep = new IntegrityService(db, audit, new TimeService(new AtkHttpClientFactory(db)));
        // The sale is dated yesterday, the day the sweep is expected to pin.
        var yesterday = DateTime.Today.AddDays(-1);
        var sale = await db.CreateTransactionAsync(new Transaction
        {
            TransactionNumber = "RCP-1", TransactionDate = yesterday.AddHours(10), CreatedDate = yesterday.AddHours(10),
            SubTotal = 10m, TaxAmount = 1.8m, TotalAmount = 11.8m, PaymentMethod = "Cash", Status = "Fiscalized",
        });

        var pinned = await sweep.SweepOnceAsync();
        // The first sweep pins the day and hashes its one sale.
        Assert.Equal((true, 1), (pinned.Ok, pinned.TransactionsHashed));

        // The total is altered through raw SQL after the day was pinned.
        await db.GetDatabaseConnection().ExecuteAsync("UPDATE \"Transaction\" SET TotalAmount = ? WHERE Id = ?", 1.18m, sale!.Id);

        var changed = await sweep.SweepOnceAsync();
        Assert.False(changed.Ok);
        Assert.False(sweep.LastSweepOk);
        // The mismatch detail starts with the pinned day in yyyy-MM-dd form.
        Assert.StartsWith($"Day {yesterday:yyyy-MM-dd} tip changed", changed.MismatchDetail);
        // The proxy is cast back through object to reach its call list; the alarm is a
        // LogErrorAsync call whose first argument is the tamper code.
        Assert.Contains(((RecordingAudit)(object)audit).Calls,
            c => c.Method == nameof(IAuditService.LogErrorAsync) && Equals(c.Args[0], "INTEGRITY_TAMPER_DETECTED"));
    }

    [Fact]
    public async Task IntegritySweep_ReportsAPinnedDayThatLostItsOnlySale()
    {
        var (db, _) = Build();
        var audit = DispatchProxy.Create<IAuditService, RecordingAudit>();
        var sweep = new IntegrityService(db, audit, new TimeService(new AtkHttpClientFactory(db)));
        var yesterday = DateTime.Today.AddDays(-1);
        var sale = await db.CreateTransactionAsync(new Transaction
        {
            TransactionNumber = "RCP-1", TransactionDate = yesterday.AddHours(10), CreatedDate = yesterday.AddHours(10),
            SubTotal = 10m, TaxAmount = 1.8m, TotalAmount = 11.8m, PaymentMethod = "Cash", Status = "Fiscalized",
        });
        Assert.True((await sweep.SweepOnceAsync()).Ok);

        // Moving the only sale to today leaves yesterday with no sales, so the pinned day's tip no
        // longer matches.
        await db.GetDatabaseConnection().ExecuteAsync("UPDATE \"Transaction\" SET TransactionDate = ? WHERE Id = ?", DateTime.Today.AddHours(10), sale!.Id);

        var changed = await sweep.SweepOnceAsync();
        Assert.False(changed.Ok);
        Assert.StartsWith($"Day {yesterday:yyyy-MM-dd} tip changed", changed.MismatchDetail);
    }

    /// <summary>Records the alarms the sweep raises.</summary>
    public class RecordingAudit : DispatchProxy
    {
        /// <summary>
        /// Each invoked method's name with its arguments, in call order.
        /// </summary>
        public List<(string Method, object?[] Args)> Calls { get; } = new();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Null args become an empty array, so Args is never null.
            Calls.Add((method!.Name, args ?? []));
            // Only members returning a plain Task are supported; any other return type throws with
            // the method's name.
            return method.ReturnType == typeof(Task) ? Task.CompletedTask : throw new NotSupportedException(method.Name);
        }
    }
}
