using System.Globalization;
using System.Text;
using CalneRel.Core;
using CalneRel.Core.Connector;
using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

/// <summary>
/// Resolves, creates or syncs the Products that a connector sale line references. The join key
/// is <c>Product.ProductCode</c>. A line without a code falls back to
/// "source-system:external-id".
///
/// <para>Per-line rules under the effective policy. The effective policy is the requested
/// policy bounded by the org setting <c>connector.catalog.max_policy</c>.</para>
/// <list type="bullet">
///   <item><b>Missing</b>: under CREATE_IF_MISSING or SYNC_IF_ERP_MANAGED the product is created
///   ERP-managed with the inbound values. Otherwise it is left unresolved.</item>
///   <item><b>Existing</b>: under SYNC_IF_ERP_MANAGED an ERP-managed (<c>IsAutoCreated</c>)
///   product is updated to the inbound values, and an operator-managed one is skipped. Under
///   CREATE_IF_MISSING, differing values are reported as drift.</item>
/// </list>
///
/// <para>A colliding insert is resolved by re-reading the product by its code. Each
/// create, sync, drift, skip or downgrade writes an audit row. A failed audit write is never
/// fatal.</para>
/// </summary>
public sealed class ConnectorCatalogSynchronizer : IConnectorCatalogSynchronizer
{
    /// <summary>The org policy <c>AppSetting</c> key.</summary>
    public const string MaxPolicySettingKey = "connector.catalog.max_policy";

    // Connector audit rows are written as the system user.
    private const int SystemUserId = 1;

    private readonly IConnectorCatalogStore _store;

    public ConnectorCatalogSynchronizer(IConnectorCatalogStore store)
    {
        _store = store;
    }

    public async Task<ConnectorCatalogSyncResult> SynchronizeAsync(
        SaleCommandV1 command, CancellationToken ct = default)
    {
        // Key: LineId → resolved ProductId.
        var keyById = new Dictionary<string, int>(StringComparer.Ordinal);
        var actions = new List<ConnectorCatalogAction>();

        // The envelope's requested policy is bounded by the org admin cap. A downgrade is
        // audited before any line is processed.
        string capToken = await _store.GetSettingAsync(MaxPolicySettingKey);
        // The cap can only lower the requested policy, never raise it. The downgrade flag drives
        // both the action entry and the audit row below, so the effective token is computed once
        // for the whole command.
        var (effectiveToken, downgraded) = ConnectorCatalogPolicy.Effective(
            command.CatalogPolicy, capToken);
        if (downgraded)
        {
            actions.Add(new ConnectorCatalogAction(
                ConnectorCatalogActionKind.PolicyDowngraded, "", "",
                $"requested={ConnectorCatalogPolicy.Token(ConnectorCatalogPolicy.Rank(command.CatalogPolicy))} " +
                $"cap={ConnectorCatalogPolicy.Token(ConnectorCatalogPolicy.AdminCapRank(capToken))} " +
                $"effective={effectiveToken}"));
            await AuditAsync("CONNECTOR_CATALOG_POLICY_DOWNGRADED", effectiveToken, new
            {
                requested = ConnectorCatalogPolicy.Token(ConnectorCatalogPolicy.Rank(command.CatalogPolicy)),
                cap = ConnectorCatalogPolicy.Token(ConnectorCatalogPolicy.AdminCapRank(capToken)),
                effectiveToken
            });
        }
        var policy = effectiveToken;

        // A null Lines list processes as empty, so the result carries no keys and only the
        // possible downgrade action.
        foreach (SaleLineV1 line in command.Lines ?? Array.Empty<SaleLineV1>())
        {
            ct.ThrowIfCancellationRequested();

            string lineId = TextOf(line.LineId);
            string code = TextOf(line.Code);
            // A blank code falls back to "system:externalId". With both parts blank the code is
            // ":" and all such lines join on that single key.
            if (code.Length == 0)
                code = TextOf(command.Source?.System) + ":" + TextOf(line.ExternalId);

            // Take the values from the command itself, not from the catalog.
            decimal rate = ConnectorSaleSnapshotFactory.TaxFraction(line.TaxCode);
            // The unit price must parse as an invariant-culture number. A malformed or null price
            // throws here and stops the whole command, including lines that were already created
            // or synced.
            decimal net = FiscalMath.GrossToNetUnitPrice(Parse(line.UnitPriceGross), rate);

            string name = TextOf(line.Name);
            string taxCode = UpperOf(line.TaxCode);
            string unit = UpperOf(line.Unit);
            string category = UpperOf(line.Category);

            Product? product = await _store.GetProductByCodeAsync(code);

            // Under any other policy a missing product stays unresolved, and its line gets no
            // entry in the returned key map.
            if (product is null
                && (policy == "CREATE_IF_MISSING" || policy == "SYNC_IF_ERP_MANAGED"))
            {
                // Create ERP-managed (IsAutoCreated = 1, Description = 'Created by Connector v1').
                var created = new Product
                {
                    ProductCode = code,
                    Name = name,
                    Price = net,
                    TaxRate = rate,
                    TaxRateCode = taxCode,
                    Unit = unit,
                    CategoryCode = category,
                    Category = "ERP Managed",
                    IsActive = true,
                    IsAutoCreated = true,
                    CreatedDate = DateTime.Now,
                    Description = "Created by Connector v1"
                };

                // A failed insert means another delivery may already have created the code:
                // re-read it, and rethrow only when it is still missing.
                bool raced = false;
                // The first read and this insert are not atomic. A concurrent delivery of the same
                // code can win the insert between them.
                try
                {
                    product = await _store.CreateProductAsync(created);
                }
                catch (Exception)
                {
                    // The original exception is rethrown only when the code still cannot be found.
                    // A found row is treated as the winner and is not audited as a creation.
                    product = await _store.GetProductByCodeAsync(code);
                    if (product is null)
                        throw;
                    raced = true;
                }

                // A raced create records no Created action. The line still maps to the winner's Id
                // further down.
                if (!raced)
                {
                    actions.Add(new ConnectorCatalogAction(
                        ConnectorCatalogActionKind.Created, lineId, code, created.Name));
                    await AuditAsync("CONNECTOR_PRODUCT_CREATED", product?.Id.ToString() ?? code,
                        new { code, name = created.Name, gross = net, taxCode, unit, category });
                }
            }
            else if (product is not null
                     && product.IsAutoCreated
                     && policy == "SYNC_IF_ERP_MANAGED")
            {
                // syncIfErpManaged + ERP-managed: update the product to the inbound values.
                // ModifiedDate is the last sync time, so a redelivery converges harmlessly.
                product.Name = name;
                product.Price = net;
                product.TaxRate = rate;
                product.TaxRateCode = taxCode;
                product.Unit = unit;
                product.CategoryCode = category;
                product.ModifiedDate = DateTime.Now;
                // Only ERP-managed products reach this branch, so operator edits are never
                // overwritten.
                await _store.UpdateProductAsync(product);

                actions.Add(new ConnectorCatalogAction(
                    ConnectorCatalogActionKind.Synced, lineId, code, product.Name));
                await AuditAsync("CONNECTOR_PRODUCT_SYNCED", product.Id.ToString(),
                    new { code, name = product.Name, gross = net, taxCode, unit, category });
            }
            else if (product is not null)
            {
                // An operator-managed product under syncIfErpManaged is never touched, only
                // audited as skipped. Under create-if-missing, differing values are reported
                // as drift.
                bool differs = ConnectorCatalogPolicy.Differs(product.Name, product.Price, product.TaxRate,
                    product.TaxRateCode, product.Unit, product.CategoryCode,
                    name, net, rate, taxCode, unit, category);

                // Under CREATE_IF_MISSING an ERP-managed product is only checked for drift and
                // never updated.
                if (policy == "SYNC_IF_ERP_MANAGED" && !product.IsAutoCreated)
                {
                    actions.Add(new ConnectorCatalogAction(
                        ConnectorCatalogActionKind.SyncSkippedOperatorManaged,
                        lineId, code, product.Name));
                    await AuditAsync("CONNECTOR_PRODUCT_SYNC_SKIPPED_OPERATOR_MANAGED", product.Id.ToString(),
                        new { code, operatorManaged = true, differs });
                }
                else if (policy == "CREATE_IF_MISSING" && differs)
                {
                    actions.Add(new ConnectorCatalogAction(
                        ConnectorCatalogActionKind.DriftDetected, lineId, code, product.Name));
                    await AuditAsync("CONNECTOR_PRODUCT_DRIFT_DETECTED", product.Id.ToString(),
                        new { code, command = name, gross = net, taxCode });
                }
            }

            // A duplicate LineId overwrites the earlier mapping, so the last line with that id
            // wins.
            if (product is not null)
                keyById[lineId] = product.Id;
        }

        return new ConnectorCatalogSyncResult(keyById, actions);
    }

    private async Task AuditAsync(string action, string recordId, object newValues)
    {
        try
        {
            // The previous-values argument is always null for connector audits.
            await _store.LogActionAsync("Connector", action, recordId, null, newValues, SystemUserId);
        }
        catch (Exception)
        {
            // Audit is best-effort here: a failure to write the audit row must not roll back the
            // catalog create/sync, nor fail the sale.
        }
    }

    // FormC (NFC) keeps composed and decomposed accents byte-identical.
    private static string TextOf(string? v) => (v ?? string.Empty).Trim().Normalize(NormalizationForm.FormC);
    /// <summary>
    /// Enumerated fields compare case-insensitively only through this upper-casing, so "kg" and
    /// "KG" are stored the same.
    /// </summary>
    private static string UpperOf(string? v) => (v ?? string.Empty).Trim().ToUpperInvariant();
    private static decimal Parse(string value) =>
        decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);
}
