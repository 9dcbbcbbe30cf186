/*
 * Outcome of creating a fiscal-year archive: a created flag, the preflight result, the archive
 * record, or an error text.
 */
using CalneRel.Models.Database;
using CalneRel.Core.Archival;

namespace CalneRel.Services.Archival;

public sealed class FiscalYearArchiveResult
{
    public bool Created { get; init; }
    public ArchivePreflightResult? Preflight { get; init; }
    public FiscalYearArchive? Archive { get; init; }
    public string? Error { get; init; }
}
