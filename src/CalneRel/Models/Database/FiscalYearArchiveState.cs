namespace CalneRel.Models.Database;

/// <summary>
/// The values FiscalYearArchive.State takes: written "Sealed" when the archive is created and
/// "Purged" once its rows are deleted from the live tables.
/// </summary>
public static class FiscalYearArchiveState
{
    public const string Sealed = "Sealed";
    public const string Purged = "Purged";
}
