/*
 * Runs a coupon e-mail from request to recorded delivery. An issued sale comes from
 * CouponFixtures, and SMTP settings pointing at a local plain-text sink are saved.
 * CouponEmailService gets a printer and a document loader that render only the parts behind the
 * emblem gate. Three send requests check the unusable-address, queued and too-soon replies. One
 * drain then delivers the queued mail over SMTP to SmtpSink. Last, the test checks the mail's
 * recipient, subject, attachment name and PDF type, and the single delivery row's final state.
 * SmtpSink accepts each TCP client on its own task and passes every finished message through an
 * unbounded channel to NextAsync.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using CalneRel.Core.Email;
using CalneRel.Core.Fiscal.Document;
using CalneRel.Core.Printing;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services.Email;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Printing;
using CalneRel.Tests.Ui;

namespace CalneRel.Tests.Print;

/// <summary>
/// A coupon e-mail as the program sends it: the settings saved through the settings store, the
/// coupon queued by CouponEmailService, drained over SMTP by SmtpCouponEmailTransport (MailKit) to
/// a minimal SMTP listener on 127.0.0.1 that this test starts, and the delivery recorded. The
/// coupon PDF and facts come from behind FiscalEmblemGate (the approved emblem is absent).
/// </summary>
[Collection("Headless")]
public sealed class CouponEmailTests : IDisposable
{
    /// <summary>
    /// Each test instance owns a fresh profile, removed in Dispose.
    /// </summary>
    private readonly TestProfile _profile = new();

    /// <summary>
    /// Taking the fixture makes xUnit supply the shared Headless collection fixture; it is not
    /// kept.
    /// </summary>
    public CouponEmailTests(HeadlessAppFixture app) { }

    public void Dispose() => _profile.Dispose();

    [Fact]
    public async Task A_coupon_email_is_queued_delivered_over_smtp_and_recorded()
    {
        // The fixture returns the initialized database, the prefs and the sale after its snapshot
        // is sealed; the asset store is not needed here.
        var (db, prefs, sale, _) = await CouponFixtures.IssuedSaleAsync(_profile);
        using var smtp = new SmtpSink();
        var settingsStore = new CouponEmailSettingsStore(prefs, _profile.Keys);
        // The sink speaks no TLS, so the settings use no security and allow an unencrypted
        // connection to the sink's port on loopback.
        await settingsStore.SaveAsync(CouponEmailSettings.Empty with
        {
            Method = CouponEmailMethod.Smtp, Host = "127.0.0.1", Port = smtp.Port, Security = SmtpSecurity.None,
            AllowUnencrypted = true, FromAddress = "kupon@shitorja.test", FromDisplayName = "Shitorja Test",
        });
        // The store gets a factory for the connection and a clock, and reads both through those
        // delegates.
        var deliveries = new CouponEmailDeliveryStore(() => db.GetDatabaseConnection(), () => DateTime.UtcNow);
        var service = new CouponEmailService(deliveries, settingsStore, new SmtpCouponEmailTransport(),
            PdfBehindGatePrinter.Create(), prefs, db, new DeviceMailAppHandOff(), new LoaderBehindGate());

        // A malformed address is refused with its own message; the single row asserted later shows
        // it queued nothing.
        Assert.Equal(AppResources.CouponEmailAddressUnusableMsg, await service.SendCouponAsync(sale, "not-an-address", 1));
        // Only this call queues a mail.
        Assert.Equal(AppResources.CouponEmailQueuedMsg, await service.SendCouponAsync(sale, "klient@example.test", 1));
        // Asking again at once for the same sale and address gets the too-soon message, not a
        // second queued mail.
        Assert.Equal(AppResources.CouponEmailTooSoonMsg, await service.SendCouponAsync(sale, "klient@example.test", 1));
        // The drain is what sends the queued mail over SMTP and updates its row.
        await service.DrainAsync();

        // Waits up to 30 seconds for the sink to finish receiving a message.
        var mail = await smtp.NextAsync();
        // The recipient is kept as the text after RCPT TO:, angle brackets included.
        Assert.Contains("<klient@example.test>", mail.Recipients);
        // The subject is checked as the format string filled with an empty argument.
        Assert.Contains("Subject: " + string.Format(AppResources.CouponEmailSubjectFormat, ""), mail.Data);
        Assert.Contains(CouponEmailSettings.AttachmentFileName(sale.TransactionNumber), mail.Data);
        Assert.Contains("application/pdf", mail.Data);

        // Exactly one delivery row exists for the sale, sent on its first attempt and with a
        // completion time.
        var row = Assert.Single(await deliveries.ForTransactionAsync(sale.Id));
        Assert.Equal(CouponEmailDeliveryStore.StateSent, row.State);
        Assert.Equal(1, row.AttemptCount);
        Assert.NotNull(row.CompletedUtc);
        // The connection is closed here, before Dispose removes the profile.
        await db.GetDatabaseConnection().CloseAsync();
    }

    /// <summary>CouponDocumentLoader's steps with the stand-in emblem in place of the absent artwork.</summary>
    internal sealed class LoaderBehindGate : ICouponDocumentLoader
    {
        /// <summary>
        /// Returns the document built with the plain emblem image, and no snapshot problems.
        /// </summary>
        public Task<CouponDocumentLoad> LoadAsync(Transaction transaction, bool isReprintCopy) =>
            Task.FromResult(new CouponDocumentLoad(CouponFixtures.DocumentBehindGate(transaction), Array.Empty<SnapshotProblem>()));
    }

    /// <summary>The printer's coupon PDF and preview PNG, rendered behind the gate; nothing else of the printer is used.</summary>
    public class PdfBehindGatePrinter : DispatchProxy
    {
        public static IThermalPrinterService Create() => Create<IThermalPrinterService, PdfBehindGatePrinter>();

        /// <summary>
        /// Calls are dispatched by method name. Only the PDF and preview-PNG renderers answer;
        /// every other member throws NotSupportedException, so any other printer use fails the
        /// test.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod?.Name switch
        {
            nameof(IThermalPrinterService.RenderCouponPdfAsync) => Task.FromResult<byte[]?>(CouponFixtures.PdfBehindGate((Transaction)args![0]!)),
            nameof(IThermalPrinterService.RenderCouponArtifactPngAsync) => Task.FromResult<(byte[], IReadOnlyList<SnapshotProblem>)>((
                CouponFixtures.SheetBehindGate(CouponFixtures.DocumentBehindGate((Transaction)args![0]!),
                    CouponTransportGeometry.ForDigitalArtifact(58, 600f), RasterQuality.HighFidelity).Sheet.Png,
                Array.Empty<SnapshotProblem>())),
            _ => throw new NotSupportedException(targetMethod?.Name)
        };
    }

    /// <summary>A minimal SMTP receiver on 127.0.0.1 (no TLS, no auth): it records each message.</summary>
    internal sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free loopback port; Port reads it back after Start.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly System.Threading.Channels.Channel<(List<string> Recipients, string Data)> _mails =
            System.Threading.Channels.Channel.CreateUnbounded<(List<string>, string)>();

        public SmtpSink()
        {
            // The listener starts before the accept loop, so Port is valid as soon as the
            // constructor returns.
            _listener.Start();
            _ = Task.Run(AcceptLoopAsync);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public async Task<(List<string> Recipients, string Data)> NextAsync()
        {
            // If no message arrives in 30 seconds, the read is cancelled and the wait throws.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            return await _mails.Reader.ReadAsync(timeout.Token);
        }

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                // AcceptTcpClientAsync throws once Dispose stops the listener, and the loop then
                // ends.
                try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
                // Each connection is served on its own task, so a slow client does not hold up the
                // next accept.
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            // Disposes the client on every exit, including QUIT and a closed stream.
            using var _ = client;
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            // SMTP lines end in CRLF, and AutoFlush sends each reply as it is written.
            var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            // The 220 greeting is written before any client line is read.
            await writer.WriteLineAsync("220 sink ready");
            var recipients = new List<string>();
            while (await reader.ReadLineAsync() is { } line)
            {
                var verb = line.Split(' ')[0].ToUpperInvariant();
                switch (verb)
                {
                    // A two-line EHLO reply: "250-" marks a continuation line and "250 " the last
                    // one.
                    case "EHLO": await writer.WriteLineAsync("250-sink\r\n250 8BITMIME"); break;
                    case "HELO": await writer.WriteLineAsync("250 sink"); break;
                    case "RCPT": recipients.Add(line[(line.IndexOf(':') + 1)..].Trim()); await writer.WriteLineAsync("250 ok"); break;
                    case "DATA":
                        await writer.WriteLineAsync("354 go ahead");
                        var data = new StringBuilder();
                        while (await reader.ReadLineAsync() is { } d && d != ".") data.Append(d).Append("\r\n");
                        // The recipients are copied because the list is cleared for the next
                        // message on this connection.
                        await _mails.Writer.WriteAsync((new List<string>(recipients), data.ToString()));
                        recipients.Clear();
                        await writer.WriteLineAsync("250 queued");
                        break;
                    // QUIT ends the session; the using statement above then closes the client.
                    case "QUIT": await writer.WriteLineAsync("221 bye"); return;
                    // Every other verb, MAIL FROM among them, gets a plain 250.
                    default: await writer.WriteLineAsync("250 ok"); break;
                }
            }
        }

        /// <summary>
        /// Stopping the listener ends the accept loop; connections already being served keep
        /// running.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }
}
