/*
 * Checks a sealed archive database against its manifest. Verify compares the row counts of seven
 * tables with the manifest's counts and recomputes the audit block hash through
 * ComputeAuditBlockHash. It collects every difference as a message instead of stopping at the
 * first, and Ok is true only when that list stays empty. Sha256File gives the Base64 SHA-256 of a
 * whole file.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using SQLite;
using CalneRel.Core.Archival;

namespace CalneRel.Services.Archival;

public static class FiscalYearArchiveVerifier
{
    /// <summary>SHA256 over the concatenated audit hashes (same order as archive).</summary>
    public static string ComputeAuditBlockHash(SQLiteConnection archiveDb)
    {
        if (archiveDb == null) throw new System.ArgumentNullException(nameof(archiveDb));
        // Hashes are read in Id order, and a null counts as empty; they are joined with no
        // separator, so any change of order or value alters the digest.
        var hashes = archiveDb.QueryScalars<string>(
            "SELECT COALESCE(HashValue, '') FROM FiscalAuditLogs ORDER BY Id");
        var concatenated = string.Join("", hashes);
        using var sha = SHA256.Create();
        return System.Convert.ToBase64String(
            sha.ComputeHash(Encoding.UTF8.GetBytes(concatenated)));
    }

    public static string Sha256File(string path)
    {
        using var sha = SHA256.Create();
        using var fs = System.IO.File.OpenRead(path);
        return System.Convert.ToBase64String(sha.ComputeHash(fs));
    }

    public sealed class VerifyResult
    {
        public bool Ok { get; init; }
        public IReadOnlyList<string> Mismatches { get; init; } = System.Array.Empty<string>();
    }

    public static VerifyResult Verify(SQLiteConnection archiveDb, ArchiveManifest manifest)
    {
        if (archiveDb == null) throw new System.ArgumentNullException(nameof(archiveDb));
        if (manifest == null) throw new System.ArgumentNullException(nameof(manifest));

        var mismatches = new List<string>();

        void CheckCount(string label, string table, long expected)
        {
            // The table name is placed straight into the SQL text; the calls below pass only fixed
            // names.
            var actual = archiveDb.ExecuteScalar<long>($"SELECT COUNT(*) FROM {table}");
            if (actual != expected)
                mismatches.Add($"{label}: archive has {actual}, manifest says {expected}");
        }

        // Transaction is quoted because it is an SQL keyword.
        CheckCount("Transaction", "\"Transaction\"", manifest.TransactionCount);
        CheckCount("TransactionItem", "TransactionItems", manifest.TransactionItemCount);
        CheckCount("FiscalAuditLog", "FiscalAuditLogs", manifest.FiscalAuditLogCount);
        CheckCount("TransactionAuditTrail", "TransactionAuditTrail", manifest.TransactionAuditTrailCount);
        CheckCount("SystemAccessLog", "SystemAccessLogs", manifest.SystemAccessLogCount);
        CheckCount("SystemErrorLog", "SystemErrorLogs", manifest.SystemErrorLogCount);
        CheckCount("FiscalTransmissionLog", "FiscalTransmissionLog", manifest.LedgerRowCount);

        var hashNow = ComputeAuditBlockHash(archiveDb);
        // A missing manifest hash becomes empty, and since a Base64 SHA-256 is always 44
        // characters, it is then always reported as a mismatch.
        var expectedHash = manifest.AuditBlockHash ?? "";
        if (hashNow != expectedHash)
            mismatches.Add("AuditBlockHash mismatch (audit rows changed since seal)");

        return new VerifyResult { Ok = mismatches.Count == 0, Mismatches = mismatches };
    }
}
