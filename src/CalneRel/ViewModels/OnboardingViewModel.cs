/*
 * Collects the NUI, fiscalization number, POS id and branch id, pre-filled from saved preferences,
 * and submits them to the fiscal certificate service. The onboard command is enabled only when the
 * view model is not busy, all three numeric ids parse as positive, and the fiscalization number is
 * not blank. Every field setter and every IsBusy change re-queries both commands. On success it
 * creates or updates the company record, establishes the device binding, signals a drain, starts a
 * background check-in and raises Completed. Validation, application-id and service failures set an
 * error status, and all but validation failures also raise Failed.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CalneRel.Core;
using CalneRel.Services.Interfaces;

namespace CalneRel.ViewModels;

public sealed class OnboardingViewModel : INotifyPropertyChanged
{
    private readonly IFiscalCertificateService _fiscal;
    private readonly IPreferencesService _prefs;
    private readonly Services.Interfaces.IDatabaseService _db;
    /// <summary>OnboardAsync establishes the device binding inline after success.</summary>
    private readonly IFiscalDeviceBindingService _deviceBinding;
    private readonly IAuthenticationService _auth;
    /// <summary>Control-plane check-in, triggered only on a provisioning success.
    /// Optional so the ViewModel can be built without it.</summary>
    private readonly Services.Control.IDeviceCheckinService? _checkin;

    public OnboardingViewModel(IFiscalCertificateService fiscal, IPreferencesService prefs, Services.Interfaces.IDatabaseService db, IFiscalDeviceBindingService deviceBinding, IAuthenticationService auth, Services.Control.IDeviceCheckinService? checkin = null)
    {
        _fiscal = fiscal;
        _prefs = prefs;
        _db = db;
        _deviceBinding = deviceBinding;
        _auth = auth;
        _checkin = checkin;
        // The CanExecute delegate is re-queried only when Recheck calls ChangeCanExecute.
        OnboardCommand = new Command(async () => await OnboardAsync(), () => CanOnboard);
        // Skip only raises Skipped, and it is disabled while busy.
        SkipCommand = new Command(() => Skipped?.Invoke(this, EventArgs.Empty), () => !IsBusy);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Completed carries result.BusinessName and Failed carries the message shown in the status.
    /// </summary>
    public event EventHandler<string>? Completed;
    public event EventHandler? Skipped;
    public event EventHandler<string?>? Failed;

    /// <summary>
    /// Starts empty, so validation fails until an NUI is entered.
    /// </summary>
    private string _nui = "";
    public string Nui
    {
        get => _nui;
        // Recheck runs only when Set reports an actual change.
        set { if (Set(ref _nui, value)) Recheck(); }
    }

    private string _fiscalizationNo = "";
    public string FiscalizationNo
    {
        get => _fiscalizationNo;
        set { if (Set(ref _fiscalizationNo, value)) Recheck(); }
    }

    /// <summary>
    /// POS and branch default to "1", which already passes validation.
    /// </summary>
    private string _posId = "1";
    public string PosId
    {
        get => _posId;
        set { if (Set(ref _posId, value)) Recheck(); }
    }

    private string _branchId = "1";
    public string BranchId
    {
        get => _branchId;
        set { if (Set(ref _branchId, value)) Recheck(); }
    }

    private bool _busy;
    public bool IsBusy
    {
        get => _busy;
        private set
        {
            // Stops when nothing changed. Otherwise FieldsEditable, which derives from IsBusy,
            // gets its own notification and both commands are re-queried.
            if (!Set(ref _busy, value)) return;
            OnPropertyChanged(nameof(FieldsEditable));
            Recheck();
        }
    }

    public bool FieldsEditable => !IsBusy;

    private string _statusMessage = "";
    public string StatusMessage
    {
        get => _statusMessage;
        // HasStatus is notified every time this setter runs, even when Set saw no change.
        private set { Set(ref _statusMessage, value); OnPropertyChanged(nameof(HasStatus)); }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);

    private bool _statusIsError;
    public bool StatusIsError
    {
        get => _statusIsError;
        private set => Set(ref _statusIsError, value);
    }

    public ICommand OnboardCommand { get; }
    public ICommand SkipCommand { get; }

    /// <summary>
    /// The parsed values are discarded here; OnboardAsync parses them again for the request.
    /// </summary>
    private bool CanOnboard => !IsBusy && TryReadIdentifiers(out _, out _, out _);

    /// <summary>
    /// Assigning the properties fires Recheck, so command state follows the pre-fill. An exception
    /// stops the remaining reads, leaving later fields at their current values, and is only logged.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            // Pre-fill the identifiers from the values saved on this device.
            var savedNui = await _prefs.GetAsync("fiscal_business_id", "");
            // A blank saved NUI keeps the current value, whereas FiscalizationNo takes whatever is
            // returned, blank included.
            if (!string.IsNullOrWhiteSpace(savedNui)) Nui = savedNui;
            FiscalizationNo = await _prefs.GetAsync("fiscal_fiscalization_number", "");
            // Branch identity starts plain ("1") unless a value is already saved.
            var savedPos = await _prefs.GetAsync("fiscal_pos_id", "1");
            if (!string.IsNullOrWhiteSpace(savedPos)) PosId = savedPos;
            var savedBranch = await _prefs.GetAsync("fiscal_branch_id", "1");
            if (!string.IsNullOrWhiteSpace(savedBranch)) BranchId = savedBranch;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Fiscal] Onboarding prefill failed: {ex.Message}");
        }
    }

    private bool TryReadIdentifiers(out long nui, out long pos, out long branch)
    {
        // Zero and negative values fail. For example, "0" and "-3" are rejected, while " 12 "
        // becomes 12.
        var okNui = long.TryParse(Nui?.Trim(), out nui) && nui > 0;
        var okPos = long.TryParse(PosId?.Trim(), out pos) && pos > 0;
        var okBr = long.TryParse(BranchId?.Trim(), out branch) && branch > 0;
        return okNui && okPos && okBr && !string.IsNullOrWhiteSpace(FiscalizationNo);
    }

    private async Task OnboardAsync()
    {
        if (IsBusy) return;
        // Validation is repeated here rather than relying on the command's enabled state.
        if (!TryReadIdentifiers(out var nui, out var pos, out var branch))
        {
            SetStatus(Resources.Strings.AppResources.OnboardValidationMsg, isError: true);
            return;
        }

        // This check runs before IsBusy is set, so a non-positive id ends with an error status and
        // Failed without a busy cycle.
        var applicationId = await ResolveProvisionedApplicationIdAsync();
        if (applicationId <= 0)
        {
            SetStatus(Resources.Strings.AppResources.OnboardAppIdMissingMsg, isError: true);
            Failed?.Invoke(this, Resources.Strings.AppResources.OnboardAppIdMissingMsg);
            return;
        }

        // IsBusy is set just before the try, so the finally block always clears it.
        IsBusy = true;
        try
        {
            var result = await _fiscal.OnboardBusinessAsync(new OnboardingRequest
            {
                BusinessId = nui,
                PosId = pos,
                BranchId = branch,
                ApplicationId = applicationId,
                FiscalizationNo = FiscalizationNo.Trim(),
                Environment = FiscalArtifactChannel.Current
            });

            if (!result.Success)
            {
                // A null service error falls back to the generic failure title.
                var msg = result.Error ?? Resources.Strings.AppResources.OnboardFailedTitle;
                SetStatus(msg, isError: true);
                Failed?.Invoke(this, msg);
                return;
            }

            // Both helpers catch and log their own exceptions, so a failed company save or binding
            // does not turn a successful onboarding into a failure.
            await UpsertCompanyAsync(nui, result.BusinessName);
            await EstablishBindingAsync();

            var name = result.BusinessName ?? "";
            // The name is formatted as empty when the service returned no business name.
            SetStatus(string.Format(Resources.Strings.AppResources.OnboardSuccessMsgFormat, name), isError: false);
            // Raised only on success, after the company and binding steps.
            Services.FiscalDrainSignals.RequestImmediateDrain();
            // Provisioning just completed — link this device to its cloud identity.
            // Fire-and-forget: a control-plane failure must never block or mark local
            // onboarding as failed.
            RequestControlCheckin();
            Completed?.Invoke(this, result.BusinessName);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Fiscal] Onboarding failed: {ex.Message}");
            SetStatus(Resources.Strings.AppResources.OnboardFailedTitle, isError: true);
            Failed?.Invoke(this, Resources.Strings.AppResources.OnboardFailedTitle);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Kick off a control-plane check-in as soon as a shop has been linked.</summary>
    private void RequestControlCheckin()
    {
        // Without a check-in service nothing is started.
        if (_checkin is null) return;
        // The task is discarded, and exceptions are caught inside it so none go unobserved.
        _ = Task.Run(async () =>
        {
            try { await _checkin.RunNowAsync(); }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Control] check-in after link failed: {ex.Message}"); }
        });
    }

    private Task<long> ResolveProvisionedApplicationIdAsync()
    {
        // Returns the constant as an already-completed task; the caller rejects values of zero or
        // less.
        return Task.FromResult(Core.Fiscal.AtkApplicationIdentity.Numeric);
    }

    /// <summary>
    /// Stamps the selected company with the structured NUI on both first
    /// creation and re-onboarding — Company.BusinessId is the single source of
    /// truth for the NUI, and a device can hold zero companies at this
    /// provisioning step (fresh install).
    /// </summary>
    private async Task UpsertCompanyAsync(long nui, string? businessName)
    {
        try
        {
            var company = await _db.GetCompanyAsync();
            if (company is null)
            {
                // With no company stored, one is created with the NUI and the business name, or an
                // empty name if none was returned.
                await _db.CreateCompanyAsync(new Models.Database.Company
                {
                    Name = businessName ?? "",
                    BusinessId = nui
                });
                return;
            }
            var changed = false;
            // A blank business name never overwrites the stored name, while the NUI is always
            // aligned. For example, stored 100 and entered 200 with the same name gives one update
            // setting BusinessId to 200.
            if (!string.IsNullOrWhiteSpace(businessName) && company.Name != businessName)
            {
                company.Name = businessName;
                changed = true;
            }
            if (company.BusinessId != nui)
            {
                company.BusinessId = nui;
                changed = true;
            }
            // The database is written only when a field actually changed.
            if (changed) await _db.UpdateCompanyAsync(company);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Fiscal] Failed to save BusinessId on company record: {ex.Message}");
        }
    }

    private async Task EstablishBindingAsync()
    {
        try
        {
            // Stays 0 when there is no user or the lookup throws.
            var userId = 0;
            try
            {
                var user = await _auth.GetCurrentUserAsync();
                userId = user?.Id ?? 0;
            }
            catch { /* binding attribution is best-effort; the binding itself proceeds regardless */ }

            // "onboarding" is passed to the binding service along with the user id.
            await _deviceBinding.EstablishForCurrentDeviceAsync(userId, "onboarding");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Fiscal] Failed to establish device binding: {ex.Message}");
        }
    }

    private void SetStatus(string message, bool isError)
    {
        // The error flag is set before the message so bound views have it when the message change
        // arrives.
        StatusIsError = isError;
        StatusMessage = message;
    }

    private void Recheck()
    {
        (OnboardCommand as Command)?.ChangeCanExecute();
        (SkipCommand as Command)?.ChangeCanExecute();
    }

    /// <summary>
    /// Returns whether the field changed; callers use this to decide on Recheck and extra
    /// notifications.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
