/*
 * Persists the check-in state as six string preferences under one key prefix. LoadAsync reads each
 * key with an empty default and parses it through the codec. SaveAsync writes all six in turn,
 * with null reference and outcome stored as empty strings, which NullIfBlank turns back into null
 * on load.
 */
#nullable enable
using CalneRel.Core.Control;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Control;

/// <summary>
/// Keeps <see cref="DeviceCheckinState"/> as one setting per field, in the string forms of
/// <see cref="DeviceCheckinStateCodec"/>.
/// </summary>
public sealed class DeviceCheckinStateStore : IDeviceCheckinStateStore
{
    /// <summary>
    /// These key names are the stored format. Renaming one leaves the old value unread, and the
    /// field then loads from the empty default.
    /// </summary>
    private const string Prefix = "control.checkin.";
    private readonly IPreferencesService _prefs;

    public DeviceCheckinStateStore(IPreferencesService prefs)
    {
        _prefs = prefs;
    }

    /// <summary>
    /// A key never saved reads as the empty default, so the codec decides what a first run starts
    /// from.
    /// </summary>
    public async Task<DeviceCheckinState> LoadAsync(CancellationToken ct = default)
    {
        return new DeviceCheckinState
        {
            LastAttemptUtc = DeviceCheckinStateCodec.ParseInstant(await _prefs.GetAsync(Prefix + "last_attempt_utc", "")),
            LastSuccessUtc = DeviceCheckinStateCodec.ParseInstant(await _prefs.GetAsync(Prefix + "last_success_utc", "")),
            ConsecutiveFailures = DeviceCheckinStateCodec.ParseCount(await _prefs.GetAsync(Prefix + "consecutive_failures", "")),
            NextAttemptUtc = DeviceCheckinStateCodec.ParseInstant(await _prefs.GetAsync(Prefix + "next_attempt_utc", "")),
            LastReference = DeviceCheckinStateCodec.NullIfBlank(await _prefs.GetAsync(Prefix + "last_reference", "")),
            LastOutcome = DeviceCheckinStateCodec.NullIfBlank(await _prefs.GetAsync(Prefix + "last_outcome", "")),
        };
    }

    /// <summary>
    /// Every field is written on every save, including unchanged ones, so the store always holds
    /// one complete state.
    /// </summary>
    public async Task SaveAsync(DeviceCheckinState state, CancellationToken ct = default)
    {
        await _prefs.SetAsync(Prefix + "last_attempt_utc", DeviceCheckinStateCodec.Format(state.LastAttemptUtc));
        await _prefs.SetAsync(Prefix + "last_success_utc", DeviceCheckinStateCodec.Format(state.LastSuccessUtc));
        await _prefs.SetAsync(Prefix + "consecutive_failures", DeviceCheckinStateCodec.FormatCount(state.ConsecutiveFailures));
        await _prefs.SetAsync(Prefix + "next_attempt_utc", DeviceCheckinStateCodec.Format(state.NextAttemptUtc));
        await _prefs.SetAsync(Prefix + "last_reference", state.LastReference ?? "");
        await _prefs.SetAsync(Prefix + "last_outcome", state.LastOutcome ?? "");
    }
}
