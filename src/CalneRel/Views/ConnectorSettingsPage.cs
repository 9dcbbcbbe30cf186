/*
 * Builds part of a settings page for a connector: two accessors that resolve the page's view model
 * and localization service, and a factory for the template that renders one inbox health row. The
 * template binds each row's labels to fields of an InboxHealthRow, shows or hides some of them by
 * that row's flags, and wires three buttons to commands the caller supplies, passing the row
 * itself as each command's parameter.
 */
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Win32;
using CalneRel.Configuration;
using CalneRel.Database;
using CalneRel.Services;
using CalneRel.Services.Connector;

namespace CalneRel.Views;

public partial class ConnectorSettingsPage : SettingsSection
{
    #region ViewModel
    /// <summary>
    /// The as cast yields null when the binding context is unset or holds another type, so callers
    /// must check for null.
    /// </summary>
    private ConnectorPageViewModel ViewModel => BindingContext as ConnectorPageViewModel;

    /// <summary>
    /// Resolves the service on every access, and yields null when MauiProgram.Services is null or
    /// the service is not registered.
    /// </summary>
    private static LocalizationService Localization =>
        MauiProgram.Services?.GetService<LocalizationService>();
    #endregion

    #region Inbox health rows
    private static DataTemplate CreateInboxHealthRowTemplate(ICommand retryCommand, ICommand detailsCommand, ICommand copyErrorCommand)
    {
        // The lambda runs once per realized row, so each row gets fresh controls while all rows
        // share the same three command instances.
        return new DataTemplate(() =>
        {
            var stateLabel = new Label();
            stateLabel.SetBinding(Label.TextProperty, new Binding(nameof(InboxHealthRow.State)));

            var operationLabel = new Label();
            operationLabel.SetBinding(Label.TextProperty, new Binding(nameof(InboxHealthRow.Operation)));

            var sourceRefLabel = new Label();
            sourceRefLabel.SetBinding(Label.TextProperty, new Binding(nameof(InboxHealthRow.SourceRef)));

            var transactionLabel = new Label();
            transactionLabel.SetBinding(Label.TextProperty, new Binding(nameof(InboxHealthRow.TransactionNumber)));
            // The transaction number is hidden for rows whose HasTransaction is false.
            transactionLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(InboxHealthRow.HasTransaction)));

            var receivedLabel = new Label();
            receivedLabel.SetBinding(Label.TextProperty, new Binding(nameof(InboxHealthRow.ReceivedAtUtc)));

            var errorLabel = new Label();
            errorLabel.SetBinding(Label.TextProperty, new Binding(nameof(InboxHealthRow.ErrorText)));
            errorLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(InboxHealthRow.HasError)));

            var retryButton = new Button { Text = "Retry", Command = retryCommand };
            // The "." path binds to the row's own binding context, so the retry command receives
            // the InboxHealthRow object.
            retryButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            // Retry appears only for rows that report CanSafeRetry.
            retryButton.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(InboxHealthRow.CanSafeRetry)));

            var detailsButton = new Button { Text = "Details", Command = detailsCommand };
            detailsButton.SetBinding(Button.CommandParameterProperty, new Binding("."));

            var copyErrorButton = new Button { Text = "Copy error", Command = copyErrorCommand };
            copyErrorButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            // Shares the HasError flag with the error label, so the copy button shows exactly when
            // there is error text.
            copyErrorButton.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(InboxHealthRow.HasError)));

            // Stacks the labels vertically and places the three buttons side by side beneath them.
            return new VerticalStackLayout
            {
                Children =
                {
                    stateLabel,
                    operationLabel,
                    sourceRefLabel,
                    transactionLabel,
                    receivedLabel,
                    errorLabel,
                    new HorizontalStackLayout
                    {
                        Children = { retryButton, detailsButton, copyErrorButton }
                    }
                }
            };
        });
    }
    #endregion
}
