/*
 * Shows the signed-in user's name, initial, McNo and join date as bindable properties, with
 * fallback text when no user is set. Each time the page appears it syncs off the UI thread, then
 * raises change notifications so the bindings read the values again.
 */
using CalneRel.Models;
using CalneRel.Services;

namespace CalneRel.Views;

public partial class DashboardPage : ContentPage
{
    public string UserName => AuthService.CurrentUser?.Name ?? "Member";
    /// <summary>
    /// An empty Name gives an initial of "?".
    /// </summary>
    public string UserInitial => !string.IsNullOrEmpty(UserName) ? UserName[0].ToString().ToUpper() : "?";
    public string UserMcNo => "McNo: " + (AuthService.CurrentUser?.McNo ?? "Unknown");
    public string UserJoinDate
    {
        get
        {
            var date = AuthService.CurrentUser?.JoinDate;
            return date.HasValue ? $"Date of join: {date.Value:d-MMM-yyyy}" : "Date of join: N/A";
        }
    }

    public DashboardPage()
    {
        InitializeComponent();
        // The page is its own binding source, so the XAML reads these properties.
        BindingContext = this;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        
        // Force sync up PENDING local changes and down new Cloud data
        // so the profile block always reflects the fastest state (Offline-First)
        await Task.Run(() => SyncService.SyncAll());

        // The properties are computed on every read and raise nothing themselves, so the bindings
        // refresh only when notified here.
        OnPropertyChanged(nameof(UserName));
        OnPropertyChanged(nameof(UserInitial));
        OnPropertyChanged(nameof(UserMcNo));
        OnPropertyChanged(nameof(UserJoinDate));
    }

    private async void OnGenerateQrTapped(object? sender, TappedEventArgs e)
    {
        await Shell.Current.GoToAsync(nameof(QrCodePage));
    }
}
