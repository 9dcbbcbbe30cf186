using System.Net;
using System.Net.Sockets;
using CalneRel.Core;
using CalneRel.Core.Updates;
using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Connector;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Licensing;

using CalneRel.Tests.Fiscal;

namespace CalneRel.Tests.Connector;

/// <summary>
/// The connector part of MauiProgram's registrations, by hand, on a throw-away profile. The till is
/// not onboarded, so FiscalService's preflight refuses issuance before any printing; the licence stays
/// in force (the services get their own refusing ILicenseService double).
/// </summary>
internal sealed class ConnectorTill
{
    public const string Token = "test-token-0123456789";

    public required DatabaseService Db { get; init; }
    public required PreferencesService Prefs { get; init; }
    public required ConnectorOperatingStateRepository State { get; init; }
    public required IntegrationInboxRepository Inbox { get; init; }
    public required SalesChannelService Channel { get; init; }
    public required ConnectorHttpIntake Intake { get; init; }
    public required ConnectorFileDropService FileDrop { get; init; }

    public static async Task<ConnectorTill> BuildAsync(TestProfile profile)
    {
        var db = profile.Database();
        await db.InitializeDatabaseAsync();
        var conn = db.GetConnection();
        await conn.InsertAsync(new MeasuringUnit { Code = "EA", Name = "Each" });
        await conn.InsertAsync(new GoodsServiceCategory { Code = "TT", Name = "Goods" });
        var prefs = new PreferencesService();
        await prefs.SetAsync("pos.api_token", Token);

        var http = new AtkHttpClientFactory(db);
        var certs = new FiscalCertificateService(prefs, http, profile.Keys);
        var inbox = new IntegrationInboxRepository(db);
        var state = new ConnectorOperatingStateRepository(db);
        var device = new DeviceIdentityService(prefs, profile.Keys);
        var environment = new AppSalesChannelEnvironment(prefs, db, new TillDoubles.Licence(block: true), certs, device,
            new DefaultSalesAgentConsentService());
        var channel = new SalesChannelService(state, inbox, environment);
        var fiscal = new FiscalService(http, certs, db, prefs, new TillDoubles.Clock(), new TillDoubles.Offline(),
            new FiscalTransmissionLedger(db, profile.Keys), new FiscalDeviceBindingService(device, profile.Keys, db, certs, prefs),
            new TillDoubles.Licence(block: true), channel, () => null, null, new UpdateMaintenanceGate());
        var sales = new ConnectorSaleStore(db);
        var corrections = new ConnectorCorrectionStore(db);
        // Never reached: the fiscal preflight refuses issuance before anything is printed.
        var print = new ConnectorPrintGateway(null!);
        var processor = new IntegrationProcessor(inbox, new ConnectorCatalogSynchronizer(new DatabaseConnectorCatalogStore(db)),
            sales, new ConnectorFiscalGateway(fiscal), print, channel, new UpdateMaintenanceGate());
        var correction = new CorrectionProcessor(inbox, corrections, new ConnectorCorrectionFiscalGateway(fiscal, db), print,
            channel, new UpdateMaintenanceGate());
        var results = new ConnectorResultService(new IntegrationResultOutboxRepository(db), inbox, sales, corrections);
        var reference = new ConnectorReferenceDataProvider(db);
        return new ConnectorTill
        {
            Db = db,
            Prefs = prefs,
            State = state,
            Inbox = inbox,
            Channel = channel,
            Intake = new ConnectorHttpIntake(processor, reference, new ConnectorHttpAuthTokenProvider(prefs), correction,
                new DurableDownloadsArtifactSink(), results, channel),
            FileDrop = new ConnectorFileDropService(processor, reference, correction, new DurableDownloadsArtifactSink(), results)
        };
    }

    /// <summary>The owner handed sales to the ERP: the stored operating state names it.</summary>
    public async Task ExternalManagedAsync(string transport)
    {
        var current = await Channel.GetStateAsync();
        var updated = await State.TryUpdateAsync(current.StateVersion, s =>
        {
            s.Mode = "EXTERNAL_MANAGED";
            s.SourceSystem = "ERP";
            s.SourceInstanceId = "ERP-1";
            s.Transport = transport;
        }, DateTime.UtcNow);
        Assert.NotNull(updated);
    }

    public static string Sale(string messageId, string resultMode, string price = "0.60")
    {
        var total = (decimal.Parse(price, System.Globalization.CultureInfo.InvariantCulture) * 2m - 0.20m)
            .ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        return "{\"schemaVersion\":\"1.0\",\"messageId\":\"" + messageId + "\",\"operation\":\"SALE\",\"currency\":\"EUR\"," +
            "\"createdAt\":\"2026-06-15T10:00:00Z\"," +
            "\"source\":{\"system\":\"ERP\",\"instanceId\":\"ERP-1\",\"documentId\":\"D-100\"}," +
            "\"operator\":{\"id\":\"EMP-42\",\"displayName\":\"Demo\"}," +
            "\"lines\":[{\"lineId\":\"1\",\"externalId\":\"SKU-1\",\"code\":\"C1\",\"name\":\"Kafe\",\"unitPriceGross\":\"" + price + "\"," +
            "\"quantity\":\"2\",\"discountGross\":\"0.20\",\"lineTotalGross\":\"" + total + "\",\"taxCode\":\"E\",\"unit\":\"EA\",\"category\":\"TT\"}]," +
            "\"payments\":[{\"method\":\"CASH\",\"amount\":\"" + total + "\"}],\"totalGross\":\"" + total + "\"," +
            "\"catalogPolicy\":\"CREATE_IF_MISSING\",\"resultMode\":\"" + resultMode + "\"}";
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
