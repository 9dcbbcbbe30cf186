using System;
using System.Collections.Generic;

namespace CalneRel.Services.Interfaces
{
    // ==================== EVENT ARGS CLASSES ====================

    /// <summary>
    /// Event arguments for file detected events
    /// </summary>
    public class FileDetectedEventArgs : EventArgs
    {
        public string? FilePath { get; set; }
        public string? FileName { get; set; }
        public DateTime DetectedAt { get; set; }
    }

    /// <summary>
    /// Event arguments for file processing status events
    /// </summary>
    public class FileProcessingStatusEventArgs : EventArgs
    {
        public string? FilePath { get; set; }
        public string? FileName { get; set; }
        public bool IsSuccess { get; set; }
        public string? Message { get; set; }
        public DateTime ProcessedAt { get; set; }
        /// <summary>
        /// Nullable and unset unless a failure had an exception to attach; consumers must check it
        /// before use.
        /// </summary>
        public Exception? Exception { get; set; }
    }

    /// <summary>
    /// File processing statistics
    /// </summary>
    public class FileProcessingStats
    {
        public int SuccessfulCount { get; set; }
        public int ErrorCount { get; set; }
        /// <summary>
        /// TotalProcessed is stored, not derived from the two counts, so whoever updates them must
        /// keep all three consistent.
        /// </summary>
        public int TotalProcessed { get; set; }
        public DateTime? LastProcessedTime { get; set; }
        /// <summary>
        /// Starts as an empty list so UI bindings can enumerate it before any file is processed.
        /// </summary>
        public List<FileProcessingActivity> RecentActivity { get; set; } = new();
    }

    /// <summary>
    /// Recent file processing activity
    /// </summary>
    public class FileProcessingActivity
    {
        public string? FileName { get; set; }
        public bool IsSuccess { get; set; }
        public string? Message { get; set; }
        public DateTime ProcessedAt { get; set; }

        // Helper properties for UI
        public string StatusIcon => IsSuccess ? "✅" : "❌";
        /// <summary>
        /// HH is the 24-hour clock, e.g. 14:05:09; ':' is the current culture's time separator, so
        /// output can vary by locale.
        /// </summary>
        public string Time => ProcessedAt.ToString("HH:mm:ss");
    }
}
