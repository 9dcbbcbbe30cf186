/*
 * Builds a reference-data snapshot from the database's measuring-unit codes and goods/service
 * category codes, versioned by their content. Both lists are sorted ordinally before hashing, so
 * the same set of codes yields the same version whatever order the database returns them in.
 */
using CalneRel.Core.Connector;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Connector;

/// <summary>Supplies the ATK reference snapshot from the active connector's
/// catalog tables (MeasuringUnit + GoodsServiceCategory).</summary>
public sealed class ConnectorReferenceDataProvider : IConnectorReferenceDataProvider
{
    private readonly IDatabaseService _database;

    public ConnectorReferenceDataProvider(IDatabaseService database)
    {
        _database = database;
    }

    public async Task<ReferenceDataSnapshot> GetSnapshotAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var units = await _database.GetMeasuringUnitsAsync();
        ct.ThrowIfCancellationRequested();
        var categories = await _database.GetGoodsServiceCategoriesAsync();
        ct.ThrowIfCancellationRequested();

        var codes = units.Select(x => x.Code).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        var kinds = categories.Select(x => x.Code).OrderBy(x => x, StringComparer.Ordinal).ToArray();

        // The "--" line separates the two lists, so moving a code from one list to the other
        // changes the hash; the version keeps the first 16 hex characters of the SHA-256.
        var stream = string.Join("\n", codes) + "\n--\n" + string.Join("\n", kinds);
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(stream)));
        var version = "ATK-REF-" + hash[..16];
        return new ReferenceDataSnapshot(version, codes, kinds);
    }
}
