/*
 * Turns catalog actions into fixed report tokens and one-line operator messages, and collects the
 * warning kinds into a message list. Describe names its target by product code, falling back to
 * the line id, and appends any detail in parentheses; Warnings runs IsWarning and then Describe
 * over each action, keeping input order.
 */
namespace CalneRel.Core.Connector;

/// <summary>
/// Report tokens and operator-facing descriptions of <see cref="ConnectorCatalogAction"/>s. Drift,
/// operator-managed sync skips and policy downgrades are the warning partition.
/// </summary>
public static class ConnectorCatalogActionReport
{
    /// <summary>
    /// Any kind not listed here, including an undefined numeric value, reports as NONE.
    /// </summary>
    public static string Token(ConnectorCatalogActionKind kind) =>
        kind switch
        {
            ConnectorCatalogActionKind.Created => "PRODUCT_CREATED",
            ConnectorCatalogActionKind.DriftDetected => "DRIFT_DETECTED",
            ConnectorCatalogActionKind.Synced => "SYNCED",
            ConnectorCatalogActionKind.SyncSkippedOperatorManaged => "SYNC_SKIPPED_OPERATOR_MANAGED",
            ConnectorCatalogActionKind.PolicyDowngraded => "POLICY_DOWNGRADED",
            _ => "NONE",
        };

    public static bool IsWarning(ConnectorCatalogActionKind kind) =>
        kind is ConnectorCatalogActionKind.DriftDetected
            or ConnectorCatalogActionKind.SyncSkippedOperatorManaged
            or ConnectorCatalogActionKind.PolicyDowngraded;

    public static string Describe(ConnectorCatalogAction action)
    {
        var target = !string.IsNullOrEmpty(action.Code) ? action.Code
            : !string.IsNullOrEmpty(action.LineId) ? "line " + action.LineId : "";
        var subject = target.Length == 0 ? "" : " " + target;
        var why = string.IsNullOrEmpty(action.Detail) ? "" : " (" + action.Detail + ")";
        // The downgrade message ignores code and line id and shows only the detail; unlisted kinds
        // get the "No catalog change" wording.
        return action.Kind switch
        {
            ConnectorCatalogActionKind.Created => "Product created:" + subject + why,
            ConnectorCatalogActionKind.DriftDetected => "Catalog drift detected, product NOT changed:" + subject + why,
            ConnectorCatalogActionKind.Synced => "Product synced from ERP:" + subject + why,
            ConnectorCatalogActionKind.SyncSkippedOperatorManaged => "Sync skipped, operator-managed product NOT changed:" + subject + why,
            ConnectorCatalogActionKind.PolicyDowngraded => "Catalog policy downgraded to the local admin cap" + why,
            _ => "No catalog change:" + subject,
        };
    }

    /// <summary>
    /// A null list gives an empty result instead of throwing; a list without warning kinds also
    /// yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> Warnings(IReadOnlyList<ConnectorCatalogAction>? actions) =>
        actions is null
            ? Array.Empty<string>()
            : actions.Where(a => IsWarning(a.Kind)).Select(Describe).ToList();
}
