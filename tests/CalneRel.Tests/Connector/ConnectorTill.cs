using System.Net;
using System.Net.Sockets;
using System.Reflection;
using CalneRel.Core;
using CalneRel.Core.Printing;
using CalneRel.Core.Updates;
using CalneRel.Models.Fiscal;
using CalneRel.Services;
using CalneRel.Services.Connector;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Licensing;
using CalneRel.Services.Printing;
using CalneRel.Stubs.AtkServer;
using CalneRel.Tests.Fiscal;

namespace CalneRel.Tests.Connector;

/// <summary>
/// The connector part of MauiProgram's registrations, by hand, on a throw-away profile. Without an ATK
/// stand-in the till is not onboarded, so FiscalService's preflight refuses issuance before any
/// printing, and the licence double refuses too. With one, the till is onboarded there as
/// OnboardingViewModel does it, the licence double lets issuance pass (the check itself stays in force)
/// and coupons are sealed; no printer is attached.
/// </summary>
internal sealed class ConnectorTill
{
    /// <summary>
    /// Stored as pos.api_token and sent by the HTTP tests as the X-TELRADOR-Token header, so the
    /// two must match.
    /// </summary>
    public const string Token = "test-token-0123456789";

    /// <summary>
    /// Properties are init-only and required, so BuildAsync is the only path here that produces a
    /// till.
    /// </summary>
    public required DatabaseService Db { get; init; }
    public required PreferencesService Prefs { get; init; }
    public required ConnectorOperatingStateRepository State { get; init; }
    public required IntegrationInboxRepository Inbox { get; init; }
    public required SalesChannelService Channel { get; init; }
    public required IntegrationProcessor Processor { get; init; }
    public required ConnectorHttpIntake Intake { get; init; }
    public required ConnectorFileDropService FileDrop { get; init; }
    public required FiscalService Fiscal { get; init; }
    public required ReceiptSnapshotFactory Snapshots { get; init; }

    public static async Task<ConnectorTill> BuildAsync(TestProfile profile, AtkServer? atk = null)
    {
        var db = profile.Database();
        await db.InitializeDatabaseAsync();
        var prefs = new PreferencesService();
        await prefs.SetAsync("pos.api_token", Token);

        var http = new AtkHttpClientFactory(db);
        var certs = new FiscalCertificateService(prefs, http, profile.Keys);
        var inbox = new IntegrationInboxRepository(db);
        var state = new ConnectorOperatingStateRepository(db);
        var device = new DeviceIdentityService(prefs, profile.Keys);
        var licence = new TillDoubles.Licence(block: atk is null);
        var environment = new AppSalesChannelEnvironment(prefs, db, licence, certs, device,
            new DefaultSalesAgentConsentService());
        var channel = new SalesChannelService(state, inbox, environment);
        var binding = new FiscalDeviceBindingService(device, profile.Keys, db, certs, prefs);
        if (atk is not null)
        {
            await prefs.SetAsync(AtkEndpointOverride.PreferenceKey, atk.BaseUrl);
            Assert.True((await certs.OnboardBusinessAsync(new OnboardingRequest
            {
                FiscalizationNo = "0001", BusinessId = 812345678, PosId = 11, BranchId = 5130484, ApplicationId = 42
            })).Success);
            await binding.EstablishForCurrentDeviceAsync(1, "onboarding");
        }
        ReceiptSnapshotFactory? snapshots = null;
        // FiscalService gets a lambda rather than the factory, since the factory needs
        // FiscalService; the lambda reads snapshots, set right after.
        var fiscal = new FiscalService(http, certs, db, prefs, new TillDoubles.Clock(), new TillDoubles.Offline(),
            new FiscalTransmissionLedger(db, profile.Keys), binding, licence, channel, () => snapshots, null, new UpdateMaintenanceGate());
        snapshots = new ReceiptSnapshotFactory(prefs, db, fiscal, new CouponAssetStore(ProfilePaths.DataDirectory));
        var sales = new ConnectorSaleStore(db);
        var corrections = new ConnectorCorrectionStore(db);
        // DispatchProxy builds a printer service from the NoPrinter class, so no real printer is
        // reached.
        var print = new ConnectorPrintGateway(DispatchProxy.Create<IThermalPrinterService, SalesCheckoutTests.NoPrinter>());
        // The processor and the correction processor share the inbox, the channel gate and the
        // print gateway.
        var processor = new IntegrationProcessor(inbox, new ConnectorCatalogSynchronizer(new DatabaseConnectorCatalogStore(db)),
            sales, new ConnectorFiscalGateway(fiscal), print, channel, new UpdateMaintenanceGate());
        var correction = new CorrectionProcessor(inbox, corrections, new ConnectorCorrectionFiscalGateway(fiscal, db), print,
            channel, new UpdateMaintenanceGate());
        // The result service reads sales and corrections through the same stores the processors
        // write.
        var results = new ConnectorResultService(new IntegrationResultOutboxRepository(db), inbox, sales, corrections);
        var reference = new ConnectorReferenceDataProvider(db);
        return new ConnectorTill
        {
            Db = db,
            Prefs = prefs,
            State = state,
            Inbox = inbox,
            Channel = channel,
            Processor = processor,
            Intake = new ConnectorHttpIntake(processor, reference, new ConnectorHttpAuthTokenProvider(prefs), correction,
                new DurableDownloadsArtifactSink(), results, channel),
            FileDrop = new ConnectorFileDropService(processor, reference, correction, new DurableDownloadsArtifactSink(), results),
            Fiscal = fiscal,
            Snapshots = snapshots
        };
    }

    /// <summary>The owner handed sales to the ERP: the stored operating state names it.</summary>
    public async Task ExternalManagedAsync(string transport)
    {
        var current = await Channel.GetStateAsync();
        // The update is tied to the state version just read; a null result means the version had
        // moved on, which fails the assertion.
        var updated = await State.TryUpdateAsync(current.StateVersion, s =>
        {
            s.Mode = "EXTERNAL_MANAGED";
            s.SourceSystem = "ERP";
            s.SourceInstanceId = "ERP-1";
            s.Transport = transport;
        }, DateTime.UtcNow);
        Assert.NotNull(updated);
    }

    public static string Sale(string messageId, string resultMode, string price = "0.60", string unit = "EA")
    {
        // Two units less a 0.20 discount: a price of "0.60" gives 0.60 × 2 − 0.20 = 1.00, written
        // "1.00" in the invariant culture; "0.70" gives "1.20".
        var total = (decimal.Parse(price, System.Globalization.CultureInfo.InvariantCulture) * 2m - 0.20m)
            .ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // The source document id is always D-100 whatever the message id, so two sales with
        // different content conflict on it.
        return "{\"schemaVersion\":\"1.0\",\"messageId\":\"" + messageId + "\",\"operation\":\"SALE\",\"currency\":\"EUR\"," +
            "\"createdAt\":\"2026-06-15T10:00:00Z\"," +
            "\"source\":{\"system\":\"ERP\",\"instanceId\":\"ERP-1\",\"documentId\":\"D-100\"}," +
            "\"operator\":{\"id\":\"EMP-42\",\"displayName\":\"Demo\"}," +
            "\"lines\":[{\"lineId\":\"1\",\"externalId\":\"SKU-1\",\"code\":\"C1\",\"name\":\"Kafe\",\"unitPriceGross\":\"" + price + "\"," +
            "\"quantity\":\"2\",\"discountGross\":\"0.20\",\"lineTotalGross\":\"" + total + "\",\"taxCode\":\"E\",\"unit\":\"" + unit + "\",\"category\":\"TT\"}]," +
            "\"payments\":[{\"method\":\"CASH\",\"amount\":\"" + total + "\"}],\"totalGross\":\"" + total + "\"," +
            "\"catalogPolicy\":\"CREATE_IF_MISSING\",\"resultMode\":\"" + resultMode + "\"}";
    }

    /// <summary>
    /// Binding port 0 lets the system choose a free loopback port; the listener is stopped again so
    /// the server can take it.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
