/*
 * Runs one settings section that edits the theme, language and notification preferences, shows
 * where profile data lives, toggles auto-start, and exports account data or encrypted backups. The
 * three preferences are loaded once into the pickers and the switch. Edits mark the section dirty,
 * which enables Save, and saving writes the values back, logs the change and applies the theme. A
 * language change also rebuilds the shell. The two initializing flags suppress change handlers
 * while controls are set from code. The backup and auto-start actions are gated by admin checks,
 * both through bindable flags and again inside each handler.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using CalneRel.Core.Backup;
using CalneRel.Core.Export;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Backup;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Notifications;
using System.Text;
using System.Text.Json;

namespace CalneRel.Views;

public partial class PreferencesDataSettingsPage : SettingsSection
{
    private readonly IDatabaseService _databaseService;
    private readonly IPreferencesService _preferencesService;
    private readonly IBackupService _backupService;
    private readonly IBackupWorkflow _backupWorkflow;
    private readonly CalneRel.Services.IAutoStartService _autoStartService;
    private readonly INotificationCenter? _notifications;
    /// <summary>
    /// Holds the language as last loaded or saved. OnSaveClicked compares the picker against it to
    /// decide whether the culture must be applied and the shell rebuilt.
    /// </summary>
    private string _initialLanguage = "Albanian";
    /// <summary>
    /// Set after the first successful load, so later activations refresh permissions and labels
    /// without overwriting unsaved picker edits.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// True while OnActivatedAsync fills the pickers and switch from stored values, so
    /// OnPreferenceChanged ignores those events and the section is not marked dirty.
    /// </summary>
    private bool _initializing;
    /// <summary>
    /// True while RefreshAutoStartStatus sets AutoStartSwitch from the service status, so
    /// OnAutoStartToggled does not call Enable or Disable in response.
    /// </summary>
    private bool _autoStartInitializing;
    private bool _canUseBackup;
    private bool _canUseAutoStart;

    public PreferencesDataSettingsPage(
        IAuthenticationService authService,
        IDatabaseService databaseService,
        IPreferencesService preferencesService,
        IBackupService backupService,
        IBackupWorkflow backupWorkflow,
        CalneRel.Services.IAutoStartService autoStartService,
        INotificationCenter? notifications = null)
        : base(authService)
    {
        InitializeComponent();
        _databaseService = databaseService;
        _preferencesService = preferencesService;
        _backupService = backupService;
        _backupWorkflow = backupWorkflow;
        _autoStartService = autoStartService;
        _notifications = notifications;
        // Each option's key is the value stored in preferences and the second argument is its
        // display text; FindOption and OnSaveClicked work with the key.
        ThemePicker.ItemsSource = new[]
        {
            new PreferenceOption("Dark", AppResources.ThemeDark),
            new PreferenceOption("Light", AppResources.ThemeLight)
        };
        LanguagePicker.ItemsSource = new[]
        {
            new PreferenceOption("Albanian", AppResources.LangAlbanian),
            new PreferenceOption("English", AppResources.LangEnglish),
            new PreferenceOption("Serbian", AppResources.LangSerbian)
        };
        // Binding to the section itself lets the XAML read CanUseBackup and CanUseAutoStart.
        BindingContext = this;
    }

    public bool CanUseBackup
    {
        get => _canUseBackup;
        // Raising the change notification lets bound controls update when OnActivatedAsync
        // recomputes the flag on each activation.
        private set { _canUseBackup = value; OnPropertyChanged(nameof(CanUseBackup)); }
    }

    public bool CanUseAutoStart
    {
        get => _canUseAutoStart;
        private set { _canUseAutoStart = value; OnPropertyChanged(nameof(CanUseAutoStart)); }
    }

    public override async Task OnActivatedAsync()
    {
        await RunBusyAsync(async () =>
        {
            if (await RequireCurrentUserAsync() is null)
                return;

            CanUseBackup = CurrentUser is not null && RolePolicy.IsAdmin(CurrentUser);
            // Auto-start needs both an admin user and platform support from the service.
            CanUseAutoStart = CurrentUser is not null && RolePolicy.IsAdmin(CurrentUser) && _autoStartService.IsSupported;
            RefreshAutoStartStatus();
            RefreshDataLocation();
            // Permissions and the data and auto-start labels are refreshed on every activation,
            // but stored preferences are read only the first time.
            if (_loaded)
                return;

            _initializing = true;
            // The three reads start together and are awaited with WhenAll, so reading Result below
            // does not block.
            var themeTask = _preferencesService.GetAsync("app_theme", "Dark");
            var languageTask = _preferencesService.GetAsync("app_language", "Albanian");
            var notificationTask = _preferencesService.GetAsync<bool>("notifications_enabled", true);

            await Task.WhenAll(themeTask, languageTask, notificationTask);

            // Only the exact string "Light" selects the light theme; any other stored value, for
            // example "light", falls back to Dark.
            ThemePicker.SelectedItem = FindOption(ThemePicker, themeTask.Result == "Light"
                ? "Light"
                : "Dark");
            _initialLanguage = languageTask.Result;
            // If the stored language matches no key, FindOption returns null and the picker shows
            // no selection; Save then falls back to "Albanian".
            LanguagePicker.SelectedItem = FindOption(LanguagePicker, _initialLanguage);
            NotificationsSwitch.IsToggled = notificationTask.Result;

            _initializing = false;
            _loaded = true;
            // Marking clean after the load makes the stored values the baseline, so Save stays
            // disabled until the user changes something.
            MarkClean();
            UpdateSaveState();
        });
    }

    private void RefreshDataLocation()
    {
        // Returns quietly when these named elements are not set, leaving the labels unchanged.
        if (DataRootPathLabel is null || DatabasePathLabel is null)
            return;
        var root = ProfilePaths.ProfileRoot;
        DataRootPathLabel.Text = root;
        // The database path shown is the data directory joined with a fixed file name, inserted
        // into the localized format string.
        DatabasePathLabel.Text = string.Format(
            AppResources.DataLocationDatabaseFormat,
            Path.Combine(ProfilePaths.DataDirectory, "sefmanager.db"));
        if (OpenDataFolderButton is not null)
            OpenDataFolderButton.IsVisible = OperatingSystem.IsWindows();
    }

    private async void OnCopyDataLocationClicked(object? sender, EventArgs e)
    {
        try
        {
            // Any clipboard or alert failure is caught below and shown as an error alert, so it
            // does not escape this async void handler.
            await Clipboard.Default.SetTextAsync(ProfilePaths.ProfileRoot);
            await DisplayAlertAsync(
                AppResources.DataLocationSectionTitle,
                AppResources.DataLocationCopied,
                AppResources.OkBtn);
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(
                AppResources.ErrorWord,
                string.Format(AppResources.DataLocationCopyFailedFormat, ex.Message),
                AppResources.OkBtn);
        }
    }

    private async void OnOpenDataLocationClicked(object? sender, EventArgs e)
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            var root = ProfilePaths.ProfileRoot;
            // Throwing here sends a missing folder through the same error alert as a failed
            // process start.
            if (!Directory.Exists(root))
                throw new DirectoryNotFoundException(root);
            // With UseShellExecute the directory path is handed to the shell, which opens the
            // folder instead of trying to run it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = root,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(
                AppResources.ErrorWord,
                string.Format(AppResources.DataLocationOpenFailedFormat, ex.Message),
                AppResources.OkBtn);
        }
    }

    private void RefreshAutoStartStatus()
    {
        if (AutoStartSwitch is null || AutoStartStatusLabel is null || AutoStartDetailLabel is null)
            return;

        var status = _autoStartService.GetStatus();
        _autoStartInitializing = true;
        AutoStartSwitch.IsToggled = status.IsEnabled;
        _autoStartInitializing = false;

        // Unsupported wins over everything. After that, enabled takes precedence over stale, and
        // disabled is the remaining case.
        if (!status.IsSupported)
        {
            AutoStartStatusLabel.Text = AppResources.AutoStartUnsupported;
            AutoStartStatusLabel.TextColor = Colors.Gray;
            AutoStartDetailLabel.Text = string.Empty;
            return;
        }

        if (status.IsEnabled)
        {
            AutoStartStatusLabel.Text = AppResources.AutoStartEnabled;
            AutoStartStatusLabel.TextColor = Colors.Green;
        }
        else if (status.IsStale)
        {
            AutoStartStatusLabel.Text = AppResources.AutoStartStale;
            AutoStartStatusLabel.TextColor = Colors.Orange;
        }
        else
        {
            AutoStartStatusLabel.Text = AppResources.AutoStartDisabled;
            AutoStartStatusLabel.TextColor = Colors.Gray;
        }

        // The detail line shows the stored path when the entry is stale and a path is known;
        // otherwise it shows the executable path, or a dash if that is blank.
        AutoStartDetailLabel.Text = status.IsStale && !string.IsNullOrWhiteSpace(status.StoredPath)
            ? string.Format(AppResources.AutoStartStaleDetailFormat, status.StoredPath)
            : string.Format(AppResources.AutoStartExeDetailFormat, string.IsNullOrWhiteSpace(status.ExePath) ? "—" : status.ExePath);
    }

    private async void OnAutoStartToggled(object? sender, ToggledEventArgs e)
    {
        // Ignores toggles made from code and any toggle while the user lacks admin rights or
        // platform support.
        if (_autoStartInitializing || !CanUseAutoStart)
            return;
        var user = await RequireCurrentUserAsync(adminOnly: true);
        if (user is null)
        {
            // Re-reading the status puts the switch back to the real state after a refused toggle;
            // the initializing flag keeps that reset from re-entering this handler.
            RefreshAutoStartStatus();
            return;
        }

        await RunBusyAsync(async () =>
        {
            // e.Value is the switch's new position, so turning it on calls Enable and turning it
            // off calls Disable.
            var result = e.Value ? _autoStartService.Enable() : _autoStartService.Disable();
            // The status is refreshed before the result is checked, so the switch and labels show
            // the actual state even when the call failed.
            RefreshAutoStartStatus();
            if (!result.Ok)
            {
                await DisplayAlertAsync(
                    AppResources.AutoStartErrorTitle,
                    result.Message,
                    AppResources.OkBtn);
                return;
            }

            // Only successful changes are logged, with UTC time and the resulting status paths.
            await _databaseService.LogActionAsync(
                "Settings",
                e.Value ? "AUTO_START_ENABLED" : "AUTO_START_DISABLED",
                "windows_autostart",
                null,
                new
                {
                    enabled = e.Value,
                    exePath = result.Status.ExePath,
                    storedPath = result.Status.StoredPath,
                    stale = result.Status.IsStale,
                    timestamp = DateTime.UtcNow
                },
                user.Id);
        });
    }

    /// <summary>
    /// Toggles are routed here as well. Each edit made by the user after loading marks the section
    /// dirty and re-evaluates the Save button.
    /// </summary>
    private void OnPreferenceChanged(object? sender, EventArgs e)
    {
        if (_initializing)
            return;
        MarkDirty();
        UpdateSaveState();
    }

    private void OnPreferenceToggled(object? sender, ToggledEventArgs e)
        => OnPreferenceChanged(sender, EventArgs.Empty);

    /// <summary>
    /// Save is enabled only when there are unsaved edits and no busy operation is running.
    /// </summary>
    private void UpdateSaveState() => SaveButton.IsEnabled = IsDirty && !IsPageBusy;

    protected override void OnBusyStateChanged()
    {
        // Busy-state changes can arrive when SaveButton is not set, so the refresh is skipped
        // then.
        if (SaveButton is not null)
            UpdateSaveState();
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        if (CurrentUser is null)
            return;

        // An empty picker saves the same defaults that the load uses.
        var language = (LanguagePicker.SelectedItem as PreferenceOption)?.Key ?? "Albanian";
        var theme = (ThemePicker.SelectedItem as PreferenceOption)?.Key ?? "Dark";
        // Computed before the busy block and before _initialLanguage is overwritten, so it
        // reflects whether this save changed the language.
        var languageChanged = !string.Equals(language, _initialLanguage, StringComparison.Ordinal);

        await RunBusyAsync(async () =>
        {
            // Writes run in order; if one throws, the later writes, the log entry and the theme
            // change in this lambda are skipped.
            await _preferencesService.SetAsync("app_theme", theme);
            await _preferencesService.SetAsync("app_language", language);
            await _preferencesService.SetAsync("notifications_enabled", NotificationsSwitch.IsToggled);

            await _databaseService.LogActionAsync(
                "Settings",
                "PREFERENCES_SAVED",
                "application_preferences",
                null,
                new { theme, language, notifications = NotificationsSwitch.IsToggled, timestamp = DateTime.Now },
                CurrentUser.Id);

            // The theme is applied at once, while a language change needs the culture switch and
            // shell rebuild below.
            App.ApplyTheme(theme);
            // Updating the baseline means a second save with the same language does not rebuild
            // the shell again.
            _initialLanguage = language;
            MarkClean();

            SaveStatusLabel.Text = string.Format(AppResources.SavedAtTimeFormat, DateTime.Now);
            SaveStatusLabel.TextColor = Colors.Green;
            UpdateSaveState();

            // Apply language change immediately: update culture and rebuild
            // AppShell so all static x:Static AppResources bindings pick up the
            // new language without needing an app restart.
            if (languageChanged)
            {
                LocalizationService.Apply(language);
                await RebuildShellAsync();
            }
        });
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive. The method returns null when ItemsSource is null or
    /// no key matches.
    /// </summary>
    private static PreferenceOption? FindOption(Picker picker, string key)
        => picker.ItemsSource?.Cast<PreferenceOption>().FirstOrDefault(option => string.Equals(option.Key, key, StringComparison.Ordinal));

    // Rebuild AppShell by creating a fresh instance via the application's service provider
    // so all x:Static AppResources bindings are re-evaluated with the new culture.
    private static Task RebuildShellAsync()
    {
        var sp = Application.Current?.Handler?.MauiContext?.Services;
        var window = Application.Current?.Windows?.FirstOrDefault();
        // Without a service provider or a window the rebuild is skipped, and the culture already
        // applied takes effect only where text is read again.
        if (sp is null || window is null)
            return Task.CompletedTask;

        // ActivatorUtilities fills AppShell's constructor parameters from the application's
        // service provider.
        var shell = ActivatorUtilities.CreateInstance<AppShell>(sp);
        // Replacing the window's page discards the old shell, including the current instance of
        // this section.
        window.Page = shell;

        // Return to the Settings tab.
        shell.Dispatcher.Dispatch(async () =>
        {
            try { await shell.GoToAsync("//Settings"); }
            catch (Exception) { /* tab transition failed; ignore — preferences are saved already */ }
        });

        // Completes immediately; navigation back to Settings is only queued on the dispatcher and
        // is not awaited.
        return Task.CompletedTask;
    }

    private async void OnExportClicked(object? sender, EventArgs e)
    {
        if (CurrentUser is null || IsPageBusy)
            return;
        var password = await PromptForPasswordAsync(
            AppResources.SecurityVerificationTitle,
            AppResources.ExportPasswordPrompt,
            AppResources.ContinueAction);
        // A cancelled or empty prompt ends the export before any busy state begins.
        if (string.IsNullOrEmpty(password))
            return;

        await RunBusyAsync(async () =>
        {
            // The account password is checked again before any data is gathered.
            if (!await _databaseService.ValidatePasswordAsync(CurrentUser.Username, password))
            {
                await DisplayAlertAsync(AppResources.ErrorWord, AppResources.CurrentPasswordIncorrectMsg, AppResources.OkBtn);
                return;
            }

            var confirm = await DisplayAlertAsync(
                AppResources.ExportDataTitle,
                AppResources.ExportDataConfirmMsg,
                AppResources.Export,
                AppResources.Cancel);
            if (!confirm)
                return;

            // Settings whose keys look sensitive are dropped before serialization; the remaining
            // pairs go into a dictionary keyed by setting name.
            var settings = (await _databaseService.GetAllSettingsAsync())
                .Where(pair => !IsSensitiveKey(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value);
            // Only the listed user fields are exported, together with the filtered settings and
            // the local export time.
            var export = new
            {
                user = new
                {
                    CurrentUser.Id,
                    CurrentUser.Username,
                    CurrentUser.FullName,
                    CurrentUser.Role,
                    CurrentUser.CreatedDate,
                    CurrentUser.LastLoginDate,
                    CurrentUser.IsActive
                },
                settings,
                exportedAt = DateTime.Now
            };

            var json = JsonSerializer.Serialize(export, new JsonSerializerOptions { WriteIndented = true });
            // The name embeds the local time as year, month, day, then hour, minute, second, so
            // exports made in different seconds get distinct names.
            var fileName = $"TELRADOR_Export_{DateTime.Now:yyyyMMdd_HHmmss}.json";
            var saved = await ExportShareService.SaveAsync(
                Encoding.UTF8.GetBytes(json),
                fileName,
                ExportCategory.Support,
                AppResources.DataExportShareTitle,
                offerShare: true);
            if (!saved.Saved)
            {
                await DisplayAlertAsync(AppResources.ErrorWord,
                    string.Format(AppResources.ExportSaveFailedFormat, saved.Error ?? string.Empty),
                    AppResources.OkBtn);
                return;
            }
            // Location is read only after Saved is true, the case in which the code expects a
            // path.
            var savedPath = saved.Location!;

            await _databaseService.LogActionAsync(
                "System",
                "DATA_EXPORT",
                fileName,
                null,
                new { fileName, bytes = json.Length, timestamp = DateTime.Now },
                CurrentUser.Id);

            await DisplayAlertAsync(
                AppResources.ExportCompleteTitle,
                string.Format(AppResources.ExportSavedToFormat, savedPath),
                AppResources.OkBtn);
        });
    }

    /// <summary>
    /// Matches lowercase substrings, so it is broad. For example, "KeyboardLayout" becomes
    /// "keyboardlayout", contains "key", and is excluded just like "ApiToken".
    /// </summary>
    private static bool IsSensitiveKey(string key)
    {
        var value = key.ToLowerInvariant();
        return value.Contains("password") || value.Contains("private") || value.Contains("secret") ||
               value.Contains("token") || value.Contains("pem") || value.Contains("key");
    }

    private async void OnBackupExportClicked(object? sender, EventArgs e)
    {
        if (IsPageBusy)
            return;
        // The admin check runs on each click, not only through CanUseBackup.
        var user = await RequireCurrentUserAsync(adminOnly: true);
        if (user is null)
            return;

        var pass = await PromptForPasswordAsync(
            AppResources.BackupPassphraseTitle,
            AppResources.BackupPassphrasePrompt,
            AppResources.OkBtn);
        if (string.IsNullOrEmpty(pass))
            return;
        // Passphrases shorter than eight characters are refused before a confirmation prompt.
        if (pass.Length < 8)
        {
            await DisplayAlertAsync(AppResources.ErrorWord, AppResources.BackupPassphraseTooShort, AppResources.OkBtn);
            return;
        }
        var confirm = await PromptForPasswordAsync(
            AppResources.BackupPassphraseTitle,
            AppResources.BackupPassphraseConfirmPrompt,
            AppResources.OkBtn);
        // The confirmation must match exactly and case-sensitively; a cancelled confirmation
        // returns null and counts as a mismatch.
        if (!string.Equals(confirm, pass, StringComparison.Ordinal))
        {
            await DisplayAlertAsync(AppResources.ErrorWord, AppResources.BackupPassphraseMismatch, AppResources.OkBtn);
            return;
        }

        await RunBusyAsync(async () =>
        {
            // The passphrase and the acting user's id go to the workflow; the outcome and saved
            // location come back in result.
            var result = await _backupWorkflow.RunAsync(pass, user.Id);
            if (!result.Success)
            {
                // Failures reuse the export save-failure text, with an empty string when no error
                // is given.
                await DisplayAlertAsync(AppResources.ErrorWord, string.Format(
                    AppResources.ExportSaveFailedFormat, result.Error ?? string.Empty), AppResources.OkBtn);
                return;
            }

            await DisplayAlertAsync(AppResources.BackupCreatedTitle,
                string.Format(AppResources.BackupCreatedMsgFormat, result.Location), AppResources.OkBtn);
        });
    }

    private async void OnBackupInspectClicked(object? sender, EventArgs e)
    {
        if (IsPageBusy)
            return;
        if (await RequireCurrentUserAsync(adminOnly: true) is null)
            return;

        FileResult? file;
        try
        {
            // PickAsync returns null when the user cancels, which ends the handler below without
            // an alert.
            file = await FilePicker.Default.PickAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(AppResources.ErrorWord, ex.Message, AppResources.OkBtn);
            return;
        }
        if (file is null)
            return;

        byte[] bytes;
        try
        {
            using (var stream = await file.OpenReadAsync())
            {
                // Reading is done outside the busy block, and any read failure is shown with its
                // message.
                bytes = await BackupCryptoEnvelope.ReadBoundedAsync(stream);
            }
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(AppResources.ErrorWord, ex.Message, AppResources.OkBtn);
            return;
        }
        // The format check happens before the passphrase prompt, so non-backup files are rejected
        // without asking for one.
        if (!BackupCryptoEnvelope.LooksLikeBackup(bytes))
        {
            await DisplayAlertAsync(AppResources.ErrorWord, AppResources.BackupNotAFile, AppResources.OkBtn);
            return;
        }

        var pass = await PromptForPasswordAsync(
            AppResources.BackupPassphraseTitle,
            AppResources.BackupInspectPassphrasePrompt,
            AppResources.OkBtn);
        if (string.IsNullOrEmpty(pass))
            return;

        await RunBusyAsync(async () =>
        {
            var pre = await _backupService.PreflightRestoreAsync(bytes, pass);
            // Only this outcome stops with the wrong-passphrase message; every other outcome is
            // reported in full.
            if (pre.Outcome == RestoreOutcome.IncompatibleTamperedOrCorrupt)
            {
                await DisplayAlertAsync(AppResources.BackupInspectTitle, AppResources.BackupInspectWrongPass,
                    AppResources.OkBtn);
                return;
            }

            var msg = BuildInspectReport(pre);
            await DisplayAlertAsync(AppResources.BackupInspectTitle, msg, AppResources.OkBtn);
        });
    }

    /// <summary>
    /// Relies on Inspection being set for any outcome other than the one filtered out before the
    /// call.
    /// </summary>
    private static string BuildInspectReport(BackupRestorePreflight pre)
    {
        var b = new StringBuilder();
        var insp = pre.Inspection!;
        b.AppendLine($"{AppResources.BackupInspectBusiness}: {Nz(insp.BusinessName)} · NUI {Nz(insp.BusinessNui)} · POS {Nz(insp.PosId)} · {Nz(insp.Environment)}");
        b.AppendLine($"{AppResources.BackupInspectCreated}: {Nz(insp.CreatedAtUtc)}  ·  v{Nz(insp.AppVersion)}");
        b.AppendLine($"{AppResources.BackupInspectDevice}: {ShortHash(insp.SourceDeviceFingerprintHash)}");
        b.AppendLine();
        // Any outcome other than the two named cases is described as incompatible.
        b.AppendLine(pre.Outcome switch
        {
            RestoreOutcome.SameDeviceDataRecovery => AppResources.BackupOutcomeSameDevice,
            RestoreOutcome.NewDeviceDataMigration => AppResources.BackupOutcomeNewDevice,
            _ => AppResources.BackupOutcomeIncompatible
        });
        b.AppendLine(insp.FiscalPrivateKeyAbsent ? AppResources.BackupInspectPrivateKeyAbsent : AppResources.BackupInspectPrivateKeyPresent);
        b.AppendLine(insp.DeviceBindingTokenAbsent ? AppResources.BackupInspectBindingAbsent : AppResources.BackupInspectBindingPresent);
        b.AppendLine(pre.IntegrityOk ? AppResources.BackupInspectIntegrityOk : AppResources.BackupInspectIntegrityBad);
        b.AppendLine();
        b.Append(AppResources.BackupNoteReactivation);
        return b.ToString();
    }

    /// <summary>
    /// Blank or null values show as a dash, and other values are trimmed.
    /// </summary>
    private static string Nz(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s.Trim();

    /// <summary>
    /// A hash longer than 16 characters is cut to its first 16 plus an ellipsis; a 16-character
    /// value is shown whole.
    /// </summary>
    private static string ShortHash(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "—";
        return s.Length <= 16 ? s : s[..16] + "…";
    }
}
