/*
 * Modal page that shows a sample sale JSON and a producer example built from the connector folder,
 * and lets the user copy either, save the sample to disk, or close. Copies end with a toast when
 * an alert service can be resolved; saving reports the written path or a failure in a dialog.
 */
using CalneRel.Resources.Strings;
using CalneRel.Services.Connector;
using CalneRel.Services.Interfaces;

namespace CalneRel.Views;

public partial class ConnectorDocsPage : ContentPage
{
    private readonly string _connectorRoot;

    public ConnectorDocsPage(string connectorRoot, string intakeUrl)
    {
        InitializeComponent();
        // Null becomes empty so the save handler falls back to the cache directory.
        _connectorRoot = connectorRoot ?? "";
        SampleJsonLabel.Text = ConnectorSampleJson.SampleText();
        ProducerLabel.Text   = ConnectorSampleJson.ProducerExample(_connectorRoot);
    }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        // Failures while closing are swallowed so they cannot escape this async void handler.
        try { await Navigation.PopModalAsync(); } catch { }
    }

    private async void OnCopySampleClicked(object? sender, EventArgs e)
    {
        await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(SampleJsonLabel.Text ?? "");
        await ShowToastAsync(AppResources.Copied);
    }

    private async void OnCopyProducerClicked(object? sender, EventArgs e)
    {
        await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(ProducerLabel.Text ?? "");
        await ShowToastAsync(AppResources.Copied);
    }

    private async void OnSaveSampleClicked(object? sender, EventArgs e)
    {
        try
        {
            var dir = string.IsNullOrWhiteSpace(_connectorRoot)
                ? Microsoft.Maui.Storage.FileSystem.CacheDirectory
                : _connectorRoot;
            // Creates the folder if missing and does nothing if it already exists.
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "sample-sale-v1.json");
            // Overwrites any earlier sample file at this path.
            await File.WriteAllTextAsync(path, SampleJsonLabel.Text ?? "");
            await this.NotifyAsync(AppResources.ConnectorSampleTitle, path, AppResources.OkBtn);
        }
        catch (Exception ex)
        {
            _ = ex;
            await this.NotifyAsync(AppResources.ErrorWord, AppResources.ConnectorFolderOpenFailed, AppResources.OkBtn);
        }
    }

    private Task ShowToastAsync(string message)
    {
        // If the handler, context or service is unavailable, this returns a completed task, so
        // copying still succeeds without a toast.
        return Handler?.MauiContext?.Services?.GetService<IAlertService>()?.ShowToastAsync(message) ?? Task.CompletedTask;
    }
}
