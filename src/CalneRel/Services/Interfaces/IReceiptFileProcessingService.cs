using CalneRel.Models.Database;

namespace CalneRel.Services.Interfaces;

/// <summary>
/// Interface for receipt file processing service
/// </summary>
public interface IReceiptFileProcessingService
{
    /// <summary>
    /// Process a JSON file and create transaction
    /// </summary>
    /// <param name="filePath">Path to the JSON file</param>
    /// <returns>Task</returns>
    Task ProcessJsonFileAsync(string filePath);

    /// <summary>
    /// Validate JSON file without processing
    /// </summary>
    /// <param name="filePath">Path to the JSON file</param>
    /// <returns>True if file is valid, false otherwise</returns>
    Task<bool> ValidateJsonFileAsync(string filePath);

    /// <summary>
    /// Start monitoring a folder for JSON receipt files
    /// </summary>
    /// <returns>Task</returns>
    Task StartMonitoringAsync();

    /// <summary>
    /// Stop monitoring folder
    /// </summary>
    /// <returns>Task</returns>
    Task StopMonitoringAsync();

    /// <summary>
    /// Event raised when a file has been processed (success or failure)
    /// </summary>
    event EventHandler<FileProcessedEventArgs>? FileProcessed;
}
