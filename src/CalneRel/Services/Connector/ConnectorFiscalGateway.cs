/*
 * Adapts the fiscal service to the connector port through three operations. The preflight checks
 * issuance configuration before the license and turns either block into a gate code and a message.
 * The issuance instant is passed straight through. Submission maps either the transaction's stored
 * submission state or the fiscal response onto a connector disposition. Submit checks the recorded
 * SubmissionState first, so a transaction already Confirmed, SentUnconfirmed or Rejected returns
 * that state again and is not sent twice.
 */
namespace CalneRel.Services.Connector;

/// <summary>
/// Fiscal adapter: wraps <see cref="Interfaces.IFiscalService"/> behind the connector port.
/// </summary>
public sealed class ConnectorFiscalGateway : IConnectorFiscalGateway
{
    private readonly Interfaces.IFiscalService fiscal;

    public ConnectorFiscalGateway(Interfaces.IFiscalService fiscal) =>
        this.fiscal = fiscal;

    /// <summary>
    /// CTR-16 C5 / ISC-06: configuration first (specific actionable error), then license.
    /// </summary>
    public async System.Threading.Tasks.Task<ConnectorLicenseGate> PreflightIssuanceLicenseAsync(
        System.Threading.CancellationToken ct = default)
    {
        // Cancellation is checked only here, because the fiscal evaluations take no token; once
        // they start, cancelling does not stop them.
        ct.ThrowIfCancellationRequested();

        var configBlocked =
            await fiscal.EvaluateIssuanceConfigurationAsync("CONNECTOR");
        // A non-null evaluation means blocked. A blank Error falls back to a fixed sentence, so
        // the gate always carries text. The license check is not run at all in this case.
        if (configBlocked is not null)
        {
            return new ConnectorLicenseGate(
                "FISCAL_CONFIG_BLOCKED",
                string.IsNullOrWhiteSpace(configBlocked.Error)
                    ? "Fiscal configuration blocks new coupon issuance."
                    : configBlocked.Error);
        }

        var licenseBlocked =
            await fiscal.EvaluateIssuanceLicenseAsync("CONNECTOR");
        // When neither evaluation blocks, the method returns null instead of a gate, and callers
        // treat that as permission to issue.
        if (licenseBlocked is null)
            return null;

        return new ConnectorLicenseGate(
            "LICENSE_BLOCKED",
            string.IsNullOrWhiteSpace(licenseBlocked.Error)
                ? "MimeNia commercial license blocks new coupon issuance."
                : licenseBlocked.Error);
    }

    /// <summary>Single authoritative instant for VI import → send.</summary>
    public async System.Threading.Tasks.Task<Core.Fiscal.FiscalIssuanceDecision>
        ResolveIssuanceInstantAsync(System.Threading.CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The token is checked but not forwarded, since the fiscal call takes none.
        return await fiscal.ResolveIssuanceInstantAsync();
    }

    public async System.Threading.Tasks.Task<ConnectorFiscalResult> SubmitAsync(
        Models.Database.Transaction transaction, System.Threading.CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // Replay: already-submitted transactions return their existing state.
        if (transaction.SubmissionState == "Confirmed")
        {
            return new ConnectorFiscalResult(
                ConnectorFiscalDisposition.Confirmed, "Already confirmed.");
        }
        if (transaction.SubmissionState == "SentUnconfirmed")
        {
            return new ConnectorFiscalResult(
                ConnectorFiscalDisposition.SentUnconfirmed, "Already sent; confirmation pending.");
        }
        if (transaction.SubmissionState == "Rejected")
        {
            // Return the recorded rejection directly.
            return new ConnectorFiscalResult(
                ConnectorFiscalDisposition.Rejected, transaction.SyncErrorMessage);
        }

        // Reached only when SubmissionState is null or any value other than the three replay
        // states.
        var response = await fiscal.SubmitTransactionAsync(transaction);

        if (response.Success)
        {
            return new ConnectorFiscalResult(
                ConnectorFiscalDisposition.Confirmed,
                response.Message);
        }

        // The order of these checks matters. For example, a failed response flagged as both
        // needing reconciliation and a network failure maps to SentUnconfirmed, not NotSent.
        if (response.RequiresReconciliation)
        {
            return new ConnectorFiscalResult(
                ConnectorFiscalDisposition.SentUnconfirmed,
                response.Error);
        }

        // NotSent requires both flags. A network failure that is not safe to retry falls through
        // to Rejected, as does any other failure.
        if (response.IsNetworkFailure && response.SafeToRetry)
        {
            return new ConnectorFiscalResult(
                ConnectorFiscalDisposition.NotSent,
                response.Error);
        }

        return new ConnectorFiscalResult(
            ConnectorFiscalDisposition.Rejected,
            response.Error);
    }
}
