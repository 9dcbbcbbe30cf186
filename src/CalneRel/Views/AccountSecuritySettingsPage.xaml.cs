/*
 * Backs the account page where the signed-in user edits their username and full name and changes
 * their password. OnActivatedAsync fills the form once from the current user, and text-change
 * handlers then mark the profile or password part dirty and re-validate it. The save handlers
 * write through the database service inside RunBusyAsync and log an audit entry. SetDirtyState
 * keeps the two dirty flags and the section's IsDirty in step. The _initializing flag mutes the
 * change handlers while code itself sets entry text.
 */
using Microsoft.Maui.Graphics;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using System.Text.RegularExpressions;
using Strings = CalneRel.Resources.Strings;

namespace CalneRel.Views;

public partial class AccountSecuritySettingsPage : SettingsSection
{
    private readonly IDatabaseService _databaseService;
    private readonly IPreferencesService _preferencesService;
    /// <summary>
    /// Set after the first successful load, so later activations keep whatever the user has typed
    /// instead of reloading it from the user record.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// True only while code writes entry text. The change handlers return early during that time,
    /// so filling or clearing the form does not count as a user edit.
    /// </summary>
    private bool _initializing;
    /// <summary>
    /// Tracked separately so that saving one part clears only its own flag, while IsDirty stays
    /// true if the other part still has unsaved input.
    /// </summary>
    private bool _profileDirty;
    private bool _passwordDirty;

    public AccountSecuritySettingsPage(
        IAuthenticationService authService,
        IDatabaseService databaseService,
        IPreferencesService preferencesService) : base(authService)
    {
        InitializeComponent();
        _databaseService = databaseService;
        _preferencesService = preferencesService;
        BindingContext = this;
    }

    public override async Task OnActivatedAsync()
    {
        if (_loaded)
            return;

        await RunBusyAsync(async () =>
        {
            // If no current user is returned, the form stays empty and _loaded stays false, so the
            // next activation tries again.
            var user = await RequireCurrentUserAsync(false);
            if (user is null)
                return;

            _initializing = true;
            UsernameEntry.Text = user.Username;
            FullNameEntry.Text = user.FullName ?? "";
            RoleLabel.Text = user.Role ?? "Operator";
            // DateTime.MinValue means no recorded login, so the localized "never" text is shown
            // instead.
            LastLoginLabel.Text = user.LastLoginDate > DateTime.MinValue
                ? user.LastLoginDate.ToString("dd.MM.yyyy HH:mm")
                : Strings.AppResources.AccountNeverLabel;
            _initializing = false;
            _loaded = true;
            SetDirtyState(false, false);
        });
    }

    private void SetDirtyState(bool profileDirty, bool passwordDirty)
    {
        _profileDirty = profileDirty;
        _passwordDirty = passwordDirty;
        IsDirty = _profileDirty || _passwordDirty;
        // Only a first guess at the button state: ValidateProfile runs after this in the change
        // handler and also requires both fields to be filled.
        SaveProfileButton.IsEnabled = _profileDirty && !IsPageBusy;
    }

    protected override void OnBusyStateChanged()
    {
        // Returns early while the named controls are not yet created, which keeps the busy-state
        // callback from touching them.
        if (SaveProfileButton is null)
            return;

        ValidateProfile();
        ValidatePasswordForm();
    }

    private void OnProfileChanged(object? sender, TextChangedEventArgs e)
    {
        if (_initializing)
            return;

        SetDirtyState(true, _passwordDirty);
        ValidateProfile();
    }

    private bool ValidateProfile()
    {
        var usernameOk = !string.IsNullOrWhiteSpace(UsernameEntry.Text);
        var fullNameOk = !string.IsNullOrWhiteSpace(FullNameEntry.Text);

        UsernameError.Text = usernameOk ? "" : Strings.AppResources.AccountUsernameRequired;
        UsernameError.IsVisible = !usernameOk;
        FullNameError.Text = fullNameOk ? "" : Strings.AppResources.AccountFullNameRequired;
        FullNameError.IsVisible = !fullNameOk;
        // Requires valid fields, unsaved profile edits and no running operation, so the button
        // goes off during a save and comes back afterwards.
        SaveProfileButton.IsEnabled = usernameOk && fullNameOk && _profileDirty && !IsPageBusy;
        return usernameOk && fullNameOk;
    }

    private async void OnSaveProfileClicked(object? sender, EventArgs e)
    {
        if (!ValidateProfile() || CurrentUser is null)
            return;

        await RunBusyAsync(async () =>
        {
            var username = UsernameEntry.Text!.Trim();
            // The uniqueness lookup runs only when the trimmed name differs by ordinal comparison.
            // A match on the user's own Id is not a conflict, so changing only letter case passes
            // if the lookup returns this same user.
            if (!string.Equals(username, CurrentUser.Username, StringComparison.Ordinal))
            {
                var existing = await _databaseService.GetUserByUsernameAsync(username);
                if (existing is not null && existing.Id != CurrentUser.Id)
                {
                    UsernameError.Text = Strings.AppResources.UsernameTakenMsg;
                    UsernameError.IsVisible = true;
                    return;
                }
            }

            // CurrentUser is updated in memory before the database write, and the stored
            // preference is updated only after that write succeeds.
            CurrentUser.Username = username;
            CurrentUser.FullName = FullNameEntry.Text!.Trim();

            var saved = await _databaseService.UpdateUserAsync(CurrentUser);
            // Throwing here skips the preference update, the audit entry and SetDirtyState, so the
            // profile stays marked dirty.
            if (!saved)
                throw new InvalidOperationException(Strings.AppResources.UpdateProfileFailedMsg);

            await _preferencesService.SetAsync("CurrentUsername", CurrentUser.Username);
            await _databaseService.LogActionAsync(
                "Users",
                "PROFILE_UPDATE",
                CurrentUser.Id.ToString(),
                null,
                new { CurrentUser.Username, CurrentUser.FullName },
                CurrentUser.Id);

            ProfileStatusLabel.Text = string.Format(Strings.AppResources.SavedAtTimeFormat, DateTime.Now);
            ProfileStatusLabel.TextColor = (Color)Application.Current!.Resources["Tertiary"];
            SetDirtyState(false, _passwordDirty);
        });
    }

    private void OnPasswordChanged(object? sender, TextChangedEventArgs e)
    {
        if (_initializing)
            return;

        SetDirtyState(_profileDirty, true);
        ValidatePasswordForm();
    }

    private void ValidatePasswordForm()
    {
        var current = CurrentPasswordEntry.Text ?? "";
        var next = NewPasswordEntry.Text ?? "";
        var confirm = ConfirmPasswordEntry.Text ?? "";
        var validation = PasswordPolicy.Validate(next);
        var strength = CalculateStrength(next);

        PasswordStrengthBar.Progress = strength;
        PasswordStrengthBar.ProgressColor = strength >= 1
            ? Colors.Green
            : strength >= 0.66
                ? Colors.Orange
                : Colors.Red;

        // Messages are checked in a fixed order: policy error first, then mismatch with the
        // confirmation, then same as the current password. Only the first failing check is shown,
        // and an empty new password shows nothing.
        PasswordValidationLabel.Text = string.IsNullOrEmpty(next)
            ? ""
            : !validation.Ok
                ? validation.Error
                : next != confirm
                    ? Strings.AppResources.UsersPasswordsDoNotMatch
                    : next == current
                        ? Strings.AppResources.AccountPasswordMustDiffer
                        : Strings.AppResources.AccountPasswordReadyMsg;

        PasswordValidationLabel.TextColor = validation.Ok && next == confirm && next != current
            ? Colors.Green
            : Colors.Red;

        // The current password only has to be non-empty here. Whether it is correct is checked
        // against the database when the button is clicked.
        ChangePasswordButton.IsEnabled =
            !IsPageBusy &&
            !string.IsNullOrEmpty(current) &&
            validation.Ok &&
            next == confirm &&
            next != current;
    }

    /// <summary>
    /// Adds one point each for length of at least 8, length of at least 12, a lowercase letter, an
    /// uppercase letter, a digit and any other character, for six at most. For example, "abcdefgh1"
    /// scores 3, which gives 0.66 (orange), and "Abcdefgh1234!" scores 6, which gives 1 (green).
    /// </summary>
    private static double CalculateStrength(string password)
    {
        if (string.IsNullOrEmpty(password))
            return 0;

        var score = 0;
        if (password.Length >= 8) score++;
        if (password.Length >= 12) score++;
        if (Regex.IsMatch(password, "[a-z]")) score++;
        if (Regex.IsMatch(password, "[A-Z]")) score++;
        if (Regex.IsMatch(password, "[0-9]")) score++;
        if (Regex.IsMatch(password, @"[^a-zA-Z0-9]")) score++;

        return score switch
        {
            <= 2 => 0.33,
            <= 4 => 0.66,
            _ => 1
        };
    }

    private async void OnChangePasswordClicked(object? sender, EventArgs e)
    {
        if (CurrentUser is null)
            return;

        await RunBusyAsync(async () =>
        {
            var current = CurrentPasswordEntry.Text ?? "";
            var next = NewPasswordEntry.Text ?? "";

            // A wrong current password stops the change with both an inline message and an alert.
            // The password dirty flag stays set.
            var isCurrentValid = await _databaseService.ValidatePasswordAsync(CurrentUser.Username, current);
            if (!isCurrentValid)
            {
                PasswordValidationLabel.Text = Strings.AppResources.CurrentPasswordIncorrectMsg;
                PasswordValidationLabel.TextColor = Colors.Red;
                await DisplayAlertAsync(Strings.AppResources.ErrorWord, Strings.AppResources.CurrentPasswordIncorrectMsg, Strings.AppResources.OkBtn);
                return;
            }

            var saved = await _databaseService.UpdatePasswordAsync(CurrentUser.Id, next);
            if (!saved)
                throw new InvalidOperationException(Strings.AppResources.ChangePasswordFailedMsg);

            await _databaseService.LogActionAsync("Users", "PASSWORD_CHANGE", CurrentUser.Id.ToString(), null, new { Date = DateTime.Now }, CurrentUser.Id);
            Core.Accounts.PasswordChangeGate.Satisfied();
            // Clearing the entries would otherwise fire OnPasswordChanged and mark the form dirty
            // again.
            _initializing = true;
            CurrentPasswordEntry.Text = "";
            NewPasswordEntry.Text = "";
            ConfirmPasswordEntry.Text = "";
            _initializing = false;
            PasswordValidationLabel.Text = Strings.AppResources.PasswordChangedMsg;
            PasswordValidationLabel.TextColor = Colors.Green;
            PasswordStrengthBar.Progress = 0;
            ResetPasswordVisibility();
            // Set directly because ValidatePasswordForm is not run after the entries are cleared.
            ChangePasswordButton.IsEnabled = false;
            SetDirtyState(_profileDirty, false);
            await DisplayAlertAsync(Strings.AppResources.SuccessTitle, Strings.AppResources.PasswordChangedMsg, Strings.AppResources.OkBtn);
        });
    }

    private void OnToggleCurrentPassword(object? sender, EventArgs e)
    {
        CurrentPwToggle.Text = Toggle(CurrentPasswordEntry);
    }

    private void OnToggleNewPassword(object? sender, EventArgs e)
    {
        NewPwToggle.Text = Toggle(NewPasswordEntry);
    }

    private void OnToggleConfirmPassword(object? sender, EventArgs e)
    {
        ConfirmPwToggle.Text = Toggle(ConfirmPasswordEntry);
    }

    /// <summary>
    /// Flips masking on the entry and returns the glyph to show for the new state. The same glyph
    /// string is restored by ResetPasswordVisibility.
    /// </summary>
    private static string Toggle(Entry entry)
    {
        entry.IsPassword = !entry.IsPassword;
        return entry.IsPassword ? "\uE8F4" : "\uE8F5";
    }

    private void ResetPasswordVisibility()
    {
        // Puts all three entries back to masked input after a successful change, along with their
        // toggle glyphs.
        CurrentPasswordEntry.IsPassword = NewPasswordEntry.IsPassword = ConfirmPasswordEntry.IsPassword = true;
        CurrentPwToggle.Text = NewPwToggle.Text = ConfirmPwToggle.Text = "\uE8F4";
    }
}
