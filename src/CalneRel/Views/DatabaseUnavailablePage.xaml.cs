/*
 * Shown when the app's database cannot be used at startup. The constructor reads the stored
 * startup incident and switches the texts and buttons to a busy layout for the two busy stages;
 * any other stage or no incident keeps the layout declared in XAML. The buttons open the recovery
 * page, quit, request a restart, or build a diagnostic report, save it and offer it for sharing.
 */
using Microsoft.Maui.Controls;
using CalneRel.Resources.Strings;
using CalneRel.Services;

namespace CalneRel.Views;

public partial class DatabaseUnavailablePage : ContentPage
{
    private readonly IPreDatabaseDiagnosticsService _diagnostics;

    public DatabaseUnavailablePage(IPreDatabaseDiagnosticsService diagnostics)
    {
        _diagnostics = diagnostics;
        InitializeComponent();
        var incident = StartupDatabaseIncidentStore.TryRead();

        // A missing incident makes Stage null, so neither comparison matches and the XAML defaults
        // stay.
        if (string.Equals(incident?.Stage, "database-busy", StringComparison.Ordinal))
        {
            TitleLabel.Text = AppResources.DbBusyTitle;
            MessageLabel.Text = AppResources.DbBusyMsg;
            RestoreButton.IsVisible = false;
            DiagnosticButton.IsVisible = false;
            RetryButton.IsVisible = true;
        }
        else if (string.Equals(incident?.Stage, "database-busy-initialization", StringComparison.Ordinal))
        {
            // Unlike the plain busy case, the diagnostic button keeps its declared visibility
            // here.
            TitleLabel.Text = AppResources.DbBusyTitle;
            MessageLabel.Text = AppResources.DbBusyDuringInitializationMsg;
            RestoreButton.IsVisible = false;
            RetryButton.IsVisible = true;
        }
    }

    private async void OnRestoreClicked(object? sender, EventArgs e)
    {
        try
        {
            // The absolute "//" route replaces the navigation stack; failures are caught so they
            // don't escape this async void handler.
            await Shell.Current.GoToAsync("//StartupRecoveryPage");
        }
        catch (Exception)
        {
        }
    }

    private void OnExitClicked(object? sender, EventArgs e)
    {
        Application.Current?.Quit();
    }

    private async void OnRetryClicked(object? sender, EventArgs e)
    {
        // A successful request ends the handler; only a failed request shows the dialog.
        if (Services.Backup.RestoreRestart.TryRequest())
            return;

        await AppDialogPage.ShowAsync(this, AppResources.DbBusyTitle,
            AppResources.DbBusyRestartFailed,
            AppResources.OkBtn, null, AppDialogTone.Info);
    }

    private async void OnCreateDiagnosticClicked(object? sender, EventArgs e)
    {
        // Disabling the button blocks a second report while one is running, and the finally block
        // re-enables it whatever the outcome.
        if (!DiagnosticButton.IsEnabled)
            return;
        DiagnosticButton.IsEnabled = false;
        DiagnosticButton.Text = AppResources.DbUnavailableDiagnosticWorking;
        try
        {
            var report = await _diagnostics.BuildAsync();
            var result = await ExportShareService.SaveAsync(
                report.Content, report.SuggestedFileName,
                Core.Export.ExportCategory.Support, AppResources.DbUnavailableDiagnostic,
                offerShare: true);
            // When saving fails without an error text, a generic unknown-error message fills the
            // format.
            var message = result.Saved
                ? string.Format(AppResources.DbUnavailableDiagnosticSavedFormat, result.Location)
                : string.Format(AppResources.DbUnavailableDiagnosticFailedFormat, result.Error ?? AppResources.UnknownErrorOccurred);
            await AppDialogPage.ShowAsync(this,
                result.Saved ? AppResources.DbUnavailableDiagnosticReady : AppResources.DbUnavailableDiagnostic,
                message, AppResources.OkBtn, null, result.Saved ? AppDialogTone.Info : AppDialogTone.Error);
        }
        catch (Exception ex)
        {
            await AppDialogPage.ShowAsync(this, AppResources.DbUnavailableDiagnostic,
                string.Format(AppResources.DbUnavailableDiagnosticFailedFormat, ex.GetType().Name),
                AppResources.OkBtn, null, AppDialogTone.Error);
        }
        finally
        {
            DiagnosticButton.Text = AppResources.DbUnavailableDiagnostic;
            DiagnosticButton.IsEnabled = true;
        }
    }
}
