/*
 * Drives the setup guide's view model over a real SetupReadinessService on a temporary profile
 * database, with the certificate, binding, licence and printer interfaces answered by the nested
 * classes below. The test opens the panel and checks the first step states. It then adds a product
 * straight to the database and marks VAT as not registered through the service. After a refresh
 * the changed steps read Ok, and the summary the service stores shows products Ok while the
 * required steps are still not done.
 */
using CalneRel.Core;
using CalneRel.Core.Licensing;
using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Licensing;
using CalneRel.Services.Printing;
using CalneRel.ViewModels;

namespace CalneRel.Tests.Reports;

/// <summary>
/// The setup guide over SetupReadinessService on a throw-away profile. The fiscal certificate,
/// device binding, licence and printer are outside parts here: the service gets its own doubles
/// (not onboarded, binding unreadable, no licence, no printer).
/// </summary>
[Collection("ProfileEnvironment")]
public sealed class SetupReadinessTests : IDisposable
{
    private readonly TestProfile _profile = new();

    public void Dispose() => _profile.Dispose();

    [Fact]
    public async Task ReadinessSteps_TurnReadyAsTheOwnerCompletesThem()
    {
        var db = _profile.Database();
        var prefs = new PreferencesService();
        // The service and the view model share prefs and db, which is how the product insert and
        // the VAT mark made outside the view model reach its refreshed steps.
        var service = new SetupReadinessService(prefs, db, new NoCertificate(), new UnreadableBinding(), new NoLicence(),
            new TimeService(new AtkHttpClientFactory(db)), new NoPrinter());
        var vm = new SetupReadinessViewModel(service, prefs, new RecordingAlerts());

        // With a required step Missing (the licence, since NoLicence blocks issuance), the
        // till-ready banner stays hidden.
        await vm.OnPanelOpenedAsync();
        var products = vm.OperateSteps.Single(s => s.Key == "products");
        Assert.True(products.IsMissing);
        Assert.True(products.ShowFix);
        Assert.Equal("//ProductsPage", products.Route);
        var vat = vm.RequiredSteps.Single(s => s.Key == "vat");
        Assert.True(vat.ShowVatNotRegistered);
        var license = vm.RequiredSteps.Single(s => s.Key == "license");
        Assert.True(license.IsMissing);
        Assert.False(vm.TillReadyVisible);

        // A single product is enough to turn the products step Ok.
        await db.CreateProductAsync(new Product
        {
            ProductCode = "KAF-01", Name = "Kafe", Category = "Pije", Price = 1m, TaxRate = 0.18m, CreatedDate = DateTime.Now,
        });
        await service.MarkVatNotRegisteredAsync();
        await vm.RefreshAsync();

        Assert.True(vm.OperateSteps.Single(s => s.Key == "products").IsOk);
        Assert.True(vm.RequiredSteps.Single(s => s.Key == "vat").IsOk);
        // The licence step cannot change here, because NoLicence gives the same blocking answer on
        // every call, so RequiredDone stays false.
        Assert.True(vm.RequiredSteps.Single(s => s.Key == "license").IsMissing);
        var summary = await service.ReadSummaryAsync();
        Assert.Equal("Ok", summary!.Steps["products"]);
        Assert.False(summary.RequiredDone);
        await db.GetDatabaseConnection().CloseAsync();
    }

    private sealed class NoCertificate : IFiscalCertificateService
    {
        public Task<bool> IsOnboardedAsync() => Task.FromResult(false);
        public Task<CertificateStatus> GetCertificateStatusAsync() => Task.FromResult(new CertificateStatus());
        public Task<FiscalConfigIdentity?> GetCertificateIdentityAsync() => Task.FromResult<FiscalConfigIdentity?>(null);
        public Task<FiscalIdentityCheck> EvaluateConfiguredIdentityAsync(FiscalConfigIdentity configured) =>
            Task.FromResult(FiscalIdentityGuard.Evaluate(null, configured));
        public Task<OnboardingResult> OnboardBusinessAsync(OnboardingRequest request) => throw new NotSupportedException();
    }

    private sealed class UnreadableBinding : IFiscalDeviceBindingService
    {
        /// <summary>
        /// Throws instead of answering, so the panel must load and refresh even when the binding
        /// evaluation fails.
        /// </summary>
        public Task<DeviceBindingEvaluation> EvaluateForIssuanceAsync() => throw new InvalidOperationException("no device identity here");
        public Task EstablishForCurrentDeviceAsync(int userId, string reason) => throw new NotSupportedException();
        public Task<DeviceBindingStatus> GetStatusAsync() => throw new NotSupportedException();
    }

    private sealed class NoLicence : ILicenseService
    {
        public Task<LicenseUiStatus> GetStatusAsync() => Task.FromResult(new LicenseUiStatus { State = LicenseState.Missing });
        public Task<LicenseImportResult> ImportAsync(string tokenText) => throw new NotSupportedException();
        public Task<LicenseUiStatus> RemoveAsync() => throw new NotSupportedException();
        public Task<LicenseIssuanceDecision> EvaluateForIssuanceAsync(LicenseClockInputs? clock = null) =>
            Task.FromResult(new LicenseIssuanceDecision { Block = true, Code = "LICENSE_MISSING" });
    }

    private sealed class NoPrinter : IPrinterTestSlipService
    {
        public Task<bool> PrintAsync() => Task.FromResult(false);
    }
}
