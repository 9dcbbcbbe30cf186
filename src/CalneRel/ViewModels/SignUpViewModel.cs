/*
 * Runs sign-up for the first administrator in one of two modes, chosen by
 * _auth.IsCloudIdentityEnabled. In cloud mode, an email starts enrollment through _identity, an
 * emailed code is verified into grant claims, and then a username and password create the account
 * from that grant. In local mode, a username plus both legal checkboxes unlock the password step
 * directly, with no remote call. Progress lives in an EnrollmentFlowState value that is replaced
 * only through Apply, which re-raises every derived binding and command enable state. On success,
 * secrets are wiped, policy acceptance is recorded, and Completed is raised.
 */
using System.Windows.Input;
using CalneRel.Core.Identity;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services.Identity;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Legal;

namespace CalneRel.ViewModels;

/// <summary>Explicit enterprise onboarding state machine. Cloud sign-up never creates local authority before verification + password.</summary>
public sealed class SignUpViewModel : IdentityFlowViewModelBase
{
    /// <summary>
    /// Supplies the cloud flag, both first-admin sign-up calls and the current-user lookup used
    /// after sign-up.
    /// </summary>
    private readonly IAuthenticationService _auth;
    private readonly IPolicyAcceptanceService _policy;
    /// <summary>
    /// Its ResendAvailableAtUtc and Last* diagnostics are read immediately after its own calls, so
    /// they describe the most recent request.
    /// </summary>
    private readonly IPlanetIdentityOrchestrator _identity;
    private bool _localIdentityAccepted;

    /// <summary>
    /// Replaced only through Apply, so every transition also refreshes bindings and commands.
    /// </summary>
    private EnrollmentFlowState _state = EnrollmentFlowState.Start();

    private string _fullName = "";
    private string _username = "";
    private string _email = "";
    private string _otp = "";
    private string _password = "";
    private string _confirmPassword = "";
    private bool _termsAccepted;
    private bool _privacyAccepted;
    private string _statusMessage = "";

    public SignUpViewModel(IAuthenticationService auth, IPolicyAcceptanceService policy, IPlanetIdentityOrchestrator identity)
    {
        _auth = auth;
        _policy = policy;
        _identity = identity;

        // Each CanExecute reads a private Can* guard, and Refresh calls ChangeCanExecute so
        // buttons re-evaluate after any change; each handler also re-checks its guard on entry.
        SubmitIdentityCommand = new Command(async () => await SubmitIdentityAsync(), () => CanSubmitIdentity);
        SubmitCodeCommand = new Command(async () => await SubmitCodeAsync(), () => CanSubmitCode);
        ResendCommand = new Command(async () => await ResendAsync(), () => CanResend);
        SubmitPasswordCommand = new Command(async () => await SubmitPasswordAsync(), () => CanSubmitPassword);
        // Cancel is synchronous and goes straight to Reset.
        CancelCommand = new Command(Reset);
    }

    public bool IsCloudFlow => _auth.IsCloudIdentityEnabled;

    public string LegalVersionText => string.Format(AppResources.LegalVersionFormat, "2026-07");

    /// <summary>
    /// Refresh runs only when SetField reports a change; for example, ticking both legal boxes with
    /// a well-formed email enables SubmitIdentityCommand.
    /// </summary>
    public string FullName { get => _fullName; set { if (SetField(ref _fullName, value, nameof(FullName))) Refresh(); } }
    public string Username { get => _username; set { if (SetField(ref _username, value, nameof(Username))) Refresh(); } }
    public string Email { get => _email; set { if (SetField(ref _email, value, nameof(Email))) Refresh(); } }
    public string Otp { get => _otp; set { if (SetField(ref _otp, value, nameof(Otp))) Refresh(); } }
    public string Password { get => _password; set { if (SetField(ref _password, value, nameof(Password))) Refresh(); } }
    public string ConfirmPassword { get => _confirmPassword; set { if (SetField(ref _confirmPassword, value, nameof(ConfirmPassword))) Refresh(); } }
    public bool TermsAccepted { get => _termsAccepted; set { if (SetField(ref _termsAccepted, value, nameof(TermsAccepted))) Refresh(); } }
    public bool PrivacyAccepted { get => _privacyAccepted; set { if (SetField(ref _privacyAccepted, value, nameof(PrivacyAccepted))) Refresh(); } }

    /// <summary>
    /// HasStatus is raised on every set, even when the text is unchanged.
    /// </summary>
    public string StatusMessage { get => _statusMessage; private set { SetField(ref _statusMessage, value, nameof(StatusMessage)); OnPropertyChanged(nameof(HasStatus)); } }
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool IsBusy => _state.Busy;
    /// <summary>
    /// The steps are mutually exclusive: identity shows only when neither the code step nor the
    /// password step does.
    /// </summary>
    public bool ShowIdentityStep => !ShowCodeStep && !ShowPasswordStep;
    public bool ShowEmailField => IsCloudFlow;
    /// <summary>
    /// Username and full name appear only at the password step in cloud mode, but with the identity
    /// step in local mode.
    /// </summary>
    public bool ShowLocalAccountFields => IsCloudFlow ? ShowPasswordStep : ShowIdentityStep;
    public bool ShowCodeStep => IsCloudFlow && _state.Step == EnrollmentStep.AwaitingEmailVerification;
    public bool ShowPasswordStep => IsCloudFlow ? _state.AcceptsPassword : _localIdentityAccepted;
    public bool IdentityFieldsEditable => ShowIdentityStep && !IsBusy;
    public bool FieldsEditable => !IsBusy;

    public string ResendLabel
    {
        get
        {
            // Example: a deadline 4.2 s away gives Math.Ceiling 5, so the label reads the resend
            // text with "(5s)"; a past or missing deadline drops the suffix.
            var remaining = _state.ResendAvailableAt is { } availableAt
                ? availableAt - DateTimeOffset.UtcNow
                : TimeSpan.Zero;
            return remaining > TimeSpan.Zero
                ? $"{AppResources.SignUpResendCode} ({Math.Ceiling(remaining.TotalSeconds):0}s)"
                : AppResources.SignUpResendCode;
        }
    }

    /// <summary>
    /// Cloud at the start shows SignUpSendCode, awaiting verification shows SignUpVerifyCreate, and
    /// at the password step shows SignUpButton; local mode always shows SignUpButton.
    /// </summary>
    public string PrimaryActionLabel => ShowPasswordStep
        ? AppResources.SignUpButton
        : ShowCodeStep ? AppResources.SignUpVerifyCreate : (IsCloudFlow ? AppResources.SignUpSendCode : AppResources.SignUpButton);

    public ICommand SubmitIdentityCommand { get; }
    public ICommand SubmitCodeCommand { get; }
    public ICommand ResendCommand { get; }
    public ICommand SubmitPasswordCommand { get; }
    public ICommand CancelCommand { get; }

    public event EventHandler? Completed;

    private bool LegalAccepted => TermsAccepted && PrivacyAccepted;

    /// <summary>
    /// Both modes need both legal boxes; cloud also needs an email-shaped address, local a
    /// non-blank username.
    /// </summary>
    private bool CanSubmitIdentity => !IsBusy && ShowIdentityStep && LegalAccepted
        && (IsCloudFlow ? EmailNormalization.LooksLikeEmail(Email) : !string.IsNullOrWhiteSpace(Username));

    private bool CanSubmitCode => !IsBusy && ShowCodeStep && IdentityOtpPolicy.IsWellFormed(Otp);

    /// <summary>
    /// Resend gating is decided entirely by the state against the current UTC time, without
    /// checking IsBusy here.
    /// </summary>
    private bool CanResend => _state.CanResend(DateTimeOffset.UtcNow);

    private bool CanSubmitPassword => !IsBusy && ShowPasswordStep
        && !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrEmpty(Password) && Password == ConfirmPassword;

    private async Task SubmitIdentityAsync()
    {
        if (!CanSubmitIdentity) return;
        // Local path: flipping the flag turns ShowPasswordStep on and ShowIdentityStep off.
        if (!IsCloudFlow)
        {
            _localIdentityAccepted = true;
            StatusMessage = string.Empty;
            Refresh();
            return;
        }

        // The email is stored and the state marked working before the await, so IsBusy locks
        // fields and commands during the call.
        var ct = BeginOperation();
        Apply(_state.WithEmail(Email).Working());
        try
        {
            var (ok, code, _) = await _identity.StartAdminEnrollmentAsync(Email, ct);
            if (!ok)
            {
                Fail(code);
                return;
            }

            // The resend deadline comes from the orchestrator after a successful start; the
            // countdown keeps ResendLabel ticking toward it.
            Apply(_state.CodeSent(_identity.ResendAvailableAtUtc));
            StatusMessage = string.Empty;
            BeginResendCountdown();
        }
        catch (OperationCanceledException) { Apply(_state.Failed(null)); }
        catch (Exception ex) { FailUnexpected(ex); }
    }

    private async Task SubmitCodeAsync()
    {
        if (!CanSubmitCode) return;
        // A code that passed IsWellFormed can still fail normalization; it is then rejected
        // without contacting the service.
        var normalized = IdentityOtpPolicy.TryNormalize(Otp);
        if (normalized is null)
        {
            Fail("identity.invalid_otp");
            return;
        }

        var ct = BeginOperation();
        Apply(_state.Working());
        try
        {
            var (ok, code, claims) = await _identity.VerifyEnrollmentOtpAsync(normalized, ct);
            // Success without claims counts as failure, because the password step needs the grant.
            if (!ok || claims is null)
            {
                Fail(code);
                return;
            }

            // Clearing Otp goes through its setter, which triggers another Refresh.
            StopCountdown();
            Otp = string.Empty;
            // The claims stored here are what SubmitPasswordAsync later reads from _state.Grant.
            Apply(_state.GrantAccepted(claims));
            StatusMessage = AppResources.IdentityEnterPassword;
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
            var (ok, code) = await _identity.ResendEnrollmentOtpAsync(ct);
            if (!ok)
            {
                Fail(code);
                return;
            }

            Apply(_state.Resent(_identity.ResendAvailableAtUtc));
            // ForgotNeutralSent is reused as the resend confirmation.
            StatusMessage = AppResources.ForgotNeutralSent;
            BeginResendCountdown();
        }
        catch (OperationCanceledException) { Apply(_state.Failed(null)); }
        catch (Exception ex) { FailUnexpected(ex); }
    }

    private async Task SubmitPasswordAsync()
    {
        if (!CanSubmitPassword) return;
        // The token is discarded; neither sign-up call below takes one.
        _ = BeginOperation();
        Apply(_state.Applying());
        // Captured before any await, so the value sent is the one that passed CanSubmitPassword.
        var password = Password;

        try
        {
            bool ok;
            string code;
            if (IsCloudFlow)
            {
                // A null grant means no code was accepted, so the flow fails without calling auth.
                var claims = _state.Grant;
                if (claims is null)
                {
                    Fail("identity.invalid_grant");
                    return;
                }

                // Username and full name are copied into the state first, and the call reads them
                // back from _state.
                Apply(_state.WithLocalAccount(Username, FullName));
                (ok, code) = await _auth.SignUpFirstAdminFromCloudGrantAsync(_state.LocalUsername, password, _state.FullName, claims);
            }
            else
            {
                (ok, code) = await _auth.SignUpFirstAdminAsync(Username, password, FullName);
            }

            // Failure maps to LocalApplyFailed rather than Failed, and falls back to
            // SignUpValidationMsg when Describe returns nothing; Describe still receives the
            // orchestrator's last diagnostics, even in local mode.
            if (!ok)
            {
                Apply(_state.LocalApplyFailed(code));
                var message = Describe(code, _identity.LastCorrelationId, _identity.LastRetryAfterSeconds, _identity.LastHttpStatus);
                StatusMessage = string.IsNullOrEmpty(message) ? AppResources.SignUpValidationMsg : message!;
                return;
            }

            // Secrets are cleared and policy recorded before Completed fires, so listeners see a
            // finished flow with empty password fields.
            ClearSecrets();
            await RecordPolicyAcceptanceAsync();
            Apply(_state.Completed());
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException) { Apply(_state.LocalApplyFailed(null)); }
        catch (Exception ex) { FailUnexpected(ex); }
    }

    private async Task RecordPolicyAcceptanceAsync()
    {
        try
        {
            // Without a current user, id 0 and the state's LocalUsername are used; any exception
            // is discarded, so Completed still fires.
            User? currentUser = await _auth.GetCurrentUserAsync();
            await _policy.AcceptAsync(currentUser?.Id ?? 0, currentUser?.Username ?? _state.LocalUsername);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Ticks while the deadline is in the future, each tick re-raising ResendLabel and
    /// re-evaluating ResendCommand.
    /// </summary>
    private void BeginResendCountdown()
        => StartCountdown(
            () => _state.ResendAvailableAt is { } until && until > DateTimeOffset.UtcNow,
            () =>
            {
                OnPropertyChanged(nameof(ResendLabel));
                (ResendCommand as Command)?.ChangeCanExecute();
            });

    private void Apply(EnrollmentFlowState next)
    {
        _state = next;
        Refresh();
    }

    private void Fail(string? code)
    {
        Apply(_state.Failed(code));
        // Passes the orchestrator's last correlation id, retry-after seconds and HTTP status
        // alongside the code.
        StatusMessage = Describe(code, _identity.LastCorrelationId, _identity.LastRetryAfterSeconds, _identity.LastHttpStatus);
    }

    private void FailUnexpected(Exception ex)
    {
        // Every unexpected exception maps to the server-outage code and offline message, whatever
        // its type.
        Apply(_state.Failed("identity.server_outage"));
        StatusMessage = AppResources.SignUpCloudOffline;
    }

    private void ClearSecrets()
    {
        // Backing fields are written directly, so no Refresh runs; notifications are raised by
        // hand so bound entries empty out.
        _password = "";
        _confirmPassword = "";
        _otp = "";
        OnPropertyChanged(nameof(Password));
        OnPropertyChanged(nameof(ConfirmPassword));
        OnPropertyChanged(nameof(Otp));
    }

    public void Reset()
    {
        // In-flight work and the countdown are stopped before secrets are cleared and the state is
        // cancelled.
        CancelInFlight();
        StopCountdown();
        ClearSecrets();
        _localIdentityAccepted = false;
        Apply(_state.Cancelled());
        StatusMessage = string.Empty;
    }

    /// <summary>
    /// Raises every derived property, since each depends on _state, the flag or the input fields.
    /// </summary>
    private void Refresh()
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(ShowIdentityStep));
        OnPropertyChanged(nameof(ShowEmailField));
        OnPropertyChanged(nameof(ShowLocalAccountFields));
        OnPropertyChanged(nameof(ShowCodeStep));
        OnPropertyChanged(nameof(ShowPasswordStep));
        OnPropertyChanged(nameof(IdentityFieldsEditable));
        OnPropertyChanged(nameof(FieldsEditable));
        OnPropertyChanged(nameof(PrimaryActionLabel));
        OnPropertyChanged(nameof(ResendLabel));
        (SubmitIdentityCommand as Command)?.ChangeCanExecute();
        (SubmitCodeCommand as Command)?.ChangeCanExecute();
        (ResendCommand as Command)?.ChangeCanExecute();
        (SubmitPasswordCommand as Command)?.ChangeCanExecute();
    }

    public override void Dispose()
    {
        // Secrets are wiped before the base class disposes.
        ClearSecrets();
        base.Dispose();
    }
}
