using CommunityToolkit.Maui.Storage;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

/// <summary>
/// The watched-folder picker over the toolkit's native folder dialog.
/// </summary>
public sealed class FolderPickerService : IFolderPickerService
{
    public bool IsSupported => true;

    public async Task<string?> PickFolderAsync()
    {
        var result = await FolderPicker.Default.PickAsync(CancellationToken.None);
        return result.IsSuccessful ? result.Folder?.Path : null;
    }
}
