namespace CalneRel.Services.Backup;

/// <summary>Result of <see cref="IBackupWorkflow.RunAsync"/>: where the backup was saved, or why not.</summary>
public sealed class BackupRunOutcome
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string? Location { get; init; }
}
