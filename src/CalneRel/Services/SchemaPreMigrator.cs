using System.Data;
using System.Reflection;
using SQLite;

namespace CalneRel.Services;

/// <summary>
/// Pre-creates missing NOT NULL columns from the model class definitions before the
/// versioned migration scripts run, then backfills the declared semantic defaults.
/// </summary>
public static class SchemaPreMigrator
{
    public static async Task PreMigrateAsync(
        SQLiteAsyncConnection db,
        IEnumerable<Type> models,
        IEnumerable<SemanticColumnDefault>? semanticDefaults)
    {
        // A null model list or defaults list is treated as empty, but a null connection is an
        // error.
        if (db == null) throw new ArgumentNullException(nameof(db));
        var defaults = (semanticDefaults ?? Enumerable.Empty<SemanticColumnDefault>()).ToList();
        // Tables that carry a semantic-default contract must pre-migrate successfully.
        var semanticTables = new HashSet<string>(defaults.Select(d => d.Table), StringComparer.OrdinalIgnoreCase);
        foreach (var modelType in (models ?? Enumerable.Empty<Type>()))
        {
            // A failure on a table that has a semantic default propagates and stops startup; for
            // any other table the failure is swallowed.
            if (semanticTables.Contains(TableName(modelType)))
                await PreMigrateTableColumnsAsync(db, modelType, defaults);
            else
            {
                try { await PreMigrateTableColumnsAsync(db, modelType, defaults); }
                catch (Exception) { /* best-effort */ }
            }
        }

        // Backfill legacy NULL/''
        foreach (var sd in defaults)
            await BackfillSemanticDefaultAsync(db, sd);
    }

    private static async Task PreMigrateTableColumnsAsync(
        SQLiteAsyncConnection db,
        Type modelType,
        List<SemanticColumnDefault> defaults)
    {
        var table = TableName(modelType);
        // SQLite returns no rows for a table that does not exist yet, and creating it is left to
        // the later migrations.
        var cols = await db.QueryAsync<PragmaCol>($"PRAGMA table_info(\"{table}\")");
        if (cols.Count == 0) return;
        var have = new HashSet<string>(cols.Select(c => c.name), StringComparer.OrdinalIgnoreCase);

        foreach (var prop in modelType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Indexers, read-only properties and [Ignore] properties are not mapped to columns, so
            // they are skipped here as well.
            if (prop.GetIndexParameters().Length > 0) continue;
            if (prop.GetSetMethod() == null) continue;
            if (Attribute.IsDefined(prop, typeof(IgnoreAttribute))) continue;
            var colName = ColumnName(prop);
            if (have.Contains(colName)) continue;            // already exists — idempotent
            // Nullable columns are skipped because SQLite-net can still read rows without them. A
            // NOT NULL column needs a DEFAULT so that ALTER TABLE can fill the existing rows.
            if (!IsNotNullColumn(prop)) continue;            // only NOT NULL columns

            var sd = defaults.FirstOrDefault(d =>
                string.Equals(d.Table,  table,   StringComparison.OrdinalIgnoreCase)
                && string.Equals(d.Column, colName, StringComparison.OrdinalIgnoreCase));

            // A semantic default overrides the type default, e.g. Operation gets TEXT NOT NULL
            // DEFAULT 'SALE' instead of ''.
            var decl = BuildColumnDecl(prop.PropertyType, sd?.SqlLiteral);
            await db.ExecuteAsync($"ALTER TABLE \"{table}\" ADD COLUMN \"{colName}\" {decl}");
        }
    }

    private static async Task BackfillSemanticDefaultAsync(
        SQLiteAsyncConnection db,
        SemanticColumnDefault sd)
    {
        // A table that does not exist yet has no legacy rows to backfill.
        var cols = await db.QueryAsync<PragmaCol>($"PRAGMA table_info(\"{sd.Table}\")");
        if (cols.Count == 0) return;
        // The column must exist; if the create above skipped it, the contract is broken — fail.
        if (!cols.Any(c => string.Equals(c.name, sd.Column, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(
                $"Required column {sd.Table}.{sd.Column} is missing after pre-migration; refusing to continue.");

        // The literals are placed into the SQL as they are written, so SqlLiteral and EmptyLiteral
        // must already be valid SQL literals, e.g. "'SALE'" and "''".
        await db.ExecuteAsync(
            $"UPDATE \"{sd.Table}\" SET \"{sd.Column}\" = {sd.SqlLiteral} " +
            $"WHERE \"{sd.Column}\" = {sd.EmptyLiteral} OR \"{sd.Column}\" IS NULL");
    }

    public static bool IsNotNullColumn(PropertyInfo prop)
    {
        // A non-nullable value-typed property (int, bool, DateTime, enum) is a real NOT NULL.
        var t = prop.PropertyType;
        // Nullable<T> value types are not treated as NOT NULL; reference types count only when
        // they carry [NotNull].
        if (t.IsValueType && Nullable.GetUnderlyingType(t) == null) return true;
        return Attribute.IsDefined(prop, typeof(NotNullAttribute));
    }

    private static string BuildColumnDecl(Type t, string? overrideDefaultLiteral)
    {
        var u = Nullable.GetUnderlyingType(t) ?? t;
        string sqlType, defaultLiteral;

        // Enums, bool, dates and time spans are all stored as INTEGER, so 0 is their zero value.
        if (u.IsEnum
            || u == typeof(bool)
            || u == typeof(byte) || u == typeof(sbyte)
            || u == typeof(short) || u == typeof(ushort)
            || u == typeof(int)   || u == typeof(uint)
            || u == typeof(long)  || u == typeof(ulong)
            || u == typeof(DateTime) || u == typeof(DateTimeOffset) || u == typeof(TimeSpan))
        { sqlType = "INTEGER"; defaultLiteral = "0"; }
        else if (u == typeof(float) || u == typeof(double) || u == typeof(decimal))
        { sqlType = "NUMERIC"; defaultLiteral = "0"; }
        else
        { sqlType = "TEXT"; defaultLiteral = "''"; }

        return $"{sqlType} NOT NULL DEFAULT {overrideDefaultLiteral ?? defaultLiteral}";
    }

    /// <summary>
    /// Table and column names fall back to the CLR names when no attribute is given, matching how
    /// SQLite-net maps them.
    /// </summary>
    private static string TableName(Type t)
        => (t.GetCustomAttribute(typeof(TableAttribute)) as TableAttribute)?.Name ?? t.Name;

    private static string ColumnName(PropertyInfo p)
        => (p.GetCustomAttribute(typeof(ColumnAttribute)) as ColumnAttribute)?.Name ?? p.Name;

    private sealed class PragmaCol { public string name { get; set; } = ""; }
}

/// <summary>
/// Declares one (Table, Column) whose empty/NULL legacy values must be backfilled with a known
/// non-empty value; the same value is used as the default when the pre-migrator adds the column
/// (e.g. IntegrationInbox.Operation = 'SALE').
/// </summary>
public sealed class SemanticColumnDefault
{
    public string Table { get; }
    public string Column { get; }
    /// <summary>The SQL literal to write when a row holds the empty/NULL value (e.g. "'SALE'").</summary>
    public string SqlLiteral { get; }
    /// <summary>The SQL literal of the empty value to backfill from (e.g. "''").</summary>
    public string EmptyLiteral { get; }

    /// <summary>
    /// The arguments are not checked; each one is used as written in the SQL.
    /// </summary>
    public SemanticColumnDefault(string table, string column, string sqlLiteral, string emptyLiteral)
    {
        Table = table;
        Column = column;
        SqlLiteral = sqlLiteral;
        EmptyLiteral = emptyLiteral;
    }
}
