/*
 * Drives the connector file drop: a sale written into the inbox folder is picked up by
 * FileWatcherService and handled by the till that ConnectorTill builds. The producer writes a
 * temporary name and renames it to the ready name, and the tests then poll for the files the
 * watcher writes: a result file, the source moved to failed, or a quarantine report. In
 * external-managed mode the sale is accepted into the integration inbox; in the default internal
 * mode it is refused by the channel and never recorded.
 */
using System.Text.Json;
using CalneRel.Services;
using CalneRel.Tests.Ui;

namespace CalneRel.Tests.Connector;

/// <summary>
/// Sales dropped as files into the connector folder, picked up by FileWatcherService as App starts
/// it (StartWatchingAsync with the legacy path, here none, which also starts the connector drop).
/// </summary>
[Collection("Headless")]
public sealed class ConnectorFileDropTests : IDisposable
{
    private readonly TestProfile _profile = new();
    /// <summary>
    /// Set only once StartAsync builds the watcher; Dispose stops it only if it exists.
    /// </summary>
    private FileWatcherService? _watcher;

    public ConnectorFileDropTests(HeadlessAppFixture app) { }

    public void Dispose()
    {
        _watcher?.StopWatchingAsync().GetAwaiter().GetResult();
        _profile.Dispose();
    }

    private async Task<(ConnectorTill Till, string Root)> StartAsync()
    {
        var till = await ConnectorTill.BuildAsync(_profile);
        var root = Path.Combine(_profile.Root, "connector");
        Directory.CreateDirectory(root);
        // The connector root is stored before the watcher starts, since starting is what sets up
        // the drop under that folder.
        await till.Prefs.SetAsync("connector.files.root", root);
        // The legacy receipt import services are not reached: no legacy folder is configured.
        _watcher = new FileWatcherService(till.Prefs, null!, new JsonReceiptParser(), null!, null!, null!,
            till.Db, null!, till.FileDrop);
        // An empty legacy path makes StartWatchingAsync return false, yet the connector drop still
        // starts and creates its inbox folder.
        Assert.False(await _watcher.StartWatchingAsync(""));
        Assert.True(Directory.Exists(Path.Combine(root, "inbox")));
        return (till, root);
    }

    /// <summary>The producer's side of the contract: write a temp name, then rename to the ready name.</summary>
    private static void Drop(string root, string messageId, string json)
    {
        // Only the .ready.json name is meant to be picked up, and it appears through a rename once
        // the content is fully written.
        var temp = Path.Combine(root, "inbox", messageId + ".tmp");
        File.WriteAllText(temp, json);
        File.Move(temp, Path.Combine(root, "inbox", messageId + ".ready.json"));
    }

    private static async Task<string> WaitForAsync(string path)
    {
        // Polls every 100 ms up to 300 times, about 30 seconds, before failing.
        for (var i = 0; i < 300 && !File.Exists(path); i++)
            await Task.Delay(100);
        Assert.True(File.Exists(path), path + " did not appear.");
        return path;
    }

    [Fact]
    public async Task SaleFile_DroppedInTheInbox_IsImportedAndAnsweredWithAResultFile()
    {
        var (till, root) = await StartAsync();
        // Without this call the stored mode stays internal and the sale is refused, as in the next
        // test.
        await till.ExternalManagedAsync("FILE_DROP");
        var messageId = Guid.NewGuid().ToString("D");

        Drop(root, messageId, ConnectorTill.Sale(messageId, "RESULT_FILE"));

        var resultPath = await WaitForAsync(Path.Combine(root, "results", messageId + ".result.json"));
        await WaitForAsync(Path.Combine(root, "failed", messageId + ".ready.json"));
        using var result = JsonDocument.Parse(await File.ReadAllTextAsync(resultPath));
        Assert.Equal("ACCEPTED", result.RootElement.GetProperty("acceptance").GetString());
        Assert.Equal("FISCAL_CONFIG_BLOCKED", result.RootElement.GetProperty("error").GetProperty("code").GetString());
        var row = await till.Inbox.GetByMessageIdAsync(messageId);
        Assert.NotNull(row);
        Assert.Equal("FILE_DROP", row!.Transport);
        // The ready file has left the inbox, so it is not picked up twice.
        Assert.False(File.Exists(Path.Combine(root, "inbox", messageId + ".ready.json")));
    }

    [Fact]
    public async Task SaleFile_InInternalMode_IsQuarantinedWithTheChannelRefusal()
    {
        // No mode change here: the channel refuses the sale because the operating mode is
        // internal.
        var (till, root) = await StartAsync();
        var messageId = Guid.NewGuid().ToString("D");

        Drop(root, messageId, ConnectorTill.Sale(messageId, "RESULT_FILE"));

        var report = await WaitForAsync(Path.Combine(root, "quarantine", messageId + ".ready.error.txt"));
        var text = await File.ReadAllTextAsync(report);
        Assert.Contains("COMMAND_VALIDATION_FAILED", text);
        Assert.Contains("OPERATING_MODE_INTERNAL", text);
        // The refusal happens before the inbox, so no row exists for the message.
        Assert.Null(await till.Inbox.GetByMessageIdAsync(messageId));
    }
}
