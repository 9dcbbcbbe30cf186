// Stand-in for MAUI's platform application, application handler and window handler on a machine with
// no screen: the "platform elements" are plain objects, so MAUI's cross-platform part (Application,
// Window, Shell, navigation, Handler.MauiContext.Services) runs with nothing drawn.
using Microsoft.Maui;
using Microsoft.Maui.Handlers;

namespace CalneRel.HeadlessHost;

/// <summary>ApplicationHandler whose platform element is a plain object (the net10.0 one throws).</summary>
public sealed class HeadlessApplicationHandler : ApplicationHandler
{
    protected override object CreatePlatformElement() => new object();
}

/// <summary>WindowHandler whose platform element is a plain object (the net10.0 one throws).</summary>
public sealed class HeadlessWindowHandler : WindowHandler
{
    protected override object CreatePlatformElement() => new object();
}

/// <summary>The platform application MAUI code reaches through IPlatformApplication.Current.</summary>
internal sealed class HeadlessPlatformApplication : IPlatformApplication
{
    public HeadlessPlatformApplication(IServiceProvider services) => Services = services;

    public IServiceProvider Services { get; }

    public IApplication Application { get; set; } = null!;
}
