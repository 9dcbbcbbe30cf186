// Stand-in for the CommunityToolkit.Maui package (not served by any registry here).
// Holds only what CalneRel calls: UseMauiCommunityToolkitCore() and FolderPicker.
// The folder picker is a host dialog: with no screen it has no folder to offer and says so.
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkitCore(this MauiAppBuilder builder) => builder;
    }
}

// A namespace with no type is not emitted, so a `using` of it fails: a marker type keeps it.
namespace CommunityToolkit.Maui.Core.Extensions { internal static class NamespaceMarker { } }
namespace CommunityToolkit.Maui.Extensions { internal static class NamespaceMarker { } }
namespace CommunityToolkit.Maui.Views { internal static class NamespaceMarker { } }

namespace CommunityToolkit.Maui.Storage
{
    public sealed record Folder(string Path, string Name);

    public sealed record FolderPickerResult(Folder? Folder, Exception? Exception)
    {
        public bool IsSuccessful => Exception is null && Folder is not null;
    }

    public interface IFolderPicker
    {
        Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken);
    }

    public static class FolderPicker
    {
        public static IFolderPicker Default { get; set; } = new NoScreenFolderPicker();

        private sealed class NoScreenFolderPicker : IFolderPicker
        {
            public Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken) =>
                Task.FromResult(new FolderPickerResult(null, new InvalidOperationException("No folder picker is available on this host.")));
        }
    }
}
