/*
 * Decides which export bucket a transaction belongs to and names each bucket with a CSV code. The
 * same list of issued statuses is used by UntransmittedExportQuery when it builds its SQL filter,
 * so in-memory classification and database selection use the same statuses.
 */
namespace CalneRel.Core.Export;

public static class UntransmittedExportClassifier
{
    /// <summary>
    /// Also inlined into the SQL IN list by UntransmittedExportQuery, so changing it changes both
    /// classification and querying.
    /// </summary>
    public static readonly string[] IssuedNotSentStatuses = { "Printed", "Failed" };

    /// <summary>
    /// Comparison ignores case; null, empty or blank status is never counted.
    /// </summary>
    public static bool IsIssuedNotSentStatus(string? status) {
        if (string.IsNullOrWhiteSpace(status)) return false;
        foreach (var candidate in IssuedNotSentStatuses) {
            if (string.Equals(status, candidate, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// A synced transaction is excluded first, whatever its state. The submission state is trimmed
    /// and compared case-insensitively. Example: "notsent" with status "printed" becomes
    /// NotTransmitted, but "NotSent" with any other status is NotIncluded. Unrecognized states are
    /// also NotIncluded.
    /// </summary>
    public static UntransmittedBucket Classify(string? status, string? submissionState, bool isSynced) {
        if (isSynced) return UntransmittedBucket.NotIncluded;

        var ss = (submissionState ?? string.Empty).Trim();
        if (string.Equals(ss, nameof(SubmissionState.SentUnconfirmed), StringComparison.OrdinalIgnoreCase))
            return UntransmittedBucket.SentUnconfirmed;
        if (string.Equals(ss, nameof(SubmissionState.Rejected), StringComparison.OrdinalIgnoreCase))
            return UntransmittedBucket.Rejected;

        if (string.Equals(ss, nameof(SubmissionState.NotSent), StringComparison.OrdinalIgnoreCase)) {
            return IsIssuedNotSentStatus(status) ? UntransmittedBucket.NotTransmitted : UntransmittedBucket.NotIncluded;
        }

        return UntransmittedBucket.NotIncluded;
    }

    /// <summary>
    /// Every bucket not listed, including NotIncluded, gets "NOT_INCLUDED".
    /// </summary>
    public static string BucketCode(UntransmittedBucket bucket) => bucket switch {
        UntransmittedBucket.NotTransmitted => "NOT_TRANSMITTED",
        UntransmittedBucket.SentUnconfirmed => "SENT_UNCONFIRMED",
        UntransmittedBucket.Rejected => "REJECTED",
        _ => "NOT_INCLUDED",
    };
}
