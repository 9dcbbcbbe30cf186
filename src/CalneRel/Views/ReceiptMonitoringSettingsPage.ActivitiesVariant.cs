/*
 * Exposes a bindable collection of file-processing activities on the settings page, so XAML
 * bindings can read the list and are notified when the whole collection is replaced.
 */
using Microsoft.Maui.Controls;
using CalneRel.Services.Interfaces;
using System.Collections.ObjectModel;

namespace CalneRel.Views;

public partial class ReceiptMonitoringSettingsPage : SettingsSection
{
    #region Static Fields
    /// <summary>
    /// It is registered with no default value or change callback, so Activities stays null until
    /// something assigns it.
    /// </summary>
    public static readonly BindableProperty ActivitiesProperty =
        BindableProperty.Create(nameof(Activities), typeof(ObservableCollection<FileProcessingActivity>), typeof(ReceiptMonitoringSettingsPage));
    #endregion

    #region Public Properties
    public ObservableCollection<FileProcessingActivity> Activities
    {
        get => (ObservableCollection<FileProcessingActivity>)GetValue(ActivitiesProperty);
        set => SetValue(ActivitiesProperty, value);
    }

    public ReceiptMonitoringSettingsPage()
    {
        InitializeComponent();
    }
    #endregion
}
