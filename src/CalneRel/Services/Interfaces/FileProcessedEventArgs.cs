/*
 * Carries the outcome of processing one file to event handlers: the path, a success flag, the
 * error text and the time.
 */
using System;
using CalneRel.Models.Database;

namespace CalneRel.Services.Interfaces
{
    public class FileProcessedEventArgs : EventArgs
    {
        public string FilePath { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime ProcessedAt { get; set; }
    }
}
