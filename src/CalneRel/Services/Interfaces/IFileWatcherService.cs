using CalneRel.Services;

namespace CalneRel.Services.Interfaces;

/// <summary>
/// Interface for file watching service to monitor folders for receipt files
/// </summary>
public interface IFileWatcherService
{
    /// <summary>
    /// Start watching a folder for JSON receipt files
    /// </summary>
    /// <param name="folderPath">Path to the folder to watch</param>
    /// <returns>True if started successfully, false otherwise</returns>
    Task<bool> StartWatchingAsync(string folderPath);

    /// <summary>
    /// Stop watching the folder
    /// </summary>
    Task StopWatchingAsync();

    /// <summary>
    /// Check if currently watching
    /// </summary>
    bool IsWatching { get; }

    /// <summary>
    /// Get the currently watched folder path
    /// </summary>
    string? WatchedFolderPath { get; }

    /// <summary>
    /// Event raised when a JSON file is detected
    /// </summary>
    event EventHandler<FileDetectedEventArgs> FileDetected;

    /// <summary>
    /// Event raised when file processing status changes
    /// </summary>
    event EventHandler<FileProcessingStatusEventArgs> ProcessingStatusChanged;

    /// <summary>
    /// Process a specific JSON file
    /// </summary>
    /// <param name="filePath">Path to the JSON file</param>
    /// <returns>Task</returns>
    Task ProcessFileAsync(string filePath);

    /// <summary>
    /// Get file processing statistics
    /// </summary>
    /// <returns>Processing statistics</returns>
    Task<FileProcessingStats> GetProcessingStatsAsync();

    /// <summary>
    /// Ensure required subfolders exist
    /// </summary>
    /// <param name="basePath">Base folder path</param>
    /// <returns>Task</returns>
    Task EnsureSubfoldersExistAsync(string basePath);
}
