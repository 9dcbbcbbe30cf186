using System;
using System.Collections.Generic;

namespace CalneRel.Services.Interfaces
{
    #region Event Args Classes

    /// <summary>
    /// Event arguments for JSON receipt processing.
    /// </summary>
    public class JsonReceiptReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Raw JSON content of the received receipt
        /// </summary>
        public string? JsonContent { get; set; }

        /// <summary>
        /// Client IP address from which the receipt was received
        /// </summary>
        public string? ClientIP { get; set; }

        /// <summary>
        /// Timestamp when the receipt was received
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Whether the received JSON passed basic validation
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// List of validation errors, if any
        /// </summary>
        public List<string> Errors { get; set; } = new();

        /// <summary>
        /// List of validation warnings, if any
        /// </summary>
        public List<string> Warnings { get; set; } = new();
    }

    /// <summary>
    /// Event arguments for test connection events.
    /// </summary>
    public class TestConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// Client IP address that tested the connection
        /// </summary>
        public string? ClientIP { get; set; }

        /// <summary>
        /// User agent from the test request
        /// </summary>
        public string? UserAgent { get; set; }

        /// <summary>
        /// Timestamp of the test connection
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Request path that was tested
        /// </summary>
        public string? RequestPath { get; set; }
    }

    #endregion

    #region File Analysis Models

    /// <summary>
    /// File analysis result for ContinueFlow
    /// </summary>
    public class FileAnalysisResult
    {
        /// <summary>
        /// Unset fields keep their defaults: zero size and line count, DateTime.MinValue for
        /// LastModified and an empty encoding.
        /// </summary>
        public bool FileExists { get; set; }
        public long FileSizeBytes { get; set; }
        public DateTime LastModified { get; set; }
        public bool IsValidJson { get; set; }
        public bool HasRequiredFields { get; set; }
        public int LineCount { get; set; }
        /// <summary>
        /// HasRequiredFields is stored separately and not derived from this list, so both must be
        /// set together to agree.
        /// </summary>
        public List<string> MissingFields { get; set; } = new();
        /// <summary>
        /// Issues and MissingFields start empty, never null at construction, so callers can add to
        /// them directly.
        /// </summary>
        public List<string> Issues { get; set; } = new();
        /// <summary>
        /// Empty string rather than null when no encoding was determined.
        /// </summary>
        public string FileEncoding { get; set; } = "";
    }

    #endregion
}
