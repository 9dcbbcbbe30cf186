/*
 * Decides whether a device check-in is due, builds and signs it, posts it and records how it went.
 * RunIfDueAsync loads the stored state and asks the cadence policy whether the current UTC instant
 * is due, while RunNowAsync skips that check. Both hand the loaded state to RunAsync. RunAsync
 * saves a new state once facts are built: invalid facts or a refused call count as a failure and
 * are rescheduled, and acceptance clears the failure count. An unconfigured client, a missing
 * installation or a null signature returns before anything is saved, so the stored schedule stays
 * as it was.
 */
#nullable enable
using CalneRel.Core.Control;
using CalneRel.Services.Identity;

namespace CalneRel.Services.Control;

/// <summary>
/// Signed device check-in: the facts are normalized, stamped with the Ready installation's id, a
/// fresh nonce and the signing instant, signed as <see cref="ControlCanonical.DeviceCheckin"/> by
/// the installation key and sent; the schedule and last outcome are then saved
/// (<see cref="DeviceCheckinCadencePolicy"/>). Without a configured service or a Ready
/// installation nothing is attempted.
/// </summary>
public sealed class DeviceCheckinService : IDeviceCheckinService
{
    private readonly IPlanetControlClient _client;
    private readonly IPlanetInstallationIdentityService _identity;
    private readonly IDeviceCheckinFactsProvider _facts;
    private readonly IDeviceCheckinStateStore _stateStore;

    public DeviceCheckinService(
        IPlanetControlClient client,
        IPlanetInstallationIdentityService identity,
        IDeviceCheckinFactsProvider facts,
        IDeviceCheckinStateStore stateStore)
    {
        _client = client;
        _identity = identity;
        _facts = facts;
        _stateStore = stateStore;
    }

    /// <summary>
    /// The schedule is judged against the state as stored, and that same state is passed on, so a
    /// run that fails adds to the stored failure count.
    /// </summary>
    public async Task<DeviceCheckinOutcome> RunIfDueAsync(CancellationToken ct = default)
    {
        var state = await _stateStore.LoadAsync(ct).ConfigureAwait(false);
        if (!DeviceCheckinCadencePolicy.IsDue(state, DateTime.UtcNow))
        {
            return new DeviceCheckinOutcome { Sent = false };
        }
        return await RunAsync(state, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Ignores the schedule, but a failure still increments the stored count and a success still
    /// replaces the next scheduled attempt.
    /// </summary>
    public async Task<DeviceCheckinOutcome> RunNowAsync(CancellationToken ct = default)
    {
        var state = await _stateStore.LoadAsync(ct).ConfigureAwait(false);
        return await RunAsync(state, ct).ConfigureAwait(false);
    }

    private async Task<DeviceCheckinOutcome> RunAsync(DeviceCheckinState state, CancellationToken ct)
    {
        if (!_client.IsConfigured)
        {
            return new DeviceCheckinOutcome { Sent = false };
        }
        var installation = await _identity.TryGetReadyInstallationAsync(ct).ConfigureAwait(false);
        if (installation is null)
        {
            return new DeviceCheckinOutcome { Sent = false };
        }

        // One instant serves as the signing time, the last attempt and the base for the next
        // schedule, so the three always agree.
        var now = DateTime.UtcNow;
        var gathered = await _facts.GatherAsync(ct).ConfigureAwait(false);
        // The gathered facts are copied with the installation id, a new nonce and the instant,
        // then normalized. Validation, the canonical that is signed and the request body all use
        // this normalized copy, so the service receives the same values that were signed.
        var facts = ControlCanonical.Normalize(gathered with
        {
            InstallationId = installation.PlanetInstallationId,
            Nonce = ControlCanonical.NewNonce(),
            SignedAtUtc = now,
        });
        // A non-null reason is appended to the saved outcome code, so a reason r is stored as
        // "control.invalid_facts." followed by r. It counts as a failure that is never treated as
        // a retired endpoint.
        if (ControlCanonical.Validate(facts) is { } invalid)
        {
            await SaveFailureAsync(state, now, "control.invalid_facts." + invalid, false, ct).ConfigureAwait(false);
            return new DeviceCheckinOutcome { Sent = false };
        }

        // A null signature returns without saving, unlike invalid facts or a refused call.
        var signature = await _identity.TrySignReadyCanonicalAsync(ControlCanonical.DeviceCheckin(facts), ct).ConfigureAwait(false);
        if (signature is null)
        {
            return new DeviceCheckinOutcome { Sent = false };
        }

        var result = await _client.SubmitDeviceCheckinAsync(new DeviceCheckinRequestDto
        {
            InstallationId = facts.InstallationId,
            Nonce = facts.Nonce,
            SignedAt = ControlCanonical.Instant(facts.SignedAtUtc),
            AppVersion = facts.AppVersion,
            AppBuild = facts.AppBuild,
            Platform = facts.Platform,
            OsVersion = facts.OsVersion,
            Architecture = facts.Architecture,
            BuildHash = facts.BuildHash,
            ReleaseChannel = facts.ReleaseChannel,
            SignatureDerB64 = signature,
        }, ct).ConfigureAwait(false);

        if (!result.Ok)
        {
            // A missing error code is saved as "control.failed". Only an HTTP 410 sets
            // endpointRetired. Transport failures carry no status, so they pass false.
            await SaveFailureAsync(state, now, result.ErrorCode ?? "control.failed", result.HttpStatus == 410, ct).ConfigureAwait(false);
            return new DeviceCheckinOutcome { Sent = false };
        }

        // Random.Shared.NextDouble() supplies a value in [0, 1) that the policy receives with now.
        // LastReference becomes null when the accepted body had no value.
        await _stateStore.SaveAsync(state with
        {
            LastAttemptUtc = now,
            LastSuccessUtc = now,
            ConsecutiveFailures = 0,
            NextAttemptUtc = DeviceCheckinCadencePolicy.NextAfterSuccess(now, Random.Shared.NextDouble()),
            LastReference = result.Value?.Reference,
            LastOutcome = "accepted",
        }, ct).ConfigureAwait(false);
        return new DeviceCheckinOutcome { Sent = true };
    }

    /// <summary>
    /// The count grows from the stored one: two stored failures give three, which is passed to the
    /// policy and saved. LastSuccessUtc and LastReference are left unchanged, so the last success
    /// stays visible through a run of failures.
    /// </summary>
    private Task SaveFailureAsync(DeviceCheckinState state, DateTime now, string code, bool endpointRetired, CancellationToken ct)
    {
        var failures = state.ConsecutiveFailures + 1;
        return _stateStore.SaveAsync(state with
        {
            LastAttemptUtc = now,
            ConsecutiveFailures = failures,
            NextAttemptUtc = DeviceCheckinCadencePolicy.NextAfterFailure(now, failures, endpointRetired, Random.Shared.NextDouble()),
            LastOutcome = code,
        }, ct);
    }
}
