using System.Threading;
using System.Threading.Tasks;
using CalneRel.Core.Updates;

namespace CalneRel.Services.Updates;

/// <summary>
/// Gates the check on settings; a disabled or unconfigured environment
/// determines nothing and contacts nothing. Every outcome is data — no helper
/// downloads, verifies or installs (the deliverer does).
/// </summary>
public sealed class UpdateCheckService : IUpdateCheckService
{
    private readonly IReleaseManifestClient _client;
    private readonly IReleaseKeyRegistry _keys;
    private readonly ReleaseUpdateOptions _options;
    private readonly Func<InstalledBuild> _installed;

    public UpdateCheckService(IReleaseManifestClient client,
        IReleaseKeyRegistry keys,
        ReleaseUpdateOptions options,
        Func<InstalledBuild> installed)
    {
        _client = client;
        _keys = keys;
        _options = options;
        _installed = installed;
    }

    /// <summary>
    /// Both an origin and at least one trusted key are needed; either one alone is reported as not
    /// configured.
    /// </summary>
    public bool IsConfigured => _client.IsConfigured && _keys.HasAnyKey;

    public async Task<UpdateDecision> CheckAsync(CancellationToken ct = default)
    {
        // Read never throws; an unreadable install becomes an Unknown build for the current
        // platform, so the check still returns a decision.
        var installed = Read();
        if (!_client.IsConfigured)
            return UpdateDecision.Simple(UpdateDecisionOutcome.NotConfigured, "update.no_origin", installed);
        if (!_keys.HasAnyKey)
            return UpdateDecision.Simple(UpdateDecisionOutcome.NotConfigured, "update.no_trusted_key", installed);

        ManifestFetch fetched;
        // Cancellation is rethrown so the caller sees it; any other fetch failure becomes an
        // outage outcome.
        try { fetched = await _client.FetchAsync(installed.Platform, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return UpdateDecision.Simple(UpdateDecisionOutcome.ServiceUnavailable, "update.server_outage", installed); }

        if (!fetched.Ok || fetched.Bytes == null)
        {
            // Transport failures stay classified: unreachable is an
            // outage, an oversized response is the artifact-size rejection.
            var transportCode = fetched.Code ?? "update.server_outage";
            // Oversized and redirected responses count as unverified artifacts rather than
            // outages, so they are not presented as a passing server problem.
            var outcome = transportCode == "update.too_large" || transportCode == "update.untrusted_redirect"
                ? UpdateDecisionOutcome.ArtifactUnverified
                : UpdateDecisionOutcome.ServiceUnavailable;
            return UpdateDecision.Simple(outcome, transportCode, installed);
        }

        // Verifier and policy on the checking thread: one onward read
        // model, one verification verdict.
        ct.ThrowIfCancellationRequested();
        // Verification always runs on the exact fetched bytes; those same bytes are later handed
        // on as the envelope.
        var verified = ReleaseManifestVerifier.Verify(fetched.Bytes, _keys, _options.ArtifactPolicy());
        if (!verified.IsTrusted || verified.Payload == null)
            return UpdateDecisionPolicy.FromVerifierFailure(verified, installed);
        var decision = UpdateDecisionPolicy.Decide(verified.Payload, installed,
            new UpdateTarget { AppId = _options.AppId, Platform = installed.Platform, Channel = _options.Channel });
        // The signing key ID travels with the decision so the handoff can record which key vouched
        // for it.
        decision = decision with { KeyId = verified.KeyId };
        // The envelope on disk becomes the next step's manifestBytes; without these
        // bytes an update that is offered can never be applied.
        decision = decision with { VerifiedEnvelopeUtf8 = fetched.Bytes };
        return decision;
    }

    private InstalledBuild Read()
    {
        try { return _installed(); }
        catch (Exception) { return InstalledBuild.Unknown(InstalledBuildReader.PlatformName()); }
    }
}
