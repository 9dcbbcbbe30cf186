// Stand-in for MAUI's platform part (the Windows head: MauiWinUIApplication and its Essentials) on a machine
// with no screen and no MAUI workload. Install() puts a main-thread dispatcher and plain Essentials where
// MAUI's platforms put theirs; Start() does what the platform head does at launch: the application handler,
// the first window from IApplication.CreateWindow, then the window's Created/Activated (OnStart runs).
// It holds none of the app's own logic and knows nothing of the app.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace CalneRel.HeadlessHost;

public static class HeadlessPlatform
{
    /// <summary>The host's folder under the user's app-data folder.</summary>
    public const string DataFolderName = "CalneRel.HeadlessHost";

    private static readonly object Gate = new();
    private static HeadlessDispatcher? _dispatcher;

    /// <summary>True once <see cref="Install(string, Version)"/> has run.</summary>
    public static bool IsInstalled => _dispatcher is not null;

    /// <summary>The main-thread dispatcher (the one UI thread of this host).</summary>
    public static HeadlessDispatcher Dispatcher => _dispatcher ?? throw NotInstalled();

    /// <summary>LocalApplicationData/CalneRel.HeadlessHost: preferences.json, secure-storage.json, AppData/, Cache/.</summary>
    public static string DataDirectory { get; private set; } = "";

    public static HeadlessClipboard Clipboard { get; } = new();

    public static HeadlessShare Share { get; } = new();

    public static HeadlessLauncher Launcher { get; } = new();

    public static HeadlessFilePicker FilePicker { get; } = new();

    public static HeadlessEmail Email { get; } = new();

    /// <summary>Raised when work run on the main thread throws (it is also written to stderr).</summary>
    public static event Action<Exception>? UnhandledException;

    /// <summary>Raised when the app calls Application.Quit, where a platform ends the app: its head ends here.</summary>
    public static event Action? QuitRequested;

    internal static void OnQuit() => QuitRequested?.Invoke();

    /// <summary>Install with the name (title, else assembly name) and version of the app's assembly.</summary>
    public static void Install(Assembly appAssembly)
    {
        ArgumentNullException.ThrowIfNull(appAssembly);
        var name = appAssembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
        if (string.IsNullOrWhiteSpace(name))
            name = appAssembly.GetName().Name ?? "App";
        Install(name, appAssembly.GetName().Version ?? new Version(1, 0, 0, 0));
    }

    /// <summary>
    /// Installs the dispatcher (DispatcherProvider, MainThread) and the Essentials (Preferences, SecureStorage,
    /// FileSystem, Connectivity, AppInfo, Clipboard, Share, Launcher, FilePicker and its file types, Email).
    /// Call it before the MauiApp is built. Only the first call acts; later calls return at once.
    /// </summary>
    public static void Install(string appName, Version version)
    {
        ArgumentNullException.ThrowIfNull(appName);
        ArgumentNullException.ThrowIfNull(version);
        lock (Gate)
        {
            if (_dispatcher is not null)
                return;

            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                DataFolderName);
            Directory.CreateDirectory(root);

            var dispatcher = new HeadlessDispatcher();
            dispatcher.UnhandledException += ex => UnhandledException?.Invoke(ex);
            DispatcherProvider.SetCurrent(new HeadlessDispatcherProvider(dispatcher));
            // MAUI bridges MainThread to the application's dispatcher when a MauiApp is built; setting it here
            // too lets MainThread work for code that runs without a built app.
            CallInternal(typeof(MainThread), "SetCustomImplementation",
                (Func<bool>)(() => dispatcher.IsMainThread),
                (Action<Action>)(action => dispatcher.Dispatch(action)));

            CallInternal(typeof(Preferences), "SetDefault", new HeadlessPreferences(Path.Combine(root, "preferences.json")));
            CallInternal(typeof(SecureStorage), "SetDefault", new HeadlessSecureStorage(Path.Combine(root, "secure-storage.json")));
            CallInternal(typeof(FileSystem), "SetCurrent", new HeadlessFileSystem(Path.Combine(root, "AppData"), Path.Combine(root, "Cache")));
            CallInternal(typeof(Connectivity), "SetCurrent", new HeadlessConnectivity());
            CallInternal(typeof(AppInfo), "SetCurrent", new HeadlessAppInfo(appName, version));
            CallInternal(typeof(Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard), "SetDefault", Clipboard);
            CallInternal(typeof(Microsoft.Maui.ApplicationModel.DataTransfer.Share), "SetDefault", Share);
            CallInternal(typeof(Microsoft.Maui.ApplicationModel.Launcher), "SetDefault", Launcher);
            CallInternal(typeof(Microsoft.Maui.Storage.FilePicker), "SetDefault", FilePicker);
            CallInternal(typeof(Microsoft.Maui.ApplicationModel.Communication.Email), "SetDefault", Email);
            HeadlessFileTypes.Install();

            DataDirectory = root;
            _dispatcher = dispatcher;
        }
    }

    /// <summary>Starts a built app on the main thread; returns its first window (window.Page is the root page).</summary>
    public static Window Start(MauiApp app)
    {
        ArgumentNullException.ThrowIfNull(app);
        return Dispatcher.Invoke(() => StartCore(app));
    }

    /// <summary>Builds the app on the main thread with <paramref name="createApp"/>, then starts it.</summary>
    public static Window Start(Func<MauiApp> createApp)
    {
        ArgumentNullException.ThrowIfNull(createApp);
        return Dispatcher.Invoke(() => StartCore(createApp()));
    }

    private static Window StartCore(MauiApp app)
    {
        var platformApplication = new HeadlessPlatformApplication(app.Services);
        IPlatformApplication.Current = platformApplication;

        var applicationContext = new MauiContext(app.Services);
        var application = app.Services.GetRequiredService<IApplication>();
        platformApplication.Application = application;
        var applicationHandler = new HeadlessApplicationHandler();
        applicationHandler.SetMauiContext(applicationContext);
        application.Handler = applicationHandler;

        // One window scope, as the platform makes for each window.
        var windowContext = new MauiContext(app.Services.CreateScope().ServiceProvider);
        foreach (var service in windowContext.Services.GetServices<IMauiInitializeScopedService>())
            service.Initialize(windowContext.Services);

        var window = application.CreateWindow(new ActivationState(windowContext));
        var windowHandler = new HeadlessWindowHandler();
        windowHandler.SetMauiContext(windowContext);
        window.Handler = windowHandler;

        var controlsWindow = (Window)window;
        HeadlessShellPresenter.Attach(controlsWindow);
        window.Created();
        window.Activated();
        return controlsWindow;
    }

    private static void CallInternal(Type type, string method, params object[] args)
    {
        var target = type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            ?? throw new MissingMethodException(type.FullName, method);
        target.Invoke(null, args);
    }

    private static InvalidOperationException NotInstalled() =>
        new("HeadlessPlatform.Install must be called first.");
}
