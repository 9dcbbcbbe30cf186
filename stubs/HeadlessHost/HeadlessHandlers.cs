// Stand-in for MAUI's platform application, application handler, window handler and Shell handler on a
// machine with no screen: the "platform elements" are plain objects, so MAUI's cross-platform part
// (Application, Window, Shell, navigation, Handler.MauiContext.Services) runs with nothing drawn.
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;

namespace CalneRel.HeadlessHost;

/// <summary>ApplicationHandler whose platform element is a plain object (the net10.0 one throws).</summary>
public sealed class HeadlessApplicationHandler : ApplicationHandler
{
    // Application.Quit sends "Terminate"; the platform ends the app there, this host tells its head.
    private static readonly CommandMapper<IApplication, ApplicationHandler> Commands = new(CommandMapper)
    {
        ["Terminate"] = (_, _, _) => HeadlessPlatform.OnQuit(),
    };

    public HeadlessApplicationHandler() : base(Mapper, Commands) { }

    protected override object CreatePlatformElement() => new object();
}

/// <summary>WindowHandler whose platform element is a plain object (the net10.0 one throws).</summary>
public sealed class HeadlessWindowHandler : WindowHandler
{
    protected override object CreatePlatformElement() => new object();
}

/// <summary>
/// A Shell's handler with a plain platform view and no mappings: it carries the window's MauiContext,
/// as a platform's Shell handler does, so Shell.Handler.MauiContext.Services reaches the app's services.
/// </summary>
public sealed class HeadlessShellHandler : ViewHandler<Shell, object>
{
    public HeadlessShellHandler() : base(new PropertyMapper<Shell, HeadlessShellHandler>()) { }

    protected override object CreatePlatformView() => new object();
}

/// <summary>The platform application MAUI code reaches through IPlatformApplication.Current.</summary>
internal sealed class HeadlessPlatformApplication : IPlatformApplication
{
    public HeadlessPlatformApplication(IServiceProvider services) => Services = services;

    public IServiceProvider Services { get; }

    public IApplication Application { get; set; } = null!;
}
