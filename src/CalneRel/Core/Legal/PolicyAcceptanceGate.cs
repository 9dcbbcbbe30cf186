/*
 * Compares a stored acceptance's bundle version with the current one to decide whether the
 * policies must be accepted again.
 */
namespace CalneRel.Core.Legal;

/// <summary>Whether a recorded acceptance covers the current legal policy bundle.</summary>
public static class PolicyAcceptanceGate
{
    public static PolicyAcceptanceStatus Evaluate(string currentBundleVersion, PolicyAcceptanceRecord? accepted)
    {
        if (accepted == null) return PolicyAcceptanceStatus.NotAccepted;
        // The comparison is ordinal and exact, so "1.0" against "1.0.0", or a difference in case,
        // counts as outdated.
        return string.Equals(accepted.BundleVersion, currentBundleVersion, StringComparison.Ordinal)
            ? PolicyAcceptanceStatus.Current
            : PolicyAcceptanceStatus.OutdatedBundle;
    }
}
