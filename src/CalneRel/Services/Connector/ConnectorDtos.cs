using CalneRel.Core.Connector;
using CalneRel.Core.Fiscal;
using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

/// <summary>
/// Résultat du pipeline d'exécution d'une commande connecteur (SPEC-020).
/// </summary>
public sealed record ConnectorProcessResult(
	ConnectorProcessStatus Status,
	Transaction? Transaction,
	bool Printed,
	byte[]? PdfArtifact,
	string? ErrorCode = null,
	string? ErrorMessage = null,
	IReadOnlyList<ConnectorCatalogAction>? CatalogActions = null);

/// <summary>
/// Résultat de la soumission fiscale d'une transaction.
/// </summary>
public sealed record ConnectorFiscalResult(ConnectorFiscalDisposition Disposition, string Message);

/// <summary>
/// Contrôle de licence préalable à l'émission fiscale.
/// </summary>
public sealed record ConnectorLicenseGate(string Code, string Message);

/// <summary>
/// Passerelle fiscale utilisée par le connecteur d'intégration.
/// </summary>
public interface IConnectorFiscalGateway
{
	/// <summary>
	/// Implementers must supply only this member and SubmitAsync. ResolveIssuanceInstantAsync has a
	/// default body based on DateTime.UtcNow, so a gateway that does not override it always reports
	/// the local UTC clock as the issuance instant.
	/// </summary>
	Task<ConnectorLicenseGate> PreflightIssuanceLicenseAsync(CancellationToken ct = default);
	/// <summary>
	/// The outcome comes back as a disposition plus a message in ConnectorFiscalResult, not as a
	/// bare success flag.
	/// </summary>
	Task<ConnectorFiscalResult> SubmitAsync(Transaction transaction, CancellationToken ct = default);

	/// <summary>Résout l'instant d'émission fiscale. Par défaut : horloge UTC.</summary>
	Task<FiscalIssuanceDecision> ResolveIssuanceInstantAsync(System.Threading.CancellationToken ct = default)
		=> Task.FromResult(FiscalIssuanceClock.Resolve(true, null, () => DateTime.UtcNow, null));
}
