namespace CalneRel.Services.Connector;

/// <summary>
/// Best-effort PDF artifact export boundary. Callers must treat failures as diagnostic only;
/// they never affect the inbox/transaction fate or the machine result body.
/// </summary>
public interface IConnectorArtifactSink
{
    /// <summary>
    /// A false return only marks a diagnostic failure; it must not change the sale outcome.
    /// </summary>
    Task<bool> SaveCouponPdfAsync(byte[] pdf, string nameStem, CancellationToken ct = default);
}
