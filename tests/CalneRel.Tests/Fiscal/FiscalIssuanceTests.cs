using CalneRel.Core;
using CalneRel.Core.Fiscal;
using CalneRel.Models.Database;
using CalneRel.Models.Fiscal;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Licensing;
using CalneRel.Services.Notifications;
using CalneRel.Stubs.AtkServer;
using CalneRel.Tests.Ui;

namespace CalneRel.Tests.Fiscal;

/// <summary>
/// Selling, returning and the sync queue through FiscalService against the ATK stand-in
/// (stubs/AtkServer), which the app reaches through the preference atk.base_url_override. The
/// licence stays in force: each test gives the service its own ILicenseService double.
/// </summary>
[Collection("Headless")]
public sealed class FiscalIssuanceTests : IDisposable
{
    private readonly TestProfile _profile = new();
    private readonly AtkServer _atk = AtkServer.Start();

    public FiscalIssuanceTests(HeadlessAppFixture app) { }

    public void Dispose()
    {
        _atk.Dispose();
        _profile.Dispose();
    }

    private sealed record Setup(DatabaseService Db, PreferencesService Prefs, FiscalService Fiscal);

    /// <summary>The till onboarded with the stand-in, as OnboardingViewModel does it.</summary>
    private async Task<Setup> OnboardedAsync(bool licenceBlocks = false)
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        var prefs = new PreferencesService();
        await prefs.SetAsync(AtkEndpointOverride.PreferenceKey, _atk.BaseUrl);
        var http = new AtkHttpClientFactory(db);
        var certs = new FiscalCertificateService(prefs, http, _profile.Keys);
        var onboarded = await certs.OnboardBusinessAsync(new OnboardingRequest
        {
            FiscalizationNo = "0001", BusinessId = 812345678, PosId = 11, BranchId = 5130484, ApplicationId = 42,
            Environment = FiscalArtifactChannel.Current
        });
        Assert.True(onboarded.Success, onboarded.Error);
        var fiscal = new FiscalService(http, certs, db, prefs, new TillDoubles.Clock(), new TillDoubles.Offline(),
            new FiscalTransmissionLedger(db, _profile.Keys), new TillDoubles.Binding(), new TillDoubles.Licence(licenceBlocks), null,
            () => null, null, new CalneRel.Core.Updates.UpdateMaintenanceGate());
        return new Setup(db, prefs, fiscal);
    }

    private static async Task<Transaction> StoredSaleAsync(DatabaseService db)
    {
        var now = DateTime.Now;
        var sale = new Transaction
        {
            TransactionNumber = "RCP" + now.ToString("yyyyMMddHHmmssfff"), TransactionDate = now, CreatedDate = now,
            SubTotal = 10m, TaxAmount = 1.8m, TotalAmount = 11.8m, PaymentMethod = "Cash", Status = "Pending",
            IssuanceChannel = "POS", ReceiptSnapshotJson = "", ReceiptSnapshotHash = ""
        };
        var items = new List<TransactionItem>
        {
            new() { ProductCode = "KAF-01", ProductName = "Kafe", Quantity = 2m, UnitPrice = 2.5m, TaxRate = 0.18m, TaxAmount = 0.9m, TotalAmount = 5m, Unit = "cope" },
            new() { ProductCode = "UJ-02", ProductName = "Uje", Quantity = 5m, UnitPrice = 1m, TaxRate = 0.18m, TaxAmount = 0.9m, TotalAmount = 5m, Unit = "cope" },
        };
        return (await db.CreateTransactionWithItemsAsync(sale, items))!;
    }

    [Fact]
    public async Task Sale_IsSignedSentAndConfirmedByAtk()
    {
        var s = await OnboardedAsync();
        var sale = await StoredSaleAsync(s.Db);

        var response = await s.Fiscal.SubmitTransactionAsync(sale);

        Assert.True(response.Success, response.Error);
        var stored = (await s.Db.GetTransactionByIdAsync(sale.Id))!;
        Assert.Equal("Confirmed", stored.SubmissionState);
        Assert.True(stored.IsSynced);
        var registered = _atk.Coupons[stored.AtkCouponIdText!];
        Assert.Equal(registered.TransactionId, stored.AtkTransactionId);
        Assert.Equal(stored.FiscalNumber, registered.Nuikf);
        Assert.Equal(1180L, registered.TotalCents);
        Assert.Equal(1, registered.Type);
    }

    [Fact]
    public async Task Return_ReferencesTheOriginalCoupon()
    {
        var s = await OnboardedAsync();
        var sale = await StoredSaleAsync(s.Db);
        Assert.True((await s.Fiscal.SubmitTransactionAsync(sale)).Success);
        var original = (await s.Db.GetTransactionByIdAsync(sale.Id))!;
        var coffee = (await s.Db.GetTransactionItemsAsync(sale.Id)).Single(i => i.ProductCode == "KAF-01");

        var response = await s.Fiscal.ReturnTransactionAsync(original,
            new[] { new ReturnItemSelection { TransactionItemId = coffee.Id, Quantity = 1m } }, "broken cup");

        Assert.True(response.Success, response.Error);
        Assert.True(response.CouponIssued);
        var correction = (await s.Db.GetTransactionByIdAsync(response.ResultTransaction!.Id))!;
        Assert.Equal(original.Id, correction.CorrectsTransactionId);
        Assert.Equal(FiscalCouponKinds.ReturnToken, correction.FiscalCouponTypeAtIssue);
        var registered = _atk.Coupons[correction.AtkCouponIdText!];
        Assert.Equal(3, registered.Type);
        Assert.Equal(original.AtkCouponIdText, registered.ReferenceNo);
        Assert.Equal(295L, registered.TotalCents);
    }

    [Fact]
    public async Task SyncQueue_TransmitsACouponIssuedWhileAtkWasUnreachable()
    {
        var s = await OnboardedAsync();
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var closedPort = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        await s.Prefs.SetAsync(AtkEndpointOverride.PreferenceKey, $"http://127.0.0.1:{closedPort}");
        var sale = await StoredSaleAsync(s.Db);

        var offline = await s.Fiscal.SubmitTransactionAsync(sale);
        Assert.False(offline.Success);
        Assert.True(offline.IsNetworkFailure && offline.SafeToRetry);
        Assert.Equal(FiscalTransportOutcome.DefinitelyNotSent, offline.TransportOutcome);

        await s.Prefs.SetAsync(AtkEndpointOverride.PreferenceKey, _atk.BaseUrl);
        var centre = new NotificationCenter(s.Db.GetConnection, () => DateTime.UtcNow);
        var sync = new SyncService(s.Db, s.Fiscal, null!, new TillDoubles.Offline(), centre);
        var queued = await sync.GetUnsyncedTransactionsAsync();
        Assert.Contains(queued, t => t.Id == sale.Id);

        Assert.Equal(1, (await sync.SyncAllTransactionsAsync()).SyncedCount);
        var stored = (await s.Db.GetTransactionByIdAsync(sale.Id))!;
        Assert.Equal("Confirmed", stored.SubmissionState);
        Assert.Equal(_atk.Coupons[stored.AtkCouponIdText!].TransactionId, stored.AtkTransactionId);
        Assert.DoesNotContain(await sync.GetUnsyncedTransactionsAsync(), t => t.Id == sale.Id);
        // The emptied queue raises the recovery notice, which tells how many coupons went.
        var notice = Assert.Single(await centre.GetRecentEventsAsync(new User { Id = 1, Role = "Admin" }, 10),
            n => n.Type == nameof(NotificationType.SyncRecovered));
        Assert.Equal(string.Format(AppResources.NotifSyncRecoveredBody, 1), NotificationTextRenderer.Render(notice).Body);
    }

    [Fact]
    public async Task WithoutLicence_NoNewCouponIsIssued()
    {
        var s = await OnboardedAsync(licenceBlocks: true);
        var sale = await StoredSaleAsync(s.Db);

        var response = await s.Fiscal.SubmitTransactionAsync(sale);

        Assert.False(response.Success);
        Assert.False(response.CouponIssued);
        Assert.Equal("LICENSE_MISSING", response.DependencyCode);
        Assert.Empty(_atk.Coupons);
        Assert.True(string.IsNullOrEmpty((await s.Db.GetTransactionByIdAsync(sale.Id))!.FiscalNumber));
    }
    [Fact]
    public async Task Return_OfMoreThanWasSold_IsRefusedBeforeAnythingIsSent()
    {
        var s = await OnboardedAsync();
        var sale = await StoredSaleAsync(s.Db);
        Assert.True((await s.Fiscal.SubmitTransactionAsync(sale)).Success);
        var original = (await s.Db.GetTransactionByIdAsync(sale.Id))!;
        var coffee = (await s.Db.GetTransactionItemsAsync(sale.Id)).Single(i => i.ProductCode == "KAF-01");

        var response = await s.Fiscal.ReturnTransactionAsync(original,
            new[] { new ReturnItemSelection { TransactionItemId = coffee.Id, Quantity = 3m } }, "too many");

        Assert.False(response.CouponIssued);
        Assert.Equal("CORRECTION_QUANTITY", response.DependencyCode);
        Assert.Single(_atk.Coupons);
    }

    [Fact]
    public async Task CouponRefusedByAtk_IsRejectedAndNotQueuedForResend()
    {
        var s = await OnboardedAsync();
        // Another ATK that never issued this till's certificate refuses its coupons.
        using var other = AtkServer.Start();
        await s.Prefs.SetAsync(AtkEndpointOverride.PreferenceKey, other.BaseUrl);
        var sale = await StoredSaleAsync(s.Db);

        var response = await s.Fiscal.SubmitTransactionAsync(sale);

        Assert.False(response.Success);
        Assert.Equal(FiscalTransportOutcome.Rejected, response.TransportOutcome);
        Assert.False(response.SafeToRetry);
        Assert.Equal("Rejected", (await s.Db.GetTransactionByIdAsync(sale.Id))!.SubmissionState);
        Assert.Empty(other.Coupons);
        var sync = new SyncService(s.Db, s.Fiscal, null!, new TillDoubles.Offline());
        Assert.DoesNotContain(await sync.GetUnsyncedTransactionsAsync(), t => t.Id == sale.Id);
    }
    [Fact]
    public async Task Return_FromAnotherPos_IsRefusedByTheOwnershipRule()
    {
        var s = await OnboardedAsync();
        var sale = await StoredSaleAsync(s.Db);
        Assert.True((await s.Fiscal.SubmitTransactionAsync(sale)).Success);
        var original = (await s.Db.GetTransactionByIdAsync(sale.Id))!;
        var coffee = (await s.Db.GetTransactionItemsAsync(sale.Id)).Single(i => i.ProductCode == "KAF-01");
        await s.Prefs.SetAsync("fiscal_pos_id", "12");

        var response = await s.Fiscal.ReturnTransactionAsync(original,
            new[] { new ReturnItemSelection { TransactionItemId = coffee.Id, Quantity = 1m } }, "other till");

        Assert.False(response.CouponIssued);
        Assert.Equal("CORRECTION_SCOPE_POS_MISMATCH", response.DependencyCode);
        Assert.Single(_atk.Coupons);
    }
    [Fact]
    public async Task Cancellation_ReversesTheWholeCouponAtAtk()
    {
        var s = await OnboardedAsync();
        var sale = await StoredSaleAsync(s.Db);
        Assert.True((await s.Fiscal.SubmitTransactionAsync(sale)).Success);
        var original = (await s.Db.GetTransactionByIdAsync(sale.Id))!;

        var response = await s.Fiscal.CancelTransactionAsync(original, "wrong customer");

        Assert.True(response.Success, response.Error);
        var correction = (await s.Db.GetTransactionByIdAsync(response.ResultTransaction!.Id))!;
        Assert.Equal(FiscalCouponKinds.CancelToken, correction.FiscalCouponTypeAtIssue);
        Assert.Equal(-11.8m, correction.TotalAmount);
        var registered = _atk.Coupons[correction.AtkCouponIdText!];
        Assert.Equal(2, registered.Type);
        Assert.Equal(original.AtkCouponIdText, registered.ReferenceNo);
        Assert.Equal(1180L, registered.TotalCents);
    }
    [Fact]
    public async Task Onboarding_GivesACertificateNamingTheBusiness()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        var prefs = new PreferencesService();
        await prefs.SetAsync(AtkEndpointOverride.PreferenceKey, _atk.BaseUrl);
        var certs = new FiscalCertificateService(prefs, new AtkHttpClientFactory(db), _profile.Keys);
        Assert.False(await certs.IsOnboardedAsync());

        var result = await certs.OnboardBusinessAsync(new OnboardingRequest
        {
            FiscalizationNo = "0001", BusinessId = 812345678, PosId = 11, BranchId = 5130484, ApplicationId = 42
        });

        Assert.True(result.Success, result.Error);
        Assert.True(await certs.IsOnboardedAsync());
        var status = await certs.GetCertificateStatusAsync();
        Assert.False(status.IsExpired);
        Assert.Equal(new FiscalConfigIdentity(812345678, 11, 5130484), await certs.GetCertificateIdentityAsync());
        Assert.False((await certs.EvaluateConfiguredIdentityAsync(new FiscalConfigIdentity(812345678, 12, 5130484))).IsMatch);
    }
}
