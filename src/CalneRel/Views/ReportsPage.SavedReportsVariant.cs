/*
 * Builds the reports page's controls, initializes user roles, starts an empty report list and
 * binds the page to itself.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CalneRel.Models;

namespace CalneRel.Views;

public partial class ReportsPage : ContentPage
{
    public ReportsPage()
    {
        InitializeComponent();
        UserRoleService.Initialize();
        Reports = new ObservableCollection<SavedReportItem>();
        // Assigned last so bindings resolve against the already-created Reports collection.
        BindingContext = this;
    }

    private sealed class ui
    {
    }
}
