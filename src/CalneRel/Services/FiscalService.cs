/*
 * Issues sale and correction coupons to ATK. New issuance passes GateNewIssuanceAsync (sales
 * channel, licence, configuration and identity, clock). AssignIdentityAsync then stamps the
 * coupon, and the coupon is stored before anything is sent. TransmitAsync holds a maintenance
 * operation and resolves the transmission identity. It lets FiscalPreSendGate freeze the row,
 * build the body with BuildPayload and send it with PostAsync. PostAsync signs and posts the body,
 * classifies the outcome and records it on the transaction, in the ledger, in notifications and in
 * offline state. Returns and cancellations turn original lines into negative lines and issue them
 * as correction coupons.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalneRel.Core;
using CalneRel.Core.Connector;
using CalneRel.Core.Fiscal;
using CalneRel.Core.Fiscal.Document;
using CalneRel.Core.Updates;
using CalneRel.Models.Database;
using CalneRel.Models.Fiscal;
using CalneRel.Services.Connector;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Notifications;

namespace CalneRel.Services;

/// <summary>
/// Issues coupons with ATK. A coupon gets its identity (CouponId, NUIKF, type, reference) once, is
/// frozen through <see cref="FiscalPreSendGate"/>, checked by <see cref="CouponPayloadInvariant"/>,
/// signed with the onboarded key and posted to <c>/Splitting</c>; every attempt goes to the
/// transmission ledger and its outcome is classified by <see cref="FiscalTransportClassifier"/>.
/// New issuance is refused without a valid licence.
/// </summary>
public class FiscalService : IFiscalService
{
    private readonly IAtkHttpClientFactory _http;
    private readonly IFiscalCertificateService _certificates;
    private readonly IDatabaseService _db;
    private readonly IPreferencesService _preferences;
    private readonly ITimeService _time;
    private readonly IOfflineStateService _offline;
    private readonly IFiscalTransmissionLedger _ledger;
    private readonly IFiscalDeviceBindingService _binding;
    private readonly Licensing.ILicenseService _license;
    /// <summary>
    /// Optional; when null, the sales-channel gate is skipped.
    /// </summary>
    private readonly ISalesChannelService? _salesChannel;
    /// <summary>
    /// Called each time it is needed; a null result skips receipt sealing.
    /// </summary>
    private readonly Func<Printing.IReceiptSnapshotFactory?> _snapshots;
    private readonly INotificationCenter? _notifications;
    private readonly UpdateMaintenanceGate _maintenance;

    public FiscalService(
        IAtkHttpClientFactory http,
        IFiscalCertificateService certificates,
        IDatabaseService db,
        IPreferencesService preferences,
        ITimeService time,
        IOfflineStateService offline,
        IFiscalTransmissionLedger ledger,
        IFiscalDeviceBindingService binding,
        Licensing.ILicenseService license,
        ISalesChannelService? salesChannel,
        Func<Printing.IReceiptSnapshotFactory?> snapshots,
        INotificationCenter? notifications,
        UpdateMaintenanceGate maintenance)
    {
        _http = http;
        _certificates = certificates;
        _db = db;
        _preferences = preferences;
        _time = time;
        _offline = offline;
        _ledger = ledger;
        _binding = binding;
        _license = license;
        _salesChannel = salesChannel;
        _snapshots = snapshots;
        _notifications = notifications;
        _maintenance = maintenance;
    }

    private sealed record Identity(long Nui, long Pos, long Branch, string FiscalizationNo, string ApplicationId);

    /// <summary>
    /// Reads the identity that onboarding wrote to preferences. A declared compiled application id
    /// takes precedence over the stored one.
    /// </summary>
    private async Task<Identity> ReadIdentityAsync() => new(
        FiscalConfigIdentity.NormalizeId(await _preferences.GetAsync("fiscal_business_id", "")),
        FiscalConfigIdentity.NormalizeId(await _preferences.GetAsync("fiscal_pos_id", "")),
        FiscalConfigIdentity.NormalizeId(await _preferences.GetAsync("fiscal_branch_id", "")),
        (await _preferences.GetAsync("fiscal_fiscalization_number", "")).Trim(),
        AtkApplicationIdentity.IsDeclared ? AtkApplicationIdentity.Value
            : (await _preferences.GetAsync("fiscal_application_id", "")).Trim());

    public async Task<bool> IsConfiguredAsync()
    {
        var id = await ReadIdentityAsync();
        // Every id must be positive and the fiscalization number non-empty after trimming. The
        // certificate and key must also pass the onboarded check.
        return id.Nui > 0 && id.Pos > 0 && id.Branch > 0 && id.FiscalizationNo.Length > 0
            && await _certificates.IsOnboardedAsync();
    }

    /// <summary>
    /// The checks run in order: onboarding complete, configured identity matching the certificate
    /// subject, then device binding. The first failure is returned, and null means issuance may go
    /// ahead.
    /// </summary>
    public async Task<FiscalResponse?> EvaluateIssuanceConfigurationAsync(string origin)
    {
        if (!await IsConfiguredAsync())
            return Refusal("FISCAL_CONFIG_BLOCKED", "Fiscal onboarding is not complete; new coupons cannot be issued.");
        var id = await ReadIdentityAsync();
        var check = await _certificates.EvaluateConfiguredIdentityAsync(new FiscalConfigIdentity(id.Nui, id.Pos, id.Branch));
        if (!check.IsMatch)
            return Refusal("FISCAL_CONFIG_BLOCKED", "The configured fiscal identity differs from the certificate: " + check.Summary);
        var binding = await _binding.EvaluateForIssuanceAsync();
        if (binding.Result.BlocksIssuance)
            return Refusal(binding.Result.Code, binding.Result.Reason);
        return null;
    }

    public async Task<FiscalResponse?> EvaluateIssuanceLicenseAsync(string origin)
    {
        var decision = await _license.EvaluateForIssuanceAsync();
        return decision.Block ? Refusal(decision.Code, decision.Reason) : null;
    }

    public Task<FiscalIssuanceDecision> ResolveIssuanceInstantAsync()
    {
        // The clock is passed as a delegate, so the current time is read only inside
        // FiscalIssuanceClock.Resolve.
        return Task.FromResult(FiscalIssuanceClock.Resolve(_time.IsAcceptableForFiscalOps, _time.LastKnownDrift, () => _time.NowUtc));
    }

    /// <summary>
    /// Every refusal is marked as not attempted and not safe to retry, with the same text in Error
    /// and Message.
    /// </summary>
    private static FiscalResponse Refusal(string code, string message) => new()
    {
        Success = false,
        Error = message,
        Message = message,
        DependencyCode = code,
        TransportOutcome = FiscalTransportOutcome.NotAttempted,
        SafeToRetry = false
    };

    /// <summary>Sales channel, licence, configuration and clock gates in front of a coupon that has no NUIKF yet.</summary>
    private async Task<(FiscalResponse? Refused, FiscalIssuanceInstant? Instant)> GateNewIssuanceAsync(string origin)
    {
        // Corrections that come from the connector arrive with origin "CONNECTOR" and are
        // therefore judged as connector commands. Every origin other than "CONNECTOR" and
        // "CORRECTION" counts as an internal sale.
        if (_salesChannel is not null)
        {
            var channel = await _salesChannel.DecideAsync(origin switch
            {
                "CONNECTOR" => SalesChannelOrigin.ConnectorCommand,
                "CORRECTION" => SalesChannelOrigin.InternalPosReversal,
                _ => SalesChannelOrigin.InternalPosSale
            });
            // When no message is given, the refusal code doubles as the message.
            if (!channel.Allowed) return (Refusal(channel.Code!, channel.Message ?? channel.Code!), null);
        }
        // Gates run in a fixed order (channel, licence, configuration, clock), and the first
        // refusal wins. An instant is returned only when every gate passes.
        var license = await EvaluateIssuanceLicenseAsync(origin);
        if (license is not null) return (license, null);
        var config = await EvaluateIssuanceConfigurationAsync(origin);
        if (config is not null) return (config, null);
        var instant = await ResolveIssuanceInstantAsync();
        if (instant.IsRefused) return (Refusal(instant.RefusalCode!, instant.Detail ?? instant.RefusalCode!), null);
        return (null, instant.Instant);
    }

    public async Task<FiscalResponse> SubmitTransactionAsync(Transaction transaction)
    {
        // A confirmed coupon is reported as issued without passing the gates or being sent again.
        if (transaction.SubmissionState == "Confirmed")
            return new FiscalResponse { Success = true, CouponIssued = true, Message = "Already confirmed.", ResultTransaction = transaction, TransportOutcome = FiscalTransportOutcome.Confirmed };

        // Whether issuance is fresh is decided from FiscalNumber. A coupon that already has its
        // NUIKF skips the gates and identity assignment and goes straight to transmission.
        if (LicenseEnforcementPolicyFresh(transaction))
        {
            var (refused, instant) = await GateNewIssuanceAsync(transaction.IntegrationInboxId is null ? "POS" : "CONNECTOR");
            if (refused is not null) return refused;
            // The instant is always set here, because the gate returned no refusal.
            await AssignIdentityAsync(transaction, FiscalCouponKinds.SaleToken, FiscalCouponKinds.NoReference, instant!);
            // The identity is stored before anything is sent, so what ATK receives matches the
            // stored row. If the store fails, nothing goes out.
            if (!await _db.UpdateTransactionAsync(transaction))
                return Refusal("FISCAL_NOT_STORED", "The coupon identity could not be stored; nothing was sent.");
        }
        var response = await TransmitAsync(transaction);
        // A connector coupon is sealed here; the till's own callers seal theirs with the cart's prices.
        if (response.CouponIssued && transaction.IntegrationInboxId is not null && _snapshots() is { } snapshots)
        {
            // Each line's gross unit price becomes its sealed price; this only runs for connector
            // coupons.
            var items = await _db.GetTransactionItemsAsync(transaction.Id);
            await snapshots.CaptureAsync(transaction, items, items.Select(i => (decimal?)i.UnitPriceGross).ToList(), FiscalDocumentKind.Sale);
        }
        return response;
    }

    private static bool LicenseEnforcementPolicyFresh(Transaction t) =>
        Core.Licensing.LicenseEnforcementPolicy.IsFreshIssuance(t.FiscalNumber);

    /// <summary>CouponId, NUIKF, the day's coupon number and the identity the coupon is issued under, set once.</summary>
    private async Task AssignIdentityAsync(Transaction t, string typeToken, string reference, FiscalIssuanceInstant instant)
    {
        var id = await ReadIdentityAsync();
        // An instant already stored with the coupon (connector, receipt import) is its issuance instant.
        var issuedAtUtc = FiscalIssuedInstantPolicy.IssuedAtUtc(t) ?? instant.IssuedAtUtc;
        // The row id is the per-coupon sequence, with a floor of 1 (an id of 0 gives 1). The row
        // must therefore already be stored for the sequence to be its own.
        var sequence = (ulong)Math.Max(1, t.Id);
        // Compose returns null when branch, POS or sequence fall outside the ATK range, and the
        // exception below then leaves this method.
        var couponId = CouponIdentityNumber.Compose((ulong)id.Branch, (ulong)id.Pos, sequence)
            ?? throw new InvalidOperationException("The CouponId does not fit the ATK range.");
        t.AtkCouponIdText = couponId;
        // If the text form does not parse back, the numeric copy stays 0.
        t.AtkCouponId = CouponIdentityNumber.TryParse(couponId, out var u) ? CouponIdentityNumber.ToStoredLong(u) : 0;
        // The NUIKF is built from the fiscalization number, the branch, the issuance instant in
        // Unix seconds and the sequence, all formatted with invariant culture.
        t.FiscalNumber = FiscalMath.BuildNuikf(id.FiscalizationNo, id.Branch.ToString(CultureInfo.InvariantCulture),
            FiscalInstant.ToUnixSeconds(issuedAtUtc).ToString(CultureInfo.InvariantCulture), (long)sequence);
        // The daily number is given only once. It is the highest number among today's local-date
        // coupons plus one. For example, today's numbers 1, 2 and 5 give 6, and a day with no
        // coupons gives 1.
        if (t.DailyCouponNumber == 0)
        {
            var today = await _db.GetTransactionsByDateRangeAsync(DateTime.Today, DateTime.Today.AddDays(1).AddTicks(-1));
            t.DailyCouponNumber = today.Select(r => r.DailyCouponNumber).DefaultIfEmpty(0).Max() + 1;
        }
        // The identity is copied onto the coupon as it stands at issue. PostAsync headers, the BEN
        // field and correction ownership checks read these copies, not the current preferences.
        t.FiscalCouponTypeAtIssue = typeToken;
        t.ReferenceCouponIdAtIssue = reference;
        t.FiscalIssuedAtUtc = issuedAtUtc;
        t.FiscalBusinessNuiAtIssue = id.Nui.ToString(CultureInfo.InvariantCulture);
        t.FiscalPosIdAtIssue = id.Pos.ToString(CultureInfo.InvariantCulture);
        t.FiscalBranchIdAtIssue = id.Branch.ToString(CultureInfo.InvariantCulture);
        t.FiscalApplicationIdAtIssue = id.ApplicationId;
        t.FiscalEnvironmentAtIssue = FiscalArtifactChannel.Current;
        // Without a certificate, the fingerprint and subject are stored as empty strings.
        var status = await _certificates.GetCertificateStatusAsync();
        t.FiscalCertificateFingerprintAtIssue = status.FingerprintSha256 ?? "";
        t.FiscalCertificateSubjectAtIssue = status.Subject ?? "";
        t.FiscalIdentityCapturedUtc = DateTime.UtcNow;
    }

    /// <summary>Freeze, prepare, post and record one coupon that already has its identity.</summary>
    private async Task<FiscalResponse> TransmitAsync(Transaction transaction)
    {
        // A null operation means an update is being installed. Otherwise, using keeps the
        // operation open for the whole freeze-and-post.
        using var operation = _maintenance.BeginOperation();
        if (operation is null)
            return Refusal("UPDATE_MAINTENANCE", "An update is being installed; the coupon stays queued.");
        // The transmission identity comes only from values stored on the coupon at issue.
        var (identity, reason) = CouponTransmissionIdentityResolver.Resolve(transaction.FiscalCouponTypeAtIssue,
            transaction.ReferenceCouponIdAtIssue, transaction.AtkCouponIdText, transaction.AtkCouponId, null);
        if (identity is null)
            return Refusal("CORRECTION_IDENTITY_UNRESOLVED", reason ?? "The coupon has no fiscal identity.");

        // The last callback reloads the row, sets its status and appends the note on a new line.
        // It returns false when the row no longer exists.
        var gate = new FiscalPreSendGate(
            id => _db.GetTransactionByIdAsync(id),
            (t, _) => _db.UpdateTransactionAsync(t),
            t => _db.UpdateTransactionAsync(t),
            async (id, status, note) =>
            {
                var row = await _db.GetTransactionByIdAsync(id);
                if (row is null) return false;
                row.Status = status;
                row.Notes = string.IsNullOrEmpty(row.Notes) ? note : row.Notes + "\n" + note;
                return await _db.UpdateTransactionAsync(row);
            });

        // The prepare step fills this in and the send step reads it with body!, so the send
        // expects the prepare step to have run first and succeeded.
        byte[]? body = null;
        // The pre-send marker is asked for only when the coupon does not already carry one.
        var (result, aborted) = await gate.TransmitAsync(transaction,
            async t =>
            {
                var items = await _db.GetTransactionItemsAsync(t.Id);
                var (payload, failure) = BuildPayload(t, items, identity);
                body = payload;
                return failure;
            },
            t => PostAsync(t, body!),
            recordPreSendMarker: !FiscalPreSendGate.IsPreSendMarkerRecorded(transaction));

        // An aborted pre-send is reported as not attempted with PreSendAborted set.
        // IssueCorrectionAsync uses that flag to hold back the returned quantities.
        if (aborted is not null)
        {
            return new FiscalResponse
            {
                Success = false,
                PreSendAborted = true,
                DependencyCode = aborted.Code,
                Error = aborted.Detail,
                Message = aborted.Detail,
                CouponIssued = false,
                TransportOutcome = FiscalTransportOutcome.NotAttempted,
                ResultTransaction = transaction
            };
        }
        return result!;
    }

    /// <summary>
    /// Explicit A, C, D and E codes are kept. Otherwise a rate of 1 or more is read as a
    /// percentage, so 18 becomes 0.18 and maps to E, 8 maps to D, and any other rate, such as 5 or
    /// 0, maps to C.
    /// </summary>
    private static string TaxCode(TransactionItem item)
    {
        if (item.TaxRateCode is "A" or "C" or "D" or "E") return item.TaxRateCode;
        var rate = item.TaxRate >= 1m ? item.TaxRate / 100m : item.TaxRate;
        return rate switch { 0.18m => "E", 0.08m => "D", _ => "C" };
    }

    /// <summary>
    /// A and C both count as zero VAT in the tax-group split.
    /// </summary>
    private static decimal RateOf(string code) => code switch { "D" => 0.08m, "E" => 0.18m, _ => 0m };

    /// <summary>The /Splitting body, or the reason the coupon is inconsistent and must not be sent.</summary>
    private static (byte[]? Body, string? Failure) BuildPayload(Transaction t, List<TransactionItem> items, CouponTransmissionIdentity identity)
    {
        var couponItems = new List<CouponItem>();
        var checkItems = new List<CouponPayloadItem>();
        foreach (var item in items)
        {
            // Quantities and amounts are made positive, so correction lines with negative values
            // serialize the same way as sale lines.
            var qty = Math.Abs(item.Quantity);
            // Gross is net plus tax in cents. For example, TotalAmount 10.00 and TaxAmount 1.80
            // give 1180.
            var gross = CouponMath.ToCents(Math.Abs(item.TotalAmount + item.TaxAmount));
            var code = TaxCode(item);
            // Item prices are in hundredths of a cent. For example, gross 1180 with quantity 3
            // gives 118000 / 3 = 39333.33, which rounds to 39333, while Total is 118000. A
            // quantity of 0 gives price 0.
            var unit = qty == 0m ? 0L : (long)Math.Round(gross * 100m / qty, MidpointRounding.AwayFromZero);
            couponItems.Add(new CouponItem
            {
                Name = item.ProductName ?? "",
                Price = unit,
                Quantity = qty,
                Unit = item.Unit ?? "",
                TaxRate = code,
                Total = gross * 100L,
                Type = "1"
            });
            checkItems.Add(new CouponPayloadItem(gross * 100L, code, unit));
        }

        // Tax groups are kept in cents: each item's Total is divided back by 100. VAT is worked
        // out and rounded to cents per item, then summed, so a group's tax is the sum of rounded
        // item taxes. For example, Total 118000 enters VatOfGross as 11.80.
        var groups = couponItems.GroupBy(i => i.TaxRate).Select(g =>
        {
            var gross = g.Sum(i => i.Total / 100);
            var tax = g.Sum(i => CouponMath.ToCents(FiscalMath.VatOfGross(i.Total / 10000m, RateOf(i.TaxRate))));
            return new TaxGroup { TaxRate = g.Key, TotalForTax = gross - tax, TotalTax = tax };
        }).ToList();
        // The total is in cents. Dividing by 100 is exact, because each Total was built as cents
        // times 100.
        var total = couponItems.Sum(i => i.Total / 100);
        var payments = ParsePayments(t, total);

        // The invariant receives the total, the group sums, the absolute discount in cents, the
        // per-item checks, the payment amounts, the groups and the correction flag. Any failure
        // text stops the coupon before it is signed or sent.
        var failure = CouponPayloadInvariant.Validate(total, groups.Sum(g => g.TotalForTax), groups.Sum(g => g.TotalTax),
            CouponMath.ToCents(Math.Abs(t.DiscountAmount)), checkItems, payments.Select(p => p.Amount).ToList(),
            groups.Select(g => new CouponPayloadTaxGroup(g.TaxRate, g.TotalForTax, g.TotalTax)).ToList(),
            identity.IsCorrection);
        if (failure is not null) return (null, "The coupon totals are inconsistent: " + failure);

        // The wire amount comes from CorrectionWirePolicy, based on the total and whether the
        // coupon is a correction. Time is taken from the coupon, not from the clock.
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            BEN = t.FiscalBusinessNuiAtIssue,
            CouponId = identity.CouponId,
            NUIKF = t.FiscalNumber,
            Type = identity.AtkTypeValue,
            ReferenceNo = identity.ReferenceCouponId,
            Time = FiscalIssuedInstantPolicy.CouponUnixSeconds(t),
            TOTLAMT = CorrectionWirePolicy.Amount(total, identity.IsCorrection),
            Items = couponItems,
            TaxGroups = groups,
            Payments = payments.Select(p => new { Type = p.Method, p.Amount })
        });
        return (body, null);
    }

    /// <summary>"Method1:Amount1;Method2:Amount2", or the whole total in the transaction's method.</summary>
    private static List<(string Method, long Amount)> ParsePayments(Transaction t, long totalCents)
    {
        var list = new List<(string, long)>();
        // Each part is split at its last colon, so a method name may itself contain colons. For
        // example, "Cash:5.50;Card:10" gives Cash 550 and Card 1000. Parts with no colon, a
        // leading colon or an amount that does not parse are skipped.
        foreach (var part in (t.PaymentsJson ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = part.LastIndexOf(':');
            if (i > 0 && decimal.TryParse(part[(i + 1)..], NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
                list.Add((part[..i].Trim(), CouponMath.ToCents(Math.Abs(amount))));
        }
        // With no usable parts, the whole total is booked under the transaction's method, or
        // "Cash" when none is set.
        if (list.Count == 0) list.Add((string.IsNullOrWhiteSpace(t.PaymentMethod) ? "Cash" : t.PaymentMethod, totalCents));
        return list;
    }

    private async Task<FiscalResponse> PostAsync(Transaction t, byte[] body)
    {
        // The attempt number is the stored retry count plus one, and a null count gives attempt 1.
        // The hash covers exactly the bytes that are signed and posted.
        var baseUrl = await FiscalCertificateService.ResolveBaseUrlAsync(_preferences);
        var ctx = new FiscalTransmissionContext
        {
            TransactionNumber = t.TransactionNumber,
            Nuikf = t.FiscalNumber,
            AttemptNumber = (t.SyncRetryCount ?? 0) + 1,
            PayloadSha256 = Convert.ToHexString(SHA256.HashData(body)),
            RequestUrl = baseUrl + "/Splitting",
            Environment = FiscalArtifactChannel.Current,
            Trigger = "send"
        };
        // A ledger error does not stop the send.
        try { await _ledger.RecordSentAsync(ctx); } catch (Exception) { }

        // A null result means there is no certificate or key. No HTTP request is made, and the
        // outcome becomes NotAttempted.
        var signed = await _certificates.SignAsync(body);
        int? httpStatus = null;
        string responseBody = "";
        string? atkId = null;
        int? socketError = null;
        bool writeStarted = false, timedOut = false;
        Exception? failure = null;
        if (signed is null)
        {
            failure = new InvalidOperationException("No fiscal certificate and key to sign the coupon.");
        }
        else
        {
            try
            {
                using var client = _http.Create();
                using var request = new HttpRequestMessage(HttpMethod.Post, ctx.RequestUrl)
                {
                    Content = new ByteArrayContent(body)
                };
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                request.Headers.Add("clientId", t.FiscalApplicationIdAtIssue);
                request.Headers.Add("fiscalDeviceId", t.FiscalPosIdAtIssue);
                request.Headers.Add("hdrBranchNo", t.FiscalBranchIdAtIssue);
                request.Headers.Add("X-Certificate", signed.Value.CertificateBase64);
                request.Headers.Add("X-Signature", signed.Value.SignatureBase64);
                // This is set just before the request is sent. A socket-level failure below resets
                // it, because the connection never carried the body. A timeout leaves it set,
                // because the request may have gone out.
                writeStarted = true;
                using var response = await client.SendAsync(request);
                httpStatus = (int)response.StatusCode;
                responseBody = await response.Content.ReadAsStringAsync();
                // The ATK transaction id is read from whatever status came back. A body that is
                // not JSON leaves the id null.
                try
                {
                    using var doc = JsonDocument.Parse(responseBody);
                    if (doc.RootElement.TryGetProperty("transactionID", out var idProp))
                        atkId = idProp.GetString();
                }
                catch (JsonException) { }
            }
            catch (HttpRequestException ex) when (ex.InnerException is SocketException se)
            {
                failure = ex;
                socketError = (int)se.SocketErrorCode;
                writeStarted = false;
            }
            catch (TaskCanceledException ex)
            {
                failure = ex;
                timedOut = true;
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        }

        // Without a signature there was no transport attempt, so the classifier is not consulted.
        var outcome = signed is null
            ? FiscalTransportOutcome.NotAttempted
            : FiscalTransportClassifier.Classify(new FiscalTransportAttempt(writeStarted, socketError, httpStatus,
                !string.IsNullOrWhiteSpace(atkId), false, timedOut));

        var now = DateTime.UtcNow;
        t.SubmissionState = FiscalTransportClassifier.ToSubmissionState(outcome);
        t.LastSubmissionUtc = now;
        t.LastSyncAttempt = DateTime.Now;
        // The ATK id is used without a null check here, because Confirmed is expected only when a
        // transaction id was reported.
        if (outcome == FiscalTransportOutcome.Confirmed)
        {
            t.AtkTransactionId = atkId!;
            t.IsSynced = true;
            t.SyncDate = DateTime.Now;
            t.SyncErrorMessage = "";
            t.IsOffline = false;
        }
        else
        {
            // A rejection carries ATK's error text, or the HTTP status when no error text is
            // given. An unconfirmed send carries the exception message, or "no transaction id".
            // Every other outcome carries the offline code and the exception message.
            t.SyncErrorMessage = outcome switch
            {
                FiscalTransportOutcome.Rejected => $"{FiscalErrorCodes.AtkRejected}: {ReadError(responseBody) ?? httpStatus.ToString()}",
                FiscalTransportOutcome.PossiblySent => $"{FiscalErrorCodes.AtkUnconfirmed}: {failure?.Message ?? "no transaction id"}",
                _ => $"{FiscalErrorCodes.OfflineNotSent}: {failure?.Message}"
            };
            // With ??=, the first offline instant is kept across later retries.
            if (FiscalTransportClassifier.IsIssuedOffline(outcome))
            {
                t.IsOffline = true;
                t.IssuedOfflineUtc ??= now;
            }
        }
        // The coupon row is saved before the ledger and notifications are updated.
        await _db.UpdateTransactionAsync(t);

        var phase = outcome switch
        {
            FiscalTransportOutcome.Confirmed => "CONFIRMED",
            FiscalTransportOutcome.Rejected => "REJECTED",
            FiscalTransportOutcome.PossiblySent => "UNCONFIRMED",
            _ => "NOT_SENT"
        };
        try
        {
            // The outcome is logged against the same context as the sent record, so both ledger
            // entries share one attempt number and payload hash.
            await _ledger.RecordOutcomeAsync(ctx, phase, httpStatus, responseBody, atkId,
                failure?.GetType().Name, failure?.Message, t.SubmissionState);
        }
        catch (Exception) { }

        // A coupon ATK refused, or left unconfirmed, is told to whoever may issue coupons.
        if (_notifications is not null)
        {
            try
            {
                // Notifications are keyed by coupon number and attempt number. A notification
                // failure is swallowed so that the result still reaches the caller.
                if (outcome == FiscalTransportOutcome.Rejected)
                    await _notifications.RaiseAsync(NotificationType.CouponRejectedByAtk,
                        CouponNotificationKeys.Rejection(t.TransactionNumber, ctx.AttemptNumber),
                        new { coupon = t.TransactionNumber, reason = t.SyncErrorMessage }, t.TransactionNumber);
                else if (outcome == FiscalTransportOutcome.PossiblySent)
                    await _notifications.RaiseAsync(NotificationType.CouponUnconfirmedAtAtk,
                        CouponNotificationKeys.Unconfirmed(t.TransactionNumber, ctx.AttemptNumber),
                        new { coupon = t.TransactionNumber }, t.TransactionNumber);
            }
            catch (Exception) { }
        }

        // Confirmation brings the till back online only if it was marked offline. Only a definite
        // non-send marks it offline; rejections, unconfirmed sends and skipped sends leave the
        // offline state as it is.
        if (outcome == FiscalTransportOutcome.Confirmed && _offline.IsOffline)
            await _offline.MarkOnlineAsync(0);
        else if (outcome == FiscalTransportOutcome.DefinitelyNotSent)
            _offline.MarkOffline(failure?.Message ?? "ATK unreachable");

        // CouponIssued is true for every outcome here, because the coupon already has its
        // identity. IsNetworkFailure means no HTTP status was received, and TransactionId is set
        // only when the ATK id is numeric.
        return new FiscalResponse
        {
            Success = outcome == FiscalTransportOutcome.Confirmed,
            TransactionId = ulong.TryParse(atkId, out var numericId) ? numericId : null,
            Message = outcome == FiscalTransportOutcome.Confirmed ? $"Confirmed by ATK ({atkId})." : t.SyncErrorMessage,
            Error = outcome == FiscalTransportOutcome.Confirmed ? "" : t.SyncErrorMessage,
            ResultTransaction = t,
            IsNetworkFailure = httpStatus is null,
            RequiresReconciliation = FiscalTransportClassifier.RequiresReconciliation(outcome),
            SafeToRetry = FiscalTransportClassifier.IsSafeToRetry(outcome),
            TransportOutcome = outcome,
            HttpStatus = httpStatus,
            RawResponseBody = responseBody,
            CouponIssued = true
        };
    }

    /// <summary>
    /// Returns null for a body that is not JSON or that has no error field.
    /// </summary>
    private static string? ReadError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
        }
        catch (Exception) { return null; }
    }

    public async Task<FiscalResponse> ReturnTransactionAsync(Transaction original, IReadOnlyList<ReturnItemSelection> selections,
        string reason, int? correctionInboxId = null, string? operatorDisplayName = null, string? operatorExternalId = null,
        IReadOnlyList<(string Method, decimal Amount)>? refundLines = null, CorrectionLegacyOverride? legacyOverride = null)
    {
        // Each selection is checked against what is still returnable. For example, with 5 sold and
        // 2 already returned, asking for 4 is refused with "at most 3". The same line selected
        // twice is caught later, when the returned quantities are advanced.
        var items = await _db.GetTransactionItemsAsync(original.Id);
        var lines = new List<TransactionItem>();
        foreach (var selection in selections)
        {
            var item = items.FirstOrDefault(i => i.Id == selection.TransactionItemId);
            if (item is null)
                return Refusal("CORRECTION_LINE_UNKNOWN", $"Line {selection.TransactionItemId} is not on the original coupon.");
            if (selection.Quantity <= 0m || selection.Quantity > item.Quantity - item.ReturnedQuantity)
                return Refusal("CORRECTION_QUANTITY", $"'{item.ProductName}': at most {item.Quantity - item.ReturnedQuantity} can be returned.");
            lines.Add(ScaleLine(item, selection.Quantity));
        }
        if (lines.Count == 0)
            return Refusal("CORRECTION_EMPTY", "No lines were selected for the return.");
        return await IssueCorrectionAsync(original, lines, FiscalCouponKinds.ReturnToken, reason, correctionInboxId,
            operatorDisplayName, operatorExternalId, refundLines, legacyOverride);
    }

    public async Task<FiscalResponse> CancelTransactionAsync(Transaction original, string reason, int? correctionInboxId = null,
        string? operatorDisplayName = null, string? operatorExternalId = null, CorrectionLegacyOverride? legacyOverride = null)
    {
        var items = await _db.GetTransactionItemsAsync(original.Id);
        // Any partial return blocks a whole cancellation, so every line is reversed at its full
        // sold quantity.
        if (items.Any(i => i.ReturnedQuantity > 0m))
            return Refusal("CORRECTION_ALREADY_RETURNED", "Part of this coupon was already returned; it cannot be cancelled whole.");
        var lines = items.Select(i => ScaleLine(i, i.Quantity)).ToList();
        return await IssueCorrectionAsync(original, lines, FiscalCouponKinds.CancelToken, reason, correctionInboxId,
            operatorDisplayName, operatorExternalId, null, legacyOverride);
    }

    /// <summary>
    /// A negative copy of <paramref name="qty"/> units of an original line: the whole line keeps its
    /// own amounts; a part refunds its proportional gross, split into net and VAT.
    /// </summary>
    private static TransactionItem ScaleLine(TransactionItem item, decimal qty)
    {
        // A line counts as whole only when the requested quantity equals the sold quantity. On the
        // return path that can only happen when nothing has been returned yet. A partial line
        // takes its share of the gross, which is then split into net and VAT at the line's rate.
        var whole = qty == item.Quantity;
        var gross = whole ? item.TotalAmount + item.TaxAmount
            : FiscalMath.ProportionalRefundGross(item.TotalAmount + item.TaxAmount, item.Quantity, item.ReturnedQuantity, qty);
        var net = whole ? item.TotalAmount : FiscalMath.NetOfGross(gross, RateOf(TaxCode(item)));
        var tax = gross - net;
        return new TransactionItem
        {
            ProductId = item.ProductId,
            ProductCode = item.ProductCode,
            ProductName = item.ProductName,
            Quantity = -qty,
            UnitPrice = item.UnitPrice,
            UnitPriceGross = item.UnitPriceGross,
            LineTotalGross = -(net + tax),
            Unit = item.Unit,
            TaxRate = item.TaxRate,
            TaxRateCode = item.TaxRateCode,
            CategoryCode = item.CategoryCode,
            TaxAmount = -tax,
            TotalAmount = -net,
            SourceLineId = item.Id.ToString(CultureInfo.InvariantCulture),
            CreatedDate = DateTime.Now
        };
    }

    private async Task<FiscalResponse> IssueCorrectionAsync(Transaction original, List<TransactionItem> lines, string typeToken,
        string reason, int? correctionInboxId, string? operatorDisplayName, string? operatorExternalId,
        IReadOnlyList<(string Method, decimal Amount)>? refundLines, CorrectionLegacyOverride? legacyOverride)
    {
        // The reference is the canonical text CouponId if there is one; otherwise it is rebuilt
        // from the stored number, or left empty.
        var reference = CouponIdentityNumber.IsCanonical(original.AtkCouponIdText)
            ? original.AtkCouponIdText!
            : CouponIdentityNumber.FromStoredLong(original.AtkCouponId) ?? "";
        var device = await ReadIdentityAsync();
        // The device side uses empty strings for non-positive ids, so an unconfigured device names
        // no scope. The last argument says whether the original has a NUIKF.
        var ownership = CorrectionOwnershipPolicy.Decide(new CorrectionOwnershipRequest(
            new CorrectionScope(original.FiscalBusinessNuiAtIssue, original.FiscalBranchIdAtIssue, original.FiscalPosIdAtIssue),
            new CorrectionScope(device.Nui > 0 ? device.Nui.ToString(CultureInfo.InvariantCulture) : "",
                device.Branch > 0 ? device.Branch.ToString(CultureInfo.InvariantCulture) : "",
                device.Pos > 0 ? device.Pos.ToString(CultureInfo.InvariantCulture) : ""),
            original.SubmissionState,
            null!,
            CorrectionAuthority.LocalTill,
            reference,
            legacyOverride!,
            !string.IsNullOrWhiteSpace(original.FiscalNumber)));
        if (!ownership.Allowed)
        {
            var refusal = Refusal(ownership.Code ?? "CORRECTION_BLOCKED", ownership.Detail ?? "");
            // An administrator may vouch for an original that does not record where it was issued.
            refusal.OwnershipOverrideOffered = ownership.Code == "CORRECTION_SCOPE_UNPROVEN_LEGACY";
            // The ownership check comes before the reference check and before the issuance gates,
            // so an ownership refusal is reported first.
            return refusal;
        }
        // Even when ownership allows it, a correction cannot name an original without a CouponId.
        if (reference.Length == 0 || reference == "0")
            return Refusal("CORRECTION_NO_REFERENCE", "The original coupon has no CouponId; it cannot be corrected.");

        var (refused, instant) = await GateNewIssuanceAsync(correctionInboxId is null ? "CORRECTION" : "CONNECTOR");
        if (refused is not null) return refused;

        // Each original line a correction line names (SourceLineId) advances its returned quantity,
        // never past what was sold.
        var sold = await _db.GetTransactionItemsAsync(original.Id);
        var advanced = new List<TransactionItem>();
        foreach (var line in lines)
        {
            // Lines are matched by id text through SourceLineId. Because line quantities are
            // negative, subtracting them raises the returned quantity. For example, returned 1
            // with a line of -2 gives 3. A line named twice accumulates on the same loaded item,
            // so over-returning is caught here. The change stays in memory until it is saved
            // below.
            var item = sold.FirstOrDefault(i => i.Id.ToString(CultureInfo.InvariantCulture) == line.SourceLineId);
            if (item is null || !FiscalRecordMutationPolicy.CanAdvanceReturnedQuantity(item.Quantity, item.ReturnedQuantity,
                    item.ReturnedQuantity - line.Quantity))
                return Refusal("CORRECTION_QUANTITY", $"'{line.ProductName}': no more can be returned than was sold.");
            item.ReturnedQuantity -= line.Quantity;
            advanced.Add(item);
        }
        var kind = typeToken == FiscalCouponKinds.CancelToken ? FiscalDocumentKind.Cancellation : FiscalDocumentKind.Return;
        Printing.ReturnCapture? returnCapture = null;
        if (kind == FiscalDocumentKind.Return)
        {
            // The captured lines carry positive quantities and cents. The remaining amount is
            // worked out from the sold lines after the in-memory advance.
            var returned = lines.Select(l => new Printing.ReturnedLineCapture(int.Parse(l.SourceLineId, CultureInfo.InvariantCulture),
                -l.Quantity, -CouponMath.ToCents(l.TotalAmount + l.TaxAmount))).ToList();
            returnCapture = new Printing.ReturnCapture(returned, returned.Sum(r => r.AmountCents),
                ReturnRemainingPolicy.RemainingCents(CouponMath.ToCents(original.TotalAmount), sold.Select(i =>
                    new ReturnedLineState(i.Quantity, i.ReturnedQuantity, CouponMath.ToCents(i.TotalAmount + i.TaxAmount))).ToList()));
        }

        // Both sums are negative, because the scaled lines carry negative net and tax.
        var net = lines.Sum(l => l.TotalAmount);
        var tax = lines.Sum(l => l.TaxAmount);
        var correction = new Transaction
        {
            TransactionNumber = $"{original.TransactionNumber}-{(typeToken == FiscalCouponKinds.CancelToken ? "C" : "R")}{DateTime.UtcNow:HHmmss}",
            TransactionDate = DateTime.Now,
            SubTotal = net,
            TaxAmount = tax,
            TotalAmount = net + tax,
            PaymentMethod = refundLines is { Count: > 0 } ? refundLines[0].Method : original.PaymentMethod,
            PaymentsJson = refundLines is { Count: > 0 }
                ? string.Join(";", refundLines.Select(r => $"{r.Method}:{r.Amount.ToString(CultureInfo.InvariantCulture)}"))
                : "",
            Status = "Pending",
            Notes = reason,
            CustomerName = original.CustomerName,
            OperatorNameOverride = operatorDisplayName ?? "",
            OperatorExternalId = operatorExternalId ?? "",
            CorrectsTransactionId = original.Id,
            ReferenceNo = original.TransactionNumber,
            IntegrationInboxId = correctionInboxId,
            IssuanceChannel = original.IssuanceChannel,
            ReceiptSnapshotJson = "",
            ReceiptSnapshotHash = "",
            SubmissionState = "NotSent"
        };
        // The correction is stored first so that it has a row id, which AssignIdentityAsync uses
        // as its sequence.
        var stored = await _db.CreateTransactionWithItemsAsync(correction, lines);
        if (stored is null)
            return Refusal("CORRECTION_NOT_STORED", "The correction could not be stored; nothing was sent.");

        await AssignIdentityAsync(stored, typeToken, reference, instant!);
        if (!await _db.UpdateTransactionAsync(stored))
            return Refusal("CORRECTION_NOT_STORED", "The correction identity could not be stored; nothing was sent.");

        var response = await TransmitAsync(stored);
        // The returned quantities are stored once the correction is issued (sent or queued), not
        // when its issuance was aborted before anything left.
        if (!response.PreSendAborted)
        {
            // The advanced quantities are written only after transmission has gone beyond the
            // pre-send gate.
            foreach (var item in advanced)
            {
                if (!await _db.UpdateTransactionItemAsync(item))
                    return Refusal("CORRECTION_NOT_STORED", "The returned quantities could not be stored.");
            }
            // This timestamp records that the correction's effects on the original were saved.
            stored.CorrectionEffectsAppliedUtc = DateTime.UtcNow;
            await _db.UpdateTransactionAsync(stored);
        }
        if (response.CouponIssued)
        {
            // Sealed against the original's sealed snapshot, then given its status as a sale is.
            if (_snapshots() is { } snapshots)
                await snapshots.CaptureCorrectionAsync(stored, original, kind, returnCapture);
            // A confirmed coupon becomes Fiscalized. A coupon that got no HTTP status becomes
            // Printed, and any other outcome becomes Failed.
            stored.Status = response.Success ? "Fiscalized" : response.IsNetworkFailure ? "Printed" : "Failed";
            await _db.UpdateTransactionAsync(stored);
        }
        // A correction counts as issued unless it was aborted before sending.
        response.CouponIssued = !response.PreSendAborted;
        response.ResultTransaction ??= stored;
        return response;
    }

    public async Task<string?> GenerateReceiptQrCodeAsync(Transaction transaction)
    {
        // There is no QR code without a NUIKF. The amount is the absolute total in cents, so a
        // correction of -12.50 gives amt=1250.
        if (string.IsNullOrWhiteSpace(transaction.FiscalNumber)) return null;
        var baseUrl = await FiscalCertificateService.ResolveBaseUrlAsync(_preferences);
        var total = CouponMath.ToCents(Math.Abs(transaction.TotalAmount)).ToString(CultureInfo.InvariantCulture);
        return $"{baseUrl}/Verify?nuikf={Uri.EscapeDataString(transaction.FiscalNumber)}" +
               $"&ben={Uri.EscapeDataString(transaction.FiscalBusinessNuiAtIssue)}" +
               $"&t={FiscalIssuedInstantPolicy.CouponUnixSeconds(transaction)}&amt={total}";
    }
}
