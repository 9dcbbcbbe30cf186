using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CalneRel.Services;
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
    private HttpServerService? _server;

    public ConnectorHttpIntakeTests(HeadlessAppFixture app) { }

    public void Dispose()
    {
        _server?.StopAsync().GetAwaiter().GetResult();
        _profile.Dispose();
    }

    private async Task<(ConnectorTill Till, int Port)> StartAsync()
    {
        var till = await ConnectorTill.BuildAsync(_profile);
        _server = new HttpServerService(new JsonReceiptParser(), till.Prefs, till.Intake);
        await _server.StartAsync(ConnectorTill.FreePort());
        Assert.True(_server.IsRunning);
        return (till, new Uri(_server.ServerUrl).Port);
    }

    private static string Post(string body, string? extraHeaders = null) =>
        $"POST /v1/sale HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: application/json\r\nX-TELRADOR-Token: {ConnectorTill.Token}\r\n" +
        $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n{extraHeaders}\r\n{body}";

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
        return (status, JsonDocument.Parse(body).RootElement.Clone());
    }

    [Fact]
    public async Task Sale_PostedToTheLocalServer_IsStoredInTheInboxAndAnswered()
    {
        var (till, port) = await StartAsync();
        await till.ExternalManagedAsync("HTTP");
        var messageId = Guid.NewGuid().ToString("D");

        var (status, body) = await SendAsync(port, Post(ConnectorTill.Sale(messageId, "QUERYABLE")));

        // Accepted into the inbox, then refused by the fiscal preflight of a till not onboarded.
        Assert.Equal(422, status);
        Assert.Equal("Rejected", body.GetProperty("Outcome").GetString());
        Assert.Equal(messageId, body.GetProperty("MessageId").GetString());
        Assert.Equal("FAILED", body.GetProperty("Result").GetProperty("processingState").GetString());
        var row = await till.Inbox.GetByMessageIdAsync(messageId);
        Assert.NotNull(row);
        Assert.Equal("HTTP", row!.Transport);
        Assert.Equal("FISCAL_CONFIG_BLOCKED", row.LastErrorCode);
    }

    [Fact]
    public async Task MalformedOrConflictingRequests_AreRefusedAsTheFramingAndInboxSay()
    {
        var (till, port) = await StartAsync();
        await till.ExternalManagedAsync("HTTP");
        var body = ConnectorTill.Sale(Guid.NewGuid().ToString("D"), "QUERYABLE");

        var duplicateLength = await SendAsync(port, Post(body, "Content-Length: 5\r\n"));
        Assert.Equal(400, duplicateLength.Status);
        Assert.Equal("Duplicate Content-Length.", duplicateLength.Body.GetProperty("message").GetString());

        var chunked = await SendAsync(port, Post(body, "Transfer-Encoding: chunked\r\n"));
        Assert.Equal(501, chunked.Status);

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
        var (till, port) = await StartAsync();
        var messageId = Guid.NewGuid().ToString("D");

        var (status, body) = await SendAsync(port, Post(ConnectorTill.Sale(messageId, "QUERYABLE")));

        Assert.Equal(422, status);
        Assert.Equal("Validation", body.GetProperty("Outcome").GetString());
        Assert.Equal("OPERATING_MODE_INTERNAL", body.GetProperty("Errors")[0].GetProperty("Code").GetString());
        Assert.Null(await till.Inbox.GetByMessageIdAsync(messageId));
    }
}
