/*
 * Exposes device, license, certificate, local-scope and binding facts as strings and named tuples,
 * and records audit entries with optional old and new values.
 */
#nullable enable
namespace CalneRel.Services.Connector;

public interface ISalesChannelEnvironment
{
    Task<string> GetDeviceFingerprintAsync(CancellationToken ct = default);
    Task<(bool Valid, bool HasConnectorModule)> GetLicenseFactsAsync(CancellationToken ct = default);
    Task<(bool Valid, bool Identified)> GetCertificateFactsAsync(CancellationToken ct = default);
    Task<(string Nui, string BranchId, string PosId, string Environment)> GetLocalScopeAsync(CancellationToken ct = default);
    Task<string> GetBindingFingerprintAsync(string transport, CancellationToken ct = default);
    /// <summary>
    /// AuditAsync takes no cancellation token, and userId defaults to 0 when the caller omits it.
    /// </summary>
    Task AuditAsync(string action, string recordId, object? oldValues, object? newValues, int userId = 0);
}
