namespace CalneRel.Services.Interfaces;

/// <summary>
/// Provides a native folder-picker dialog for selecting the folder to watch.
/// </summary>
public interface IFolderPickerService
{
    /// <summary>
    /// Opens a native folder-picker dialog and returns the selected path,
    /// or <c>null</c> if the user cancelled.
    /// </summary>
    Task<string?> PickFolderAsync();

    /// <summary>
    /// Returns <c>true</c> on platforms where native folder picking is supported.
    /// </summary>
    bool IsSupported { get; }
}
