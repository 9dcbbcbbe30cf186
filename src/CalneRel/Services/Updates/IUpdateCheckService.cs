using CalneRel.Core.Updates;

namespace CalneRel.Services.Updates;

/// <summary>
/// Reports a verdict only; nothing is downloaded or installed here.
/// </summary>
public interface IUpdateCheckService
{
    /// <summary>Whether anything has been configured that could lead to an update.</summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Asks whether the offered release is actually installable on this device — requiring a second read of
    /// the lock and proof that nothing else is writing the install directory — and returns ONLY a verdict to
    /// show. The artifact is downloaded at <see cref="IUpdatePreparationService"/>'s Prepare, never here.
    /// </summary>
    Task<UpdateDecision> CheckAsync(CancellationToken ct = default);
}
