using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using CalneRel.CalneRel_XamlTypeInfo;
using CalneRel.Services;
using CalneRel.Services.Updates;
using CalneRel.Services.Support;

namespace CalneRel.WinUI
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : MauiWinUIApplication, IXamlMetadataProvider
    {
        // Append-only crash log for the staff client, written under %LOCALAPPDATA%
        // so it survives app restarts.
        internal static readonly string CrashLogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalneRel_crash.log");

        public App()
        {
            // Staff is single-instance: a second launch brings the running window
            // to the front and exits.
            if (!SingleInstanceGuard.TryAcquire())
            {
                // Exits before InitializeComponent, so the duplicate never builds UI or touches
                // the shared database.
                SingleInstanceGuard.FocusExistingWindow();
                Environment.Exit(0);
            }

            this.InitializeComponent();

            // Route UI-thread exceptions.
            this.UnhandledException += (s, e) =>
            {
                LogCrash("WinUI.UnhandledException", e.Exception);
                // Marking it handled keeps the app running after a UI-thread exception.
                e.Handled = true;
            };

            // Route .NET exceptions on any thread.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                LogCrash("AppDomain.UnhandledException", e.ExceptionObject as Exception);

            // Route stray task exceptions.
            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                LogCrash("UnobservedTaskException", e.Exception);
                // Marking it observed stops the runtime from escalating the task exception.
                e.SetObserved();
            };
        }

        internal static void LogCrash(string source, Exception? ex)
        {
            // Record into the local incident store first.
            try { CrashIncidentStore.Record(source, ex, AppVersionDisplay.Current(), InstalledBuildNumber()); } catch { }

            try
            {
                var line = $"==== {DateTime.Now:yyyy-MM-dd HH:mm:ss} [{source}] ====\n{ex}\n\n";
                File.AppendAllText(CrashLogPath, line);
            }
            catch { /* Nothing we can do. */ }
        }

        // Installed build number; null when it cannot be read.
        private static string? InstalledBuildNumber()
        {
            // Any read failure yields null, so crash logging never depends on build info.
            try { return InstalledBuildReader.Current().BuildNumber?.ToString(); }
            catch { return null; }
        }

        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
