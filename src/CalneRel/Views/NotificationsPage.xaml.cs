using CalneRel.ViewModels;

namespace CalneRel.Views;

/// <summary>
/// The full notification list, pushed over the current page (dropdown "View all"); a row with a
/// destination dismisses it and navigates there.
/// </summary>
public partial class NotificationsPage : ContentPage
{
    private readonly NotificationsViewModel _viewModel;

    public NotificationsPage(NotificationsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            await _viewModel.LoadAsync();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[NotificationsPage] Load failed: {ex}");
        }
    }

    private async void OnRowSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not NotificationRowVm row) return;
        // Clearing the selection lets the same row be tapped again; the empty selection this
        // raises is ignored above.
        if (sender is CollectionView cv) cv.SelectedItem = null;
        try
        {
            await _viewModel.OnRowSelectedAsync(row);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[NotificationsPage] Row action failed: {ex}");
        }
    }
}
