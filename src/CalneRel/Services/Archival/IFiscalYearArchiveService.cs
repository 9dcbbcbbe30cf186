/*
 * Declares the async contract for fiscal-year archiving: preflight checks for one year or for
 * every eligible year, archive creation, listing, verification by archive id, CSV, manifest and
 * certificate-PDF exports, and purge. Each export method returns a string rather than bytes.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using CalneRel.Core.Archival;
using CalneRel.Core.Audit;
using CalneRel.Core.Fiscal;
using CalneRel.Models.Database;
using SQLite;

namespace CalneRel.Services.Archival;

public interface IFiscalYearArchiveService
{
    Task<ArchivePreflightResult> PreflightAsync(int fiscalYear);
    Task<List<ArchivePreflightResult>> PreflightEligibleYearsAsync();
    Task<FiscalYearArchiveResult> CreateArchiveAsync(int fiscalYear, string? createdBy = null);
    Task<List<FiscalYearArchive>> ListArchivesAsync();
    Task<FiscalYearArchiveVerifier.VerifyResult> VerifyArchiveAsync(int archiveId);
    Task<string> ExportArchiveCsvAsync(int archiveId);
    Task<string> ExportManifestAsync(int archiveId);
    Task<string> ExportArchiveCertificatePdfAsync(int archiveId);
    Task<FiscalYearPurgeResult> PurgeArchiveAsync(int archiveId, string? purgedBy = null);
}
