using CalneRel.HeadlessHost;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace CalneRel.Tests.Ui;

/// <summary>
/// One headless MAUI application for the UI tests of this process: the host's platform part is
/// installed once (Essentials kept under a temporary data folder) and a window with an empty page
/// is opened, so pages, dialogs and view models run as they do in the program.
/// </summary>
public sealed class HeadlessAppFixture
{
    public HeadlessAppFixture()
    {
        Root = Path.Combine(Path.GetTempPath(), "calnerel-ui-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        HeadlessPlatform.Install(typeof(CalneRel.Services.ToastService).Assembly);
        Window = HeadlessPlatform.Start(() =>
        {
            var builder = MauiApp.CreateBuilder();
            builder.UseMauiApp<TestApplication>();
            // The app's dialogs, as MauiProgram registers them, for pages that ask through them.
            builder.Services.AddSingleton<CalneRel.Services.Interfaces.IToastService, CalneRel.Services.ToastService>();
            builder.Services.AddSingleton<CalneRel.Services.Interfaces.IAlertService, CalneRel.Services.AlertService>();
            return builder.Build();
        });
    }

    public string Root { get; }

    public Window Window { get; }

    /// <summary>Runs work on the host's main thread, as the app's UI code runs.</summary>
    public Task<T> OnMainThread<T>(Func<Task<T>> work) => MainThread.InvokeOnMainThreadAsync(work);

    private sealed class TestApplication : Application
    {
        protected override Window CreateWindow(IActivationState? activationState) => new(new ContentPage());
    }
}

[CollectionDefinition("Headless")]
public sealed class HeadlessCollection : ICollectionFixture<HeadlessAppFixture>
{
}
