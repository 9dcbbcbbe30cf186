/*
 * Handles shell navigation and flyout menu actions for AppShell. After a navigation it pops pushed
 * pages when the user switched tab, section or content, and otherwise pins the page, closes the
 * notification dropdown, reattaches the toast host and refreshes auditor access and the user
 * summary. The optional steps each sit in their own try, so one failure doesn't skip the later
 * ones. Other handlers end a timed-out inspector session, or send the user to Settings or the
 * dashboard.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Notifications;
using CalneRel.ViewModels;

namespace CalneRel;

public partial class AppShell : Shell
{
    protected override async void OnNavigated(ShellNavigatedEventArgs args)
    {
        base.OnNavigated(args);

        // Only a tab, section or content switch with at least one page pushed above the root
        // triggers the pop.
        if ((args.Source is ShellNavigationSource.ShellItemChanged
                or ShellNavigationSource.ShellSectionChanged
                or ShellNavigationSource.ShellContentChanged)
            && Navigation.NavigationStack.Count > 1)
        {
            try
            {
                // A successful pop returns before the steps below; if it throws, they still run.
                await Navigation.PopToRootAsync(false);
                return;
            }
            catch { }
        }

        PinHeavyPage(args.Current?.Location?.OriginalString);

        try
        {
            Microsoft.Maui.Controls.Application.Current?.Handler?.MauiContext?.Services
                .GetService<NotificationDropdownController>()?.Close();
        }
        catch { }

        try { AttachToastHost(); } catch { }

        try
        {
            // With no auth service the user is null, and RolePolicy decides access from that null.
            var user = _authService is null ? null : await _authService.GetCurrentUserAsync();
            CanAccessAuditorDashboard = RolePolicy.CanAccessAuditorDashboard(user);
            UpdateCurrentUserSummary(user);
        }
        catch
        {
            // A failed lookup denies auditor access instead of keeping the previous value.
            CanAccessAuditorDashboard = false;
        }
    }

    private async void OnLeaveOfficialAuditRootRequested()
    {
        await LeaveOfficialAuditRootAsync();
    }

    private async void EndTimedOutInspectorSession(IAtkInspectorGate inspector)
    {
        try
        {
            try
            {
                await inspector.EndAsync("TimedOut");
            }
            catch { }
        }
        finally
        {
            // Leaves the audit root whether or not ending the session succeeded.
            await LeaveOfficialAuditRootAsync();
        }
    }

    private async void OnChangePasswordRequiredTapped()
    {
        try
        {
            // A locked flyout stays shown; only a closable one is dismissed.
            if (FlyoutBehavior != FlyoutBehavior.Locked)
                FlyoutIsPresented = false;
            await _alertService.ShowAlertAsync(
                AppResources.ChangePasswordRequiredTitle,
                AppResources.DefaultPasswordMsg,
                AppResources.OkBtn);
            await GoToAsync("//Settings");
        }
        catch (Exception)
        {
        }
    }

    private void FocusAccountSecurityMenu() => AccountSecurityMenuButton?.Focus();

    private async void OnSetupNotStartedTapped()
    {
        try
        {
            if (FlyoutBehavior != FlyoutBehavior.Locked)
                FlyoutIsPresented = false;
            await GoToAsync("//DashboardPage");
            await _services.GetRequiredService<SetupReadinessViewModel>().OnPanelOpenedAsync();
        }
        catch (Exception)
        {
        }
    }
}
