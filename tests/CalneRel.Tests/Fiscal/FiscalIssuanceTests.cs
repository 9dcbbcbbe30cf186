/*
 * Drives FiscalService end to end against an in-process ATK server. Each test builds a fresh
 * profile, onboards the till for a certificate, stores a sale and submits it, then checks both the
 * stored transaction and the coupon the server registered. Returns and cancellations go out as
 * coupons that reference the original. Returns beyond what is left, cancelling a partly returned
 * sale and returns from another POS are refused before anything is sent. A sale sent while ATK is
 * unreachable stays queued for SyncService. A refused coupon is marked Rejected and leaves the
 * queue, and a reply without a transaction id counts as possibly sent; both raise notifications
 * whose rendered text is checked.
 */
using CalneRel.Core;
using CalneRel.Core.Fiscal;
using CalneRel.Core.Fiscal.Document;
using CalneRel.Core.Printing;
using CalneRel.Models.Database;
using CalneRel.Models.Fiscal;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Licensing;
using CalneRel.Services.Notifications;
using CalneRel.Services.Printing;
using CalneRel.Stubs.AtkServer;
using CalneRel.Tests.Print;
using CalneRel.Tests.Ui;
using CalneRel.ViewModels;

namespace CalneRel.Tests.Fiscal;

/// <summary>
/// Selling, returning, cancelling and the sync queue through FiscalService against the ATK stand-in
/// (stubs/AtkServer), which the app reaches through the preference atk.base_url_override, with the
/// program's snapshot factory and notification center. The licence stays in force: each test gives
/// the service its own ILicenseService double.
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

    /// <summary>
    /// What OnboardedAsync hands back: the services the tests drive and inspect.
    /// </summary>
    internal sealed record Setup(DatabaseService Db, PreferencesService Prefs, FiscalService Fiscal, ReceiptSnapshotFactory Snapshots);

    /// <summary>The till onboarded with the stand-in, as OnboardingViewModel does it.</summary>
    private async Task<Setup> OnboardedAsync(bool licenceBlocks = false)
    {
        // The same profile's database and key store back every service built below.
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        var prefs = new PreferencesService();
        // Set before onboarding because the certificate request goes to whatever URL this
        // preference holds.
        await prefs.SetAsync(AtkEndpointOverride.PreferenceKey, _atk.BaseUrl);
        var http = new AtkHttpClientFactory(db);
        var certs = new FiscalCertificateService(prefs, http, _profile.Keys);
        // Onboarding requests and stores the till's certificate, which later submissions use. The
        // identity 812345678 / 11 / 5130484 is the one the ownership and onboarding tests compare
        // against.
        var onboarded = await certs.OnboardBusinessAsync(new OnboardingRequest
        {
            FiscalizationNo = "0001", BusinessId = 812345678, PosId = 11, BranchId = 5130484, ApplicationId = 42,
            Environment = FiscalArtifactChannel.Current
        });
        Assert.True(onboarded.Success, onboarded.Error);
        // Declared null first because FiscalService takes a callback for the snapshot factory,
        // while the factory itself needs the fiscal service. The lambda reads the variable only
        // when it is called, after it is assigned below.
        ReceiptSnapshotFactory? snapshots = null;
        // licenceBlocks goes into the licence double, so one flag decides whether issuance is
        // allowed.
        var fiscal = new FiscalService(http, certs, db, prefs, new TillDoubles.Clock(), new TillDoubles.Offline(),
            new FiscalTransmissionLedger(db, _profile.Keys), new TillDoubles.Binding(), new TillDoubles.Licence(licenceBlocks), null,
            () => snapshots, new NotificationCenter(() => db.GetConnection(), () => DateTime.UtcNow),
            new CalneRel.Core.Updates.UpdateMaintenanceGate());
        snapshots = new ReceiptSnapshotFactory(prefs, db, fiscal, new CouponAssetStore(ProfilePaths.DataDirectory));
        return new Setup(db, prefs, fiscal, snapshots);
    }

    internal static async Task<Transaction> StoredSaleAsync(DatabaseService db, params TransactionItem[] lines)
    {
        var now = DateTime.Now;
        // With no lines given, two default lines are used: 2 × 2.50 and 5 × 1.00 net, each 5.00
        // net with 0.90 VAT.
        var items = lines.Length > 0 ? lines.ToList() : new List<TransactionItem>
        {
            new() { ProductCode = "KAF-01", ProductName = "Kafe", Quantity = 2m, UnitPrice = 2.5m, TaxRate = 0.18m, TaxAmount = 0.9m, TotalAmount = 5m, Unit = "cope" },
            new() { ProductCode = "UJ-02", ProductName = "Uje", Quantity = 5m, UnitPrice = 1m, TaxRate = 0.18m, TaxAmount = 0.9m, TotalAmount = 5m, Unit = "cope" },
        };
        // Totals are derived from the lines: 10.00 net, 1.80 VAT and 11.80 gross. The number
        // carries the time to the millisecond, so sales stored one after another get different
        // numbers.
        var sale = new Transaction
        {
            TransactionNumber = "RCP" + now.ToString("yyyyMMddHHmmssfff"), TransactionDate = now, CreatedDate = now,
            SubTotal = items.Sum(i => i.TotalAmount), TaxAmount = items.Sum(i => i.TaxAmount),
            TotalAmount = items.Sum(i => i.TotalAmount + i.TaxAmount), PaymentMethod = "Cash", Status = "Pending",
            IssuanceChannel = "POS", ReceiptSnapshotJson = "", ReceiptSnapshotHash = ""
        };
        // Stored only: Pending, with no fiscal number and an empty snapshot, so a test can submit
        // it or stage it by hand.
        return (await db.CreateTransactionWithItemsAsync(sale, items))!;
    }

    /// <summary>A sale confirmed by ATK and sealed with its gross prices, as the till's checkout does it.</summary>
    internal static async Task<Transaction> IssuedSaleAsync(Setup s, params TransactionItem[] lines)
    {
        var sale = await StoredSaleAsync(s.Db, lines);
        Assert.True((await s.Fiscal.SubmitTransactionAsync(sale)).Success);
        var items = await s.Db.GetTransactionItemsAsync(sale.Id);
        // Gross unit prices are rebuilt from net price and rate, e.g. 2.50 × 1.18 = 2.95, and
        // passed to the snapshot capture with the items.
        Assert.True(await s.Snapshots.CaptureAsync(sale, items, items.Select(i => (decimal?)FiscalMath.NormalizeUnitPrice(i.UnitPrice * (1 + i.TaxRate))).ToList(),
            FiscalDocumentKind.Sale));
        // Read back so the caller sees the fields written by submission and capture.
        return (await s.Db.GetTransactionByIdAsync(sale.Id))!;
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
        // The server keeps its coupons by coupon id, the same text the sale stores, so one lookup
        // joins both records.
        var registered = _atk.Coupons[stored.AtkCouponIdText!];
        Assert.Equal(registered.TransactionId, stored.AtkTransactionId);
        Assert.Equal(stored.FiscalNumber, registered.Nuikf);
        // 11.80 gross goes over the wire as 1180 cents. The sale is type 1; the return and cancel
        // tests see 3 and 2.
        Assert.Equal(1180L, registered.TotalCents);
        Assert.Equal(1, registered.Type);
    }

    [Fact]
    public async Task Return_ReferencesTheOriginalCoupon_AndNoMoreIsReturnedThanWasSold()
    {
        var s = await OnboardedAsync();
        // 2 x 1.20 gross at 18%: the line's net 2.03 and VAT 0.37 do not halve into a 1.20 share.
        var original = await IssuedSaleAsync(s, new TransactionItem { ProductCode = "KAF-01", ProductName = "Kafe", Quantity = 2m,
            UnitPrice = FiscalMath.GrossToNetUnitPrice(1.2m, 0.18m), TaxRate = 0.18m, TaxAmount = 0.37m, TotalAmount = 2.03m, Unit = "cope" });
        // One line, so Single also checks that the sale was stored with exactly the line given.
        var coffee = Assert.Single(await s.Db.GetTransactionItemsAsync(original.Id));

        // The returns page refunds the line's proportional share, 1.20.
        var response = await s.Fiscal.ReturnTransactionAsync(original,
            new[] { new ReturnItemSelection { TransactionItemId = coffee.Id, Quantity = 1m } }, "broken cup", refundLines: new[] { ("Cash", 1.2m) });

        Assert.True(response.Success, response.Error);
        Assert.True(response.CouponIssued);
        var correction = (await s.Db.GetTransactionByIdAsync(response.ResultTransaction!.Id))!;
        // The correction is a new transaction that points back at the sale it corrects.
        Assert.Equal(original.Id, correction.CorrectsTransactionId);
        Assert.Equal(FiscalCouponKinds.ReturnToken, correction.FiscalCouponTypeAtIssue);
        var registered = _atk.Coupons[correction.AtkCouponIdText!];
        Assert.Equal(3, registered.Type);
        // The return coupon names the original coupon as its reference.
        Assert.Equal(original.AtkCouponIdText, registered.ReferenceNo);
        // One cup of 1.20 gross is 120 cents.
        Assert.Equal(120L, registered.TotalCents);
        Assert.Equal(FiscalDocumentKind.Return, CouponFixtures.DocumentBehindGate(correction).Kind);
        // The returned quantity is kept on the original line, and the next return is checked
        // against it.
        Assert.Equal(1m, (await s.Db.GetTransactionItemsAsync(original.Id)).Single(i => i.Id == coffee.Id).ReturnedQuantity);

        // One cup of the two is left: returning two more, or cancelling the whole coupon, is refused
        // before anything is sent.
        var again = await s.Fiscal.ReturnTransactionAsync(original,
            new[] { new ReturnItemSelection { TransactionItemId = coffee.Id, Quantity = 2m } }, "two more");
        // Only one cup is left, so asking for two is refused with no coupon.
        Assert.False(again.CouponIssued);
        Assert.Equal("CORRECTION_QUANTITY", again.DependencyCode);
        var cancel = await s.Fiscal.CancelTransactionAsync(original, "whole coupon");
        Assert.False(cancel.CouponIssued);
        Assert.Equal("CORRECTION_ALREADY_RETURNED", cancel.DependencyCode);
        // Only the sale and the first return reached the server; both refusals sent nothing.
        Assert.Equal(2, _atk.Coupons.Count);
    }

    [Fact]
    public async Task SyncQueue_TransmitsACouponIssuedWhileAtkWasUnreachable()
    {
        var s = await OnboardedAsync();
        // Port 0 lets the system pick a free port; stopping the listener right away leaves nothing
        // listening there, so a connection is refused.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var closedPort = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        await s.Prefs.SetAsync(AtkEndpointOverride.PreferenceKey, $"http://127.0.0.1:{closedPort}");
        var sale = await StoredSaleAsync(s.Db);

        var offline = await s.Fiscal.SubmitTransactionAsync(sale);
        Assert.False(offline.Success);
        // A refused connection means the coupon never left the till, so the outcome is
        // DefinitelyNotSent and a resend is safe.
        Assert.True(offline.IsNetworkFailure && offline.SafeToRetry);
        Assert.Equal(FiscalTransportOutcome.DefinitelyNotSent, offline.TransportOutcome);

        await s.Prefs.SetAsync(AtkEndpointOverride.PreferenceKey, _atk.BaseUrl);
        var centre = new NotificationCenter(s.Db.GetConnection, () => DateTime.UtcNow);
        var sync = new SyncService(s.Db, s.Fiscal, null!, new TillDoubles.Offline(), centre);
        // The failed sale must be in the queue before the sync, or the later check that it left
        // proves nothing.
        var queued = await sync.GetUnsyncedTransactionsAsync();
        Assert.Contains(queued, t => t.Id == sale.Id);

        Assert.Equal(1, (await sync.SyncAllTransactionsAsync()).SyncedCount);
        var stored = (await s.Db.GetTransactionByIdAsync(sale.Id))!;
        Assert.Equal("Confirmed", stored.SubmissionState);
        // The stored ATK transaction id must match the one the server registered for this coupon.
        Assert.Equal(_atk.Coupons[stored.AtkCouponIdText!].TransactionId, stored.AtkTransactionId);
        Assert.DoesNotContain(await sync.GetUnsyncedTransactionsAsync(), t => t.Id == sale.Id);
        // The emptied queue raises the recovery notice, which tells how many coupons went.
        var notice = Assert.Single(await centre.GetRecentEventsAsync(new User { Id = 1, Role = "Admin" }, 10),
            n => n.Type == nameof(NotificationType.SyncRecovered));
        // The rendered body is the resource format filled with the count 1.
        Assert.Equal(string.Format(AppResources.NotifSyncRecoveredBody, 1), NotificationTextRenderer.Render(notice).Body);
    }

    [Fact]
    public async Task SyncQueue_ARetryPassDuringAFullSync_SendsTheQueuedCouponOnce()
    {
        // No onboarding or real FiscalService here; SlowAtk stands in for the whole fiscal side.
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        // An issued coupon whose first send failed: still NotSent, with one recorded attempt.
        var sale = await StoredSaleAsync(db);
        // A fiscal number, a printed status, a recent attempt and one retry make the sale look
        // issued but not yet sent.
        sale.FiscalNumber = "0001-5130484-1";
        sale.Status = "Printed";
        sale.LastSyncAttempt = DateTime.Now.AddMinutes(-5);
        sale.SyncRetryCount = 1;
        Assert.True(await db.UpdateTransactionAsync(sale));
        var atk = new SlowAtk(db);
        var sync = new SyncService(db, atk, null!, new TillDoubles.Offline());

        // Both passes run at once. SlowAtk's half-second delay keeps the first send in flight
        // while the other pass reads the queue, and a count of one shows the coupon went only
        // once.
        await Task.WhenAll(sync.SyncAllTransactionsAsync(), sync.RetryFailedSyncsAsync());

        Assert.Equal(1, atk.Sent);
        Assert.Equal("Confirmed", (await db.GetTransactionByIdAsync(sale.Id))!.SubmissionState);
    }

    /// <summary>An ATK that confirms each coupon half a second after it was sent, counting the sends.</summary>
    private sealed class SlowAtk(DatabaseService db) : IFiscalService
    {
        /// <summary>
        /// A public field so Interlocked can increment it by reference.
        /// </summary>
        public int Sent;
        public Task<bool> IsConfiguredAsync() => Task.FromResult(true);
        public async Task<FiscalResponse> SubmitTransactionAsync(Transaction transaction)
        {
            // Counted atomically because both passes may call at the same time.
            Interlocked.Increment(ref Sent);
            await Task.Delay(500);
            // The double writes the confirmed state itself, so the queue sees the coupon as synced
            // once the call returns.
            transaction.SubmissionState = "Confirmed";
            transaction.IsSynced = true;
            Assert.True(await db.UpdateTransactionAsync(transaction));
            return new FiscalResponse { Success = true, CouponIssued = true };
        }
        /// <summary>
        /// The other members throw; a call to any of them would fail the test.
        /// </summary>
        public Task<FiscalResponse?> EvaluateIssuanceConfigurationAsync(string origin) => throw new NotSupportedException();
        public Task<FiscalResponse?> EvaluateIssuanceLicenseAsync(string origin) => throw new NotSupportedException();
        public Task<FiscalIssuanceDecision> ResolveIssuanceInstantAsync() => throw new NotSupportedException();
        public Task<FiscalResponse> ReturnTransactionAsync(Transaction original, IReadOnlyList<ReturnItemSelection> selections,
            string reason, int? correctionInboxId = null, string? operatorDisplayName = null, string? operatorExternalId = null,
            IReadOnlyList<(string Method, decimal Amount)>? refundLines = null, CorrectionLegacyOverride? legacyOverride = null) =>
            throw new NotSupportedException();
        public Task<FiscalResponse> CancelTransactionAsync(Transaction original, string reason, int? correctionInboxId = null,
            string? operatorDisplayName = null, string? operatorExternalId = null, CorrectionLegacyOverride? legacyOverride = null) =>
            throw new NotSupportedException();
        public Task<string?> GenerateReceiptQrCodeAsync(Transaction transaction) => throw new NotSupportedException();
    }

    [Fact]
    public async Task WithoutLicence_NoNewCouponIsIssued()
    {
        // The licence double is told to block issuance.
        var s = await OnboardedAsync(licenceBlocks: true);
        var sale = await StoredSaleAsync(s.Db);

        var response = await s.Fiscal.SubmitTransactionAsync(sale);

        Assert.False(response.Success);
        Assert.False(response.CouponIssued);
        // The refusal is reported through DependencyCode, not as a transport outcome.
        Assert.Equal("LICENSE_MISSING", response.DependencyCode);
        Assert.Empty(_atk.Coupons);
        // No coupon reached the server and no fiscal number was given to the sale.
        Assert.True(string.IsNullOrEmpty((await s.Db.GetTransactionByIdAsync(sale.Id))!.FiscalNumber));
    }
    [Fact]
    public async Task CouponRefusedByAtk_IsRejectedNotQueuedForResend_AndTheBellSaysSo()
    {
        var s = await OnboardedAsync();
        // Another ATK that never issued this till's certificate refuses its coupons.
        using var other = AtkServer.Start();
        await s.Prefs.SetAsync(AtkEndpointOverride.PreferenceKey, other.BaseUrl);
        var sale = await StoredSaleAsync(s.Db);

        var response = await s.Fiscal.SubmitTransactionAsync(sale);

        Assert.False(response.Success);
        Assert.Equal(FiscalTransportOutcome.Rejected, response.TransportOutcome);
        // A refusal is final: it is not safe to retry, and the sale is stored as Rejected rather
        // than queued.
        Assert.False(response.SafeToRetry);
        Assert.Equal("Rejected", (await s.Db.GetTransactionByIdAsync(sale.Id))!.SubmissionState);
        Assert.Empty(other.Coupons);
        var sync = new SyncService(s.Db, s.Fiscal, null!, new TillDoubles.Offline());
        Assert.DoesNotContain(await sync.GetUnsyncedTransactionsAsync(), t => t.Id == sale.Id);
        // The refusal leaves a notification, and its rendered body names the sale's number.
        var notice = await s.Db.GetConnection().Table<AppNotification>().FirstAsync();
        Assert.Equal(nameof(NotificationType.CouponRejectedByAtk), notice.Type);
        Assert.Contains(sale.TransactionNumber, NotificationTextRenderer.Render(notice).Body);
    }
    [Fact]
    public async Task CouponTakenButNotConfirmedByAtk_TheBellNamesIt()
    {
        var s = await OnboardedAsync();
        // An ATK that takes the coupon and answers without a transaction id.
        using var silent = new System.Net.HttpListener();
        var url = $"http://127.0.0.1:{CalneRel.Tests.Connector.ConnectorTill.FreePort()}";
        silent.Prefixes.Add(url + "/");
        silent.Start();
        // Answers the first request with status 200 and an empty JSON object, so the coupon is
        // taken but no transaction id comes back.
        _ = Task.Run(async () => { var c = await silent.GetContextAsync(); c.Response.StatusCode = 200; c.Response.Close("{}"u8.ToArray(), false); });
        await s.Prefs.SetAsync(AtkEndpointOverride.PreferenceKey, url);
        var sale = await StoredSaleAsync(s.Db);

        var response = await s.Fiscal.SubmitTransactionAsync(sale);

        // The server took the request but gave no confirmation, so the till cannot tell whether
        // the coupon was registered.
        Assert.Equal(FiscalTransportOutcome.PossiblySent, response.TransportOutcome);
        // Exactly one notification, naming the sale through the resource format.
        var notice = Assert.Single(await s.Db.GetConnection().Table<AppNotification>().ToListAsync());
        Assert.Equal(nameof(NotificationType.CouponUnconfirmedAtAtk), notice.Type);
        Assert.Equal(string.Format(AppResources.NotifCouponUnconfirmedAtAtkBody, sale.TransactionNumber),
            NotificationTextRenderer.Render(notice).Body);
    }
    [Fact]
    public async Task Return_FromAnotherPos_IsRefusedByTheOwnershipRule()
    {
        var s = await OnboardedAsync();
        var sale = await StoredSaleAsync(s.Db);
        // Issued under POS 11, the id given at onboarding.
        Assert.True((await s.Fiscal.SubmitTransactionAsync(sale)).Success);
        var original = (await s.Db.GetTransactionByIdAsync(sale.Id))!;
        var coffee = (await s.Db.GetTransactionItemsAsync(sale.Id)).Single(i => i.ProductCode == "KAF-01");
        // The till now says it is POS 12, so the sale belongs to another POS.
        await s.Prefs.SetAsync("fiscal_pos_id", "12");

        var response = await s.Fiscal.ReturnTransactionAsync(original,
            new[] { new ReturnItemSelection { TransactionItemId = coffee.Id, Quantity = 1m } }, "other till");

        Assert.False(response.CouponIssued);
        Assert.Equal("CORRECTION_SCOPE_POS_MISMATCH", response.DependencyCode);
        // Only the original sale's coupon is on the server; the refused return sent nothing.
        Assert.Single(_atk.Coupons);
    }
    [Fact]
    public async Task Cancellation_ReversesTheWholeCouponAtAtk_ShowsTheSaleCancelled_AndRenders()
    {
        var s = await OnboardedAsync();
        var original = await IssuedSaleAsync(s);

        var response = await s.Fiscal.CancelTransactionAsync(original, "wrong customer");

        Assert.True(response.Success, response.Error);
        var correction = (await s.Db.GetTransactionByIdAsync(response.ResultTransaction!.Id))!;
        Assert.Equal(FiscalCouponKinds.CancelToken, correction.FiscalCouponTypeAtIssue);
        // The correction is stored with the negated total of 11.80, while the server holds the
        // cancel coupon as a positive 1180 cents.
        Assert.Equal(-11.8m, correction.TotalAmount);
        var registered = _atk.Coupons[correction.AtkCouponIdText!];
        // A cancel coupon is type 2 and references the original coupon.
        Assert.Equal(2, registered.Type);
        Assert.Equal(original.AtkCouponIdText, registered.ReferenceNo);
        Assert.Equal(1180L, registered.TotalCents);

        // The transactions list offers "Cancelled", and under it the sale.
        var list = new TransactionsViewModel(s.Db, null!, null!, null!, null!, null!, null!);
        await list.RefreshAsync();
        // The option is picked by its value, the raw "Cancelled" status, so the check does not
        // depend on display text.
        list.SelectedStatus = list.StatusOptions.Single(o => o.Value == TransactionPresentationPolicy.Raw("Cancelled"));
        await list.RefreshAsync();
        // The cancelled sale itself appears under the filter, as the only row.
        Assert.Equal(original.Id, Assert.Single(list.Transactions).Id);
        // The cancel coupon is sealed against the sale's snapshot and renders behind the emblem gate.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(CouponFixtures.PdfBehindGate(correction), 0, 4));
    }
    [Fact]
    public async Task Onboarding_GivesACertificateNamingTheBusiness()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        var prefs = new PreferencesService();
        await prefs.SetAsync(AtkEndpointOverride.PreferenceKey, _atk.BaseUrl);
        var certs = new FiscalCertificateService(prefs, new AtkHttpClientFactory(db), _profile.Keys);
        // A fresh profile has no certificate before onboarding.
        Assert.False(await certs.IsOnboardedAsync());

        var result = await certs.OnboardBusinessAsync(new OnboardingRequest
        {
            FiscalizationNo = "0001", BusinessId = 812345678, PosId = 11, BranchId = 5130484, ApplicationId = 42
        });

        Assert.True(result.Success, result.Error);
        Assert.True(await certs.IsOnboardedAsync());
        var status = await certs.GetCertificateStatusAsync();
        Assert.False(status.IsExpired);
        // The certificate's identity is the business, POS and branch from the request.
        Assert.Equal(new FiscalConfigIdentity(812345678, 11, 5130484), await certs.GetCertificateIdentityAsync());
        // Changing only the POS to 12 is enough for the configured identity to no longer match.
        Assert.False((await certs.EvaluateConfiguredIdentityAsync(new FiscalConfigIdentity(812345678, 12, 5130484))).IsMatch);
    }
}
