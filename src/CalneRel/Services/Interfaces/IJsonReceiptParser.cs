using CalneRel.Models.JsonReceipt;

namespace CalneRel.Services.Interfaces;

/// <summary>
/// Parses JSON receipt files into typed models and validates them
/// </summary>
public interface IJsonReceiptParser
{
    /// <summary>
    /// Parse a JSON receipt file from disk
    /// </summary>
    /// <param name="filePath">Path to the JSON file</param>
    /// <returns>Parsed receipt result</returns>
    Task<CalneRel.Models.JsonReceipt.JsonReceiptParseResult> ParseReceiptFileAsync(string filePath);

    /// <summary>
    /// Parse JSON receipt content from string
    /// </summary>
    /// <param name="jsonContent">JSON content as string</param>
    /// <param name="fileName">Optional file name for error reporting</param>
    /// <returns>Parsed receipt result</returns>
    Task<CalneRel.Models.JsonReceipt.JsonReceiptParseResult> ParseReceiptContentAsync(string jsonContent, string fileName = "");

    /// <summary>
    /// Validate a parsed JSON receipt
    /// </summary>
    /// <param name="receiptData">Parsed receipt data</param>
    /// <returns>Validation result with errors and warnings</returns>
    Task<(List<string> Errors, List<string> Warnings)> ValidateReceiptAsync(JsonReceiptData receiptData);

    /// <summary>
    /// Check if a file is a valid JSON receipt file
    /// </summary>
    /// <param name="filePath">Path to the file</param>
    /// <returns>True if file appears to be a valid receipt file</returns>
    Task<bool> IsValidReceiptFileAsync(string filePath);

    /// <summary>
    /// Analyze a JSON file comprehensively to determine content type, validity, and appropriate action
    /// </summary>
    /// <param name="filePath">Path to the JSON file</param>
    /// <returns>Detailed analysis result</returns>
    Task<FileAnalysisResult> AnalyzeFileAsync(string filePath);
}
