namespace CalneRel.Core.Connector;

/// <summary>
/// The unit and merce-category code sets a deployment's own TELRADORTool installation considers valid,
/// exactly as its <c>TMERCE.cf_get</c> reports them.
/// </summary>
public sealed class ReferenceDataSnapshot
{
    private readonly HashSet<string> _units;
    private readonly HashSet<string> _categories;

    public ReferenceDataSnapshot(string version, IEnumerable<string> unitCodes, IEnumerable<string> categoryCodes)
    {
        // A null version becomes empty, which leaves the snapshot unusable.
        Version = (version ?? string.Empty).Trim();
        _units = Normalize(unitCodes);
        _categories = Normalize(categoryCodes);
    }

    /// <summary>
    /// Identity of this snapshot.
    /// </summary>
    public string Version { get; }

    /// <summary>
    /// Counts are taken after normalisation, so " kg" and "KG" count once.
    /// </summary>
    public int UnitCount => _units.Count;
    public int CategoryCount => _categories.Count;

    /// <summary>True only once the version and both code sets are non-empty.</summary>
    public bool IsUsable => Version.Length > 0 && _units.Count > 0 && _categories.Count > 0;

    /// <summary>
    /// Lookups normalise too, so "kg " matches a stored "KG"; null matches nothing because empty
    /// codes are never stored.
    /// </summary>
    public bool HasUnit(string? code) => _units.Contains(Norm(code));

    public bool HasCategory(string? code) => _categories.Contains(Norm(code));

    // Codes may arrive padded, so they are trimmed and upper-cased both when stored and when looked up.
    private static HashSet<string> Normalize(IEnumerable<string> codes)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        // A null sequence yields an empty set instead of throwing.
        if (codes is null)
            return set;
        foreach (var code in codes)
        {
            var normalized = Norm(code);
            // Codes that are blank after trimming are dropped, and duplicates collapse into one
            // entry.
            if (normalized.Length > 0)
                set.Add(normalized);
        }

        return set;
    }

    /// <summary>
    /// Upper-casing is culture-invariant, so the same code matches on any device locale.
    /// </summary>
    private static string Norm(string? code) => (code ?? string.Empty).Trim().ToUpperInvariant();
}
