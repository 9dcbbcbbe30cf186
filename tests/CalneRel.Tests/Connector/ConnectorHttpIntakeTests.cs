using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CalneRel.Services;
using CalneRel.Stubs.AtkServer;
using CalneRel.Tests.Ui;

namespace CalneRel.Tests.Connector;

/// <summary>
/// Sales posted by another program to the local HTTP server (HttpServerService on a free loopback
/// port), through the intake, the sales-channel gate and the inbox.
/// </summary>
[Collection("Headless")]
public sealed class ConnectorHttpIntakeTests : IDisposable
{
    private readonly TestProfile _profile = new();
    /// <summary>
    /// Both fields are filled only by tests that start them, and Dispose stops each only if set.
    /// </summary>
    private HttpServerService? _server;
    private AtkServer? _atk;

    public ConnectorHttpIntakeTests(HeadlessAppFixture app) { }

    public void Dispose()
    {
        _server?.StopAsync().GetAwaiter().GetResult();
        _atk?.Dispose();
        _profile.Dispose();
    }

    private async Task<(ConnectorTill Till, int Port)> StartAsync(AtkServer? atk = null)
    {
        var till = await ConnectorTill.BuildAsync(_profile, atk);
        _server = new HttpServerService(new JsonReceiptParser(), till.Prefs, till.Intake);
        // The server listens on a port FreePort found unused just before.
        await _server.StartAsync(ConnectorTill.FreePort());
        Assert.True(_server.IsRunning);
        // The port is read back from the server's own URL.
        return (till, new Uri(_server.ServerUrl).Port);
    }

    /// <summary>
    /// Content-Length is the UTF-8 byte count, not the character count: "ë" counts as 2.
    /// extraHeaders is inserted after it and before the blank line, so a test can add a second
    /// Content-Length or a Transfer-Encoding header.
    /// </summary>
    private static string Post(string body, string? extraHeaders = null) =>
        $"POST /v1/sale HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: application/json\r\nX-TELRADOR-Token: {ConnectorTill.Token}\r\n" +
        $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n{extraHeaders}\r\n{body}";

    /// <summary>
    /// Reads until the server closes the connection, then takes the status from the second
    /// space-separated token ("HTTP/1.1 200 OK" gives 200) and the body from after the first blank
    /// line.
    /// </summary>
    private static async Task<(int Status, JsonElement Body)> SendAsync(int port, string request)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        using var stream = client.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes(request));
        using var response = new MemoryStream();
        await stream.CopyToAsync(response);
        var text = Encoding.UTF8.GetString(response.ToArray());
        var status = int.Parse(text.Split(' ')[1]);
        var body = text[(text.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4)..];
        // Clone keeps the element usable after the JsonDocument that held it is gone.
        return (status, JsonDocument.Parse(body).RootElement.Clone());
    }

    [Fact]
    public async Task Sale_PostedToTheLocalServer_IsConfirmedByAtk_AndItsResultCanBeQueried()
    {
        _atk = AtkServer.Start();
        var (till, port) = await StartAsync(_atk);
        await till.ExternalManagedAsync("HTTP");
        var messageId = Guid.NewGuid().ToString("D");

        var (status, body) = await SendAsync(port, Post(ConnectorTill.Sale(messageId, "QUERYABLE")));

        Assert.Equal(200, status);
        Assert.Equal("Accepted", body.GetProperty("Outcome").GetString());
        var coupon = Assert.Single(_atk.Coupons.Values);
        var row = (await till.Inbox.GetByMessageIdAsync(messageId))!;
        Assert.Equal("HTTP", row.Transport);
        var sale = (await till.Db.GetTransactionByIntegrationInboxIdAsync(row.Id))!;
        Assert.Equal("Confirmed", sale.SubmissionState);
        Assert.Equal(coupon.TransactionId, sale.AtkTransactionId);
        Assert.False(string.IsNullOrEmpty(sale.ReceiptSnapshotJson));

        // The result endpoint also needs the token and answers with the fiscal status.
        var (queried, result) = await SendAsync(port,
            $"GET /v1/result/{messageId} HTTP/1.1\r\nHost: 127.0.0.1\r\nX-TELRADOR-Token: {ConnectorTill.Token}\r\n\r\n");
        Assert.Equal(200, queried);
        Assert.Equal("CONFIRMED", result.GetProperty("fiscal").GetProperty("status").GetString());
        Assert.Equal(coupon.TransactionId, result.GetProperty("fiscal").GetProperty("atkTransactionId").GetString());
    }

    [Fact]
    public async Task MalformedOrConflictingRequests_AreRefusedAsTheFramingReferenceCodesAndInboxSay()
    {
        var (till, port) = await StartAsync();
        await till.ExternalManagedAsync("HTTP");
        var body = ConnectorTill.Sale(Guid.NewGuid().ToString("D"), "QUERYABLE");

        // The extra header repeats Content-Length with another value, so the request is refused as
        // framing before any parsing.
        var duplicateLength = await SendAsync(port, Post(body, "Content-Length: 5\r\n"));
        Assert.Equal(400, duplicateLength.Status);
        Assert.Equal("Duplicate Content-Length.", duplicateLength.Body.GetProperty("message").GetString());

        // Chunked transfer encoding is answered as not implemented.
        var chunked = await SendAsync(port, Post(body, "Transfer-Encoding: chunked\r\n"));
        Assert.Equal(501, chunked.Status);

        // A unit the till's reference codes do not hold is refused before the inbox.
        var unknownUnit = await SendAsync(port, Post(ConnectorTill.Sale(Guid.NewGuid().ToString("D"), "QUERYABLE", unit: "XYZ")));
        Assert.Equal(422, unknownUnit.Status);
        Assert.Equal("UNIT_UNKNOWN", unknownUnit.Body.GetProperty("Errors")[0].GetProperty("Code").GetString());

        // This sale is recorded for source document D-100 even though it answers 422, which is
        // what makes the next request a conflict.
        var first = await SendAsync(port, Post(body));
        Assert.Equal(422, first.Status);
        // The same source document with other fiscal content is a conflict, never a second sale.
        var changed = await SendAsync(port, Post(ConnectorTill.Sale(Guid.NewGuid().ToString("D"), "QUERYABLE", price: "0.70")));
        Assert.Equal(409, changed.Status);
        Assert.Equal("Conflict", changed.Body.GetProperty("Outcome").GetString());
    }

    [Fact]
    public async Task InternalMode_RefusesConnectorSales_BeforeTheInbox()
    {
        // The mode is left internal, so the gate refuses the sale.
        var (till, port) = await StartAsync();
        var messageId = Guid.NewGuid().ToString("D");

        var (status, body) = await SendAsync(port, Post(ConnectorTill.Sale(messageId, "QUERYABLE")));

        Assert.Equal(422, status);
        Assert.Equal("Validation", body.GetProperty("Outcome").GetString());
        Assert.Equal("OPERATING_MODE_INTERNAL", body.GetProperty("Errors")[0].GetProperty("Code").GetString());
        Assert.Null(await till.Inbox.GetByMessageIdAsync(messageId));
    }
}
