/*
 * Builds DashboardViewModel over the program's database on a throw-away profile and checks the
 * metrics it computes when initialized. Two transactions dated now are stored, one confirmed and
 * one rejected. The test checks that only the confirmed one counts towards today's sales while
 * both appear in recent activity. InitializeAsync runs on the headless app's main thread. The
 * doubles return empty or missing results for the reads and throw NotSupportedException for
 * everything else, so any unexpected call fails the test.
 */
using CalneRel.Core;
using CalneRel.Core.Licensing;
using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Licensing;
using CalneRel.Tests.Ui;
using CalneRel.ViewModels;

namespace CalneRel.Tests.Reports;

/// <summary>
/// The dashboard's metrics over the program's DatabaseService on a throw-away profile. The sync
/// queue, certificate and licence are other areas' parts: the view model gets doubles reporting an
/// empty queue, no certificate and no licence. The view model reads Connectivity, so it runs in
/// the headless app.
/// </summary>
[Collection("Headless")]
public sealed class DashboardViewModelTests : IDisposable
{
    private readonly TestProfile _profile = new();
    private readonly HeadlessAppFixture _app;

    public DashboardViewModelTests(HeadlessAppFixture app) => _app = app;

    public void Dispose() => _profile.Dispose();

    [Fact]
    public async Task Dashboard_ShowsTodaysMetricsAndRecentActivity()
    {
        var db = _profile.Database();
        var now = DateTime.Now;
        // Net and tax are split from the gross at 18%: 11.8 gives 10 + 1.8, and 23.6 gives 20 +
        // 3.6.
        foreach (var (number, total, status) in new[] { ("RCP-1", 11.8m, "Fiscalized"), ("RCP-2", 23.6m, "Failed") })
        {
            await db.CreateTransactionWithItemsAsync(new Transaction
            {
                TransactionNumber = number, TransactionDate = now, CreatedDate = now, SubTotal = total / 1.18m,
                TaxAmount = total - total / 1.18m, TotalAmount = total, PaymentMethod = "Cash", Status = status,
                SubmissionState = status == "Fiscalized" ? "Confirmed" : "Rejected", CustomerName = "Person Fizik",
            }, new List<TransactionItem>
            {
                new() { ProductCode = "KAF-01", ProductName = "Kafe", Quantity = 1m, UnitPrice = total, TaxRate = 0.18m, TotalAmount = total },
            });
        }

        // The dependencies passed as null! must not be used by InitializeAsync, since any call on
        // one would throw.
        var vm = new DashboardViewModel(db, new EmptyQueue(), null!, new RecordingAlerts(),
            new CertStatusViewModel(new NoCertificate()), new LicenseStatusViewModel(new NoLicence()), null!, null!);
        await _app.OnMainThread(async () => { await vm.InitializeAsync(); return true; });

        // The rejected coupon was never issued: it is not in today's sales, only in the activity list.
        Assert.Equal(1, vm.TodayTransactions);
        // Only RCP-1's 11.8 counts; RCP-2's 23.6 is left out of revenue.
        Assert.Equal(11.8m, vm.TodayRevenue);
        Assert.Equal(0, vm.TodayReturns);
        Assert.Equal(2, vm.RecentActivities.Count);
        // The rejected coupon's activity entry must use this accent color. Both sides go through
        // ToArgbHex, so the comparison uses one format.
        Assert.Contains(vm.RecentActivities, a => a.Title.Contains("RCP-2") && a.AccentColor.ToArgbHex() == Microsoft.Maui.Graphics.Color.FromArgb("#ffb4ab").ToArgbHex());
        // Zero because EmptyQueue returns no unsynced transactions.
        Assert.Equal(0, vm.UnsyncedCount);
        // Closes the database connection the test used before the profile is disposed.
        await db.GetDatabaseConnection().CloseAsync();
    }

    private sealed class EmptyQueue : ISyncService
    {
        /// <summary>
        /// Subscriptions are ignored, so the view model never receives a state change.
        /// </summary>
        public event EventHandler? SyncStateChanged { add { } remove { } }
        public Task<SyncResult> SyncAllTransactionsAsync() => throw new NotSupportedException();
        public Task<bool> SyncTransactionAsync(int transactionId) => throw new NotSupportedException();
        public Task<List<Transaction>> GetUnsyncedTransactionsAsync() => Task.FromResult(new List<Transaction>());
        public Task<SyncResult> RetryFailedSyncsAsync() => throw new NotSupportedException();
        public Task<List<Transaction>> GetReconciliationPendingAsync(int maxItems = 50) => Task.FromResult(new List<Transaction>());
        public Task<int> GetReconciliationPendingCountAsync() => Task.FromResult(0);
        public Task<SyncStatus> GetLastSyncStatusAsync() => Task.FromResult(new SyncStatus());
        public Task<bool> MarkTransactionAsSyncedAsync(int transactionId, string fiscalNumber) => throw new NotSupportedException();
        public Task<SyncStatistics> GetSyncStatisticsAsync() => throw new NotSupportedException();
        public bool IsSyncInProgress => false;
        public void StartAutoSyncLoop(TimeSpan interval) { }
        public void WakeAutoSync() { }
    }

    private sealed class NoCertificate : IFiscalCertificateService
    {
        public Task<bool> IsOnboardedAsync() => Task.FromResult(false);
        public Task<CertificateStatus> GetCertificateStatusAsync() => Task.FromResult(new CertificateStatus());
        public Task<FiscalConfigIdentity?> GetCertificateIdentityAsync() => Task.FromResult<FiscalConfigIdentity?>(null);
        /// <summary>
        /// There is no certificate identity, so the configured identity is evaluated against null.
        /// </summary>
        public Task<FiscalIdentityCheck> EvaluateConfiguredIdentityAsync(FiscalConfigIdentity configured) =>
            Task.FromResult(FiscalIdentityGuard.Evaluate(null, configured));
        public Task<OnboardingResult> OnboardBusinessAsync(OnboardingRequest request) => throw new NotSupportedException();
    }

    private sealed class NoLicence : ILicenseService
    {
        public Task<LicenseUiStatus> GetStatusAsync() => Task.FromResult(new LicenseUiStatus { State = LicenseState.Missing });
        public Task<LicenseImportResult> ImportAsync(string tokenText) => throw new NotSupportedException();
        public Task<LicenseUiStatus> RemoveAsync() => throw new NotSupportedException();
        /// <summary>
        /// Issuance is reported as blocked with LICENSE_MISSING, which agrees with the Missing
        /// state above.
        /// </summary>
        public Task<LicenseIssuanceDecision> EvaluateForIssuanceAsync(LicenseClockInputs? clock = null) =>
            Task.FromResult(new LicenseIssuanceDecision { Block = true, Code = "LICENSE_MISSING" });
    }
}
