using System;

namespace CalneRel.Core.Connector;

/// <summary>The three outcomes of resolving a correction to its original SALE, told apart.</summary>
public enum CorrectionOriginVerdict
{
    /// <summary>A confirmed SALE matches. The only one that proceeds.</summary>
    Resolved = 0,

    /// <summary>No matching sale was found here.</summary>
    NotFound = 1,

    /// <summary>
    /// This installation does not serve the source instance but holds sales, so the ORIGINAL
    /// belongs to another installation. No retry here ever fixes it.
    /// </summary>
    NotOwnedHere = 2
}

public sealed record CorrectionOriginDecision(CorrectionOriginVerdict Verdict, string Code, string Message);

/// <summary>
/// Splits the generic ORIGINAL_NOT_FOUND into "wrong identifier" and "wrong installation".
/// </summary>
public static class CorrectionOriginClassifier
{
    /// <param name="installationServesSourceInstance">
    /// true when <paramref name="originalSource"/> names this installation's own
    /// sourceSystem and instance identifier.
    /// </param>
    /// <param name="installationHasAnySale">
    /// true when this installation holds ANY SALE operation, under any source identity.
    /// </param>
    public static CorrectionOriginDecision Classify(
        bool originalFound,
        bool installationServesSourceInstance,
        bool installationHasAnySale,
        CommandSource? originalSource)
    {
        // A found original wins over every other input, including a null originalSource.
        if (originalFound)
        {
            return new CorrectionOriginDecision(CorrectionOriginVerdict.Resolved, string.Empty, string.Empty);
        }

        // Missing or blank parts show as "(none)" in the message rather than as empty quotes.
        string system = Text(originalSource?.System);
        string instance = Text(originalSource?.InstanceId);
        string document = Text(originalSource?.DocumentId);

        // Holding sales while not serving the source instance means this installation is live for
        // someone else; an installation with no sales at all falls through to NotFound instead.
        if (!installationServesSourceInstance && installationHasAnySale)
        {
            return new CorrectionOriginDecision(
                CorrectionOriginVerdict.NotOwnedHere,
                "ORIGINAL_NOT_OWNED_HERE",
                $"Sale '{document}' is not owned by this MimeNia: it has never fiscalized for " +
                $"source system '{system}', instance '{instance}'. Send this RETURN or CANCEL to " +
                "the installation that issued it; only that installation can correct it. Retrying here never " +
                "succeeds. Nothing was created or sent to ATK.");
        }

        // Also reached when the installation serves the instance, or holds no sale yet, so the
        // text lists both identifier mismatch and late delivery.
        return new CorrectionOriginDecision(
            CorrectionOriginVerdict.NotFound,
            "ORIGINAL_NOT_FOUND",
            $"No confirmed original SALE matches source system '{system}', instance '{instance}', " +
            $"documentId '{document}'. This installation does serve that instance, so either the " +
            "sale has not been delivered here yet or the originalSource.documentId does not match.");
    }

    private static string Text(string? value) => string.IsNullOrWhiteSpace(value) ? "(none)" : value.Trim();
}
