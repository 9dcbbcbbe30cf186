using CalneRel.Core.Connector;
using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

/// <summary>
/// Result for a drop-directory file that was claimed and processed, with its acceptance status.
/// </summary>
public sealed record ConnectorFileDropOutcome(
    string FilePath,
    string FileName,
    bool IsConfirmed,
    string Message,
    DateTime ProcessedAtUtc);

/// <summary>Counters of a drop-directory drain.</summary>
public sealed record DrainSummary(int Processed, int Deferred, bool IoError, bool Busy)
{
    /// <summary>
    /// Retry when the drain was busy, hit an I/O error, or left any file deferred.
    /// </summary>
    public bool ShouldRetry => Busy || IoError || Deferred > 0;
}

/// <summary>
/// A row the inbox accepted plus exactly how it was classified.
/// </summary>
public sealed record InboxAcceptance(InboxOutcome Outcome, IntegrationInbox Row);

/// <summary>Result of accepting one raw connector message. Named so a caller can branch on
/// the status explicitly instead of unpacking an anonymous tuple; `Deconstruct` still works.</summary>
public sealed record ConnectorAcceptResult(
    ConnectorAcceptStatus Status,
    IntegrationInbox? Inbox,
    IReadOnlyList<ValidationError> Errors);
