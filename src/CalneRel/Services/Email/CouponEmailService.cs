/*
 * Sends an issued coupon to a customer by e-mail in one of two ways. With the device mail app, the
 * message is built and handed over at once. With SMTP, a delivery row is queued after address and
 * per-coupon rate checks, and a background drain is started. The drain runs one at a time behind a
 * semaphore. It claims queued rows, rebuilds each message from the sealed coupon document and the
 * printer's PDF, and sends it through the transport. Each row ends as Sent, goes back to Queued
 * for another try, or becomes Failed once MaxAttempts is reached.
 */
using System.Net;
using System.Text;
using CalneRel.Core.Email;
using CalneRel.Core.Fiscal;
using CalneRel.Core.Fiscal.Document;
using CalneRel.Core.Identity;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Printing;

namespace CalneRel.Services.Email;

/// <summary>
/// E-mails an issued coupon to the customer: through SMTP by way of the delivery queue (drained
/// at once and then every 15 minutes by the app), or handed to the device's mail app. The mail
/// carries the canonical coupon PDF and the coupon's facts from its sealed document.
/// </summary>
public sealed class CouponEmailService
{
    /// <summary>At most this many mails are queued for one coupon.</summary>
    public const int MaxPerCoupon = 5;

    /// <summary>A failed mail is tried this many times before it is given up.</summary>
    public const int MaxAttempts = 3;

    /// <summary>The shortest time between two mails requested for one coupon.</summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(30);

    /// <summary>The content id the HTML body uses for the inline logo (<c>cid:logo</c>).</summary>
    public const string LogoContentId = "logo";

    private readonly CouponEmailDeliveryStore _deliveries;
    private readonly CouponEmailSettingsStore _settings;
    private readonly ICouponEmailTransport _transport;
    private readonly IThermalPrinterService _printer;
    private readonly IDatabaseService _database;
    private readonly DeviceMailAppHandOff _handOff;
    private readonly ICouponDocumentLoader _documents;
    /// <summary>
    /// A single-permit gate, so the drain started after each enqueue and the app's periodic drain
    /// never claim and send at the same time.
    /// </summary>
    private readonly SemaphoreSlim _drainGate = new(1, 1);

    public CouponEmailService(
        CouponEmailDeliveryStore deliveries,
        CouponEmailSettingsStore settings,
        ICouponEmailTransport transport,
        IThermalPrinterService printer,
        IPreferencesService preferences,
        IDatabaseService database,
        DeviceMailAppHandOff handOff,
        ICouponDocumentLoader documents)
    {
        _deliveries = deliveries;
        _settings = settings;
        _transport = transport;
        _printer = printer;
        _database = database;
        _handOff = handOff;
        _documents = documents;
    }

    /// <summary>
    /// The coupon preview's send action: queues (SMTP) or hands over (mail app) the coupon
    /// e-mail and returns the status text to show.
    /// </summary>
    public async Task<string> SendCouponAsync(Transaction transaction, string? recipient, int operatorUserId)
    {
        // Settings are read on every send, so the checks below use the method and credentials as
        // they are now.
        var settings = await _settings.LoadAsync();
        if (!settings.IsUsable) return AppResources.CouponEmailNotConfiguredMsg;
        if (!IsIssued(transaction)) return AppResources.CouponEmailNotIssuedMsg;

        // The mail-app path skips the address check, the per-coupon limits and the queue; the
        // recipient goes to the hand-off as given, possibly null or untrimmed.
        if (settings.Method == CouponEmailMethod.DeviceMailApp)
        {
            var message = await BuildMessageAsync(transaction, recipient?.Trim() ?? "");
            if (message is null) return AppResources.CouponEmailHandOverFailedMsg;
            var handed = await _handOff.HandOverAsync(recipient, message.Subject, message.TextBody,
                message.PdfBytes, message.PdfFileName);
            return handed ? AppResources.CouponEmailHandedOverMsg : AppResources.CouponEmailHandOverFailedMsg;
        }

        var to = (recipient ?? "").Trim();
        if (!EmailNormalization.LooksLikeEmail(to)) return AppResources.CouponEmailAddressUnusableMsg;

        // Rows come newest first, so earlier[0] is the latest request. The count includes rows in
        // every state, so failed or abandoned mails also use up the five. Example: latest queued
        // 20 seconds ago gives 20 s < 30 s, so the request is refused as too soon.
        var earlier = await _deliveries.ForTransactionAsync(transaction.Id);
        if (earlier.Count >= MaxPerCoupon) return AppResources.CouponEmailLimitMsg;
        if (earlier.Count > 0 && DateTime.UtcNow - earlier[0].QueuedUtc < MinInterval)
            return AppResources.CouponEmailTooSoonMsg;

        // The caller gets the queued message without waiting for the send; the drain runs on the
        // thread pool and its exceptions are discarded.
        await _deliveries.EnqueueAsync(transaction.Id, transaction.TransactionNumber, to, operatorUserId);
        _ = Task.Run(async () =>
        {
            try { await DrainAsync(); } catch (Exception) { /* the app's drain loop retries */ }
        });
        return AppResources.CouponEmailQueuedMsg;
    }

    /// <summary>Once at start: mails a dead process left half-sent go back to the queue, stale ones are abandoned.</summary>
    public Task SweepAbandonedAsync() => _deliveries.SweepAbandonedAsync();

    /// <summary>Sends every queued mail through SMTP; one drain at a time.</summary>
    public async Task DrainAsync()
    {
        // A second caller waits rather than returning, then drains again; by then it sees only
        // rows queued or put back in the meantime, since claimed rows are no longer Queued.
        await _drainGate.WaitAsync();
        try
        {
            var settings = await _settings.LoadAsync();
            // When SMTP is not the chosen method or is unusable, queued rows stay Queued;
            // SweepAbandonedAsync abandons any row still queued once AbandonAfter has passed since
            // it was queued.
            if (settings.Method != CouponEmailMethod.Smtp || !settings.IsUsable) return;

            // Claimed rows are already in Sending with AttemptCount raised, and come oldest first.
            var due = await _deliveries.ClaimDueAsync();
            if (due.Count == 0) return;
            // The password is fetched only when there is something to send.
            var password = await _settings.GetPasswordAsync();
            foreach (var delivery in due)
                await SendOneAsync(settings, password, delivery);
        }
        finally
        {
            _drainGate.Release();
        }
    }

    private async Task SendOneAsync(CouponEmailSettings settings, string password, CouponEmailDelivery delivery)
    {
        // AttemptCount already counts the current attempt. With MaxAttempts 3, failures on
        // attempts 1 and 2 put the row back in the queue, and a failure on attempt 3 marks it
        // Failed for good.
        var final = delivery.AttemptCount >= MaxAttempts;
        try
        {
            var transaction = await _database.GetTransactionByIdAsync(delivery.TransactionId);
            var message = transaction is null ? null : await BuildMessageAsync(transaction, delivery.Recipient);
            // A missing transaction, or a document or PDF that cannot be produced, counts as a
            // failed attempt like a transport error.
            if (message is null)
            {
                await _deliveries.MarkFailedAsync(delivery.Id, "The coupon document is not available.", final);
                return;
            }

            var result = await _transport.SendAsync(settings, password, message, CancellationToken.None);
            if (!result.Delivered)
            {
                // The transport's error text is passed through
                // CouponEmailPolicy.ScrubErrorForStorage together with the sender address before
                // it is stored on the row.
                await _deliveries.MarkFailedAsync(delivery.Id,
                    CouponEmailPolicy.ScrubErrorForStorage(result.Error, settings.FromAddress), final);
                return;
            }

            await _deliveries.MarkSentAsync(delivery.Id);
            // The audit entry is caught on its own, so a logging error cannot reach the outer
            // catch and turn an already sent mail into a failure that would be queued again.
            try
            {
                await _database.LogActionAsync("CouponEmailDeliveries", "COUPON_EMAIL_SENT",
                    delivery.Id.ToString(), null,
                    new { delivery.TransactionNumber, delivery.AttemptCount }, delivery.OperatorUserId);
            }
            catch (Exception) { /* the delivery row already records the send */ }
        }
        catch (Exception ex)
        {
            // Any other exception thrown during the attempt is recorded as a failed attempt, with
            // the same scrubbing and the same final rule.
            await _deliveries.MarkFailedAsync(delivery.Id,
                CouponEmailPolicy.ScrubErrorForStorage(ex.Message, settings.FromAddress), final);
        }
    }

    /// <summary>An issued coupon has its sealed snapshot and, for a correction, committed effects.</summary>
    private static bool IsIssued(Transaction transaction) =>
        transaction is not null
        && !string.IsNullOrWhiteSpace(transaction.ReceiptSnapshotJson)
        && CouponIssuanceCommitPolicy.Validate(transaction.FiscalCouponTypeAtIssue, transaction.CorrectionEffectsAppliedUtc) is null;

    /// <summary>The mail for one coupon, or null when its document or PDF cannot be produced.</summary>
    private async Task<CouponEmailMessage?> BuildMessageAsync(Transaction transaction, string recipient)
    {
        // The document is loaded as the original, not as a reprint copy.
        var loaded = await _documents.LoadAsync(transaction, isReprintCopy: false);
        if (!loaded.IsLoaded) return null;
        // A null or zero-length PDF means no message, because the mail has no use without its
        // attachment.
        var pdf = await _printer.RenderCouponPdfAsync(transaction, null);
        if (pdf is null || pdf.Length == 0) return null;

        var document = loaded.Document!;
        // The language follows the current UI culture of the thread that builds the message.
        var language = ReceiptLanguagePolicy.FromUiCulture(
            System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        // An empty logo array is treated as no logo, so HasLogo is false and the HTML holds no cid
        // reference without a matching image.
        var logo = document.BusinessLogoPng is { Length: > 0 } ? document.BusinessLogoPng : null;
        // The coupon number falls back in order: the daily number text, then the coupon number,
        // then the transaction number. For example, a blank daily text and a blank coupon number
        // give the trimmed transaction number.
        var facts = new CouponEmailFacts(
            document.Party.TaxpayerName,
            document.Party.UnitName,
            document.Party.City,
            ReceiptLabels.Resolve(document.TitleKey, language),
            FirstNonBlank(document.DailyCouponNumberText, document.CouponNumber, transaction.TransactionNumber),
            document.IssuedAtText,
            document.GrandTotal.Text,
            document.Nuikf,
            document.TelradorId.Value,
            logo is not null);
        var labels = new CouponEmailLabels(
            AppResources.CouponEmailSubjectFormat,
            AppResources.CouponEmailGreeting,
            AppResources.CouponEmailIntro,
            AppResources.CouponEmailFactNumber,
            AppResources.CouponEmailFactDate,
            AppResources.CouponEmailFactTotal,
            AppResources.CouponEmailFactNuikf,
            AppResources.CouponEmailVerifyNote,
            AppResources.CouponEmailCopyNote);

        // The subject format takes the chosen coupon number as its one argument.
        return new CouponEmailMessage(
            recipient,
            string.Format(labels.SubjectFormat, facts.CouponNumber),
            TextBody(facts, labels),
            HtmlBody(facts, labels),
            pdf,
            CouponEmailSettings.AttachmentFileName(transaction.TransactionNumber),
            logo);
    }

    /// <summary>
    /// One row list feeds both bodies, so the plain and HTML versions show the same facts in the
    /// same order.
    /// </summary>
    private static (string Label, string Value)[] FactRows(CouponEmailFacts facts, CouponEmailLabels labels) =>
    [
        (labels.CouponNumberLabel, facts.CouponNumber),
        (labels.DateLabel, facts.IssuedAtText),
        (labels.TotalLabel, facts.GrandTotalText),
        (labels.NuikfLabel, facts.Nuikf),
    ];

    private static string TextBody(CouponEmailFacts facts, CouponEmailLabels labels)
    {
        var sb = new StringBuilder();
        sb.AppendLine(labels.Greeting).AppendLine();
        sb.AppendLine(labels.Intro).AppendLine();
        sb.AppendLine(facts.CouponTitle);
        foreach (var (label, value) in FactRows(facts, labels))
            sb.Append(label).Append(": ").AppendLine(value);
        sb.AppendLine();
        sb.AppendLine(labels.VerifyNote);
        sb.AppendLine(labels.CopyNote).AppendLine();
        sb.AppendLine(facts.BusinessName);
        // Unit and city are joined with a comma and blanks are dropped; when both are blank the
        // line is empty.
        sb.AppendLine(string.Join(", ", new[] { facts.UnitName, facts.City }.Where(s => !string.IsNullOrWhiteSpace(s))));
        return sb.ToString();
    }

    private static string HtmlBody(CouponEmailFacts facts, CouponEmailLabels labels)
    {
        // Every label and fact is HTML-encoded and null becomes empty; only the fixed markup and
        // the constant logo id are written unencoded.
        static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        var sb = new StringBuilder("<html><body style=\"font-family:sans-serif\">");
        if (facts.HasLogo)
            sb.Append("<p><img src=\"cid:").Append(LogoContentId).Append("\" alt=\"\" style=\"max-width:200px\"/></p>");
        sb.Append("<p>").Append(E(labels.Greeting)).Append("</p>");
        sb.Append("<p>").Append(E(labels.Intro)).Append("</p>");
        sb.Append("<h3>").Append(E(facts.CouponTitle)).Append("</h3><table>");
        foreach (var (label, value) in FactRows(facts, labels))
            sb.Append("<tr><td>").Append(E(label)).Append("</td><td><b>").Append(E(value)).Append("</b></td></tr>");
        sb.Append("</table>");
        sb.Append("<p>").Append(E(labels.VerifyNote)).Append("<br/>").Append(E(labels.CopyNote)).Append("</p>");
        sb.Append("<p>").Append(E(facts.BusinessName)).Append("<br/>")
            .Append(E(string.Join(", ", new[] { facts.UnitName, facts.City }.Where(s => !string.IsNullOrWhiteSpace(s)))))
            .Append("</p></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string when
    /// none is.
    /// </summary>
    private static string FirstNonBlank(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";
}
