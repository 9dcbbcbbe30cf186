using System;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.ViewModels;

namespace CalneRel.Views;

public partial class AuditorDashboard : ContentPage
{
    private readonly IAuthenticationService _authService;
    private readonly IAlertService _alertService;
    /// <summary>
    /// Optional gate; when it is null, the role check below always runs.
    /// </summary>
    private readonly IAtkInspectorGate? _inspectorGate;

    public AuditorDashboard(
        AuditorDashboardViewModel viewModel,
        IAuthenticationService authService,
        IAlertService alertService,
        IAtkInspectorGate? inspectorGate = null)
    {
        InitializeComponent();
        BindingContext = viewModel;
        _authService = authService;
        _alertService = alertService;
        _inspectorGate = inspectorGate;
    }

    /// <summary>
    /// Checks access each time the page appears; as an async void override, anything thrown here
    /// reaches no caller, so the body catches everything itself.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            // An active inspector session skips the role check and leaves the page open.
            if (_inspectorGate?.Session != null)
                return;

            var user = await _authService.GetCurrentUserAsync();
            // A user the policy rejects sees an error, then is sent to the dashboard route.
            if (!RolePolicy.CanAccessAuditorDashboard(user))
            {
                await _alertService.ShowErrorAsync(
                    AppResources.AuditorAccessDeniedPageMsg,
                    AppResources.AccessDeniedTitle);
                await Shell.Current.GoToAsync("//DashboardPage");
            }
        }
        catch (Exception)
        {
            // Any exception during the check also redirects; an error from that navigation is
            // dropped.
            try { await Shell.Current.GoToAsync("//DashboardPage"); } catch { /* ignore */ }
        }
    }
}
