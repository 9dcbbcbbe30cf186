using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Dispatching;

namespace CalneRel.ViewModels;

/// <summary>
/// Shared plumbing for the cloud identity setup/recovery flows: a minimal
/// <see cref="INotifyPropertyChanged"/> base, an owned in-flight cancellation source, and one
/// shared resend-countdown timer.
/// </summary>
public abstract class IdentityFlowViewModelBase : INotifyPropertyChanged, IDisposable
{
    private CancellationTokenSource? _inFlight;
    private IDispatcherTimer? _countdown;
    private bool _disposed;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise no event and return false; callers use that result to skip Refresh.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    /// <summary>
    /// Cancels any in-flight identity operation and returns a fresh token for the next one, so a
    /// superseded request can never mutate a later state.
    /// </summary>
    protected CancellationToken BeginOperation()
    {
        // The old source is cancelled before it is disposed, so a pending await sees cancellation
        // rather than a dead token.
        _inFlight?.Cancel();
        _inFlight?.Dispose();
        _inFlight = new CancellationTokenSource();
        return _inFlight.Token;
    }

    protected void CancelInFlight()
    {
        // ObjectDisposedException is swallowed so a cancel after disposal does nothing.
        try { _inFlight?.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Starts a one-second ticker that keeps the resend countdown refreshed. The loop stops itself
    /// when <paramref name="stillCounting"/> reports false.
    /// </summary>
    protected void StartCountdown(Func<bool> stillCounting, Action onTick)
    {
        StopCountdown();
        // With no application dispatcher, no timer is created and the label only updates on the
        // next Refresh.
        var dispatcher = Microsoft.Maui.Controls.Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        _countdown = dispatcher.CreateTimer();
        _countdown.Interval = TimeSpan.FromSeconds(1);
        _countdown.Tick += (_, _) =>
        {
            // The tick runs before the check, so the last tick still shows the finished label
            // before the timer stops.
            onTick();
            // Stopping from inside Tick is allowed because StopCountdown only stops the timer and
            // drops the reference.
            if (!stillCounting()) StopCountdown();
        };
        _countdown.Start();
    }

    protected void StopCountdown()
    {
        try
        {
            _countdown?.Stop();
            _countdown = null;
        }
        catch { }
    }

    /// <summary>Maps a server error code to its localized line.</summary>
    protected static string Localize(string? code) => code switch
    {
        "identity.offline" or "identity.timeout" or "identity.server_outage" or "identity.feature_disabled"
            => Resources.Strings.AppResources.SignUpCloudOffline,
        "identity.rate_limited" or "identity.resend_too_soon"
            => Resources.Strings.AppResources.IdentityTooManyAttempts,
        "identity.invalid_otp" => Resources.Strings.AppResources.IdentityWrongCode,
        "identity.expired_otp" => Resources.Strings.AppResources.IdentityCodeExpired,
        "identity.otp_superseded" => Resources.Strings.AppResources.IdentityCodeSuperseded,
        "identity.otp_attempts_exhausted" => Resources.Strings.AppResources.IdentityAttemptsExhausted,
        "identity.installation_lock_unavailable" => Resources.Strings.AppResources.IdentityInstallationBusy,
        "identity.installation_key_missing" or "identity.installation_registration_missing"
            or "identity.installation_broken" => Resources.Strings.AppResources.IdentityInstallationRebindRequired,
        "identity.invalid_request" => Resources.Strings.AppResources.SignUpValidationMsg,
        "identity.not_reached" => Resources.Strings.AppResources.IdentityNotReached,
        "identity.invalid_grant" or "identity.expired_grant" or "identity.wrong_account"
            or "identity.replay_grant" or "identity.grant_consume_conflict" or "identity.wrong_grant_purpose"
            or "identity.wrong_installation" or "identity.wrong_user"
            => Resources.Strings.AppResources.IdentityStartAgain,
        null or "" => string.Empty,
        _ => Resources.Strings.AppResources.SignUpCloudOffline
    };

    /// <summary>The same safe wording plus the retry hint and the support reference the server correlated.</summary>
    protected static string Describe(string? code, string? correlationId, int? retryAfterSeconds, int? httpStatus = null)
    {
        var text = Localize(code);
        // A null or empty code gives no text and no suffixes; callers supply their own fallback.
        if (string.IsNullOrEmpty(text)) return text;
        // Example: a retry value of 30 adds the formatted retry line; zero or negative adds
        // nothing.
        if (retryAfterSeconds.HasValue && retryAfterSeconds.Value > 0)
            text += " " + string.Format(Resources.Strings.AppResources.IdentityRetryAfterSeconds, retryAfterSeconds.Value);
        if (!string.IsNullOrWhiteSpace(correlationId))
            text += "\n" + string.Format(Resources.Strings.AppResources.IdentitySupportReference, correlationId.Trim());
        // The raw code and HTTP status are appended only where the channel reveals its environment.
        if (Core.FiscalArtifactChannel.RevealsEnvironment && !string.IsNullOrWhiteSpace(code))
            text += "\n[" + code!.Trim() + (httpStatus is { } h ? " · HTTP " + h : "") + "]";
        return text;
    }

    public virtual void Dispose()
    {
        // A second Dispose does nothing, which keeps the source from being disposed twice.
        if (_disposed) return;
        _disposed = true;
        // The timer is stopped first so no tick runs against a disposed view model.
        StopCountdown();
        CancelInFlight();
        _inFlight?.Dispose();
        _inFlight = null;
        GC.SuppressFinalize(this);
    }
}
