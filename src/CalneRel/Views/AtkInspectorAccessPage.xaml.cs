/*
 * Runs a two-step gate in front of the audit session: a password step unlocks access, then a form
 * collects the inspector's identity and purpose before a session opens and the shell navigates to
 * the session route. All shared state lives in the gate: the unlock outcome decides whether the
 * form appears, and BeginSessionAsync must succeed before navigation. On appearing and
 * disappearing, the gate's Session and HasOfficialPrincipal decide whether the page resets or the
 * attempt is ended. Errors show either in one page-level label or in a per-field label beside the
 * failing input.
 */
using CalneRel.Core.Audit;
using CalneRel.Resources.Strings;
using CalneRel.Services;

namespace CalneRel.Views;

public partial class AtkInspectorAccessPage : ContentPage
{
    private readonly IAtkInspectorGate _gate;

    public AtkInspectorAccessPage(IAtkInspectorGate gate)
    {
        InitializeComponent();
        _gate = gate;
        UpdatePurposeCount();
    }

    private async void OnUnlockClicked(object sender, EventArgs e)
    {
        var password = PasswordEntry.Text ?? "";
        // The entry is cleared before the await, so it is already empty however UnlockAsync turns
        // out.
        PasswordEntry.Text = ""; // never let the passphrase linger

        var outcome = await _gate.UnlockAsync(password);
        switch (outcome)
        {
            case AtkInspectorUnlockOutcome.Opened:
                ShowError(null);
                PasswordStep.IsVisible = false;
                FormStep.IsVisible = true;
                NameEntry.Focus();
                break;
            case AtkInspectorUnlockOutcome.NotConfigured:
                ShowError(AppResources.AtkOfficialAccessUnconfiguredMsg);
                break;
            case AtkInspectorUnlockOutcome.TooManyAttempts:
                ShowError(AppResources.AtkOfficialAccessThrottledMsg);
                break;
            // Any outcome not matched above gets the wrong-password message.
            default:
                ShowError(AppResources.AtkOfficialAccessWrongMsg);
                break;
        }
    }

    private async void OnOpenSessionClicked(object sender, EventArgs e)
    {
        var purpose = new AtkInspectorPurpose
        {
            InspectorName = NameEntry.Text ?? "",
            EmployeeId = EmployeeIdEntry.Text ?? "",
            Institution = InstitutionEntry.Text ?? "",
            ControlNumber = ControlNumberEntry.Text ?? "",
            Purpose = PurposeEditor.Text ?? "",
        };

        (bool ok, string fieldCode) = purpose.Validate();
        // Validate yields a single field code, so at most one field error is shown per attempt.
        if (!ok)
        {
            ShowFieldError(fieldCode);
            return;
        }
        ClearFieldErrors();

        // A session is requested only after validation passes; on failure the form stays filled so
        // the user can retry.
        var started = await _gate.BeginSessionAsync(purpose);
        if (!started)
        {
            ShowError(AppResources.AuditSessionFailedMsg);
            return;
        }
        ShowError(null);
        await Shell.Current.GoToAsync("//AtkAuditSession");
    }

    private async void OnBackClicked(object sender, EventArgs e)
    {
        // The gate state is ended with the reason "Cancelled" before the shell returns to the
        // login page.
        await _gate.EndAsync("Cancelled");
        await Shell.Current.GoToAsync("//LoginPage");
    }

    private void OnPurposeChanged(object sender, TextChangedEventArgs e) => UpdatePurposeCount();

    private void UpdatePurposeCount()
    {
        var length = (PurposeEditor.Text ?? "").Trim().Length;
        // Counts the trimmed text, with the 50 and 200 bounds fixed in the label; "  abc  " shows
        // "3 / 50–200". The label does not enforce the bounds.
        PurposeCountLabel.Text = $"{length} / {50}–{200}";
    }

    private void ShowError(string? message)
    {
        ErrorLabel.Text = message ?? "";
        // A null or empty message hides the label, so ShowError(null) clears any page-level error.
        ErrorLabel.IsVisible = !string.IsNullOrEmpty(message);
    }

    private void ShowFieldError(string code)
    {
        // Previous field errors and the page-level error are cleared first, so only the current
        // failure is visible.
        ClearFieldErrors();
        ShowError(null);
        (Label? label, View? field, string message) = code switch
        {
            "inspector.name_required" => (NameError, (View)NameEntry, AppResources.InspectorNameRequiredMsg),
            "inspector.name_length" => (NameError, NameEntry, AppResources.InspectorNameTooLongMsg),
            "inspector.employee_id_alphanumeric" => (EmployeeIdError, EmployeeIdEntry, AppResources.InspectorEmployeeIdInvalidMsg),
            "inspector.employee_id_length" => (EmployeeIdError, EmployeeIdEntry, AppResources.InspectorEmployeeIdTooLongMsg),
            "inspector.institution_required" => (InstitutionError, InstitutionEntry, AppResources.InspectorInstitutionRequiredMsg),
            "inspector.institution_length" => (InstitutionError, InstitutionEntry, AppResources.InspectorInstitutionTooLongMsg),
            "inspector.control_number_alphanumeric" => (ControlNumberError, ControlNumberEntry, AppResources.InspectorControlNumberInvalidMsg),
            "inspector.control_number_length" => (ControlNumberError, ControlNumberEntry, AppResources.InspectorControlNumberTooLongMsg),
            "inspector.purpose_length" => (PurposeError, PurposeEditor, AppResources.InspectorPurposeLengthMsg),
            _ => (null, null, AppResources.InvalidFormMsg),
        };
        // A code with no matching arm falls to the default and is shown in the page-level label
        // instead.
        if (label is null)
        {
            ShowError(message);
            return;
        }
        label.Text = message;
        label.IsVisible = true;
        field?.Focus();
    }

    private void ClearFieldErrors()
    {
        foreach (var label in new[] { NameError, EmployeeIdError, InstitutionError, ControlNumberError, PurposeError })
        {
            label.Text = "";
            label.IsVisible = false;
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Without an open session or an official principal, the page starts over at the password step.
        if (_gate.Session is null && !_gate.HasOfficialPrincipal)
        {
            // Clears every entry, error and the purpose counter. When a session or principal
            // exists, the entered state is kept.
            ResetToPasswordStep();
        }
    }

    private void ResetToPasswordStep()
    {
        PasswordStep.IsVisible = true;
        FormStep.IsVisible = false;
        PasswordEntry.Text = "";
        NameEntry.Text = "";
        EmployeeIdEntry.Text = "";
        InstitutionEntry.Text = "";
        ControlNumberEntry.Text = "";
        PurposeEditor.Text = "";
        ClearFieldErrors();
        ShowError(null);
        UpdatePurposeCount();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Leaving the page before a session opens abandons the attempt; an open
        // session is the gate's to end, so don't close it here.
        if (_gate.Session is null)
        {
            // The call is not awaited, because OnDisappearing is synchronous. After a successful
            // BeginSessionAsync, Session is set, so navigating to the session page leaves it open.
            _ = _gate.EndAsync("Cancelled");
        }
    }
}
