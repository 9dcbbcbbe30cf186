using System.Text.RegularExpressions;

namespace CalneRel.Services;

/// <summary>
/// Builds paged product directory queries. When full-text search is available the search terms
/// become an FTS5 prefix query over ProductSearch; otherwise a LIKE prefix match over name, code
/// and category is used. Cursor pages use the stable name/id order with the id tie-break.
/// </summary>
public static class ProductPageQuery
{
    /// <summary>Filter fragments over tableAlias.IsActive / tableAlias.Category, appending
    /// positional arguments in placeholder order.</summary>
    public static string BuildFilters(string tableAlias, bool? isActive, string? category, List<object?> args)
    {
        var parts = new List<string>();
        if (isActive.HasValue)
        {
            parts.Add(tableAlias + ".IsActive = ?");
            args.Add(isActive.Value ? 1 : 0);
        }
        if (!string.IsNullOrWhiteSpace(category))
        {
            parts.Add(tableAlias + ".Category COLLATE NOCASE = ?");
            args.Add(category.Trim());
        }
        // "1=1" keeps the WHERE clause valid when no filter applies, so callers can always append
        // " AND ..." to the result.
        return parts.Count == 0 ? "1=1" : string.Join(" AND ", parts);
    }

    /// <summary>Returns an FTS5 query of quoted prefix terms joined with AND, or null when the
    /// search holds no usable term.</summary>
    public static string? BuildFtsQuery(string search)
    {
        if (string.IsNullOrWhiteSpace(search))
            return null;
        // Only runs of letters or digits count as terms. Terms under 2 characters are dropped, at
        // most 8 are kept, and each is cut to 64 characters. For example, "ab-c 12x" becomes "ab"
        // and "12x".
        var parts = Regex.Matches(search.Trim(), @"[\p{L}\p{N}]+")
            .Select(m => m.Value).Where(t => t.Length >= 2).Take(8)
            .Select(t => t.Length > 64 ? t[..64] : t).ToArray();
        if (parts.Length == 0)
            return null;
        // Each term is quoted as an FTS5 phrase and given a prefix star, e.g. "ab"* AND "12x"*.
        return string.Join(" AND ", parts.Select(t => "\"" + t.Replace("\"", "\"\"") + "\"*"));
    }

    /// <summary>Escapes the LIKE wildcards and appends the prefix wildcard.</summary>
    public static string EscapeLikePrefix(string search)
    {
        string term = search.Trim();
        // The backslash is escaped first so the backslashes added for % and _ are not doubled
        // again. For example, 50%_a becomes 50\%\_a% to match the ESCAPE '\' clauses.
        return term
            .Replace("\\", "\\\\")
            .Replace("%", "\\%")
            .Replace("_", "\\_") + "%";
    }

    /// <summary>Cursor mode requires (lastName, lastId); the cursor predicate follows the
    /// filter and search predicates.</summary>
    public static (string Sql, object?[] Args) BuildPageQuery(
        string search, bool? isActive, string? category,
        string? lastName, int? lastId, int pageSize, bool ftsAvailable)
    {
        // Page size is always between 1 and 501, so zero or a negative request still returns one
        // row.
        int size = Math.Clamp(pageSize, 1, 501);
        var args = new List<object?>();
        string? ftsQuery = ftsAvailable ? BuildFtsQuery(search) : null;
        string predicate = BuildFilters("p", isActive, category, args);
        string source = "Products p";
        if (ftsQuery != null)
        {
            source = "ProductSearch JOIN Products p ON p.Id = ProductSearch.rowid";
            predicate = "ProductSearch MATCH ? AND " + predicate;
            // The MATCH placeholder comes before the filter placeholders in the predicate, so its
            // argument has to go first.
            args.Insert(0, ftsQuery);
        }
        else if (!string.IsNullOrWhiteSpace(search))
        {
            string pattern = EscapeLikePrefix(search);
            predicate += @" AND (p.Name COLLATE NOCASE LIKE ? ESCAPE '\'
                               OR p.ProductCode COLLATE NOCASE LIKE ? ESCAPE '\'
                               OR p.Category COLLATE NOCASE LIKE ? ESCAPE '\')";
            // There is one pattern for each LIKE placeholder, in the same order.
            args.Add(pattern);
            args.Add(pattern);
            args.Add(pattern);
        }
        // The cursor applies only when both lastName and lastId are given. It selects rows after
        // (lastName, lastId) in the ORDER BY order: either a later name, or the same name with a
        // higher id.
        if (lastId.HasValue && lastName != null)
        {
            predicate += @" AND p.Name COLLATE NOCASE >= ?
                               AND (p.Name COLLATE NOCASE > ? OR p.Id > ?)";
            args.Add(lastName);
            args.Add(lastName);
            args.Add(lastId.Value);
        }
        // LIMIT is the last placeholder, so the size argument has to be added last.
        args.Add(size);
        return (
            $@"SELECT p.* FROM {source}
                       WHERE {predicate}
                       ORDER BY p.Name COLLATE NOCASE, p.Id
                       LIMIT ?",
            args.ToArray());
    }
}
