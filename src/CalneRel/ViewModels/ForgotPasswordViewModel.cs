/*
 * Runs a three-step password recovery for an account: it requests a code for an email and
 * username, verifies the emailed code, then applies the returned grant together with a new
 * password. Every step replaces `_state` through `Apply`, which re-raises the derived visibility,
 * label and busy properties and re-evaluates every command's CanExecute. Each network step first
 * calls the base `BeginOperation`, which cancels the previous request's token. Failures go through
 * `Fail` or `FailUnexpected`, which set an error status built by the base `Describe`. Success
 * raises `Completed`, while `Reset` and `Dispose` clear the code and password.
 */
using System.Windows.Input;
using Microsoft.Maui.Controls;
using CalneRel.Core.Identity;
using CalneRel.Services.Identity;
using CalneRel.Services.Interfaces;

namespace CalneRel.ViewModels;

/// <summary>
/// Drives the cloud account-RECOVERY flow: the current install asks the cloud to start recovery for
/// a known account, confirms the emailed OTP from this device, then applies the server-issued grant
/// together with the new password.
/// </summary>
public sealed class ForgotPasswordViewModel : IdentityFlowViewModelBase
{
    private readonly IAuthenticationService _auth;
    private readonly IPlanetIdentityOrchestrator _identity;
    /// <summary>
    /// Holds the step, busy flag, grant and resend time that every `Show*` and `Can*` property
    /// reads; replace it only through `Apply` so that bindings and commands refresh.
    /// </summary>
    private RecoveryFlowState _state = RecoveryFlowState.Start();

    private string _email = "";
    private string _username = "";
    private string _otp = "";
    private string _newPassword = "";
    private string _statusMessage = "";
    /// <summary>
    /// Starts true, so any status stays styled as a failure until a success path sets it to false.
    /// </summary>
    private bool _statusIsError = true;

    public ForgotPasswordViewModel(IAuthenticationService auth, IPlanetIdentityOrchestrator identity)
    {
        _auth = auth;
        _identity = identity;

        // These CanExecute predicates are only re-read when `Refresh` or the countdown calls
        // `ChangeCanExecute`.
        SubmitEmailCommand = new Command(async () => await SubmitEmailAsync(), () => CanSubmitEmail);
        SubmitCodeCommand = new Command(async () => await SubmitCodeAsync(), () => CanSubmitCode);
        ResendCommand = new Command(async () => await ResendAsync(), () => CanResend);
        SubmitPasswordCommand = new Command(async () => await SubmitPasswordAsync(), () => CanSubmitPassword);
        CancelCommand = new Command(Reset);

        // Availability is read only here and in `Reset`, so a later change to the cloud setting
        // does not update this message until `Reset` runs.
        if (!IsAvailable)
            _statusMessage = Resources.Strings.AppResources.SignUpCloudOffline;
    }

    /// <summary>Whether cloud account-recovery is active right now.</summary>
    public bool IsAvailable => _auth.IsCloudIdentityEnabled;

    public string Email
    {
        get => _email;
        // `Refresh` runs on every edit, so the submit buttons enable and disable as the user
        // types.
        set { if (SetField(ref _email, value)) Refresh(); }
    }

    public string Username
    {
        get => _username;
        set { if (SetField(ref _username, value)) Refresh(); }
    }

    public string Otp
    {
        get => _otp;
        set { if (SetField(ref _otp, value)) Refresh(); }
    }

    public string NewPassword
    {
        get => _newPassword;
        set { if (SetField(ref _newPassword, value)) Refresh(); }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            // The three derived flags are raised even when the message did not change.
            SetField(ref _statusMessage, value);
            OnPropertyChanged(nameof(HasStatus));
            OnPropertyChanged(nameof(StatusIsSuccess));
            OnPropertyChanged(nameof(StatusIsFailure));
        }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool StatusIsError
    {
        get => _statusIsError;
        private set
        {
            if (SetField(ref _statusIsError, value))
            {
                OnPropertyChanged(nameof(StatusIsSuccess));
                OnPropertyChanged(nameof(StatusIsFailure));
            }
        }
    }

    public bool StatusIsSuccess => HasStatus && !StatusIsError;
    public bool StatusIsFailure => HasStatus && StatusIsError;

    public bool IsBusy => _state.Busy;

    /// <summary>
    /// The email step is the fallback: it shows whenever the code and password steps are both
    /// hidden, and none of the steps show while the cloud is unavailable.
    /// </summary>
    public bool ShowEmailStep => IsAvailable && !ShowCodeStep && !ShowPasswordStep;
    public bool ShowCodeStep => IsAvailable && _state.Step == RecoveryStep.AwaitingOtp;
    public bool ShowPasswordStep => IsAvailable && _state.AcceptsPassword;

    /// <summary>The email is only editable before a code has been requested.</summary>
    public bool EmailEditable => ShowEmailStep && !IsBusy;

    public string IntroText
    {
        get
        {
            if (!IsAvailable) return Resources.Strings.AppResources.SignUpCloudOffline;
            if (ShowPasswordStep) return Resources.Strings.AppResources.ForgotSetPasswordIntro;
            if (ShowCodeStep) return Resources.Strings.AppResources.ForgotEnterCodeIntro;
            return Resources.Strings.AppResources.ForgotCloudIntro;
        }
    }

    /// <summary>
    /// The password step is checked before the code step, in the same order as `IntroText`.
    /// </summary>
    public string PrimaryActionLabel => ShowPasswordStep
        ? Resources.Strings.AppResources.ForgotButton
        : (ShowCodeStep ? Resources.Strings.AppResources.ForgotVerifyCode : Resources.Strings.AppResources.ForgotSendCode);

    public string ResendLabel
    {
        get
        {
            // Example: with the resend time 12.3 s away, `Math.Ceiling` gives 13 and the label
            // ends in "(13s)". A past or missing time gives the bare label.
            var remaining = _state.ResendAvailableAt is { } at ? at - DateTimeOffset.UtcNow : TimeSpan.Zero;
            var baseLabel = Resources.Strings.AppResources.SignUpResendCode;
            return remaining > TimeSpan.Zero ? $"{baseLabel} ({Math.Ceiling(remaining.TotalSeconds):0}s)" : baseLabel;
        }
    }

    public ICommand SubmitEmailCommand { get; }
    public ICommand SubmitCodeCommand { get; }
    public ICommand ResendCommand { get; }
    public ICommand SubmitPasswordCommand { get; }
    public ICommand CancelCommand { get; }

    public event EventHandler? Completed;

    private bool CanSubmitEmail => IsAvailable && !IsBusy && ShowEmailStep
                                    && !string.IsNullOrWhiteSpace(Username)
                                    && EmailNormalization.LooksLikeEmail(Email);
    private bool CanSubmitCode => IsAvailable && !IsBusy && ShowCodeStep && IdentityOtpPolicy.IsWellFormed(Otp);
    private bool CanResend => IsAvailable && _state.CanResend(DateTimeOffset.UtcNow);
    private bool CanSubmitPassword => IsAvailable && !IsBusy && ShowPasswordStep && !string.IsNullOrEmpty(NewPassword);

    private async Task SubmitEmailAsync()
    {
        // Each guard is checked again here, so calling `Execute` while the command is disabled
        // does nothing.
        if (!CanSubmitEmail) return;
        var ct = BeginOperation();
        // The account is recorded and the state marked busy before the await, which disables every
        // submit command during the request.
        Apply(_state.WithAccount(Email, Username).Working());
        try
        {
            var (ok, code) = await _identity.StartPasswordResetAsync(Email, Username, ct);
            if (!ok) { Fail(code); return; }

            // The resend time comes from the orchestrator after it succeeds. The countdown starts
            // after `Apply`, so its first tick sees the new time.
            Apply(_state.CodeSent(_identity.ResendAvailableAtUtc));
            StatusIsError = false;
            StatusMessage = Resources.Strings.AppResources.ForgotNeutralSent;
            BeginResendCountdown();
        }
        catch (OperationCanceledException) { Apply(_state.Failed(null)); }
        catch (Exception ex) { FailUnexpected(ex); }
    }

    private async Task SubmitCodeAsync()
    {
        if (!CanSubmitCode) return;
        var otp = IdentityOtpPolicy.TryNormalize(Otp);
        // A code that fails normalization is reported as a wrong code, and no request is sent.
        if (otp is null) { Fail("identity.invalid_otp"); return; }

        var ct = BeginOperation();
        Apply(_state.Working());
        try
        {
            var (ok, code, grant) = await _identity.VerifyPasswordResetOtpAsync(otp, ct);
            if (!ok || grant is null) { Fail(code); return; }

            // Once the grant arrives, resending no longer applies. The code is cleared through its
            // setter, which raises the change and refreshes.
            StopCountdown();
            Otp = string.Empty;
            // The grant is kept in the state, and `SubmitPasswordAsync` later reads it back from
            // `_state.Grant`.
            Apply(_state.GrantAccepted(grant));
            StatusIsError = false;
            StatusMessage = Resources.Strings.AppResources.IdentityEnterPassword;
        }
        catch (OperationCanceledException) { Apply(_state.Failed(null)); }
        catch (Exception ex) { FailUnexpected(ex); }
    }

    private async Task ResendAsync()
    {
        if (!CanResend) return;
        var ct = BeginOperation();
        Apply(_state.Working());
        try
        {
            // No email is passed; the resend relies on the recovery that the orchestrator already
            // started.
            var (ok, code) = await _identity.ResendPasswordResetOtpAsync(ct);
            if (!ok) { Fail(code); return; }

            Apply(_state.Resent(_identity.ResendAvailableAtUtc));
            StatusIsError = false;
            StatusMessage = Resources.Strings.AppResources.ForgotNeutralSent;
            BeginResendCountdown();
        }
        catch (OperationCanceledException) { Apply(_state.Failed(null)); }
        catch (Exception ex) { FailUnexpected(ex); }
    }

    private async Task SubmitPasswordAsync()
    {
        if (!CanSubmitPassword) return;
        var grant = _state.Grant;
        // A missing grant is reported with a grant code, which `Localize` maps to the start-again
        // message.
        if (grant is null) { Fail("identity.invalid_grant"); return; }
        BeginOperation();
        // The apply step uses `Applying` and `LocalApplyFailed` rather than `Working` and
        // `Failed`.
        Apply(_state.Applying());
        // The password is captured before the await, so edits made during the call do not change
        // what is sent.
        var password = NewPassword;
        try
        {
            var (ok, code) = await _auth.ApplyCloudPasswordResetGrantAsync(grant, password);
            if (!ok)
            {
                Apply(_state.LocalApplyFailed(code));
                StatusIsError = true;
                var message = Describe(code, _identity.LastCorrelationId, _identity.LastRetryAfterSeconds, _identity.LastHttpStatus);
                // A null or empty code describes as an empty string, so the generic validation
                // message is shown instead.
                StatusMessage = string.IsNullOrEmpty(message) ? Resources.Strings.AppResources.SignUpValidationMsg : message;
                return;
            }

            // The secrets are cleared before `Completed` is raised, so a handler that navigates
            // away leaves no password in the bound fields.
            ClearSecrets();
            Apply(_state.Completed());
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            Apply(_state.LocalApplyFailed(null));
        }
        catch (Exception ex)
        {
            FailUnexpected(ex);
        }
    }

    /// <summary>
    /// The ticker stops itself once the resend time has passed. Each tick refreshes the label and
    /// the resend command.
    /// </summary>
    private void BeginResendCountdown() => StartCountdown(
        () => _state.ResendAvailableAt is { } at && at > DateTimeOffset.UtcNow,
        () =>
        {
            OnPropertyChanged(nameof(ResendLabel));
            (ResendCommand as Command)?.ChangeCanExecute();
        });

    private void Apply(RecoveryFlowState next)
    {
        _state = next;
        Refresh();
    }

    private void Fail(string? code)
    {
        Apply(_state.Failed(code));
        StatusIsError = true;
        // For a null or empty code, `Describe` returns an empty string, so `HasStatus` becomes
        // false and no message shows.
        StatusMessage = Describe(code, _identity.LastCorrelationId, _identity.LastRetryAfterSeconds, _identity.LastHttpStatus);
    }

    private void FailUnexpected(Exception ex)
    {
        _ = ex;
        // Any unexpected exception is recorded as a server outage and shown as the cloud-offline
        // message.
        Apply(_state.Failed("identity.server_outage"));
        StatusIsError = true;
        StatusMessage = Resources.Strings.AppResources.SignUpCloudOffline;
    }

    /// <summary>
    /// This writes the backing fields directly, which skips `Refresh`, so the change events are
    /// raised by hand.
    /// </summary>
    private void ClearSecrets()
    {
        _newPassword = "";
        _otp = "";
        OnPropertyChanged(nameof(NewPassword));
        OnPropertyChanged(nameof(Otp));
    }

    public void Reset()
    {
        // The in-flight token is cancelled before the state is reset. The status is then emptied,
        // or set to the offline message when the cloud is unavailable.
        CancelInFlight();
        StopCountdown();
        ClearSecrets();
        Apply(_state.Cancelled());
        StatusMessage = IsAvailable ? string.Empty : Resources.Strings.AppResources.SignUpCloudOffline;
    }

    /// <summary>
    /// The status properties are not raised here; their own setters raise them.
    /// </summary>
    private void Refresh()
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(ShowEmailStep));
        OnPropertyChanged(nameof(ShowCodeStep));
        OnPropertyChanged(nameof(ShowPasswordStep));
        OnPropertyChanged(nameof(EmailEditable));
        OnPropertyChanged(nameof(PrimaryActionLabel));
        OnPropertyChanged(nameof(IntroText));
        OnPropertyChanged(nameof(ResendLabel));
        (SubmitEmailCommand as Command)?.ChangeCanExecute();
        (SubmitCodeCommand as Command)?.ChangeCanExecute();
        (ResendCommand as Command)?.ChangeCanExecute();
        (SubmitPasswordCommand as Command)?.ChangeCanExecute();
    }

    /// <summary>Releases secrets when the modal surface leaves navigation.</summary>
    public override void Dispose()
    {
        // The secrets are cleared before the base class stops the countdown and cancels any
        // in-flight request.
        ClearSecrets();
        base.Dispose();
    }
}
