using System.Threading;

namespace CalneRel.Services.Connector;

/// <summary>
/// Orchestrates. Processing delegates to <see cref="IConnectorIntake"/> one
/// envelope at a time; a failure of one envelope never fails the scan.
/// </summary>
public interface IConnectorFileDropService
{
    /// <summary>
    /// RootPath is nullable and stays null while nothing is running.
    /// </summary>
    bool IsRunning { get; }
    string? RootPath { get; }

    event EventHandler<ConnectorFileDropOutcome>? ProcessingCompleted;

    /// <summary>
    /// Takes the drop root; StopAsync takes no token, so shutdown cannot be cancelled.
    /// </summary>
    Task StartAsync(string rootPath, CancellationToken ct = default);
    Task StopAsync();

    /// <summary>Processes exactly one already-STABLE candidate file end-to-end.</summary>
    Task ProcessReadyFileAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// v0. Processes the files CURRENTLY STABLE at entry, in deterministic order,
    /// and returns. Uses the durable connector artifact copy.
    /// </summary>
    Task<DrainSummary> DrainOnceAsync(string rootPath, CancellationToken ct = default);

    /// <summary>
    /// v0. Compatibility entry point for the decoded-version gate. Legacy file
    /// input is deliberately not promoted to an unversioned ATK1 v1 body.
    /// </summary>
    Task<DrainSummary> DrainOnceAsync(
        string rootPath,
        bool durableArtifactCopy,
        CancellationToken ct = default);

    /// <summary>Transport-neutral variant for tightly coupled local transports.</summary>
    Task<DrainSummary> DrainOnceAsync(
        string rootPath,
        bool durableArtifactCopy,
        string transport,
        CancellationToken ct = default);
}
